// Stand-in for the Torsario Games API: an in-memory ASP.NET Core minimal API that answers the
// launcher's calls for running and testing it here. Not the real server; no persistence.
//   dotnet run --project stubs/TorsarioApi [--urls "http://127.0.0.1:5080;http://127.0.0.1:65012"] [--Games <folder>]
//     [--Secret <hmac secret>] [--VoicePort 65011 (0 = no voice relay)]
namespace TorsarioApi;

public static class Program
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>Builds the host; tests call this with their own urls and start it in-process.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5080;http://127.0.0.1:65012");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);

        var state = new State(
            builder.Configuration["Secret"] ?? "torsario-dev-secret",
            builder.Configuration["Games"] ?? Path.Combine(AppContext.BaseDirectory, "games"));
        builder.Services.AddSingleton(state);
        builder.Services.AddHostedService<VoiceRelay>();
        var app = builder.Build();

        // Two realms on one host: the portal ("archero") and Hero 2008, each with its own sessions.
        foreach (var (prefix, realm) in new[] { ("/api", "archero"), ("/hero2008/api", "hero2008") })
        {
            var api = app.MapGroup(prefix);
            Accounts.Map(api, state, realm);
            Social.Map(api, state, realm);
            Community.Map(api, state, realm);
            Referral.Map(api, state, realm);
            Support.Map(api, state, realm);
            DiscordLink.Map(api, state, realm);
            LauncherRelease.Map(api, state, realm);
        }
        VoicePage.Map(app, state);
        GameContent.Map(app, state);
        return app;
    }
}
