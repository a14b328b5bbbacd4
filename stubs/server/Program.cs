// Stand-in for the program's own server, bound to 127.0.0.1: stores support reports, refuses every licence request, serves update files placed in ./updates.
using System.Text.Json;

var port = args.FirstOrDefault() ?? "5080";
var builder = WebApplication.CreateBuilder();
var app = builder.Build();
app.Urls.Add("http://127.0.0.1:" + port);

var here = Directory.GetCurrentDirectory();
var reports = Path.Combine(here, "reports");
var updates = Path.Combine(here, "updates");

// The error shape the program reads: {error:{message:{en,ar}}}.
static IResult Refuse(int status, string en, string ar) =>
    Results.Json(new { error = new { message = new { en, ar } } }, statusCode: status);

// A report as the program's report window sends it: kept as received, answered with its id.
app.MapPost("/v1/support/report", async (HttpRequest request) =>
{
    using var reader = new StreamReader(request.Body);
    var body = await reader.ReadToEndAsync();
    try
    {
        using var report = JsonDocument.Parse(body);
        if (!report.RootElement.TryGetProperty("description", out var description) || string.IsNullOrWhiteSpace(description.GetString()))
            return Refuse(400, "The report has no description.", "التقرير بلا وصف.");
    }
    catch (Exception e) when (e is JsonException or InvalidOperationException)
    {
        return Refuse(400, "The report could not be read.", "تعذّرت قراءة التقرير.");
    }
    var id = $"R{DateTime.UtcNow:yyyyMMddHHmmss}-{Random.Shared.Next(0x10000):X4}";
    Directory.CreateDirectory(reports);
    await File.WriteAllTextAsync(Path.Combine(reports, id + ".json"), body);
    return Results.Json(new { id });
});

// A licence server stand-in always refuses: no key is known, no licence is confirmed.
app.MapPost("/v1/licence/{**rest}", () =>
    Refuse(404, "This stand-in server knows no purchase key or licence.", "هذا الخادم البديل لا يعرف أيّ مفتاح شراء أو ترخيص."));

// The manifest and the download, only from files placed in ./updates.
app.MapGet("/v1/update/manifest", () =>
    File.Exists(Path.Combine(updates, "manifest.json"))
        ? Results.File(Path.Combine(updates, "manifest.json"), "application/json")
        : Results.NotFound());
app.MapGet("/v1/update/files/{name}", (string name) =>
    Path.GetFileName(name) == name && name != "manifest.json" && File.Exists(Path.Combine(updates, name))
        ? Results.File(Path.Combine(updates, name), "application/octet-stream")
        : Results.NotFound());

app.Run();
