/*
 * Wraps HTTP-client setup, file checks and JSON parsing so that callers get a bool back instead of
 * having to catch exceptions. Each helper stands alone and shares no state with the others.
 */
using System;
using System.IO;
using System.Net.Http;
using Newtonsoft.Json;

namespace App.Common
{
    internal static class StorageHelpers
    {
        public static HttpClient CreateHttpClient(Uri baseAddress, string apiKey)
        {
            var httpClient = new HttpClient { BaseAddress = baseAddress };
            // The key goes out as a default header on every request this client sends, with no
            // check of its format.
            httpClient.DefaultRequestHeaders.TryAddWithoutValidation("ApiKey", apiKey);
            return httpClient;
        }

        /// <summary>
        /// A file that cannot be opened exclusively is still being written, or is gone.
        /// </summary>
        public static bool IsFileLocked(FileInfo file)
        {
            try
            {
                using FileStream stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None);
                return false;
            }
            catch (IOException)
            {
                // FileNotFoundException is an IOException, so a missing file also gives true.
                // UnauthorizedAccessException is not, and it propagates to the caller.
                return true;
            }
        }

        public static bool TryDeleteFile(string path)
        {
            try
            {
                File.Delete(path);
                return true;
            }
            catch (Exception)
            {
                // File.Delete does not throw for a missing file, so that case returns true. A
                // missing directory throws, which gives false.
                return false;
            }
        }

        public static bool TryDeserialize<T>(string json, out T? value)
        {
            try
            {
                value = JsonConvert.DeserializeObject<T>(json);
                // JSON text that reads as null deserializes to null, so it returns false just as a
                // parse error does.
                return value != null;
            }
            catch (JsonException)
            {
                value = default;
                return false;
            }
        }
    }
}
