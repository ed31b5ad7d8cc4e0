/*
 * Keeps one install's state as plain settable properties with no checks. The caller and
 * InstallDriverSoftware share one instance: the caller sets the printer and packages, and the
 * installs write back the queue name and the failure reason.
 */
using IXVEVO.Common.Contracts;

namespace IXVEVO.AppData
{
    /// <summary>
    /// Holds the state of the current install in memory.
    /// </summary>
    public class AppInstanceData : IAppInstanceData
    {
        public Printer SelectedPrinter { get; set; }

        public string InstalledPrintQueueName { get; set; }

        public string DriverFailureResponse { get; set; }

        public SoftwarePackage SelectedUSSPackageForDownload { get; set; }

        public SoftwarePackage SelectedUFDPackageForDownload { get; set; }

        public SoftwarePackage SelectedPackageForDownload { get; set; }

        public string DownloadedPackageFilePath { get; set; }

        public bool IsScanSupported { get; set; }

        public bool IsFaxSupported { get; set; }

        public bool IsScanDriverAlreadyInstalled { get; set; }

        public bool IsFaxDriverAlreadyInstalled { get; set; }

        public bool IsPrintDriverAlreadyInstalled { get; set; }
    }
}
