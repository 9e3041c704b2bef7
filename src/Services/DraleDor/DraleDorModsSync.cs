/*
 * Brings the game's mods folder in line with a manifest published by a server before launch.
 * SyncAsync picks the download source, fetches manifest.json and checks it with ParseManifest, and
 * stops early when the manifest digest equals the one stored in the local marker file. Otherwise
 * it checks each listed file against the marker or a fresh SHA-256 and downloads missing or
 * changed files through DownloadAsync into ".part" files. Each download is verified and moved into
 * place, files listed by the old marker but absent from the new manifest are deleted, and the
 * marker is rewritten. The marker is written only after every download succeeds, so an interrupted
 * run keeps the old digest and the next run checks the files again.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Launcher.Services.DraleDor;

/// <summary>
/// Синхронизация модов сервера: сервер отдаёт манифест и файлы по адресу из MODS_SERVER
/// (или по адресу игры), лаунчер сравнивает по SHA-256 и докачивает только то, чего нет.
/// </summary>
public sealed class DraleDorModsSync
{
    private readonly HttpClient _http;
    /// <summary>
    /// Holds mods-sources.txt and is the log destination passed to DraleDorEnvironment.Log.
    /// </summary>
    private readonly string _dataDir;

    public DraleDorModsSync(HttpClient http, string dataDir)
    {
        _http = http;
        _dataDir = dataDir;
    }

    /// <summary>
    /// Returns a status instead of throwing when the manifest cannot be fetched. Bad manifests,
    /// missing rights, a running game, low disk space and failed downloads throw DraleDorException,
    /// and cancellation of ct propagates.
    /// </summary>
    public async Task<ModsSyncResult> SyncAsync(string gtaDir, string gameAddress, string explicitSource,
                                                IProgress<string> progress, CancellationToken ct = default)
    {
        // The progress argument may be null; the text is still logged.
        void Note(string text) { progress?.Report(text); DraleDorEnvironment.Log(_dataDir, "[mods] " + text); }

        var (host, port) = DraleDorEnvironment.ParseAddress(gameAddress);
        // The "host:port" key is what ReadKeyFile looks for at the start of a mods-sources.txt
        // line.
        var key = $"{host}:{port}";

        // Откуда качать: явный MODS_SERVER из mods-sources.txt или сервер адреса
        // (+20 = раздача модов: 31330 → 31350).
        var source = explicitSource;
        if (string.IsNullOrWhiteSpace(source))
            source = ReadKeyFile(Path.Combine(_dataDir, "mods-sources.txt"), key);
        var fallback = false;
        // When fallback is set, a failed manifest fetch means the server hosts no mods and is not
        // reported as a problem.
        if (string.IsNullOrWhiteSpace(source))
        {
            source = $"http://{host}:{port + 20}/mods";
            fallback = true;
        }
        source = source.TrimEnd('/');
        if (!Regex.IsMatch(source, @"^https?://", RegexOptions.IgnoreCase))
            throw new DraleDorException("Неверный адрес модов: " + source);

        // Манифест: список файлов, размеров и SHA-256.
        string json;
        try
        {
            // The linked source adds a 15-second limit for the manifest only. Because its timeout
            // does not cancel ct, the catch filter below treats a timeout as an unreachable
            // manifest, while a caller's cancellation still propagates.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            json = await _http.GetStringAsync(source + "/manifest.json", timeout.Token);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            if (fallback)
            {
                DraleDorEnvironment.Log(_dataDir, "[mods] у сервера нет раздачи модов (" + ex.Message + ")");
                return new ModsSyncResult(ModsSyncStatus.NoMods, 0, 0);
            }
            // По явному MODS_SERVER манифест не получен — играем со старыми модами.
            Note("Список модов не получен (" + ex.Message + ") — играем со старыми модами.");
            return new ModsSyncResult(ModsSyncStatus.ManifestUnavailable, 0, 0);
        }

        // ParseManifest throws on an unknown format, a disallowed entry or a digest mismatch, and
        // nothing here catches it.
        var (files, digest) = ParseManifest(json);
        if (files.Count == 0)
            return new ModsSyncResult(ModsSyncStatus.NoMods, 0, 0);

        var modsDir = Path.Combine(gtaDir, "mods");
        var markerPath = Path.Combine(modsDir, ".draledor-mods.json");
        var (localDigest, known) = ReadMarker(markerPath);
        // ReadMarker gives a null digest when there is no marker or it cannot be parsed, so that
        // case always goes on to a full check.
        if (string.Equals(localDigest, digest, StringComparison.OrdinalIgnoreCase))
        {
            Note($"Моды сервера на месте ({files.Count} файлов).");
            return new ModsSyncResult(ModsSyncStatus.UpToDate, files.Count, 0);
        }

        var totalBytes = files.Sum(f => f.Size);
        // The size is shown in GiB with one decimal, so 1610612736 bytes prints as "1.5".
        Note($"Моды сервера: {files.Count} файлов, {totalBytes / (1024.0 * 1024 * 1024):0.#} ГБ — проверяю, что уже есть...");

        // These checks come after the digest comparison, so an up-to-date folder needs neither
        // write access nor a closed game.
        if (!Directory.Exists(modsDir) || !DraleDorEnvironment.IsWritable(modsDir))
            throw new DraleDorException("Нет прав на папку mods игры — переустановите клиент FentelorV:MP " +
                                      "(кнопка «Играть» предложит это сама).");

        // GTA открывает файлы модов и держит их: подменить запущенной игре нельзя.
        if (DraleDorEnvironment.IsGameRunning())
            throw new DraleDorException("GTA V запущена — закройте игру: моды меняются только до её запуска.");

        // Что уже есть: быстрый путь — файл с таким размером и временем, что в маркере
        // (он пишется только после сверки SHA-256); иначе считаем хэш по месту.
        var have = new Dictionary<string, MarkerEntry>(StringComparer.Ordinal);
        var todo = new List<ModFile>();
        foreach (var f in files)
        {
            ct.ThrowIfCancellationRequested();
            var local = LocalPath(modsDir, f.Path);
            var present = File.Exists(local);
            if (present)
            {
                var fi = new FileInfo(local);
                string? sha = null;
                // The marker hash is reused only when both the size and the write time still
                // match. Otherwise the file is hashed only if its length equals the manifest size,
                // and a file of the wrong size is queued without hashing.
                if (known.TryGetValue(f.Path, out var entry) && entry.size == fi.Length &&
                    entry.ticks == fi.LastWriteTimeUtc.Ticks)
                    sha = entry.sha;
                if (sha == null && fi.Length == f.Size)
                    sha = DraleDorEnvironment.Sha256OfFile(local);
                if (string.Equals(sha, f.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    // have collects entries for the new marker, recording the file's current size
                    // and time alongside the manifest hash.
                    have[f.Path] = new MarkerEntry(fi.Length, fi.LastWriteTimeUtc.Ticks, f.Sha256);
                    continue;
                }
            }
            todo.Add(f);
        }

        var need = todo.Sum(f => f.Size);
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(gtaDir))!);
        // The requirement adds 5% and 200 MiB to the full size of the queued files, ignoring any
        // partial ".part" data. For example, 1 GiB to fetch needs about 1.25 GiB free.
        if (drive.AvailableFreeSpace < need * 1.05 + 200L * 1024 * 1024)
            throw new DraleDorException(
                $"Не хватает места на диске {drive.Name}: нужно {need / (1024.0 * 1024 * 1024):0.#} ГБ, свободно {drive.AvailableFreeSpace / (1024.0 * 1024 * 1024):0.#} ГБ.");

        // Скачиваем в .part (с докачкой после обрыва), сверяем SHA-256, ставим.
        long doneBytes = 0;
        for (var i = 0; i < todo.Count; i++)
        {
            var f = todo[i];
            var path = LocalPath(modsDir, f.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Each path segment is escaped separately so the '/' separators survive: "a b/c.rpf"
            // becomes "a%20b/c.rpf".
            var url = source + "/files/" +
                      string.Join("/", f.Path.Split('/').Select(Uri.EscapeDataString));
            var prefix = $"[{i + 1}/{todo.Count}] {f.Path}";
            // The offset is captured per iteration so the progress callback adds this file's bytes
            // to the earlier total. With need = 200 MB, before = 100 MB and 50 MB of this file
            // received, it reports 75%. need = 0 reports 100%.
            var before = doneBytes;
            await DownloadAsync(url, path + ".part", f.Sha256,
                                fileBytes => progress?.Report(
                                    $"Загрузка модов {(need > 0 ? (before + fileBytes) * 100.0 / need : 100.0):0}% — {prefix}"),
                                ct);

            // This hash is the only content check, since DownloadAsync can return on 416 without
            // reading anything. Deleting a bad ".part" makes the next run download the file again
            // from the start.
            var sha = DraleDorEnvironment.Sha256OfFile(path + ".part");
            if (!string.Equals(sha, f.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(path + ".part");
                throw new DraleDorException($"Файл {f.Path} скачан с ошибкой (SHA-256 не совпал) — нажмите «Играть» ещё раз.");
            }

            // File.Move without overwrite fails when the target exists, so the old copy is removed
            // first.
            if (File.Exists(path))
                File.Delete(path);
            File.Move(path + ".part", path);
            var movedTo = new FileInfo(path);
            have[f.Path] = new MarkerEntry(movedTo.Length, movedTo.LastWriteTimeUtc.Ticks, sha);
            // The manifest size is counted even when part of the file was resumed from an earlier
            // run.
            doneBytes += f.Size;
            DraleDorEnvironment.Log(_dataDir, $"[mods] скачан {f.Path}");
        }

        // Убираем файлы, которых больше нет у сервера (новый пак на ту же папку).
        var wanted = new HashSet<string>(files.Select(f => f.Path), StringComparer.Ordinal);
        // Only paths recorded in the previous marker are candidates, so files placed in mods by
        // other means are never deleted here.
        foreach (var stale in known.Keys.Where(k => !wanted.Contains(k)))
        {
            // Только допустимые пути внутри mods\.
            if (!IsValidModPath(stale))
                continue;
            var p = LocalPath(modsDir, stale);
            if (File.Exists(p))
            {
                File.Delete(p);
                DraleDorEnvironment.Log(_dataDir, "[mods] убран устаревший " + stale);
            }
        }

        // The marker stores only files confirmed in this run, keyed by manifest path, together
        // with the manifest digest and the source used.
        File.WriteAllText(markerPath, JsonSerializer.Serialize(
            new { version = 1, digest, source, files = have },
            new JsonSerializerOptions { WriteIndented = true }), DraleDorEnvironment.Utf8NoBom);

        Note($"Моды сервера установлены: скачано {todo.Count} файлов, {doneBytes / (1024.0 * 1024):0.#} МБ.");

        // Без OpenIV.asi в корне игры моды сервера не загрузятся.
        if (!File.Exists(Path.Combine(gtaDir, "OpenIV.asi")))
            throw new DraleDorException(
                "Чтобы игра увидела моды сервера, нужен OpenIV.asi:\n" +
                "1) скачайте OpenIV с официального сайта openiv.com и установите;\n" +
                "2) в OpenIV: Tools → ASI Manager → OpenIV.asi → Install (ASI Loader уже стоит — его ставит FentelorV:MP);\n" +
                "3) нажмите «Играть» ещё раз.");

        return new ModsSyncResult(ModsSyncStatus.Updated, files.Count, doneBytes);
    }

    // ---------- манифест и маркер ----------

    private sealed record ModFile(string Path, long Size, string Sha256);

    /// <summary>
    /// Only format 1 is accepted. An entry missing "path", "size" or "sha256" makes GetProperty
    /// throw rather than raising DraleDorException.
    /// </summary>
    private static (List<ModFile> Files, string Digest) ParseManifest(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (!root.TryGetProperty("format", out var fmt) || fmt.ValueKind != JsonValueKind.Number ||
            !fmt.TryGetInt32(out var format) || format != 1)
            throw new DraleDorException("Список модов в неизвестном формате — обновите лаунчер.");
        var digest = root.TryGetProperty("digest", out var dg) ? dg.GetString() ?? "" : "";
        var files = new List<ModFile>();
        var signed = new List<string>();
        if (root.TryGetProperty("files", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var el in arr.EnumerateArray())
            {
                var path = el.GetProperty("path").GetString() ?? "";
                var size = el.GetProperty("size").GetInt64();
                // The hash is lowercased before matching, so uppercase hex from the server is
                // accepted and compared consistently later.
                var sha = (el.GetProperty("sha256").GetString() ?? "").ToLowerInvariant();
                if (!IsValidModPath(path) || size < 0 || !Regex.IsMatch(sha, @"^[0-9a-f]{64}$"))
                    throw new DraleDorException($"Сервер прислал недопустимый файл «{path}» — моды не установлены (защита от чужого кода).");
                files.Add(new ModFile(path, size, sha));
                // Each entry contributes one line such as "a.rpf\t10\t<sha>\n". Sorting these
                // lines makes the digest independent of the order in the manifest, so even an
                // empty list must carry a matching digest.
                signed.Add($"{path}\t{size}\t{sha}\n");
            }
        // Целостность списка: отпечаток = SHA-256 (UTF-8) строк «путь\tразмер\tsha»,
        // отсортированных в порядке Ordinal.
        signed.Sort(StringComparer.Ordinal);
        var local = DraleDorEnvironment.Sha256Hex(Encoding.UTF8.GetBytes(string.Concat(signed)));
        if (!string.Equals(local, digest, StringComparison.OrdinalIgnoreCase))
            throw new DraleDorException("Список модов повреждён (отпечаток не совпал) — моды не установлены.");
        return (files, digest);
    }

    // Допустимые расширения файлов модов: сервер не должен отдавать исполняемый код.
    private static readonly HashSet<string> AllowedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".rpf", ".ytd", ".ydr", ".ydd", ".yft", ".ybn", ".ymap", ".ytyp", ".ymt", ".ymf",
        ".ycd", ".ynv", ".ynd", ".ypt", ".ypdb", ".yld", ".ysc", ".awc", ".rel", ".gxt2",
        ".meta", ".xml", ".dat", ".dat151", ".dat54", ".dat4", ".dat22", ".dat10", ".nametable",
        ".txt", ".json", ".ide", ".ipl", ".cut", ".png", ".jpg"
    };

    /// <summary>
    /// Rejecting ':' rules out drive letters and alternate streams, and rejecting '\' forces '/' as
    /// the only separator; control and wildcard characters are rejected too.
    /// </summary>
    private static readonly Regex BadPathChars = new(@"[\x00-\x1f\\:*?""<>|]", RegexOptions.Compiled);

    /// <summary>
    /// Used both for manifest entries and for stale marker keys before anything is written or
    /// deleted.
    /// </summary>
    private static bool IsValidModPath(string? p)
    {
        // Путь в манифесте — только внутри mods\; '/'-компоненты без absolute/drive/UNC/traversal.
        if (string.IsNullOrEmpty(p) || p.Length > 240 || p.StartsWith('/') || p.EndsWith('/'))
            return false;
        if (BadPathChars.IsMatch(p))
            return false;
        foreach (var part in p.Split('/'))
        {
            // `.` / `..` и хвостовые точка/пробел (Win normalization) отбрасываются.
            if (part.Length == 0 || part is "." or ".." || part.EndsWith('.') || part.EndsWith(' '))
                return false;
        }
        // Path.GetExtension takes only the last suffix, so "x.tar.rpf" passes as ".rpf", while a
        // name with no extension yields "" and fails.
        return AllowedExtensions.Contains(Path.GetExtension(p));
    }

    /// <summary>
    /// Performs no checks itself; every caller passes a path already accepted by IsValidModPath.
    /// </summary>
    private static string LocalPath(string modsDir, string modPath) =>
        Path.Combine(modsDir, modPath.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>
    /// The lowercase member names become the JSON property names "size", "ticks" and "sha" that
    /// ReadMarker reads back.
    /// </summary>
    private sealed record MarkerEntry(long size, long ticks, string sha);

    /// <summary>
    /// On a parse error the digest becomes null, forcing a full check, but entries read before the
    /// failure remain and still take part in stale deletion.
    /// </summary>
    private static (string? Digest, Dictionary<string, MarkerEntry> Files) ReadMarker(string markerPath)
    {
        var files = new Dictionary<string, MarkerEntry>(StringComparer.Ordinal);
        if (!File.Exists(markerPath))
            return (null, files);
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(markerPath));
            var root = doc.RootElement;
            string? digest = root.TryGetProperty("digest", out var dg) ? dg.GetString() : null;
            if (root.TryGetProperty("files", out var fs) && fs.ValueKind == JsonValueKind.Object)
                foreach (var el in fs.EnumerateObject())
                {
                    var v = el.Value;
                    if (v.TryGetProperty("size", out var s) && v.TryGetProperty("ticks", out var t) &&
                        v.TryGetProperty("sha", out var h))
                        files[el.Name] = new MarkerEntry(s.GetInt64(), t.GetInt64(), h.GetString() ?? "");
                }
            return (digest, files);
        }
        catch { return (null, files); }
    }

    private static string? ReadKeyFile(string path, string key)
    {
        if (!File.Exists(path))
            return null;
        var rx = new Regex(@"^\s*" + Regex.Escape(key) + @"\s*=\s*(\S+)");
        foreach (var line in File.ReadAllLines(path))
        {
            var m = rx.Match(line);
            if (m.Success)
                return m.Groups[1].Value;
        }
        return null;
    }

    // ---------- скачивание ----------

    // Докачка: запрос с Range: bytes=<have>- и If-Range по ETag (SHA-256);
    // сервер 206 — дописываем, 200 — файла нет или он подменён, 416 — .part уже целый.
    // После обрыва докачка идёт с того места, где оборвалась.
    private async Task DownloadAsync(string url, string partPath, string sha,
                                     Action<long> onBytes, CancellationToken ct)
    {
        // Waits between attempts grow as 2, 4, ... 14 seconds.
        const int attempts = 8;
        for (var attempt = 1; attempt <= attempts; attempt++)
        {
            // The length is read again on every attempt, so a retry resumes from whatever the
            // previous attempt wrote.
            var haveBytes = File.Exists(partPath) ? new FileInfo(partPath).Length : 0;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.UserAgent.ParseAdd("DraleDor-mods");
                if (haveBytes > 0)
                {
                    req.Headers.Range = new RangeHeaderValue(haveBytes, null);
                    // The file hash doubles as the ETag. If the server holds a different file it
                    // answers 200 with the full body, and Create then truncates the ".part".
                    req.Headers.IfRange = new RangeConditionHeaderValue(new EntityTagHeaderValue("\"" + sha + "\""));
                }
                using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                // With 416 the existing ".part" is kept as it is, and the caller's hash check
                // decides whether it is complete.
                if (resp.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                    return;
                if ((int)resp.StatusCode >= 400)
                {
                    // Only 503 is retried; other 4xx/5xx codes abort the whole sync through
                    // DraleDorException, which the retry filter rethrows untouched.
                    if (resp.StatusCode != HttpStatusCode.ServiceUnavailable)
                        throw new DraleDorException($"Не скачан {url}: сервер ответил {(int)resp.StatusCode}.");
                    throw new HttpRequestException("503");
                }

                // A 200 reply to a Range request means the server ignored the range, so writing
                // restarts at byte zero.
                var append = haveBytes > 0 && resp.StatusCode == HttpStatusCode.PartialContent;
                var start = append ? haveBytes : 0;
                var expected = resp.Content.Headers.ContentLength;
                await using var net = await resp.Content.ReadAsStreamAsync(ct);
                await using var fs = new FileStream(partPath,
                    append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None,
                    64 * 1024, useAsync: true);
                var buffer = new byte[64 * 1024];
                long written = 0, lastReport = 0;
                int read;
                while ((read = await net.ReadAsync(buffer, ct)) > 0)
                {
                    await fs.WriteAsync(buffer.AsMemory(0, read), ct);
                    written += read;
                    // Progress is reported about once per MiB of data written, plus once at the
                    // end.
                    if (written - lastReport >= 1024 * 1024)
                    {
                        lastReport = written;
                        onBytes(start + written);
                    }
                }
                // A body shorter than Content-Length goes to the retry path, which resumes from
                // the bytes already written.
                if (expected.HasValue && written < expected.Value)
                    throw new IOException("поток закрылся раньше конца файла");
                onBytes(start + written);
                return;
            }
            catch (DraleDorException) { throw; }
            catch (Exception ex) when (!ct.IsCancellationRequested && attempt < attempts)
            {
                DraleDorEnvironment.Log(_dataDir, $"[mods] связь оборвалась ({ex.Message}) — докачиваю, попытка {attempt + 1} из {attempts}");
                // The delay also observes ct, so cancelling during the wait ends the download at
                // once.
                await Task.Delay(TimeSpan.FromSeconds(attempt * 2), ct);
            }
        }
        throw new DraleDorException("Связь с сервером модов рвётся — повторите позже.");
    }
}
