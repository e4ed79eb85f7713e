/*
 * Installs the launcher as a client. It asks for a target folder, copies its own base directory
 * there with progress, records the folder in a text file under roaming application data, adds a
 * desktop shortcut and starts the copied executable. On later starts from elsewhere,
 * TryRedirectToInstalled reads that recorded folder and launches the copy there, telling the
 * caller to exit. Whether the process counts as installed depends only on its base directory
 * ending in the brand and client folder names. The expected order is AskInstallTarget, CopyAsync,
 * then Complete.
 */
using System.Diagnostics;
using System.IO;
using Torsario.Launcher.Abstractions;

namespace Torsario.Launcher.Services
{
    /// <summary>
    /// Launcher'ı seçilen bir Torsario Games\Game Client klasörüne kopyalar, konumu hatırlar,
    /// masaüstü kısayolu oluşturur ve client'ı o konumdan başlatır.
    /// </summary>
    public sealed class ClientInstaller
    {
        public const string BrandRoot = "Torsario Games";
        public const string ClientFolder = "Game Client";
        public const string ExeName = "Torsario Games Client.exe";

        private readonly IInstallLocationPicker _picker;
        private readonly string _markerPath;

        public ClientInstaller(IInstallLocationPicker picker)
        {
            _picker = picker;
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "TorsarioGames", "Launcher");
            Directory.CreateDirectory(dir);
            _markerPath = Path.Combine(dir, "client_install.txt");
        }

        /// <summary>Launcher zaten bir client kurulum klasöründen mi çalışıyor.</summary>
        public bool IsInstalled()
        {
            // Example: a base directory of C:\Games\Torsario Games\Game Client\ loses its trailing
            // backslash and ends with the suffix, so this returns true; any other folder gives
            // false.
            string here = AppContext.BaseDirectory.TrimEnd('\\');
            string suffix = Path.Combine(BrandRoot, ClientFolder);
            return here.EndsWith(suffix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Kurulu değilse ve öğrenilmiş bir konum varsa oraya yönlenir. True = bu süreç
        /// kapanmalı (client zaten o konumdan açıldı).</summary>
        public bool TryRedirectToInstalled()
        {
            if (IsInstalled()) return false;
            var dir = LoadSavedPath();
            if (dir is not null)
            {
                string exe = Path.Combine(dir, ExeName);
                // A saved folder whose executable is gone falls through to false, so the caller
                // carries on from the current location.
                if (File.Exists(exe)) { Launch(exe); return true; }
            }
            return false;
        }

        /// <summary>Kurulum klasörünü sorar; zaten kuruluysa null.</summary>
        public string? AskInstallTarget()
            => IsInstalled() ? null : _picker.Pick("Torsario Games Client", ClientFolder, 0);

        /// <summary>Launcher dizinini alt klasörleriyle birlikte hedefe kopyalar (ilerleme 0-100).</summary>
        public async Task CopyAsync(string target, IProgress<double> progress, CancellationToken ct = default)
        {
            string source = AppContext.BaseDirectory.TrimEnd('\\');
            target = target.TrimEnd('\\');
            // The copy runs on a pool thread. Cancellation is checked before each directory and
            // file, and files already copied are left in place.
            await Task.Run(() =>
            {
                Directory.CreateDirectory(target);
                // Directories are created first so empty ones are copied too. Each relative path
                // is found by cutting the source prefix off the full path.
                foreach (var dir in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
                {
                    ct.ThrowIfCancellationRequested();
                    string rel = dir[source.Length..].TrimStart('\\');
                    Directory.CreateDirectory(Path.Combine(target, rel));
                }
                var files = Directory.GetFiles(source, "*", SearchOption.AllDirectories);
                int total = files.Length, done = 0;
                foreach (var file in files)
                {
                    ct.ThrowIfCancellationRequested();
                    string rel = file[source.Length..].TrimStart('\\');
                    string dst = Path.Combine(target, rel);
                    string? dstDir = Path.GetDirectoryName(dst);
                    if (!string.IsNullOrEmpty(dstDir)) Directory.CreateDirectory(dstDir);
                    File.Copy(file, dst, overwrite: true);
                    done++;
                    // Progress is the share of files copied, e.g. 3 of 8 gives 37.5; existing
                    // files at the target are overwritten.
                    if (total > 0) progress?.Report(Math.Min(100, done * 100.0 / total));
                }
                // Reports 100 at the end even when there were no files to count.
                progress?.Report(100);
            }, ct);
        }

        /// <summary>Konumu hatırla + kısayol + client'ı başlat.</summary>
        public void Complete(string target)
        {
            // The folder is saved first, so it is remembered even if the shortcut step or the
            // launch then fails.
            SavePath(target);
            TryCreateShortcut(Path.Combine(target, ExeName));
            Launch(Path.Combine(target, ExeName));
        }

        /// <summary>
        /// Shell execute starts the executable with its own folder as the working directory.
        /// </summary>
        private static void Launch(string exePath) => Process.Start(new ProcessStartInfo
        {
            FileName = exePath,
            WorkingDirectory = Path.GetDirectoryName(exePath),
            UseShellExecute = true,
        });

        private static void TryCreateShortcut(string exePath)
        {
            try
            {
                // The shortcut is made through the late-bound WScript.Shell COM object; if that
                // object isn't registered, the method returns quietly.
                Type? shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType is null) return;
                dynamic? shell = Activator.CreateInstance(shellType);
                if (shell is null) return;
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                dynamic link = shell.CreateShortcut(Path.Combine(desktop, "Torsario Games Client.lnk"));
                link.TargetPath = exePath;
                link.WorkingDirectory = Path.GetDirectoryName(exePath);
                // The ",0" suffix takes the first icon embedded in the executable.
                link.IconLocation = exePath + ",0";
                link.Save();
            }
            catch { /* kısayol opsiyonel; sessiz */ }
        }

        private string? LoadSavedPath()
        {
            try
            {
                if (File.Exists(_markerPath))
                {
                    var p = File.ReadAllText(_markerPath).Trim();
                    // The text is trimmed, and an empty or blank file counts as no saved folder.
                    return string.IsNullOrWhiteSpace(p) ? null : p;
                }
            }
            catch { }
            return null;
        }

        private void SavePath(string dir)
        {
            try { File.WriteAllText(_markerPath, dir); } catch { }
        }
    }
}
