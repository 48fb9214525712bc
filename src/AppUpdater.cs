/*
 * Checks a published HTTPS manifest for a newer Windows build and, with the user's consent,
 * downloads the zip into a fresh temp folder. It then verifies the zip's SHA-256 against the
 * manifest and extracts WhishSync.exe. A hidden PowerShell process copies that file over the
 * running executable once this process has exited. The caller's exit callback must actually end
 * the app, because the script waits on this process before it can replace the file.
 */
using System.Diagnostics;
using System.IO; using System.IO.Compression; using System.Net.Http; using System.Security.Cryptography; using System.Text; using System.Text.RegularExpressions;
using System.Text.Json.Nodes; using System.Windows;

namespace WhishSync;

public static class AppUpdater
{
    /// <summary>
    /// Accepts only absolute HTTPS URLs with no embedded user info; anything else throws, so both
    /// the manifest and the download URL are held to the same rule.
    /// </summary>
    static Uri Https(string value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps && u.UserInfo.Length == 0
        ? u : throw new InvalidDataException("An HTTPS update URL is required.");
    public static async Task Check(Window owner, string manifestUrl, Func<Task> exit)
    {
        if (string.IsNullOrWhiteSpace(manifestUrl)) { MessageBox.Show(owner, "Enter the owner's published HTTPS manifest URL first. Updates must be built and uploaded before this button can download them."); return; }
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        using var manifest = await http.GetAsync(Https(manifestUrl), HttpCompletionOption.ResponseHeadersRead);
        // Checks the request URI recorded on the response, so a response whose final request was
        // not HTTPS is refused.
        manifest.EnsureSuccessStatusCode(); if (manifest.RequestMessage?.RequestUri?.Scheme != Uri.UriSchemeHttps) throw new InvalidDataException();
        using var manifestInput = await manifest.Content.ReadAsStreamAsync();
        using var manifestBytes = new MemoryStream();
        var manifestBuffer = new byte[4096];
        int manifestRead;
        while ((manifestRead = await manifestInput.ReadAsync(manifestBuffer)) > 0)
        {
            // Caps the manifest at 65,536 bytes: after 15 full 4,096-byte reads (61,440), one more
            // full read reaches exactly 65,536 and passes, but any further byte throws.
            if (manifestBytes.Length + manifestRead > 64 * 1024) throw new InvalidDataException();
            manifestBytes.Write(manifestBuffer, 0, manifestRead);
        }
        // The manifest must hold a "windows" object with string "version", "sha256" and "url"
        // fields.
        var windows = JsonNode.Parse(manifestBytes.ToArray())?["windows"] ?? throw new InvalidDataException();
        var latest = Version.Parse(windows["version"].GetValue<string>());
        // Only a strictly newer published version continues; an equal version counts as current.
        if (latest <= typeof(AppUpdater).Assembly.GetName().Version) { MessageBox.Show(owner, "You have the latest published version."); return; }
        var expected = windows["sha256"].GetValue<string>();
        // Requires exactly 64 hex digits, the length of a 32-byte SHA-256 digest.
        if (!Regex.IsMatch(expected, "^[a-fA-F0-9]{64}$")) throw new InvalidDataException();
        if (MessageBox.Show(owner, $"Download and install Windows version {latest}? Whish Sync will restart; saved accounts and history are preserved.", "Update", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        // A new GUID-named folder per run keeps extraction from colliding with earlier attempts.
        var stage = Path.Combine(Path.GetTempPath(), "WhishSync-update-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(stage); var zip = Path.Combine(stage, "update.zip");
        using (var response = await http.GetAsync(Https(windows["url"].GetValue<string>()), HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode(); if (response.RequestMessage?.RequestUri?.Scheme != Uri.UriSchemeHttps) throw new InvalidDataException();
            using var input = await response.Content.ReadAsStreamAsync(); using var output = File.Create(zip);
            var buffer = new byte[81920]; long total = 0; int read;
            // Streams in 80 KB chunks and aborts once the running total passes 250,000,000 bytes,
            // before writing that chunk.
            while ((read = await input.ReadAsync(buffer)) > 0) { total += read; if (total > 250_000_000) throw new InvalidDataException("Update too large"); await output.WriteAsync(buffer.AsMemory(0, read)); }
        }
        // Convert.ToHexString yields uppercase, so the comparison ignores case to accept lowercase
        // manifest hashes.
        using (var check = File.OpenRead(zip)) if (!Convert.ToHexString(await SHA256.HashDataAsync(check)).Equals(expected, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Update checksum failed");
        var replacement = Path.Combine(stage, "WhishSync.exe");
        // The executable must sit at the archive root under that exact name, and its stated
        // uncompressed length is limited to 300,000,000 bytes.
        using (var archive = ZipFile.OpenRead(zip)) { var entry = archive.GetEntry("WhishSync.exe") ?? throw new InvalidDataException("Update archive must contain WhishSync.exe at its root"); if (entry.Length > 300_000_000) throw new InvalidDataException(); entry.ExtractToFile(replacement); }
        var applied = Environment.ProcessPath!;
        // The script waits for this process ID to exit, then tries the copy up to 30 times, one
        // second apart. On success it relaunches the app from its base directory; otherwise it
        // writes ERROR.txt into the stage folder, which is left in place.
        var script = $"$ErrorActionPreference='Stop'; Wait-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue; $ok=$false; for($i=0;$i -lt 30;$i++) {{ try {{ Copy-Item -LiteralPath {Q(replacement)} -Destination {Q(applied)} -Force; $ok=$true; break }} catch {{ Start-Sleep -Seconds 1 }} }}; if($ok) {{ Start-Process -FilePath {Q(applied)} -WorkingDirectory {Q(AppContext.BaseDirectory)} }} else {{ 'Update failed. Replace EXE manually from '+{Q(stage)} | Set-Content -LiteralPath {Q(Path.Combine(stage, "ERROR.txt"))} }}";
        // -EncodedCommand expects Base64 of UTF-16LE text, hence Encoding.Unicode.
        Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script))) { UseShellExecute = false, CreateNoWindow = true });
        await exit();
    }
    /// <summary>
    /// Produces a PowerShell single-quoted literal by doubling embedded quotes, so O'Brien becomes
    /// 'O''Brien'.
    /// </summary>
    internal static string Q(string s) => "'" + s.Replace("'", "''") + "'";
}
