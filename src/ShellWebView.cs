/*
 * Sets up a WebView2 core the same way for each shell window that calls it: browser features and
 * autofill off, web messages on, downloads handed to DownloadGuard, and every permission request
 * refused.
 */
using Microsoft.Web.WebView2.Core;

namespace SolneRen;

/// <summary>
/// The set-up every shell WebView2 shares: the main, wallet and site windows.
/// </summary>
internal static class ShellWebView
{
    public static void LockDown(CoreWebView2 core, string context)
    {
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreHostObjectsAllowed = false;
        // Kept on because the site window's injected provider reaches the host only through
        // postMessage.
        core.Settings.IsWebMessageEnabled = true;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        core.Settings.IsPasswordAutosaveEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;
        DownloadGuard.Attach(core, context);
        // Every permission request is denied without a prompt and logged with the caller's context
        // label.
        core.PermissionRequested += (_, args) =>
        {
            args.State = CoreWebView2PermissionState.Deny;
            Log.Write($"{context}: denied permission {args.PermissionKind}");
        };
    }
}
