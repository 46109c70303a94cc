using System.IO;
using Elnolix.PostboxServer.Enums;

namespace App.Strings
{
    /// <summary>
    /// The program keeps its strings out of the source behind these numbered members. Only the
    /// values that the callers' work depends on are given here (routes, multipart field names,
    /// folder and file name parts); every message text, the name-timestamp separator, the default
    /// download name and the URL prefix stay hidden and read as an empty string.
    /// </summary>
    internal static class StringTable
    {
        private static readonly string Separator = Path.DirectorySeparatorChar.ToString();

        public static string GetString0() => string.Empty;

        // The upload status route, probed by CheckConnection and polled after an upload.
        public static string GetString33() => ApiEndpoints.DocumentSubmissionStatus;

        // Suffix of the first rename, which takes the file out of the extension filter.
        public static string GetString35() => ".tmp";

        // Timestamp format used in file names.
        public static string GetString36() => "yyyyMMddHHmmssfff";

        public static string GetString37() => Separator + "inprogress";

        public static string GetString38() => string.Empty;

        public static string GetString39() => Separator;

        public static string GetString40() => string.Empty;

        public static string GetString43() => Separator + "rejected";

        public static string GetString45() => Separator + "output";

        public static string GetString47() => string.Empty;

        public static string GetString48() => string.Empty;

        public static string GetString63() => string.Empty;

        public static string GetString67() => string.Empty;

        public static string GetString72() => string.Empty;

        public static string GetString110() => string.Empty;

        public static string GetString111() => string.Empty;

        public static string GetString112() => string.Empty;

        public static string GetString113() => string.Empty;

        public static string GetString114() => string.Empty;

        public static string GetString115() => string.Empty;

        // The plan's parallel upload limit.
        public static string GetString116() => ApiEndpoints.GetMaxParallelUploads;

        // Multipart field names and the upload method value sent with each document.
        public static string GetString140() => "PostboxId";

        public static string GetString141() => ((int)UploadMethodTypes.PostboxServer).ToString();

        public static string GetString142() => "UploadMethod";

        public static string GetString143() => "File";

        public static string GetString144() => ApiEndpoints.UploadItem;

        public static string GetString145() => ApiEndpoints.UploadItemAsync;

        public static string GetString154() => string.Empty;

        public static string GetString155() => string.Empty;

        public static string GetString161() => string.Empty;

        public static string GetString162() => string.Empty;

        public static string GetString163() => string.Empty;

        // Search pattern for the monitored folders; the extension filter does the choosing.
        public static string GetString164() => "*";

        public static string GetString165() => string.Empty;

        public static string GetString166() => Separator;

        public static string GetString167() => string.Empty;
    }
}
