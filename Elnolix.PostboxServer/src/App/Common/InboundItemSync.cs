/*
 * Polls the API for inbound post items changed since a stored timestamp and writes each item's PDF
 * into the configured incoming folder, or into a per-location subfolder. ReceiveAsync reads the
 * stamp from lastcheck.json, asks for items in a time window and passes the first result group to
 * DownloadDocuments. DownloadDocuments merges direct and shared items, picks a folder per item
 * through GetLocations and GetLocationOutputFolder, and downloads only the PDFs not yet on disk.
 * The newest CreatedDate seen becomes the next stamp, but only when no download failed. Each API
 * call builds its own HTTP client from the API settings.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Elnolix.PostboxServer;
using Elnolix.PostboxServer.Extensions;
using Elnolix.PostboxServer.Models;
using System.Net;

namespace App.Common
{
	public class InboundItemSync(ILogger<Worker> logger, IOptions<ElnolixAPISettings> apiSettings, IOptions<ReceiveSettings> receiveSettings) : IInboundItemSync
	{
		private readonly ILogger<Worker> _logger = logger;
		private readonly ElnolixAPISettings _apiSettings = apiSettings.Value;
		private readonly IOptions<ReceiveSettings> _receiveSettings = receiveSettings;

		/// <summary>
		/// Returns false only when the receive settings or the incoming folder are missing, and
		/// returns true after a run even if it hit an error.
		/// </summary>
		public async Task<bool> ReceiveAsync()
		{
			if (_receiveSettings == null || !Directory.Exists(_receiveSettings.Value.IncomingFolder))
			{
				_logger.LogDebug("Several settings are missing. Receive end may not have been configured yet.");
				return false;
			}
			_logger.LogDebug("Postboxserver starting to run..");
			var currentStamp = GetLastCheckStamp();
			// The window starts one second after the stored stamp so the item that set it is not
			// asked for again. For example, a stamp of 10:00:00 gives a lower bound of 10:00:01 in
			// round-trip "o" format.
			var modifiedDateLower = currentStamp.AddSeconds(1).ToString("o");
			var modifiedDateUpper = DateTime.UtcNow.AddSeconds(1).ToString("o");
			try
			{
				ApiResponseBase<InboundItemsResult> dataMain;
				using (var httpClient = StorageHelpers.CreateHttpClient(_apiSettings.ApiUri, _apiSettings.ApiKey))
				using (var resMain = await httpClient.GetAsync($"inbound/getitems?ModifiedDateLower={modifiedDateLower}&ModifiedDateUpper={modifiedDateUpper}"))
				{
					resMain.ThrowIfUnauthorized();
					var resContentMain = await resMain.Content.ReadAsStringAsync();
					dataMain = JsonConvert.DeserializeObject<ApiResponseBase<InboundItemsResult>>(resContentMain)!;
				}
				if (dataMain != null && dataMain.Data != null && dataMain.Data!.Items.Count > 0)
				{
					// Only the first element of Items is passed on for download.
					await DownloadDocuments(dataMain.Data.Items[0]);
				}
			}
			catch (Exception ex)
			{
				_logger.LogCritical("Loop interrupted by error: " + ex.Message);
				// Waits a minute after any error before returning, so a failing API is not polled
				// in a tight loop.
				await Task.Delay(60000);
			}
			return true;
		}

		private async Task DownloadDocuments(GetInboundItemsOutputModel data)
		{
			var docs = new List<InboundPostItemOutputModel>();
			DateTime? lastCreatedDate = null;
			if (data.InboundPostItems != null && data.InboundPostItems.Any()) docs.AddRange(data.InboundPostItems);
			if (data.InboundPostItemShares != null && data.InboundPostItemShares.Any()) docs.AddRange(data.InboundPostItemShares.Select(s => s.InboundPostItem));

			if (!docs.Any())
			{
				_logger.LogDebug(" No data");
			}
			else
			{
				_logger.LogInformation($"start downloading {docs.Count} items.");

				var locations = await GetLocations();
				var downloadFailed = false;
				foreach (var item in docs)
				{
					_logger.LogInformation("Download item " + item.UniqueNumberReference);
					string destinationFolder = GetLocationOutputFolder(_receiveSettings.Value.IncomingFolder, locations, item.OrganizationLocationId);
					var pdfPath = destinationFolder + Path.DirectorySeparatorChar + item.UniqueNumberReference + ".pdf";
					// The stamp is tracked before the file check, so items already on disk still
					// move it forward.
					if (!lastCreatedDate.HasValue || item.CreatedDate > lastCreatedDate.Value)
					{
						lastCreatedDate = item.CreatedDate;
					}
					if (!File.Exists(pdfPath))
					{
						try
						{
							using var httpClient = StorageHelpers.CreateHttpClient(_apiSettings.ApiUri, _apiSettings.ApiKey);
							var url = $"v1/inbound/downloaditem/{item.UniqueNumberReference}";
							// Reading only the headers first lets the body stream straight into
							// the file instead of being buffered in memory.
							using var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
							response.ThrowIfUnauthorized();
							if (!response.IsSuccessStatusCode)
							{
								// Only a 400 response has its body read as the error text; other
								// failures log the reason phrase.
								var errorText = response.StatusCode == HttpStatusCode.BadRequest ? await response.Content.ReadAsStringAsync() : response.ReasonPhrase;
								_logger.LogError($" Item {item.UniqueNumberReference} cannot be downloaded from API: {errorText}");
								downloadFailed = true;
							}
							else
							{
								_logger.LogInformation($" Item {item.UniqueNumberReference} downloaded from API.");
								using (var pdfStream = await response.Content.ReadAsStreamAsync())
								using (var outputFileStream = File.Open(pdfPath, FileMode.Create))
									await pdfStream.CopyToAsync(outputFileStream);
							}
						}
						catch (UnauthorizedAccessException)
						{
							// Rethrown so it leaves the item loop and reaches ReceiveAsync's
							// handler instead of counting as one failed item.
							throw;
						}
						catch (Exception ex)
						{
							_logger.LogError(ex, $"Failed to download item {item.UniqueNumberReference} from API, will save a copy in errors folder.");
							// Removes a partly written file, so the File.Exists check does not
							// skip the item on the next run.
							StorageHelpers.TryDeleteFile(pdfPath);
							downloadFailed = true;
						}
					}
				}
				// Save in file; after a failed download the stamp is kept, so the next check asks for the item again
				if (lastCreatedDate.HasValue && !downloadFailed)
				{
					SaveLastCheckStamp(lastCreatedDate.Value);
				}
			}
		}

		/// <summary>
		/// A subfolder is used only when more than one location exists and the item's location id
		/// matches one. For example, code "A1" and name "Main/Office" give the subfolder
		/// "A1_Main_Office". If the subfolder cannot be created, the item goes to the default
		/// folder.
		/// </summary>
		private string GetLocationOutputFolder(string defaultDestinationFolder, IEnumerable<OrganizationLocation> locations, int? organizationLocationId)
		{
			string destinationFolder = defaultDestinationFolder;
			if (locations.Count() > 1 && organizationLocationId.HasValue)
			{
				var location = locations.FirstOrDefault(f => f.Id == organizationLocationId.Value);
				if (location != null)
				{
					string locationName = location.Name;
					Path.GetInvalidFileNameChars().ToList().ForEach(c => locationName = locationName.Replace(c, '_'));
					destinationFolder = $"{defaultDestinationFolder}{Path.DirectorySeparatorChar}{location.LocationCode}_{locationName}";
					if (!Directory.Exists(destinationFolder))
					{
						try
						{
							Directory.CreateDirectory(destinationFolder);
						}
						catch (Exception ex)
						{
							_logger.LogError(ex, "Failed to create destination subdirectory, document will be saved in Incoming folder or errors if it cannot be there either. " + destinationFolder);
							destinationFolder = defaultDestinationFolder;
						}
					}
				}
			}
			return destinationFolder;
		}

		/// <summary>
		/// The write is skipped when the helper reports the file as locked. The old stamp then
		/// stays, and the next run asks for these items again; files already on disk are skipped.
		/// </summary>
		private void SaveLastCheckStamp(DateTime lastCheckStamp)
		{
			var file = _receiveSettings.Value.IncomingFolder + @"\lastcheck.json";
			if (!File.Exists(file) || !StorageHelpers.IsFileLocked(new FileInfo(file)))
			{
				File.WriteAllText(file, JsonConvert.SerializeObject(lastCheckStamp));
			}
		}

		/// <summary>
		/// A missing stamp file, or a stamp more than seven days old, falls back to now minus one
		/// day. For example, a stamp from ten days ago is replaced by yesterday.
		/// </summary>
		private DateTime GetLastCheckStamp()
		{
			var defaultDate = DateTime.UtcNow.AddDays(-1);
			var file = _receiveSettings.Value.IncomingFolder + @"\lastcheck.json";
			if (File.Exists(file))
			{
				var result = JsonConvert.DeserializeObject<DateTime>(File.ReadAllText(file));
				return result < DateTime.UtcNow.AddDays(-7) ? defaultDate : result;
			}
			return defaultDate;
		}

		/// <summary>
		/// A non-200 HTTP status or a non-200 status in the response body yields an empty list, so
		/// every item goes to the default folder.
		/// </summary>
		private async Task<IEnumerable<OrganizationLocation>> GetLocations()
		{
			_logger.LogInformation("Loading organization locations.");
			using var httpClient = StorageHelpers.CreateHttpClient(_apiSettings.ApiUri, _apiSettings.ApiKey);
			using var res = await httpClient.GetAsync("v1/environment/getlocations");
			res.ThrowIfUnauthorized();
			if (res.StatusCode != HttpStatusCode.OK)
			{
				_logger.LogInformation("Could not get lcoations.");
				return new List<OrganizationLocation>();
			}
			var resContent = await res.Content.ReadAsStringAsync();
			var resContentAsObject = JsonConvert.DeserializeObject<ApiResponseBase<IEnumerable<OrganizationLocation>>>(resContent);
			if (resContentAsObject.StatusCode != 200)
			{
				return new List<OrganizationLocation>();
			}
			return resContentAsObject.Data;
		}
	}
}
