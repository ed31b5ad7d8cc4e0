using System.Threading.Tasks;

namespace IXVEVO.SMBInstaller.Contracts
{
    /// <summary>
    /// Contract only: every member is declared here without a body, so the behaviour and failure
    /// handling described in the summaries belongs to each implementing class. The print, USS and
    /// UFD consumer installs are asynchronous, while the scan, fax and queue checks return
    /// synchronously.
    /// </summary>
    public interface IInstallDriverSoftware
    {
        /// <summary>
        /// Installs the driver specifically for IXVEVO consumer printer(USS & UFD is not included)
        /// </summary>
        Task<bool> InstallPrintDriverSoftware();

        /// <summary>
        /// Installs IXVEVO scanning software
        /// </summary>
        bool InstallScanDriverSoftware();

        /// <summary>
        /// Installs IXVEVO fax software
        /// </summary>
        bool InstallFaxDriverSoftware();

        /// <summary>
        /// Checks if IXVEVO print queue is installed for selected system port
        /// </summary>
        bool IsPrintQueueInstalled();

        /// <summary>
        /// Check if USS is already installed and downloads USS software
        /// </summary>
        void DownloadUSS();

        /// <summary>
        /// Checks if Printer is already installed and downloads UFD software
        /// </summary>
        void DownloadUFD();
        /// <summary>
        /// Like DownloadUSS and DownloadUFD, this returns nothing, so a caller cannot learn from the
        /// call itself whether the download happened or failed.
        /// </summary>
        void DownloadPSA();

        //
        // Summary:
        //     Checks if IXVEVO print queue is already installed for the printer that is discovered
        //     on WiFi or Ethernet
        //
        // Returns:
        //     Returns 'true' if already installed else returns 'false'
        bool IsPrintQueueAlreadyInstalled();

        //
        // Summary:
        //     Checks if Win 10 system USB Print queue exists
        //     > The app logs flooding with below message --> "Possible URL protocol problem
        //     for 'http' 'localhost:60000'". The main reason to hit this issue is Win 10 system's
        //     USB queue gets deleted after install OS update.
        //
        // Returns:
        //     Returns 'true' if USB Print Queue exists, 'false' if USB Port Queue does not exists.
        bool CheckUSBPrintQueueWin10();

        //
        // Summary:
        //     Retry to install USS device driver installation, with forcefully uninstalling USS driver
        //     and uninstalling it's dependecy packages if dependency components are matching.
        //
        // Returns:
        //     Returns 'true' if driver installation is successful else retruns 'false'.
        bool RetryUSSDeviceInstallationFailure();

        /// <summary>
        /// Gets the Print Test page count.
        /// </summary>
        /// <value>The print test page count.</value>
        int PrintTestPageCount();

        //
        // Summary:
        //     Installs the driver specifically for IXVEVO consumer printer
        Task<bool> InstallPrintDriverForConsumer();

        //
        // Summary:
        //     Installs the USS driver specifically for IXVEVO consumer printer
        Task<bool> InstallUSSDriverForConsumer();

        //
        // Summary:
        //     Installs the UFD driver specifically for IXVEVO consumer printer
        Task<bool> InstallUFDDriverForConsumer();
    }
}
