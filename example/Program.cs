/*
 * Runs the network-printer install from the command line. It builds the install state from the
 * arguments and wires a progress printer to an event aggregator. It then drives
 * InstallDriverSoftware through the print install, the scan package download and the scan install,
 * in that order. The scan install runs the file that DownloadUSS put in the downloads folder, so
 * the download and the run bit must come first. The program returns 0 only when the scan install
 * succeeds; a failed print install stops it early with 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;

using Caliburn.Micro;

using IXVEVO.AppData;
using IXVEVO.Common;
using IXVEVO.Common.Contracts;
using IXVEVO.SMBInstaller;

namespace Example
{
    /// <summary>
    /// Does the caller's part: installs the print driver and the scan software for a network
    /// printer. Usage: Example.exe IP-ADDRESS UUID [SCAN-PACKAGE-URI]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string packageUri = args.Length > 2
                ? args[2]
                : new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IXVEVO-DQEX5.exe")).AbsoluteUri;
            // args[0] must parse as an IP address and args[1] must be present, or this throws
            // before anything is installed.
            var appInstanceData = new AppInstanceData
            {
                SelectedPrinter = new Printer { IpAddress = IPAddress.Parse(args[0]), Uuid = args[1] },
                SelectedUSSPackageForDownload = new SoftwarePackage { DownloadUri = new Uri(packageUri), SizeMb = 1 }
            };
            var downloadManager = new SoftwareDownloadManager(Path.Combine(Path.GetTempPath(), "IXVEVO-downloads"));
            var eventAggregator = new EventAggregator();
            var progressPrinter = new ProgressPrinter();
            // Handlers subscribed on the published thread run on whichever thread publishes, so no
            // UI dispatcher is needed.
            eventAggregator.SubscribeOnPublishedThread(progressPrinter);
            var installer = new InstallDriverSoftware(appInstanceData, downloadManager, null, eventAggregator);

            // Blocking on the async install suits a console Main, and any exception surfaces
            // unwrapped.
            bool printInstalled = installer.InstallPrintDriverSoftware().GetAwaiter().GetResult();
            Console.WriteLine("Print install: " + printInstalled + " " + (printInstalled ? appInstanceData.InstalledPrintQueueName : appInstanceData.DriverFailureResponse));
            if (!printInstalled)
            {
                return 1;
            }

            installer.DownloadUSS();
            string package = Path.Combine(downloadManager.DownloadsPath, downloadManager.ParseFileNameFromUri(new Uri(packageUri)));
            // Linux runs a downloaded file only with its run bit; Windows doesn't need it.
            Process.Start("chmod", "+x \"" + package + "\"").WaitForExit();
            bool scanInstalled = installer.InstallScanDriverSoftware();
            Console.WriteLine("Scan install: " + scanInstalled + (scanInstalled ? "" : " " + appInstanceData.DriverFailureResponse));

            Console.WriteLine("Print queue installed: " + installer.IsPrintQueueInstalled());
            return scanInstalled ? 0 : 1;
        }

        /// <summary>
        /// Prints each progress message's percentage.
        /// </summary>
        private class ProgressPrinter : IHandle<DownloadMessage>, IHandle<DownloadUSSMessage>
        {
            /// <summary>
            /// There are two handlers because each flow publishes its own message type.
            /// </summary>
            public Task HandleAsync(DownloadMessage message, System.Threading.CancellationToken cancellationToken)
            {
                Console.WriteLine("Progress: " + message.ProgressPercentage + "%");
                return Task.CompletedTask;
            }

            public Task HandleAsync(DownloadUSSMessage message, System.Threading.CancellationToken cancellationToken)
            {
                Console.WriteLine("Progress: " + message.ProgressPercentage + "%");
                return Task.CompletedTask;
            }
        }
    }
}
