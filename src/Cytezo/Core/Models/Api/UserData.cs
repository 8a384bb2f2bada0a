namespace CyteZo.Core.Models.Api
{
    /// <summary>The portal user an <see cref="AuthResponse"/> names.</summary>
    public class UserData
    {
        public int Id { get; set; }
        public string? Email { get; set; }
    }
}
