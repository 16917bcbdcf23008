/*
 * Downloads a file set described by a remote JSON manifest into a local client folder and reports
 * every step as KEY=value lines on standard output. Main resolves the target folder, fetches and
 * parses the manifest, and then handles the entries one at a time in manifest order. Each entry is
 * skipped when the local copy already matches its size and hash, and otherwise streamed to a
 * temporary file, verified and moved into place, with retries. A single running byte counter,
 * owned by Main and reached through two delegates, drives the progress output. The exit code is 0
 * on success and 1 on any exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

/// <summary>
/// One manifest entry. ParseManifest fills it by hand from several accepted key spellings, so these
/// property names do not need to match the JSON. A size of 0 or an empty sha256 turns off that
/// check.
/// </summary>
public class FileEntry
{
    public string path { get; set; } = "";
    public long size { get; set; }
    public string sha256 { get; set; } = "";
}

public static class Program
{
    /// <summary>
    /// The environment variable, when set, replaces the default base, and ManifestUrl below is
    /// fixed from it once at type initialisation.
    /// </summary>
    private static readonly string BaseUrl = Environment.GetEnvironmentVariable("BRIREDOR_BASE_URL") ?? "https://www.briredor.com/client";
    private static readonly string ManifestUrl = BaseUrl + "/manifest.json";
    private const int TimeoutMinutes = 120;
    private const int RetryCount = 5;
    /// <summary>
    /// 1 MiB, used both as the FileStream buffer and as the read buffer in DownloadWithRetry.
    /// </summary>
    private const int BufferSize = 1024 * 1024;

    public static async Task<int> Main(string[] args)
    {
        try
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;

            // Checked before the target is resolved, so a self-test creates no folder and makes no
            // network request.
            if (args.Any(x => x.Equals("--self-test", StringComparison.OrdinalIgnoreCase)))
            {
                Console.WriteLine("UPDATERCORE_V2_STANDALONE=OK");
                Console.WriteLine("UPDATERCORE_TIMEOUT_MINUTES=" + TimeoutMinutes);
                Console.WriteLine("UPDATERCORE_SELFTEST=OK");
                return 0;
            }

            var target = GetTarget(args);
            Directory.CreateDirectory(target);

            Console.WriteLine("UPDATERCORE_V2_STANDALONE=OK");
            Console.WriteLine("TARGET=" + target);
            Console.WriteLine("MANIFEST=" + ManifestUrl);
            Console.WriteLine("BASEURL=" + BaseUrl);
            Console.WriteLine("TIMEOUT_MINUTES=" + TimeoutMinutes);
            Console.WriteLine("RETRY_COUNT=" + RetryCount);

            using var http = BuildHttp();

            var manifestText = await http.GetStringAsync(ManifestUrl);
            var files = ParseManifest(manifestText);

            // An unreadable manifest shape also lands here, because ParseManifest returns an empty
            // list for it, so the run exits with code 1.
            if (files.Count < 1)
                throw new Exception("Manifest sem arquivos.");

            // Negative sizes are clamped out of the total, and entries without a size add nothing,
            // so the reported byte progress only covers known sizes.
            var totalBytes = files.Sum(x => Math.Max(0L, x.size));
            long doneBytes = 0;

            var index = 0;
            var downloaded = 0;
            var skipped = 0;

            Console.WriteLine("FILES_TOTAL=" + files.Count);
            Console.WriteLine("BYTES_TOTAL=" + totalBytes);

            foreach (var item in files)
            {
                index++;

                var rel = SafeRel(item.path);
                var dst = Path.Combine(target, rel.Replace('/', Path.DirectorySeparatorChar));
                // Creates any subfolders named in the manifest path before the file is checked or
                // written.
                Directory.CreateDirectory(Path.GetDirectoryName(dst) ?? target);

                if (IsValid(dst, item))
                {
                    skipped++;
                    doneBytes += item.size;
                    Console.WriteLine("FILE_SKIP=" + rel);
                    Console.WriteLine("PROGRESS_FILES=" + index + "/" + files.Count);
                    continue;
                }

                // Each segment is escaped separately so the slashes stay separators, for example
                // "data/my file.bin" becomes "data/my%20file.bin".
                var url =
                    BaseUrl.TrimEnd('/') + "/" +
                    string.Join("/", rel.Split('/').Select(Uri.EscapeDataString));

                await DownloadWithRetry(
                    http,
                    url,
                    dst,
                    item,
                    rel,
                    index,
                    files.Count,
                    totalBytes,
                    v => doneBytes += v,
                    () => doneBytes
                );

                downloaded++;
            }

            Console.WriteLine("FILES_DOWNLOADED=" + downloaded);
            Console.WriteLine("FILES_SKIPPED=" + skipped);
            Console.WriteLine("RESULTADO=OK_UPDATE_COMPLETO");
            Console.WriteLine("UPDATE_CLIENTE=BAIXOU");

            return 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine("ERROR_FATAL=" + ex.Message);
            Console.WriteLine("ERROR_TYPE=" + ex.GetType().FullName);
            return 1;
        }
    }

    private static string GetTarget(string[] args)
    {
        // The first argument wins: either a recognised flag followed by any value, taken as given,
        // or a bare argument that LooksPath accepts. Only after that does it fall back to the
        // environment variable, then a Client folder beside the executable.
        for (int i = 0; i < args.Length; i++)
        {
            var a = args[i].Trim().Trim('"');

            if (a.Equals("--target", StringComparison.OrdinalIgnoreCase) ||
                a.Equals("/target", StringComparison.OrdinalIgnoreCase) ||
                a.Equals("--dir", StringComparison.OrdinalIgnoreCase) ||
                a.Equals("/dir", StringComparison.OrdinalIgnoreCase) ||
                a.Equals("--client-root", StringComparison.OrdinalIgnoreCase))
            {
                if (i + 1 < args.Length)
                    return Path.GetFullPath(args[i + 1].Trim().Trim('"'));
            }

            if (LooksPath(a))
                return Path.GetFullPath(a);
        }

        var env = Environment.GetEnvironmentVariable("BRIREDOR_CLIENT_ROOT") ?? "";
        if (LooksPath(env))
            return Path.GetFullPath(env);

        return Path.Combine(AppContext.BaseDirectory, "Client");
    }

    /// <summary>
    /// A value counts as a path only if it is rooted or contains a slash or backslash, and never if
    /// it looks like a URL. So "Client" is rejected while "./Client" is accepted.
    /// </summary>
    private static bool LooksPath(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        value = value.Trim().Trim('"');

        if (value.Contains("://"))
            return false;

        return Path.IsPathRooted(value) ||
               value.Contains("\\") ||
               value.Contains("/");
    }

    private static HttpClient BuildHttp()
    {
        // With automatic decompression the bytes written to disk are the decoded content, and
        // those are what the size and hash checks compare against.
        var handler = new HttpClientHandler
        {
            AutomaticDecompression =
                System.Net.DecompressionMethods.GZip |
                System.Net.DecompressionMethods.Deflate |
                System.Net.DecompressionMethods.Brotli
        };

        var http = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromMinutes(TimeoutMinutes)
        };

        http.DefaultRequestHeaders.UserAgent.ParseAdd("BrireDor-UpdaterCoreV2/1.0");

        return http;
    }

    private static async Task DownloadWithRetry(
        HttpClient http,
        string url,
        string dst,
        FileEntry f,
        string rel,
        int index,
        int total,
        long totalBytes,
        Action<long> addDone,
        Func<long> getDone)
    {
        Exception last = null;

        // Five attempts, each waiting 5 times its attempt number in seconds after a failure. A
        // file that keeps failing therefore waits 5+10+15+20+25 = 75 seconds before the final
        // exception, the last wait coming after the fifth attempt.
        for (int attempt = 1; attempt <= RetryCount; attempt++)
        {
            // The download goes to a side file and replaces dst only after verification, so an
            // interrupted or corrupt transfer never overwrites a good copy.
            var tmp = dst + ".download";
            // Snapshot of the shared counter, used to roll back this attempt's bytes if it fails.
            var doneBefore = getDone();

            try
            {
                if (File.Exists(tmp))
                    File.Delete(tmp);

                Console.WriteLine("FILE_DOWNLOAD=" + rel);
                Console.WriteLine("FILE_INDEX=" + index + "/" + total);
                Console.WriteLine("FILE_ATTEMPT=" + attempt);

                // ResponseHeadersRead returns once the headers arrive, so the body is streamed in
                // chunks rather than buffered whole in memory.
                using var res = await http.GetAsync(
                    url,
                    HttpCompletionOption.ResponseHeadersRead);

                res.EnsureSuccessStatusCode();

                using var input = await res.Content.ReadAsStreamAsync();
                using var output = new FileStream(
                    tmp,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    BufferSize,
                    true);

                var buffer = new byte[BufferSize];
                long fileBytes = 0;
                long lastPrint = 0;

                while (true)
                {
                    int read = await input.ReadAsync(buffer, 0, buffer.Length);
                    if (read <= 0)
                        break;

                    await output.WriteAsync(buffer, 0, read);

                    fileBytes += read;
                    addDone(read);

                    // fileBytes equals read only on the first chunk, so progress prints then and
                    // afterwards every 8 MiB. With full 1 MiB reads, that is at 1, 9 and 17 MiB.
                    if (fileBytes - lastPrint >= 8L * 1024 * 1024 ||
                        fileBytes == read)
                    {
                        lastPrint = fileBytes;

                        Console.WriteLine("CURRENT_FILE=" + rel);
                        Console.WriteLine("CURRENT_FILE_BYTES=" + fileBytes + "/" + f.size);
                        Console.WriteLine("PROGRESS_BYTES=" + getDone() + "/" + totalBytes);
                    }
                }

                // Closed explicitly so the data is flushed and the handle released before the
                // length is read, the file is hashed and it is moved.
                output.Close();

                var info = new FileInfo(tmp);

                // A size or hash mismatch throws inside the try, so it is handled like a network
                // failure and retried.
                if (f.size > 0 && info.Length != f.size)
                    throw new Exception("Tamanho divergente em " + rel + ": " + info.Length + " != " + f.size);

                if (!string.IsNullOrWhiteSpace(f.sha256))
                {
                    var hash = Sha256(tmp);

                    if (!hash.Equals(f.sha256, StringComparison.OrdinalIgnoreCase))
                        throw new Exception("SHA256 divergente em " + rel);
                }

                if (File.Exists(dst))
                    File.Delete(dst);

                File.Move(tmp, dst);

                Console.WriteLine("FILE_OK=" + rel);
                return;
            }
            catch (Exception ex)
            {
                last = ex;
                // The failed attempt's bytes are taken back, so the retry does not count them twice.
                addDone(doneBefore - getDone());

                Console.WriteLine("FILE_RETRY=" + rel);
                Console.WriteLine("FILE_RETRY_ERROR=" + ex.Message);

                try
                {
                    if (File.Exists(tmp))
                        File.Delete(tmp);
                }
                catch { }

                // Any exception lands here, including errors from the cleanup steps above. The
                // loop then tries again.
                await Task.Delay(TimeSpan.FromSeconds(5 * attempt));
            }
        }

        throw new Exception(
            "Falha ao baixar " + rel + ": " +
            (last == null ? "erro desconhecido" : last.Message));
    }

    /// <summary>
    /// The root can be a bare array or an object holding a "files" or "Files" array. Any other
    /// shape yields an empty list, and entries without a usable path are dropped.
    /// </summary>
    private static List<FileEntry> ParseManifest(string json)
    {
        using var doc = JsonDocument.Parse(json);

        JsonElement root = doc.RootElement;
        JsonElement arr;

        if (root.ValueKind == JsonValueKind.Array)
        {
            arr = root;
        }
        else if (root.ValueKind == JsonValueKind.Object &&
                 root.TryGetProperty("files", out arr) &&
                 arr.ValueKind == JsonValueKind.Array)
        {
        }
        else if (root.ValueKind == JsonValueKind.Object &&
                 root.TryGetProperty("Files", out arr) &&
                 arr.ValueKind == JsonValueKind.Array)
        {
        }
        else
        {
            return new List<FileEntry>();
        }

        var list = new List<FileEntry>();

        foreach (var e in arr.EnumerateArray())
        {
            var path = GetString(e, "path", "file", "name", "relativePath", "relative_path");
            var size = GetLong(e, "size", "length", "bytes");
            var sha = GetString(e, "sha256", "hash", "checksum");

            if (!string.IsNullOrWhiteSpace(path))
            {
                list.Add(new FileEntry
                {
                    path = path,
                    size = size,
                    sha256 = sha
                });
            }
        }

        return list;
    }

    private static string GetString(JsonElement e, params string[] names)
    {
        foreach (var n in names)
        {
            // Only a string-typed value is accepted. A key holding another type is passed over for
            // the next name in the list.
            if (e.TryGetProperty(n, out var p) && p.ValueKind == JsonValueKind.String)
                return p.GetString() ?? "";
        }

        return "";
    }

    private static long GetLong(JsonElement e, params string[] names)
    {
        foreach (var n in names)
        {
            if (e.TryGetProperty(n, out var p))
            {
                // A number that does not fit Int64, such as 12.5, falls through to the next name,
                // as does a string that long.TryParse rejects. If nothing matches, the result is
                // 0, which disables the size check.
                if (p.ValueKind == JsonValueKind.Number && p.TryGetInt64(out var v))
                    return v;

                if (p.ValueKind == JsonValueKind.String &&
                    long.TryParse(p.GetString(), out var sv))
                {
                    return sv;
                }
            }
        }

        return 0;
    }

    /// <summary>
    /// Without a hash, existence plus a matching size (or no size given) is enough to skip the
    /// file. When a hash is given, the whole file is read and hashed.
    /// </summary>
    private static bool IsValid(string path, FileEntry f)
    {
        if (!File.Exists(path))
            return false;

        var info = new FileInfo(path);

        if (f.size > 0 && info.Length != f.size)
            return false;

        if (string.IsNullOrWhiteSpace(f.sha256))
            return true;

        var hash = Sha256(path);
        return hash.Equals(f.sha256, StringComparison.OrdinalIgnoreCase);
    }

    private static string SafeRel(string path)
    {
        // Backslashes become '/' and leading slashes are stripped, and a path still rooted (a drive
        // letter on Windows) is refused, so Path.Combine in Main never sees a rooted path that
        // would replace target.
        path = path.Replace("\\", "/").TrimStart('/');

        // Rejects ".." when it is the whole path or is followed by a separator.
        if (Path.IsPathRooted(path) || path.Contains("../") || path.Contains("..\\") || path == "..")
            throw new Exception("Path inseguro no manifest: " + path);

        return path;
    }

    private static string Sha256(string path)
    {
        using var fs = File.OpenRead(path);
        using var sha = SHA256.Create();

        // Produces lowercase hex without dashes, 64 characters for SHA-256. The callers compare it
        // to the manifest value ignoring case.
        return BitConverter.ToString(sha.ComputeHash(fs))
            .Replace("-", "")
            .ToLowerInvariant();
    }
}
