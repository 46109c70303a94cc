/*
 * Holds API connection settings and turns them into one absolute Uri, preferring ApiCoreAddress
 * when it has non-blank text and falling back to ApiAddress otherwise.
 */
using System;

namespace Elnolix.PostboxServer.Models
{
    public class ElnolixAPISettings
    {
        private Uri _apiUrl;

        public string ApiAddress { get; set; }

        public string ApiKey { get; set; }

        public string ApiCoreAddress { get; set; }

        //If ApiCoreAddress is specified then prefer this over ApiAddress
        public Uri ApiUri
        {
            get
            {
                // The Uri is built on first read and cached, so later address changes never alter
                // what is returned.
                if (_apiUrl == null)
                {
                    // Trailing slashes are trimmed before parsing.
                    var url = (string.IsNullOrWhiteSpace(ApiCoreAddress) ? ApiAddress : ApiCoreAddress).TrimEnd('/');
                    _apiUrl = new Uri(url, UriKind.Absolute);
                }

                return _apiUrl;
            }
        }
    }
}
