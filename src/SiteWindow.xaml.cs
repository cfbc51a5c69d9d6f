/*
 * Hosts a third-party page in a WebView2 and relays the wallet requests that the injected provider
 * script posts to the wallet window. Each message is checked against the window's current origin
 * and run through HandleRequestAsync. That method may check a stored session or ask the user in
 * SiteAuthWindow, and the answer goes back by running the page's reply function. Connected origins
 * live in one static dictionary shared by all open windows, loaded lazily from a JSON file and
 * guarded by SessionGate. The static methods change that dictionary and push events to every open
 * window. Each window caches one session check per origin until a revoke or disconnect clears it.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace SolneRen;

/// <summary>
/// A third-party site in its own WebView2. The page reaches the wallet only through the injected
/// EIP-1193 provider: account access and every signature, transaction or chain switch are asked in
/// SiteAuthWindow first. Connected origins are kept in site-sessions.json.
/// </summary>
public partial class SiteWindow : Window
{
    /// <summary>
    /// Messages longer than this many characters are dropped unanswered, before any JSON parsing.
    /// </summary>
    private const int MaxMessageChars = 65536;
    private static readonly string SessionsPath = AppPaths.FilePath("site-sessions.json");
    /// <summary>
    /// Every shown read or write of sessions, and every save to the file, happens while holding
    /// this lock.
    /// </summary>
    private static readonly object SessionGate = new();
    /// <summary>
    /// Open site windows, touched on the UI thread only.
    /// </summary>
    private static readonly List<SiteWindow> OpenWindows = new();
    /// <summary>
    /// Null until Sessions() first fills it from the file; DisconnectAllWallets replaces it with an
    /// empty map.
    /// </summary>
    private static Dictionary<string, SiteSession>? sessions;

    /// <summary>
    /// Posts {id, method, params} to the host and settles each promise when the host answers
    /// through __quarariaSiteReply. Host events arrive through __quarariaSiteEvent.
    /// </summary>
    private const string ProviderScript = """
(function(){
  if (window.ethereum && window.ethereum.isQuaraRia) return;
  var pending = {}, listeners = {}, seq = 0;
  var provider = {
    isQuaraRia: true,
    request: function(args){
      if (!args || typeof args.method !== 'string') {
        var bad = new Error('invalid request'); bad.code = -32600; return Promise.reject(bad);
      }
      var id = 'q' + (++seq) + '-' + Date.now();
      return new Promise(function(resolve, reject){
        pending[id] = { resolve: resolve, reject: reject };
        window.chrome.webview.postMessage({ id: id, method: args.method, params: args.params === undefined ? [] : args.params });
      });
    },
    on: function(name, fn){ (listeners[name] = listeners[name] || []).push(fn); return provider; },
    removeListener: function(name, fn){ listeners[name] = (listeners[name] || []).filter(function(x){ return x !== fn; }); return provider; }
  };
  Object.defineProperty(window, '__quarariaSiteReply', { value: function(id, error, result){
    var p = pending[id]; if (!p) return; delete pending[id];
    if (error) { var e = new Error(error.message); e.code = error.code; p.reject(e); } else p.resolve(result);
  } });
  Object.defineProperty(window, '__quarariaSiteEvent', { value: function(name, data){
    (listeners[name] || []).slice().forEach(function(fn){ try { fn(data); } catch (e) {} });
  } });
  window.ethereum = provider;
})();
""";

    /// <summary>
    /// These methods open SiteAuthWindow on every call, even with a live session; any other method
    /// not handled in the switch goes straight to the wallet, approved only when a session is live.
    /// </summary>
    private static readonly HashSet<string> AskEveryTime = new(StringComparer.Ordinal)
    {
        "personal_sign", "eth_signTypedData_v4", "eth_sendTransaction", "wallet_switchEthereumChain"
    };

    private readonly string startUrl;
    private readonly Func<WalletWindow> wallet;
    /// <summary>
    /// Optional texts clicked once each, in order, after the first successful navigation.
    /// </summary>
    private readonly string? clickText;
    private readonly string? clickText2;
    /// <summary>
    /// Twelve hex characters of a fresh GUID; names the private profile folder in independent mode
    /// and goes with each wallet request.
    /// </summary>
    private readonly string windowId = "site-" + Guid.NewGuid().ToString("N")[..12];
    /// <summary>
    /// Settled by the first navigation result or an init failure, and awaited by RunSelfTestAsync;
    /// continuations run asynchronously so completing it inside a WebView2 event doesn't run the
    /// waiting code inline.
    /// </summary>
    private readonly TaskCompletionSource<bool> loaded = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// One session check per origin reached in this window; true when the origin's session is
    /// live here.
    /// </summary>
    private readonly Dictionary<string, Task<bool>> sessionChecks = new(StringComparer.Ordinal);
    /// <summary>
    /// "bsc", "xlayer" or "web"; after construction only an approved wallet_switchEthereumChain
    /// changes it.
    /// </summary>
    private string chain;
    /// <summary>
    /// Set only in independent profile mode, so OnClosed deletes a per-window folder and never a
    /// shared host folder.
    /// </summary>
    private string? userDataFolder;
    private CoreWebView2? core;
    /// <summary>
    /// Keeps the scripted clicks to the first completed navigation.
    /// </summary>
    private bool clicksStarted;

    /// <summary>
    /// The window joins OpenWindows before WebView2 exists; broadcasts skip it safely because
    /// CurrentOrigin stays null until core is set.
    /// </summary>
    public SiteWindow(string url, Func<WalletWindow> wallet, string? clickText = null, string? clickText2 = null,
        string chainHint = "")
    {
        InitializeComponent();
        startUrl = url;
        this.wallet = wallet;
        this.clickText = clickText;
        this.clickText2 = clickText2;
        chain = NormalizeChain(chainHint);
        OpenWindows.Add(this);
        Loaded += SiteWindow_Loaded;
    }

    /// <summary>
    /// Accounts as the wallet returned them and the chain name at connect time; later only Accounts
    /// is replaced, through a with expression.
    /// </summary>
    private sealed record SiteSession(string[] Accounts, string Chain);

    /// <summary>
    /// Any chain other than xlayer, including "web", reports the bsc id; "56" and "0x38" are the
    /// same number in decimal and hex.
    /// </summary>
    private string ChainIdDecimal => chain == "xlayer" ? "196" : "56";
    private string ChainIdHex => chain == "xlayer" ? "0xc4" : "0x38";

    public static bool IsSafeSiteUrl(string url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            && uri.Host.Length > 0
            && uri.UserInfo.Length == 0;
    }

    public static bool IsAllowedExternalUri(Uri uri) => WalletWindow.IsAllowedExternal(uri.OriginalString);

    /// <summary>
    /// Trims and lower-cases first, so " BNB " gives "bsc"; null, empty or unknown hints give
    /// "web".
    /// </summary>
    public static string NormalizeChain(string chain)
    {
        return (chain ?? "").Trim().ToLowerInvariant() switch
        {
            "bsc" or "bnb" or "56" => "bsc",
            "xlayer" or "196" => "xlayer",
            _ => "web"
        };
    }

    /// <summary>
    /// Clears sessions in memory and on disk, then empties each window's cached checks so the next
    /// request rechecks, and tells each page it has no accounts and is disconnected. OpenWindows
    /// and sessionChecks are used without a lock, so this belongs on the UI thread.
    /// </summary>
    public static void DisconnectAllWallets()
    {
        lock (SessionGate)
        {
            sessions = new Dictionary<string, SiteSession>(StringComparer.Ordinal);
            SaveSessions();
        }
        Log.Write("site: all site wallet sessions cleared");
        foreach (var window in OpenWindows.ToArray())
        {
            window.sessionChecks.Clear();
            _ = window.SendDisconnectAsync(window.CurrentOrigin);
        }
    }

    /// <summary>
    /// Only origins whose check has finished true in an open window get their stored accounts
    /// replaced and an accountsChanged event; a pending or false check is skipped.
    /// </summary>
    public static void UpdateAllWalletAccounts(string[] accounts)
    {
        foreach (var window in OpenWindows.ToArray())
        {
            var origin = window.CurrentOrigin;
            if (origin is null || !window.HasLiveSession(origin)) continue;
            lock (SessionGate)
            {
                var stored = Sessions();
                // A session removed since the check was cached is skipped without sending an
                // event.
                if (!stored.TryGetValue(origin, out var session)) continue;
                stored[origin] = session with { Accounts = accounts };
                SaveSessions();
            }
            _ = window.SendEventAsync(origin, "accountsChanged", accounts);
        }
    }

    /// <summary>
    /// Removes one origin's stored session and its cached check in every window; only windows now
    /// on that origin get the disconnect events, and the others recheck on their next request.
    /// </summary>
    public static void RevokeSiteSession(string origin)
    {
        lock (SessionGate)
        {
            if (Sessions().Remove(origin)) SaveSessions();
        }
        Log.Write("site: session revoked " + origin);
        foreach (var window in OpenWindows.ToArray())
        {
            window.sessionChecks.Remove(origin);
            if (window.CurrentOrigin == origin) _ = window.SendDisconnectAsync(origin);
        }
    }

    /// <summary>
    /// Checks end to end that the provider was injected and that eth_chainId goes from page to host
    /// and back. WaitAsync throws after 45 s, and a faulted load rethrows its exception here.
    /// </summary>
    public async Task RunSelfTestAsync()
    {
        Log.Write("site selftest: waiting for " + MainWindow.SafeLogUrl(startUrl));
        await loaded.Task.WaitAsync(TimeSpan.FromSeconds(45));
        Log.Write("site selftest: page loaded " + windowId);
        var web = core ?? throw new InvalidOperationException("site WebView2 is not ready");
        // ExecuteScriptAsync returns the result as JSON, so a function type comes back as a quoted
        // string.
        var provider = await web.ExecuteScriptAsync("typeof (window.ethereum && window.ethereum.request)");
        if (provider != "\"function\"") throw new InvalidOperationException("provider not injected: " + provider);
        Log.Write("site selftest: provider injected");
        // Starts the request without waiting in the page; 'started' is the script's value, and the
        // answer is read later from a page global.
        await web.ExecuteScriptAsync(
            "window.__quarariaSelfTestChain='';window.ethereum.request({method:'eth_chainId'})" +
            ".then(function(c){window.__quarariaSelfTestChain=String(c)},function(e){window.__quarariaSelfTestChain='err:'+e.message});'started'");
        var answer = "";
        // 50 polls 100 ms apart, about 5 s for the round trip through the host.
        for (var i = 0; i < 50 && answer.Length == 0; i++)
        {
            await Task.Delay(100);
            // An unsettled request reads as an empty string and keeps the loop going.
            answer = JsonSerializer.Deserialize<string>(await web.ExecuteScriptAsync("window.__quarariaSelfTestChain||''")) ?? "";
        }
        // Passes only when the page received the current chain's hex id, e.g. "0x38" for bsc or
        // web.
        if (answer != ChainIdHex) throw new InvalidOperationException("eth_chainId through host failed: " + (answer.Length == 0 ? "timeout" : answer));
        Log.Write("site selftest: eth_chainId=" + answer);
    }

    /// <summary>
    /// Creates the environment on the profile folder, locks down the settings, installs the
    /// handlers and the provider script, and navigates only after that. The first document
    /// therefore already has the script and the handlers. Any failure faults loaded, so the
    /// self-test fails at once.
    /// </summary>
    private async void SiteWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribed first so initialization runs at most once.
        Loaded -= SiteWindow_Loaded;
        try
        {
            SetStatus("正在打开 " + MainWindow.SafeLogUrl(startUrl) + " · " + chain);
            var env = await CoreWebView2Environment.CreateAsync(userDataFolder: ProfileFolder());
            await SiteWeb.EnsureCoreWebView2Async(env);
            core = SiteWeb.CoreWebView2;
            ShellWebView.LockDown(core, "site");
            // Top-level navigations to URLs failing IsSafeSiteUrl are cancelled and logged.
            core.NavigationStarting += (_, args) =>
            {
                if (IsSafeSiteUrl(args.Uri)) return;
                args.Cancel = true;
                Log.Write("site: blocked navigation " + MainWindow.SafeLogUrl(args.Uri));
            };
            core.NewWindowRequested += (_, args) =>
            {
                // No WebView2 popup is created; a safe popup URL opens in this window.
                args.Handled = true;
                if (IsSafeSiteUrl(args.Uri)) core.Navigate(args.Uri);
                else Log.Write("site: blocked popup " + MainWindow.SafeLogUrl(args.Uri));
            };
            // The launch is always cancelled inside WebView2; only a user-initiated URI that
            // parses and passes WalletWindow's allow-list is handed to the shell.
            core.LaunchingExternalUriScheme += (_, args) =>
            {
                args.Cancel = true;
                if (!args.IsUserInitiated || !Uri.TryCreate(args.Uri, UriKind.Absolute, out var external)
                    || !IsAllowedExternalUri(external))
                {
                    Log.Write("site: blocked external scheme " + MainWindow.SafeLogUrl(args.Uri));
                    return;
                }
                try { Process.Start(new ProcessStartInfo(args.Uri) { UseShellExecute = true }); }
                catch (Exception ex) { Log.Write($"site: external open failed: {ex.Message}"); }
            };
            core.DocumentTitleChanged += (_, _) => Title = "QuaraRia · " + core.DocumentTitle;
            // Runs in every new document, the start page included; the script's isQuaraRia check
            // stops a second install in the same page.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(ProviderScript);
            core.WebMessageReceived += Core_WebMessageReceived;
            core.NavigationCompleted += Core_NavigationCompleted;
            // Checked inside the try, so a start URL failing IsSafeSiteUrl faults loaded through
            // the catch.
            if (!IsSafeSiteUrl(startUrl)) throw new InvalidOperationException("unsafe site URL");
            core.Navigate(startUrl);
        }
        catch (Exception ex)
        {
            Log.Write($"site: WebView2 init failed: {ex.Message}");
            SetStatus("站点窗口初始化失败：" + ex.Message);
            loaded.TrySetException(ex);
        }
    }

    /// <summary>
    /// Only the first result settles loaded, since later TrySet calls do nothing; every later
    /// navigation still updates the status and restores any session.
    /// </summary>
    private async void Core_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (!e.IsSuccess)
        {
            Log.Write($"site: navigation failed: {e.WebErrorStatus}");
            SetStatus("站点打开失败：" + e.WebErrorStatus);
            loaded.TrySetException(new InvalidOperationException("site navigation failed: " + e.WebErrorStatus));
            return;
        }
        loaded.TrySetResult(true);
        var origin = CurrentOrigin;
        SetStatus((origin ?? "") + " · " + chain);
        // A cached check is reused, so reloading an origin already checked doesn't ask the wallet
        // again.
        if (origin is not null && await EnsureSessionCheckedAsync(origin))
        {
            // A restored session is announced to the page as if the wallet had just connected.
            await SendEventAsync(origin, "accountsChanged", StoredSession(origin)?.Accounts ?? []);
        }
        if (clicksStarted) return;
        // Set before any await so a navigation completing during the clicks can't start them a
        // second time.
        clicksStarted = true;
        if (!string.IsNullOrWhiteSpace(clickText)) await ClickTextAsync(clickText);
        if (!string.IsNullOrWhiteSpace(clickText2)) await ClickTextAsync(clickText2);
    }

    private async Task ClickTextAsync(string text)
    {
        // Clicks the first visible button or link whose text holds the given text, ignoring case,
        // polling every 500 ms for about 15 s.
        var script = "(function(t){t=t.toLowerCase();var els=document.querySelectorAll('button,a,[role=button]');" +
                     "for(var i=0;i<els.length;i++){var el=els[i],r=el.getBoundingClientRect();" +
                     "if(r.width>0&&r.height>0&&(el.innerText||el.textContent||'').toLowerCase().indexOf(t)>=0){el.click();return 'clicked';}}" +
                     "return 'none';})(" + JsonSerializer.Serialize(text) + ")";
        // Up to 30 tries 500 ms apart, stopping if core is gone; a script error ends the search at
        // once. The text enters the script as a JSON string literal, so quotes in it can't break
        // the script.
        for (var i = 0; i < 30 && core is not null; i++)
        {
            try
            {
                if (await core.ExecuteScriptAsync(script) == "\"clicked\"")
                {
                    Log.Write($"site: clicked \"{text}\"");
                    return;
                }
            }
            catch (Exception ex)
            {
                Log.Write($"site: click \"{text}\" failed: {ex.Message}");
                return;
            }
            await Task.Delay(500);
        }
        Log.Write($"site: click target \"{text}\" not found");
    }

    /// <summary>
    /// Reads one provider message {id, method, params}, runs it and replies to that id. A user
    /// refusal replies with code 4001 and any other failure with -32603. A message dropped before
    /// its id is read gets no reply.
    /// </summary>
    private async void Core_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string? origin = null;
        var id = "";
        try
        {
            // Size and source are checked before parsing; a message from any frame not on the
            // window's current origin is dropped without a reply.
            if (e.WebMessageAsJson.Length > MaxMessageChars) return;
            origin = OriginOf(e.Source);
            if (origin is null || origin != CurrentOrigin) return;
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return;
            id = root.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String ? idEl.GetString() ?? "" : "";
            var method = root.TryGetProperty("method", out var methodEl) && methodEl.ValueKind == JsonValueKind.String ? methodEl.GetString() ?? "" : "";
            // Ids and methods must be 1 to 128 characters long.
            if (id.Length is 0 or > 128 || method.Length is 0 or > 128) return;
            // Missing params give []; a non-array value becomes one element, e.g.
            // {"chainId":"0xc4"} becomes a one-item array. Elements are cloned so they outlive the
            // disposed JsonDocument.
            object[] parameters = !root.TryGetProperty("params", out var p) ? []
                : p.ValueKind == JsonValueKind.Array ? p.EnumerateArray().Select(x => (object)x.Clone()).ToArray()
                : [p.Clone()];
            var result = await HandleRequestAsync(origin, method, parameters);
            await ReplyAsync(origin, id, null, result);
        }
        catch (SiteRequestRejectedException)
        {
            await ReplyAsync(origin, id, new { code = 4001, message = "User rejected the request." }, null);
        }
        catch (Exception ex)
        {
            Log.Write($"site: request failed: {ex.Message}");
            // A timeout's message is replaced by a fixed text; other exception messages reach the
            // page as they are.
            await ReplyAsync(origin, id, new { code = -32603, message = ex is TimeoutException ? "wallet request timed out" : ex.Message }, null);
        }
    }

    /// <summary>
    /// The session check runs first for every method. eth_chainId and eth_accounts are answered
    /// here without the wallet. eth_requestAccounts returns the stored accounts for a live session,
    /// or else asks the user and stores the wallet's answer. The four AskEveryTime methods always
    /// ask the user.
    /// </summary>
    private async Task<object?> HandleRequestAsync(string origin, string method, object[] parameters)
    {
        var hasSession = await EnsureSessionCheckedAsync(origin);
        switch (method)
        {
            case "eth_chainId":
                return ChainIdHex;
            case "eth_accounts":
                return hasSession ? StoredSession(origin)?.Accounts ?? [] : Array.Empty<string>();
            case "eth_requestAccounts":
            {
                if (hasSession && StoredSession(origin) is { } session) return session.Accounts;
                if (!AskUser(origin, method)) throw new SiteRequestRejectedException();
                var result = await CallWalletAsync(origin, method, [], approved: true);
                var accounts = Accounts(result);
                // An empty answer opens no session and is returned as [].
                if (accounts.Length > 0)
                {
                    lock (SessionGate)
                    {
                        Sessions()[origin] = new SiteSession(accounts, chain);
                        SaveSessions();
                    }
                    // Marks the origin live in this window at once, replacing any earlier check
                    // that gave false.
                    sessionChecks[origin] = Task.FromResult(true);
                    Log.Write("site: session opened " + origin);
                }
                return accounts;
            }
        }
        if (!AskEveryTime.Contains(method))
        {
            return await CallWalletAsync(origin, method, parameters, approved: hasSession);
        }
        if (!AskUser(origin, method)) throw new SiteRequestRejectedException();
        var answer = await CallWalletAsync(origin, method, parameters, approved: true);
        // After an approved switch, only a chainId of "0x38" or "0xc4", in any case, changes the
        // window's chain; other ids send no chainChanged. The wallet's answer is returned either
        // way.
        if (method == "wallet_switchEthereumChain" && parameters.FirstOrDefault() is JsonElement target
            && target.ValueKind == JsonValueKind.Object && target.TryGetProperty("chainId", out var idEl)
            && idEl.ValueKind == JsonValueKind.String)
        {
            var next = (idEl.GetString() ?? "").ToLowerInvariant() switch { "0x38" => "bsc", "0xc4" => "xlayer", _ => chain };
            if (next != chain)
            {
                chain = next;
                SetStatus(origin + " · " + chain);
                await SendEventAsync(origin, "chainChanged", ChainIdHex);
            }
        }
        return answer;
    }

    /// <summary>
    /// Modal and owned by this window; closing the dialog without choosing counts as a refusal,
    /// since ShowDialog then isn't true.
    /// </summary>
    private bool AskUser(string origin, string method)
    {
        var dialog = new SiteAuthWindow(origin, method, chain, core?.Source) { Owner = this };
        var allowed = dialog.ShowDialog() == true;
        Log.Write($"site: {method} {(allowed ? "allowed" : "denied")} for {origin}");
        return allowed;
    }

    /// <summary>
    /// Asks the factory for the wallet window on each call and passes approved as both siteApproved
    /// and nativeConfirmed; HideIfIdle runs after success or failure.
    /// </summary>
    private async Task<JsonElement> CallWalletAsync(string origin, string method, object[] parameters, bool approved)
    {
        var walletWindow = wallet();
        try
        {
            return await walletWindow.RequestAsync(method, parameters, origin, strict: false, forceConnect: false,
                chainHint: ChainIdDecimal, windowId: windowId, siteApproved: approved, nativeConfirmed: approved);
        }
        finally
        {
            walletWindow.HideIfIdle();
        }
    }

    /// <summary>
    /// The stored session of an origin is live in this window only after the wallet confirms it
    /// holds the session's account; with no live wallet page it is restored only when offline
    /// restore is allowed, and a wallet without that account drops the session.
    /// </summary>
    private Task<bool> EnsureSessionCheckedAsync(string origin)
    {
        // The task itself is cached, so concurrent requests from one origin share one pending
        // check.
        if (!sessionChecks.TryGetValue(origin, out var check))
        {
            check = CheckSessionAsync(origin);
            sessionChecks[origin] = check;
        }
        return check;
    }

    /// <summary>
    /// Compares only the first stored account, lower-cased, with the live list; a stored "0xAB…"
    /// matches only if the list holds "0xab…". The session is removed from the file only when a
    /// live wallet lacks the account.
    /// </summary>
    private async Task<bool> CheckSessionAsync(string origin)
    {
        var session = StoredSession(origin);
        if (session is null || session.Accounts.Length == 0) return false;
        var live = await WalletWindow.TryGetLiveAccountsAsync();
        if (live is null)
        {
            var offline = ProfileSettings.AllowOfflineSiteSession;
            Log.Write($"site: no live wallet; session {origin} {(offline ? "restored offline" : "not restored")}");
            return offline;
        }
        if (live.Contains(session.Accounts[0].ToLowerInvariant()))
        {
            Log.Write("site: session restored " + origin);
            return true;
        }
        lock (SessionGate)
        {
            if (Sessions().Remove(origin)) SaveSessions();
        }
        Log.Write("site: session dropped (account no longer in wallet) " + origin);
        return false;
    }

    /// <summary>
    /// False while the check is running or after it faulted; only a finished true check counts.
    /// </summary>
    private bool HasLiveSession(string origin) =>
        sessionChecks.TryGetValue(origin, out var check) && check.IsCompletedSuccessfully && check.Result;

    /// <summary>
    /// An empty account list goes first, then disconnect with code 4900.
    /// </summary>
    private async Task SendDisconnectAsync(string? origin)
    {
        await SendEventAsync(origin, "accountsChanged", Array.Empty<string>());
        await SendEventAsync(origin, "disconnect", new { code = 4900, message = "disconnected" });
    }

    private Task SendEventAsync(string? origin, string name, object data) =>
        RunOnOriginAsync(origin, $"window.__quarariaSiteEvent&&window.__quarariaSiteEvent({JsonSerializer.Serialize(name)},{JsonSerializer.Serialize(data)})");

    /// <summary>
    /// Every argument is JSON-serialized into the script, so a null error or result arrives as
    /// null.
    /// </summary>
    private Task ReplyAsync(string? origin, string id, object? error, object? result) =>
        RunOnOriginAsync(origin, $"window.__quarariaSiteReply&&window.__quarariaSiteReply({JsonSerializer.Serialize(id)},{JsonSerializer.Serialize(error)},{JsonSerializer.Serialize(result)})");

    private async Task RunOnOriginAsync(string? origin, string script)
    {
        // Nothing is written into a page that has moved to another origin since the request.
        if (core is null || origin is null || origin != CurrentOrigin) return;
        // Script failures are logged and not rethrown, so the async void handlers awaiting this
        // don't throw.
        try { await core.ExecuteScriptAsync(script); }
        catch (Exception ex) { Log.Write($"site: page script failed: {ex.Message}"); }
    }

    /// <summary>
    /// Null before WebView2 starts and on any URL failing IsSafeSiteUrl, such as about:blank.
    /// </summary>
    private string? CurrentOrigin => core is null ? null : OriginOf(core.Source);

    private static string? OriginOf(string? url) =>
        Uri.TryCreate(url ?? "", UriKind.Absolute, out var uri) && IsSafeSiteUrl(url!)
            ? uri.GetLeftPart(UriPartial.Authority).ToLowerInvariant()
            : null;

    private string ProfileFolder()
    {
        var root = AppPaths.DirPath("webview2-sites-profiles");
        // Shared mode: one folder per host, so windows of one host share cookies and cache.
        // Independent mode: a folder of this window's own, removed again when it closes.
        if (ProfileSettings.SharedHostProfile && Uri.TryCreate(startUrl, UriKind.Absolute, out var uri))
            return Path.Combine(root, "host-" + uri.IdnHost.ToLowerInvariant());
        userDataFolder = Path.Combine(root, windowId);
        return userDataFolder;
    }

    protected override void OnClosed(EventArgs e)
    {
        // Removed first so no broadcast reaches a closing window.
        OpenWindows.Remove(this);
        try { SiteWeb.Dispose(); } catch { }
        if (userDataFolder is { } folder)
        {
            // The browser process lets go of its files shortly after the control is disposed.
            _ = Task.Run(async () =>
            {
                // Up to 10 tries 500 ms apart, about 5 s, stopping once the folder is gone; a
                // failed delete is retried on the next round.
                for (var attempt = 0; attempt < 10 && Directory.Exists(folder); attempt++)
                {
                    await Task.Delay(500);
                    try { Directory.Delete(folder, recursive: true); } catch { }
                }
            });
        }
        base.OnClosed(e);
    }

    private static SiteSession? StoredSession(string origin)
    {
        lock (SessionGate) return Sessions().TryGetValue(origin, out var session) ? session : null;
    }

    /// <summary>
    /// The non-empty strings of a JSON array; anything else gives none.
    /// </summary>
    private static string[] Accounts(JsonElement array) =>
        array.ValueKind == JsonValueKind.Array
            ? array.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToArray()
            : [];

    /// <summary>
    /// Loads only once, with the caller holding SessionGate, and a failure isn't retried because
    /// the field is already set. A missing file or one over 256 KiB leaves the map empty. A bad
    /// entry stops the load but keeps the entries read before it. Entries with no account strings
    /// are skipped, and a missing chain becomes "web".
    /// </summary>
    private static Dictionary<string, SiteSession> Sessions()
    {
        if (sessions is not null) return sessions;
        sessions = new Dictionary<string, SiteSession>(StringComparer.Ordinal);
        try
        {
            if (File.Exists(SessionsPath) && new FileInfo(SessionsPath).Length <= 256 * 1024)
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(SessionsPath));
                foreach (var entry in doc.RootElement.EnumerateObject())
                {
                    var accounts = entry.Value.TryGetProperty("accounts", out var a) ? Accounts(a) : [];
                    var storedChain = entry.Value.TryGetProperty("chain", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() ?? "web" : "web";
                    if (accounts.Length > 0) sessions[entry.Name] = new SiteSession(accounts, storedChain);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Write($"site: sessions load failed: {ex.Message}");
        }
        return sessions;
    }

    /// <summary>
    /// Writes the whole map to a .tmp file without a BOM, then moves it over the old file, so a
    /// failed write leaves the previous file whole; errors are only logged.
    /// </summary>
    private static void SaveSessions()
    {
        try
        {
            var json = JsonSerializer.Serialize(Sessions().ToDictionary(
                x => x.Key, x => new { accounts = x.Value.Accounts, chain = x.Value.Chain }));
            var tmp = SessionsPath + ".tmp";
            Directory.CreateDirectory(Path.GetDirectoryName(SessionsPath)!);
            File.WriteAllText(tmp, json, new UTF8Encoding(false));
            File.Move(tmp, SessionsPath, overwrite: true);
        }
        catch (Exception ex)
        {
            Log.Write($"site: sessions save failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Called off the UI thread, it invokes itself there synchronously; text over 220 characters is
    /// cut to 220 plus an ellipsis.
    /// </summary>
    private void SetStatus(string text)
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => SetStatus(text)); return; }
        SiteStatus.Text = text.Length <= 220 ? text : text[..220] + "…";
    }

    /// <summary>
    /// Thrown when the user declines in SiteAuthWindow, and answered to the page with code 4001.
    /// </summary>
    private sealed class SiteRequestRejectedException : Exception;
}
