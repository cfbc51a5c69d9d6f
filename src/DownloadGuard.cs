/*
 * Asks the user to confirm every download a WebView2 page starts, and logs each request and
 * decision. Attach adds a DownloadStarting handler that works out a file name and flags risky
 * extensions and non-HTTPS sources. It then shows a Yes/No warning that defaults to No and cancels
 * the download unless Yes is chosen. Allowed downloads continue through WebView2's normal download
 * handling.
 */
using Microsoft.Web.WebView2.Core;
using System.IO;
using System.Windows;

namespace SolneRen;

/// <summary>
/// WebView2 DownloadStarting 审计 — 文件名、来源、扩展名风险。
/// WebView2 默认保存到 Downloads 目录（标准 Edge 行为）。
/// </summary>
public static class DownloadGuard
{
    /// <summary>
    /// Besides executables and scripts, web page formats (.html, .htm, .svg, .xhtml) count as
    /// risky. Matching ignores case, and a name without an extension gives "", which is not risky.
    /// </summary>
    private static readonly HashSet<string> RiskyExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".msi", ".msix", ".appx", ".bat", ".cmd", ".com", ".scr",
        ".ps1", ".psm1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".hta",
        ".jar", ".dll", ".lnk", ".reg", ".iso", ".img", ".apk", ".html", ".htm",
        ".svg", ".xhtml",
    };

    public static void Attach(CoreWebView2 core, string context)
    {
        core.DownloadStarting += (_, args) =>
        {
            var op = args.DownloadOperation;
            var uri = op.Uri ?? "";
            var name = "";
            try
            {
                // Prefers the planned save name, then falls back to the last segment of the URL
                // path, then to "(unknown)"; path errors are swallowed.
                name = Path.GetFileName(op.ResultFilePath ?? "");
            }
            catch
            {
            }
            if (name.Length == 0)
            {
                try
                {
                    name = Path.GetFileName(new Uri(uri).AbsolutePath);
                }
                catch
                {
                }
            }
            if (name.Length == 0)
            {
                name = "(unknown)";
            }
            var ext = Path.GetExtension(name);
            bool risky = RiskyExtensions.Contains(ext);
            var https = Uri.TryCreate(uri, UriKind.Absolute, out var parsed)
                && string.Equals(parsed.Scheme, "https", StringComparison.OrdinalIgnoreCase);

            // The source shown is capped at 240 characters plus an ellipsis.
            var message =
                "站点请求下载文件：\n\n" +
                "文件名：" + name + "\n" +
                "来源：" + (uri.Length > 240 ? uri.Substring(0, 240) + "…" : uri) + "\n\n" +
                (risky
                    ? "⚠ 这是可执行/脚本/网页类型，可能危害系统。\n\n"
                    : "") +
                (https ? "" : "⚠ 不是 HTTPS 下载。\n\n") +
                "只在你信任该站点和文件时允许。";

            var safeUri = uri;
            try
            {
                // The log keeps scheme, host and path only, dropping query and fragment.
                if (Uri.TryCreate(uri, UriKind.Absolute, out var safeParsed))
                {
                    safeUri = safeParsed.GetLeftPart(UriPartial.Path);
                }
            }
            catch
            {
            }
            Log.Write($"download: request {context} {name} {safeUri}");

            var choice = MessageBox.Show(
                message,
                "QuaraRia 下载确认",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);
            // Closing the box and pressing No both cancel.
            if (choice != MessageBoxResult.Yes)
            {
                args.Cancel = true;
                Log.Write("download: cancelled " + name);
                return;
            }

            Log.Write("download: allowed " + name + " risky=" + risky);
            // Leave Handled=false: WebView2 default save prompt + Downloads bar.
        };
    }
}
