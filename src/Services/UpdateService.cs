/*
 * Decides whether a game is missing, outdated or current, then installs it from a JSON manifest.
 * The manifest can describe a base archive plus a chain of patch archives, a single full archive,
 * or a per-file list. CheckAsync and UpdateAsync both fetch the manifest through
 * FetchManifestAsync and use PendingPatches to pick the patches after the locally recorded
 * version, so they agree on the latest version. Each archive step is downloaded to a temp file,
 * checked against its SHA-256, extracted, and reports progress inside its own slice of 0–100. The
 * store record (directory plus version) is read first and written only after every step succeeds;
 * demo mode skips the network and only writes that record.
 */
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Torsario.Launcher.Abstractions;
using Torsario.Launcher.Infrastructure;
using Torsario.Launcher.Models;
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Readers;

namespace Torsario.Launcher.Services;

/// <summary>
/// Oyunların yerel sürüm takibi, güncelleme kontrolü ve kurulum/indirme.
///
///   • Yerel sürüm takibi: kurulu sürüm + dizin <see cref="LocalInstallStore"/> deposunda tutulur.
///   • Kontrol: manifest URL'inden en son sürüm + yerel sürüm karşılaştırma.
///   • Kurulumu/güncellemeyi çalıştır: gerçek indirme + sha256 + açma.
///   • Demo Mod: manifest yerine simülasyon + depoya yaz (gerçek klasör kurmaz).
///
/// Manifest alanları: version, base (url/sha256/size), archive (url/sha256/size),
/// patches [ { version, url, sha256, size } ], files [ { path, url, sha256, size } ].
/// Paketler SharpCompress ile açılır.
/// </summary>
public sealed class UpdateService(
    bool demoMode, LocalInstallStore store, HttpClient http) : IUpdateService
{
    /// <summary>
    /// Case-insensitive matching lets manifest keys such as "version" and "Version" bind to the
    /// same FileManifest property.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    // Bir arşiv adımının ilerleme aralığında indirmeye ayrılan pay; kalanı açma işlemine.
    private const double DownloadShare = 0.6;

    /// <summary>
    /// Returns NotInstalled, UpdateAvailable or Ready. In real mode the manifest's version and
    /// sizes take precedence over version.LatestVersion when present. Any fetch or parse failure is
    /// swallowed, so the check falls back to the caller's version with zero sizes.
    /// </summary>
    public async Task<UpdateStatus> CheckAsync(GameDefinition game, GameVersionInfo version,
                                               CancellationToken ct = default)
    {
        // In real mode a record whose directory no longer exists counts as not installed; demo
        // mode looks only at the record.
        var record = store.Get(game.StoreKey);

        if (demoMode)
        {
            // The fixed demo size matches the byte total that SimulateAsync reports.
            if (record is null)
                return new UpdateStatus
                {
                    State = GameRuntimeState.NotInstalled,
                    LocalVersion = null,
                    LatestVersion = version.LatestVersion,
                    DownloadSize = 1_200_000_000L,
                    Message = Loc.T("Oyun kurulu değil — indirilecek (demo)")
                };
            return new UpdateStatus
            {
                State = GameRuntimeState.Ready,
                LocalVersion = record.Version,
                LatestVersion = version.LatestVersion,
                Message = Loc.T("Oyun kurulu (demo)")
            };
        }

        // Gerçek mod: manifest URL'inden sürüm + indirme boyutu.
        var latest = version.LatestVersion;
        long size = 0; // güncellemede indirilecek boyut — bekleyen yamaların toplamı; yoksa arşiv boyutu
        long baseSize = 0; // tam kurulum arşivi (base) boyutu
        long installSize = 0; // ilk kurulumda indirilecek toplam boyut
        try
        {
            // An empty ManifestUrl throws inside FetchManifestAsync and is caught below like any
            // other failure.
            var m = await FetchManifestAsync(game, ct);
            if (m is not null)
            {
                if (!string.IsNullOrWhiteSpace(m.Version))
                    latest = m.Version;
                size = m.ArchiveSize;
                baseSize = m.BaseSize;
                // Patches without a URL are dropped here, the same filter UpdateAsync applies when
                // building its steps.
                var chain = m.Patches.Where(p => !string.IsNullOrWhiteSpace(p.Url)).ToList();
                if (chain.Count > 0)
                {
                    // The last patch's version, when set, overrides the manifest's own version
                    // field.
                    if (!string.IsNullOrWhiteSpace(chain[^1].Version)) latest = chain[^1].Version;
                    // Example: patches 1.1 (50), 1.2 (30) and 1.3 (20) with local version 1.1 give
                    // 30 + 20 = 50. With an unknown or unmatched local version all three are
                    // counted, giving 100.
                    size = PendingPatches(chain, record?.Version).Sum(p => p.Size);
                    // A fresh install downloads the base plus every patch, e.g. base 1000 +
                    // patches 100 = 1100.
                    installSize = baseSize +
                        chain.Sum(p => p.Size);
                }
                else installSize = baseSize > 0 ? baseSize + size : size;
            }
        }
        catch
        {
            // Boyut yalnız bir ipucu; manifest alınamazsa ya da ayrıştırılamazsa
            // sürüm kontrolü yine de yürür.
        }

        var installed = record is not null && Directory.Exists(record.Dir);
        // A blank or "—" latest value means the version is unknown, so an installed game is
        // reported as Ready with its own version rather than as outdated.
        var known = !string.IsNullOrWhiteSpace(latest) && latest.Trim() != "—";

        if (!installed)
            return new UpdateStatus
            {
                State = GameRuntimeState.NotInstalled,
                LocalVersion = null,
                LatestVersion = latest,
                DownloadSize = installSize,
                Message = Loc.T("Oyun kurulu değil — indirilecek")
            };

        // Any difference counts as an update, not only a newer version, and the comparison ignores
        // case. The record! operator holds because installed was true.
        if (known && !string.Equals(record!.Version, latest, StringComparison.OrdinalIgnoreCase))
            return new UpdateStatus
            {
                State = GameRuntimeState.UpdateAvailable,
                LocalVersion = record.Version,
                LatestVersion = latest,
                DownloadSize = size,
                Message = string.Format(Loc.T("Güncelleme mevcut: {0} → {1}"), record.Version, latest)
            };

        return new UpdateStatus
        {
            State = GameRuntimeState.Ready,
            LocalVersion = record!.Version,
            LatestVersion = known ? latest : record.Version,
            Message = Loc.T("Oyun güncel")
        };
    }

    /// <summary>
    /// Installs or updates into installDir and records the resulting version. Throws when
    /// installDir is blank or the manifest is unavailable. Progress runs from 0 to 100 across all
    /// steps and ends with a 100% completion report.
    /// </summary>
    public async Task UpdateAsync(GameDefinition game, string installDir,
                                  GameVersionInfo version,
                                  IProgress<UpdateProgress> progress,
                                  CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(installDir))
            throw new InvalidOperationException("Kurulum klasörü belirlenmedi.");

        if (demoMode)
        {
            await SimulateAsync(progress, ct);
            // Demo mode writes the record with the caller's version and creates no files.
            store.Set(game.StoreKey, installDir, version.LatestVersion);
            return;
        }

        // Gerçek mod: manifest indir. Yeni kurulumda önce temel arşiv, ardından yama zinciri;
        // yama yoksa tam arşiv tek adım olarak kurulur.
        var manifest = await FetchManifestAsync(game, ct)
            ?? throw new InvalidOperationException("Sunucudan sürüm bilgisi (manifest) alınamadı.");
        // The target folder must exist before any step writes into it.
        Directory.CreateDirectory(installDir);

        var record = store.Get(game.StoreKey);
        // A missing record or a vanished directory counts as a fresh install, which applies every
        // patch instead of only the pending ones.
        var fresh = record is null || !Directory.Exists(record.Dir);
        var hasBase = !string.IsNullOrWhiteSpace(manifest.BaseUrl);
        var patches = manifest.Patches.Where(p => !string.IsNullOrWhiteSpace(p.Url)).ToList();
        // Without patches, the full archive is wrapped as a one-entry chain so the same archive
        // path installs it under the manifest's version.
        if (patches.Count == 0 && !string.IsNullOrWhiteSpace(manifest.ArchiveUrl))
            patches.Add(new PatchEntry { Version = manifest.Version, Url = manifest.ArchiveUrl,
                                         Size = manifest.ArchiveSize, Sha256 = manifest.ArchiveSha256 });
        // On an update whose local version is already the last patch, steps is empty and no patch
        // is downloaded.
        var steps = fresh ? patches : PendingPatches(patches, record?.Version);

        var segments = new List<(string Url, string Sha256, string Label, long Size)>();
        // Only fresh installs get the base archive first; updates extract patches over the
        // existing files.
        if (fresh & hasBase)
            segments.Add((manifest.BaseUrl, manifest.BaseSha256,
                Loc.T("Oyun indiriliyor"), manifest.BaseSize));
        foreach (var p in steps)
            segments.Add((p.Url, p.Sha256,
                string.IsNullOrWhiteSpace(p.Version) ? Loc.T("Yama indiriliyor") : string.Format(Loc.T("Yama {0} indiriliyor"), p.Version),
                p.Size));
        // When no archive step remains, the per-file list is used if present. The throw fires only
        // when the manifest has no patches, no full archive, no base and no files.
        if (segments.Count > 0)
        {
            // Adım payı: tüm boyutlar biliniyorsa boyuta göre, değilse eşit paylara bölünür.
            var knownTotal = segments.Sum(s => s.Size);
            // Size weighting needs every size to be positive; one unknown size falls back to equal
            // shares. Example: sizes 600 and 400 give slices 0–60 and 60–100, while three unsized
            // steps give 0–33.3, 33.3–66.7 and 66.7–100.
            var weighted = knownTotal > 0 && segments.All(s => s.Size > 0);
            var pos = 0.0;
            for (var i = 0; i < segments.Count; i++)
            {
                // The last step always ends at exactly 100, so floating-point rounding can't leave
                // the bar short.
                var next = i == segments.Count - 1 ? 100.0
                    : pos + (weighted ? segments[i].Size * 100.0 / knownTotal : 100.0 / segments.Count);
                // Each step gets its own temp package name built from the game code and the step
                // index.
                await InstallFromArchiveAsync(segments[i].Url, segments[i].Sha256, segments[i].Label,
                    installDir, $"{game.Code}-{i}", progress, pos, next, ct);
                pos = next;
            }
        }
        else if (manifest.Files.Count > 0)
            await InstallFromFilesAsync(manifest, installDir, progress, ct);
        else if (patches.Count == 0 && !hasBase)
            throw new InvalidOperationException("Manifest ne arşiv ne de dosya listesi içeriyor.");

        // Kurulan sürüm, CheckAsync'in "en son" dediğiyle aynı: son yamanın sürümü, yoksa manifest'inki.
        var installed = patches.Count > 0 && !string.IsNullOrWhiteSpace(patches[^1].Version) ? patches[^1].Version
            : string.IsNullOrWhiteSpace(manifest.Version) ? version.LatestVersion : manifest.Version;
        // A failed version.txt write is ignored; the store record below is what CheckAsync reads.
        try { File.WriteAllText(Path.Combine(installDir, "version.txt"), installed); }
        catch { /* sürüm dosyası en iyi çaba */ }

        // Written last, so a failed or cancelled step leaves the previous record in place and the
        // next check still reports the old version.
        store.Set(game.StoreKey, installDir, installed);
        progress.Report(new UpdateProgress { Percent = 100, Status = Loc.T("Kurulum tamamlandı") });
    }

    /// <summary>Yerel kurulu sürümden sonraki yamaları döndürür. Eşleşme bulunmazsa
    /// tüm zinciri döndürür.</summary>
    private static List<PatchEntry> PendingPatches(List<PatchEntry> patches, string? localVersion)
    {
        // A blank local version can't be matched, so the whole chain is pending.
        if (string.IsNullOrWhiteSpace(localVersion)) return patches;
        // FindLastIndex takes the latest occurrence if a version repeats. Example: chain 1.0, 1.1,
        // 1.2 with local 1.1 gives idx 1 and returns [1.2]; local 0.9 gives -1 and returns all
        // three.
        var idx = patches.FindLastIndex(p => string.Equals(p.Version, localVersion, StringComparison.OrdinalIgnoreCase));
        return idx < 0 ? patches : patches.Skip(idx + 1).ToList();
    }

    // ----- Yardımcılar -----

    /// <summary>Oyuna ait manifest JSON'ı indirip çözer.</summary>
    private async Task<FileManifest?> FetchManifestAsync(GameDefinition game, CancellationToken ct)
    {
        // Checked before any network call.
        if (string.IsNullOrWhiteSpace(game.ManifestUrl))
            throw new InvalidOperationException("Manifest URL yapılandırılmamış (appsettings.json).");

        var json = await http.GetStringAsync(game.ManifestUrl, ct);
        // A JSON body of null deserializes to null, which UpdateAsync turns into an exception and
        // CheckAsync treats as no manifest.
        return JsonSerializer.Deserialize<FileManifest>(json, JsonOpts);
    }

    /// <summary>Arşivi indirip sağlama toplamını doğrular ve hedef klasöre açar.
    /// İlerleme [pctFrom, pctTo] aralığına ölçeklenir.</summary>
    private async Task InstallFromArchiveAsync(string url, string? sha256, string statusLabel,
                                               string installDir, string pkgName,
                                               IProgress<UpdateProgress> progress,
                                               double pctFrom, double pctTo, CancellationToken ct)
    {
        // Download fills the first 60% of the step's slice and extraction the rest. Example: slice
        // 40–90 gives pctMid = 40 + 50 × 0.6 = 70.
        var pctMid = pctFrom + (pctTo - pctFrom) * DownloadShare;
        // Maps download progress from 0–100 onto pctFrom–pctMid.
        double scaleDownload(double p) => pctFrom + (pctMid - pctFrom) * p / 100.0;

        // Arşiv geçici dizine iner, bütünlüğü doğrulanır, sonra açılır; indirilen geçici
        // dosya açıldıktan ya da iş yarıda kaldıktan sonra silinir (geçici dizin küçük tutulur).
        var tmp = Path.Combine(Path.GetTempPath(), "TorsarioGames");
        Directory.CreateDirectory(tmp);
        // Every step reuses the shared temp folder; only the package file name differs.
        var pkg = Path.Combine(tmp, SafeName(pkgName) + ".pkg");

        try
        {
            // ResponseHeadersRead streams the body instead of buffering it, so large archives are
            // copied to disk in 1 MiB chunks.
            using (var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                resp.EnsureSuccessStatusCode();
                // Without a Content-Length header, total is 0 and the percentage stays at the
                // slice start while the byte count still rises.
                var total = resp.Content.Headers.ContentLength ?? 0;
                await using var src = await resp.Content.ReadAsStreamAsync(ct);
                await using var dst = new FileStream(pkg, FileMode.Create, FileAccess.Write, FileShare.None);
                var buffer = new byte[1 << 20];
                long done = 0;
                int read;
                while ((read = await src.ReadAsync(buffer, ct)) > 0)
                {
                    await dst.WriteAsync(buffer.AsMemory(0, read), ct);
                    done += read;
                    // Capped at 99 so the bar reaches pctMid only after the hash check passes.
                    var p = total > 0 ? Math.Min(99.0, done * 100.0 / total) : 0;
                    progress.Report(new UpdateProgress { Percent = scaleDownload(p), Status = statusLabel,
                                                         BytesReceived = done, TotalBytes = total });
                }
            }

            // The hash is checked only when the manifest supplies one. The comparison ignores case
            // because ComputeSha256Async returns uppercase hex.
            if (!string.IsNullOrWhiteSpace(sha256))
            {
                var actual = await ComputeSha256Async(pkg, ct);
                if (!string.Equals(actual, sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("İndirilen dosya doğrulanamadı (sha256 uyuşmuyor).");
            }

            progress.Report(new UpdateProgress { Percent = pctMid, Status = Loc.T("Dosyalar çıkarılıyor...") });
            // The temp package is deleted in the finally block whether extraction succeeds or
            // throws.
            ExtractArchive(pkg, installDir, progress, pctMid, pctTo, ct);
        }
        finally { try { File.Delete(pkg); } catch { } }
    }

    /// <summary>
    /// Replaces every invalid file-name character with '_' and falls back to "game" when the result
    /// is blank.
    /// </summary>
    private static string SafeName(string s)
    {
        foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return string.IsNullOrWhiteSpace(s) ? "game" : s;
    }

    /// <summary>Arşivi SharpCompress ile açar.</summary>
    private static void ExtractArchive(string archivePath, string destDir,
                                       IProgress<UpdateProgress> progress,
                                       double pctFrom, double pctTo, CancellationToken ct)
    {
        // ArchiveFactory.Open detects the format from the file. File entries are counted first so
        // progress can show n of total.
        using var archive = ArchiveFactory.Open(archivePath);
        var entryCount = archive.Entries.Count(e => !e.IsDirectory);
        var extracted = 0;
        // ExtractFullPath keeps the archive's folders, and Overwrite lets a patch replace files
        // written by earlier steps.
        var opts = new ExtractionOptions { ExtractFullPath = true, Overwrite = true };
        using var reader = archive.ExtractAllEntries();
        while (reader.MoveToNextEntry())
        {
            ct.ThrowIfCancellationRequested();
            if (reader.Entry.IsDirectory) continue;
            // Each entry key is resolved against destDir before writing; ResolveInside throws if
            // the key lands outside, which aborts the extraction.
            if (reader.Entry.Key is { } key)
                ResolveInside(destDir, key.Replace('/', Path.DirectorySeparatorChar));
            reader.WriteEntryToDirectory(destDir, opts);
            extracted++;
            // An archive with no file entries reports 100 at once.
            var p = entryCount > 0 ? Math.Min(100.0, extracted * 100.0 / entryCount) : 100.0;
            progress.Report(new UpdateProgress { Percent = pctFrom + (pctTo - pctFrom) * p / 100.0,
                                                 Status = string.Format(Loc.T("Çıkarılıyor ({0}/{1})"), extracted, entryCount) });
        }
    }

    /// <summary>Dosya bazlı manifest (path/url/sha256) ile kurulum — arşiv adımı yokken
    /// kullanılan yedek yöntem.</summary>
    private async Task InstallFromFilesAsync(FileManifest manifest, string installDir,
                                             IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        // Non-positive sizes add nothing, so when no sizes are known the percentage stays at 0.
        var total = manifest.Files.Sum(f => f.Size > 0 ? f.Size : 0);
        long done = 0;

        foreach (var entry in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            // Each manifest path must resolve inside installDir, or the install stops with an
            // exception.
            var target = ResolveInside(installDir, entry.Path.Replace('/', Path.DirectorySeparatorChar));
            var dir = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            using var resp = await http.GetAsync(entry.Url, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();
            await using var src = await resp.Content.ReadAsStreamAsync(ct);
            // The write stream is disposed before hashing, so the file is flushed and unlocked
            // when it is reopened.
            await using (var dst = File.Create(target))
            {
                var buffer = new byte[1 << 20];
                int read;
                while ((read = await src.ReadAsync(buffer, ct)) > 0)
                {
                    await dst.WriteAsync(buffer.AsMemory(0, read), ct);
                    done += read;
                    // Unlike the archive steps, this progress spans the whole 0–100 range with no
                    // slicing.
                    var p = total > 0 ? Math.Min(100.0, done * 100.0 / total) : 0;
                    progress.Report(new UpdateProgress { Percent = p,
                                                         Status = string.Format(Loc.T("İndiriliyor: {0}"), entry.Path),
                                                         BytesReceived = done, TotalBytes = total });
                }
            }

            // A mismatch throws after the file is written; files downloaded earlier stay in place.
            if (!string.IsNullOrWhiteSpace(entry.Sha256))
            {
                var actual = await ComputeSha256Async(target, ct);
                if (!string.Equals(actual, entry.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Dosya doğrulanamadı: " + entry.Path);
            }
        }
    }

    /// <summary>Demo Mod: sahte indirme — gerçek download/dosya yok.</summary>
    private static async Task SimulateAsync(IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        // Steps of 2 give 51 reports from 0 to 100, about 2.8 seconds at 55 ms each.
        for (var p = 0; p <= 100; p += 2)
        {
            ct.ThrowIfCancellationRequested();
            await Task.Delay(55, ct);
            var received = (long)(1_200_000_000L * (p / 100.0));
            progress.Report(new UpdateProgress
            {
                Percent = p,
                Status = p < 100 ? string.Format(Loc.T("Dosyalar indiriliyor... %{0}"), p) : Loc.T("Kurulum tamamlandı"),
                BytesReceived = received,
                TotalBytes = 1_200_000_000L
            });
        }
    }

    /// <summary>Göreli yolu temel klasöre bağlar; sonuç klasörün dışına çıkarsa hata verir.</summary>
    internal static string ResolveInside(string baseDir, string relative)
    {
        // Both paths are normalized so ".." segments collapse before the comparison. Example: base
        // C:\g with "..\x" gives C:\x, which doesn't start with "C:\g\" and throws.
        var root = Path.GetFullPath(baseDir);
        // The trailing separator stops a sibling such as C:\games2 from counting as inside
        // C:\games.
        var rootWithSep = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(root, relative));
        if (!full.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Geçersiz dosya yolu: " + relative);
        return full;
    }

    private static async Task<string> ComputeSha256Async(string path, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        using var sha = SHA256.Create();
        var hash = await sha.ComputeHashAsync(stream, ct);
        // Produces uppercase hex with no separators.
        return Convert.ToHexString(hash);
    }
}
