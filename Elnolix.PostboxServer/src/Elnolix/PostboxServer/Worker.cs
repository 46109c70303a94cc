/*
 * Runs the server's main schedule as a background service. It starts log cleaning, checks that an
 * API key of the expected length is configured, then launches a once-a-day download loop on its
 * own task. The main loop runs the folder-send pass and the receive pass once right away, then
 * repeats each one whenever more than five seconds have passed since it last finished, checking
 * once per second. Send and receive are awaited one after the other, so they never overlap each
 * other, while the download loop runs alongside them.
 */
using App.Common;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Elnolix.PostboxServer.Models;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Elnolix.PostboxServer
{
    public class Worker : BackgroundService
    {
        private readonly IHostApplicationLifetime _hostApplicationLifetime;
        private readonly ILogger<Worker> _logger;
        private readonly IPostboxWatcherService _folderMonitor;
        private readonly IOptions<ElnolixAPISettings> _elnolixAPISettings;
        private readonly IInboundItemSync _receiveProcessor;
        private readonly IPostItemSyncService _downloadProcessor;
        private readonly ILogCleanerService _logCleanerProcessor;
        /// <summary>
        /// Completion times of the last send and receive passes; null until the first pass, which
        /// makes that pass run at once.
        /// </summary>
        private DateTime? _lastSendRun;
        private DateTime? _lastReceiveRun;

        public Worker(IHostApplicationLifetime hostApplicationLifetime, ILogger<Worker> logger, IPostboxWatcherService folderMonitor, IOptions<ElnolixAPISettings> elnolixAPISettings, IInboundItemSync receiveProcessor, IPostItemSyncService downloadProcessor, ILogCleanerService logCleanerProcessor)
        {
            _hostApplicationLifetime = hostApplicationLifetime;
            _logger = logger;
            _folderMonitor = folderMonitor;
            _elnolixAPISettings = elnolixAPISettings;
            _receiveProcessor = receiveProcessor;
            _downloadProcessor = downloadProcessor;
            _logCleanerProcessor = logCleanerProcessor;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Started before the key check, so log cleaning goes on even if the worker returns
            // early below.
            _logCleanerProcessor.Start(stoppingToken);
            string? version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version!.ToString();
            _logger.LogInformation($"Elnolix.PostboxServer running at: Version {version} ​Copyright © Elnolix {DateTime.UtcNow.Year}");
            // The key must be present and exactly 128 characters. For example, a 64-character key
            // logs a critical message and returns, so no send, receive or download work starts,
            // though the host itself keeps running.
            if (string.IsNullOrEmpty(_elnolixAPISettings.Value.ApiKey) || ((!string.IsNullOrEmpty(_elnolixAPISettings.Value.ApiKey) && _elnolixAPISettings.Value.ApiKey.Length != 128)))
            {
                _logger.LogCritical("No valid API-Key is available.  Please update the API-Key in the appsetttings.json file.");
                return;
            }
            // Started before the first send pass, so the daily download does not wait for it.
            StartDownloadTask(stoppingToken);
            if (!_lastSendRun.HasValue)
            {
                await _folderMonitor
                    .ProcessFoldersAsync(stoppingToken)
                    .ConfigureAwait(continueOnCapturedContext: true);
                _lastSendRun = DateTime.UtcNow;
            }
            if (!_lastReceiveRun.HasValue)
            {
                await _receiveProcessor
                    .ReceiveAsync()
                    .ConfigureAwait(continueOnCapturedContext: true);
                _lastReceiveRun = DateTime.UtcNow;
            }

            while (!stoppingToken.IsCancellationRequested)
            {
                // On shutdown this delay throws on cancellation, which ends ExecuteAsync.
                await Task.Delay(1000, stoppingToken);

                // Both timestamps are set before the loop is reached. Timing counts from the end
                // of the last pass: a send pass finishing at t=0 fails this check on the ticks up
                // to about t=5 and runs again on the first tick after that, so a long pass pushes
                // later ones back.
                if (_lastSendRun!.Value.AddSeconds(5) < DateTime.UtcNow)
                {
                    await _folderMonitor
                        .ProcessFoldersAsync(stoppingToken)
                        .ConfigureAwait(continueOnCapturedContext: true);
                    _lastSendRun = DateTime.UtcNow;
                }
                if (_lastReceiveRun!.Value.AddSeconds(5) < DateTime.UtcNow)
                {
                    await _receiveProcessor
                        .ReceiveAsync()
                        .ConfigureAwait(continueOnCapturedContext: true);
                    _lastReceiveRun = DateTime.UtcNow;
                }
            }
        }

        private void StartDownloadTask(CancellationToken stoppingToken)
        {
            // StartNew with an async lambda returns the outer task, which finishes at the first
            // await; a failed download is therefore caught and logged in the loop, which goes on.
            _ = Task.Factory.StartNew(async () =>
            {
                // Starts at today's UTC midnight, so the first check passes as soon as the run
                // window opens.
                DateTime nextDownloadRun = DateTime.UtcNow.Date;

                while (!stoppingToken.IsCancellationRequested)
                {
                    if (nextDownloadRun <= DateTime.UtcNow.Date && _downloadProcessor.IsWithinRunWindow())
                    {
                        // Moved to tomorrow before the download runs, so each UTC day gets at most
                        // one attempt; a failed day is not retried until the next date.
                        nextDownloadRun = DateTime.UtcNow.AddDays(1).Date;
                        _logger.LogInformation("Starting download process");
                        try
                        {
                            await _downloadProcessor
                                .DownloadAsync()
                                .ConfigureAwait(continueOnCapturedContext: false);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Download process failed");
                        }
                    }
                    // Checks every ten seconds; cancellation throws out of this delay and ends the
                    // loop.
                    await Task.Delay(10000, stoppingToken);
                }
            }, stoppingToken, TaskCreationOptions.LongRunning | TaskCreationOptions.AttachedToParent, TaskScheduler.Default);
        }
    }
}
