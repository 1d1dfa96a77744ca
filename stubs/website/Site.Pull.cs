// Stand-in for the dashboard that push sources (src/PullService.cs) pull their work from: another
// program the user runs elsewhere, not part of this project. Each board lives under /dash/<board>
// and keeps everything in memory:
//   GET  /dash/<board>?wait=20     hands out the items it was given ({"items":[...]}), holding the
//                                  request until there are some or the wait is over
//   POST /dash/<board>             keeps the acks ({"ack":[...]})
//   PUT  /dash/<board>/up/<name>   keeps an upload (op "send")
//   GET  /dash/<board>/files/<name> serves a file it was given (op "save" from a URL)
// A board's own calls need its key as a bearer token. The test side (no key):
//   POST /test/dash/<board>        {"key":..., "items":[...], "files":{name: base64}} makes the
//                                  board or adds to it
//   GET  /test/dash/<board>        {"acks":[...], "uploads":{name: base64}, "waiting": n}
using System.Text.Json.Nodes;

namespace Website;

public sealed class PullBoard
{
    public string Key = "";
    public readonly List<JsonObject> Items = new();
    public readonly JsonArray Acks = new();
    public readonly Dictionary<string, byte[]> Uploads = new();
    public readonly Dictionary<string, byte[]> Files = new();
    /// <summary>How many polls are held open right now.</summary>
    public int Waiting;
    /// <summary>Completed (and replaced) whenever items are added.</summary>
    public TaskCompletionSource Added = new(TaskCreationOptions.RunContinuationsAsynchronously);
}

public sealed partial class Site
{
    public readonly Dictionary<string, PullBoard> PullBoards = new();

    partial void MapPull(WebApplication app)
    {
        app.MapGet("/dash/{board}", PullNext);
        app.MapPost("/dash/{board}", async (string board, HttpContext h) =>
        {
            if (PullBoardOf(board, h) is not { } b) return Results.Unauthorized();
            var acks = (await JsonNode.ParseAsync(h.Request.Body))?["ack"] as JsonArray ?? new JsonArray();
            lock (Gate) foreach (var a in acks) b.Acks.Add(a?.DeepClone());
            return Results.Json(new JsonObject { ["ok"] = true });
        });
        app.MapPut("/dash/{board}/up/{name}", async (string board, string name, HttpContext h) =>
        {
            if (PullBoardOf(board, h) is not { } b) return Results.Unauthorized();
            using var ms = new MemoryStream();
            await h.Request.Body.CopyToAsync(ms);
            lock (Gate) b.Uploads[name] = ms.ToArray();
            return Results.Json(new JsonObject { ["ok"] = true });
        });
        app.MapGet("/dash/{board}/files/{name}", (string board, string name, HttpContext h) =>
        {
            if (PullBoardOf(board, h) is not { } b) return Results.Unauthorized();
            lock (Gate) return b.Files.TryGetValue(name, out var f) ? Results.Bytes(f) : Results.NotFound();
        });
        app.MapPost("/test/dash/{board}", async (string board, HttpContext h) =>
        {
            var o = (await JsonNode.ParseAsync(h.Request.Body))!.AsObject();
            PullBoard b;
            lock (Gate)
            {
                if (!PullBoards.TryGetValue(board, out b!)) PullBoards[board] = b = new PullBoard();
                b.Key = (string?)o["key"] ?? b.Key;
                foreach (var it in o["items"] as JsonArray ?? new JsonArray()) b.Items.Add(it!.DeepClone().AsObject());
                foreach (var (name, f) in o["files"] as JsonObject ?? new JsonObject()) b.Files[name] = Convert.FromBase64String((string)f!);
            }
            b.Added.TrySetResult();
            return Results.Json(new JsonObject { ["ok"] = true });
        });
        app.MapGet("/test/dash/{board}", (string board) =>
        {
            lock (Gate)
            {
                if (!PullBoards.TryGetValue(board, out var b)) return Results.NotFound();
                var up = new JsonObject();
                foreach (var (name, data) in b.Uploads) up[name] = Convert.ToBase64String(data);
                return Results.Json(new JsonObject { ["acks"] = b.Acks.DeepClone(), ["uploads"] = up, ["waiting"] = b.Waiting });
            }
        });
    }

    /// <summary>The board when the call carries its key, else null.</summary>
    private PullBoard? PullBoardOf(string board, HttpContext h)
    {
        lock (Gate)
            return PullBoards.TryGetValue(board, out var b) && h.Request.Headers.Authorization.ToString() == "Bearer " + b.Key ? b : null;
    }

    /// <summary>Hands out every item waiting; with none, holds the call until some come or the wait ends.</summary>
    private async Task<IResult> PullNext(string board, HttpContext h)
    {
        if (PullBoardOf(board, h) is not { } b) return Results.Unauthorized();
        int.TryParse(h.Request.Query["wait"], out var wait);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(h.RequestAborted);
        timeout.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(wait, 0, 30)));
        lock (Gate) b.Waiting++;
        try
        {
            while (true)
            {
                Task added;
                lock (Gate)
                {
                    if (b.Items.Count > 0 || timeout.IsCancellationRequested)
                    {
                        var items = new JsonArray(b.Items.Select(x => (JsonNode)x).ToArray());
                        b.Items.Clear();
                        return Results.Json(new JsonObject { ["items"] = items });
                    }
                    if (b.Added.Task.IsCompleted) b.Added = new(TaskCreationOptions.RunContinuationsAsynchronously);
                    added = b.Added.Task;
                }
                // A closed call (the source switched off) or the end of the wait ends the hold.
                await Task.WhenAny(added, Task.Delay(Timeout.Infinite, timeout.Token));
            }
        }
        finally { lock (Gate) b.Waiting--; }
    }
}
