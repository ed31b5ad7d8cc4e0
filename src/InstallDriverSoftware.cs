/*
 * Installs print, USS and UFD software and publishes an estimated progress percentage to the UI
 * through the event aggregator. Print drivers go through PrintScanDoctor, which either creates a
 * network print queue or stages a driver by product number. USS and UFD packages are executables
 * that are started, after which the process list is polled for a second installer whose exit code
 * becomes the result. The download methods store launch paths and the package size in fields that
 * the later install calls read, so they must run first. Start and end percentages depend on which
 * drivers are supported and already installed. Failure text and queue names are written back into
 * the shared app instance data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Caliburn.Micro;

using IXVEVO.AppData;
using IXVEVO.Common.Contracts;
using IXVEVO.SMBInstaller.Contracts;
using Hp.PrintScanDoctor;
using Hp.PrintScanDoctor.Enums;

using NLog;

namespace IXVEVO.SMBInstaller
{
    /// <summary>
    /// Instance state carries results between calls. The launch paths and package size written by
    /// the download methods are read by the install methods, and queue names and failure text go
    /// into the injected app instance data. Callers therefore need one instance per install run,
    /// and must call the download method before the matching install method.
    /// </summary>
    public class InstallDriverSoftware : IInstallDriverSoftware
    {
        /// <summary>
        /// Every method in the class logs through this single named logger, whether it handles
        /// print, scan or fax steps, so all their lines share one log source.
        /// </summary>
        private static readonly NLog.Logger _log = NLog.LogManager.GetLogger("EasyStart.InstallPrintDriver");
        private readonly IAppInstanceData _appInstanceData;
        private readonly ISoftwareDownloadManager _softwareDownloadManager;
        
        private readonly IConfigManager _configManager;
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Package size in bytes, written by DownloadUSS, DownloadUFD, DownloadPSA and
        /// InstallUFDDriverForConsumer, and read by InstallUSS, InstallUFD and
        /// InstallUFDDriverForConsumer. The last writer wins. Every size derived from it is a
        /// fraction of this total, so for a package of many bytes the simulated percentages depend
        /// only on elapsed time and not on the actual size.
        /// </summary>
        private long _totalPackageSize;
        private long _currentInstalledSize;
        int _installSpeed = 102400;
        /// <summary>
        /// Full path of the downloaded USS installer, set by DownloadUSS. Until then it is empty,
        /// and InstallUSS rejects an empty path, so InstallScanDriverSoftware returns false if it
        /// is called first.
        /// </summary>
        string appToLaunch = "";
        /// <summary>
        /// Full path of the downloaded UFD installer, set by DownloadUFD or DownloadPSA. If it is
        /// still empty, Process.Start in InstallUFD throws for the missing file name, and the catch
        /// there returns -1.
        /// </summary>
        string faxToLaunch = "";

        public InstallDriverSoftware(IAppInstanceData appInstanceData, ISoftwareDownloadManager softwareDownloadManager, IConfigManager configManager, IEventAggregator eventAggregator)
        {
            this._appInstanceData = appInstanceData;
            this._softwareDownloadManager = softwareDownloadManager;

            this._configManager = configManager;
            _eventAggregator = eventAggregator;
        }

        /// <summary>
        /// Win32 lookup used only by GetWin32ErrorMessage. With CharSet.Auto the Unicode entry
        /// point is bound on current Windows, so nSize and the returned count are measured in
        /// characters, not bytes.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern int FormatMessage(int dwFlags, IntPtr lpSource, int dwMessageId, int dwLanguageId, StringBuilder lpBuffer, int nSize, IntPtr Arguments);
       
        /// <summary>
        /// Installs the print driver and reports progress with DownloadUSSMessage. Network printers
        /// get a print queue created from their IP address and UUID, while USB printers only get a
        /// driver downloaded and staged by product number. It returns true on success, with a final
        /// 100% message. On failure it returns false and stores the bracketed result name in
        /// DriverFailureResponse, with no final message.
        /// </summary>
        public async Task<bool> InstallPrintDriverSoftware()
        {
            PsdrConfigSettings configSettings = new PsdrConfigSettings()
            {
                userOptInValue = false,
                hpSmartAppStackType = StackType.UpdStack
            };
            // The same configured instance serves both branches below, and the network install
            // request is filled in only for non-USB printers.
            PrintScanDoctor printScan = new PrintScanDoctor(configSettings);
            PsdrInstallRequest installReq = new PsdrInstallRequest();

            // if not usb print queue
            if (!_appInstanceData.SelectedPrinter.IsUsbPrinter)
            {
                // FormatUuid throws for an empty UUID or one that is not 32 characters without
                // dashes. Nothing here catches that, so the exception leaves this method before
                // any progress is shown.
                var ipAddress = _appInstanceData.SelectedPrinter.IpAddress.ToString();
                installReq.IpAddress = ipAddress;
                var uuId =  FormatUuid(_appInstanceData.SelectedPrinter.Uuid);
                _log.Debug("The UUID of the device is " + uuId);
                installReq.UUId = uuId;
            }

            // Start the estimated time calculation
            double estimatedInstallationTimeInSeconds = 240; // Estimated time in seconds (can be adjusted)
            // The stopwatch starts before the progress task, so the estimate counts from the
            // moment the install request is prepared.
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            // Shared with the background progress loop, which polls it once a second. Each return
            // path below sets it to true before returning, and that stops the loop.
            bool installCompleted = false;
            int progress = 0;

            // Start a task to simulate progress and update UI
            Task.Run(() =>
            {
                // Linear estimate over 240 seconds: 60 s gives 25, 120 s gives 50, and 230.4 s
                // reaches the cap of 96. The task is not awaited and runs on a pool thread,
                // sleeping one second per pass until installCompleted is set.
                int progressCap = 96;
                int incrementIntervalSeconds = 30;
                DateTime lastIncrementTime = DateTime.Now;

                while (!installCompleted)
                {
                    double elapsedTimeInSeconds = stopwatch.Elapsed.TotalSeconds;

                    // Calculate progress
                    progress = (int)((elapsedTimeInSeconds / estimatedInstallationTimeInSeconds) * 100);

                    // Cap progress at 96%
                    progress = Math.Min(progress, progressCap);

                    // Slow increment up to 99% only when progress is capped
                    if (progress == progressCap && (DateTime.Now - lastIncrementTime).TotalSeconds >= incrementIntervalSeconds)
                    {
                        // Only fires while the value sits at the cap and at least 30 seconds have
                        // passed since lastIncrementTime. It then adds one to that pass's value,
                        // which shows 97.
                        progress = Math.Min(progress + 1, 99); // Increment by 1 until completion
                        lastIncrementTime = DateTime.Now;
                    }

                    DownloadUSSMessage progressMessage = new DownloadUSSMessage
                    {
                        ProgressPercentage = progress
                    };
                    // PublishOnUIThread marshals the message to the UI thread. Subscribers receive
                    // it by message type, so this method's DownloadUSSMessage reaches different
                    // handlers than the DownloadMessage used by the consumer methods.
                    _eventAggregator.PublishOnUIThread(progressMessage);

                    Thread.Sleep(1000); // Update progress every second
                }
            });

            PsdrInstallPrinterResponse response = null;

            // Seeded with the success value but overwritten by the USB branch before it is read,
            // since the network branch returns without touching it.
            PsdrResult result = PsdrResult.DriverStaged;
            if (!_appInstanceData.SelectedPrinter.IsUsbPrinter)
            {
                // InstallPrinterDevice is synchronous, so it runs on a pool thread and the
                // caller's await does not block the UI while the queue is created.
                await Task.Run(() =>
                {
                    response = printScan.InstallPrinterDevice(installReq);
                });

                // The name is stored before the result is checked, so even a failed attempt
                // overwrites InstalledPrintQueueName. IsPrintQueueAlreadyInstalled may then
                // replace it with an existing queue's friendly name.
                _appInstanceData.InstalledPrintQueueName = response.PrintQueueName;
                _log.Debug("The Installed Print Queue name is " + response.PrintQueueName);

                _log.Debug("Response is " + response.Result.ToString());
                bool alreadyInstalled = false;

                //When  Driver downloaded is Same version as print driver
                if (response.Result.Equals(PsdrResult.FailedToCreatePrintQueue))
                {
                    // A failure to create the queue still counts as success when a matching queue
                    // already exists. IsPrintQueueAlreadyInstalled is only called for this one
                    // result.
                    alreadyInstalled = IsPrintQueueAlreadyInstalled();
                }
                // Three outcomes count as success: Success, PrintQueueAlreadyExists, or a failed
                // creation for which an existing queue was found. Every other result goes to the
                // failure branch.
                if (response.Result.Equals(PsdrResult.Success) || response.Result.Equals(PsdrResult.PrintQueueAlreadyExists) || alreadyInstalled)
                {
                    _log.Debug("Driver installation is successful. Response is " + response.Result.ToString());
                    // The flag is set before the 100% message so that the loop stops publishing
                    // estimates after this pass.
                    installCompleted = true;
                    var downloadUSSMessage = new DownloadUSSMessage
                    {
                        ProgressPercentage = 100
                    };
                    _eventAggregator.PublishOnUIThread(downloadUSSMessage);
                    return true;
                }

                else
                {
                    installCompleted = true;
                    // Failure text is the bracketed enum name from GetPsdrResultMessage, for
                    // example "[FailedToDiscoverPrinter]". The bar stays at the last estimate the
                    // loop published.
                    _appInstanceData.DriverFailureResponse = GetPsdrResultMessage(response.Result);
                    _log.Debug("Driver installation is failed.Response is " + response.Result.ToString());
                    return false;
                }
            }

            // USB path: the driver is downloaded and staged by product number, and no print queue
            // is created here.
            await Task.Run(() =>
            {
                result = printScan.DownloadAndStageDriver(_appInstanceData.SelectedPrinter.ProductNumber);
            });
            // Called for its side effect. When an installed queue's friendly name contains the
            // printer's display name, that name is stored as InstalledPrintQueueName.
            IsPrintQueueAlreadyInstalled();
            // Only DriverStaged counts as success. Any other value, including
            // DriverAlreadyUptoDate, is recorded as a failure.
            if (result.Equals(PsdrResult.DriverStaged))
            {
                _log.Debug("Driver installation is successful. Response is " + result.ToString());
                installCompleted = true;
                var downloadUSSMessage = new DownloadUSSMessage
                {
                    ProgressPercentage = 100
                };
                _eventAggregator.PublishOnUIThread(downloadUSSMessage);
                return true;
            }

            else
            {
                installCompleted = true;
                _appInstanceData.DriverFailureResponse = GetPsdrResultMessage(result);
                _log.Debug("Driver installation is failed.Response is " + result.ToString());
                return false;
            }
        }

        /// <summary>
        /// Starts downloading the selected USS package and records the installer's local path for
        /// InstallUSS. The size is stored in bytes: SizeMb 150 gives 150 × 1024 × 1024 =
        /// 157,286,400. When no package is selected, nothing changes, and appToLaunch and the size
        /// keep their earlier values.
        /// </summary>
        public void DownloadUSS()
        {
           
            if (_appInstanceData.SelectedUSSPackageForDownload != null)
            {
                this._softwareDownloadManager.StartPackageDownload(this._appInstanceData.SelectedUSSPackageForDownload);

                // The installer file name comes from the download URI. If it parses to null,
                // appToLaunch stays null, and InstallUSS rejects that as an empty path and returns
                // -1.
                this.appToLaunch = this._softwareDownloadManager.ParseFileNameFromUri(this._appInstanceData.SelectedUSSPackageForDownload.DownloadUri);

                if (this.appToLaunch != null)
                {
                    this.appToLaunch = Path.Combine(this._softwareDownloadManager.DownloadsPath, this.appToLaunch);
                }
                // Calculate total package size
                _totalPackageSize = (long)_appInstanceData.SelectedUSSPackageForDownload.SizeMb * 1024 * 1024;
            }

        }

        /// <summary>
        /// Same steps as DownloadUSS but for the UFD package, writing faxToLaunch. It overwrites
        /// the shared _totalPackageSize, so whichever download ran last sets the size that both
        /// InstallUSS and InstallUFD read.
        /// </summary>
        public void DownloadUFD()
        {
            if (_appInstanceData.SelectedUFDPackageForDownload != null)
            {
                this._softwareDownloadManager.StartPackageDownload(this._appInstanceData.SelectedUFDPackageForDownload);

                this.faxToLaunch = this._softwareDownloadManager.ParseFileNameFromUri(this._appInstanceData.SelectedUFDPackageForDownload.DownloadUri);

                if (this.faxToLaunch != null)
                {
                    this.faxToLaunch = Path.Combine(this._softwareDownloadManager.DownloadsPath, this.faxToLaunch);
                }
                // Calculate total package size
                _totalPackageSize = (long)_appInstanceData.SelectedUFDPackageForDownload.SizeMb * 1024 * 1024;
            }
        }

        
        /// <summary>
        /// Runs InstallUSS on the path left by DownloadUSS. An exit code of 0 gives true. Both -1
        /// (launch, validation or lookup failure) and any non-zero installer code give false.
        /// </summary>
        public bool InstallScanDriverSoftware()
        {
            int result = this.InstallUSS(this.appToLaunch);

            if (result == 0)
            {
                _log.Debug("Scan software and driver installation is success." + result.ToString());
               
                return true;
            }
            else
            {
                _log.Debug("Scan software and driver installation is failed." + result.ToString());
                return false;
            }
        }

        

        /// <summary>
        /// Runs InstallUFD on the path left by DownloadUFD or DownloadPSA. Only an exit code of 0
        /// gives true.
        /// </summary>
        public bool InstallFaxDriverSoftware()
        {
            int result = this.InstallUFD(this.faxToLaunch);

            if (result == 0)
            {
                _log.Debug("Fax driver installation is success." + result.ToString());
               
                return true;
            }
            else
            {
                _log.Debug("Fax driver installation is failed." + result.ToString());
                return false;
            }
        }

        /// <summary>
        /// Wraps RetryUSSInstallationFailure. Exit code 0 gives true, and -1 or any other installer
        /// code gives false. The failure text has already been stored by the wrapped method.
        /// </summary>
        public bool RetryUSSDeviceInstallationFailure()
        {
            int result = this.RetryUSSInstallationFailure();
            if (result == 0)
            {
                _log.Debug("USS device installation is success." + result.ToString());
                
                return true;
            }
            else
            {
                _log.Debug("USS device installation is failed." + result.ToString());
                return false;
            }
        }

        /// <summary>
        /// Substring test against the stored queue name, so a stored "Model" also matches a
        /// duplicate queue called "Model_1". InstalledPrintQueueName must be non-null, because
        /// string.Contains(null) throws ArgumentNullException and nothing here catches it. An empty
        /// name matches the first queue in the list.
        /// </summary>
        public bool IsPrintQueueInstalled()
        {
            // Created without configuration settings. Each queue query in this class builds its
            // own PrintScanDoctor instead of sharing the configured one from the install methods.
            PrintScanDoctor printScanDr = new PrintScanDoctor();
            List<string> printQueueNames = printScanDr.GetInstalledPrintQueueNames();
            string prefix = _appInstanceData.InstalledPrintQueueName;
            string foundMatch = printQueueNames.Find(x => x.Contains(prefix));
            if (foundMatch != null)
            {
                if (foundMatch.Contains(prefix))
                {
                    //This is to match with duplicate print queue name like PrinterModelName and PrinterModelName_1
                    _log.Debug("The Installed Print Queue name is found" + prefix);
                    return true;
                }
                else
                {
                    _log.Debug("The Installed Print Queue name is not found" + prefix);
                    return false;
                }
            }

            else
            {
                _log.Debug("The Installed Print Queue name is not found" + prefix);
                return false;
            }
        }

        /// <summary>
        /// Looks for an existing IXVEVO queue for the selected printer. On a match it saves the
        /// queue's friendly name as the installed queue name. USB printers are matched by display
        /// name inside the friendly name, and network printers by container ID.
        /// </summary>
        public bool IsPrintQueueAlreadyInstalled()
        {
            // The queue query runs before the null guards, so it is made even in calls that then
            // return false for a missing printer.
            var printScanDr = new PrintScanDoctor();

            // Call GetInstalledPrintQueues with hpOnly = true
            var alreadyInstalledPrintQueueList = printScanDr.GetInstalledPrintQueues(
                hpOnly: true,
                disabled: true,
                upd: true,
                ipp: true,
                network: true);

            _log.Debug( "AlreadyInstalledPrintQueueList ");

            // Returning false here means callers treat the printer as having no queue, not as an
            // error.
            if (_appInstanceData == null || _appInstanceData.SelectedPrinter == null)
            {
                _log.Debug("_appInstanceData or SelectedPrinter is null");
                return false;
            }

            if (alreadyInstalledPrintQueueList == null || alreadyInstalledPrintQueueList.Count == 0)
            {
                _log.Debug("No installed print queues found");
                return false;
            }

            PrintQueue alreadyInstalledPrintQueue;
            // USB match: a case-insensitive substring search of the display name within each
            // friendly name, taking the first in list order. "Model 400" matches "MODEL 400 (Copy
            // 1)". Queues with a null friendly name are skipped.
            if (_appInstanceData.SelectedPrinter.IsUsbPrinter) {
                string displayName = _appInstanceData.SelectedPrinter.DisplayName;
                alreadyInstalledPrintQueue = alreadyInstalledPrintQueueList
                    .FirstOrDefault(p =>
                        p.FriendlyName != null &&
                        p.FriendlyName.IndexOf(displayName, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            else
            {
                // Network match: the container ID must equal the FormatUuid output exactly, with
                // ordinal and case-sensitive comparison. FormatUuid keeps the input's letter case
                // and throws for a bad UUID, and that exception is not caught here.
                var containerID = FormatUuid(_appInstanceData.SelectedPrinter.Uuid);
                _log.Debug("The UUID of the device is " + containerID);
                alreadyInstalledPrintQueue = alreadyInstalledPrintQueueList
                    .FirstOrDefault(p => p.ContainerID == containerID);
            }

            if (alreadyInstalledPrintQueue != null)
            {
                // Storing the found queue's friendly name lets later steps such as
                // IsPrintQueueInstalled and PrintTestPageCount refer to the queue that already
                // exists.
                _appInstanceData.InstalledPrintQueueName = alreadyInstalledPrintQueue.FriendlyName;
                _log.Debug("Print Queue has already been created " + alreadyInstalledPrintQueue.DriverName);
                return true;
            }
            else
            {
                _log.Debug("Print Queue has not yet been created ");
                return false;
            }
        }



        /// <summary>
        /// Returns the number of jobs in the first IXVEVO queue whose friendly name contains the
        /// printer's display name. It returns 0 when no queue matches, and -1 when there is no
        /// printer or no queue at all.
        /// </summary>
        public int PrintTestPageCount()
        {
            int printJobCount = 0;
            var printScanDr = new PrintScanDoctor();

            // Call GetInstalledPrintQueues with hpOnly = true
            var alreadyInstalledPrintQueueList = printScanDr.GetInstalledPrintQueues(
                hpOnly: true,
                disabled: true,
                upd: true,
                ipp: true,
                network: true);

            if (_appInstanceData == null || _appInstanceData.SelectedPrinter == null)
            {
                _log.Debug("_appInstanceData or SelectedPrinter is null");
                return -1;
            }

            if (alreadyInstalledPrintQueueList == null || alreadyInstalledPrintQueueList.Count == 0)
            {
                _log.Debug("No installed print queues found");
                return -1;
            }


            PrintQueue alreadyInstalledPrintQueue;
            
            // Unlike IsPrintQueueAlreadyInstalled, this matches by display name for both USB and
            // network printers.
            string displayName = _appInstanceData.SelectedPrinter.DisplayName;
            alreadyInstalledPrintQueue = alreadyInstalledPrintQueueList
                .FirstOrDefault(p =>
                    p.FriendlyName != null &&
                    p.FriendlyName.IndexOf(displayName, StringComparison.OrdinalIgnoreCase) >= 0);

            if (alreadyInstalledPrintQueue != null)
            {
                // A match also overwrites InstalledPrintQueueName, and the job count returned is
                // the value the query reported at call time.
                _appInstanceData.InstalledPrintQueueName = alreadyInstalledPrintQueue.FriendlyName;
                _log.Debug("Print Queue is present " + alreadyInstalledPrintQueue.DriverName);
                printJobCount = alreadyInstalledPrintQueue.JobsCount;
                return printJobCount;
            }
            else
            {
                _log.Debug("Print Queue is not present ");
                return printJobCount;
            }
        }

        /// <summary>
        /// Finds a queue whose CompatibleIDs equals the printer's DeviceId, using exact and
        /// case-sensitive comparison. It returns true only when that queue uses the universal PCL 6
        /// driver name, compared case-insensitively. A matching queue with any other driver returns
        /// false and is logged as an IPP queue. Unlike the other queue checks, it never stores a
        /// queue name.
        /// </summary>
        public bool CheckUSBPrintQueueWin10()
        {

            _log.Debug("This is a Win 10 machine. So need to check whether the queue is installed and it is a UPD one ");
            var printScanDr = new PrintScanDoctor();

            // Call GetInstalledPrintQueues with hpOnly = true
            var alreadyInstalledPrintQueueList = printScanDr.GetInstalledPrintQueues(
                hpOnly: true,
                disabled: true,
                upd: true,
                ipp: true,
                network: true);

            if (_appInstanceData == null || _appInstanceData.SelectedPrinter == null)
            {
                _log.Debug("_appInstanceData or SelectedPrinter is null");
                return false;
            }

            if (alreadyInstalledPrintQueueList == null || alreadyInstalledPrintQueueList.Count == 0)
            {
                _log.Debug("No installed print queues found");
                return false;
            }


            PrintQueue alreadyInstalledPrintQueue;
            // Logs the three fields of every queue before matching, so a failed match can be
            // diagnosed against the DeviceId from the log.
            foreach (PrintQueue queue in alreadyInstalledPrintQueueList)
            {
                _log.Debug("Print Queue: " + queue.FriendlyName);
                _log.Debug("Print Queue: " + queue.ContainerID);
                _log.Debug("Print Queue: " + queue.CompatibleIDs);
            }


            string deviceId = _appInstanceData.SelectedPrinter.DeviceId;
            alreadyInstalledPrintQueue = alreadyInstalledPrintQueueList
                .FirstOrDefault(p =>
                    p.CompatibleIDs == deviceId);
            if (alreadyInstalledPrintQueue != null)
            {
                if (string.Equals(alreadyInstalledPrintQueue.DriverName, "IXVEVO Universal Printing PCL 6", StringComparison.OrdinalIgnoreCase))
                {
                    _log.Debug("Print Queue has already been created " + alreadyInstalledPrintQueue.DriverName);
                    return true;
                }
                else
                {
                    _log.Debug("Print Queue has already been created but IPP Queue" + alreadyInstalledPrintQueue.DriverName);
                    return false;
                }

            }
            else
            {
                _log.Debug("Print Queue has not yet been created ");
                return false;
            }
        }

        /// <summary>
        /// Network-only print install for the consumer flow. SelectedPrinter.IpAddress is read
        /// without a null check, so it must be set. Progress goes out as DownloadMessage and is
        /// scaled to this driver's share of the whole bar. On success the last message equals the
        /// share from CalculateProgress. On failure no final message is sent.
        /// </summary>
        public async Task<bool> InstallPrintDriverForConsumer()
        {

            PsdrConfigSettings configSettings = new PsdrConfigSettings()
            {
                userOptInValue = false,
                hpSmartAppStackType = StackType.UpdStack
            };
            PrintScanDoctor printScan = new PrintScanDoctor(configSettings);
            PsdrInstallRequest installReq = new PsdrInstallRequest();

            var ipAddress = _appInstanceData.SelectedPrinter.IpAddress.ToString();
            installReq.IpAddress = ipAddress;
            var uuId = FormatUuid(_appInstanceData.SelectedPrinter.Uuid);
            _log.Debug("The UUID of the device is " + uuId);
            installReq.UUId = uuId;
          

            // Start the estimated time calculation
            double estimatedInstallationTimeInSeconds = 240; // Estimated time in seconds (can be adjusted)
            Stopwatch stopwatch = new Stopwatch();

            // Share of the bar that ends with this step. For example, with scan and fax both
            // supported and neither installed, CalculateProgress gives 33, so the print step fills
            // the first third.
            int finalTarget = CalculateProgress();

            stopwatch.Start();

            bool installCompleted = false;
            int progress = 0;

           
            // Start a task to simulate progress and update UI
            Task.Run(() =>
            {
                // The cap sits below finalTarget so the success message can complete the segment.
                // For a target of 50 the cap is 46, reached at 46% of 240 s, which is 110.4 s. For
                // a target of 33 the cap is 30, reached at 72 s.
                GetProgressThresholds(finalTarget, out int progressCap, out int slowIncrementMax);
                int incrementIntervalSeconds = 30;
                DateTime lastIncrementTime = DateTime.Now;

                while (!installCompleted) { 
                    double elapsedTimeInSeconds = stopwatch.Elapsed.TotalSeconds;

                    // Calculate progress
                    progress = (int)((elapsedTimeInSeconds / estimatedInstallationTimeInSeconds) * 100);

                    // Cap progress dynamically
                    progress = Math.Min(progress, progressCap);

                    /* Slow increment only when progress is capped */
                    if (progress == progressCap)
                    {
                        if ((DateTime.Now - lastIncrementTime).TotalSeconds >= incrementIntervalSeconds)
                        {
                            // As in InstallPrintDriverSoftware, the pass that fires adds one to
                            // the capped value, never above slowIncrementMax.
                            progress = Math.Min(progress + 1, slowIncrementMax);
                            lastIncrementTime = DateTime.Now;
                        }
                    }

                    DownloadMessage progressMessage = new DownloadMessage
                    {
                        ProgressPercentage = progress
                    };
                    _eventAggregator.PublishOnUIThread(progressMessage);
                    Thread.Sleep(1000);
                }
            });

            // Install print queue
            var install = await Task.Run(() => printScan.InstallPrinterDevice(installReq));

            // Stored before the result is checked, so a failed attempt also overwrites
            // InstalledPrintQueueName.
            _appInstanceData.InstalledPrintQueueName = install.PrintQueueName;
            _log.Debug("The Installed Print Queue name is " + install.PrintQueueName);
            _log.Debug("Response is " + install.Result.ToString());
            // With &&, the existing-queue lookup only runs for FailedToCreatePrintQueue.
            bool alreadyInstalled = install.Result == PsdrResult.FailedToCreatePrintQueue && IsPrintQueueAlreadyInstalled();

            if (install.Result == PsdrResult.Success || install.Result == PsdrResult.PrintQueueAlreadyExists || alreadyInstalled)
            {
                _log.Debug("Driver installation is successful. Response is " + install.Result.ToString());
                installCompleted = true;
                var downloadMessage = new DownloadMessage
                {
                    ProgressPercentage = finalTarget
                };
                _eventAggregator.PublishOnUIThread(downloadMessage);
                // Only when this print step completes the whole bar does the method pause 1.5 s,
                // so the UI can show 100% before the caller moves on. A partial target returns at
                // once so the next install can continue the bar.
                if (finalTarget == 100) {
                    await Task.Delay(1500);
                }
                return true;
            }

            else
            {
                // On failure the loop stops, the bar stays at its last estimate, and
                // DriverFailureResponse gets the bracketed result name.
                installCompleted = true;
                _appInstanceData.DriverFailureResponse = GetPsdrResultMessage(install.Result);
                _log.Debug("Driver installation failed. Response is " + install.Result.ToString());
                return false;
            }

        }

        /// <summary>
        /// Consumer-flow USS install. It starts the downloaded package, waits for a second
        /// installer process to appear and exit, and returns true only when that process exits with
        /// 0. Progress runs from a start value to an end value chosen by
        /// getInstallUSSStartProgressAndEndProgress, then jumps 3 points past the end when the
        /// installer exits.
        /// </summary>
        public async Task<bool> InstallUSSDriverForConsumer()
        {
            _log.Debug("<<< [InstallUSSDriverForConsumer] >>>");
            // Reads the package path set elsewhere in the app instance data, not appToLaunch from
            // DownloadUSS.
            string fileName = _appInstanceData.DownloadedPackageFilePath;
            string user = Environment.UserName;
            user = Dns.GetHostName() + "\\" + user;
            // The null-conditional leaves ipAddress null when the printer has no address. The
            // network argument string then ends "-DevIpAddress=" with no value.
            var ipAddress = _appInstanceData.SelectedPrinter.IpAddress?.ToString();
            string arguments = _appInstanceData.SelectedPrinter.IsUsbPrinter
                ? "/user \"" + user + "\"" + " /webpack -Client=KarnakLite -ClientId=WinSwSetup20 -DevConnection=USB"
                : "/user \"" + user + "\"" + " /webpack -Client=KarnakLite -DevConnection=Network -DevIpAddress=" + ipAddress + " -DevUuid= -ClientId=WinSwSetup20 -SetupDataFile=";
            _log.Debug("[InstallUSSDriverForConsumer] Arguments - " + arguments);
            try
            {
                // Both checks throw ArgumentException, which the catch below turns into false. The
                // extension test is case-insensitive through ToLower, so "SETUP.EXE" passes.
                if (string.IsNullOrWhiteSpace(fileName))
                    throw new ArgumentException("Executable path cannot be null or empty.");
                if (!File.Exists(fileName) || Path.GetExtension(fileName)?.ToLower() != ".exe")
                    throw new ArgumentException("Invalid executable path.");
                // With UseShellExecute true, CreateNoWindow has no effect and WindowStyle.Hidden
                // is the setting that applies to the started program.
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = arguments,
                    UseShellExecute = true,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                using (Process process = Process.Start(startInfo))
                {
                    // Process.Start returns null when shell execution does not start a new
                    // process. In that case the method stops before any progress is shown.
                    if (process == null)
                    {
                        _log.Debug("Failed to start the first EXE.");
                        return false;
                    }

                    // Both locals are captured by the progress task and the exit handlers. The
                    // flag is the only signal that stops the progress loop.
                    int secondExitCode = -1;
                    bool secondProcessExited = false;

                    // Monitor for first process exit
                    process.EnableRaisingEvents = true;
                    // The launcher's exit code is only logged. The method's result comes from the
                    // second process.
                    process.Exited += (sender, e) =>
                    {
                        try
                        {
                            _log.Debug($"First process exited with code: {process.ExitCode}");
                        }
                        catch (InvalidOperationException ex)
                        {
                            _log.Error("Error reading first process exit code: " + ex.Message);
                        }
                    };

                    // Simulated progress 
                    var (startProgress, endProgress) = getInstallUSSStartProgressAndEndProgress();
                    // Examples: a USB printer with fax supported but not installed gets 25 to 47.
                    // A network printer without print or fax installed and fax supported gets 49
                    // to 65.
                    _log.Debug($"[InstallUSSDriverForConsumer] Progress starts at {startProgress} and ends at {endProgress} for USS Installation");

                    // The exit handler awaits the task. It adds one point every 10 s, checks every
                    // 2 s, and stops at endProgress or when the second process exits. It then jumps
                    // to endProgress if the end had not been reached.
                    var progressTask = Task.Run(async () =>
                    {
                        // Starting the progress from start( at first EXE)
                        int progress = startProgress; 
                        // The start value is published at once. After that, each step needs at
                        // least 10 s on the timer, checked every 2 s, so 25 to 47 takes about 22 ×
                        // 10 = 220 seconds if the installer is still running.
                        var downloadMessage = new DownloadMessage
                        {
                            ProgressPercentage = progress
                        };
                        _eventAggregator.PublishOnUIThread(downloadMessage);

                        var slowIncrementTimer = new Stopwatch();

                        // The loop ends either when the exit handler sets the flag or when
                        // endProgress is reached. After reaching the end it no longer publishes,
                        // even if the installer keeps running.
                        while (!secondProcessExited && progress < endProgress)
                        {
                            // The timer starts on the first pass, so the first step comes about 10
                            // s after startProgress is published.
                            if (!slowIncrementTimer.IsRunning)
                                slowIncrementTimer.Start();

                            if (slowIncrementTimer.Elapsed.TotalSeconds >= 10 && progress < endProgress)
                            {
                                progress++;
                                slowIncrementTimer.Restart();

                                downloadMessage = new DownloadMessage
                                {
                                    ProgressPercentage = progress
                                };

                                _eventAggregator.PublishOnUIThread(downloadMessage);
                            }

                            await Task.Delay(2000);
                        }

                        // Filling to endProgress here guarantees the exit handler's endProgress +
                        // 3 message never follows a lower value from this task.
                        if (progress < endProgress)
                        {
                            progress = endProgress;
                            downloadMessage = new DownloadMessage
                            {
                                ProgressPercentage = progress
                            };
                            _eventAggregator.PublishOnUIThread(downloadMessage);
                        }
                    });
                    // Look for second EXE
        

                    Process secondProcess = null;
                    bool launcherExited = false;
                    // Polls the process list every 500 ms until a process whose name contains the
                    // second installer's name appears, or the launcher has exited without it. The
                    // exit is read before the lookup, so an installer started just before is found.
                    while (secondProcess == null && !launcherExited)
                    {
                        // ProcessName has no ".exe" suffix, and Contains is ordinal and
                        // case-sensitive. Any running process whose name includes the text counts
                        // as the second installer.
                        await Task.Delay(500);
                        launcherExited = process.HasExited;
                        secondProcess = Process.GetProcesses()
                            .FirstOrDefault(p => p.ProcessName.Contains("IXVEVO-DQEX5"));
                    }

                    if (secondProcess != null)
                    {
                        _log.Debug("[InstallUSSDriverForConsumer] SecondProcess is not NULL");
    

                        // Without EnableRaisingEvents the Exited handler below would not run, the
                        // completion source would never be set, and the await on it would not
                        // return.
                        secondProcess.EnableRaisingEvents = true;

                        // The completion source is set only by the exit handler. If the second
                        // process never exits, the method waits indefinitely.
                        var tcs = new TaskCompletionSource<bool>();
                        secondProcess.Exited += async (sender, e) =>
                        {
                            secondExitCode = secondProcess.ExitCode;
                            _log.Debug($"[InstallUSSDriverForConsumer] Second process exited with code: {secondExitCode}");

                            // A non-zero code becomes failure text. 20000 to 20002 map to fixed
                            // labels, and any other code becomes the bracketed Windows system
                            // message for that code.
                            if (secondExitCode != 0)
                            {
                                _appInstanceData.DriverFailureResponse = GetScanResultMessage(secondExitCode);
                                _log.Debug("[InstallUSSDriverForConsumer] USS Installation failed. Failure Reason: - " + _appInstanceData.DriverFailureResponse); 
                            }

                            // Setting this flag stops the progress task, whose last message comes
                            // first. The bar is then set 3 points past endProgress, for example
                            // 97 + 3 = 100 or 47 + 3 = 50.
                            secondProcessExited = true;
                            await progressTask;
                            // Progress at completion of second EXE (endProgress + 3%)
                            var downloadMessage = new DownloadMessage
                            {
                                ProgressPercentage = endProgress + 3
                            };
                            _eventAggregator.PublishOnUIThread(downloadMessage);
                            _log.Debug("[InstallUSSDriverForConsumer] USS Installation completed!!.");
                            // The 1.5 s pause lets the UI show the final percentage before the
                            // result is released to the caller.
                            await Task.Delay(1500);
                            // True only for exit code 0. The result is set after the progress task
                            // has finished and the final message has been sent.
                            tcs.SetResult(secondExitCode == 0);
                        };

                        return await tcs.Task;
                    }

                    _log.Debug("[InstallUSSDriverForConsumer] Second EXE not found.");
                    // With no second process, the flag stops the progress task, which then fills
                    // to endProgress. The method returns false without setting
                    // DriverFailureResponse.
                    secondProcessExited = true;
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Validation errors and any other exception end up here. The result is false and
                // DriverFailureResponse is left unchanged.
                _log.Debug("[InstallUSSDriverForConsumer] An error occurred: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Consumer-flow UFD install. It starts the downloaded package, waits for the second fax
        /// installer process, and returns true only when that process exits with 0. Progress is
        /// size-based from a start value given by CalculateStartProgressForFaxInstall. It is shown
        /// for at least 5 seconds, capped at 97, then set to 98 and finally 100 once the installer
        /// exits.
        /// </summary>
        public async Task<bool> InstallUFDDriverForConsumer()
        {
            var user = WindowsIdentity.GetCurrent().Name;
            
            var ipAddress = _appInstanceData.SelectedPrinter.IpAddress?.ToString();
            var filePath = _appInstanceData.DownloadedPackageFilePath;
            // Reads SelectedPackageForDownload, not the UFD-specific selection, and overwrites the
            // shared size field. This line is outside the try, so a missing package throws to the
            // caller.
            _totalPackageSize = (long)_appInstanceData.SelectedPackageForDownload.SizeMb * 1024 * 1024;

            int firstExitCode = 0, secondExitCode = 0;

            var arguments = _appInstanceData.SelectedPrinter.IsUsbPrinter
                ? "/user \"" + user + "\" " + "/webpack -Client=Client=KarnakLite/HPUFD -ClientId=WinSwSetup20"
                : "/user \"" + user + "\" /webpack -Client=Client=KarnakLite/HPUFD -ClientId=WinSwSetup20" + " -DevIpAddress=" + ipAddress;

            try
            {
                // Only the path is really checked here, since the argument string is never empty.
                // There is no existence check: a missing file makes Process.Start throw, and the
                // catch below handles it.
                if (string.IsNullOrEmpty(filePath) || string.IsNullOrEmpty(arguments))
                {
                    _log.Debug("File path or arguments are empty.");
                    return false;
                }

                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = filePath,
                    Arguments = arguments,
                    UseShellExecute = true,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                Process firstProcess = Process.Start(startInfo);
                if (firstProcess == null)
                {
                    _log.Debug("Failed to start first EXE.");
                    return false;
                }

                firstProcess.EnableRaisingEvents = true;
                firstProcess.Exited += (sender, e) =>
                {
                    firstExitCode = firstProcess.ExitCode;
                    _log.Debug($"First process exit code: {firstExitCode}");
                };

                // Printer and scan state decide where the fax segment begins, for example 76 for a
                // network printer whose print driver is installed and whose scan driver is not.
                int startProgress = CalculateStartProgressForFaxInstall();

                long startingSize = (long)(_totalPackageSize * (startProgress / 100.0));
                long remainingSize = _totalPackageSize - startingSize;
                double minSimulationSeconds = 5; // Minimum seconds for the faster simulation
                // Example with a total of 100,000,000 bytes and a start of 76: startingSize is
                // 76,000,000 and remainingSize is 24,000,000, so 4,800,000 bytes are added per
                // second. At 2.5 s that gives 88,000,000, which is 88%. At 5 s the full size is
                // reached and the value is capped at 97.
                double incrementPerSecond = (remainingSize / minSimulationSeconds);

                var stopwatch = Stopwatch.StartNew();
                bool secondProcessExited = false;

                // Simulate progress
                var progressTask = Task.Run(async () =>
                {
                    int progress = startProgress;
                    // The loop continues until the installer has exited and at least 5 s have
                    // passed, so even a fast install shows the rising bar for 5 s. Updates go out
                    // every 500 ms.
                    while (!secondProcessExited || stopwatch.Elapsed.TotalSeconds < minSimulationSeconds)
                    {
                        double elapsedSeconds = stopwatch.Elapsed.TotalSeconds;
                        long currentInstalledSize = (long)(startingSize + (elapsedSeconds * incrementPerSecond));

                        if (currentInstalledSize > _totalPackageSize)
                            currentInstalledSize = _totalPackageSize;

                        progress = (int)(((double)currentInstalledSize / _totalPackageSize) * 100);
                        progress = Math.Min(progress, 97);

                        var progressMessage = new DownloadMessage { ProgressPercentage = progress };
                        _eventAggregator.PublishOnUIThread(progressMessage);

                        await Task.Delay(500); // Faster update interval
                    }

                    // Once the loop ends, 98 is published. The exit handler then sends 100 only
                    // after awaiting this task, so 100 is always the last value.
                    var forceProgress = new DownloadMessage { ProgressPercentage = 98 };
                    _eventAggregator.PublishOnUIThread(forceProgress);
                });

                // Now start listening for the second EXE
                Process secondProcess = null;
                bool launcherExited = false;
                // Polls every 500 ms until a process whose name contains the fax installer's name
                // is running, or the launcher has exited without it.
                while (secondProcess == null && !launcherExited)
                {
                    await Task.Delay(500);
                    launcherExited = firstProcess.HasExited;
                    secondProcess = Process.GetProcesses()
                        .FirstOrDefault(p => p.ProcessName.Contains("IXVEVO-UFDInstall"));
                }

                // When no fax installer appears, the flag lets the progress task finish. That
                // happens after its 5 s minimum, ending at 98, and the method returns false
                // without failure text.
                if (secondProcess == null)
                {
                    _log.Debug("[InstallUFDDriverForConsumer] Second EXE not found.");
                    secondProcessExited = true;
                    return false;
                }

                secondProcess.EnableRaisingEvents = true;
                var tcs = new TaskCompletionSource<bool>();
                // The handler sets the flag first, then awaits the progress task, which may still
                // be inside its 5 s minimum, before sending 100 and releasing the completion
                // source.
                secondProcess.Exited += async (sender, e) =>
                {
                    secondExitCode = secondProcess.ExitCode;
                    secondProcessExited = true;
                    await progressTask;

                    var finalProgress = new DownloadMessage { ProgressPercentage = 100 };
                    _eventAggregator.PublishOnUIThread(finalProgress);

                    _log.Debug($"Second process exit code: {secondExitCode}");
                    tcs.TrySetResult(true);
                };

                // The completion source is only set after the handler has awaited the progress
                // task, so the second await here finds that task already complete.
                await tcs.Task; // Wait for second process to finish
                await progressTask; // Wait for progress finish   

                // Non-zero codes map to fixed labels for 87, 3, 642 and 1603. Any other code
                // becomes "Unknown result.".
                if (secondExitCode != 0)
                {
                    _appInstanceData.DriverFailureResponse = GetFaxResultMessage(secondExitCode);
                }
                _log.Debug("Fax Installation complete.");
                
                return secondExitCode == 0;
            }
            catch (Exception ex)
            {
                _log.Debug("[InstallUFDDriverForConsumer] Exception: " + ex);
                // An exception before the installer exits leaves secondExitCode at 0, so the
                // stored text is "Unknown result.".
                _appInstanceData.DriverFailureResponse = GetFaxResultMessage(secondExitCode);
                return false;
            }
        }

        /// <summary>
        /// Picks the percentage where the fax segment begins. A scan driver that is not supported
        /// counts as installed. USB printers ignore the print state and get 51 when scan is done
        /// and 76 otherwise. Network printers get 83 when both print and scan are pending, 76 when
        /// one is pending, and 51 when neither is.
        /// </summary>
        private int CalculateStartProgressForFaxInstall() {
            bool isUsb = _appInstanceData.SelectedPrinter.IsUsbPrinter;
            bool printInstalled = _appInstanceData.IsPrintDriverAlreadyInstalled;
            bool scanInstalled = _appInstanceData.IsScanDriverAlreadyInstalled;
            bool scanSupported = _appInstanceData.IsScanSupported;
            bool effectiveScanInstalled = scanInstalled || !scanSupported;

            _log.Debug($"[CalculateStartProgressForFaxInstall] isUsb = {isUsb}");
            _log.Debug($"[CalculateStartProgressForFaxInstall] printInstalled = {printInstalled}");
            _log.Debug($"[CalculateStartProgressForFaxInstall] scanInstalled = {scanInstalled}");
            _log.Debug($"[CalculateStartProgressForFaxInstall] scanSupported = {scanSupported}");
            _log.Debug($"[CalculateStartProgressForFaxInstall] effectiveScanInstalled (scanInstalled || !scanSupported) = {effectiveScanInstalled}");

            int startProgress;

            if (isUsb)
            {
                if (effectiveScanInstalled) // still handles case if scan is not even supported
                {
                    startProgress = 51;
                    _log.Debug("[CalculateStartProgressForFaxInstall] Condition: USB + ScanInstalledOrNotSupported → startProgress = 51");
                }
                else // scanInstalled = false, scanSupported = true
                {
                    startProgress = 76;
                    _log.Debug("[CalculateStartProgressForFaxInstall] Condition: USB + ScanNotInstalledButSupported → startProgress = 76");
                }
            }
            else // Network
            {
                if(!printInstalled && !effectiveScanInstalled)
                {
                    startProgress = 83;
                    _log.Debug("[CalculateStartProgressForFaxInstall] Condition: Network + PrintNotInstalled + ScanNotInstalled → startProgress = 83");
                }
                else if(printInstalled && !effectiveScanInstalled) // scan is supported here
                {
                    startProgress = 76;
                    _log.Debug("[CalculateStartProgressForFaxInstall] Condition: Network + PrintInstalled + ScanNotInstalled → startProgress = 76");
                }
                else if(!printInstalled && effectiveScanInstalled)
                {
                    startProgress = 76;
                    _log.Debug("[CalculateStartProgressForFaxInstall] Condition: Network + PrintNotInstalled + ScanInstalledOrNotSupported → startProgress = 76");
                }
                else
                {
                    startProgress = 51;
                    _log.Debug("[CalculateStartProgressForFaxInstall] Condition: Network + PrintInstalled + ScanInstalledOrNotSupported → startProgress = 51");
                }

                
            }

            _log.Debug($"[CalculateStartProgressForFaxInstall] FINAL startProgress = {startProgress}");
            return startProgress;
        }


        /// <summary>
        /// Has the same effect as DownloadUFD: it reads the UFD package selection, writes
        /// faxToLaunch and overwrites the shared package size.
        /// </summary>
        public void DownloadPSA()
        {
            if (_appInstanceData.SelectedUFDPackageForDownload != null)
            {
                this._softwareDownloadManager.StartPackageDownload(this._appInstanceData.SelectedUFDPackageForDownload);

                this.faxToLaunch = this._softwareDownloadManager.ParseFileNameFromUri(this._appInstanceData.SelectedUFDPackageForDownload.DownloadUri);

                if (this.faxToLaunch != null)
                {
                    this.faxToLaunch = Path.Combine(this._softwareDownloadManager.DownloadsPath, this.faxToLaunch);
                }
                // Calculate total package size
                _totalPackageSize = (long)_appInstanceData.SelectedUFDPackageForDownload.SizeMb * 1024 * 1024;
            }
        }

        /// <summary>
        /// Retries the USS installation failure.
        /// </summary>
        /// <returns>Status code integer.</returns>
        private int RetryUSSInstallationFailure()
        {
            // Re-runs device setup from the installed USS program folder rather than the
            // downloaded package, and waits on that process itself without any second-process
            // lookup. Progress runs as DownloadUSSMessage from 50 to 99 and ends at 100.
            int progress = 0;

            string user = Environment.UserName;
            user = Dns.GetHostName() + "\\" + user;
            var ipAddress = _appInstanceData.SelectedPrinter.IpAddress?.ToString();
            // The arguments always request a network connection, and ipAddress may be null, which
            // leaves the quoted address empty.
            string arguments = "/DevConnection \"Network\" /DevIpAddress \"" + ipAddress + "\" /ClientId \"WinSwSetup20\" /user \"" + user + "\" /Client \"SMBInstaller\"";

            // The base folder is ProgramFiles on a 64-bit OS and ProgramFilesX86 otherwise, and
            // the fixed subpath is appended to it.
            string programFilesPath = Environment.Is64BitOperatingSystem
               ? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
               : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

            string fileName = Path.Combine(programFilesPath, "IXVEVO", "IXVEVO Scan", "Bin", "DeviceSetup.exe");

            try
            {
                if (string.IsNullOrWhiteSpace(fileName))
                {
                    throw new ArgumentException("Executable path cannot be null or empty.");
                }

                // If the device setup program is not installed, this throws ArgumentException and
                // the method returns -1.
                if (!File.Exists(fileName) || Path.GetExtension(fileName)?.ToLower() != ".exe")
                {
                    throw new ArgumentException("Invalid executable path.");
                }

                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = arguments,
                    UseShellExecute = true,  //Set to true to avoid ShellExecute handle issue
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                Process process = Process.Start(startInfo);

                try
                {
                    // Ensure process is not null before waiting for exit
                    if (process != null)
                    {
                        process.EnableRaisingEvents = true;
                        
                        var stopwatch = new Stopwatch();
                        stopwatch.Start();

                        double estimatedInstallationTimeInSeconds = 240; // Estimated time in seconds
                        // Linear over 240 s from 50 to 99. At 120 s the value is 50 + (int)(0.5 ×
                        // 49) = 74, and from 240 s on it is capped at 99. The loop checks
                        // HasExited every 2 s and stops once the process ends.
                        Task.Run(() =>
                        {
                            while (!process.HasExited)
                            {
                                double elapsedTimeInSeconds = stopwatch.Elapsed.TotalSeconds;

                                int startProgress = 50;
                                int endProgress = 99;
                                int progressRange = endProgress - startProgress;

                                // Calculate progress dynamically
                                progress = startProgress + (int)((elapsedTimeInSeconds / estimatedInstallationTimeInSeconds) * progressRange);
                                progress = Math.Min(progress, endProgress); // Cap at 99%

                                DownloadUSSMessage progressMessage = new DownloadUSSMessage
                                {
                                    ProgressPercentage = progress
                                };
                                _eventAggregator.PublishOnUIThread(progressMessage);

                                Thread.Sleep(2000);
                            }
                        });

                        // WaitForExit blocks the calling thread until device setup ends.
                        process.WaitForExit();

                        int exitCode = process.ExitCode;
                        _log.Debug($"Process exit code: {exitCode}");

                        // The text is stored for every exit code, including 0. Callers decide
                        // success from the returned code, not from whether text was stored.
                        _appInstanceData.DriverFailureResponse = this.GetScanResultMessage(exitCode);

                        var downloadUSSMessage = new DownloadUSSMessage
                        {
                            ProgressPercentage = 100
                        };
                        _eventAggregator.PublishOnUIThread(downloadUSSMessage);
                        _log.Debug("Device Installation complete.");

                        return exitCode;
                    }
                    else
                    {
                        _log.Debug("Failed to start the process.");
                        return -1;
                    }
                }
                finally
                {
                    // Ensure that resources from the process are cleaned up
                    if (process != null)
                    {
                        // The process handle is disposed in finally, after the exit code has been
                        // read on the success path.
                        process.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("An error occurred: " + ex.Message);
                // Validation failures and start errors all return -1, and the message goes to the
                // error log.
                return -1;
            }
        }

        //Method to format UUID
        //Formats a UUID by removing dashes and reinserting them to match the standard 8-4-4-4-12 pattern.
        //Validates the length of the cleaned UUID and throws exceptions for invalid input.
        private static string FormatUuid(string uuid)
        {
            // Example: "0123456789ABCDEF0123456789ABCDEF" becomes
            // "01234567-89AB-CDEF-0123-456789ABCDEF". Letters keep their case, and only the length
            // is checked, so any 32 characters pass.
            _log.Debug("Format the UUID");
            // An empty string is also reported as ArgumentNullException, not ArgumentException.
            if (string.IsNullOrEmpty(uuid))
            {
                throw new ArgumentNullException(nameof(uuid), "UUID cannot be null or empty.");
            }

            // Remove any existing dashes from the UUID
            string cleanedUuid = uuid.Replace("-", "");

            // Check if the cleaned UUID has the correct length
            if (cleanedUuid.Length != 32)  // 32 characters without dashes
            {
                throw new ArgumentException("UUID must be a 32-character string after removing dashes.", nameof(uuid));
            }

            // Insert dashes at the proper places: 8-4-4-4-12
            return $"{cleanedUuid.Substring(0, 8)}-{cleanedUuid.Substring(8, 4)}-{cleanedUuid.Substring(12, 4)}-{cleanedUuid.Substring(16, 4)}-{cleanedUuid.Substring(20, 12)}";
        }

        /// <summary>
        /// Returns the second installer's exit code, or -1 on failure.
        /// </summary>
        private int InstallUSS(string installPath)
        {
            string user = Environment.UserName;
            user = Dns.GetHostName() + "\\" + user;
            var ipAddress = _appInstanceData.SelectedPrinter.IpAddress?.ToString();
            // The arguments use the SMBInstaller client value, and the network form leaves
            // -DevUuid and -SetupDataFile with empty values.
            string arguments = _appInstanceData.SelectedPrinter.IsUsbPrinter
                ? "/user \"" + user + "\"" + " /webpack -Client=SMBInstaller -ClientId=WinSwSetup20 -DevConnection=USB"
                : " /user \"" + user + "\"" + "  /webpack -Client=SMBInstaller -DevConnection=Network -DevIpAddress=" + ipAddress + " -DevUuid= -ClientId=WinSwSetup20 -SetupDataFile=";

            int secondExitCode = 0; int firstExitCode = 0;

            try
            {
                if (string.IsNullOrWhiteSpace(installPath))
                {
                    throw new ArgumentException("Executable path cannot be null or empty.");
                }

                // A missing file or a non-.exe path throws ArgumentException, which the outer
                // catch turns into -1.
                if (!File.Exists(installPath) || Path.GetExtension(installPath)?.ToLower() != ".exe")

                {
                    throw new ArgumentException("Invalid executable path.");
                }

                // Configure the first process
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = installPath,
                    Arguments = arguments,
                    UseShellExecute = true,  // Set to true to avoid ShellExecute handle issue
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                Process process = Process.Start(startInfo);

                try {
                    if (process != null) {
                        process.EnableRaisingEvents = true; // Ensure Exited event triggers
                        // The launcher's exit code is only logged. The InvalidOperationException
                        // catch covers the case where the exit code cannot be read.
                        process.Exited += (sender, e) => {
                            try {
                                firstExitCode = process.ExitCode;
                                _log.Debug($"First process exit code: {firstExitCode}");
                            }
                            catch (InvalidOperationException ex) {
                                _log.Error($"Error accessing exit code: {ex.Message}");
                            }
                        };

                        double estimatedInstallationTimeInSeconds = 240; // Estimated time in seconds
                        // The USS segment starts at 51% of the package. Progress from this start
                        // is 51 plus 49 × elapsed / 240 percent, so the 96 cap is reached after
                        // about 0.45 × 240 / 0.49 ≈ 220 s.
                        long startingSize = (long)(_totalPackageSize * 0.51); 
                        long currentInstalledSize = startingSize;
                        long remainingSize = _totalPackageSize - startingSize;

                        // Calculate the progress increment per second based on file size
                        double progressIncrementPerSecond = remainingSize / estimatedInstallationTimeInSeconds;

                        // Track simulated progress
                        Stopwatch stopwatch = new Stopwatch();
                        stopwatch.Start();

                        bool secondProcessExited = false;
                        // This cap stops the size-based estimate. Above it the value only moves
                        // through the 30-second steps below.
                        int maxSimulatedProgress = 96; // Cap the simulated progress to 96%

                        // Launch a separate task to update the UI with progress
                        _ = Task.Run(() =>
                        {
                            // Progress persists between passes here, so the slow steps accumulate:
                            // 96 at about 220 s, then 97, 98 and 99 at roughly 30 s intervals.
                            // Because the check runs every 2 s, each step can be up to 2 s late.
                            int progress = 0;
                            Stopwatch slowIncrementTimer = new Stopwatch();

                            while (!secondProcessExited)
                            {
                                double elapsedTimeInSeconds = stopwatch.Elapsed.TotalSeconds;
                                
                                // Simulate progress based on elapsed time
                                currentInstalledSize = (long)(startingSize + (elapsedTimeInSeconds * progressIncrementPerSecond));

                                // Cap the progress to the total package size
                                if (currentInstalledSize > _totalPackageSize)
                                    currentInstalledSize = _totalPackageSize;

                                // Only increment simulated progress if it's below the maxSimulatedProgress
                                if (progress < maxSimulatedProgress)
                                {
                                    progress = (int)(((double)currentInstalledSize / _totalPackageSize) * 100);

                                    // Cap the simulated progress to 96%
                                    progress = Math.Min(progress, maxSimulatedProgress);

                                    // Start the 30-second timer when reaching 96%
                                    if (progress == maxSimulatedProgress && !slowIncrementTimer.IsRunning)
                                    {
                                        // The timer starts once, when 96 is first reached, and
                                        // that starts the 30-second wait before the first slow
                                        // step.
                                        slowIncrementTimer.Start();
                                    }
                                }
                                else if (slowIncrementTimer.Elapsed.TotalSeconds >= 30 && progress < 99)
                                {
                                    // Slow increment to 99% after reaching 96%, increment by 1 every 30 seconds
                                    progress += 1;
                                    // Restarting after each step makes the next one wait another
                                    // 30 s, and steps stop at 99.
                                    slowIncrementTimer.Restart();
                                }

                                // Update progress on the UI
                                DownloadUSSMessage progressMessage = new DownloadUSSMessage
                                {
                                    ProgressPercentage = progress
                                };
                                _eventAggregator.PublishOnUIThread(progressMessage);

                                Thread.Sleep(2000); // Update progress every 2 seconds
                            }
                        });
                        
                        // Second EXE logic
                        
                        Process secondProcess = null;
                        bool launcherExited = false;
                        // Thread.Sleep is used because this method is synchronous. It polls every
                        // 500 ms until the installer runs or the launcher has exited without it.
                        while (secondProcess == null && !launcherExited)
                        {
                            Thread.Sleep(500);
                            launcherExited = process.HasExited;
                            secondProcess = Process.GetProcesses().FirstOrDefault(p => p.ProcessName.Contains("IXVEVO-DQEX5"));
                        }

                        // With no second installer found, the flag stops the progress loop and the
                        // method returns -1 without failure text.
                        if (secondProcess != null)
                        {
                            var exitHandled = new TaskCompletionSource<bool>();
                            secondProcess.EnableRaisingEvents = true;
                            // The handler runs on another thread. It records the code, stores
                            // failure text only for a non-zero code, stops the progress loop,
                            // sends 100 and then releases the wait below.
                            secondProcess.Exited += (sender, e) => {
                                secondExitCode = secondProcess.ExitCode;
                                if (secondExitCode != 0)
                                {
                                    _appInstanceData.DriverFailureResponse = this.GetScanResultMessage(secondExitCode);
                                }
                                _log.Debug($"Second process exit code: {secondExitCode}");
                                secondProcessExited = true; // Signal the progress task to stop

                                var downloadUSSMessage = new DownloadUSSMessage
                                {
                                    ProgressPercentage = 100 // Ensure it is 100% at the end
                                };
                                this._eventAggregator.PublishOnUIThread(downloadUSSMessage);
                                _log.Debug("Installation complete.");
                                exitHandled.SetResult(true);
                            };

                            // WaitForExit blocks until the second installer ends. secondExitCode
                            // is set in the Exited handler, which may still run on another thread
                            // when WaitForExit returns, so its end is waited for too.
                            secondProcess.WaitForExit();
                            exitHandled.Task.Wait();
                            _log.Debug($"Second process exit code: {firstExitCode}");
                            // The method returns the second installer's code, so 0 means success
                            // to InstallScanDriverSoftware.
                            return secondExitCode;

                        }
                        else
                        {
                            _log.Debug("Second EXE not found.");
                            secondProcessExited = true;
                            return -1;
                        }
                    }
                    else
                    {
                        _log.Debug("Failed to start the first EXE.");
                        return -1;
                    }
                }
                finally
                {
                    if (process != null) {
                        // The launcher handle is disposed on every exit path after start,
                        // including the -1 returns.
                        process.Dispose();
                    }
                    }
            }
            catch (Exception ex)
            {
                // Unlike InstallUFD, no failure text is stored when an exception is caught here.
                _log.Debug("An error occurred: " + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Returns the second fax installer's exit code, or -1. The path is not validated
        /// beforehand, so a null, empty or missing path makes Process.Start throw, which the catch
        /// turns into -1.
        /// </summary>
        private int InstallUFD(string filepath)
        {
            string user = WindowsIdentity.GetCurrent().Name;
            var ipAddress = _appInstanceData.SelectedPrinter.IpAddress?.ToString();
            int secondExitCode = 0; int firstExitCode = 0;
            var arguments = _appInstanceData.SelectedPrinter.IsUsbPrinter
                ? "   /user \"" + user + "\"   /webpack  -Client=SMBInstaller/HPUFD -ClientId=WinSwSetup20"
                : "   /user \"" + user + "\"   /webpack  -Client=SMBInstaller/HPUFD -ClientId=WinSwSetup20" + " -DevIpAddress=" + ipAddress;

            try
            {

                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = filepath,
                    Arguments = arguments,
                    UseShellExecute = true,  // Set to true to avoid ShellExecute handle issue
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                // The using disposes the launcher handle after the second installer has been
                // waited on or the lookup has failed.
                using (Process process = Process.Start(startInfo))
                {
                    if (process != null)
                    {
                        Process secondProcess = null;
                        process.EnableRaisingEvents = true; // Ensure Exited event triggers
                        process.Exited += (sender, e) => {
                            try
                            {
                                firstExitCode = process.ExitCode;
                                _log.Debug($"First process exit code for fax: {firstExitCode}");
                            }
                            catch (InvalidOperationException ex)
                            {
                                _log.Error($"Error accessing exit code for fax installation: {ex.Message}");
                            }
                        };
                        // Calculate simulated progress updates
                        double estimatedInstallationTimeInSeconds = 60;
                        // Same 51% start as InstallUSS but over a 60-second estimate and with no
                        // cap. At 30 s the value is 0.51 + 0.49 × 0.5 = 0.755, which is 75%. At 60
                        // s it reaches 100 and stays there while the installer runs.
                        long startingSize = (long)(_totalPackageSize * 0.51);
                        long currentInstalledSize = startingSize;
                        long remainingSize = _totalPackageSize - startingSize;
                        double progressIncrementPerSecond = remainingSize / estimatedInstallationTimeInSeconds;
                        Stopwatch stopwatch = new Stopwatch();

                        stopwatch.Start();
                        bool secondProcessExited = false;

                        // Start a single progress simulation task
                        _ = Task.Run(() =>
                        {
                            while (!secondProcessExited)
                            {
                                double elapsedTimeInSeconds = stopwatch.Elapsed.TotalSeconds;

                                // Simulate progress based on elapsed time
                                currentInstalledSize = (long)(startingSize + (elapsedTimeInSeconds * progressIncrementPerSecond));

                                // Cap the progress to the total package size
                                if (currentInstalledSize > _totalPackageSize)
                                    currentInstalledSize = _totalPackageSize;

                                int progress = (int)(((double)currentInstalledSize / _totalPackageSize) * 100);

                                var downloadUSSMessage = new DownloadUSSMessage
                                {
                                    ProgressPercentage = progress
                                };
                                _eventAggregator.PublishOnUIThread(downloadUSSMessage);

                                Thread.Sleep(2000); // Update progress every 2 seconds
                            }
                        });

                        bool launcherExited = false;
                        // Thread.Sleep blocks the caller between checks, and the exit state is
                        // read before each process lookup.
                        while (secondProcess == null && !launcherExited)
                        {
                            Thread.Sleep(500);
                            launcherExited = process.HasExited;
                            // Polls every 500 ms until a process whose name contains the fax
                            // installer's name is running, or the launcher has exited without it.
                            secondProcess = Process.GetProcesses().FirstOrDefault(p => p.ProcessName.Contains("IXVEVO-UFDInstall"));
                        }

                        if (secondProcess != null)
                        {
                            // Second EXE logic
                            var exitHandled = new TaskCompletionSource<bool>();
                            secondProcess.EnableRaisingEvents = true;
                            // The handler stops the loop, sends 100 and stores failure text for a
                            // non-zero code before releasing the wait.
                            secondProcess.Exited += (sender, e) => {
                                secondExitCode = secondProcess.ExitCode;
                                secondProcessExited = true; // Signal the progress task to stop
                                // Force the final progress
                                var downloadUSSMessage = new DownloadUSSMessage
                                {
                                    ProgressPercentage = 100 // Ensure it is 100% at the end
                                };
                                _eventAggregator.PublishOnUIThread(downloadUSSMessage);

                                _log.Debug($"Second process exit code for fax: {secondExitCode}");
                                if (secondExitCode != 0)
                                {
                                    _appInstanceData.DriverFailureResponse = GetFaxResultMessage(secondExitCode);
                                }

                                _log.Debug("Fax Installation complete.");
                                exitHandled.SetResult(true);
                            };

                            // The Exited handler sets secondExitCode and may still run on another
                            // thread when WaitForExit returns, so its end is waited for too.
                            secondProcess.WaitForExit();
                            exitHandled.Task.Wait();
                            _log.Debug($"Second process exit code for fax: {firstExitCode}");
                            // Returning the second installer's code makes 0 the success signal for
                            // InstallFaxDriverSoftware.
                            return secondExitCode;
                        }
                        else
                        {
                            _log.Debug("Second EXE not found (fax installation).");
                            secondProcessExited = true;
                            return -1;
                        }
                    }
                    else
                    {
                        _log.Debug("Failed to start the first EXE (fax installation).");
                        return -1;
                    }
                }
                
            }
            catch (Exception ex)
            {
                _log.Debug("An error occured :" + ex.ToString());
                // An exception before the installer exits leaves secondExitCode at 0, so the
                // stored text is "Unknown result.".
                _appInstanceData.DriverFailureResponse = GetFaxResultMessage(secondExitCode);
                return -1;

            }

        }

        /// <summary>
        /// Publishes a linear ramp from startPercent to endPercent once a second, then the exact
        /// endPercent. For 0 to 33 over 60 s, 30 s gives (int)16.5 = 16. A duration under one
        /// second truncates to 0, so the loop is skipped and only endPercent is sent.
        /// </summary>
        private async Task SimulateProgressForPhaseAsync(int startPercent, int endPercent, TimeSpan estimatedDuration)
        {
            int estimatedSeconds = (int)estimatedDuration.TotalSeconds;
            Stopwatch sw = new Stopwatch();
            sw.Start();

            while (sw.Elapsed.TotalSeconds < estimatedSeconds)
            {
                double elapsed = sw.Elapsed.TotalSeconds;
                int progress = startPercent + (int)((elapsed / estimatedSeconds) * (endPercent - startPercent));

                progress = Math.Min(progress, endPercent);

                var message = new DownloadMessage { ProgressPercentage = progress };
                _eventAggregator.PublishOnUIThread(message);

                await Task.Delay(1000);
            }

            var finalMessage = new DownloadMessage { ProgressPercentage = endPercent };
            _eventAggregator.PublishOnUIThread(finalMessage);
        }

        /// <summary>
        /// Maps failure results to their bracketed names for DriverFailureResponse. Results not
        /// listed, including Success, DriverStaged and PrintQueueAlreadyExists, give "[Unknown
        /// result]".
        /// </summary>
        private string GetPsdrResultMessage(PsdrResult result)
        {
            switch (result)
            {
                case PsdrResult.FailedInvalidInputParameters:
                    return "[FailedInvalidInputParameters]";
                case PsdrResult.FailedInvalidIPaddress:
                    return "[FailedInvalidIPaddress]";
                case PsdrResult.FailedInvalidUUID:
                    return "[FailedInvalidUUID]";
                case PsdrResult.FailedToCreatePrintQueue:
                    return "[FailedToCreatePrintQueue]";
                case PsdrResult.FailedToDiscoverPrinter:
                    return "[FailedToDiscoverPrinter]";
                case PsdrResult.FailedInternalError:
                    return "[FailedInternalError]";
                case PsdrResult.FailedOperationTimedout:
                    return "[FailedOperationTimedout]";
                case PsdrResult.FailedDriverOnlyPackageNotAvailable:
                    return "[FailedDriverOnlyPackageNotAvailable]";
                case PsdrResult.FailedToDownloadDriver:
                    return "[FailedToDownloadDriver]";
                case PsdrResult.FailedFTPDriverVersionIsLower:
                    return "[FailedFTPDriverVersionIsLower]";
                case PsdrResult.DriverAlreadyUptoDate:
                    return "[DriverAlreadyUptoDate]";
                case PsdrResult.FailedToExtractDriverArchive:
                    return "[FailedToExtractDriverArchive]";
                case PsdrResult.FailedToStageDriver:
                    return "[FailedToStageDriver]";
                case PsdrResult.Failed:
                    return "[Failed]";
                case PsdrResult.FailedToCreatePSAPrintQueue:
                    return "[FailedToCreatePSAPrintQueue]";
                default:
                    return "[Unknown result]";
            }
        }
        /// <summary>
        /// Codes not listed, including 0, give "Unknown result." without brackets, unlike the other
        /// result maps.
        /// </summary>
        private string GetFaxResultMessage(int result)
        {
            switch (result)
            {
                case 87:
                    return "[ERROR_INVALID_PARAMETER-87L]";
                case 3:
                    return "[ERROR_PATH_NOT_FOUND-3L]";
                case 642:
                    return "[ERROR_PORT_NOT_SET-642L]";
                case 1603:
                    return "[ERROR_INSTALL_FAILURE-1603L]";
                default:
                    return "Unknown result.";

            }
        }

        /// <summary>
        /// The three listed codes get fixed labels, and every other code, including 0, gets its
        /// Windows system text in brackets.
        /// </summary>
        private string GetScanResultMessage(int result)
        {
            switch (result)
            {
                case 20000:
                    return "[ERROR_NETWORK_DEVICE_NOT_FOUND]";
                case 20001:
                    return "[ERROR_USB_DEVICE_INSTALLATION_FAILED]";
                case 20002:
                    return "[ERROR_NETWORK_DEVICE_INSTALLATION_FAILED]";
                default:
                    return "[" + GetWin32ErrorMessage(result) + "]";

            }
        }

        /// <summary>
        /// Publishes a linear estimate every 500 ms until isCompleted returns true, capping at
        /// ProgressCap with one-step bumps up to MaxProgress, then sends MaxProgress. With
        /// EstimatedSeconds of 120, 60 s gives 50. The flag picks DownloadMessage or
        /// DownloadUSSMessage, so the matching UI handler receives it.
        /// </summary>
        private async Task StartProgressSimulation(Func<bool> isCompleted, ProgressConfig config)
        {
            int progress = 0;

            // Start simulated progress
            var stopwatch = Stopwatch.StartNew();
            DateTime lastIncrementTime = DateTime.Now;

            while (!isCompleted())
            {
                progress = (int)((stopwatch.Elapsed.TotalSeconds / config.EstimatedSeconds) * 100);
                progress = Math.Min(progress, config.ProgressCap);

                if (progress == config.ProgressCap && (DateTime.Now - lastIncrementTime).TotalSeconds >= config.IncrementIntervalSeconds)
                {
                    progress = Math.Min(progress + 1, config.MaxProgress);
                    lastIncrementTime = DateTime.Now;
                }
                if (config.UseNewFlowMessages)
                {
                    var msg = new DownloadMessage { ProgressPercentage = progress };
                    _eventAggregator.PublishOnUIThread(msg);
                }
                else
                {
                    var msg = new DownloadUSSMessage { ProgressPercentage = progress };
                    _eventAggregator.PublishOnUIThread(msg);
                }

                await Task.Delay(500);
            }
            
            progress = config.MaxProgress;
            if (config.UseNewFlowMessages)
            {
                var msg = new DownloadMessage { ProgressPercentage = progress };
                _eventAggregator.PublishOnUIThread(msg);
            }
            else
            {
                var msg = new DownloadUSSMessage { ProgressPercentage = progress };
                _eventAggregator.PublishOnUIThread(msg);
            }
        }

        /// <summary>
        /// Only DriverStaged succeeds, publishing 33 in the new flow and 100 otherwise. Both cases
        /// use DownloadUSSMessage. Any other result stores its bracketed name as failure text.
        /// </summary>
        private bool HandleInstallResult(PsdrResult result, bool isNewFlow) {
            if (result.Equals(PsdrResult.DriverStaged))
            {
                _log.Debug($"Driver installation successful: {result}");
                var downloadUSSMessage = new DownloadUSSMessage
                {
                    ProgressPercentage = isNewFlow ? 33 : 100
                };
                _eventAggregator.PublishOnUIThread(downloadUSSMessage);
                return true;
            }
            _appInstanceData.DriverFailureResponse = GetPsdrResultMessage(result);
            _log.Debug($"Driver installation failed: {result}");
            return false;
        }

        /// <summary>
        /// Uses the same success rules as the print install methods, stores the queue name even on
        /// failure, and publishes DownloadMessage with 33 in the new flow or 100 otherwise.
        /// </summary>
        private bool HandleInstallResponse(PsdrInstallPrinterResponse response, bool isNewFlow) {
            _appInstanceData.InstalledPrintQueueName = response.PrintQueueName;
            _log.Debug("Installed Print Queue: " + response.PrintQueueName);

            bool alreadyInstalled = response.Result == PsdrResult.FailedToCreatePrintQueue && IsPrintQueueAlreadyInstalled();
            if (response.Result == PsdrResult.Success || response.Result == PsdrResult.PrintQueueAlreadyExists || alreadyInstalled)
            {
                _log.Debug($"Driver installation successful: {response.Result}");
                var downloadMessage = new DownloadMessage
                {
                    ProgressPercentage = isNewFlow ? 33 : 100
                };
                _eventAggregator.PublishOnUIThread(downloadMessage);
                return true;
            }

            _appInstanceData.DriverFailureResponse = GetPsdrResultMessage(response.Result);
            _log.Debug($"Driver installation failed: {response.Result}");
            return false;
        }

        /// <summary>
        /// Counts the drivers needed, with print always included and scan and fax added when
        /// supported, and those already done, with print always counted as done. The key
        /// "needed-done" picks the share. Scan and fax both supported with only scan installed
        /// gives "3-2", which is 50. Neither supported gives "1-1", which is 100.
        /// </summary>
        private int CalculateProgress() {
            int totalDriversNeeded = 1;
            if (_appInstanceData.IsScanSupported)
            {
                totalDriversNeeded++;
            }
            if (_appInstanceData.IsFaxSupported)
            {
                totalDriversNeeded++;
            }

            int installedDrivers = 1;
            if (_appInstanceData.IsScanSupported && _appInstanceData.IsScanDriverAlreadyInstalled)
            {
                installedDrivers++;
            }
            if (_appInstanceData.IsFaxSupported && _appInstanceData.IsFaxDriverAlreadyInstalled)
            {
                installedDrivers++;
            }
            string key = $"{totalDriversNeeded}-{installedDrivers}";
            switch (key) {
                case "1-1": return 100;
                case "2-1": return 50;
                case "2-2": return 100;
                case "3-1": return 33;
                case "3-2": return 50;
                case "3-3": return 100;
                default: return 100; 
            }
        }

        /// <summary>
        /// Holds the estimate just below the share this step ends at: 30 and 32 for 33, 46 and 49
        /// for 50, and 96 and 99 for any other value. This leaves room for the success message to
        /// complete the segment.
        /// </summary>
        private void GetProgressThresholds(int finalTarget, out int cappedProgress, out int slowIncrementMax) {
            switch (finalTarget)
            {
                case 33:
                    cappedProgress = 30;
                    slowIncrementMax = 32;
                    break;
                case 50:
                    cappedProgress = 46;
                    slowIncrementMax = 49;
                    break;
                default: // 100
                    cappedProgress = 96;
                    slowIncrementMax = 99;
                    break;
            }
        }

        //Converts a Win32 error code into a human-readable message.
        public static string GetWin32ErrorMessage(int errorCode)
        {
            // FROM_SYSTEM reads the Windows message table. IGNORE_INSERTS leaves placeholders such
            // as %1 in place, so the empty Arguments pointer is never read.
            const int FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;
            const int FORMAT_MESSAGE_IGNORE_INSERTS = 0x00000200;

            // The buffer holds 512 characters. FormatMessage returns the number written, or 0 when
            // the code has no system message.
            StringBuilder errorMessage = new StringBuilder(512);
            int size = FormatMessage(FORMAT_MESSAGE_FROM_SYSTEM | FORMAT_MESSAGE_IGNORE_INSERTS, IntPtr.Zero, errorCode, 0, errorMessage, errorMessage.Capacity, IntPtr.Zero);

            if (size == 0)
            {
                return $"Unknown error code: {errorCode}";
            }

            // System messages end with a period and a line break. Trim removes the whitespace and
            // TrimEnd removes the period, so "Some text.\r\n" becomes "Some text".
            return errorMessage.ToString().Trim().TrimEnd('.');
        }

        // Start and end progress of the scan installation, depending on which drivers are still to be installed
        private (int startProgress, int endProgress) getInstallUSSStartProgressAndEndProgress()
        {
            // Fax counts as pending when it is supported and not installed. A USB printer, or a
            // network printer with print installed, gets 25 to 47 if fax is pending and 50 to 97
            // otherwise. A network printer without print gets 49 to 65 if fax is pending and 75 to
            // 97 otherwise. The exit handler in InstallUSSDriverForConsumer adds 3, so 47 becomes
            // 50, 65 becomes 68 and 97 becomes 100.
            bool isUsb = _appInstanceData.SelectedPrinter.IsUsbPrinter;
            bool faxInstalled = _appInstanceData.IsFaxDriverAlreadyInstalled;
            bool faxSupported = _appInstanceData.IsFaxSupported;
            bool printInstalled = _appInstanceData.IsPrintDriverAlreadyInstalled;

            _log.Debug("[InstallUSSDriverForConsumer] Is USB: " + isUsb.ToString());
            _log.Debug("[InstallUSSDriverForConsumer] Is Fax Installed: " + faxInstalled.ToString());
            _log.Debug("[InstallUSSDriverForConsumer] Is Fax Supported: " + faxSupported.ToString());
            _log.Debug("[InstallUSSDriverForConsumer] Is Print Installed: " + printInstalled.ToString());

            if (isUsb)
            {
                _log.Debug("[InstallUSSDriverForConsumer] USB path");
                if (!faxInstalled && faxSupported)
                {
                    return (25, 47);
                }
                return (50, 97);
            }

            _log.Debug("[InstallUSSDriverForConsumer] Non-USB path");
            if (printInstalled)
            {
                _log.Debug("[InstallUSSDriverForConsumer] Print Already Installed");
                if (!faxSupported)
                {
                    return (50, 97);
                }
                if (!faxInstalled)
                {
                    return (25, 47);
                }
                return (50, 97);
            }

            _log.Debug("[InstallUSSDriverForConsumer] Print is not already Installed");
            if (!faxSupported)
            {
                return (75, 97);
            }
            if (!faxInstalled)
            {
                return (49, 65);
            }
            return (75, 97);
        }
    }
}
