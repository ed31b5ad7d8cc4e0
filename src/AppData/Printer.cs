using System.Net;

namespace IXVEVO.AppData
{
    /// <summary>
    /// A printer found on USB or on the network.
    /// </summary>
    public class Printer
    {
        public bool IsUsbPrinter { get; set; }

        /// <summary>
        /// The network printer's address; a USB printer has none.
        /// </summary>
        public IPAddress IpAddress { get; set; }

        /// <summary>
        /// The network printer's UUID, 32 hex digits with or without dashes.
        /// </summary>
        public string Uuid { get; set; }

        /// <summary>
        /// The product number whose driver a USB install stages.
        /// </summary>
        public string ProductNumber { get; set; }

        /// <summary>
        /// The name that the printer's queue names contain.
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// The USB device ID that the printer's queue lists as its compatible IDs.
        /// </summary>
        public string DeviceId { get; set; }
    }
}
