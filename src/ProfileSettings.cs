using System.IO;
using System.Text.Json;

namespace SolneRen;

// Persistent profile settings, kept as one tiny JSON file.
internal static class ProfileSettings
{
  private static readonly object Gate = new();
  private static readonly string FilePath = AppPaths.FilePath("profile-settings.json");

  private static bool sharedHost;
  private static bool allowOfflineSiteSession;
  private static bool strictMainHash;

  static ProfileSettings() => Load();

  public static bool SharedHostProfile
  {
    get { lock (Gate) return sharedHost; }
  }

  // Opt-in only (default OFF): let the user keep using cached site content for the
  // current session while the site can't be integrity-verified offline.
  public static bool AllowOfflineSiteSession
  {
    get { lock (Gate) return allowOfflineSiteSession; }
  }

  // Opt-in only (default OFF): treat a missing main.hash as a reason to refuse a site
  // rather than failing open.
  public static bool StrictMainHash
  {
    get { lock (Gate) return strictMainHash; }
  }

  public static void SetSharedHostProfile(bool value)
  {
    // Saving inside the lock keeps concurrent setters from writing the temp file at once.
    lock (Gate) { sharedHost = value; Save(); }
  }

  public static void SetAllowOfflineSiteSession(bool value)
  {
    lock (Gate) { allowOfflineSiteSession = value; Save(); }
  }

  public static void SetStrictMainHash(bool value)
  {
    lock (Gate) { strictMainHash = value; Save(); }
  }

  private static void Save()
  {
    try
    {
      // These member names become the JSON keys Load looks up, so renaming a field changes the
      // file format.
      var json = JsonSerializer.Serialize(new
      {
        sharedHost,
        allowOfflineSiteSession,
        strictMainHash
      });
      var tmp = FilePath + ".tmp";
      Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
      File.WriteAllText(tmp, json, new System.Text.UTF8Encoding(false));
      // Write to a temp file then move it over, so a crash mid-write never leaves a half-written
      // file for Load to read.
      File.Move(tmp, FilePath, overwrite: true);
    }
    catch (Exception ex)
    {
      // On failure the new value still holds in memory, but only for this session.
      Log.Write($"settings: profile mode save failed: {ex.Message}");
    }
  }

  private static void Load()
  {
    try
    {
      if (!File.Exists(FilePath)) return;
      var fi = new FileInfo(FilePath);
      const long maxBytes = 64 * 1024;
      if (fi.Length > maxBytes)
      {
        return;
      }
      using var doc = JsonDocument.Parse(File.ReadAllText(FilePath));
      // Only a JSON true turns an option on; a string, a number or a missing key leaves it off.
      sharedHost = doc.RootElement.TryGetProperty("sharedHost", out var v)
                   && v.ValueKind == JsonValueKind.True;
      allowOfflineSiteSession = doc.RootElement.TryGetProperty("allowOfflineSiteSession", out var o)
                                && o.ValueKind == JsonValueKind.True;
      strictMainHash = doc.RootElement.TryGetProperty("strictMainHash", out var s)
                       && s.ValueKind == JsonValueKind.True;
    }
    catch
    {
      // Reset all three, since a non-object root throws after parsing and could leave some already
      // set.
      sharedHost = false;
      allowOfflineSiteSession = false;
      strictMainHash = false;
    }
  }
}
