/*
 * Tests the update manifest and its downloads against an HttpListener on a free loopback port. The
 * listener serves bytes from _files and records every requested path. The constructor starts the
 * server, points the checker's test-URL variable at it and moves the download folder into this
 * test's folder. Dispose closes the server and clears the variable before the base class deletes
 * the folder. Tests fill _files before calling UpdateChecker, then count requests to show whether
 * a download happened again.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using DalsaRel.Core;

namespace DalsaRel.Tests;

/// <summary>The release manifest, and fetching and preparing an update from a loopback server.</summary>
public class UpdateTests : TestMedia
{
    private readonly HttpListener _server = new();
    /// <summary>
    /// Response bodies keyed by URL path; any path not listed gets a 404.
    /// </summary>
    private readonly Dictionary<string, byte[]> _files = [];
    /// <summary>
    /// Locked because Serve adds to it on another thread.
    /// </summary>
    private readonly List<string> _requests = [];
    private readonly string _root;

    public UpdateTests()
    {
        // Downloads land under LocalApplicationData, here a folder of this test.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(PathOf("data")).FullName);
        // Binding port 0 lets the system choose a free port, which is then released for the
        // listener.
        var port = FreePort();
        _root = $"http://127.0.0.1:{port}/";
        _server.Prefixes.Add(_root);
        _server.Start();
        // Serves requests in the background until the listener stops.
        _ = Task.Run(Serve);
        Environment.SetEnvironmentVariable(UpdateChecker.TestUrlVariable, _root + "rel/version.json");
    }

    public override void Dispose()
    {
        _server.Close();
        Environment.SetEnvironmentVariable(UpdateChecker.TestUrlVariable, null);
        base.Dispose();
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task Serve()
    {
        while (_server.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once Dispose closes the listener, and that ends the loop.
            try { context = await _server.GetContextAsync(); }
            catch (Exception) { return; }
            var path = context.Request.Url!.AbsolutePath;
            lock (_requests) _requests.Add(path);
            if (_files.TryGetValue(path, out var body))
                await context.Response.OutputStream.WriteAsync(body);
            else
                context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    /// <summary>
    /// Lower-case hex SHA-256, the form these manifests use.
    /// </summary>
    private static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    [Fact]
    public void Parse_ResolvesRelativeUrls_PicksNotesByLanguage_RejectsIncompleteBlocks()
    {
        // Spanish is the current language, so the notes come from the es entry.
        Loc.SetLanguage("es");
        var m = UpdateManifest.Parse("""
            { "version": "2.1.0", "notes": { "en": "Fixes", "es": "Arreglos" },
              "installer": { "url": "setup.exe", "sha256": " ABCD ", "size": 12 },
              "package": { "url": "https://cdn.example/p.zip", "base": "b1" } }
            """, new Uri("https://dalsarel.example/rel/version.json"))!;

        Assert.Equal(new Version(2, 1, 0), m.Version);
        Assert.Equal("Arreglos", m.Notes);
        // setup.exe resolves against the manifest's folder, and the hash is trimmed and
        // lower-cased.
        Assert.Equal(new UpdateFile("https://dalsarel.example/rel/setup.exe", "abcd", 12), m.Installer);
        // The package block has no sha256, so Package is null, while its base value is still kept.
        Assert.Null(m.Package);
        Assert.Equal("b1", m.PackageBase);
        // A version that does not parse makes the whole manifest null.
        Assert.Null(UpdateManifest.Parse("""{ "version": "soon" }"""));
        Assert.Null(UpdateManifest.Parse("""{ "version": "2.1.0", "package": null }""")!.Package);
    }

    [Fact]
    public async Task Fetch_ReadsTheLoopbackManifest_AndIgnoresOtherHosts()
    {
        // The installer URL is relative, so it should come back resolved against the loopback
        // root.
        _files["/rel/version.json"] = """{ "version": "9999.0.0", "installer": { "url": "setup.exe", "sha256": "00" } }"""u8.ToArray();

        var manifest = await UpdateChecker.FetchAsync(CancellationToken.None);
        Assert.Equal(_root + "rel/setup.exe", manifest!.Installer!.Url);

        // A test URL that is not loopback is ignored and the product's URL is used.
        Environment.SetEnvironmentVariable(UpdateChecker.TestUrlVariable, "http://192.0.2.1/version.json");
        Assert.Equal(Product.UpdateManifestUrl, UpdateChecker.ManifestUrl);
    }

    [Fact]
    public async Task Prepare_KeepsAGoodDownload_RejectsABadOne_AndNeverFetchesItAgain()
    {
        var good = new byte[100_000];
        Random.Shared.NextBytes(good);
        _files["/good.exe"] = good;
        _files["/bad.exe"] = [1, 2, 3];
        // Builds a manifest whose installer names a served file and an expected hash, with size 0.
        UpdateManifest Manifest(int build, string file, string sha) => new(new Version(9999, 0, build), "", new UpdateFile(_root + file, sha, 0), null, "");

        var prepared = await UpdateChecker.PrepareAsync(Manifest(0, "good.exe", Sha(good)), CancellationToken.None);
        Assert.Equal(UpdateKind.Installer, prepared!.Kind);
        Assert.Equal(good, File.ReadAllBytes(prepared.FilePath));
        // The download lands under XDG_DATA_HOME, which the constructor set to the data folder.
        Assert.StartsWith(PathOf("data"), prepared.FilePath);
        // Already on disk with the right hash: not downloaded again.
        Assert.NotNull(await UpdateChecker.PrepareAsync(Manifest(0, "good.exe", Sha(good)), CancellationToken.None));
        // Across both calls, only one request for the good file reached the server.
        Assert.Single(_requests, "/good.exe");

        // bad.exe does not hash to what the manifest says.
        Assert.Null(await UpdateChecker.PrepareAsync(Manifest(1, "bad.exe", Sha(good)), CancellationToken.None));
        Assert.Null(await UpdateChecker.PrepareAsync(Manifest(1, "bad.exe", Sha(good)), CancellationToken.None));
        // The rejected download is remembered: the second call returns null without another
        // request.
        Assert.Single(_requests, "/bad.exe");

        // A two-part version is a valid manifest version too.
        _files["/two.exe"] = [4, 5, 6];
        var twoPart = new UpdateManifest(new Version(9999, 1), "", new UpdateFile(_root + "two.exe", Sha([4, 5, 6]), 0), null, "");
        Assert.NotNull(await UpdateChecker.PrepareAsync(twoPart, CancellationToken.None));
    }
}
