/*
 * Holds the outcome of an API call: an HTTP status, response text, a success flag and an optional
 * numeric id, which stays null when the three-argument constructor is used.
 */
using System.Net;

namespace Elnolix.PostboxServer.Models
{
    public class ApiResponse
    {
        public ApiResponse(HttpStatusCode statusCode, string response, bool success)
        {
            StatusCode = statusCode;
            Response = response;
            Success = success;
        }

        /// <summary>
        /// Runs the three-argument constructor first, then sets the id.
        /// </summary>
        public ApiResponse(HttpStatusCode statusCode, string response, bool success, int? responseId) : this(statusCode, response, success)
        {
            ResponseId = responseId;
        }
        public HttpStatusCode StatusCode { get; set; }

        public string Response { get; set; }

        public bool Success { get; set; }

        public int? ResponseId { get; set; }
    }
}
