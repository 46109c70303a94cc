namespace App.Common
{
    public interface IPairVerifier {
        System.Threading.Tasks.Task<bool> CheckPairAsync(string first, string second, System.Threading.CancellationToken cancellationToken);
    }

    public interface IShutdownHandler {
        void Shutdown(System.Threading.CancellationToken cancellationToken);
    }

    /// <summary>
    /// IsReadyAsync and IsReady expose the same readiness check for async and blocking callers.
    /// </summary>
    public interface IStateChecker
    {
        System.Threading.Tasks.Task<bool> IsReadyAsync();
        bool IsReady();
    }

    public interface IAsyncInitializer {
        System.Threading.Tasks.Task InitializeAsync(System.Threading.CancellationToken cancellationToken);
    }

    /// <summary>
    /// Reports completion without a cancellation token, so callers cannot cancel a pending check.
    /// </summary>
    public interface IAsyncCondition
    {
        System.Threading.Tasks.Task<bool> IsCompleteAsync();
    }
}
