namespace Elnolix.PostboxServer.Models
{
    /// <summary>
    /// A list of folders to scan and their corresponding DeliverToPostbox-Id.  
    /// </summary>
    public class FolderSettings
    {
        /// <summary>
        /// The path of the folder that the system watches for documents to be dropped into.  The Systemx server sends any files (including sub-folders) that are dropped into the specified folder, to Elnolix.  
        /// </summary>
        public string FolderFullPath { get; set; }

        /// <summary>
        /// The PostboxId that these documents will be sent to, which will be the DeliverTo Postbox id of the organisation.  The DeliverFrom postbox id for all the above pages is the VirtualPostId in this SystemX server's configuration JSON file. 
        /// </summary>
        public string PostboxId { get; set; }
    }
}
