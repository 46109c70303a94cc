/*
 * Starts the postbox server as a hosted Windows service. It builds a generic host, layers an
 * optional local settings file over the defaults, attaches a rolling file logger when a usable log
 * path can be derived, and registers the background worker with its services and bound settings
 * sections. The same path rule feeds both the file logger and the log cleaner parameters, so both
 * point at one folder. Startup failures are flattened into one message listing the whole
 * inner-exception chain.
 */
using App.Common;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NReco.Logging.File;
using Elnolix.PostboxServer.Models;
using System;
using System.IO;

namespace Elnolix.PostboxServer
{
    public class Program
    {
        public static void Main(string[] args)
        {
            try
            {
                CreateHostBuilder(args).Build().Run();
            }
            catch (Exception exception)
            {
                // Rethrows with the joined messages of the whole chain, one per line; the new
                // exception has no inner exception, so only that text reaches whoever catches it.
                throw new Exception(GetExceptionMessages(exception, string.Empty));
            }
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .UseWindowsService()
                .ConfigureAppConfiguration(builder =>
                {
                    // Added after the default sources, so keys here override appsettings.json,
                    // environment variables and command-line values, and edits are picked up while
                    // the service runs.
                    builder.AddJsonFile("appsettings.local.json", optional: true, reloadOnChange: true);
                })
                .ConfigureLogging((hostContext, loggingBuilder) =>
                {
                    IConfigurationSection loggingSection = hostContext.Configuration.GetSection("Logging");
                    string? logFilePath = GetValidLogPath(loggingSection.GetValue<string>("LogFilePath"));
                    // A null path means the path rule threw; the host then runs with its default
                    // log providers only.
                    if (string.IsNullOrEmpty(logFilePath))
                    {
                        return;
                    }

                    _ = loggingBuilder.AddFile(logFilePath, options =>
                    {
                        options.Append = true;
                        options.UseUtcTimestamp = true;
                        options.MinLevel = loggingSection.GetValue("LogLevel", LogLevel.Information);
                        options.FileSizeLimitBytes = loggingSection.GetValue("LogFileSizeLimitBytes", 10048576);
                        options.MaxRollingFiles = loggingSection.GetValue("LogMaxRollingFiles", 10);
                        // The file name is used as a format string with the current UTC time as
                        // argument 0, so a setting like app-{0:yyyyMMdd}.txt yields one file name
                        // per day, while a name with no placeholder stays as it is.
                        options.FormatLogFileName = fName =>
                        {
                            return string.Format(fName, DateTime.UtcNow);
                        };
                    });
                })
                .ConfigureServices((hostContext, services) =>
                {
                    _ = services.AddHostedService<Worker>();
                    int logFilesRetentionPeriod = hostContext.Configuration.GetValue<int>("Logging:LogFilesRetentionPeriod", 10);
                    // Recomputed with the same rule as in the logging setup, so the cleaner gets
                    // the same folder, or null when that rule failed.
                    string? logFilePath = GetValidLogPath(hostContext.Configuration.GetValue<string>("Logging:LogFilePath"));
                    _ = services.AddTransient(_ => new LogCleanerParams(logFilePath, logFilesRetentionPeriod));
                    // Transient registrations give each resolving service its own instance; the
                    // hosted worker receives its instances once, when it is built.
                    _ = services.AddTransient<IPostboxWatcherService, PostboxWatcherService>();
                    _ = services.AddTransient<IDocumentUploader, DocumentUploader>();
                    _ = services.AddTransient<IInboundItemSync, InboundItemSync>();
                    _ = services.AddTransient<IPostItemSyncService, PostItemSyncService>();
                    _ = services.AddTransient<ILogCleanerService, LogCleanerService>();
                    _ = services.Configure<ReceiveSettings>(options => hostContext.Configuration.GetSection("ReceiveSettings").Bind(options));
                    _ = services.Configure<MonitorSettings>(options => hostContext.Configuration.GetSection("MonitorSettings").Bind(options));
                    _ = services.Configure<ElnolixAPISettings>(options => hostContext.Configuration.GetSection("ElnolixAPISettings").Bind(options));
                    _ = services.Configure<DownloadSettings>(options => hostContext.Configuration.GetSection("DownloadSettings").Bind(options));
                });

        /// <summary>
        /// Walks the inner-exception chain recursively, and each level is called with an empty
        /// msgs, so it starts from its own message. Example: an outer "A" wrapping "B" gives "A", a
        /// newline, then "B"; a null exception gives an empty string.
        /// </summary>
        private static string GetExceptionMessages(Exception? e, string msgs = "")
        {
            if (e == null)
            {
                return string.Empty;
            }

            if (msgs == string.Empty)
            {
                msgs = e.Message;
            }
            if (e.InnerException != null)
            {
                msgs += Environment.NewLine + GetExceptionMessages(e.InnerException, string.Empty);
            }
            return msgs;
        }

        /// <summary>
        /// Keeps a configured absolute path and otherwise moves the file name under the
        /// machine-wide application data folder; an empty file name becomes log.txt. Example:
        /// "logs\app.txt" has the folder "logs", which is not rooted, so it becomes
        /// CommonApplicationData\Elnolix\Postbox\logs\app.txt.
        /// </summary>
        private static string? GetValidLogPath(string? path)
        {
            try
            {
                string? folderPath = Path.GetDirectoryName(path);
                string? fileName = Path.GetFileName(path);
                if (string.IsNullOrEmpty(fileName))
                {
                    fileName = "log.txt"; // Default filename
                }
                // Leading backslashes are trimmed before the rooted check, so "\logs" or a UNC
                // path like "\\srv\share" tests as relative and is moved; a drive-letter path such
                // as "D:\logs" is kept.
                if (!string.IsNullOrEmpty(folderPath) && Path.IsPathRooted(folderPath.TrimStart('\\')))
                {
                    return Path.Combine(folderPath, fileName); // Valid absolute path
                }
                // For invalid paths, use ProgramData folder
                string? programDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                if (string.IsNullOrEmpty(programDataPath))
                {
                    // Falls back to the per-user roaming folder when the machine-wide folder is
                    // unavailable.
                    programDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                }
                // Example: an empty LogFilePath gives
                // CommonApplicationData\Elnolix\Postbox\logs\log.txt.
                return Path.Combine(programDataPath, "Elnolix", "Postbox\\logs", fileName); // Move to ProgramData folder
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
