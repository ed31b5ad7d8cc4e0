// Stand-in for the print and scan library, which installs print queues in the Windows spooler and
// can't be had here. Its spooler is a plain text file, one queue a line, tab-separated
// FriendlyName, DriverName, ContainerID, CompatibleIDs and JobsCount, at the path in the
// environment variable PRINT_QUEUES_FILE, else print-queues.txt in the temp folder. A USB queue,
// which Windows makes when the printer is plugged in, can be written in by hand.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

using Hp.PrintScanDoctor.Enums;

namespace Hp.PrintScanDoctor
{
    public class PrintScanDoctor
    {
        /// <summary>
        /// The driver of the queues that the UPD stack creates.
        /// </summary>
        private const string UpdDriverName = "IXVEVO Universal Printing PCL 6";

        public PrintScanDoctor()
        {
        }

        public PrintScanDoctor(PsdrConfigSettings configSettings)
        {
        }

        private static string QueuesFile =>
            Environment.GetEnvironmentVariable("PRINT_QUEUES_FILE") ?? Path.Combine(Path.GetTempPath(), "print-queues.txt");

        /// <summary>
        /// Creates a queue for the network printer, or finds the one whose container ID is its UUID.
        /// </summary>
        public PsdrInstallPrinterResponse InstallPrinterDevice(PsdrInstallRequest request)
        {
            if (!IPAddress.TryParse(request.IpAddress, out IPAddress address) || address.AddressFamily != AddressFamily.InterNetwork)
            {
                return new PsdrInstallPrinterResponse { Result = PsdrResult.FailedInvalidIPaddress };
            }
            if (!Guid.TryParse(request.UUId, out _))
            {
                return new PsdrInstallPrinterResponse { Result = PsdrResult.FailedInvalidUUID };
            }

            PrintQueue existing = GetInstalledPrintQueues(true, true, true, true, true).FirstOrDefault(q => q.ContainerID == request.UUId);
            if (existing != null)
            {
                return new PsdrInstallPrinterResponse { PrintQueueName = existing.FriendlyName, Result = PsdrResult.PrintQueueAlreadyExists };
            }

            string name = "IXVEVO Printer (" + request.IpAddress + ")";
            File.AppendAllText(QueuesFile, string.Join("\t", name, UpdDriverName, request.UUId, "", "0") + Environment.NewLine);
            return new PsdrInstallPrinterResponse { PrintQueueName = name, Result = PsdrResult.Success };
        }

        /// <summary>
        /// Stages the driver for a USB printer's product number.
        /// </summary>
        public PsdrResult DownloadAndStageDriver(string productNumber)
        {
            return string.IsNullOrEmpty(productNumber) ? PsdrResult.FailedInvalidInputParameters : PsdrResult.DriverStaged;
        }

        public List<string> GetInstalledPrintQueueNames()
        {
            return GetInstalledPrintQueues(true, true, true, true, true).Select(q => q.FriendlyName).ToList();
        }

        /// <summary>
        /// Gives every queue in the spooler file; the filters are not applied.
        /// </summary>
        public List<PrintQueue> GetInstalledPrintQueues(bool hpOnly, bool disabled, bool upd, bool ipp, bool network)
        {
            if (!File.Exists(QueuesFile))
            {
                return new List<PrintQueue>();
            }
            return File.ReadAllLines(QueuesFile)
                .Where(line => line.Length > 0)
                .Select(line => line.Split('\t'))
                .Select(fields => new PrintQueue
                {
                    FriendlyName = fields[0],
                    DriverName = fields[1],
                    ContainerID = fields[2],
                    CompatibleIDs = fields[3],
                    JobsCount = int.Parse(fields[4])
                })
                .ToList();
        }
    }
}
