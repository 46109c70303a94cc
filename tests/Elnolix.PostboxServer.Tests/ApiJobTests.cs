using App.Common;
using ElnolixApi;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Elnolix.PostboxServer.Tests;

/// <summary>
/// Send, receive, the daily download and the refused key, through the services that
/// Program.CreateHostBuilder wires, against the Elnolix API stand-in on a free 127.0.0.1 port.
/// </summary>
public class ApiJobTests : IAsyncLifetime
{
    /// <summary>
    /// Keys that are not 128 characters long stop the worker, so both the valid key and the refused
    /// key have this length.
    /// </summary>
    private static readonly string ApiKey = new('k', 128);
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets a fresh folder tree.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("postbox-api-").FullName;
    private WebApplication _api = null!;
    private IHost _service = null!;
    /// <summary>Request paths that the API answers once with HTTP 500.</summary>
    private readonly HashSet<string> _failingOnce = [];

    public async Task InitializeAsync()
    {
        _api = ElnolixApiStub.Build(["--urls", "http://127.0.0.1:0", "--ApiKey", ApiKey, "--DataFolder", Folder("api")]);
        _api.Use(async (context, next) =>
        {
            if (_failingOnce.Remove(context.Request.Path)) context.Response.StatusCode = 500;
            else await next(context);
        });
        await _api.StartAsync();
        // Port 0 lets the OS pick a free port. The actual address is known only after StartAsync.
        _service = BuildService(ApiKey, "log.txt");
    }

    public async Task DisposeAsync()
    {
        _service.Dispose();
        await _api.DisposeAsync();
        Directory.Delete(_folder, recursive: true);
    }

    /// <summary>
    /// Creates the folder if it is missing and returns its full path, so every folder named in the
    /// service settings exists before the host is built.
    /// </summary>
    private string Folder(string name) => Directory.CreateDirectory(Path.Combine(_folder, name)).FullName;

    private IHost BuildService(string apiKey, string logFileName) => Program.CreateHostBuilder([
        $"--ElnolixAPISettings:ApiAddress={_api.Urls.Single()}",
        $"--ElnolixAPISettings:ApiKey={apiKey}",
        $"--Logging:LogFilePath={Path.Combine(_folder, logFileName)}",
        $"--MonitorSettings:Folders:0:FolderFullPath={Folder("send")}",
        "--MonitorSettings:Folders:0:PostboxId=postbox-1",
        $"--ReceiveSettings:IncomingFolder={Folder("receive")}",
        $"--DownloadSettings:IncomingFolder={Folder("download")}",
        "--DownloadSettings:FilenameStructure=SUBMISSIONGUIDREF"]).Build();

    private static void WriteFile(string path, string text, DateTime lastWriteTimeUtc)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        File.SetLastWriteTimeUtc(path, lastWriteTimeUtc);
    }

    /// <summary>
    /// The names are sorted so that the assertions can compare them in a fixed order.
    /// </summary>
    private static string[] NamesIn(string folder) => Directory.GetFiles(folder).Select(Path.GetFileName).Order().ToArray()!;

    [Fact]
    public async Task SendUploadsTheFilesOfTheMonitoredFolderAndFilesThemByTheAnswer()
    {
        string send = Folder("send");
        File.WriteAllText(Path.Combine(send, "a.pdf"), "document a");
        File.WriteAllText(Path.Combine(send, "b.txt"), "document b");
        File.WriteAllText(Path.Combine(send, "empty.pdf"), "");
        File.WriteAllText(Path.Combine(send, "c.docx"), "document c");

        await _service.Services.GetRequiredService<IPostboxWatcherService>().ProcessFoldersAsync(CancellationToken.None);

        // c.docx is left where it was, while the other three files are moved out of the monitored
        // folder.
        Assert.Equal(["c.docx"], NamesIn(send));
        // Names in the output folder keep the original name followed by timestamp digits and the
        // upload status id, for example "a" + digits + ".uploadstatusid" + digit + ".pdf".
        Assert.Collection(NamesIn(Path.Combine(send, "inprogress", "output")),
            name => Assert.Matches(@"^a\d+\.uploadstatusid\d\.pdf$", name),
            name => Assert.Matches(@"^b\d+\.uploadstatusid\d\.txt$", name));
        // The empty file goes to rejected with only a timestamp added. Its content is also not
        // among the uploads the API stored.
        Assert.Matches(@"^empty\d+\.pdf$", Assert.Single(NamesIn(Path.Combine(send, "inprogress", "rejected"))));
        string[] stored = Directory.GetFiles(Folder("api/sent"), "*", SearchOption.AllDirectories).Select(File.ReadAllText).Order().ToArray();
        Assert.Equal(["document a", "document b"], stored);
    }

    [Fact]
    public async Task ReceiveDownloadsNewInboundItemsIntoTheirLocationFolders()
    {
        // A location's folder name is its LocationCode, an underscore and its Name, with the slash
        // replaced: code 10 and "Head/Office" give "10_Head_Office".
        File.WriteAllText(Path.Combine(Folder("api"), "locations.json"),
            """[{ "Id": 1, "Name": "Head/Office", "LocationCode": 10 }, { "Id": 2, "Name": "Depot", "LocationCode": 20 }]""");
        WriteFile(Path.Combine(_folder, "api", "inbound", "1", "R1.pdf"), "item 1", DateTime.UtcNow.AddHours(-2));
        WriteFile(Path.Combine(_folder, "api", "inbound", "2", "R2.pdf"), "item 2", DateTime.UtcNow.AddHours(-1));
        IInboundItemSync receive = _service.Services.GetRequiredService<IInboundItemSync>();
        string headOffice = Path.Combine(Folder("receive"), "10_Head_Office");

        await receive.ReceiveAsync();

        Assert.Equal("item 1", File.ReadAllText(Path.Combine(headOffice, "R1.pdf")));
        Assert.Equal("item 2", File.ReadAllText(Path.Combine(Folder("receive"), "20_Depot", "R2.pdf")));

        // The next pass asks only for what came after R2: R1 is not fetched again, R3 is.
        File.Delete(Path.Combine(headOffice, "R1.pdf"));
        WriteFile(Path.Combine(_folder, "api", "inbound", "1", "R3.pdf"), "item 3", DateTime.UtcNow);
        await receive.ReceiveAsync();

        Assert.Equal(["R3.pdf"], NamesIn(headOffice));
    }

    [Fact]
    public async Task ReceiveAsksAgainForAnItemWhoseDownloadFailed()
    {
        WriteFile(Path.Combine(_folder, "api", "inbound", "R1.pdf"), "item 1", DateTime.UtcNow.AddHours(-2));
        WriteFile(Path.Combine(_folder, "api", "inbound", "R2.pdf"), "item 2", DateTime.UtcNow.AddHours(-1));
        // Items at the top of inbound have no location, so they land directly in the receive
        // folder. The download of R1 fails once, and R2 is still saved.
        _failingOnce.Add("/v1/inbound/downloaditem/R1");
        IInboundItemSync receive = _service.Services.GetRequiredService<IInboundItemSync>();

        await receive.ReceiveAsync();
        Assert.Equal(["R2.pdf"], NamesIn(Folder("receive")));

        // The second pass fetches R1 again, so a failed download does not move the next pass's
        // starting point past that item.
        await receive.ReceiveAsync();
        Assert.Equal(["R1.pdf", "R2.pdf"], NamesIn(Folder("receive")));
    }

    [Fact]
    public async Task DailyDownloadSavesYesterdaysSentItemsNamedByTheFilenameStructure()
    {
        // Noon UTC yesterday keeps both items on yesterday's date in either direction of the
        // offset. Item c is dated now and is left out.
        DateTime yesterday = DateTime.UtcNow.Date.AddDays(-1).AddHours(12);
        WriteFile(Path.Combine(_folder, "api", "sent", "00000000-0000-0000-0000-00000000000a", "a.pdf"), "upload a", yesterday);
        WriteFile(Path.Combine(_folder, "api", "sent", "00000000-0000-0000-0000-00000000000b", "b.pdf"), "upload b", yesterday);
        WriteFile(Path.Combine(_folder, "api", "sent", "00000000-0000-0000-0000-00000000000c", "c.pdf"), "upload c", DateTime.UtcNow);

        await _service.Services.GetRequiredService<IPostItemSyncService>().DownloadAsync();

        string download = Folder("download");
        Assert.Equal(["00000000-0000-0000-0000-00000000000a-a.correio", "00000000-0000-0000-0000-00000000000b-b.correio"], NamesIn(download));
        Assert.Equal("upload a", File.ReadAllText(Path.Combine(download, "00000000-0000-0000-0000-00000000000a-a.correio")));
    }

    [Fact]
    public async Task AKeyThatTheApiRefusesIsLoggedByTheReceiveLoop()
    {
        using IHost service = BuildService(new string('x', 128), "refused.txt");

        // The pass is not awaited. The error is expected to reach the log while the loop runs.
        _ = service.Services.GetRequiredService<IInboundItemSync>().ReceiveAsync();

        string log = string.Empty;
        // Polls for up to about ten seconds, one read every 100 ms.
        for (int i = 0; i < 100 && !log.Contains("Invalid API key"); i++)
        {
            await Task.Delay(100);
            // FileShare.ReadWrite allows the read while the logger still holds the file open for
            // writing.
            using var reader = new StreamReader(new FileStream(Path.Combine(_folder, "refused.txt"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            log = reader.ReadToEnd();
        }
        // A log line is the level, then the category in brackets, then the event id in brackets,
        // then the message, separated by tabs.
        Assert.Contains("CRIT\t[Elnolix.PostboxServer.Worker]\t[0]\tLoop interrupted by error: Invalid API key", log);
    }
}
