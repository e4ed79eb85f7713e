using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Torsario.Launcher.Models;
using Torsario.Launcher.Services;

namespace Torsario.Launcher.Tests;

/// <summary>Game install, update and start: UpdateService against the stand-in's game folder, the install store, GameLauncher.</summary>
[Collection("api")]
public sealed class GameTests(StubApi api)
{
    private sealed class Collect : IProgress<UpdateProgress>
    {
        public readonly List<UpdateProgress> All = new();
        public void Report(UpdateProgress p) { lock (All) All.Add(p); }
    }

    private string GameDir(string code) => Directory.CreateDirectory(Path.Combine(api.GamesDir, code)).FullName;

    // Zip of (name, text) entries in the game's folder → size, sha256.
    private (long Size, string Sha) Zip(string code, string file, params (string Name, string Text)[] entries)
    {
        var path = Path.Combine(GameDir(code), file);
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            foreach (var (name, text) in entries)
                using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(text);
        return (new FileInfo(path).Length, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))));
    }

    private GameDefinition Game(string code, object manifest)
    {
        File.WriteAllText(Path.Combine(GameDir(code), "manifest.json"), JsonSerializer.Serialize(manifest));
        return new GameDefinition { Code = code, Name = code, ManifestUrl = $"{api.Root}/games/{code}/manifest.json" };
    }

    private UpdateService Updater(LocalInstallStore store) => new(false, store, api.Http);

    [Fact]
    public async Task FreshInstallTakesBaseAndPatchChainAndAnUpdateOnlyThePendingPatches()
    {
        var b = Zip("chain", "base.zip", ("a.txt", "base"), ("data/c.txt", "base"));
        var p1 = Zip("chain", "p101.zip", ("a.txt", "101"));
        var p2 = Zip("chain", "p102.zip", ("b.txt", "102"));
        object Manifest(string version) => new
        {
            version, baseUrl = "base.zip", baseSha256 = b.Sha, baseSize = b.Size,
            patches = new[]
            {
                new { version = "1.0.1", url = "p101.zip", sha256 = p1.Sha, size = p1.Size },
                new { version = "1.0.2", url = "p102.zip", sha256 = p2.Sha, size = p2.Size },
            },
        };
        var game = Game("chain", Manifest("1.0.2"));
        var store = new LocalInstallStore();
        var updater = Updater(store);
        var version = await new StaticGameCatalog().GetVersionInfoAsync(game.Code);

        var check = await updater.CheckAsync(game, version);
        Assert.Equal((GameRuntimeState.NotInstalled, "1.0.2", b.Size + p1.Size + p2.Size), (check.State, check.LatestVersion, check.DownloadSize));

        var dir = Path.Combine(TestEnv.TempDir(), "Chain");
        var progress = new Collect();
        await updater.UpdateAsync(game, dir, version, progress);
        Assert.Equal(("101", "102", "base", "1.0.2"), (File.ReadAllText(Path.Combine(dir, "a.txt")), File.ReadAllText(Path.Combine(dir, "b.txt")),
            File.ReadAllText(Path.Combine(dir, "data", "c.txt")), File.ReadAllText(Path.Combine(dir, "version.txt"))));
        Assert.Contains(progress.All, p => p.TotalBytes == b.Size && p.BytesReceived == b.Size);
        Assert.Equal(100, progress.All[^1].Percent);
        Assert.Equal(GameRuntimeState.Ready, (await updater.CheckAsync(game, version)).State);

        // 1.0.1 installed: only the 1.0.2 patch is applied.
        store.Set(game.Code, dir, "1.0.1");
        File.WriteAllText(Path.Combine(dir, "a.txt"), "local");
        check = await updater.CheckAsync(game, version);
        Assert.Equal((GameRuntimeState.UpdateAvailable, "1.0.1", p2.Size), (check.State, check.LocalVersion, check.DownloadSize));
        await updater.UpdateAsync(game, dir, version, new Collect());
        Assert.Equal(("local", "1.0.2"), (File.ReadAllText(Path.Combine(dir, "a.txt")), store.Get(game.Code)!.Version));

        // No top-level version: the update records the last patch's version, so the game is then up to date.
        Game("chain", Manifest(""));
        store.Set(game.Code, dir, "1.0.1");
        await updater.UpdateAsync(game, dir, version, new Collect());
        Assert.Equal(("1.0.2", GameRuntimeState.Ready), (store.Get(game.Code)!.Version, (await updater.CheckAsync(game, version)).State));
    }

    [Fact]
    public async Task FileListManifestInstallsEachFileInsideTheFolder()
    {
        var dir = GameDir("files");
        File.WriteAllText(Path.Combine(dir, "x.bin"), "payload");
        var sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(dir, "x.bin"))));
        var game = Game("files", new { version = "2.0", files = new[] { new { path = "data/x.bin", url = "x.bin", sha256 = sha, size = 7 } } });
        var target = Path.Combine(TestEnv.TempDir(), "Files");
        var store = new LocalInstallStore();
        await Updater(store).UpdateAsync(game, target, new GameVersionInfo(), new Collect());
        Assert.Equal(("payload", "2.0"), (File.ReadAllText(Path.Combine(target, "data", "x.bin")), store.Get("files")!.Version));
    }

    [Fact]
    public async Task ChecksumMismatchAndPathsEscapingTheFolderAreRefused()
    {
        var store = new LocalInstallStore();
        Zip("badsha", "full.zip", ("a.txt", "x"));
        var badSha = Game("badsha", new { version = "1.0", archiveUrl = "full.zip", archiveSha256 = new string('0', 64) });
        Zip("escape", "full.zip", ("../evil.txt", "x"));
        var badZip = Game("escape", new { version = "1.0", archiveUrl = "full.zip" });
        var badFile = Game("escape2", new { version = "1.0", files = new[] { new { path = "../evil2.txt", url = "manifest.json" } } });

        var root = TestEnv.TempDir();
        foreach (var game in new[] { badSha, badZip, badFile })
        {
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                Updater(store).UpdateAsync(game, Path.Combine(root, game.Code), new GameVersionInfo(), new Collect()));
            Assert.Contains(game == badSha ? "sha256" : "Geçersiz dosya yolu", ex.Message);
            Assert.Null(store.Get(game.Code));
        }
        Assert.Equal(new[] { "badsha", "escape", "escape2" }, Directory.GetFileSystemEntries(root).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task DemoInstallIsSimulatedAndDemoLauncherStartsNothing()
    {
        var store = new LocalInstallStore();
        var updater = new UpdateService(true, store, api.Http);
        var game = new GameDefinition { Code = "demo-game", Name = "Demo", ExeRelative = "Game.exe" };
        var version = await new DemoGameCatalog().GetVersionInfoAsync(game.Code);
        Assert.Equal(GameRuntimeState.NotInstalled, (await updater.CheckAsync(game, version)).State);

        var dir = Path.Combine(TestEnv.TempDir(), "Demo");
        await updater.UpdateAsync(game, dir, version, new Collect());
        Assert.Equal((GameRuntimeState.Ready, "1.0.0"), ((await updater.CheckAsync(game, version)).State, store.Get("demo-game")!.Version));
        Assert.False(Directory.Exists(dir));

        var launcher = new GameLauncher(true);
        Assert.True(launcher.CanLaunch(game, dir));
        Assert.Null(launcher.Launch(game, dir, null));
    }

    [Fact]
    public void InstallStoreKeepsEntriesAcrossInstancesUntilRemoved()
    {
        new LocalInstallStore().Set("store-key", "/games/Hero", "3.1");
        var again = new LocalInstallStore();
        Assert.Equal(("/games/Hero", "3.1"), (again.Get("store-key")!.Dir, again.Get("store-key")!.Version));
        again.Remove("store-key");
        Assert.Null(new LocalInstallStore().Get("store-key"));
    }

    [Fact, System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public void LauncherStartsTheGameWithItsArgumentsEnvironmentAndFolder()
    {
        var dir = TestEnv.TempDir();
        var game = new GameDefinition { Code = "g", ExeRelative = "run.sh", LaunchArguments = "XPROCESS 127.0.0.1 63002" };
        var launcher = new GameLauncher(false);
        var started = 0;
        launcher.GameStarted += () => started++;
        Assert.False(launcher.CanLaunch(game, dir));

        var exe = Path.Combine(dir, "run.sh");
        File.WriteAllText(exe, "#!/bin/sh\necho \"$PWD|$HERO_E1_TICKET|$*\" > out.txt\n");
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Assert.True(launcher.CanLaunch(game, dir));

        using var proc = launcher.Launch(game, dir, new Dictionary<string, string> { ["HERO_E1_TICKET"] = "t-1" });
        proc!.WaitForExit();
        Assert.Equal($"{dir}|t-1|XPROCESS 127.0.0.1 63002", File.ReadAllText(Path.Combine(dir, "out.txt")).Trim());
        Assert.Equal(1, started);
    }

    [Fact, System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public void ScannerReportsADenyListedProcessOnce()
    {
        var exe = Path.Combine(TestEnv.TempDir(), "scanmem");
        File.Copy("/bin/sleep", exe);
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        using var proc = System.Diagnostics.Process.Start(exe, "30");
        try { Assert.Single(ArcGuardScanner.Scan(), h => h.Name == "scanmem"); }
        finally { proc.Kill(); }
    }
}
