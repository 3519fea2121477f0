using System.Net.Http;
using System.Security.Cryptography;

namespace Renrozo.ModManager;

/// <summary>
/// Downloads the BepInEx 5 loader. The address and its SHA-256 can be changed with the settings
/// RENROZO_BEPINEX_URL and RENROZO_BEPINEX_SHA256 (environment variables).
/// </summary>
internal static class BepInExDownload
{
    internal static string Address => Environment.GetEnvironmentVariable("RENROZO_BEPINEX_URL") is { Length: > 0 } url ? url
        : "https://github.com/BepInEx/BepInEx/releases/download/v5.4.23.5/BepInEx_win_x64_5.4.23.5.zip";
    internal static string Sha256 => Environment.GetEnvironmentVariable("RENROZO_BEPINEX_SHA256") is { Length: > 0 } hash ? hash
        : "82f9878551030f54657792c0740d9d51a09500eeae1fba21106b0c441e6732c4";

    /// <summary>
    /// CreateNew makes the call fail if a file already exists at path, so an earlier download is
    /// never overwritten. The hash is checked only after the download stream and file are closed.
    /// </summary>
    internal static async Task Fetch(string path, CancellationToken cancellation)
    {
        using (var client = new HttpClient())
        using (var response = await client.GetAsync(Address, HttpCompletionOption.ResponseHeadersRead, cancellation))
        {
            response.EnsureSuccessStatusCode();
            using var file = new FileStream(path, FileMode.CreateNew);
            await (await response.Content.ReadAsStreamAsync()).CopyToAsync(file, 81920, cancellation);
        }
        using var stream = File.OpenRead(path);
        // Convert.ToHexString returns uppercase digits, so the comparison ignores case and a
        // lowercase RENROZO_BEPINEX_SHA256 value still matches.
        if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The downloaded BepInEx archive failed its SHA-256 check. Nothing was installed; try again later.");
    }
}
