// Stand-in for the settings, requests, responses and queues of the print and scan library, which
// can't be had here. See PrintScanDoctor.cs.
namespace Hp.PrintScanDoctor
{
    public class PsdrConfigSettings
    {
        public bool userOptInValue;

        public Enums.StackType hpSmartAppStackType;
    }

    public class PsdrInstallRequest
    {
        public string IpAddress { get; set; }

        public string UUId { get; set; }
    }

    public class PsdrInstallPrinterResponse
    {
        public string PrintQueueName { get; set; }

        public Enums.PsdrResult Result { get; set; }
    }

    public class PrintQueue
    {
        public string FriendlyName { get; set; }

        public string DriverName { get; set; }

        public string ContainerID { get; set; }

        public string CompatibleIDs { get; set; }

        public int JobsCount { get; set; }
    }
}

namespace Hp.PrintScanDoctor.Enums
{
    public enum StackType
    {
        UpdStack
    }

    public enum PsdrResult
    {
        Success,
        PrintQueueAlreadyExists,
        DriverStaged,
        DriverAlreadyUptoDate,
        Failed,
        FailedInvalidInputParameters,
        FailedInvalidIPaddress,
        FailedInvalidUUID,
        FailedToCreatePrintQueue,
        FailedToCreatePSAPrintQueue,
        FailedToDiscoverPrinter,
        FailedInternalError,
        FailedOperationTimedout,
        FailedDriverOnlyPackageNotAvailable,
        FailedToDownloadDriver,
        FailedFTPDriverVersionIsLower,
        FailedToExtractDriverArchive,
        FailedToStageDriver
    }
}
