using System.IO;
using System.Net;
using System.Threading.Tasks;

using IXVEVO.AppData;

using Xunit;

namespace IXVEVO.SMBInstaller.Tests
{
    /// <summary>
    /// One test for each job, called as the caller calls it.
    /// </summary>
    public class JobTests : InstallerTestBase
    {
        [Fact]
        public async Task InstallPrintDriverSoftware_CreatesTheNetworkPrintersQueue()
        {
            Assert.True(await Installer.InstallPrintDriverSoftware());

            // The queue name follows the stub's pattern, "IXVEVO Printer (" plus the address plus
            // ")".
            Assert.Equal("IXVEVO Printer (127.0.0.1)", AppData.InstalledPrintQueueName);
            // The dashless UUID is expected in the spooler in 8-4-4-4-12 form:
            // 0123456789abcdef0123456789abcdef becomes 01234567-89ab-cdef-0123-456789abcdef.
            Assert.Contains("IXVEVO Printer (127.0.0.1)\t" + UpdDriver + "\t" + ContainerId, File.ReadAllText(QueuesFile));
            // 100 in the recorded progress shows that the install reported completion.
            Assert.Contains(100, Progress);
        }

        [Fact]
        public async Task InstallPrintDriverSoftware_StagesTheUsbPrintersDriver()
        {
            // The stub stages a driver for any non-empty product number.
            AppData.SelectedPrinter = new Printer { IsUsbPrinter = true, ProductNumber = "4ZB84A", DisplayName = "IXVEVO LaserJet" };
            // The queue that a plug-in would make is written by hand; the install is expected to
            // pick it because its name contains the DisplayName.
            AddQueue("IXVEVO LaserJet (USB)", UpdDriver, "", "USB\\VID_03F0", 0);

            Assert.True(await Installer.InstallPrintDriverSoftware());

            Assert.Equal("IXVEVO LaserJet (USB)", AppData.InstalledPrintQueueName);
            Assert.Contains(100, Progress);
        }

        [Fact]
        public async Task InstallPrintDriverForConsumer_CreatesTheQueueAndEndsOnThePrintShare()
        {
            // With scan and fax both supported, print is one of three parts, so the test expects
            // progress to stop at 33. RuleTests expects 100 when neither is supported.
            AppData.IsScanSupported = true;
            AppData.IsFaxSupported = true;

            Assert.True(await Installer.InstallPrintDriverForConsumer());

            Assert.Equal("IXVEVO Printer (127.0.0.1)", AppData.InstalledPrintQueueName);
            Assert.Contains(ContainerId, File.ReadAllText(QueuesFile));
            Assert.Contains(33, Progress);
        }

        [Fact]
        public void DownloadUSS_PutsTheScanPackageInTheDownloadsFolder()
        {
            AppData.SelectedUSSPackageForDownload = Package("IXVEVO-DQEX5.exe");

            Installer.DownloadUSS();

            Assert.True(File.Exists(Path.Combine(DownloadManager.DownloadsPath, "IXVEVO-DQEX5.exe")));
        }

        [Fact]
        public void DownloadUFDAndDownloadPSA_PutTheFaxPackageInTheDownloadsFolder()
        {
            AppData.SelectedUFDPackageForDownload = Package("IXVEVO-UFDInstall.exe");
            string package = Path.Combine(DownloadManager.DownloadsPath, "IXVEVO-UFDInstall.exe");

            Installer.DownloadUFD();
            Assert.True(File.Exists(package));
            // Deleting the file between the calls shows that DownloadPSA fetches the UFD package
            // itself, so the first download cannot satisfy the second check.
            File.Delete(package);
            Installer.DownloadPSA();
            Assert.True(File.Exists(package));
        }

        [Theory]
        [InlineData("127.0.0.1", true, null)]
        [InlineData(null, false, "[Unknown error code: 87]")]
        public void InstallScanDriverSoftware_RunsTheDownloadedScanPackage(string ipAddress, bool installed, string failure)
        {
            AppData.SelectedPrinter.IpAddress = ipAddress == null ? null : IPAddress.Parse(ipAddress);
            AppData.SelectedUSSPackageForDownload = Package("IXVEVO-DQEX5.exe");
            Installer.DownloadUSS();
            // The install runs the downloaded file, so it needs the run bit, as the caller gives
            // it.
            Downloaded("IXVEVO-DQEX5.exe");

            Assert.Equal(installed, Installer.InstallScanDriverSoftware());

            Assert.Equal(failure, AppData.DriverFailureResponse);
            // Progress reaches 100 in the failure row as well.
            Assert.Contains(100, Progress);
        }

        /// <summary>
        /// The failure runs the package that DownloadPSA downloaded: 87 maps to its reason only
        /// when the installer did start.
        /// </summary>
        [Theory]
        [InlineData("127.0.0.1", false, true, null)]
        [InlineData(null, true, false, "[ERROR_INVALID_PARAMETER-87L]")]
        public void InstallFaxDriverSoftware_RunsTheDownloadedFaxPackage(string ipAddress, bool psa, bool installed, string failure)
        {
            AppData.SelectedPrinter.IpAddress = ipAddress == null ? null : IPAddress.Parse(ipAddress);
            AppData.SelectedUFDPackageForDownload = Package("IXVEVO-UFDInstall.exe");
            if (psa)
            {
                Installer.DownloadPSA();
            }
            else
            {
                Installer.DownloadUFD();
            }
            Downloaded("IXVEVO-UFDInstall.exe");

            Assert.Equal(installed, Installer.InstallFaxDriverSoftware());

            Assert.Equal(failure, AppData.DriverFailureResponse);
            Assert.Contains(100, Progress);
        }

        [Theory]
        [InlineData("127.0.0.1", true, null)]
        [InlineData(null, false, "[Unknown error code: 87]")]
        public async Task InstallUSSDriverForConsumer_RunsTheDownloadedPackage(string ipAddress, bool installed, string failure)
        {
            AppData.SelectedPrinter.IpAddress = ipAddress == null ? null : IPAddress.Parse(ipAddress);
            // The consumer installs run DownloadedPackageFilePath directly, with no download step.
            AppData.DownloadedPackageFilePath = StandIn("IXVEVO-DQEX5.exe");

            Assert.Equal(installed, await Installer.InstallUSSDriverForConsumer());

            Assert.Equal(failure, AppData.DriverFailureResponse);
            Assert.Contains(100, Progress);
        }

        [Theory]
        [InlineData("127.0.0.1", true, null)]
        [InlineData(null, false, "[ERROR_INVALID_PARAMETER-87L]")]
        public async Task InstallUFDDriverForConsumer_RunsTheDownloadedPackage(string ipAddress, bool installed, string failure)
        {
            AppData.SelectedPrinter.IpAddress = ipAddress == null ? null : IPAddress.Parse(ipAddress);
            // The consumer fax install reads this package's size, so the package must be set even
            // though nothing is downloaded.
            AppData.SelectedPackageForDownload = Package("IXVEVO-UFDInstall.exe");
            AppData.DownloadedPackageFilePath = StandIn("IXVEVO-UFDInstall.exe");

            Assert.Equal(installed, await Installer.InstallUFDDriverForConsumer());

            Assert.Equal(failure, AppData.DriverFailureResponse);
            Assert.Contains(100, Progress);
        }

        [Theory]
        [InlineData("127.0.0.1", true)]
        [InlineData(null, false)]
        public void RetryUSSDeviceInstallationFailure_RunsTheInstalledDeviceSetup(string ipAddress, bool installed)
        {
            AppData.SelectedPrinter.IpAddress = ipAddress == null ? null : IPAddress.Parse(ipAddress);

            // This job needs no package. It depends on the device setup found from the current
            // directory, which RuleTests removes by switching to the temp folder.
            Assert.Equal(installed, Installer.RetryUSSDeviceInstallationFailure());

            Assert.Contains(100, Progress);
        }

        [Theory]
        [InlineData("IXVEVO Printer", true)]
        [InlineData("IXVEVO Scanner", false)]
        public void IsPrintQueueInstalled_LooksForAQueueContainingTheInstalledName(string installedName, bool installed)
        {
            // The match is by containment: "IXVEVO Printer_1" contains "IXVEVO Printer" but not
            // "IXVEVO Scanner".
            AddQueue("IXVEVO Printer_1", UpdDriver, ContainerId, "", 0);
            AppData.InstalledPrintQueueName = installedName;

            Assert.Equal(installed, Installer.IsPrintQueueInstalled());
        }

        [Fact]
        public void IsPrintQueueAlreadyInstalled_FindsTheUsbQueueByNameAndTheNetworkQueueByContainerId()
        {
            // The USB match ignores case: "Office (ixvevo laserjet)" contains "IXVEVO LaserJet".
            AddQueue("Office (ixvevo laserjet)", UpdDriver, "", "", 0);
            // The network queue is found by container ID alone; its name in brackets need not
            // match the printer's address.
            AddQueue("IXVEVO Printer (10.0.0.9)", UpdDriver, ContainerId, "", 0);

            AppData.SelectedPrinter = new Printer { IsUsbPrinter = true, DisplayName = "IXVEVO LaserJet" };
            Assert.True(Installer.IsPrintQueueAlreadyInstalled());
            Assert.Equal("Office (ixvevo laserjet)", AppData.InstalledPrintQueueName);

            // FormatUuid puts a UUID with dashes anywhere into the container ID's form.
            AppData.SelectedPrinter = new Printer { Uuid = "0123-456789abcdef0123456789ab-cdef" };
            Assert.True(Installer.IsPrintQueueAlreadyInstalled());
            Assert.Equal("IXVEVO Printer (10.0.0.9)", AppData.InstalledPrintQueueName);
        }

        [Theory]
        [InlineData(UpdDriver, true)]
        [InlineData("Microsoft IPP Class Driver", false)]
        public void CheckUSBPrintQueueWin10_WantsTheDevicesQueueOnTheUniversalDriver(string driverName, bool found)
        {
            // Only a queue on the universal driver counts; the same device ID on the IPP class
            // driver gives false.
            AddQueue("IXVEVO LaserJet", driverName, "", "USB\\VID_03F0&PID_1234", 0);
            AppData.SelectedPrinter.DeviceId = "USB\\VID_03F0&PID_1234";

            Assert.Equal(found, Installer.CheckUSBPrintQueueWin10());
        }

        [Fact]
        public void PrintTestPageCount_CountsTheJobsOfThePrintersQueue()
        {
            // The queue's container ID matches the printer's UUID, so its JobsCount of 3 is
            // returned.
            AddQueue("IXVEVO LaserJet (Network)", UpdDriver, ContainerId, "", 3);

            Assert.Equal(3, Installer.PrintTestPageCount());
        }
    }
}
