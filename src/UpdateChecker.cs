/*
 * Checks for a newer build by downloading a small JSON manifest, validating its fields and
 * download host, and verifying an ECDSA signature over those fields before comparing versions with
 * the running assembly. Any failure in CheckAsync, whether thrown or detected, becomes a result
 * with HasUpdate false and an Error message rather than an exception. OpenDownload applies the
 * same https and host rule to a URL before handing it to the shell.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SolneRen;

/// <summary>
/// In-app update check. Fetches a manifest over HTTPS and verifies its
/// ECDSA P-256 signature against the public key pinned below.
/// </summary>
internal sealed record UpdateCheckResult(
    bool HasUpdate,
    string CurrentVersion,
    string LatestVersion,
    string Notes,
    string DownloadUrl,
    string Sha256,
    string? Error);

internal static class UpdateChecker
{
    /// <summary>
    /// DER SubjectPublicKeyInfo bytes of the key that manifests must be signed with, imported in
    /// VerifySignature.
    /// </summary>
    private const string PublicKeyBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEx8RHhYFOvDH99GE5GkvUx9ORl6jM7oQAFrf7oii6nznaOtanSDaIuU3TH8cbvpUkx47V1pFrmCdXeR9BHWrQ7A==";
    private const string ManifestUrl = "https://download.updates.example/pc-latest.json";
    private const string AllowedHost = "download.updates.example";
    /// <summary>
    /// Redirects are not followed, so a 3xx answer counts as a non-success status and the check
    /// fails.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(10)
    };

    public static string CurrentVersion
    {
        get
        {
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);
            return v.Revision > 0 ? v.ToString() : v.ToString(3);
        }
    }

    public static async Task<UpdateCheckResult> CheckAsync()
    {
        try
        {
            // Reading headers first allows the Content-Length check before any body is buffered.
            using var response = await Http.GetAsync(ManifestUrl, HttpCompletionOption.ResponseHeadersRead);
            if (!response.IsSuccessStatusCode)
            {
                return Fail($"更新清单 HTTP {(int)response.StatusCode}");
            }

            // Refuse oversized manifests.
            if (response.Content.Headers.ContentLength is long len && len > 64 * 1024)
            {
                return Fail("更新清单过大");
            }

            await using var stream = await response.Content.ReadAsStreamAsync();
            using var buffer = new MemoryStream();
            var chunk = new byte[8192];
            // Content-Length can be absent or differ from the body, so the streamed total is also
            // capped at 64 KiB (65,536 bytes).
            while (true)
            {
                var read = await stream.ReadAsync(chunk);
                if (read == 0) break;
                if (buffer.Length + read > 64 * 1024)
                {
                    return Fail("更新清单过大");
                }

                buffer.Write(chunk, 0, read);
            }
            var raw = Encoding.UTF8.GetString(buffer.ToArray());

            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            var version = root.TryGetProperty("version", out var vEl) ? vEl.GetString() ?? "" : "";
            var downloadUrl = root.TryGetProperty("downloadUrl", out var urlEl) ? urlEl.GetString() ?? "" : "";
            // The hash is lower-cased before validation and before signature verification, so the
            // signature must cover the lower-case form.
            var sha256 = root.TryGetProperty("sha256", out var shaEl) ? (shaEl.GetString() ?? "").ToLowerInvariant() : "";
            var notes = root.TryGetProperty("notes", out var notesEl) ? notesEl.GetString() ?? "" : "";
            var signature = root.TryGetProperty("signature", out var sigEl) ? sigEl.GetString() ?? "" : "";

            // The hash must be exactly 64 hex characters, the length of a hex SHA-256 digest.
            if (version.Length == 0 || downloadUrl.Length == 0 || sha256.Length != 64 || !sha256.All(Uri.IsHexDigit))
            {
                return Fail("更新清单字段不完整");
            }

            // Only an absolute https URL on the allowed host passes, and this runs before the
            // signature check.
            if (!Uri.TryCreate(downloadUrl, UriKind.Absolute, out var uri)
                || !string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(uri.Host, AllowedHost, StringComparison.OrdinalIgnoreCase))
            {
                return Fail("更新下载地址不在允许范围");
            }

            // A missing or malformed signature makes VerifySignature return false rather than
            // throw.
            if (!VerifySignature(version, downloadUrl, sha256, notes, signature))
            {
                return Fail("更新清单签名无效，已拒绝");
            }

            var current = CurrentVersion;
            // A version that fails to parse yields no update rather than an error.
            var hasUpdate = IsNewer(version, current);
            return new UpdateCheckResult(hasUpdate, current, version, notes, downloadUrl, sha256, null);
        }
        catch (Exception exception)
        {
            return Fail($"检查更新失败：{exception.Message}");
        }
    }

    public static bool OpenDownload(string url)
    {
        // Repeats CheckAsync's URL rule, so a URL from any caller is held to the same https and
        // host limit.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || !string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(uri.Host, AllowedHost, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            // Shell execution opens the URL with the system's default handler for https.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            return true;
        }
        catch (Exception exception)
        {
            Log.Write($"update: open download failed: {exception.Message}");
            return false;
        }
    }

    private static bool VerifySignature(string version, string url, string sha256, string notes, string signature)
    {
        // Any key import, Base64 decoding or signature format error lands in the catch and counts
        // as failed verification.
        try
        {
            // Signed payload: "<version>\n<url>\n<sha256>\n<notes>".
            var canonical = $"{version}\n{url}\n{sha256}\n{notes}";
            var publicKey = Convert.FromBase64String(PublicKeyBase64);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(publicKey, out _);
            // The signature must be DER-encoded, not the fixed-length r||s form.
            return ecdsa.VerifyData(
                Encoding.UTF8.GetBytes(canonical),
                Convert.FromBase64String(signature),
                HashAlgorithmName.SHA256,
                DSASignatureFormat.Rfc3279DerSequence);
        }
        catch
        {
            return false;
        }
    }

    private static bool IsNewer(string latest, string current)
    {
        // A leading v is ignored and parts compare numerically, so "v1.10.0" is newer than
        // "1.9.2".
        return Version.TryParse(latest.TrimStart('v', 'V'), out var l)
            && Version.TryParse(current.TrimStart('v', 'V'), out var c)
            && l > c;
    }

    /// <summary>
    /// Failure results carry the current version but empty strings for every manifest field.
    /// </summary>
    private static UpdateCheckResult Fail(string error) =>
        new(false, CurrentVersion, "", "", "", "", error);
}
