// Stand-in for the game content server: serves each game's manifest.json and its archives/files
// from the folder given with --Games (State.GamesDir), laid out as <GamesDir>/<code>/<file>.
// Relative URLs in a manifest are resolved against the manifest's own URL, so a manifest can
// name its archives by file name.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http.Extensions;

namespace TorsarioApi;

public static class GameContent
{
    private static readonly string[] UrlKeys = { "url", "baseUrl", "archiveUrl" };

    public static void Map(IEndpointRouteBuilder app, State state)
    {
        app.MapGet("/games/{code}/{**file}", (HttpContext ctx, string code, string file) =>
        {
            var root = Path.GetFullPath(Path.Combine(state.GamesDir, code)) + Path.DirectorySeparatorChar;
            var path = Path.GetFullPath(Path.Combine(root, file));
            if (!path.StartsWith(root, StringComparison.Ordinal) || !File.Exists(path)) return Results.NotFound();

            if (!string.Equals(Path.GetFileName(path), "manifest.json", StringComparison.OrdinalIgnoreCase))
                return Results.File(path, "application/octet-stream");

            var self = new Uri(ctx.Request.GetEncodedUrl());
            var manifest = JsonNode.Parse(File.ReadAllText(path));
            ResolveUrls(manifest, self);
            return Results.Text(manifest?.ToJsonString() ?? "{}", "application/json");
        });
    }

    private static void ResolveUrls(JsonNode? node, Uri self)
    {
        if (node is JsonArray arr)
            foreach (var item in arr) ResolveUrls(item, self);
        else if (node is JsonObject obj)
            foreach (var (key, value) in obj.ToList())
            {
                if (UrlKeys.Contains(key) && value is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0)
                    obj[key] = new Uri(self, s).ToString();
                else ResolveUrls(value, self);
            }
    }
}
