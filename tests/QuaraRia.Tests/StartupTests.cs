/*
 * Tests the startup steps: the signed asset manifest check, the stored legal consent, moving
 * legacy files from the app's base directory into the data root, and removing all app data. The
 * data root comes from XDG_DATA_HOME set by TestSetup, and the base directory stands for the
 * legacy location that MigrateLegacyData and CleanupAllData look at. Tests that create legacy
 * items remove leftovers themselves, because the base directory outlives the temp data root.
 */
using System.Runtime.Loader;
using System.Security.Cryptography;
using SolneRen;

namespace QuaraRia.Tests;

public class StartupTests
{
    /// <summary>
    /// Path of an item in the app's base directory, the legacy location checked by migration and
    /// cleanup.
    /// </summary>
    private static string Legacy(string name) => Path.Combine(AppContext.BaseDirectory, name);

    [Fact]
    public void AssetIntegrityRefusesMissingManifestAndForgedSignature()
    {
        var assets = Legacy("Assets");
        // The test build must carry no Assets folder, so that the first check fails with the
        // missing-manifest message.
        Assert.False(Directory.Exists(assets));
        var missing = Assert.Throws<InvalidOperationException>(AssetIntegrity.VerifyOrThrow);
        Assert.Contains("manifest missing", missing.Message);

        Directory.CreateDirectory(assets);
        try
        {
            File.WriteAllText(Path.Combine(assets, "a.js"), "1");
            var hash = Convert.ToHexString(SHA256.HashData("1"u8)).ToLowerInvariant();
            var forged = Convert.ToBase64String(RandomNumberGenerator.GetBytes(70));
            File.WriteAllText(Path.Combine(assets, "asset-manifest.json"),
                $$"""{"files":{"Assets/a.js":"{{hash}}"},"signature":"{{forged}}"}""");
            var invalid = Assert.Throws<InvalidOperationException>(AssetIntegrity.VerifyOrThrow);
            Assert.Contains("signature invalid", invalid.Message);
        }
        finally
        {
            // Removing the folder keeps the no-Assets precondition true for the next run.
            Directory.Delete(assets, true);
        }
    }

    [Fact]
    public void ConsentHoldsOnlyForTheCurrentVersion()
    {
        AppPaths.Ensure();
        var file = AppPaths.FilePath("legal-consent.json");
        File.Delete(file);
        Assert.False(LegalConsentStore.IsAccepted());
        Assert.True(LegalConsentStore.Accept());
        Assert.True(LegalConsentStore.IsAccepted());
        // A stored version other than the current one counts as no consent, as does a file that is
        // not JSON.
        File.WriteAllText(file, """{"version":"2020-01-01-v0"}""");
        Assert.False(LegalConsentStore.IsAccepted());
        File.WriteAllText(file, "not json");
        Assert.False(LegalConsentStore.IsAccepted());
    }

    [Fact]
    public void LegacyDataMovesWithoutOverwriting()
    {
        AppPaths.Ensure();
        File.WriteAllText(Legacy("site-window-state.json"), "legacy");
        Directory.CreateDirectory(Path.Combine(Legacy("webview2-wallet"), "Default"));
        File.WriteAllText(Legacy("profile-settings.json"), "legacy");
        // The target already exists here, so this file must be left in both places instead of
        // being overwritten.
        File.WriteAllText(AppPaths.FilePath("profile-settings.json"), "{}");
        try
        {
            AppPaths.MigrateLegacyData();
            Assert.Equal("legacy", File.ReadAllText(AppPaths.FilePath("site-window-state.json")));
            Assert.False(File.Exists(Legacy("site-window-state.json")));
            Assert.True(Directory.Exists(Path.Combine(AppPaths.DirPath("webview2-wallet"), "Default")));
            Assert.False(Directory.Exists(Legacy("webview2-wallet")));
            Assert.Equal("{}", File.ReadAllText(AppPaths.FilePath("profile-settings.json")));
            Assert.True(File.Exists(Legacy("profile-settings.json")));
        }
        finally
        {
            File.Delete(Legacy("profile-settings.json"));
        }
    }

    [Fact]
    public void CleanupRemovesTheDataRootAndLegacyItems()
    {
        AppPaths.Ensure();
        File.WriteAllText(AppPaths.FilePath("poc.log"), "log");
        File.WriteAllText(Legacy("site-sessions.json.tmp"), "{}");
        Directory.CreateDirectory(Legacy("chain-cache"));
        AppPaths.CleanupAllData();
        Assert.False(Directory.Exists(AppPaths.Root));
        Assert.False(File.Exists(Legacy("site-sessions.json.tmp")));
        Assert.False(Directory.Exists(Legacy("chain-cache")));
        // Recreating the root keeps the data folder present for the tests after this one.
        AppPaths.Ensure();

        // Local app data at a nonstandard path: that root stays, the legacy items still go.
        // A fresh load of the app's assembly resolves its own AppPaths.Root.
        var home = Environment.GetEnvironmentVariable("XDG_DATA_HOME")!;
        // For a home of <temp>/AppData/Local this gives <temp>/data, a path without the
        // AppData/Local shape.
        var other = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(home))!, "data");
        Directory.CreateDirectory(other);
        File.WriteAllText(Legacy("poc.log"), "log");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", other);
        try
        {
            // The collectible context loads a separate copy of the assembly, so its static
            // AppPaths reads the changed XDG_DATA_HOME.
            var paths = new AssemblyLoadContext(null, isCollectible: true)
                .LoadFromAssemblyPath(typeof(AppPaths).Assembly.Location).GetType("SolneRen.AppPaths")!;
            paths.GetMethod("Ensure")!.Invoke(null, null);
            paths.GetMethod("CleanupAllData")!.Invoke(null, null);
        }
        finally
        {
            // Restoring the variable keeps later tests on the temp AppData/Local root.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        }
        // Cleanup keeps <temp>/data/QuaraRia at this nonstandard root, while the legacy log is
        // still removed.
        Assert.True(Directory.Exists(Path.Combine(other, "QuaraRia")));
        Assert.False(File.Exists(Legacy("poc.log")));
    }
}
