using System.Diagnostics;
using System.IO;
using Torsario.Launcher.Abstractions;
using Torsario.Launcher.Models;

namespace Torsario.Launcher.Services;

/// <summary>
/// Oyunu başlatır: ExecutablePath ya da kurulum klasörü + ExeRelative; LaunchArguments ve
/// panelin verdiği ortam değişkenleriyle, çalışma klasörü oyun klasörü. Demo Mod'da oyun açılmaz.
/// </summary>
public sealed class GameLauncher(bool demoMode) : IGameLauncher
{
    /// <summary>Oyun süreci başladı (istemci tepsiye iner).</summary>
    public event Action? GameStarted;

    public bool CanLaunch(GameDefinition game, string? installDir) =>
        demoMode || ExePath(game, installDir) is { } exe && File.Exists(exe);

    public Process? Launch(GameDefinition game, string? installDir, IReadOnlyDictionary<string, string>? env)
    {
        if (demoMode) return null;
        var exe = ExePath(game, installDir)
            ?? throw new InvalidOperationException("Oyun dosyası yapılandırılmamış.");

        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            Arguments = game.LaunchArguments ?? "",
            WorkingDirectory = string.IsNullOrWhiteSpace(installDir) ? Path.GetDirectoryName(exe) ?? "" : installDir,
        };
        if (env is not null)
            foreach (var (k, v) in env) psi.Environment[k] = v;

        var proc = Process.Start(psi);
        if (proc is not null) GameStarted?.Invoke();
        return proc;
    }

    private static string? ExePath(GameDefinition game, string? installDir)
    {
        if (!string.IsNullOrWhiteSpace(game.ExecutablePath)) return game.ExecutablePath;
        if (string.IsNullOrWhiteSpace(installDir) || string.IsNullOrWhiteSpace(game.ExeRelative)) return null;
        return Path.Combine(installDir, game.ExeRelative);
    }
}
