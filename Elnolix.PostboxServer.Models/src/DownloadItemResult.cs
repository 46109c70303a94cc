/*
 * Describes a downloaded file: DownloadItemResult wraps one FileContentResult, set through the
 * constructor or the File property, which holds the contents and download metadata.
 */
using System;

namespace Elnolix.PostboxServer.Models
{
    public class DownloadItemResult
    {
        public FileContentResult File { get; set; }

        /// <summary>
        /// The parameterless constructor leaves File null until it is assigned.
        /// </summary>
        public DownloadItemResult() { }

        public DownloadItemResult(FileContentResult file)
        {
            File = file;
        }
    }

    public class FileContentResult
    {
        public string FileContents { get; set; }

        public string ContentType { get; set; }

        public string FileDownloadName { get; set; }

        public DateTime? LastModified { get; set; }

        public string EntityTag { get; set; }

        public bool EnableRangeProcessing { get; set; }
    }
}
