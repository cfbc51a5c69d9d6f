/*
 * Hosts a WebView2 page served from a local assets folder under a virtual host, and uses it as a
 * JSON message bridge between the desktop host and the page's wallet script. Loading creates the
 * browser environment, restricts navigation to the single wallet page, injects a shim script and
 * resolves the ready task on the first successful load. Most public calls await that task before
 * talking to the page. RequestAsync posts a request under a fresh id and parks a
 * TaskCompletionSource in pending; Core_WebMessageReceived completes it when a reply with that id
 * arrives and treats id-less messages as events. A static weak reference lets
 * TryGetLiveAccountsAsync reach the most recently constructed window without keeping it alive.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace SolneRen;

public partial class WalletWindow : Window
{
    /// <summary>
    /// Raised with the account list from an "accounts" bridge event, or with an empty array once a
    /// disconnect has been confirmed by the page.
    /// </summary>
    public event Action<string[]>? AccountsChanged;
    /// <summary>
    /// Raised only from the disconnect-all button click; the window does no disconnecting itself,
    /// so subscribers decide what happens.
    /// </summary>
    public event Action? DisconnectAllRequested;
    /// <summary>
    /// Nonzero while RequestAsync calls are waiting for replies; the closing prompt and HideIfIdle
    /// both read it.
    /// </summary>
    public int PendingCount => pending.Count;

    /// <summary>
    /// Returns null rather than an empty array when there is no window, no WebView yet, no
    /// successful page load, or when the probe fails, so callers can tell "unknown" apart from "no
    /// accounts".
    /// </summary>
    public static async Task<string[]?> TryGetLiveAccountsAsync()
    {
        WalletWindow? window = null;
        // The target is read under the same lock the constructor and OnClosed use when they swap
        // the reference.
        lock (CurrentGate)
            current?.TryGetTarget(out window);
        if (window is null || window.WalletWeb.CoreWebView2 is null || !window.ready.Task.IsCompletedSuccessfully)
            return null;
        try
        {
            // The script returns JSON.stringify output and ExecuteScriptAsync JSON-encodes that
            // again, so the text arrives as a JSON string that contains JSON and must be decoded
            // twice.
            var rawJson = await window.WalletWeb.CoreWebView2.ExecuteScriptAsync(
                "(function(){try{return JSON.stringify(typeof window.__quarariaWalletGetAccounts==='function'?window.__quarariaWalletGetAccounts():null)}catch(e){return 'null'}})()");
            using var doc = JsonDocument.Parse(rawJson);
            // For example, a page result of ["0xAB"] arrives wrapped in a JSON string; the first
            // parse unwraps it to the text ["0xAB"], and the second parse below reads the array
            // and yields "0xab".
            var outer = doc.RootElement.ValueKind == JsonValueKind.String
                ? doc.RootElement.GetString()
                : rawJson;
            // When the page function is missing, the script stringifies null, and that text ends
            // up here.
            if (string.IsNullOrWhiteSpace(outer) || outer == "null")
                return null;
            using var accountsDoc = JsonDocument.Parse(outer);
            if (accountsDoc.RootElement.ValueKind != JsonValueKind.Array)
                return null;
            // Non-string entries and empty strings are dropped, and every address is lowercased
            // with the invariant culture.
            return accountsDoc.RootElement.EnumerateArray()
                .Where(x => x.ValueKind == JsonValueKind.String)
                .Select(x => (x.GetString() ?? "").ToLowerInvariant())
                .Where(x => x.Length > 0)
                .ToArray();
        }
        catch (Exception e)
        {
            Log.Write("wallet: live accounts probe failed: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// RunContinuationsAsynchronously stops awaiters from running inline inside the navigation
    /// handler. Because it is only ever set through TrySet calls, whichever outcome comes first
    /// stays for the life of the window, and later reloads cannot throw here.
    /// </summary>
    private readonly TaskCompletionSource<bool> ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Keyed by request id; entries are added and removed by RequestAsync, the message handler,
    /// CancelPending and OnClosed.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> pending = new();

    public WalletWindow()
    {
        InitializeComponent();
        lock (CurrentGate)
            current = new WeakReference<WalletWindow>(this);
        Loaded += WalletWindow_Loaded;
        Closing += (_, e) =>
        {
            // A close is blocked only while requests are pending; the prompt defaults to No, so
            // dismissing it keeps the window open.
            if (pending.Count == 0) return; // idle close: never block
            var r = MessageBox.Show(this,
                "钱包请求还在进行中。关闭会中断当前登录/签名，确定关闭？",
                "QuaraRia Wallet", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            if (r != MessageBoxResult.Yes) e.Cancel = true;
        };
    }

    private const string WalletOrigin = "https://wallet.dewebdesk.local";
    private const string WalletUrl = "https://wallet.dewebdesk.local/android-wallet.html";
    /// <summary>
    /// If this marker file exists when the page first loads, the first navigation adds ?reset=1,
    /// and the marker is deleted after the next successful navigation.
    /// </summary>
    private static readonly string ResetMarker = AppPaths.FilePath("wallet-reset-pending");
    private static readonly object CurrentGate = new();
    private static WeakReference<WalletWindow>? current;
    /// <summary>
    /// Set from the marker or by ReloadWithReset, and cleared by the next successful navigation,
    /// which is also when the marker is deleted.
    /// </summary>
    private bool resetOnLoad;
    /// <summary>
    /// Loaded can fire more than once; this flag makes the environment and handlers get set up only
    /// once.
    /// </summary>
    private bool initialized;

    /// <summary>
    /// Exceptions are caught and routed into ready, so awaiting callers see the failure instead of
    /// it escaping an async void handler.
    /// </summary>
    private async void WalletWindow_Loaded(object sender, RoutedEventArgs e)
    {
        if (initialized) return;
        initialized = true;
        try
        {
            WalletLoading.Visibility = Visibility.Visible;
            WalletWeb.Visibility = Visibility.Collapsed;
            WalletLoadingText.Text = "正在加载 OKX Connect…";
            resetOnLoad = File.Exists(ResetMarker);
            var userData = AppPaths.DirPath("webview2-wallet");
            // A dedicated user-data folder gives the wallet its own profile storage, including the
            // localStorage keys that the approved-site methods read and edit.
            var env = await CoreWebView2Environment.CreateAsync(null, userData);
            await WalletWeb.EnsureCoreWebView2Async(env);
            var core = WalletWeb.CoreWebView2;
            ShellWebView.LockDown(core, "wallet");
            // Only the exact wallet page may load; any other target, even on the same host, is
            // cancelled and logged.
            core.NavigationStarting += (_, args) =>
            {
                if (!IsWalletUrl(args.Uri))
                {
                    args.Cancel = true;
                    Log.Write("wallet: blocked navigation " + args.Uri);
                }
            };
            core.NewWindowRequested += (_, args) =>
            {
                // Popups never open inside the WebView; allowed targets go to the system's default
                // handler instead.
                args.Handled = true;
                if (IsAllowedExternal(args.Uri))
                    OpenExternal(args.Uri);
                else
                    Log.Write("wallet: blocked popup " + args.Uri);
            };
            core.LaunchingExternalUriScheme += (_, args) =>
            {
                args.Cancel = true;
                if (IsAllowedExternal(args.Uri))
                    OpenExternal(args.Uri);
                else
                    Log.Write("wallet: blocked external scheme " + args.Uri);
            };
            // Local wallet assets only.
            var assetsDir = Path.Combine(AppContext.BaseDirectory, "Assets", "wallet");
            // URLs on this virtual host are served straight from the assets folder on disk.
            core.SetVirtualHostNameToFolderMapping(
                "wallet.dewebdesk.local",
                assetsDir,
                CoreWebView2HostResourceAccessKind.Allow);
            var shimSource = await File.ReadAllTextAsync(Path.Combine(assetsDir, "wallet-shim-pc.js"));
            // Registered before Navigate so the shim runs on every new document, including reset
            // reloads.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(shimSource);
            core.WebMessageReceived += Core_WebMessageReceived;
            // Runs on every navigation, not just the first. Later successes still reveal the page,
            // but they leave ready as it is.
            core.NavigationCompleted += (_, args) =>
            {
                if (args.IsSuccess)
                {
                    if (resetOnLoad)
                    {
                        resetOnLoad = false;
                        // Deletion errors are ignored; a leftover marker only means the next
                        // launch resets again.
                        try { File.Delete(ResetMarker); } catch { }
                    }
                    WalletWeb.Visibility = Visibility.Visible;
                    WalletLoading.Visibility = Visibility.Collapsed;
                    ready.TrySetResult(true);
                    Log.Write("wallet: page loaded");
                    SetStatus("wallet page loaded");
                }
                else
                {
                    WalletLoadingText.Text = "OKX Connect 加载失败：" + args.WebErrorStatus;
                    Log.Write("wallet: navigation failed " + args.WebErrorStatus);
                    ready.TrySetException(new InvalidOperationException("wallet navigation failed: " + args.WebErrorStatus));
                    SetStatus("wallet navigation failed");
                }
            };
            SetStatus("loading OKX Connect…");
            // With the marker present this loads android-wallet.html?reset=1; IsWalletUrl still
            // accepts it because it ignores the query.
            core.Navigate(WalletUrl + (resetOnLoad ? "?reset=1" : ""));
        }
        catch (Exception ex)
        {
            ready.TrySetException(ex);
            SetStatus("wallet init failed: " + ex.Message);
        }
    }

    /// <summary>
    /// One-way test message with no id, so no reply is awaited; it does nothing if the WebView has
    /// not been created.
    /// </summary>
    public void SendPocPing(string message)
    {
        try
        {
            var payload = JsonSerializer.Serialize(new { host = true, payload = new { type = "poc", message } });
            WalletWeb.CoreWebView2?.PostWebMessageAsJson(payload);
        }
        catch (Exception e)
        {
            SetStatus("bridge send failed: " + e.Message);
        }
    }

    /// <summary>
    /// The flags and hints are passed verbatim to the page script and are not checked here. Waits
    /// up to 30 s for the page to be ready, then up to 5 minutes for the reply; either wait throws
    /// TimeoutException when it runs out.
    /// </summary>
    public async Task<JsonElement> RequestAsync(
        string method,
        object[] parameters,
        string origin,
        bool strict,
        bool forceConnect,
        string chainHint = "56",
        string windowId = "quararia-cloud",
        bool siteApproved = true,
        bool nativeConfirmed = true)
    {
        await ready.Task.WaitAsync(TimeSpan.FromSeconds(30));
        var core = WalletWeb.CoreWebView2 ?? throw new InvalidOperationException("wallet WebView2 is not ready");
        // For example "cloud-personal_sign-" followed by 32 hex digits; the TryAdd check below
        // still guards against a clash.
        var id = "cloud-" + method + "-" + Guid.NewGuid().ToString("N");
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The entry is registered before posting, so even an immediate reply finds it.
        if (!pending.TryAdd(id, tcs))
            throw new InvalidOperationException("duplicate wallet request id");
        try
        {
            var payload = JsonSerializer.Serialize(new { host = true, payload = new Dictionary<string, object?>
            {
                ["id"] = id,
                ["origin"] = origin,
                ["method"] = method,
                ["params"] = parameters,
                ["chainHint"] = chainHint,
                ["strict"] = strict,
                ["forceConnect"] = forceConnect,
                ["siteApproved"] = siteApproved,
                ["nativeConfirmed"] = nativeConfirmed,
                ["windowId"] = windowId
            } });
            // Do not steal the wallet window focus: the user can be interacting with the site
            // (or have the site itself on top). Sign/send still requires the real OKX App, but
            // the PC shell must not pop itself up or shift the page just because confirmation is pending.
            var needsOkxSignature = method is "personal_sign" or "eth_signTypedData_v4" or "eth_sendTransaction";
            // Only the status text changes here; the window is not activated.
            SetStatus(needsOkxSignature ? "请在 OKX App 中确认…" : "正在打开钱包…");
            Log.Write("wallet: request " + method);
            core.PostWebMessageAsJson(payload);
            // Transactions can legitimately wait for mobile wallet scanning/manual confirmation.
            return await tcs.Task.WaitAsync(TimeSpan.FromMinutes(5));
        }
        finally
        {
            // Runs on success, error and timeout alike, so pending holds only in-flight requests;
            // removing an entry already cleared by CancelPending or OnClosed is harmless.
            pending.TryRemove(id, out _);
        }
    }

    /// <summary>
    /// Never throws; failures are reported only through the status line and the log.
    /// </summary>
    public async Task DisconnectWalletAsync()
    {
        try
        {
            var core = WalletWeb.CoreWebView2;
            if (core is null) return;
            // __quarariaWalletDisconnectAll returns a Promise; start it in the background and
            // poll for its result so the host gets a single awaitable disconnect.
            await core.ExecuteScriptAsync(
                "(function(){window.__quarariaWalletDisconnectResult='running';(async()=>{try{if(window.__quarariaWalletDisconnectAll)await window.__quarariaWalletDisconnectAll();window.__quarariaWalletDisconnectResult='ok'}catch(e){window.__quarariaWalletDisconnectResult='err:'+e.message}})();return 'started'})()");
            var completed = false;
            // Polls 60 times at 100 ms, about 6 seconds. "ok" succeeds, an "err:" prefix stops
            // early, and "running" or anything else keeps waiting.
            for (var i = 0; i < 60; i++)
            {
                await Task.Delay(100);
                // The script result comes back as a JSON string literal such as "ok" with its
                // quotes, which Trim removes.
                var r = (await core.ExecuteScriptAsync("window.__quarariaWalletDisconnectResult || ''")).Trim('"');
                if (r == "ok") { completed = true; break; }
                if (r.StartsWith("err:", StringComparison.Ordinal)) break;
            }
            if (!completed)
            {
                SetStatus("wallet disconnect incomplete");
                Log.Write("wallet: disconnect did not complete");
                return;
            }
            SetStatus("wallet disconnected");
            // An empty list is raised only after the page confirms "ok".
            AccountsChanged?.Invoke(Array.Empty<string>());
        }
        catch (Exception e)
        {
            SetStatus("wallet disconnect failed: " + e.Message);
            Log.Write("wallet: disconnect failed: " + e.Message);
        }
    }

    public void ReloadWithReset()
    {
        try
        {
            // Navigate with ?reset=1 instead of deleting the user-data folder of the live instance.
            resetOnLoad = true;
            WalletWeb.CoreWebView2?.Navigate(WalletUrl + "?reset=1");
            SetStatus("wallet cache reset");
        }
        catch (Exception e)
        {
            Log.Write("wallet: reset navigation failed: " + e.Message);
        }
    }

    /// <summary>
    /// Pending is checked twice: first on the calling thread to skip a needless dispatch, then
    /// again on the UI thread, since a request may have started in between.
    /// </summary>
    public void HideIfIdle()
    {
        Log.Write("wallet: HideIfIdle pending=" + pending.Count + " visible=" + IsVisible);
        if (pending.Count > 0) return;
        try
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(HideIfIdle));
                return;
            }
            if (pending.Count > 0 || !IsVisible) return;
            Hide();
            Log.Write("wallet: auto-hidden after site request");
        }
        catch (Exception e)
        {
            Log.Write("wallet: auto-hide failed: " + e.Message);
        }
    }

    /// <summary>
    /// Returns JSON array text of {origin, expiry} objects sorted by origin, with expiry 0 when no
    /// entry exists; for example, origins b and a with only a having an expiry of 5 give a first
    /// with 5, then b with 0. Unlike the live-accounts probe, it throws if the page is not ready.
    /// </summary>
    public async Task<string> GetApprovedSitesJsonAsync()
    {
        await ready.Task.WaitAsync(TimeSpan.FromSeconds(30));
        const string script = """
(function(){
  try{
    var a = JSON.parse(localStorage.getItem('quararia.electron.wc.origins') || '[]');
    var e = JSON.parse(localStorage.getItem('quararia.electron.wc.origins.exp') || '{}');
    return JSON.stringify(a.map(function(o){ return {origin:o, expiry:Number(e[o]||0)}; })
      .sort(function(x,y){ return x.origin < y.origin ? -1 : x.origin > y.origin ? 1 : 0; }));
  }catch(err){ return '[]'; }
})()
""";
        var result = await (WalletWeb.CoreWebView2 ?? throw new InvalidOperationException("wallet WebView2 is not ready")).ExecuteScriptAsync(script);
        try
        {
            using var doc = JsonDocument.Parse(result);
            // The result is double-encoded in the same way as the live-accounts probe; text that
            // fails to parse falls back to an empty array.
            return doc.RootElement.ValueKind == JsonValueKind.String
                ? doc.RootElement.GetString() ?? "[]"
                : result;
        }
        catch
        {
            return "[]";
        }
    }

    /// <summary>
    /// Removes the origin from the origin list, the expiry map and the chain map in one script. The
    /// script's "ok" or "err:" result is not read, and the log line is written either way.
    /// </summary>
    public async Task RevokeApprovedSiteAsync(string origin)
    {
        if (string.IsNullOrWhiteSpace(origin)) return;
        await ready.Task.WaitAsync(TimeSpan.FromSeconds(30));
        var core = WalletWeb.CoreWebView2 ?? throw new InvalidOperationException("wallet WebView2 is not ready");
        // Serializing the origin as JSON turns it into a quoted JavaScript string literal with its
        // quotes escaped, which becomes the script's argument.
        var literal = JsonSerializer.Serialize(origin);
        await core.ExecuteScriptAsync("""
(function(o){try{var a=JSON.parse(localStorage.getItem('quararia.electron.wc.origins')||'[]');a=a.filter(function(x){return x!==o;});var e=JSON.parse(localStorage.getItem('quararia.electron.wc.origins.exp')||'{}');delete e[o];var c=JSON.parse(localStorage.getItem('quararia.electron.wc.originchain')||'{}');delete c[o];localStorage.setItem('quararia.electron.wc.origins',JSON.stringify(a));localStorage.setItem('quararia.electron.wc.origins.exp',JSON.stringify(e));localStorage.setItem('quararia.electron.wc.originchain',JSON.stringify(c));return 'ok'}catch(x){return 'err:'+x.message}})(
""" + literal + ")");
        Log.Write("wallet: revoked site " + origin);
    }

    private void DisconnectAll_Click(object sender, RoutedEventArgs e) => DisconnectAllRequested?.Invoke();

    /// <summary>
    /// Fails every waiter with WalletRequestException; their own finally blocks then find nothing
    /// left to remove.
    /// </summary>
    public void CancelPending()
    {
        foreach (var waiter in pending.Values)
            waiter.TrySetException(new WalletRequestException("wallet disconnected"));
        pending.Clear();
    }

    /// <summary>
    /// Accepts either a JSON object or a JSON string whose content is JSON, and returns the object
    /// in both cases. The Clone calls are needed because the documents are disposed when the method
    /// returns; a null string parses as an empty object.
    /// </summary>
    private static JsonElement ParsePayload(string raw)
    {
        using var first = JsonDocument.Parse(raw);
        var root = first.RootElement;
        if (root.ValueKind == JsonValueKind.String)
        {
            using var nested = JsonDocument.Parse(root.GetString() ?? "{}");
            return nested.RootElement.Clone();
        }
        return root.Clone();
    }

    private void Core_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            if (!IsWalletUrl(e.Source))
            {
                Log.Write("wallet: rejected message from " + e.Source);
                return;
            }
            // Oversized messages are dropped before any parsing.
            if (e.WebMessageAsJson.Length > 65536)
            {
                Log.Write("wallet: rejected oversized bridge message");
                return;
            }
            var payload = ParsePayload(e.WebMessageAsJson);
            // Any message with a string id is treated as a reply and never as an event. Unknown
            // ids, or ids already removed by a timeout or a cancel, are dropped silently.
            if (payload.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String)
            {
                var id = idEl.GetString() ?? "";
                if (pending.TryRemove(id, out var tcs))
                {
                    // An error takes precedence over a result. An object error yields its message;
                    // any other shape yields its raw JSON text.
                    if (payload.TryGetProperty("error", out var err))
                    {
                        var msg = err.ValueKind == JsonValueKind.Object && err.TryGetProperty("message", out var m)
                            ? m.GetString() ?? "wallet error"
                            : err.ToString();
                        Log.Write("wallet: response error " + msg);
                        tcs.TrySetException(new WalletRequestException(msg));
                    }
                    else if (payload.TryGetProperty("result", out var result))
                    {
                        tcs.TrySetResult(result.Clone());
                    }
                    else
                    {
                        Log.Write("wallet: response has no result; treating as null");
                        // A reply with neither error nor result resolves to JSON null.
                        tcs.TrySetResult(JsonSerializer.SerializeToElement<object?>(null));
                    }
                }
                return;
            }
            var type = payload.TryGetProperty("type", out var t) ? t.GetString() ?? "" : "";
            switch (type)
            {
                case "debug":
                    Log.Write("wallet debug: " + (payload.TryGetProperty("message", out var dm) ? dm.GetString() : "debug"));
                    break;
                case "poc":
                    SetStatus("BRIDGE OK: " + (payload.TryGetProperty("message", out var msg) ? msg.GetString() : "pong"));
                    break;
                case "accounts":
                    // Unlike TryGetLiveAccountsAsync, address case is kept as received.
                    var accounts = payload.TryGetProperty("accounts", out var acc) && acc.ValueKind == JsonValueKind.Array
                        ? acc.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToArray()
                        : Array.Empty<string>();
                    AccountsChanged?.Invoke(accounts);
                    SetStatus("wallet: accounts event");
                    break;
                case "chain":
                    SetStatus("wallet: chain event");
                    break;
                case "open_url":
                    // Page-requested links go through the same allow-list as popups.
                    OpenExternal(payload.TryGetProperty("url", out var u) ? u.GetString() : null);
                    break;
                case "error":
                    SetStatus("wallet error: " + (payload.TryGetProperty("message", out var em) ? em.GetString() : ""));
                    break;
                case "focus":
                    // This is the only place where the window brings itself to the front.
                    Activate();
                    break;
            }
        }
        catch (Exception ex)
        {
            SetStatus("bridge parse failed: " + ex.Message);
        }
    }

    private static bool IsWalletUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        return string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase)
            && string.Equals(uri.Host, "wallet.dewebdesk.local", StringComparison.OrdinalIgnoreCase)
            && string.Equals(uri.AbsolutePath, "/android-wallet.html", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The four listed custom schemes are always accepted; https is accepted only for the four
    /// exact hosts, and every other scheme, http included, is rejected.
    /// </summary>
    internal static bool IsAllowedExternal(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        var scheme = uri.Scheme.ToLowerInvariant();
        if (scheme == "okx" || scheme == "okxwallet" || scheme == "okxweb3" || scheme == "metamask") return true;
        if (!string.Equals(scheme, "https", StringComparison.OrdinalIgnoreCase)) return false;
        var host = uri.Host.ToLowerInvariant();
        return host == "okx.com" || host == "www.okx.com" || host == "web3.okx.com" || host == "link.okx.com";
    }

    /// <summary>
    /// The check runs again here because open_url messages reach this method without any earlier
    /// check. When a link is blocked, only the part before '?' is logged.
    /// </summary>
    private void OpenExternal(string? url)
    {
        if (!IsAllowedExternal(url ?? ""))
        {
            Log.Write("wallet: blocked external " + (url ?? "(null)").Split('?')[0]);
            SetStatus("blocked external link");
            return;
        }
        try
        {
            var safe = url!;
            Process.Start(new ProcessStartInfo(safe) { UseShellExecute = true });
            // The status line shows at most the first 48 characters of the URL.
            SetStatus("opened external: " + safe[..Math.Min(safe.Length, 48)]);
        }
        catch (Exception e)
        {
            SetStatus("open external failed: " + e.Message);
        }
    }

    /// <summary>
    /// Clears the static reference only when it still points at this window, so closing an older
    /// window cannot unregister a newer one. Waiters get InvalidOperationException here, which
    /// differs from CancelPending's WalletRequestException.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        lock (CurrentGate)
        {
            if (current is not null && current.TryGetTarget(out var t) && ReferenceEquals(t, this))
                current = null;
        }
        foreach (var waiter in pending.Values)
            waiter.TrySetException(new InvalidOperationException("wallet window closed"));
        pending.Clear();
        base.OnClosed(e);
    }

    /// <summary>
    /// Marshals to the UI thread synchronously. Text longer than 220 characters is cut, so a
    /// 300-character message shows 220 characters plus an ellipsis.
    /// </summary>
    private void SetStatus(string text)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => SetStatus(text));
            return;
        }
        WalletStatus.Text = text.Length <= 220 ? text : text[..220] + "…";
    }
}

/// <summary>
/// Marks failures reported by the wallet page or by CancelPending, keeping them apart from timeouts
/// and window-closed errors.
/// </summary>
public sealed class WalletRequestException(string message) : Exception(message);
