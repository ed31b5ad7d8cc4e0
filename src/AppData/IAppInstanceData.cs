using IXVEVO.Common.Contracts;

namespace IXVEVO.AppData
{
    /// <summary>
    /// What the app knows about the current install: the selected printer, the packages chosen for
    /// it, what is already installed, and what the installs leave behind for the caller.
    /// </summary>
    public interface IAppInstanceData
    {
        /// <summary>
        /// The printer that the installs are for.
        /// </summary>
        Printer SelectedPrinter { get; set; }

        /// <summary>
        /// The name of the print queue that the print install created or found.
        /// </summary>
        string InstalledPrintQueueName { get; set; }

        /// <summary>
        /// The reason of the last failed install, as the install maps it.
        /// </summary>
        string DriverFailureResponse { get; set; }

        /// <summary>
        /// The scan package that DownloadUSS downloads.
        /// </summary>
        SoftwarePackage SelectedUSSPackageForDownload { get; set; }

        /// <summary>
        /// The fax package that DownloadUFD and DownloadPSA download.
        /// </summary>
        SoftwarePackage SelectedUFDPackageForDownload { get; set; }

        /// <summary>
        /// The package whose size the consumer fax install reads.
        /// </summary>
        SoftwarePackage SelectedPackageForDownload { get; set; }

        /// <summary>
        /// The downloaded package that the consumer scan and fax installs run.
        /// </summary>
        string DownloadedPackageFilePath { get; set; }

        bool IsScanSupported { get; set; }

        bool IsFaxSupported { get; set; }

        bool IsScanDriverAlreadyInstalled { get; set; }

        bool IsFaxDriverAlreadyInstalled { get; set; }

        bool IsPrintDriverAlreadyInstalled { get; set; }
    }
}
