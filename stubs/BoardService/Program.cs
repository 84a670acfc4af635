// Stand-in for the task board service, which is outside this project. It serves GET /api/data as
// the board v2 JSON that the tray client reads, built from a file of board items that is read
// afresh on each request, on 127.0.0.1 only.
// Usage: BoardService <items file> [port, 8765 by default]
using System.Text.Json.Nodes;

var items = args.Length > 0 ? args[0] : throw new ArgumentException("usage: BoardService <items file> [port]");
var port = args.Length > 1 ? int.Parse(args[1]) : 8765;
var app = WebApplication.Create();
app.Urls.Add($"http://127.0.0.1:{port}");
app.MapGet("/api/data", (HttpRequest request) => request.Headers["X-OWF-Request"] != "1"
    ? Results.StatusCode(StatusCodes.Status403Forbidden)
    : Results.Json(new JsonObject
    {
        ["generator"] = "norvirix-board",
        ["schema_version"] = 2,
        ["generated_at"] = DateTime.UtcNow.ToString("O"),
        ["items"] = JsonNode.Parse(File.ReadAllText(items)),
    }));
app.Run();
