/*
 * Checks the edges that the jobs rest on. These are rejected inputs, a queue that already exists,
 * packages that were never downloaded, launchers that start no installer, a missing device setup,
 * and a spooler with no matching queue. The fixture is the same base as JobTests.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

using IXVEVO.AppData;
using IXVEVO.Common.Contracts;

using Xunit;

namespace IXVEVO.SMBInstaller.Tests
{
    /// <summary>
    /// The rules, branches and error paths that the jobs rest on, and the harmless mistakes that
    /// the code checks for.
    /// </summary>
    public class RuleTests : InstallerTestBase
    {
        [Fact]
        public async Task PrintInstalls_RejectAnAddressUuidOrProductNumberThatIsNotOne()
        {
            // The stub accepts only IPv4 addresses; the reason is the result's name in brackets.
            AppData.SelectedPrinter.IpAddress = IPAddress.IPv6Loopback;
            Assert.False(await Installer.InstallPrintDriverSoftware());
            Assert.Equal("[FailedInvalidIPaddress]", AppData.DriverFailureResponse);

            // A USB printer with no product number fails staging as invalid input.
            AppData.SelectedPrinter = new Printer { IsUsbPrinter = true, DisplayName = "IXVEVO LaserJet" };
            Assert.False(await Installer.InstallPrintDriverSoftware());
            Assert.Equal("[FailedInvalidInputParameters]", AppData.DriverFailureResponse);

            // A UUID of only 16 hex digits cannot take the container ID's form. The consumer
            // install is expected to throw before writing, so the spooler file is never created.
            AppData.SelectedPrinter = new Printer { IpAddress = IPAddress.Loopback, Uuid = "0123456789abcdef" };
            await Assert.ThrowsAsync<ArgumentException>(() => Installer.InstallPrintDriverForConsumer());
            Assert.False(File.Exists(QueuesFile));
        }

        [Fact]
        public async Task InstallPrintDriverForConsumer_SucceedsWhenThePrintersQueueAlreadyExists()
        {
            Assert.True(await Installer.InstallPrintDriverForConsumer());
            // Clearing the name shows that the second call sets it again from the existing queue.
            AppData.InstalledPrintQueueName = null;

            // With neither scan nor fax supported, print is the whole install.
            Assert.True(await Installer.InstallPrintDriverForConsumer());

            Assert.Equal("IXVEVO Printer (127.0.0.1)", AppData.InstalledPrintQueueName);
            // A single line in the file shows that no second queue was added.
            Assert.Single(File.ReadAllLines(QueuesFile));
            Assert.Contains(100, Progress);
        }

        [Fact]
        public async Task Installs_FailWithoutADownloadedPackage()
        {
            Assert.False(Installer.InstallScanDriverSoftware());
            Assert.False(Installer.InstallFaxDriverSoftware());
            Assert.False(await Installer.InstallUSSDriverForConsumer());
            // With the package set, this failure comes from the missing downloaded file and not
            // from a missing package.
            AppData.SelectedPackageForDownload = Package("IXVEVO-UFDInstall.exe");
            Assert.False(await Installer.InstallUFDDriverForConsumer());

            // A package URI that names no file downloads nothing to run.
            AppData.SelectedUSSPackageForDownload = new SoftwarePackage { DownloadUri = new Uri(Path.GetTempPath()), SizeMb = 10 };
            // The temp path's URI ends in a separator, so its last segment is empty.
            // ParseFileNameFromUri gives null and the download is skipped.
            Installer.DownloadUSS();
            Assert.False(Installer.InstallScanDriverSoftware());
        }

        /// <summary>
        /// A launcher that exits without starting the installer that the install waits for (here
        /// the stand-in under another name) fails the install, in each flow, within the time given.
        /// </summary>
        [Fact]
        public async Task Installs_FailWhenTheLauncherStartsNoInstaller()
        {
            string launcher = Path.Combine(Path.GetDirectoryName(QueuesFile), "Launcher.exe");
            // The same Launcher.exe serves all four flows; DownloadUSS and DownloadUFD both place
            // it in the downloads folder.
            File.Copy(StandIn("IXVEVO-DQEX5.exe"), launcher);
            AppData.SelectedPackageForDownload = new SoftwarePackage { DownloadUri = new Uri(launcher), SizeMb = 10 };
            AppData.SelectedUSSPackageForDownload = AppData.SelectedPackageForDownload;
            AppData.SelectedUFDPackageForDownload = AppData.SelectedPackageForDownload;
            Installer.DownloadUSS();
            Installer.DownloadUFD();
            AppData.DownloadedPackageFilePath = Downloaded("Launcher.exe");

            // The synchronous installs run on Task.Run so that Ended can time them out.
            Assert.False(await Ended(Task.Run(() => Installer.InstallScanDriverSoftware())));
            Assert.False(await Ended(Task.Run(() => Installer.InstallFaxDriverSoftware())));
            Assert.False(await Ended(Installer.InstallUSSDriverForConsumer()));
            Assert.False(await Ended(Installer.InstallUFDDriverForConsumer()));
        }

        private static async Task<bool> Ended(Task<bool> install)
        {
            // If the 30-second delay finishes first, Assert.Same fails, so a hanging install fails
            // the test instead of blocking it.
            Assert.Same(install, await Task.WhenAny(install, Task.Delay(TimeSpan.FromSeconds(30))));
            return install.Result;
        }

        [Fact]
        public void RetryUSSDeviceInstallationFailure_FailsWithoutAnInstalledDeviceSetup()
        {
            string folder = Environment.CurrentDirectory;
            // The temp folder holds no device setup. The finally block restores the directory
            // because every test in the process shares it.
            Environment.CurrentDirectory = Path.GetTempPath();
            try
            {
                Assert.False(Installer.RetryUSSDeviceInstallationFailure());
            }
            finally
            {
                Environment.CurrentDirectory = folder;
            }
        }

        [Fact]
        public void QueueChecks_FindNothingWithoutAnyQueue()
        {
            AppData.InstalledPrintQueueName = "IXVEVO Printer";

            Assert.False(Installer.IsPrintQueueInstalled());
            Assert.False(Installer.IsPrintQueueAlreadyInstalled());
            Assert.False(Installer.CheckUSBPrintQueueWin10());
            // With no spooler file the stub lists no queues, and the count is -1; compare 0 below,
            // where queues exist but none matches.
            Assert.Equal(-1, Installer.PrintTestPageCount());
        }

        [Fact]
        public void QueueChecks_FindNothingInAnotherPrintersQueue()
        {
            // This queue differs from the printer in name, container ID and compatible IDs, so
            // none of the checks matches it.
            AddQueue("Front Desk", UpdDriver, "fedcba98-7654-3210-fedc-ba9876543210", "USB\\VID_03F0&PID_9999", 2);
            AppData.SelectedPrinter.DeviceId = "USB\\VID_03F0&PID_1234";

            Assert.False(Installer.IsPrintQueueAlreadyInstalled());
            Assert.False(Installer.CheckUSBPrintQueueWin10());
            Assert.Equal(0, Installer.PrintTestPageCount());
        }
    }
}
