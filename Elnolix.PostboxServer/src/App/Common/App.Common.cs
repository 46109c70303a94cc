namespace App.Common
{
    public interface IDocumentUploader {
        Task<bool> UploadDirectoryAsync(string directory, string postboxId, CancellationToken cancellationToken);
    }

    public interface ILogCleanerService {
        void Start(CancellationToken cancellationToken);
    }

    /// <summary>
    /// IsWithinRunWindow tells whether the download may start now; DownloadAsync runs it.
    /// </summary>
    public interface IPostItemSyncService
    {
        Task<bool> DownloadAsync();
        bool IsWithinRunWindow();
    }

    public interface IPostboxWatcherService {
        Task ProcessFoldersAsync(CancellationToken cancellationToken);
    }

    /// <summary>
    /// Takes no cancellation token, so callers cannot cancel a pending receive pass.
    /// </summary>
    public interface IInboundItemSync
    {
        Task<bool> ReceiveAsync();
    }
}
