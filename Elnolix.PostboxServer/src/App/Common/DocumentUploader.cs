/*
 * Uploads documents from a folder to a remote API, running a limited number of uploads at the same
 * time. UploadDirectoryAsync keeps taking the first eligible file and sizes the worker pool from a
 * limit supplied by the server, cutting that limit down by time of day or when few files remain.
 * It starts TryProcessDocumentUpload for each file it takes. Each worker moves its file into an
 * in-progress folder and posts it as multipart form data. When the shared connection probe
 * succeeded, the worker then polls a status route with growing delays until a final result
 * arrives. The file ends in an output folder on success and in a failed folder otherwise.
 */
using System.Globalization;
using System.Net;
using System.Text;
using App.Strings;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Elnolix.PostboxServer;
using Elnolix.PostboxServer.Models;

namespace App.Common
{
    /// <summary>
    /// Each instance holds its own cached upload limit, while the connection probe result is shared
    /// by all instances. The worker tasks started by one UploadDirectoryAsync call run concurrently
    /// on the same instance.
    /// </summary>
    public class DocumentUploader : IDocumentUploader
    {
        private readonly ILogger<Worker> _logger;
        /// <summary>
        /// Read once from the options in the constructor. Every HTTP client this class creates is
        /// built from its ApiUri and ApiKey.
        /// </summary>
        private readonly ElnolixAPISettings _settings;
        /// <summary>
        /// Caches the last parallel-upload limit accepted from the server. GetMaxParallelWorkers
        /// asks it whether that value has expired before it makes a request.
        /// </summary>
        private readonly CooldownGate _uploadLimitGate = new CooldownGate();
        /// <summary>
        /// Static, so one connection probe result is shared by every uploader in the process. Null
        /// means not probed yet, or that the probe could not reach the API.
        /// </summary>
        private static bool? _isConnectionSuccessful = null;
        private bool IsConnectionSuccessful
        {
            get
            {
                // Probed lazily on first use, then cached for the life of the process. A probe
                // that could not reach the API is not cached and is tried again on the next use.
                _isConnectionSuccessful ??= CheckConnection();
                // The fallback to false makes an unknown result act like a failed probe for this
                // read. SendDocument then picks its other endpoint, and UploadDocument skips
                // status polling.
                return _isConnectionSuccessful ?? false;
            }
        }

        public DocumentUploader(ILogger<Worker> logger, IOptions<ElnolixAPISettings> settings)
        {
            _logger = logger;
            _settings = settings.Value;
        }

        private bool? CheckConnection()
        {
            // The probe blocks the calling thread until the reply arrives. SendDocument reads
            // IsConnectionSuccessful, so the first upload in the process waits for this probe.
            using var baseHttpClient = StorageHelpers.CreateHttpClient(_settings.ApiUri, _settings.ApiKey);
            try
            {
                // Probes the status route with a fixed id. Only a 404 counts as failure, so any
                // other status, including errors, counts as connected. An exception leaves the
                // result unknown (null).
                HttpResponseMessage validConnectionResponse = baseHttpClient.GetAsync($"{StringTable.GetString33()}/12345").ConfigureAwait(false).GetAwaiter().GetResult();
                if (validConnectionResponse.StatusCode == HttpStatusCode.NotFound) return false; //404 can only occur if this is an invalid route i.e. an old version
                return true;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns true when the folder has no eligible files, or when the loop ends and every
        /// started worker has finished. Returns false only if something in the loop or in the final
        /// wait throws. Errors from an upload itself are caught and logged inside
        /// TryProcessDocumentUpload and do not reach this method. Cancellation stops new workers
        /// from starting, but running workers are still awaited.
        /// </summary>
        public async Task<bool> UploadDirectoryAsync(string directory, string postboxId, CancellationToken cancellationToken)
        {
            var directoryInfo = new DirectoryInfo(directory);
            // Keeps only files whose lower-cased extension, with its leading dot, is listed in
            // ExtensionFilters.AllowedExtensions. The query is lazy, so every Any, Count and
            // FirstOrDefault below reads the folder again. Files already moved to in-progress
            // therefore drop out on their own.
            var files = directoryInfo.EnumerateFiles().Where(file => ExtensionFilters.AllowedExtensions.Contains(file.Extension.ToLower()));

            //Exit if the folder is empty
            if (!files.Any()) return true;

            // Holds the started workers. Completed tasks are removed only in the waiting branch
            // below, so this count can include finished tasks until the pool is full.
            var workerTasks = new List<Task>();

            try
            {
                while (files.Any() && !cancellationToken.IsCancellationRequested)
                {
                    // Recalculate how many workers the user needs based on the time of day
                    // This is because the user can become unavailable during the day
                    var updatedMax = await GetMaxParallelWorkers();

                    // The hour is read in UTC on a 24-hour clock. The window below therefore
                    // covers hours 10 to 16 UTC, and times from 9:00 to 9:59 and from 17:00 onward
                    // fall outside it.
                    var hour = int.Parse(DateTime.UtcNow.ToString("HH"));

                    // If between 9am and 5pm
                    if (hour > 9 && hour < 17)
                    {
                        updatedMax = (int)Math.Ceiling(updatedMax / 3.0);
                        _logger.LogDebug($"Decreasing max parallel workers due to time of day to {updatedMax}");
                    }
                    // If there are less then 100 files left, half the max capacity
                    else if (files.Count() < 100)
                    {
                        // With a limit of 10 and fewer than 100 files left, this gives
                        // Math.Ceiling(10 / 2.0) = 5 workers. Count() lists the folder again on
                        // every pass.
                        updatedMax = (int)Math.Ceiling(updatedMax / 2.0);
                        _logger.LogDebug($"Decreasing max parallel workers due to small number of files left to process to {updatedMax}");
                    }

                    // Make sure there will always be at least 1 worker to process the jobs
                    updatedMax = updatedMax < 1 ? 1 : updatedMax;

                    // Increase the number of workers if available
                    if (workerTasks.Count < updatedMax)
                    {
                        _logger.LogInformation($"There are {workerTasks.Count} worker tasks in progress, creating a new one");
                        // Enumeration is lazy, so this reads the folder's current contents rather
                        // than a snapshot.
                        var file = files.FirstOrDefault();

                        if (file != null)
                        {
                            // Ignore a file if it is being uploaded because it is currently being written to disk
                            if (StorageHelpers.IsFileLocked(file))
                            {
                                // The loop goes straight back with no delay, reading the limit and
                                // the folder again. FirstOrDefault can return the same locked file
                                // until it is released.
                                continue;
                            }

                            // TryProcessDocumentUpload moves the file to in-progress before its
                            // first await. By the time this task is added, the file has left the
                            // folder, and the next FirstOrDefault finds a different file.
                            workerTasks.Add(TryProcessDocumentUpload(file.FullName, postboxId));
                            // The half-second pause spaces out worker start-up, so at most about
                            // two uploads begin each second.
                            await Task.Delay(500);
                        }
                        else
                        {
                            // Reached when the list empties between the loop's Any check and
                            // FirstOrDefault, for example when another process removes the last
                            // file.
                            _logger.LogWarning($"No documents to process in {directory}, found {files.Count()} files");
                            break;
                        }
                    }
                    // Wait for a free worker to become availbale
                    else
                    {
                        _logger.LogDebug($"There are {workerTasks.Count} worker task executing, waiting for a free worker");
                        // After the pause, finished tasks are removed, and the freed slots are
                        // counted on the next pass.
                        await Task.Delay(500);

                        // Finish workers that have finished their jobs
                        workerTasks.RemoveAll(workerTask => workerTask.IsCompleted);
                    }
                }
                // Wait for all worker tasks to finish their jobs
                await Task.WhenAll(workerTasks);

                return true;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged. The method then returns false, but any
                // workers already started keep running.
                _logger.LogCritical($"Processing directory contents at {directory} failed with message: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// While the gate has not expired, returns its cached count without a request. Otherwise it
        /// fetches a new limit, and only a successful HTTP status with a body status of 200 and a
        /// positive limit is passed to the gate. Every other path falls back to the gate's current
        /// count.
        /// </summary>
        private async Task<int> GetMaxParallelWorkers()
        {
            if (!_uploadLimitGate.IsExpired())
            {
                _logger.LogDebug($"{StringTable.GetString110()}{_uploadLimitGate.Count()}{StringTable.GetString111()}{_uploadLimitGate.LastStamp()?.ToString(StringTable.GetString112())}{StringTable.GetString113()}");
                return _uploadLimitGate.Count();
            }

            // If the gate has no stamp yet, a fixed string from the table takes its place in the
            // log.
            var lastStamp = _uploadLimitGate.LastStamp()?.ToString(StringTable.GetString112()) ?? StringTable.GetString114();
            _logger.LogDebug(StringTable.GetString115() + lastStamp + StringTable.GetString113());

            try
            {
                // Each fetch gets a fresh client, disposed at the end of this try block.
                using var baseHttpClient = StorageHelpers.CreateHttpClient(_settings.ApiUri, _settings.ApiKey);

                using HttpResponseMessage maxParallelUploadsResponse = await baseHttpClient.GetAsync(StringTable.GetString116()).ConfigureAwait(false);

                // The body is read before the status check so that it can be logged when the check
                // fails.
                string maxParallelUploadsResponseString = await maxParallelUploadsResponse.Content.ReadAsStringAsync().ConfigureAwait(false);

                if (!maxParallelUploadsResponse.IsSuccessStatusCode)
                {
                    _logger.LogError($"Failed to communicate with Elnolix API when fetching the maximum number of allowed uploads at this time with Status Code: {maxParallelUploadsResponse.StatusCode} and content: {maxParallelUploadsResponseString}. Using last known value of {_uploadLimitGate.Count()}");
                    // The gate is not touched here, so it keeps its current count and stamp.
                    return _uploadLimitGate.Count();
                }

                var maxParallelUploadsData = JsonConvert.DeserializeObject<MaxParallelUploadsApiResponse>(maxParallelUploadsResponseString);
                // A null result, for example from an empty body, has a null StatusCode that
                // differs from 200. It takes the warning path and leaves the gate unchanged.
                if (maxParallelUploadsData?.StatusCode != 200 || maxParallelUploadsData?.Data?.MaxParallelUploads <= 0)
                {
                    _logger.LogWarning($"Communicated successfully with Elnolix API to retrieve the maximum number of allowed uploads at this time with Status Code: {maxParallelUploadsData?.StatusCode}, content: {maxParallelUploadsResponseString} but did not receive a valid enough uploads value from the server. Using last known value of {_uploadLimitGate.Count()}");
                }
                else
                {
                    // This is the only place the gate receives a new limit.
                    _uploadLimitGate.Touch(maxParallelUploadsData.Data.MaxParallelUploads);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error calling GetMaxParallelWorkers: {ex.Message}. Using last known value of {_uploadLimitGate.Count()}");
            }

            return _uploadLimitGate.Count();
        }

        /// <summary>
        /// Checks the lock again because the file may have been locked after the loop's own check,
        /// and a locked file stays in place for a later pass. An upload error is logged and not
        /// rethrown, so a failed upload does not fault the worker task.
        /// </summary>
        private async Task TryProcessDocumentUpload(string filePath, string postboxId)
        {
            if (StorageHelpers.IsFileLocked(new FileInfo(filePath))) return;

            try
            {
                await ProcessDocumentUpload(filePath, postboxId);
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to upload {Path.GetFileName(filePath)} due to API exception {ex.Message}");
            }
        }

        /// <summary>
        /// Uploads a file to Elnolix Enterprise, moves it to output
        /// on success, raises an exception on failure
        /// </summary>
        private async Task ProcessDocumentUpload(string filePath, string postboxId)
        {
            //Move the file to in-progress
            var newFilePath = MoveToInProgress(filePath);

            // The client is handed to UploadDocument, which disposes it in its finally block. It
            // must not be used after that call returns.
            using var baseHttpClient = StorageHelpers.CreateHttpClient(_settings.ApiUri, _settings.ApiKey);

            ApiResponseModel sendDocumentResponseData;
            // On an exception the file is moved to the failed folder first. A new exception
            // carrying only the message is then thrown, and TryProcessDocumentUpload logs it a
            // second time.
            try
            {
                //Call Send Document endpoint
                sendDocumentResponseData = await UploadDocument(postboxId, newFilePath, baseHttpClient);
            }
            catch (Exception ex)
            {
                //Move into failed directory
                var failedFilepath = MoveToFailed(newFilePath);
                _logger.LogError($"Failed to upload {Path.GetFileName(filePath)} due to API exception {ex.Message}, moved to {failedFilepath}");

                var message = $"Failed to upload {filePath} with error : 400 and message : {ex.Message}";
                throw new Exception(message);
            }

            //Successfully uploaded
            if (sendDocumentResponseData.Success)
            {
                // ResponseId is the submission id from the post or from polling. MoveToOutput
                // returns only the new file name, and that name is what gets logged.
                var outputFileName = MoveToOutput(newFilePath, sendDocumentResponseData.ResponseId);
                _logger.LogInformation($"Successfully Uploaded {Path.GetFileName(filePath)} with documentUploadStatusId: {outputFileName}.");
            }
            else
            {
                //Move into failed directory
                var failedFilepath = MoveToFailed(newFilePath);
                _logger.LogError($"Failed to upload {Path.GetFileName(filePath)} {sendDocumentResponseData.Response}, moved to {failedFilepath}");
            }
        }

        /// <summary>
        /// Posts the file and polls for the final status only when the connection probe succeeded
        /// and the post returned a submission id. Otherwise it returns the post result unchanged.
        /// Any exception becomes a 400 result with Success false instead of propagating.
        /// </summary>
        private async Task<ApiResponseModel> UploadDocument(string postboxId, string filePath, HttpClient baseHttpClient)
        {
            var fileName = Path.GetFileName(filePath);
            _logger.LogInformation($"Sending document with file: {filePath} and classificationName: {postboxId}");

            try
            {
                var sendDocumentResponseData = await SendDocument(postboxId, filePath, fileName, baseHttpClient);

                if (!IsConnectionSuccessful || !sendDocumentResponseData.Success)
                {
                    return sendDocumentResponseData;
                }

                // A successful result from SendDocument always carries a positive id, so reading
                // .Value here has a value to read.
                return await PollSendDocumentUploadStatus(sendDocumentResponseData.ResponseId.Value, baseHttpClient);
            }
            catch (Exception ex)
            {
                return new ApiResponseModel(HttpStatusCode.BadRequest, ex.Message, false);
            }
            finally
            {
                // This disposes the client the caller created, which ends its use for the rest of
                // ProcessDocumentUpload.
                baseHttpClient?.Dispose();
            }
        }

        /// <summary>
        /// Polls up to five times and waits before each try. The delays double from 5000 ms: 5000,
        /// 10000, 20000, 40000 and 80000 ms, about 155 seconds in total, so the 600000 ms cap is
        /// never reached. A pending result, a thrown exception or any failed reply other than 401
        /// or 403 moves on to the next try.
        /// </summary>
        private async Task<ApiResponseModel> PollSendDocumentUploadStatus(int documentSubmissionId, HttpClient baseHttpClient)
        {
            //Use exponential backoff strategy for slow processing files
            int millisecondsDelay = 5000;
            for (int i = 1; i <= 5; i++)
            {
                //Calculate the backoff strategy with a maximum delay of 10 minutes
                var result = millisecondsDelay * (int)Math.Pow(2, i - 1);
                var maximumDelay = 600000;
                if (result > maximumDelay)
                {
                    result = maximumDelay;
                }
                _logger.LogInformation($"Reattempting to poll document upload status in {result} milliseconds on try {i} of 5 in an attempt to find document upload status {documentSubmissionId}");
                await Task.Delay(result);

                try
                {
                    // This is the same status route that CheckConnection probes, now with the real
                    // submission id.
                    var requestUrl = $"{StringTable.GetString33()}/{documentSubmissionId}";

                    _logger.LogInformation($"Attempting try {i} of 5: GET {requestUrl}");

                    using HttpResponseMessage response = await baseHttpClient.GetAsync(requestUrl).ConfigureAwait(false);
                    string sendDocumentPollResponse = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                    // The helper's return value is not checked. The null checks below treat
                    // missing data as a failed try.
                    StorageHelpers.TryDeserialize(sendDocumentPollResponse, out ApiResponseBase<SendDocumentUploadStatusResponse>? sendDocumentUploadStatusResponseData);

                    //Success check
                    if (!response.IsSuccessStatusCode || sendDocumentUploadStatusResponseData?.StatusCode != 200 || sendDocumentUploadStatusResponseData?.Data == null)
                    {
                        //Unauthorized, exit immediately
                        if (sendDocumentUploadStatusResponseData?.StatusCode == 401 || sendDocumentUploadStatusResponseData?.StatusCode == 403)
                        {
                            _logger.LogError($"Polling document upload status {documentSubmissionId} was unauthorized due to failed {response.StatusCode} response {sendDocumentPollResponse}. Unable to process document upload - skipping");
                            // A missing message list is replaced by an empty one, so the join
                            // yields an empty string instead of failing.
                            return new ApiResponseModel(response.StatusCode, "Unable to process document upload - skipping: " + String.Join(StringTable.GetString72(), sendDocumentUploadStatusResponseData?.Messages ?? []), false);
                        }
                        else
                        {
                            _logger.LogWarning($"Polling document upload status {documentSubmissionId} failed due to failed {response.StatusCode}. Attempting again in try {i} of 5");
                            continue;
                        }
                    }

                    //Document processing is not complete yet
                    if (sendDocumentUploadStatusResponseData.Data.IsResultPending)
                    {
                        _logger.LogInformation($"Polling document upload status for id: {documentSubmissionId} has not completed.");
                        continue;
                    }

                    _logger.LogInformation($"Polling document upload status for id: {documentSubmissionId} is complete with success: {sendDocumentUploadStatusResponseData.Data.Success} and error message: {sendDocumentUploadStatusResponseData.Data.ErrorMessage}");

                    // When Success is null, the error message decides the outcome. For example,
                    // Success null with ErrorMessage "bad" counts as failure, and Success null
                    // with an empty message counts as success.
                    var isSuccess = sendDocumentUploadStatusResponseData.Data.Success ?? string.IsNullOrEmpty(sendDocumentUploadStatusResponseData.Data.ErrorMessage);

                    if (!isSuccess)
                    {
                        //Retrieve the reason why it was not successful
                        var reason = !string.IsNullOrEmpty(sendDocumentUploadStatusResponseData.Data.ErrorMessage) ? sendDocumentUploadStatusResponseData.Data.ErrorMessage : "Unknown reason";
                        _logger.LogError($"Polling document upload status successful for id: {documentSubmissionId}. But data submission did not succeed because: {reason}.");
                        return new ApiResponseModel(HttpStatusCode.BadRequest, reason, false);
                    }

                    _logger.LogInformation($"Polling document upload status successful for id: {documentSubmissionId}. Data submission is complete.");
                    // The id is returned so that ProcessDocumentUpload can put it in the output
                    // file name.
                    return new ApiResponseModel(HttpStatusCode.OK, null, true, documentSubmissionId);
                }
                catch (Exception ex)
                {
                    // Exceptions in a try, including request timeouts, are logged, and the loop
                    // goes on to the next try.
                    _logger.LogError($"Polling document upload status for id: {documentSubmissionId} has taken a failed try {i} of 5: {ex.Message}");
                }
            }

            var message = $"Document upload status check for id: {documentSubmissionId} has taken longer than expected. Check the admin portal to view the result.";
            _logger.LogWarning(message);
            // HttpStatusCode.Ambiguous is 300. Because Success is false, ProcessDocumentUpload
            // moves the file to the failed folder even though the id is included.
            return new ApiResponseModel(HttpStatusCode.Ambiguous, message, false, documentSubmissionId);
        }

        /// <summary>
        /// Builds a multipart request with the postbox id, a fixed field and the file stream, posts
        /// it to one of two endpoints, and turns the reply into an ApiResponseModel. A result
        /// counts as successful only when the HTTP status succeeds, the body status is 200 and the
        /// body holds a positive submission id.
        /// </summary>
        private async Task<ApiResponseModel> SendDocument(string postboxId, string filePath, string fileName, HttpClient baseHttpClient)
        {
            try
            {
                // The boundary includes the current UTC ticks, formatted without regard to
                // culture. Disposing the content at the end of the method also disposes its parts,
                // including the file stream opened below.
                using var content = new MultipartFormDataContent("Upload----" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));

                // Classification name
                content.Add(new StringContent(postboxId, Encoding.UTF8), StringTable.GetString140());
                content.Add(new StringContent(StringTable.GetString141(), Encoding.UTF8), StringTable.GetString142());

                // Attach file content
                content.Add(new StreamContent(new FileStream(filePath, FileMode.Open, FileAccess.Read)), StringTable.GetString143(), fileName);

                //Submit to Elnolix Enterprise 
                var sendDocumentEndpoint = IsConnectionSuccessful ? StringTable.GetString145() : StringTable.GetString144();

                using HttpResponseMessage sendDocumentResponse = await baseHttpClient.PostAsync(sendDocumentEndpoint, content).ConfigureAwait(false);

                string sendDocumentResponseString = await sendDocumentResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
                var statusCode = sendDocumentResponse.StatusCode;
                _logger.LogInformation($"Send document Response for {filePath} with Status Code {statusCode} Content {sendDocumentResponseString}");

                StorageHelpers.TryDeserialize(sendDocumentResponseString, out ApiResponseBase<SendDocumentResponse>? sendDocumentResponseData);
                if (!sendDocumentResponse.IsSuccessStatusCode || sendDocumentResponseData?.StatusCode != 200)
                {
                    _logger.LogError($"Failed response for {filePath} with Status Code {statusCode} Content {sendDocumentResponseString}");

                    // Messages from the body, joined with ';', are preferred. Without them the
                    // HTTP reason phrase is used, and without that the status code name.
                    var errorMessage = sendDocumentResponseData?.Messages?.Any() == true ? string.Join(';', sendDocumentResponseData.Messages): sendDocumentResponse.ReasonPhrase ?? sendDocumentResponse.StatusCode.ToString();

                    return new(statusCode, errorMessage, false);
                }

                // Handle 200 response containing a null zero or null documentUploadStatusId 
                var documentSubmissionId = sendDocumentResponseData?.Data?.DocumentSubmissionId;
                _logger.LogInformation($"Received to send document response for {filePath} with importDocumentProcessDataId {documentSubmissionId}");

                if (!documentSubmissionId.HasValue || documentSubmissionId <= 0)
                {
                    _logger.LogError($"Failed response for {filePath} with Status Code {sendDocumentResponse.StatusCode} Content {sendDocumentResponseString}");

                    // This branch runs only after the body status was 200, so the status code
                    // always becomes 400 here. For example, a body with status 200 and id 0 yields
                    // a 400 failure.
                    statusCode = (HttpStatusCode)(sendDocumentResponseData.StatusCode == 200 ? 400 : sendDocumentResponseData.StatusCode);

                    var errorMessage = sendDocumentResponseData.Messages?.Any() == true ? string.Join(';', sendDocumentResponseData.Messages) : StringTable.GetString154();
                    return new(statusCode, errorMessage, false);
                }

                //Successful document submit response
                return new(statusCode, StringTable.GetString155(), true, documentSubmissionId);
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to upload {filePath} due to internal exception {ex.Message}");
                return new(HttpStatusCode.BadRequest, $"Upload file failed with message: {ex.Message}", false);
            }
        }

        /// <summary>
        /// Renames the file in place by adding a suffix, then moves it into a folder built from the
        /// source directory plus a fixed string. The new name is the original name, a separator, a
        /// UTC timestamp and the original extension. It returns the built target path. If the
        /// folder cannot be created, the exception is rethrown with the original message appended.
        /// </summary>
        private string MoveToInProgress(string uploadFilePath)
        {
            var newFilePath = uploadFilePath + StringTable.GetString35();
            // Move to tmp file to avoid watchers picking up changes mid way
            File.Move(uploadFilePath, newFilePath);

            var fileName = Path.GetFileName(uploadFilePath);
            // The extension comes from the path before the suffix was added, so the final name
            // keeps the original extension.
            var extension = Path.GetExtension(uploadFilePath);
            var timestamp = DateTime.UtcNow.ToString(StringTable.GetString36());
            var inProgressPath = Path.GetDirectoryName(newFilePath);

            var newFileName = Path.GetFileNameWithoutExtension(fileName);

            var folder = inProgressPath + StringTable.GetString37();
            var filePath = newFileName + StringTable.GetString38() + timestamp + extension;
            var newFullPath = folder + StringTable.GetString39() + filePath;

            // Check if the directory already exists, if not create it
            if (!Directory.Exists(folder))
            {
                try
                {
                    Directory.CreateDirectory(folder);
                }
                catch (Exception e)
                {
                    throw new Exception(StringTable.GetString40() + e.Message);
                }
            }

            //Move to in-progress folder, override file if it exists
            try
            {
                // With overwrite set, an existing file that has the same built name is replaced.
                File.Move(newFilePath, newFullPath, true);
            }
            catch (Exception e)
            {
                _logger.LogWarning($"Move failed due to existing file {newFilePath} cannot be moved: {e.Message}");
            }

            return newFullPath;
        }

        /// <summary>
        /// Moves an in-progress file into a folder built from its current directory, adding a
        /// second timestamp and the optional id, and returns only the new file name. For example,
        /// in-progress "a&lt;sep&gt;&lt;t1&gt;.pdf" with id 42 becomes
        /// "a&lt;sep&gt;&lt;t1&gt;&lt;sep&gt;&lt;t2&gt;.uploadstatusid42.pdf". If the folder cannot
        /// be created, the exception is rethrown without the inner message.
        /// </summary>
        private string MoveToOutput(string uploadFilePath, int? documentSubmissionId)
        {
            var timestamp = DateTime.UtcNow.ToString(StringTable.GetString36());
            var directoryPath = Path.GetDirectoryName(uploadFilePath);
            var fileNameNoExt = Path.GetFileNameWithoutExtension(uploadFilePath);
            var extension = Path.GetExtension(uploadFilePath);
            var output = directoryPath + StringTable.GetString45();

            // The id is added only when present. For example, an id of 42 gives
            // ".uploadstatusid42" before the extension.
            string uploadStatusIdSuffix = documentSubmissionId != null ? ".uploadstatusid" + documentSubmissionId.ToString() : "";
            var newFileName = fileNameNoExt + StringTable.GetString38() + timestamp 
                + uploadStatusIdSuffix + extension;

            // Check if the directory already exists, if not create it
            if (!Directory.Exists(output))
            {
                try
                {
                    Directory.CreateDirectory(output);
                }
                catch (Exception)
                {
                    throw new Exception(StringTable.GetString40());
                }
            }


            try
            {
                File.Move(uploadFilePath, output + StringTable.GetString39() + newFileName, true);
            }
            catch (Exception)
            {
                _logger.LogWarning($"Move failed due to existing file {uploadFilePath}");
            }

            return newFileName;
        }

        /// <summary>
        /// Called from ProcessDocumentUpload both after a thrown upload error and after a false
        /// result. It builds the name like MoveToOutput but without an id, and returns only the
        /// file name.
        /// </summary>
        private string MoveToFailed(string uploadFilePath)
        {
            var timestamp = DateTime.UtcNow.ToString(StringTable.GetString36());
            var directoryPath = Path.GetDirectoryName(uploadFilePath);

            var fileNameNoExt = Path.GetFileNameWithoutExtension(uploadFilePath);
            var extension = Path.GetExtension(uploadFilePath);

            var rejectedPath = directoryPath + StringTable.GetString43();
            var fileNameStr = fileNameNoExt + StringTable.GetString38() + timestamp + extension;
            var fullRejectedPath = rejectedPath + StringTable.GetString39() + fileNameStr;

            if (!Directory.Exists(rejectedPath))
            {
                try
                {
                    Directory.CreateDirectory(rejectedPath);
                }
                catch (Exception)
                {
                    throw new Exception(StringTable.GetString40());
                }
            }

            try
            {
                // If the move fails, only a warning is logged and the built name is still
                // returned.
                File.Move(uploadFilePath, fullRejectedPath, true);
            }
            catch (Exception)
            {
                _logger.LogWarning($"Move failed due to existing file {uploadFilePath} cannot be moved to {fullRejectedPath}");
            }

            return fileNameStr;
        }
    }
}
