/*
 * Checks the Assets folder beside the executable against a signed manifest and throws if assets
 * are altered or added. VerifyOrThrow reads and shape-checks the manifest and builds a sorted
 * name-to-hash map. VerifySignature then checks an ECDSA signature over a text form of that map.
 * After that, every listed file is hashed, and any file on disk the manifest does not list is
 * rejected. Every failure throws InvalidOperationException with a short reason.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SolneRen;

internal static class AssetIntegrity
{
    // QuaraRia 资源签名公钥(DER,Base64)。
    private const string PublicKeyBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEx8RHhYFOvDH99GE5GkvUx9ORl6jM7oQAFrf7oii6nznaOtanSDaIuU3TH8cbvpUkx47V1pFrmCdXeR9BHWrQ7A==";
    /// <summary>
    /// The size cap is checked before parsing, so an oversized manifest is never read into memory.
    /// </summary>
    private const int MaxManifestBytes = 128 * 1024;

    public static void VerifyOrThrow()
    {
        var assets = Path.Combine(AppContext.BaseDirectory, "Assets");
        var manifestPath = Path.Combine(assets, "asset-manifest.json");
        if (!File.Exists(manifestPath))
        {
            throw new InvalidOperationException("Assets integrity manifest missing");
        }
        if (new FileInfo(manifestPath).Length > MaxManifestBytes)
        {
            throw new InvalidOperationException("Assets integrity manifest too large");
        }

        using var json = JsonDocument.Parse(File.ReadAllText(manifestPath));
        var root = json.RootElement;
        if (!root.TryGetProperty("files", out var filesElement)
            || filesElement.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("signature", out var signatureElement)
            || signatureElement.ValueKind != JsonValueKind.String)
        {
            throw new InvalidOperationException("Assets integrity manifest malformed");
        }

        // Ordinal sorting fixes the order of lines in the signed message, so the same entries
        // always produce the same bytes; a duplicate key keeps its last value.
        var files = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var property in filesElement.EnumerateObject())
        {
            var hash = property.Value.GetString() ?? "";
            // Keys must start with "Assets/" and values must be 64 hex digits, a SHA-256 digest;
            // hashes are lowercased so the signed text does not depend on the case written in the
            // manifest.
            if (!property.Name.StartsWith("Assets/", StringComparison.Ordinal)
                || hash.Length != 64
                || !hash.All(Uri.IsHexDigit))
            {
                throw new InvalidOperationException("Assets integrity entry malformed");
            }
            files[property.Name] = hash.ToLowerInvariant();
        }

        // The signature is checked before any file is hashed, so unsigned entries never steer
        // which paths are opened.
        if (!VerifySignature(files, signatureElement.GetString() ?? ""))
        {
            throw new InvalidOperationException("Assets integrity signature invalid");
        }

        foreach (var (relative, expected) in files)
        {
            var subPath = relative["Assets/".Length..];
            // Rejects an empty name, any "..", or a rooted path, so every checked file resolves
            // inside Assets.
            if (subPath.Length == 0
                || subPath.Contains("..", StringComparison.Ordinal)
                || Path.IsPathRooted(subPath))
            {
                throw new InvalidOperationException("Assets path escape");
            }

            var path = Path.Combine(assets, subPath.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(path))
            {
                throw new InvalidOperationException("Asset missing: " + relative);
            }

            // ToHexString yields uppercase digits, so the comparison ignores case.
            var actual = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
            if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Asset hash mismatch: " + relative);
            }
        }

        // Manifest must cover every file under Assets/.
        var known = new HashSet<string>(files.Keys, StringComparer.Ordinal);
        // Files are matched by their path relative to Assets with forward slashes; the manifest
        // itself is the only file exempt.
        foreach (var path in Directory.EnumerateFiles(assets, "*", SearchOption.AllDirectories))
        {
            var subPath = path[assets.Length..]
                .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                .Replace(Path.DirectorySeparatorChar, '/');
            var relative = "Assets/" + subPath;
            if (!string.Equals(relative, "Assets/asset-manifest.json", StringComparison.Ordinal)
                && !known.Contains(relative))
            {
                throw new InvalidOperationException("Unexpected asset: " + relative);
            }
        }
    }

    private static bool VerifySignature(SortedDictionary<string, string> files, string signature)
    {
        try
        {
            // The message is "v1\n" followed by one "name=hash\n" line per entry in ordinal order,
            // UTF-8 encoded; one entry gives "v1\nAssets/a.png=<64 hex digits>\n".
            var message = new StringBuilder("v1\n");
            foreach (var (relative, hash) in files)
            {
                message.Append(relative).Append('=').Append(hash).Append('\n');
            }

            // The key constant is a DER SubjectPublicKeyInfo; the signature must be a DER SEQUENCE
            // over the SHA-256 hash of the message.
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKeyBase64), out _);
            return ecdsa.VerifyData(
                Encoding.UTF8.GetBytes(message.ToString()),
                Convert.FromBase64String(signature),
                HashAlgorithmName.SHA256,
                DSASignatureFormat.Rfc3279DerSequence);
        }
        catch
        {
            // Bad Base64, an unreadable key or a malformed signature all count as an invalid
            // signature.
            return false;
        }
    }
}
