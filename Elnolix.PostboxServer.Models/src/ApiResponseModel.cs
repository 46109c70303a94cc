using System.Net;

namespace Elnolix.PostboxServer.Models
{
    /// <summary>
    /// Response model for API operations
    /// </summary>
    public class ApiResponseModel
    {
        /// <summary>
        /// Creates a new instance of <see cref="ApiResponseModel"/>
        /// </summary>
        /// <param name="statusCode">HTTP status code</param>
        /// <param name="response">Response message</param>
        /// <param name="success">True if operation finished successfully</param>
        public ApiResponseModel(HttpStatusCode statusCode, string response, bool success)
        {
            // All three values are stored as given, with no check that success agrees with the
            // status code.
            StatusCode = statusCode;
            Response = response;
            Success = success;
        }

        /// <summary>
        /// Creates a new instance of <see cref="ApiResponseModel"/>
        /// </summary>
        /// <param name="statusCode">HTTP status code</param>
        /// <param name="response">Response message</param>
        /// <param name="success">True if operation finished successfully</param>
        public ApiResponseModel(HttpStatusCode statusCode, string response, bool success, int? responseId)
            : this(statusCode, response, success)
        {
            // Only ResponseId is set here; status code, message and success flag come from the
            // three-argument constructor, which runs first. A null responseId leaves ResponseId
            // null, the same as the shorter constructor.
            ResponseId = responseId;
        }

        /// <summary>
        /// HTTP status code
        /// </summary>
        public HttpStatusCode StatusCode { get; set; }

        /// <summary>
        /// Response message
        /// </summary>
        public string Response { get; set; }

        /// <summary>
        /// True if operation finished successfully
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// The id of the response being sent back.
        /// </summary>
        public int? ResponseId { get; set; }
    }
}
