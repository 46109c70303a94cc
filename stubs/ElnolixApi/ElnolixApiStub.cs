// A stand-in for the Elnolix API, the remote server that Elnolix.PostboxServer talks to and that
// can't be had here. It serves only the routes that the service calls, from a data folder:
//   <DataFolder>/sent/<GUID>/<file>                each upload, and so each sent post item
//   <DataFolder>/inbound/[<location id>/]<file>    the inbound items
//   <DataFolder>/locations.json                    the organisation's locations
// Start: dotnet run --project stubs/ElnolixApi -- --urls http://127.0.0.1:5080 --ApiKey <key> --DataFolder <folder>
using System.Text.Json;
using Elnolix.PostboxServer.Models;

namespace ElnolixApi;

public static class ElnolixApiStub
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        WebApplication app = WebApplication.CreateBuilder(args).Build();
        string apiKey = app.Configuration["ApiKey"] ?? string.Empty;
        string dataFolder = Path.GetFullPath(app.Configuration["DataFolder"] ?? ".");
        string sentFolder = Path.Combine(dataFolder, "sent");
        string inboundFolder = Path.Combine(dataFolder, "inbound");
        int lastSubmissionId = 0;

        app.Use(async (context, next) =>
        {
            if (context.Request.Headers["ApiKey"] != apiKey)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            await next(context);
        });

        app.MapGet("/v2/User/PlanConfigurationsPBS", () => Results.Json(new MaxParallelUploadsApiResponse
        {
            StatusCode = 200,
            Data = new MaxParallelUploadsData { MaxParallelUploads = app.Configuration.GetValue("MaxParallelUploads", 4) }
        }));

        async Task<IResult> Upload(HttpRequest request)
        {
            IFormCollection form = await request.ReadFormAsync();
            IFormFile? file = form.Files["File"];
            if (string.IsNullOrEmpty(form["PostboxId"]) || file == null || file.Length == 0)
            {
                return Answer<SendDocumentResponse>(400, null, "A postbox id and a file that is not empty are required.");
            }
            string folder = Path.Combine(sentFolder, Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            using (FileStream stream = File.Create(Path.Combine(folder, Path.GetFileName(file.FileName))))
            {
                await file.CopyToAsync(stream);
            }
            return Answer(200, new SendDocumentResponse(true, Interlocked.Increment(ref lastSubmissionId)));
        }
        app.MapPost("/v3/Send/Document", Upload);
        app.MapPost("/v3/Send/DocumentAsync", Upload);

        app.MapGet("/v3/Send/DocumentUploadResult/{id:int}", (int id) => id >= 1 && id <= Volatile.Read(ref lastSubmissionId)
            ? Answer(200, new SendDocumentUploadStatusResponse { DocumentSubmissionId = id, Success = true, IsResultPending = false })
            : Answer<SendDocumentUploadStatusResponse>(400, null, $"There is no document submission {id}."));

        IEnumerable<string> InboundFiles() => Directory.Exists(inboundFolder) ? Directory.EnumerateFiles(inboundFolder, "*", SearchOption.AllDirectories) : [];

        app.MapGet("/inbound/getitems", (DateTimeOffset modifiedDateLower, DateTimeOffset modifiedDateUpper) =>
        {
            List<InboundPostItemOutputModel> items = InboundFiles()
                .Select(path => new InboundPostItemOutputModel
                {
                    UniqueNumberReference = Path.GetFileNameWithoutExtension(path),
                    DocumentFileName = Path.GetFileName(path),
                    CreatedDate = File.GetLastWriteTimeUtc(path),
                    OrganizationLocationId = Path.GetDirectoryName(path) == inboundFolder ? null : int.Parse(Path.GetFileName(Path.GetDirectoryName(path))!)
                })
                .Where(item => item.CreatedDate >= modifiedDateLower.UtcDateTime && item.CreatedDate <= modifiedDateUpper.UtcDateTime)
                .ToList();
            return Answer(200, new InboundItemsResult { TotalItemsCount = 1, TotalPagesCount = 1, ItemsPerPage = 1, CurrentPage = 1, Items = [new GetInboundItemsOutputModel { InboundPostItems = items }] });
        });

        app.MapGet("/v1/environment/getlocations", () =>
        {
            string file = Path.Combine(dataFolder, "locations.json");
            List<OrganizationLocation> locations = File.Exists(file) ? JsonSerializer.Deserialize<List<OrganizationLocation>>(File.ReadAllText(file), JsonSerializerOptions.Web)! : [];
            return Answer<IEnumerable<OrganizationLocation>>(200, locations);
        });

        app.MapGet("/v1/inbound/downloaditem/{reference}", (string reference) =>
        {
            string? path = InboundFiles().FirstOrDefault(file => Path.GetFileNameWithoutExtension(file) == reference);
            return path == null ? Results.NotFound() : Results.File(path, "application/pdf");
        });

        IEnumerable<(string Path, PostItemOutputModel Item)> SentItems() => !Directory.Exists(sentFolder) ? [] : Directory
            .EnumerateFiles(sentFolder, "*", SearchOption.AllDirectories)
            .Select(path => (path, new PostItemOutputModel
            {
                UniqueNumberReference = Path.GetFileName(Path.GetDirectoryName(path))!,
                Reference = Path.GetFileNameWithoutExtension(path),
                StatusId = 2,
                CreatedDate = File.GetLastWriteTimeUtc(path)
            }));

        app.MapGet("/dcelnolix/api/postbox/getpostitems", (int pageSize, int pageNumber, DateOnly fromDate, DateOnly toDate) =>
        {
            List<PostItemOutputModel> items = SentItems()
                .Select(sent => sent.Item)
                .Where(item => DateOnly.FromDateTime(item.CreatedDate) >= fromDate && DateOnly.FromDateTime(item.CreatedDate) <= toDate)
                .OrderBy(item => item.CreatedDate)
                .ToList();
            return Answer(200, new SendItemsResult
            {
                TotalItemsCount = items.Count,
                TotalPagesCount = (items.Count + pageSize - 1) / pageSize,
                ItemsPerPage = pageSize,
                CurrentPage = pageNumber,
                Items = items.Skip((pageNumber - 1) * pageSize).Take(pageSize).ToList()
            });
        });

        app.MapGet("/dcelnolix/api/postbox/getpostitem", (string submissionguid) =>
        {
            string? path = SentItems().Where(sent => sent.Item.UniqueNumberReference == submissionguid).Select(sent => sent.Path).FirstOrDefault();
            return path == null
                ? Answer<DownloadItemResult>(404, null, $"There is no post item {submissionguid}.")
                : Answer(200, new DownloadItemResult(new FileContentResult { FileContents = Convert.ToBase64String(File.ReadAllBytes(path)), ContentType = "application/octet-stream", FileDownloadName = Path.GetFileName(path) }));
        });

        return app;
    }

    private static IResult Answer<TData>(int statusCode, TData? data, params string[] messages) =>
        Results.Json(new ApiResponseBase<TData> { StatusCode = statusCode, Data = data!, Messages = messages }, statusCode: statusCode);
}
