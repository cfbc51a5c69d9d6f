/*
 * Records whether the current version of the legal terms has been accepted, in a small JSON file
 * under the app data root. IsAccepted treats anything other than a readable file whose "version"
 * exactly equals Version as not accepted. Accept writes that version with a UTC timestamp.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace SolneRen;

/// <summary>
/// 首启法律条款同意 — 未同意不得进入应用。
/// 条款版本号变更后需重新同意。
/// </summary>
internal static class LegalConsentStore
{
    /// <summary>
    /// Changing this string makes every stored consent stale, so users are asked again.
    /// </summary>
    public const string Version = "2026-11-18-v1";

    private static readonly string FilePath = AppPaths.FilePath("legal-consent.json");

    public static bool IsAccepted()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                return false;
            }
            // Files over 8 KB are treated as not accepted without parsing.
            if (new FileInfo(FilePath).Length > 8 * 1024)
            {
                return false;
            }
            using var doc = JsonDocument.Parse(File.ReadAllText(FilePath));
            return doc.RootElement.TryGetProperty("version", out var version)
                && string.Equals(version.GetString(), Version, StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    public static bool Accept()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var payload = JsonSerializer.Serialize(new
            {
                version = Version,
                acceptedAt = DateTimeOffset.UtcNow.ToString("O"),
            });
            // Written without a BOM; any error returns false instead of throwing.
            File.WriteAllText(FilePath, payload, new UTF8Encoding(false));
            return true;
        }
        catch
        {
            return false;
        }
    }
}
