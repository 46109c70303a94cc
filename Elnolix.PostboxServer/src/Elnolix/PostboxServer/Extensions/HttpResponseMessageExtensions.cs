/*
 * Turns a 401 Unauthorized response into an exception carrying an API-key hint; any other status,
 * success or failure, passes without effect.
 */
using System;
using System.Net;
using System.Net.Http;

namespace Elnolix.PostboxServer.Extensions
{
    public static class HttpResponseMessageExtensions
    {
        public static void ThrowIfUnauthorized(this HttpResponseMessage httpResponse)
        {
            // Check if the response indicates an unauthorized request
            if (httpResponse.StatusCode == HttpStatusCode.Unauthorized)
            {
                // A plain Exception is thrown, so callers cannot catch this case by a more
                // specific type.
                throw new Exception("Invalid API key. Please update the API key in the appsettings.json file under the ElnolixAPISettings section, or obtain a valid API key from your network administrator or Elnolix Support.");
            }
        }
    }
}
