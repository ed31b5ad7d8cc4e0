using System;

namespace IXVEVO.Common.Contracts
{
    /// <summary>
    /// A software package that can be downloaded for the printer.
    /// </summary>
    public class SoftwarePackage
    {
        public Uri DownloadUri { get; set; }

        /// <summary>
        /// The package's size in MB, which the installs' progress is scaled by.
        /// </summary>
        public double SizeMb { get; set; }
    }
}
