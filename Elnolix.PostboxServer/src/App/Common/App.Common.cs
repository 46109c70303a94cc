namespace App.Common
{
    public interface IPairVerifier {
        System.Threading.Tasks.Task<bool> CheckPairAsync(string first, string second, System.Threading.CancellationToken cancellationToken);
    }

    public interface IShutdownHandler {
        void Shutdown(System.Threading.CancellationToken cancellationToken);
    }

    /// <summary>
    /// IsWithinRunWindow tells whether the run may start now; IsReadyAsync runs it.
    /// </summary>
    public interface IStateChecker
    {
        System.Threading.Tasks.Task<bool> IsReadyAsync();
        bool IsWithinRunWindow();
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
