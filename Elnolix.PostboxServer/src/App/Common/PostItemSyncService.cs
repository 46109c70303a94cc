/*
 * Pulls post items from a remote postbox API once a day and writes each item's decoded file into a
 * local incoming folder. The constructor fixes a daily start time, either from configuration or
 * picked at random, and IsWithinRunWindow tells a caller whether the clock is inside the
 * two-minute window that follows it. DownloadAsync pages through the items created between
 * yesterday and today (UTC), filters them by status and date, and passes them to
 * ProcessNewDownloadsAsync. That method runs DownloadPostItemFileAsync with at most two downloads
 * at a time, and each download checks that its target path stays inside the incoming folder before
 * writing.
 */
using App.Strings;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Elnolix.PostboxServer.Extensions;
using Elnolix.PostboxServer.Models;

namespace App.Common;

public class PostItemSyncService : IPostItemSyncService
{
    /// <summary>
    /// Static, so every instance draws from the same generator when it picks a fallback time.
    /// </summary>
    private readonly static Random rand = new();
    private readonly ILogger<PostItemSyncService> _logger;
    private readonly ElnolixAPISettings _elnolixAPISetting;
    private readonly DownloadSettings _downloadSettings;
    /// <summary>
    /// Upper limit on concurrent file downloads in ProcessNewDownloadsAsync.
    /// </summary>
    private readonly int batchCount = 2;
    private readonly TimeOnly _downloadTime;

    public PostItemSyncService(ILogger<PostItemSyncService> logger, IOptions<ElnolixAPISettings> elnolixAPISetting, IOptions<DownloadSettings> downloadSettings)
    {
        _logger = logger;
        _elnolixAPISetting = elnolixAPISetting.Value;
        _downloadSettings = downloadSettings.Value;

        // A blank or unparseable setting falls through to the random branch instead of throwing.
        if (!string.IsNullOrWhiteSpace(_downloadSettings.DownloadTime) && TimeOnly.TryParse(_downloadSettings.DownloadTime, out TimeOnly parsedDownloadTime))
        {
            _logger.LogInformation($"Item download time should be carried out at {parsedDownloadTime:hh:mm tt}");
            _downloadTime = parsedDownloadTime;
        }
        else
        {
            _logger.LogInformation($"Configured download time of '{_downloadSettings.DownloadTime}' is invalid. Using a random time instead.");
            TimeOnly twelveOneAm = new(00, 01, 00);
            // Next(0, 178) yields 0 to 177 minutes, so the fallback time lies between 00:01 and
            // 02:58.
            _downloadTime = twelveOneAm.AddMinutes(rand.Next(0, 178));
        }

        _logger.LogInformation($"Item download will happen within 2-minutes starting from {_downloadTime:hh:mm tt}");
    }

    public bool IsWithinRunWindow()
    {
        DateTime currentDateTime = DateTime.Now;

        // Uses local time with a start-inclusive, end-exclusive window; for a start time of 01:30
        // it returns true from 01:30 up to just before 01:32. IsBetween also handles a window that
        // wraps past midnight, such as 23:59 to 00:01.
        return TimeOnly.FromDateTime(currentDateTime)
          .IsBetween(_downloadTime, _downloadTime.AddMinutes(2));
    }

    public async Task<bool> DownloadAsync()
    {
        try
        {
            if (_downloadSettings == null)
            {
                _logger.LogDebug("API settings not found in appsettings file");
                return false;
            }
            if (!Directory.Exists(_downloadSettings.IncomingFolder))
            {
                _logger.LogCritical($"Specified IncomingFolder '{_downloadSettings.IncomingFolder}' does not exist.");
                return false;
            }

            _logger.LogDebug($"Processing Elnolix Box Server request");

            // 1. Download queued elnolix protocol jobs
            // 1.1 Fetch queued jobs
            DateTime startDate = DateTime.UtcNow.AddDays(-1).Date;
            DateTime endDate = DateTime.UtcNow.Date;
            var queryStartDate = startDate.ToString("yyyy-MM-dd");
            var queryEndDate = endDate.ToString("yyyy-MM-dd");

            List<PostItemOutputModel> downloadedPostItems = [];

            int pageNumber = 1;
            int totalPageCount = 1;
            int pageSize = 100;
            // Stops when a page comes back empty, when pageNumber passes the reported page total,
            // when the request fails, or after page 250. For example, with TotalPagesCount 3,
            // pages 1 to 3 are fetched and the loop ends when pageNumber reaches 4.
            do
            {
                using (var client = StorageHelpers.CreateHttpClient(_elnolixAPISetting.ApiUri, _elnolixAPISetting.ApiKey))
                {
                    _logger.LogInformation($"Getting page #{pageNumber} of queued items");
                    var response = await client.GetAsync($@"{StringTable.GetString67()}/dcelnolix/api/postbox/getpostitems?PageSize={pageSize}&PageNumber={pageNumber}&FromDate={queryStartDate}&ToDate={queryEndDate}");

                    using (response)
                    {
                        // Any exception raised here leaves the loop and is handled by the catch
                        // below.
                        response.ThrowIfUnauthorized();

                        string responseContent = await response.Content.ReadAsStringAsync();
                        // The body is parsed before the status check so that error messages from
                        // the API can be logged; sendItemsResult may stay null.
                        StorageHelpers.TryDeserialize(responseContent, out ApiResponseBase<SendItemsResult>? sendItemsResult);
                        if (!response.IsSuccessStatusCode)
                        {
                            string errorMessages = sendItemsResult?.Messages != null ? string.Join(" ", sendItemsResult.Messages) : response.ReasonPhrase;
                            _logger.LogError($"An Error Occurred: {errorMessages}.");
                            break;
                        }

                        int itemCount = sendItemsResult?.Data?.Items?.Count ?? 0;
                        if (itemCount > 0)
                        {
                            downloadedPostItems.AddRange(sendItemsResult.Data.Items);
                            pageNumber++;
                            // The page total is refreshed from each non-empty response.
                            totalPageCount = sendItemsResult.Data.TotalPagesCount;
                        }
                        else if (itemCount == 0)
                        {
                            totalPageCount = 0; // no items returned
                        }
                    }
                }

                // 1.2 download job filecontents for required jobs
                if (downloadedPostItems.Count > 0)
                {
                    // Only items with status 2, 3, 4, 5 or 7 and a CreatedDate inside the queried
                    // range are downloaded.
                    var itemsToDownload = downloadedPostItems
                        .Where(x => (x.StatusId == 2 || x.StatusId == 3 || x.StatusId == 4 || x.StatusId == 5 || x.StatusId == 7) && x.CreatedDate >= startDate && x.CreatedDate <= endDate)
                        .ToList();

                    await ProcessNewDownloadsAsync(itemsToDownload, startDate, endDate);
                }
            } while (pageNumber <= totalPageCount && pageNumber <= 250);  // if more than 25K items to be saved at the peak of query, then a problem! FYI: 250 x 100 = 25K
        }
        catch (Exception ex)
        {
            _logger.LogCritical(ex, $"Error occurred while processing queued items");
            // Pauses a minute after a failure, then still returns true.
            await Task.Delay(60 * 1000);
        }

        return true;
    }

    private async Task<bool> ProcessNewDownloadsAsync(List<PostItemOutputModel> itemsToDownload, DateTime startDate, DateTime endDate)
    {
        _logger.LogInformation("Processing item downloads");
        var counter = 0;
        var downloadTasks = new List<Task>();
        try
        {
            while (counter < itemsToDownload.Count)
            {
                // Once two tasks are pending, it polls every 500 ms and drops the finished ones
                // until a slot frees up.
                if (downloadTasks.Count >= batchCount)
                {
                    await Task.Delay(500);
                    downloadTasks.RemoveAll(x => x.IsCompleted);
                    continue;
                }
                downloadTasks.Add(DownloadPostItemFileAsync(itemsToDownload[counter]));
                counter++;
            }
        }
        catch (Exception ex)
        {
            _logger.LogCritical(ex, $"Error occurred while processing queued items");
            await Task.Delay(60 * 1000);
        }

        // Awaited outside the try, so a faulted download surfaces here and reaches the outer
        // handler in DownloadAsync.
        await Task.WhenAll(downloadTasks);

        return true;
    }

    private async Task<bool> DownloadPostItemFileAsync(PostItemOutputModel postItemOutputModel)
    {
        // 1. create the file path
        var fileName = StringTable.GetString0();
        // Matching ignores case. For example, with UniqueNumberReference "abc" and Reference "42",
        // SUBMISSIONGUIDREF gives "abc-42.correio"; any other setting keeps the default name.
        if (_downloadSettings.FilenameStructure.ToUpper() == "SUBMISSIONGUID")
            fileName = postItemOutputModel.UniqueNumberReference;
        else if (_downloadSettings.FilenameStructure.ToUpper() == "SUBMISSIONGUIDREF")
            fileName = $"{postItemOutputModel.UniqueNumberReference}-{postItemOutputModel.Reference}";
        var filePath = $@"{_downloadSettings.IncomingFolder}/{fileName}.correio";

        // Refuses to write when reference values in the name would resolve the path outside the
        // configured folder.
        if (!IsInsideFolder(_downloadSettings.IncomingFolder, filePath))
        {
            _logger.LogError($"Error downloading item: '{postItemOutputModel.UniqueNumberReference}'. File path '{fileName}' is outside the incoming folder.");
            return false;
        }

        _logger.LogInformation($"Processing download of queued item: '{postItemOutputModel.UniqueNumberReference}' with filepath: '{fileName}");

        // 2. download the file content
        using var client = StorageHelpers.CreateHttpClient(_elnolixAPISetting.ApiUri, _elnolixAPISetting.ApiKey);
        var response = await client.GetAsync($@"/dcelnolix/api/postbox/getpostitem?submissionguid={postItemOutputModel.UniqueNumberReference}");
        using (response)
        {
            response.ThrowIfUnauthorized();

            string responseContent = await response.Content.ReadAsStringAsync();
            StorageHelpers.TryDeserialize(responseContent, out ApiResponseBase<DownloadItemResult>? downloadItemResult);

            // 2.2. log error if response is not successful
            if (!response.IsSuccessStatusCode || downloadItemResult?.StatusCode != 200)
            {
                var errorMessages = downloadItemResult?.Messages != null ? string.Join(" ", downloadItemResult.Messages) : response.ReasonPhrase;
                _logger.LogError($"Error downloading item: '{postItemOutputModel.UniqueNumberReference}'. Message: {errorMessages}.");
                return false;
            }

            // write to file
            File.WriteAllBytes(filePath, Convert.FromBase64String(downloadItemResult.Data.File.FileContents));
        }

        _logger.LogInformation($"Successfully downloading queued item: '{postItemOutputModel.UniqueNumberReference}'");

        return true;
    }

    private static bool IsInsideFolder(string folder, string path)
    {
        // An empty folder setting is treated as the current directory.
        string baseFolder = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
        // The trailing separator stops a sibling such as "/data/inbox" from matching a base of
        // "/data/in".
        if (!Path.EndsInDirectorySeparator(baseFolder))
            baseFolder += Path.DirectorySeparatorChar;
        string fullPath = Path.GetFullPath(path);
        // Comparison ignores case only on Windows, whose paths are case-insensitive.
        return fullPath.StartsWith(baseFolder, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }
}
