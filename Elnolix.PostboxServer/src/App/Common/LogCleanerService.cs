/*
 * Runs a background loop that, at most once per UTC day, deletes files in the log folder older
 * than a retention period given in days. Start launches the loop without awaiting it. Each pass
 * compares today's UTC date with _lastCleanupDate, runs CleanupLogFiles if the day has changed,
 * then sleeps 24 hours. Cleanup errors are logged rather than thrown, so they do not end the loop.
 */
using Microsoft.Extensions.Logging;
using Elnolix.PostboxServer.Models;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace App.Common;
internal class LogCleanerService : ILogCleanerService
{
    private DateOnly _lastCleanupDate;
    private readonly ILogger<LogCleanerService> _logger;
    private readonly LogCleanerParams _logCleanerSettings;

    public LogCleanerService(LogCleanerParams logCleanerSettings, ILogger<LogCleanerService> logger)
    {
        _logger = logger;
        _logCleanerSettings = logCleanerSettings;
        _lastCleanupDate = DateOnly.FromDateTime(DateTime.UtcNow.AddDays(-1)); // Force cleanup on startup
    }

    public void Start(CancellationToken stoppingToken)
    {
        _ = Task.Run(async () =>
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                var today = DateOnly.FromDateTime(DateTime.UtcNow);
                if (_lastCleanupDate < today)
                {
                    CleanupLogFiles();
                    _lastCleanupDate = today;
                }

                // Sleep 24 hours but allow early exit if shutdown is requested
                await Task.Delay(TimeSpan.FromHours(24), stoppingToken).ConfigureAwait(false);
            }
        }, stoppingToken);
    }


    private void CleanupLogFiles()
    {
        try
        {
            // The folder is the directory part of the configured path, so logs/app.log gives logs,
            // and every file in that folder is a candidate, not just that log.
            var logFilesFolder = Path.GetDirectoryName(_logCleanerSettings.LogFilesPath);
            if (!Directory.Exists(logFilesFolder))
            {
                _logger.LogError("Can not start the Cleaner Agent, did not find log folder from path: " + logFilesFolder + ".");
                return;
            }

            _logger.LogInformation("Started Log Cleaner Agent on folder: " + logFilesFolder);

            var logRetentionPeriod = _logCleanerSettings.LogsRetentionPeriod;
            _logger.LogInformation($"Started Log Cleaner Agent on folder: {logFilesFolder} with retention period: {logRetentionPeriod} days.");

            var files = Directory.GetFiles(logFilesFolder);

            foreach (var file in files)
            {
                // The per-file catch logs a file that cannot be read or deleted and moves on to
                // the rest.
                try
                {
                    var info = new FileInfo(file);
                    // The cutoff is today's UTC midnight minus the retention days, so with 7 days
                    // any file created before midnight seven days back is deleted, whatever the
                    // current hour.
                    if (info.CreationTimeUtc < DateTime.UtcNow.Date.AddDays(-logRetentionPeriod))
                    {
                        info.Delete();
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error deleting file during Log Cleaner Agent cleanup of: " + file);
                }
            }

        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during Log Cleaner Agent cleanup.");
        }

    }


}
