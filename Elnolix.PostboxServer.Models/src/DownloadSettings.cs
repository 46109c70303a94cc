namespace Elnolix.PostboxServer.Models
{
    /// <summary>
    /// The root tag for these settings is "downloadSettings".
    /// </summary>
    public class DownloadSettings
    {
        /// <summary>
        /// The time in which the SystemX server checks the Elnolix API for documents to download.
        /// </summary>
        public string DownloadTime { get; set; }

        /// <summary>
        /// The path of the folder into which the SystemX server will download the documents.  
        /// </summary>
        public string IncomingFolder { get; set; }

        /// <summary>
        /// A string of tokens that are used to structure the filename of the downloaded documents.
        /// </summary>
        public string FilenameStructure { get; set; }
    }
}
