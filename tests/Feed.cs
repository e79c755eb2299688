/*
 * A feed folder written by a test and served on 127.0.0.1 on a free port.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.FileProviders;

namespace Ixvidor.Updater.Vernext.Tests;

/// <summary>
/// Test fixture that serves a temporary folder over HTTP on loopback and fills it with a release
/// feed. The constructor creates the folder and starts a static file server on it before returning.
/// Write adds zip packages, releases.json and an optional signature file, which clients reach
/// through Address. DisposeAsync stops the server before deleting the folder.
/// </summary>
sealed class Feed : IAsyncDisposable
{
    private readonly WebApplication _server;

    public Feed()
    {
        Folder = Directory.CreateTempSubdirectory("feed-").FullName;
        _server = WebApplication.CreateBuilder().Build();
        // Port 0 lets the system pick a free port; Address reads the bound URL after start.
        _server.Urls.Add("http://127.0.0.1:0");
        // Needed so releases.json.sig, which has no known content type, is served.
        _server.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(Folder), ServeUnknownFileTypes = true });
        _server.StartAsync().GetAwaiter().GetResult();
    }

    public string Folder { get; }
    /// <summary>
    /// The trailing slash makes relative file names resolve inside the folder.
    /// </summary>
    public Uri Address => new(_server.Urls.First() + "/");

    // Writes releases.json from (version, channel, minimum) entries, each with a zip package
    // holding app.txt and settings.txt, and signs the feed when a key is given.
    public void Write(ECDsa? key, params (string Version, string Channel, string? Minimum)[] releases)
    {
        var entries = releases.Select(release =>
        {
            var package = Path.Combine(Folder, $"app-{release.Version}.zip");
            using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
                foreach (var name in new[] { "app.txt", "settings.txt" })
                    using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                        writer.Write(release.Version);
            // Size and hash are read only after the using block has closed and finished the zip.
            var bytes = File.ReadAllBytes(package);
            return new
            {
                version = release.Version, channel = release.Channel, minimumSupportedVersion = release.Minimum,
                packageName = Path.GetFileName(package), packageSize = bytes.Length, sha256 = Convert.ToHexString(SHA256.HashData(bytes))
            };
        });
        // Select is lazy, so the packages are written during this serialization.
        var feed = JsonSerializer.SerializeToUtf8Bytes(entries);
        File.WriteAllBytes(Path.Combine(Folder, "releases.json"), feed);
        if (key != null)
            File.WriteAllText(Path.Combine(Folder, "releases.json.sig"),
                Convert.ToBase64String(key.SignData(feed, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)));
    }

    public async ValueTask DisposeAsync()
    {
        // The server stops first so no request holds files while the folder is deleted.
        await _server.DisposeAsync();
        Directory.Delete(Folder, true);
    }
}
