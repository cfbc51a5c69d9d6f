/*
 * Drives startup for the WPF app and manages the folder where its data lives. OnStartup reads
 * command-line switches and handles a cleanup-only run. It then prepares the data folder, moves
 * data left beside the executable, checks the signed assets and requires accepted legal terms.
 * Finally it opens the main window with the parsed options. AppPaths resolves the data root once
 * and gives the other stores their file paths; its moving and deleting helpers swallow errors, so
 * a locked or missing file does not stop startup.
 */
using System.IO;
using System.Windows;

namespace SolneRen;

public class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Switches match case-insensitively anywhere in the argument list.
        var selfTest = e.Args.Any(a => string.Equals(a, "--selftest", StringComparison.OrdinalIgnoreCase));
        var cloudLogin = e.Args.Any(a => string.Equals(a, "--cloud-login", StringComparison.OrdinalIgnoreCase));
        var siteSelfTest = e.Args.Any(a => string.Equals(a, "--site-selftest", StringComparison.OrdinalIgnoreCase));
        var cleanup = e.Args.Any(a => string.Equals(a, "--cleanup", StringComparison.OrdinalIgnoreCase));
        // Cleanup runs before Ensure and migration, so it does not recreate or move the data it is
        // about to delete; the app exits with code 0 without showing a window.
        if (cleanup)
        {
            AppPaths.CleanupAllData();
            Shutdown(0);
            return;
        }
        AppPaths.Ensure();
        // Migration runs before anything reads settings or consent, so those files are found in
        // their new place.
        AppPaths.MigrateLegacyData();
        try
        {
            // Any exception from the asset check shows an error dialog with its message and exits
            // with code 1 before any window opens.
            AssetIntegrity.VerifyOrThrow();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "应用资源完整性校验失败，已拒绝启动。\n\n" + ex.Message + "\n\n请从官方渠道重新下载完整安装包。",
                "QuaraRia 资源校验失败",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Shutdown(1);
            return;
        }
        if (ProfileSettings.StrictMainHash)
        {
            // 主合约代码 hash 校验，后台非阻塞预取。
            MainHashPolicy.PrefetchAsync();
        }
        string? site = null;
        string? siteClick = null;
        string? siteClick2 = null;
        string? chain = null;
        // Value options take the following argument. Because of i + 1 < Length, a switch in last
        // position with no value is ignored, and a repeated switch keeps its last value.
        for (int i = 0; i + 1 < e.Args.Length; i++)
        {
            if (string.Equals(e.Args[i], "--site", StringComparison.OrdinalIgnoreCase)) site = e.Args[i + 1];
            else if (string.Equals(e.Args[i], "--site-click", StringComparison.OrdinalIgnoreCase)) siteClick = e.Args[i + 1];
            else if (string.Equals(e.Args[i], "--site-click2", StringComparison.OrdinalIgnoreCase)) siteClick2 = e.Args[i + 1];
            else if (string.Equals(e.Args[i], "--chain", StringComparison.OrdinalIgnoreCase)) chain = e.Args[i + 1];
        }

        if (!LegalConsentStore.IsAccepted())
        {
            // ShowDialog returns null or false when the dialog is closed without accepting; both
            // exit with code 0.
            if (!(new LegalConsentWindow().ShowDialog() ?? false))
            {
                Shutdown(0);
                return;
            }
            // If the consent file cannot be written, the app still starts, but IsAccepted fails on
            // the next launch, so the dialog appears again.
            if (!LegalConsentStore.Accept())
            {
                Log.Write("legal: consent could not be persisted");
            }
        }

        var window = new MainWindow(selfTest, cloudLogin, siteSelfTest, site, siteClick, siteClick2, chain);
        MainWindow = window;
        // From here the process ends when the main window closes, even if other windows remain
        // open.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        window.Show();
    }
}

internal static class AppPaths
{
    /// <summary>
    /// Resolved once on first use of AppPaths; every path helper and every store that builds its
    /// path from it shares this one root.
    /// </summary>
    public static string Root { get; } = ResolveRoot();

    /// <summary>
    /// FilePath and DirPath both return the same combined path under Root.
    /// </summary>
    public static string FilePath(string name) => System.IO.Path.Combine(Root, name);
    public static string DirPath(string name) => System.IO.Path.Combine(Root, name);

    public static void Ensure()
    {
        // Errors are ignored; a later write into a missing root fails in its own code.
        try { System.IO.Directory.CreateDirectory(Root); } catch { }
    }

    private static string ResolveRoot()
    {
        // An app-named folder under the user's local application data is preferred. If that folder
        // path is empty, the executable's own directory is used, which makes MigrateLegacyData
        // return without moving anything.
        var localAppData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
        if (!string.IsNullOrEmpty(localAppData))
        {
            return System.IO.Path.Combine(localAppData, "QuaraRia");
        }
        return System.AppContext.BaseDirectory;
    }

    /// <summary>One-time: move data files from the old exe dir to the new user local data dir.</summary>
    public static void MigrateLegacyData()
    {
        Ensure();
        var legacyRoot = System.AppContext.BaseDirectory;
        // Paths are compared after full resolution and without a trailing backslash, ignoring case
        // as Windows paths do.
        if (string.Equals(System.IO.Path.GetFullPath(legacyRoot).TrimEnd('\\'),
            System.IO.Path.GetFullPath(Root).TrimEnd('\\'),
            System.StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        // The same names appear in CleanupAllData; a new data file or folder needs adding to both
        // lists.
        string[] dirs = ["webview2-data", "webview2-sites-profiles", "webview2-wallet", "chain-cache"];
        foreach (var name in dirs)
        {
            TryMoveDirectory(System.IO.Path.Combine(legacyRoot, name), DirPath(name));
        }
        string[] files = ["site-sessions.json", "site-window-state.json", "profile-settings.json", "poc.log", "poc.log.1", "wallet-reset-pending", "legal-consent.json"];
        foreach (var name in files)
        {
            TryMoveFile(System.IO.Path.Combine(legacyRoot, name), FilePath(name));
        }
    }

    public static void CleanupAllData()
    {
        try
        {
            // Deletes Root only when it ends in AppData\Local plus the app folder name, so the
            // base-directory fallback root is never wiped recursively.
            var full = System.IO.Path.GetFullPath(Root).TrimEnd('\\');
            // safety: only delete our dir
            if (full.EndsWith(System.IO.Path.Combine("AppData", "Local", "QuaraRia"), System.StringComparison.OrdinalIgnoreCase)
                && System.IO.Directory.Exists(full))
            {
                DeleteDirectoryWithRetry(full);
            }
        }
        catch { }

        // Also clear any legacy data next to the exe.
        var legacyRoot = System.AppContext.BaseDirectory;
        string[] dirs = ["webview2-data", "webview2-sites-profiles", "webview2-wallet", "chain-cache"];
        foreach (var name in dirs)
        {
            try
            {
                var path = System.IO.Path.Combine(legacyRoot, name);
                if (System.IO.Directory.Exists(path)) DeleteDirectoryWithRetry(path);
            }
            catch { }
        }
        // Each legacy item is removed in its own try, so one locked file does not stop the rest;
        // this list also includes the .tmp companions of three settings files.
        string[] files = ["site-sessions.json", "site-sessions.json.tmp", "site-window-state.json", "site-window-state.json.tmp", "profile-settings.json", "profile-settings.json.tmp", "poc.log", "poc.log.1", "wallet-reset-pending", "legal-consent.json"];
        foreach (var name in files)
        {
            try
            {
                var path = System.IO.Path.Combine(legacyRoot, name);
                if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
            }
            catch { }
        }
    }

    private static void DeleteDirectoryWithRetry(string path)
    {
        // Up to 12 tries with 250 ms pauses, about 3 seconds in all. A successful delete is
        // confirmed on the next pass, when the directory is gone; if it still exists after the
        // last try, the method returns silently.
        for (var attempt = 0; attempt < 12; attempt++)
        {
            try
            {
                if (!System.IO.Directory.Exists(path))
                {
                    return;
                }
                System.IO.Directory.Delete(path, recursive: true);
            }
            catch
            {
                // WebView2 may still hold files briefly after shutdown.
            }
            System.Threading.Thread.Sleep(250);
        }
    }

    private static void TryMoveDirectory(string from, string to)
    {
        try
        {
            // Never overwrites: if the target already exists, the legacy copy stays where it is.
            if (!System.IO.Directory.Exists(from) || System.IO.Directory.Exists(to))
            {
                return;
            }
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(to)!);
            System.IO.Directory.Move(from, to);
        }
        catch { }
    }

    private static void TryMoveFile(string from, string to)
    {
        try
        {
            if (!System.IO.File.Exists(from) || System.IO.File.Exists(to))
            {
                return;
            }
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(to)!);
            System.IO.File.Move(from, to);
        }
        catch { }
    }
}
