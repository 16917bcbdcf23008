/*
 * Runs UpdaterCore.dll under dotnet against an HttpListener on a free loopback port. The listener
 * serves manifest.json, which lists Files with their sizes and SHA-256 hex, and serves the files
 * themselves. BRIREDOR_BASE_URL points the updater at this server. The target folder comes from
 * --target, a bare argument or BRIREDOR_CLIENT_ROOT. The tests read the updater's key=value output
 * and exit code and compare the files it wrote; manifest is a field, so a test can replace it
 * before the updater starts.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

namespace BrireDor.Tests;

public class UpdaterTests : IDisposable
{
    /// <summary>
    /// One entry sits in a subfolder and has a space in its name, and the other bytes include 0 and
    /// 255, so paths, URL escaping and binary content are all exercised.
    /// </summary>
    private static readonly Dictionary<string, byte[]> Files = new()
    {
        ["readme.txt"] = Encoding.UTF8.GetBytes("first file"),
        ["data/my file.bin"] = new byte[] { 0, 1, 2, 3, 255 },
    };

    private readonly string dir = Run.TempDir();
    private readonly string target;
    private readonly HttpListener server = new();
    private readonly string baseUrl;
    private string manifest = JsonSerializer.Serialize(new
    {
        files = Files.Select(f => new { path = f.Key, size = f.Value.Length, sha256 = Convert.ToHexString(SHA256.HashData(f.Value)) }),
    });

    public UpdaterTests()
    {
        target = Path.Combine(dir, "Client");
        // Port 0 lets the system pick a free port; the probe is stopped so that HttpListener can
        // bind the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        baseUrl = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        server.Prefixes.Add(baseUrl + "/");
        server.Start();
        // Serve runs on the thread pool for the life of the test, answering one request at a time.
        _ = Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (server.IsListening)
        {
            var context = await server.GetContextAsync();
            // Unescaping turns data/my%20file.bin back into data/my file.bin, so it matches the
            // dictionary key.
            var path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath.TrimStart('/'));
            var body = path == "manifest.json" ? Encoding.UTF8.GetBytes(manifest) : Files.GetValueOrDefault(path);
            // Any path not in Files, such as not-on-the-server.txt, gets a 404 with an empty body.
            if (body == null) context.Response.StatusCode = 404;
            else context.Response.OutputStream.Write(body);
            context.Response.Close();
        }
    }

    public void Dispose() => server.Close();

    private (int Code, string Output) Updater(Dictionary<string, string> env, params string[] args)
    {
        env["BRIREDOR_BASE_URL"] = baseUrl;
        using var updater = Run.Start("dotnet", env, new[] { Path.Combine(Run.Output("UpdaterCore", "net10.0"), "UpdaterCore.dll") }.Concat(args).ToArray());
        // The output is read to the end before waiting for the exit code.
        var output = updater.StandardOutput.ReadToEnd();
        return (Run.ExitCode(updater), output);
    }

    [Fact]
    public void Self_test_prints_its_lines_and_touches_nothing()
    {
        // The server is closed first, so the self-test passes only if it needs no network.
        server.Close();

        var (code, output) = Updater(new(), "--self-test", "--target", target);

        Assert.Equal(0, code);
        Assert.Equal("UPDATERCORE_V2_STANDALONE=OK\nUPDATERCORE_TIMEOUT_MINUTES=120\nUPDATERCORE_SELFTEST=OK\n", output);
        Assert.False(Directory.Exists(target));
    }

    [Fact]
    public void Update_downloads_what_is_missing_or_wrong_and_skips_what_is_valid()
    {
        var (code, output) = Updater(new(), "--target", target);
        Assert.Equal(0, code);
        Assert.Contains("FILES_DOWNLOADED=2\n", output);
        Assert.Contains("RESULTADO=OK_UPDATE_COMPLETO\n", output);
        foreach (var (path, bytes) in Files)
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(target, path)));

        (code, output) = Updater(new() { ["BRIREDOR_CLIENT_ROOT"] = target });
        Assert.Equal(0, code);
        Assert.Contains("FILES_SKIPPED=2\n", output);

        File.WriteAllText(Path.Combine(target, "readme.txt"), "changed");
        (code, output) = Updater(new(), target);
        Assert.Equal(0, code);
        Assert.Contains("FILES_DOWNLOADED=1\nFILES_SKIPPED=1\n", output);
        Assert.Equal(Files["readme.txt"], File.ReadAllBytes(Path.Combine(target, "readme.txt")));
    }

    [Theory]
    [InlineData("{\"files\": [{\"path\": \"../readme.txt\"}]}")]
    [InlineData("{\"files\": []}")]
    [InlineData("not json")]
    [InlineData("{\"files\": [{\"path\": \"not-on-the-server.txt\"}]}")]
    public void A_bad_manifest_an_unsafe_path_or_a_failed_download_is_fatal(string badManifest)
    {
        manifest = badManifest;

        var (code, output) = Updater(new(), "--target", target);

        Assert.Equal(1, code);
        Assert.Contains("ERROR_FATAL=", output);
        // The target folder exists afterwards, but nothing else may be left beside it in dir.
        Assert.Equal(new[] { target }, Directory.GetFileSystemEntries(dir));
    }
}
