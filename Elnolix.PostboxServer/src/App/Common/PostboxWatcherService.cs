/*
 * Runs one send pass over the configured drop folders in settings order. Each existing folder is
 * checked for at least one file whose lowercased extension is in the allowed set. When one is
 * found, the folder's directory is matched back to its settings entry to get the box id, and the
 * uploader is handed that directory and id.
 */
using App.Strings;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Elnolix.PostboxServer;
using Elnolix.PostboxServer.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static App.Common.ExtensionFilters;

namespace App.Common
{
    /// <summary>
    /// One send pass: for each configured drop folder that holds files passing the extension filter,
    /// resolves its box id from settings and has the uploader send the folder's files to that box.
    /// </summary>
    public class PostboxWatcherService(
        IHostApplicationLifetime lifetime,
        ILogger<Worker> logger,
        IOptions<MonitorSettings> settings,
        IDocumentUploader documentUploader) : IPostboxWatcherService
    {
        public readonly List<FileSystemWatcher> watchers = [];

        public async Task ProcessFoldersAsync(CancellationToken cancellationToken)
        {
            logger.LogDebug(StringTable.GetString161());
            // Without a folder list there is nothing to send, so the pass ends after the critical
            // log.
            if (settings.Value.Folders == null)
            {
                logger.LogCritical(StringTable.GetString162());
                return;
            }
            foreach (var folder in settings.Value.Folders)
            {
                if (Path.Exists(folder.FolderFullPath))
                {
                    await ProcessFolderAsync(folder.FolderFullPath, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    // A missing folder is only logged, and the loop goes on with the next one.
                    logger.LogError(StringTable.GetString163() + folder.FolderFullPath + StringTable.GetString63());
                }
            }
        }

        private async Task ProcessFolderAsync(string folderPath, CancellationToken cancellationToken)
        {
            static bool HasAllowedExtension(string filePath)
            {
                // The extension keeps its leading dot, as the entries of the set do.
                var extension = Path.GetExtension(filePath).ToLower();
                return AllowedExtensions.Contains(extension);
            }
            // Enumeration is lazy, so Any stops at the first allowed file. The filtered list is
            // never passed on, because the uploader works from the directory alone.
            var files = Directory.EnumerateFiles(folderPath, StringTable.GetString164()).Where(HasAllowedExtension);
            if (files.Any())
            {
                logger.LogInformation(StringTable.GetString165() + folderPath);
                var targetPath = folderPath + StringTable.GetString166();
                var directory = Path.GetDirectoryName(targetPath);
                // GetPostboxId throws when this directory does not equal a configured
                // FolderFullPath, and that exception ends the whole pass, so later folders are
                // skipped.
                var postboxId = GetPostboxId(directory);
                var uploaded = await documentUploader.UploadDirectoryAsync(directory, postboxId, cancellationToken).ConfigureAwait(true);
                // A false result from the uploader is not logged.
                if (uploaded) logger.LogInformation(StringTable.GetString167());
            }
        }

        private string GetPostboxId(string folderPath)
        {
            // The paths are compared with plain string equality, so a difference in case or in a
            // trailing separator misses. With duplicate paths, the first entry's id wins.
            var folder = settings.Value.Folders.Where(f => f.FolderFullPath == folderPath).FirstOrDefault();
            if (folder != null)
            {
                return folder.PostboxId;
            }
            throw new Exception(StringTable.GetString47() + folderPath + StringTable.GetString48());
        }
    }
}
