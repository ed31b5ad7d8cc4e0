using System;

namespace IXVEVO.Common.Contracts
{
    /// <summary>
    /// Downloads the software packages into the downloads folder.
    /// </summary>
    public interface ISoftwareDownloadManager
    {
        /// <summary>
        /// The folder that the packages are downloaded into.
        /// </summary>
        string DownloadsPath { get; }

        /// <summary>
        /// Downloads the package and returns when its file is in the downloads folder.
        /// </summary>
        void StartPackageDownload(SoftwarePackage package);

        /// <summary>
        /// Gives the file name that a package downloaded from the URI gets, or null when its path
        /// has none.
        /// </summary>
        string ParseFileNameFromUri(Uri uri);
    }
}
