/*
 * Data for one reportable volume: identifier (empty by default), optional file-system name, byte
 * totals and a network flag.
 */
namespace CyteZo.Core.Platform
{
    /// <summary>A single reportable volume.</summary>
    public sealed class VolumeInfo
    {
        public string Identifier { get; set; } = string.Empty;
        public string? FileSystem { get; set; }
        public long TotalBytes { get; set; }
        public long FreeBytes { get; set; }
        public bool IsNetwork { get; set; }
    }
}
