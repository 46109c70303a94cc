/*
 * Holds a submission's upload status; Success is nullable and set independently of
 * IsResultPending.
 */
namespace Elnolix.PostboxServer.Models
{
    public class SendDocumentUploadStatusResponse
    {
        public int? DocumentSubmissionId { get; set; }
        public bool? Success { get; set; }
        public bool IsResultPending { get; set; }
        public string ErrorMessage { get; set; }
    }
}
