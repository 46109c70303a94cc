/*
 * Each test builds its own host from command-line settings, with the log file placed in a
 * temporary folder that Dispose removes. The log path carries a date placeholder, and WrittenLog
 * expects that placeholder to be filled with today's UTC date.
 */
using App.Common;
using Elnolix.PostboxServer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Elnolix.PostboxServer.Tests;

/// <summary>
/// The key gate, the file log, the log cleanup and the daily download's run window,
/// through the host that Main builds.
/// </summary>
public class StartAndLogTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("postbox-log-").FullName;

    /// <summary>
    /// The {0:yyyyMMdd} placeholder yields "log" followed by eight date digits and ".txt".
    /// </summary>
    private string LogFilePath => Path.Combine(_folder, "log{0:yyyyMMdd}.txt");

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private string WrittenLog() => File.ReadAllText(Path.Combine(_folder, $"log{DateTime.UtcNow:yyyyMMdd}.txt"));

    [Theory]
    [InlineData("")]
    [InlineData("a key of the wrong length")]
    public async Task AKeyThatIsNot128CharactersStopsTheWorkerButNotTheHost(string apiKey)
    {
        using (IHost host = Program.CreateHostBuilder([$"--ElnolixAPISettings:ApiKey={apiKey}", $"--Logging:LogFilePath={LogFilePath}"]).Build())
        {
            await host.StartAsync();
            Worker worker = host.Services.GetServices<IHostedService>().OfType<Worker>().Single();
            // Waits up to ten seconds for the worker's ExecuteAsync to end, then checks that the
            // host did not begin stopping along with it.
            await worker.ExecuteTask!.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.False(host.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping.IsCancellationRequested);
            await host.StopAsync();
        }
        Assert.Contains("CRIT\t[Elnolix.PostboxServer.Worker]\t[0]\tNo valid API-Key", WrittenLog());
    }

    [Fact]
    public void ALineLoggedThroughTheHostLandsInTheDatedLogFile()
    {
        using (IHost host = Program.CreateHostBuilder([$"--Logging:LogFilePath={LogFilePath}"]).Build())
        {
            host.Services.GetRequiredService<ILogger<StartAndLogTests>>().LogWarning("a line for the file log");
        }
        // The file is read only after the host has been disposed.
        Assert.Contains("a line for the file log", WrittenLog());
    }

    [Fact]
    public async Task TheWorkerStartsTheCleanupOfLogFilesOlderThanTheRetentionPeriod()
    {
        string oldFile = Path.Combine(_folder, "old.txt");
        string newFile = Path.Combine(_folder, "new.txt");
        File.WriteAllText(oldFile, "old");
        File.WriteAllText(newFile, "new");
        // The ages of four days and two days fall on either side of the three-day retention
        // period, so only old.txt should be removed.
        File.SetCreationTimeUtc(oldFile, DateTime.UtcNow.AddDays(-4));
        File.SetCreationTimeUtc(newFile, DateTime.UtcNow.AddDays(-2));

        using IHost host = Program.CreateHostBuilder([$"--Logging:LogFilePath={LogFilePath}", "--Logging:LogFilesRetentionPeriod=3"]).Build();
        await host.StartAsync();
        // Polls for up to about five seconds for the cleanup to remove the old file.
        for (int i = 0; i < 50 && File.Exists(oldFile); i++)
        {
            await Task.Delay(100);
        }
        await host.StopAsync();

        Assert.False(File.Exists(oldFile));
        Assert.True(File.Exists(newFile));
    }

    [Fact]
    public void TheDailyDownloadRunsOnlyInTheTwoMinutesFromDownloadTime()
    {
        bool IsWithinRunWindow(TimeSpan fromNow)
        {
            // The download time is local time in HH:mm:ss, and each case builds a fresh host with
            // that time.
            string downloadTime = DateTime.Now.Add(fromNow).ToString("HH:mm:ss");
            using IHost host = Program.CreateHostBuilder([$"--Logging:LogFilePath={LogFilePath}", $"--DownloadSettings:DownloadTime={downloadTime}"]).Build();
            return host.Services.GetRequiredService<IPostItemSyncService>().IsWithinRunWindow();
        }

        // One minute ago falls inside the window, three minutes ago falls outside it, and one
        // minute ahead has not yet opened.
        Assert.True(IsWithinRunWindow(TimeSpan.FromMinutes(-1)));
        Assert.False(IsWithinRunWindow(TimeSpan.FromMinutes(-3)));
        Assert.False(IsWithinRunWindow(TimeSpan.FromMinutes(1)));
    }
}
