namespace CyteZo.Core.Models
{
    /// <summary>Where the scan of one item stands.</summary>
    public enum ScanState
    {
        NotScanned,
        Scanning,
        Scanned,
        Error
    }
}
