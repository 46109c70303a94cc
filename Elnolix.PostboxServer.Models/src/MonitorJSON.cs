using System.Collections.Generic;

namespace Elnolix.PostboxServer.Models
{
     /// <summary>
     /// The server's configuration is stored in a file called Monitor.json.
     /// </summary>
    public class MonitorJSON
    {
        /// <summary>
        /// Each section stays null when its section is missing from the configuration file, so
        /// readers have to check it before use.
        /// </summary>
        public ElnolixAPISettings ElnolixAPISettings { get; set; }
        public MonitorSettings MonitorSettings { get; set; }
        public ReceiveSettings ReceiveSettings { get; set; }
        public DownloadSettings DownloadSettings { get; set; }
    }

    /// <summary>
    /// Folders is null, not empty, when the configuration has no folder list.
    /// </summary>
    public class MonitorSettings
    {
        /// <summary>
        /// A list of folders to scan and their corresponding DeliverTo Postbox-Id.  
        /// </summary>
        public List<FolderSettings> Folders { get; set; }
    }
}
