namespace IXVEVO.SMBInstaller
{
    /// <summary>
    /// Progress of the SMB flow's installs, published through the event aggregator.
    /// </summary>
    public class DownloadUSSMessage
    {
        public int ProgressPercentage { get; set; }
    }
}
