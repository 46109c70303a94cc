namespace Elnolix.PostboxServer.Models
{
    /// <summary>
    /// The Systemx server scans this folder every 30 seconds to see if it contains docs to upload to Postboxes.
    /// </summary>
    public class ReceiveSettings
    {
        /// <summary>
        /// The path of the folder that the system watches for documents to be dropped into.  The Systemx server sends any files (including sub-folders) that are dropped into the specified path, to Elnolix.
        /// </summary>
        public string IncomingFolder { get; set; }
    }
}
