/*
 * Describes the reply to a send request: a numeric status code and a list of messages wrap an
 * ApiSendResponseData, which holds the success flag and the submission id.
 */
namespace Elnolix.PostboxServer.Models
{
    public class ApiSendResponse
    {
        /// <summary>
        /// A plain int, unlike ApiResponse's HttpStatusCode, so any number can be stored.
        /// </summary>
        public int StatusCode { get; set; }

        public string[] Messages { get; set; }

        public ApiSendResponseData Data { get; set; }

        public ApiSendResponse(int statusCode, string[] messages, ApiSendResponseData data)
        {
            StatusCode = statusCode;
            Messages = messages;
            Data = data;    
        }
    }

    public class ApiSendResponseData
    {
        public bool Succeeded { get; set; }

        /// <summary>
        /// Nullable, so a reply can carry no submission id.
        /// </summary>
        public int? DocumentSubmissionId { get; set; }

        public ApiSendResponseData(bool succeeded, int? documentSubmissionId)
        {
            Succeeded = succeeded;
            DocumentSubmissionId = documentSubmissionId;
        }
    }
}
