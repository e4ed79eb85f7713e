// Stand-in for the Torsario Games API: the latest launcher release (LauncherUpdateService). Version from
// --LauncherVersion (default 1.0.0); the bytes served are the file given by --LauncherFile (a launcher build)
// or, without one, a small generated payload. The sha256 is computed over what is served.
using System.Security.Cryptography;
using System.Text;

namespace TorsarioApi;

public static class LauncherRelease
{
    public static string Version { get; set; } = "1.0.0";
    public static string? File { get; set; }

    public static byte[] Bytes() => File is { Length: > 0 } f
        ? System.IO.File.ReadAllBytes(f)
        : Encoding.UTF8.GetBytes($"Torsario Games Client {Version} (stand-in build)\n");

    public static void Map(RouteGroupBuilder api, State state, string realm)
    {
        var config = ((IEndpointRouteBuilder)api).ServiceProvider.GetRequiredService<IConfiguration>();
        Version = config["LauncherVersion"] ?? Version;
        File = config["LauncherFile"] ?? File;

        api.MapGet("/launcher/latest", (HttpContext ctx) =>
        {
            var path = ctx.Request.Path.Value!;
            var prefix = path[..path.IndexOf("/launcher/latest", StringComparison.Ordinal)];
            return Api.Ok(new
            {
                version = Version,
                url = $"{ctx.Request.Scheme}://{ctx.Request.Host}{prefix}/launcher/download",
                sha256 = Convert.ToHexString(SHA256.HashData(Bytes())).ToLowerInvariant(),
            });
        });

        api.MapGet("/launcher/download", () => Results.Bytes(Bytes(), "application/octet-stream", "Torsario.Launcher.exe"));
    }
}
