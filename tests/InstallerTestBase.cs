using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

using Caliburn.Micro;

using IXVEVO.AppData;
using IXVEVO.Common;
using IXVEVO.Common.Contracts;

using Xunit;

// The tests share the installer processes, which the code looks for by name.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IXVEVO.SMBInstaller.Tests
{
    /// <summary>
    /// Builds InstallDriverSoftware as its caller does, on a spooler file and a downloads folder of
    /// the test's own, for a network printer at the loopback address. It records the progress
    /// messages that the installs publish.
    /// </summary>
    public abstract class InstallerTestBase : IDisposable, IHandle<DownloadMessage>, IHandle<DownloadUSSMessage>
    {
        protected const string Uuid = "0123456789abcdef0123456789abcdef";
        protected const string ContainerId = "01234567-89ab-cdef-0123-456789abcdef";
        protected const string UpdDriver = "IXVEVO Universal Printing PCL 6";

        private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly List<int> _progress = new List<int>();
        private readonly EventAggregator _eventAggregator = new EventAggregator();
        protected readonly AppInstanceData AppData = new AppInstanceData();
        protected readonly SoftwareDownloadManager DownloadManager;
        protected readonly InstallDriverSoftware Installer;

        protected InstallerTestBase()
        {
            Directory.CreateDirectory(_folder);
            Environment.SetEnvironmentVariable("PRINT_QUEUES_FILE", QueuesFile);
            DownloadManager = new SoftwareDownloadManager(Path.Combine(_folder, "downloads"));
            _eventAggregator.SubscribeOnPublishedThread(this);
            Installer = new InstallDriverSoftware(AppData, DownloadManager, null, _eventAggregator);
            AppData.SelectedPrinter = new Printer { IpAddress = IPAddress.Loopback, Uuid = Uuid, DisplayName = "IXVEVO LaserJet" };
        }

        protected string QueuesFile => Path.Combine(_folder, "print-queues.txt");

        protected int[] Progress
        {
            get
            {
                lock (_progress)
                {
                    return _progress.ToArray();
                }
            }
        }

        protected void AddQueue(string friendlyName, string driverName, string containerId, string compatibleIds, int jobsCount)
        {
            File.AppendAllText(QueuesFile, string.Join("\t", friendlyName, driverName, containerId, compatibleIds, jobsCount) + "\n");
        }

        /// <summary>
        /// A package whose download is the installer stand-in of that name in the test's folder.
        /// </summary>
        protected static SoftwarePackage Package(string standIn)
        {
            return new SoftwarePackage { DownloadUri = new Uri(StandIn(standIn)), SizeMb = 10 };
        }

        protected static string StandIn(string fileName)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
        }

        /// <summary>
        /// Gives the downloaded package its run bit, as the caller does, and returns its path.
        /// </summary>
        protected string Downloaded(string fileName)
        {
            string path = Path.Combine(DownloadManager.DownloadsPath, fileName);
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
            return path;
        }

        public Task HandleAsync(DownloadMessage message, CancellationToken cancellationToken)
        {
            return Record(message.ProgressPercentage);
        }

        public Task HandleAsync(DownloadUSSMessage message, CancellationToken cancellationToken)
        {
            return Record(message.ProgressPercentage);
        }

        private Task Record(int percentage)
        {
            lock (_progress)
            {
                _progress.Add(percentage);
            }
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PRINT_QUEUES_FILE", null);
            Directory.Delete(_folder, true);
        }
    }
}
