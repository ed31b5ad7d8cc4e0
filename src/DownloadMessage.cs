namespace IXVEVO.SMBInstaller
{
    /// <summary>
    /// Progress of the consumer flow's installs, published through the event aggregator.
    /// </summary>
    public class DownloadMessage
    {
        public int ProgressPercentage { get; set; }
    }
}
