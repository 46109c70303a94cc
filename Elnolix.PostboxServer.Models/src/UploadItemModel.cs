/*
 * Describes one upload by batch id, original file name and PBID, with Attachments null until
 * assigned.
 */
using System.Collections.Generic;

namespace Elnolix.PostboxServer.Models
{
    public class UploadItemModel
    {
        public string BatchId { get; set; }

        public string OriginalFileName { get; set; }

        public string PBID { get; set; }

        public List<string> Attachments { get; set; }
    }
}
