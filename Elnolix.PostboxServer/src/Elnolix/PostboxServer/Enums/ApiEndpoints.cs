/*
 * Holds relative API paths as constants: document upload and upload-result routes are v3, while
 * item listing, downloads, locations and plan settings are v2.
 */
namespace Elnolix.PostboxServer.Enums
{
    /// <summary>
    /// Const values are inlined into callers at build time, so changed paths need those callers
    /// rebuilt.
    /// </summary>
    public static class ApiEndpoints
    {
        public const string UploadItem = "/v3/Send/Document";
        public const string UploadItemAsync = "/v3/Send/DocumentAsync";
        public const string DocumentSubmissionStatus = "/v3/Send/DocumentUploadResult";
        public const string ReceiveList = "/v2/Receive/ItemsExtended";
        public const string ReceiveDownload = "/v2/Receive/DownloadBinary";
        public const string SendList = "/v2/Send/Items";
        public const string SendDownload = "/v2/Send/ViewItem";
        public const string OrganizationLocations = "/v2/OrganisationLocations";
        public const string GetMaxParallelUploads = "/v2/User/PlanConfigurationsPBS";
    }
}
