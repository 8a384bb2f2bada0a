namespace CyteZo.Core.Models.Api
{
    /// <summary>A volume as it was last reported to the portal (<see cref="ApiConfig.LastReported"/>).</summary>
    public class ReportedVolume
    {
        public string Identifier { get; set; } = string.Empty;
        public long TotalBytes { get; set; }
        public long FreeBytes { get; set; }
    }
}
