using System;
using System.IO;
using System.Net;

using IXVEVO.Common.Contracts;

using NLog;

namespace IXVEVO.Common
{
    /// <summary>
    /// Downloads the software packages into its downloads folder.
    /// </summary>
    public class SoftwareDownloadManager : ISoftwareDownloadManager
    {
        private static readonly NLog.Logger _log = NLog.LogManager.GetLogger("EasyStart.SoftwareDownloadManager");

        public SoftwareDownloadManager(string downloadsPath)
        {
            DownloadsPath = downloadsPath;
        }

        public string DownloadsPath { get; }

        /// <summary>
        /// Fetches the package's DownloadUri into DownloadsPath, creating the folder, and returns
        /// when the file is there. A URI whose path names no file has nowhere to go and is skipped.
        /// </summary>
        public void StartPackageDownload(SoftwarePackage package)
        {
            string fileName = ParseFileNameFromUri(package.DownloadUri);
            if (fileName == null)
            {
                _log.Debug("No file name in " + package.DownloadUri);
                return;
            }

            Directory.CreateDirectory(DownloadsPath);
            string filePath = Path.Combine(DownloadsPath, fileName);
            using (var client = new WebClient())
            {
                client.DownloadFile(package.DownloadUri, filePath);
            }
            _log.Debug("Downloaded " + package.DownloadUri + " to " + filePath);
        }

        /// <summary>
        /// Gives the last segment of the URI's path, or null when there is none.
        /// </summary>
        public string ParseFileNameFromUri(Uri uri)
        {
            string fileName = Path.GetFileName(Uri.UnescapeDataString(uri.AbsolutePath));
            return string.IsNullOrEmpty(fileName) ? null : fileName;
        }
    }
}
