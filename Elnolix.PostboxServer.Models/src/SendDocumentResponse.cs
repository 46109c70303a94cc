/*
 * Reports whether a document send succeeded and, optionally, its submission id; the empty
 * constructor leaves Succeeded false and the id null.
 */
namespace Elnolix.PostboxServer.Models
{
    public class SendDocumentResponse
    {
        public bool Succeeded { get; set; }
        public int? DocumentSubmissionId { get; set; }


        public SendDocumentResponse()
        {
        }

        public SendDocumentResponse(bool succeeded, int? documentSubmissionId)
        {
            Succeeded = succeeded;
            DocumentSubmissionId = documentSubmissionId;
        }
    }
}
