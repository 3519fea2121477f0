/*
 * Tests installing the loader from a download. A helper builds a loader ZIP, serves it once from a
 * local HTTP listener and points the manager at it through two environment variables. One test
 * expects a successful install; the other passes a checksum that differs from the served ZIP's and
 * expects the install to fail and leave nothing behind.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using BepInEx;

namespace Renrozo.ModManager.Tests;

/// <summary>Serves a stand-in loader ZIP on 127.0.0.1 and points the download settings at it.</summary>
public class LoaderTests
{
    /// <summary>
    /// Collects every progress message in order, so a test can check the last one reported.
    /// </summary>
    private sealed class Messages : List<string>, IProgress<string> { public void Report(string value) => Add(value); }

    private static Messages Install(Sandbox box, ProfileManager manager, string? hash = null)
    {
        // Each loader file is written under Loader/ and placed in the ZIP at its game-relative
        // path, together with the real BepInEx assembly that the tests reference.
        var files = Sandbox.LoaderFiles().Select(f => (f.Path, box.Write("Loader/" + f.Path, f.Text)))
            .Append(("BepInEx/core/BepInEx.dll", typeof(BepInPlugin).Assembly.Location)).ToArray();
        var zip = File.ReadAllBytes(box.Zip("BepInEx.zip", files));
        // Binding to port 0 lets the system pick a free port; the listener is stopped at once so
        // HttpListener can take that port.
        var free = new TcpListener(IPAddress.Loopback, 0); free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
        using var server = new HttpListener(); server.Prefixes.Add($"http://127.0.0.1:{port}/"); server.Start();
        // Answers exactly one request with the ZIP bytes, whatever path was asked for.
        var serve = server.GetContextAsync().ContinueWith(t =>
        { t.Result.Response.OutputStream.Write(zip, 0, zip.Length); t.Result.Response.Close(); });
        Environment.SetEnvironmentVariable("RENROZO_BEPINEX_URL", $"http://127.0.0.1:{port}/BepInEx.zip");
        // The default checksum is the ZIP's SHA-256 as uppercase hex without dashes, so the
        // download matches unless a test passes its own hash.
        Environment.SetEnvironmentVariable("RENROZO_BEPINEX_SHA256", hash ?? BitConverter.ToString(SHA256.Create().ComputeHash(zip)).Replace("-", ""));
        var messages = new Messages();
        // The server task is awaited even when the install throws, so the response finishes before
        // the listener is disposed.
        try { manager.InstallBepInEx(messages).GetAwaiter().GetResult(); }
        finally { serve.Wait(TimeSpan.FromSeconds(10)); }
        return messages;
    }

    [Fact]
    public void InstallsBepInExFromTheDownload()
    {
        using var box = new Sandbox(loader: false);
        using var manager = box.Manager();
        Assert.Equal("BepInEx is not installed. Use Install BepInEx.", manager.LoaderStatus());
        var messages = Install(box, manager);
        Assert.Equal("BepInEx 5 ready", manager.LoaderStatus());
        Assert.Equal("BepInEx installed. Use Play Renrozo to deploy enabled mods and launch.", messages.Last());
    }

    [Fact]
    public void DownloadWithAnotherChecksumInstallsNothing()
    {
        using var box = new Sandbox(loader: false);
        using var manager = box.Manager();
        // A fixed 64-character value replaces the computed checksum, so the downloaded bytes must
        // not be trusted.
        Assert.Throws<InvalidDataException>(() => Install(box, manager, new string('0', 64)));
        Assert.False(File.Exists(Path.Combine(box.Game, "winhttp.dll")));
        Assert.Equal("BepInEx is not installed. Use Install BepInEx.", manager.LoaderStatus());
    }
}
