using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace SolneRen;

public partial class MainWindow : Window
{
    /// <summary>
    /// Loaded and NavigateToApp navigate to this URL. NavigateToApp also compares core.Source with
    /// it, ignoring case, to decide between a reload and a new navigation.
    /// </summary>
    private const string MainUrl = "https://app.chainshell.example/";
    /// <summary>
    /// Sent as the Origin header on the native logout and session-check requests. Those requests
    /// are built by hand and do not come from the page.
    /// </summary>
    private const string AppOrigin = "https://app.chainshell.example";
    /// <summary>
    /// Base for the native logout and session calls. With a trailing slash added, it is also the
    /// URL used for cookie-store lookups of the session cookie.
    /// </summary>
    private const string ApiOrigin = "https://api.chainshell.example";
    /// <summary>
    /// Passed as the requesting origin, together with the fixed window id, on every wallet
    /// RequestAsync call this window makes for cloud connect, sign and the self-test chain query.
    /// </summary>
    private const string CloudAuthOrigin = "https://cloud.chainshell.example";
    /// <summary>
    /// Both names count as a session wherever one is detected or removed. The store lookups compare
    /// names ignoring case, while the request-header scan below compares them ordinally.
    /// </summary>
    private const string SessionCookie = "__Host-quararia_session";
    private const string LegacyCookie = "quararia_session";
    /// <summary>
    /// Written with the current UTC time, in round-trip format, each time DisconnectAllWalletsAsync
    /// runs. Write errors are ignored.
    /// </summary>
    private static readonly string WalletResetMarker = AppPaths.FilePath("wallet-reset-pending");
    /// <summary>
    /// One reader is shared by the request handler, Verify_Click and the self-test, so any cache it
    /// keeps is shared by all three.
    /// </summary>
    private readonly TapeChainReader chain = new();
    private readonly bool autoSelfTest;
    private readonly bool cloudLogin;
    private readonly bool siteSelfTest;
    private readonly string? initialSiteUrl;
    private readonly string? initialSiteClickText;
    private readonly string? initialSiteClickText2;
    private readonly string initialSiteChain;
    /// <summary>
    /// Stays null until MainWindow_Loaded finishes EnsureCoreWebView2Async. Methods that need it
    /// test it and return early instead of failing.
    /// </summary>
    private CoreWebView2? core;
    /// <summary>
    /// Holds at most one wallet window. GetOrCreateWalletWindow fills it, and the window's Closed
    /// handler sets it back to null.
    /// </summary>
    private WalletWindow? walletWindow;
    /// <summary>
    /// OpenSiteWindow adds each window here and removes it on Closed. The windows created by
    /// RunSiteSelfTestAsync are never added.
    /// </summary>
    private readonly List<SiteWindow> siteWindows = new();
    private SessionDiagnosticsWindow? sessionWindow;
    /// <summary>
    /// UseCookies is false, so the single Cookie header added by hand is the only cookie sent and
    /// responses fill no cookie jar. The 12-second timeout bounds each logout or session call, and
    /// a timeout surfaces as an exception in the caller.
    /// </summary>
    private readonly HttpClient cloudHttp = new(new HttpClientHandler { UseCookies = false }) { Timeout = TimeSpan.FromSeconds(12) };
    /// <summary>
    /// Lets only one connect or sign request run at a time. WaitAsync(0) fails at once when the
    /// gate is held, so a second request gets an error reply and is never queued.
    /// </summary>
    private readonly SemaphoreSlim cloudAuthGate = new(1, 1);
    /// <summary>
    /// Used the same way for DisconnectAllWalletsAsync. A disconnect that arrives while another is
    /// running only updates the status text.
    /// </summary>
    private readonly SemaphoreSlim walletResetGate = new(1, 1);
    /// <summary>
    /// Set only when a top-level document is served from a chain read, or by Verify_Click. Null
    /// means no such read has succeeded, which changes the status text and the self-test log.
    /// </summary>
    private TapeFileResult? lastRead;
    private bool selfTestStarted;
    private bool cloudLoginStarted;
    /// <summary>
    /// An int used as a 0/1 flag through Interlocked, so only one post-sign close watch runs at a
    /// time.
    /// </summary>
    private int cloudSignCloseWatch;
    /// <summary>
    /// Cancelled when a new cloud login starts or when all wallets are disconnected. Either one
    /// stops the five-minute cookie watch early.
    /// </summary>
    private CancellationTokenSource? cloudWatchCts;
    private bool siteSelfTestStarted;
    private bool initialSiteOpened;

    /// <summary>
    /// Recomputed on each observed API request and set to false after session cookies are deleted.
    /// The diagnostics window reads it through a delegate.
    /// </summary>
    public bool LastApiHadSessionCookie { get; private set; }

    public MainWindow(bool autoSelfTest = false, bool cloudLogin = false, bool siteSelfTest = false,
        string? initialSiteUrl = null, string? initialSiteClickText = null, string? initialSiteClickText2 = null,
        string? initialSiteChain = null)
    {
        InitializeComponent();
        this.autoSelfTest = autoSelfTest;
        this.cloudLogin = cloudLogin;
        this.siteSelfTest = siteSelfTest;
        this.initialSiteUrl = initialSiteUrl;
        this.initialSiteClickText = initialSiteClickText;
        this.initialSiteClickText2 = initialSiteClickText2;
        // A null chain hint becomes an empty string, so SiteWindow always gets a non-null value.
        this.initialSiteChain = initialSiteChain ?? string.Empty;
        // WebView2 setup waits for Loaded because it needs the MainWeb control created by
        // InitializeComponent.
        Loaded += MainWindow_Loaded;
    }

    /// <summary>
    /// Creates the WebView2 environment in an app-owned user-data folder, so cookies and storage
    /// persist there between runs. It then locks down the core, wires every handler, injects the
    /// bootstrap scripts, and only then navigates, so the first document already sees all of them.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Only logged here. A missing runtime surfaces as an exception from this or a later
            // call and is handled by the catch block below.
            var runtime = CoreWebView2Environment.GetAvailableBrowserVersionString();
            Log.Write($"main: WebView2 runtime {runtime}");
            var userData = AppPaths.DirPath("webview2-data");
            var env = await CoreWebView2Environment.CreateAsync(userDataFolder: userData);
            await MainWeb.EnsureCoreWebView2Async(env);

            core = MainWeb.CoreWebView2;
            ShellWebView.LockDown(core, "main");
            // Cancels WebView2's own external launch every time. Only a user-initiated, absolute
            // URI that SiteWindow.IsAllowedExternalUri accepts is handed to the shell, and a shell
            // failure is only logged.
            core.LaunchingExternalUriScheme += (_, args) =>
            {
                args.Cancel = true;
                if (!args.IsUserInitiated)
                {
                    Log.Write("main: blocked non-user external scheme");
                    return;
                }

                if (!Uri.TryCreate(args.Uri, UriKind.Absolute, out var external)
                    || !SiteWindow.IsAllowedExternalUri(external))
                {
                    Log.Write($"main: blocked external scheme {SafeLogUrl(args.Uri)}");
                    return;
                }

                try
                {
                    System.Diagnostics.Process.Start(
                        new System.Diagnostics.ProcessStartInfo(args.Uri) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    Log.Write($"main: external open failed: {ex.Message}");
                }
            };
            // Keeps the main view on the app origin. about:blank passes. Any other URL is
            // cancelled and, if SiteWindow.IsSafeSiteUrl accepts it, opened in a separate site
            // window; otherwise only its path-only form is logged.
            core.NavigationStarting += (_, args) =>
            {
                if (string.Equals(args.Uri, "about:blank", StringComparison.OrdinalIgnoreCase)) return;
                if (!IsMainOrigin(args.Uri))
                {
                    args.Cancel = true;
                    if (SiteWindow.IsSafeSiteUrl(args.Uri))
                        OpenSiteWindow(args.Uri);
                    else
                        Log.Write($"main: blocked navigation {SafeLogUrl(args.Uri)}");
                }
            };

            var bridgePath = Path.Combine(AppContext.BaseDirectory, "Assets", "cloud-auth-bridge-pc.js");
            var siteBridgePath = Path.Combine(AppContext.BaseDirectory, "Assets", "site-bridge-shim-pc.js");
            var backgroundPath = Path.Combine(AppContext.BaseDirectory, "Assets", "main-background-bridge.js");
            // Pieces are added in a fixed order (site shim, background bridge, cloud-auth bridge),
            // and a missing file is skipped. Joined with newlines into one script, they run in
            // that order in each new document.
            var bootstrap = new List<string>();
            if (File.Exists(siteBridgePath))
                bootstrap.Add(await File.ReadAllTextAsync(siteBridgePath));
            if (File.Exists(backgroundPath))
                bootstrap.Add(await File.ReadAllTextAsync(backgroundPath));
            if (File.Exists(bridgePath))
                bootstrap.Add(await File.ReadAllTextAsync(bridgePath));
            // With no asset files present, no script is registered. The page then has no bridge
            // objects, and the self-test reports their typeof as undefined.
            if (bootstrap.Count > 0)
            {
                await core.AddScriptToExecuteOnDocumentCreatedAsync(string.Join("\n", bootstrap));
            }
            Log.Write($"main: injected bridge pieces={bootstrap.Count}");
            // Only these two hosts raise WebResourceRequested. The handler serves the app host
            // itself and only inspects the API host.
            core.AddWebResourceRequestedFilter("https://app.chainshell.example/*", CoreWebView2WebResourceContext.All);
            core.AddWebResourceRequestedFilter("https://api.chainshell.example/*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += Core_WebResourceRequested;
            core.WebResourceResponseReceived += Core_WebResourceResponseReceived;
            core.NavigationCompleted += Core_NavigationCompleted;
            core.WebMessageReceived += Core_WebMessageReceived;
            // Handled is set first so WebView2 never opens its own popup. A safe URL goes to a
            // site window, and any other URL is dropped without a log entry.
            core.NewWindowRequested += (_, args) =>
            {
                args.Handled = true;
                if (SiteWindow.IsSafeSiteUrl(args.Uri))
                    OpenSiteWindow(args.Uri);
            };
            Log.Write("main: WebView2 ready; reading on-chain main document");
            SetStatus("WebView2 ready · 正在从 X Layer 读取主容器…");
            // This navigation raises WebResourceRequested for the document, and the response then
            // comes from the chain read rather than the network.
            core.Navigate(MainUrl);
        }
        catch (Exception ex)
        {
            Log.Write($"main: WebView2 init failed: {ex.Message}");
            // A missing runtime is recognized either by the exception type or by a message that
            // mentions both WebView2 and runtime.
            if (ex is WebView2RuntimeNotFoundException ||
                (ex.Message.Contains("WebView2", StringComparison.OrdinalIgnoreCase) &&
                 ex.Message.Contains("runtime", StringComparison.OrdinalIgnoreCase)))
            {
                SetStatus("需要 Microsoft Edge WebView2 Runtime");
                // The dialog and the download page are shown only outside the self-test. The
                // self-test instead exits with code 6 and shows no UI.
                if (!autoSelfTest)
                {
                    MessageBox.Show(
                        "QuaraRia 需要 Microsoft Edge WebView2 Runtime。\n\nWindows 10/11 通常已安装；如果缺失，会打开微软官方下载页。",
                        "QuaraRia — WebView2 Runtime",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    try
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                            "https://go.microsoft.com/fwlink/p/?LinkId=2124703") { UseShellExecute = true });
                    }
                    catch { /* ignore */ }
                }
                if (autoSelfTest) ShutdownSelfTest(6);
                return;
            }
            // Any other setup failure only sets the status. The self-test exits with code 2.
            SetStatus("WebView2 init failed: " + ex.Message);
            if (autoSelfTest) ShutdownSelfTest(2);
        }
    }

    /// <summary>
    /// Takes a deferral so WebView2 waits for the asynchronous chain read before using e.Response.
    /// The deferral is completed in the finally block on every path, including early returns.
    /// API-host requests are only inspected and reach the network unchanged. App-host requests are
    /// always answered from the chain read, or with a 404, 400 or 502.
    /// </summary>
    private async void Core_WebResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        var deferral = e.GetDeferral();
        try
        {
            // A URI over 8192 characters, or one that will not parse as absolute, gets an empty
            // 400 response and no further checks.
            if (e.Request.Uri.Length > 8192 || !Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var uri))
            {
                Log.Write("request: blocked oversized/invalid URI");
                try
                {
                    // A response is only created when the environment is reachable. Any failure is
                    // swallowed, and the request then proceeds without an override.
                    if (core?.Environment is { } invalidEnv)
                    {
                        var empty = new MemoryStream();
                        e.Response = invalidEnv.CreateWebResourceResponse(
                            empty, 400, "Bad Request", "Content-Type: text/plain");
                    }
                }
                catch { /* best effort only */ }
                return;
            }
            if (string.Equals(uri.Host, "api.chainshell.example", StringComparison.OrdinalIgnoreCase))
            {
                var sawCookieHeader = e.Request.Headers.Contains("Cookie");
                var cookieHeader = sawCookieHeader ? e.Request.Headers.GetHeader("Cookie") : string.Empty;
                // Legacy matching is per cookie segment because "quararia_session=" also occurs
                // inside "__Host-quararia_session="; a plain substring test would count the current
                // cookie as a legacy one too.
                var hasCurrentSession = cookieHeader.Contains($"{SessionCookie}=", StringComparison.Ordinal);
                var hasLegacySession = cookieHeader.Split(';', StringSplitOptions.TrimEntries)
                    .Any(part => part.StartsWith($"{LegacyCookie}=", StringComparison.Ordinal));
                // For a header of "__Host-quararia_session=abc; theme=dark", the current-cookie
                // test is true and the legacy test is false, because no segment starts with the
                // legacy name, so the property is true.
                LastApiHadSessionCookie = hasCurrentSession || hasLegacySession;
                Log.Write($"api request {uri.AbsolutePath}: " +
                          $"cookie={sawCookieHeader} session={LastApiHadSessionCookie}");
                // Leaving e.Response unset lets the API request go to the network unchanged.
                return;
            }
            // Any host other than the app host is passed through unchanged.
            if (!string.Equals(uri.Host, "app.chainshell.example", StringComparison.OrdinalIgnoreCase))
                return;

            if (core is not { } web) return;
            var isDocument = e.ResourceContext == CoreWebView2WebResourceContext.Document;
            try
            {
                if (isDocument)
                {
                    // A document read first tries its own path, with the two flags shown. When
                    // that returns null it falls back to ReadMainAsync, so an unknown document
                    // path still gets the main document.
                    var result = await chain.ReadFileAsync(uri.AbsolutePath, false, true) ?? await chain.ReadMainAsync();
                    lastRead = result;
                    SetStatus("已校验 · X Layer");
                    // The log shows only the first 12 characters of the SHA-256 string, with the
                    // byte count.
                    Log.Write($"main: served on-chain {result.Path} {result.Sha256[..12]}… · {result.Bytes.Length} B");
                    // The content type is reduced by SafeContentType. no-store keeps WebView2 from
                    // caching the reply, so each load is read again, and the extra header marks
                    // the reply as chain-served.
                    e.Response = web.Environment.CreateWebResourceResponse(
                        new MemoryStream(result.Bytes),
                        200,
                        "OK",
                        $"Content-Type: {SafeContentType(result.ContentType, result.Path)}\r\nCache-Control: no-store\r\nX-QuaraRia-Read: xlayer-chain");
                }
                else
                {
                    // Subresources have no fallback to the main document: a null result becomes a
                    // 404 with an empty body.
                    var subResult = await chain.ReadFileAsync(uri.AbsolutePath);
                    if (subResult == null)
                    {
                        Log.Write($"main: chain 404 {uri.AbsolutePath}");
                        e.Response = web.Environment.CreateWebResourceResponse(
                            new MemoryStream(Array.Empty<byte>()), 404, "Not Found",
                            "Content-Type: text/plain; charset=utf-8\r\nCache-Control: no-store\r\nX-QuaraRia-Read: xlayer-chain");
                    }
                    else
                    {
                        Log.Write($"main: served on-chain {subResult.Path} {subResult.Sha256[..12]}… · {subResult.Bytes.Length} B");
                        e.Response = web.Environment.CreateWebResourceResponse(
                            new MemoryStream(subResult.Bytes),
                            200,
                            "OK",
                            $"Content-Type: {SafeContentType(subResult.ContentType, subResult.Path)}\r\nCache-Control: no-store\r\nX-QuaraRia-Read: xlayer-chain");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any read exception becomes a 502. Documents get an HTML error page with the
                // encoded message, and subresources get the bare message text as the body.
                Log.Write($"main: on-chain read blocked: {ex.Message}");
                SetStatus("链上主容器读取失败");
                var body = Encoding.UTF8.GetBytes(isDocument
                    ? ErrorPage("链上主容器读取失败", ex.Message)
                    : ex.Message);
                e.Response = web.Environment.CreateWebResourceResponse(
                    new MemoryStream(body), 502, "Blocked",
                    "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store");
            }
        }
        catch (Exception ex)
        {
            // Catches failures outside the inner read block, such as header access. They are
            // logged and shown in the status bar, and the request continues with no response set.
            Log.Write($"main: request handler failed: {ex.Message}");
            SetStatus("request handler failed: " + ex.Message);
        }
        finally
        {
            deferral.Complete();
        }
    }

    /// <summary>
    /// Watches API-host responses without changing them. Each one is passed to the diagnostics
    /// window when it is open, and a 200 from the verify endpoint schedules the wallet to close.
    /// </summary>
    private void Core_WebResourceResponseReceived(object? sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
    {
        try
        {
            if (e.Request.Uri.Length > 8192 || !Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var uri))
            {
                Log.Write("api response: ignored oversized/invalid URI");
                return;
            }
            if (!string.Equals(uri.Host, "api.chainshell.example", StringComparison.OrdinalIgnoreCase)) return;
            var hasSetCookie = false;
            // If reading the header throws, the response counts as having no Set-Cookie.
            try { hasSetCookie = e.Response.Headers.Contains("Set-Cookie"); }
            catch { /* platform may not expose every header */ }
            var statusCode = e.Response.StatusCode;
            sessionWindow?.AddApiEvent(uri.AbsolutePath, statusCode, hasSetCookie);
            Log.Write($"api response {uri.AbsolutePath}: HTTP {statusCode} setCookie={hasSetCookie}");
            // The path must match exactly, compared ordinally. Other paths, or the same path with
            // any status other than 200, do nothing more.
            if (string.Equals(uri.AbsolutePath, "/api/auth/verify", StringComparison.Ordinal) && statusCode == 200)
            {
                Log.Write("cloud login: verify 200 observed; scheduling wallet close");
                // Fire-and-forget: the close happens about 700 ms later, on the UI thread, and is
                // skipped if the wallet has pending requests.
                _ = CloseWalletAfterVerifyAsync();
            }
        }
        catch (Exception ex) { Log.Write($"api response observer failed: {ex.Message}"); }
    }

    /// <summary>
    /// Runs on every navigation, including reloads and the retry button. Each startup action below
    /// is guarded by its own flag. cloudLoginStarted is cleared when StartCloudLoginAsync ends, so
    /// with the cloud-login option a later navigation can start login again.
    /// </summary>
    private async void Core_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // A failed navigation replaces the web view with the error overlay and its retry button.
        // The self-test exits with code 3.
        if (!e.IsSuccess)
        {
            Log.Write($"main: navigation failed: {e.WebErrorStatus}");
            SetStatus("主容器打开失败");
            ShowMainLoadingError("主容器打开失败：" + e.WebErrorStatus);
            if (autoSelfTest) ShutdownSelfTest(3);
            return;
        }
        // Waits for the page to paint before swapping the loading overlay for the web view.
        await HideMainLoadingAfterPaintAsync();
        SetStatus(lastRead is null ? "已打开 · X Layer" : "已校验 · X Layer");
        Log.Write("main: navigation completed");
        // Priority order: the full self-test suppresses the other three. Cloud login comes before
        // the site self-test, which comes before the initial site window, and at most one of these
        // runs per navigation.
        if (!autoSelfTest && cloudLogin && !cloudLoginStarted)
        {
            await StartCloudLoginAsync();
            return;
        }
        if (!autoSelfTest && siteSelfTest && !siteSelfTestStarted)
        {
            siteSelfTestStarted = true;
            await RunSiteSelfTestAsync();
            return;
        }
        // The initial site window opens only when none of the other startup options is set.
        // initialSiteOpened limits it to one window per run.
        if (!autoSelfTest && !cloudLogin && !siteSelfTest && !initialSiteOpened &&
            !string.IsNullOrWhiteSpace(initialSiteUrl))
        {
            initialSiteOpened = true;
            OpenSiteWindow(initialSiteUrl, initialSiteClickText, initialSiteClickText2, initialSiteChain);
        }
        // The full self-test runs once. The 700 ms pause gives the page's scripts time to finish
        // their setup before the probes start.
        if (!autoSelfTest || selfTestStarted) return;
        selfTestStarted = true;
        await Task.Delay(700);
        await RunSelfTestAsync();
    }

    /// <summary>
    /// Checks each message before acting on it: the JSON must be at most 65536 characters, the
    /// source must be the main origin, the payload must parse, and the id must be 1 to 128
    /// characters. It then dispatches on method, and unknown methods are ignored. Any exception,
    /// including a parse failure, is logged and the message is dropped.
    /// </summary>
    private async void Core_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            Log.Write($"cloud auth: message source={e.Source ?? "(null)"} jsonLen={e.WebMessageAsJson.Length}");
            if (e.WebMessageAsJson.Length > 65536) return;
            if (!IsMainOrigin(e.Source)) return;
            // Accepts either a JSON object or a JSON string that itself holds an object, so a page
            // posting JSON.stringify(obj) and one posting obj both arrive as the same object.
            var root = ParsePayload(e.WebMessageAsJson);
            var method = root.TryGetProperty("method", out var methodEl) ? methodEl.GetString() ?? "" : "";
            var id = root.TryGetProperty("id", out var idEl) ? idEl.GetString() ?? "" : "";
            // Every method needs an id, even those that never send a reply, such as opening a
            // site.
            if (id.Length is 0 or > 128) return;

            if (method == "quararia_open_site")
            {
                OpenDesktopSite(root);
                return;
            }

            // Settings, disconnect-all and pro require bridgeVersion 1 and no parameters. Opening
            // a site and cloud disconnect do not check the version.
            if (method == "quararia_open_settings")
            {
                if (!HasProBridgeVersion(root)) return;
                OpenSettings_Click(this, new RoutedEventArgs());
                return;
            }

            if (method == "quararia_disconnect_all")
            {
                if (!HasProBridgeVersion(root)) return;
                await DisconnectAllWalletsAsync();
                return;
            }

            if (method == "quararia_open_pro")
            {
                if (!HasProBridgeVersion(root)) return;
                await OpenProAsync();
                return;
            }

            if (method == "disconnect")
            {
                await HandleCloudDisconnectAsync(id);
                return;
            }

            // Only connect and sign reach the wallet, and they share the single-entry gate.
            if (method is not ("connect" or "sign")) return;
            if (!await cloudAuthGate.WaitAsync(0))
            {
                await PostCloudAuthResultAsync(id, "", "", "钱包登录已在进行中");
                return;
            }
            try
            {
                // Connect asks for accounts without strict mode or a forced connect, and replies
                // with the first address and no signature.
                if (method == "connect")
                {
                    var accountsResult = await GetOrCreateWalletWindow().RequestAsync(
                        "eth_requestAccounts", Array.Empty<object>(), CloudAuthOrigin,
                        strict: false, forceConnect: false, chainHint: "56",
                        windowId: "quararia-cloud", siteApproved: true, nativeConfirmed: true);
                    var addr = FirstAddress(accountsResult);
                    if (addr.Length == 0)
                    {
                        await PostCloudAuthResultAsync(id, "", "", "未获取到钱包地址");
                        return;
                    }
                    await PostCloudAuthResultAsync(id, addr, "", "");
                    return;
                }
                if (method == "sign")
                {
                    // The message must fit the fixed template in IsValidCloudSignMessage before
                    // the wallet is touched at all.
                    var message = root.TryGetProperty("message", out var msgEl) ? msgEl.GetString() ?? "" : "";
                    if (!IsValidCloudSignMessage(message))
                    {
                        Log.Write("cloud auth: rejected sign message");
                        await PostCloudAuthResultAsync(id, "", "", "签名消息格式不允许");
                        return;
                    }
                    // The address written in the message is the only signer accepted. A wallet on
                    // another account is asked once more before the request is refused.
                    var signAddress = CloudMessageAddress(message);
                    var signingWallet = GetOrCreateWalletWindow();
                    var currentAccounts = await signingWallet.RequestAsync(
                        "eth_accounts", Array.Empty<object>(), CloudAuthOrigin,
                        strict: false, forceConnect: false, chainHint: "56",
                        windowId: "quararia-cloud", siteApproved: true, nativeConfirmed: true);
                    var connected = FirstAddress(currentAccounts);
                    // If the wallet's current account is not the one named in the message, the
                    // user is asked for accounts again. Only this second request forces a
                    // connect.
                    if (!string.Equals(connected, signAddress, StringComparison.OrdinalIgnoreCase))
                    {
                        var requestedAccounts = await signingWallet.RequestAsync(
                            "eth_requestAccounts", Array.Empty<object>(), CloudAuthOrigin,
                            strict: true, forceConnect: true, chainHint: "56",
                            windowId: "quararia-cloud", siteApproved: true, nativeConfirmed: true);
                        connected = FirstAddress(requestedAccounts);
                    }
                    // If the account is still empty or different after the second request, the
                    // page gets an error. When the wallet does report some account, the page's
                    // live address is set to it first, so the next login click builds its message
                    // for that account.
                    if (connected.Length == 0 || !string.Equals(connected, signAddress, StringComparison.OrdinalIgnoreCase))
                    {
                        Log.Write("cloud auth: address mismatch message=sent");
                        if (connected.Length > 0)
                        {
                            await SyncLiveWalletAddressAsync(connected);
                            await PostCloudAuthResultAsync(id, "", "", "钱包地址与登录消息不一致；已切到当前钱包 " + ShortAddr(connected) + "，请再点一次登录");
                            return;
                        }
                        await PostCloudAuthResultAsync(id, "", "", "未获取到钱包地址");
                        return;
                    }
                    // Signs with the message and the address from the message, in that parameter
                    // order, in strict mode.
                    var signResult = await signingWallet.RequestAsync(
                        "personal_sign", new object[] { message, signAddress }, CloudAuthOrigin,
                        strict: true, forceConnect: false, chainHint: "56",
                        windowId: "quararia-cloud", siteApproved: true, nativeConfirmed: true);
                    // Only a JSON string result counts as a signature. Any other kind, or an empty
                    // string, is reported as an empty result.
                    var signature = signResult.ValueKind == JsonValueKind.String ? signResult.GetString() ?? "" : "";
                    if (signature.Length == 0)
                    {
                        await PostCloudAuthResultAsync(id, "", "", "签名结果为空");
                        return;
                    }
                    // On success the page gets the address and signature. A background watch then
                    // waits for a verified session to close the wallet.
                    await PostCloudAuthResultAsync(id, connected, signature, "");
                    StartCloudSignCloseWatch();
                    return;
                }
            }
            catch (Exception ex)
            {
                // Wallet exceptions go back to the page as the error for this id. The gate is
                // released in the finally block on every path, including the early returns above.
                Log.Write($"cloud auth: wallet request failed: {ex.Message}");
                await PostCloudAuthResultAsync(id, "", "", ex.Message);
            }
            finally
            {
                cloudAuthGate.Release();
            }
        }
        catch (Exception ex) { Log.Write($"cloud auth: handler failed: {ex.Message}"); }
    }

    /// <summary>
    /// Cloud disconnect runs the full wallet disconnect and then replies with an empty result, or
    /// with the exception message if that throws.
    /// </summary>
    private async Task HandleCloudDisconnectAsync(string id)
    {
        try
        {
            Log.Write("cloud auth: disconnect");
            await DisconnectAllWalletsAsync();
            await PostCloudAuthResultAsync(id, "", "", "");
        }
        catch (Exception ex)
        {
            Log.Write($"cloud auth: disconnect failed: {ex.Message}");
            await PostCloudAuthResultAsync(id, "", "", ex.Message);
        }
    }

    /// <summary>
    /// Works in three phases. It reads the first non-empty session cookie on the API origin. It
    /// sends a logout POST with that cookie through cloudHttp, as a best effort. It then deletes
    /// both cookie names on the API and app origins and checks that they are gone. Each phase
    /// catches and logs its own errors, so a failed logout never stops the deletion.
    /// </summary>
    private async Task ExpireCloudSessionCookiesAsync()
    {
        if (core is not { } web) return;
        // The name and value are captured before anything is deleted, because the logout request
        // needs the value.
        string? cookieName = null, cookieValue = null;
        try
        {
            var cookie = (await web.CookieManager.GetCookiesAsync(ApiOrigin + "/"))
                .FirstOrDefault(c => c.Value.Length > 0 &&
                    (string.Equals(c.Name, SessionCookie, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(c.Name, LegacyCookie, StringComparison.OrdinalIgnoreCase)));
            if (cookie is not null)
            {
                cookieName = cookie.Name;
                cookieValue = cookie.Value;
            }
        }
        catch (Exception ex) { Log.Write($"cloud auth: cookie read failed: {ex.Message}"); }

        if (cookieName is not null)
        {
            try
            {
                // Logout is sent only when a cookie was found. Its status is only logged.
                using var request = new HttpRequestMessage(HttpMethod.Post, ApiOrigin + "/api/auth/logout");
                request.Headers.TryAddWithoutValidation("Cookie", cookieName + "=" + cookieValue);
                request.Headers.TryAddWithoutValidation("Origin", AppOrigin);
                using var response = await cloudHttp.SendAsync(request);
                Log.Write($"cloud auth: logout HTTP {(int)response.StatusCode}");
            }
            catch (Exception ex) { Log.Write($"cloud auth: logout best-effort failed: {ex.Message}"); }
        }

        try
        {
            // Both origins are swept, because a session cookie may be visible under either one.
            var origins = new[] { ApiOrigin + "/", MainUrl };
            foreach (var origin in origins)
            {
                var cookies = await web.CookieManager.GetCookiesAsync(origin);
                foreach (var cookie in cookies.Where(c =>
                    string.Equals(c.Name, SessionCookie, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(c.Name, LegacyCookie, StringComparison.OrdinalIgnoreCase)))
                {
                    web.CookieManager.DeleteCookie(cookie);
                }
            }
            LastApiHadSessionCookie = false;
            var remainingNames = new List<string>();
            // Up to five rechecks, 100 ms after the first deletion and 200 ms apart after that,
            // and any cookie still found is deleted again. In the worst case the delays add up to
            // 100 + 4 × 200 = 900 ms.
            for (var attempt = 0; attempt < 5; attempt++)
            {
                await Task.Delay(attempt == 0 ? 100 : 200);
                remainingNames.Clear();
                foreach (var origin in origins)
                {
                    var cookies = await web.CookieManager.GetCookiesAsync(origin);
                    foreach (var cookie in cookies.Where(c =>
                        string.Equals(c.Name, SessionCookie, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(c.Name, LegacyCookie, StringComparison.OrdinalIgnoreCase)))
                    {
                        remainingNames.Add(cookie.Name);
                        web.CookieManager.DeleteCookie(cookie);
                    }
                }
                if (remainingNames.Count == 0) break;
            }
            // The final pass after a further 300 ms only counts the cookies and deletes nothing.
            // Its result decides which log line is written.
            if (remainingNames.Count > 0)
            {
                await Task.Delay(300);
                remainingNames.Clear();
                foreach (var origin in origins)
                {
                    var cookies = await web.CookieManager.GetCookiesAsync(origin);
                    remainingNames.AddRange(cookies.Where(c =>
                        string.Equals(c.Name, SessionCookie, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(c.Name, LegacyCookie, StringComparison.OrdinalIgnoreCase)).Select(c => c.Name));
                }
            }
            if (remainingNames.Count == 0)
                Log.Write("cloud auth: session cookies verified absent");
            else
                Log.Write("cloud auth: session cookie deletion incomplete: " +
                          string.Join(",", remainingNames.Distinct()));
        }
        catch (Exception ex) { Log.Write($"cloud auth: cookie delete failed: {ex.Message}"); }
    }

    /// <summary>
    /// Runs only while the view is on the main origin. Every value is JSON-serialized into a string
    /// literal, so quotes or newlines in an error message stay inside the script's arguments. The
    /// live address is set first (empty on error), and then the page callback gets the id, address,
    /// signature and error.
    /// </summary>
    private async Task PostCloudAuthResultAsync(string id, string address, string signature, string error)
    {
        if (core is not { } web || !IsMainOrigin(web.Source)) return;
        try
        {
            var script =
                $"window.__quarariaLiveWalletAddress={JsonSerializer.Serialize(address)};" +
                $"window.__quarariaCloudAuthResult({JsonSerializer.Serialize(id)},{JsonSerializer.Serialize(address)},{JsonSerializer.Serialize(signature)},{JsonSerializer.Serialize(error)});";
            await web.ExecuteScriptAsync(script);
        }
        catch (Exception ex) { Log.Write($"cloud auth: result post failed: {ex.Message}"); }
    }

    /// <summary>
    /// Reuses the existing wallet window, showing and activating it, or creates one and wires its
    /// events. Every caller therefore brings the wallet UI to the front. An empty account list
    /// disconnects every site window; otherwise the new accounts are pushed to them.
    /// </summary>
    private WalletWindow GetOrCreateWalletWindow()
    {
        if (walletWindow is not null)
        {
            if (!walletWindow.IsVisible) walletWindow.Show();
            walletWindow.Activate();
            return walletWindow;
        }

        walletWindow = new WalletWindow();
        walletWindow.AccountsChanged += accounts =>
        {
            if (accounts.Length == 0)
                SiteWindow.DisconnectAllWallets();
            else
                SiteWindow.UpdateAllWalletAccounts(accounts);
        };
        walletWindow.DisconnectAllRequested += () => _ = DisconnectAllWalletsAsync();
        // Clearing the field on close makes the next call build a fresh window with fresh event
        // wiring.
        walletWindow.Closed += (_, _) => walletWindow = null;
        walletWindow.Show();
        walletWindow.Activate();
        return walletWindow;
    }

    /// <summary>
    /// The 700 ms delay comes before the close, and the close itself re-checks for pending
    /// requests.
    /// </summary>
    private async Task CloseWalletAfterVerifyAsync()
    {
        await Task.Delay(700);
        CloseWalletAfterCloudLogin();
    }

    /// <summary>
    /// Moves itself to the UI thread when called from elsewhere. It closes the wallet only when it
    /// is visible and has no pending requests, so an open prompt is never closed out from under the
    /// user.
    /// </summary>
    private void CloseWalletAfterCloudLogin()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(CloseWalletAfterCloudLogin));
            return;
        }
        var wallet = walletWindow;
        if (wallet is null || !wallet.IsVisible) return;
        if (wallet.PendingCount > 0)
        {
            Log.Write("cloud login: wallet has pending request; not auto-closing");
            return;
        }
        try
        {
            wallet.Close();
            Log.Write("cloud login: wallet window auto-closed");
        }
        catch (Exception ex)
        {
            Log.Write($"cloud login: wallet auto-close failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns "(none)" for null or empty. An address of 14 characters or fewer is returned as is.
    /// A longer one keeps its first 6 and last 4 characters, so a 42-character address becomes 6 +
    /// 1 + 4 = 11 characters.
    /// </summary>
    private static string ShortAddr(string address)
    {
        if (string.IsNullOrEmpty(address)) return "(none)";
        return address.Length <= 14 ? address : address[..6] + "…" + address[^4..];
    }

    internal static string SafeLogUrl(string url)
    {
        try
        {
            return Uri.TryCreate(url, UriKind.Absolute, out var uri)
                ? uri.GetLeftPart(UriPartial.Path)
                : "(invalid)";
        }
        catch { return "(invalid)"; }
    }

    /// <summary>
    /// Sets the page's live address in lower case and clears its disconnected flag. The page's
    /// reply, JSON-quoted, is appended to the log line.
    /// </summary>
    private async Task SyncLiveWalletAddressAsync(string address)
    {
        if (core is not { } web || !IsMainOrigin(web.Source))
            return;
        if (string.IsNullOrEmpty(address)) return;
        try
        {
            var script =
                "(function(a){try{window.__quarariaLiveWalletAddress=a;" +
                "window.__quarariaWalletDisconnected=false;" +
                "return 'ok'}catch(e){return 'err:'+e.message}})(" +
                JsonSerializer.Serialize(address.ToLowerInvariant()) + ")";
            Log.Write("cloud auth: live wallet synced · " + await web.ExecuteScriptAsync(script));
        }
        catch (Exception ex) { Log.Write($"cloud auth: live wallet sync failed: {ex.Message}"); }
    }

    /// <summary>
    /// Clicks the deskPro button while window.quarariaBridge is temporarily null, and restores it
    /// in a finally block even if the click throws. The returned string — no-button, clicked or
    /// err:... — is only logged.
    /// </summary>
    private async Task OpenProAsync()
    {
        if (core is not { } web || !IsMainOrigin(web.Source)) return;
        try
        {
            var result = await web.ExecuteScriptAsync(
                "(function(){\n" +
                "  try{\n" +
                "    var btn = document.getElementById('deskPro');\n" +
                "    if (!btn) return 'no-button';\n" +
                "    var old = window.quarariaBridge;\n" +
                "    try{\n" +
                "      window.quarariaBridge = null;\n" +
                "      btn.click();\n" +
                "      return 'clicked';\n" +
                "    } finally {\n" +
                "      try{ window.quarariaBridge = old; }catch(e){}\n" +
                "    }\n" +
                "  }catch(e){ return 'err:'+String((e&&e.message)||e); }\n" +
                "})()");
            Log.Write("main: openPro " + result);
        }
        catch (Exception ex) { Log.Write($"main: openPro failed: {ex.Message}"); }
    }

    private void OpenPro_Click(object sender, RoutedEventArgs e) => _ = OpenProAsync();

    /// <summary>
    /// Clears every wallet session, in order. It stops the cloud-login watch, writes the marker
    /// file, and clears page state: live and cloud addresses, the stored membership token, the
    /// page's own disconnectWallet, and the two disconnect events. It then cancels and resets the
    /// wallet window, disconnects the site windows, and finally expires the session cookies. Page
    /// and cookie errors are caught where they occur, and any other failure ends in the catch block
    /// with a status message.
    /// </summary>
    private async Task DisconnectAllWalletsAsync()
    {
        if (!await walletResetGate.WaitAsync(0))
        {
            SetStatus("钱包与站点钱包会话正在断开，请稍候…");
            return;
        }
        try
        {
            Log.Write("main: disconnect all wallets");
            // Clearing this lets a new cloud login start right after the disconnect.
            cloudLoginStarted = false;
            try { cloudWatchCts?.Cancel(); } catch { /* best effort */ }
            try { File.WriteAllText(WalletResetMarker, DateTimeOffset.UtcNow.ToString("O")); }
            catch { /* best effort */ }

            if (core is { } web && IsMainOrigin(web.Source))
            {
                try
                {
                    await web.ExecuteScriptAsync(
                        "(function(){try{window.__quarariaLiveWalletAddress='';window.__quarariaCloudAddress='';" +
                        "window.__quarariaWalletDisconnected=true;" +
                        "try{localStorage.removeItem('quararia.cloud.membership.token.v1');}catch(e){}" +
                        "try{if(typeof window.disconnectWallet==='function')window.disconnectWallet().catch(function(){});}catch(e){}" +
                        "window.dispatchEvent(new Event('quararia-wallet-disconnected'));" +
                        "window.dispatchEvent(new Event('quararia-cloud-disconnected'));" +
                        "return 'ok'}catch(e){return 'err:'+e.message}})()");
                }
                catch (Exception ex) { Log.Write($"main: main-page disconnect failed: {ex.Message}"); }
            }

            // Pending wallet requests are cancelled before the wallet is disconnected, and the
            // wallet view is reloaded after that. An unopened wallet is not created just for this.
            if (walletWindow is not null)
            {
                walletWindow.CancelPending();
                await walletWindow.DisconnectWalletAsync();
                walletWindow.ReloadWithReset();
            }
            // Site windows are disconnected whether or not a wallet window exists.
            SiteWindow.DisconnectAllWallets();
            SetStatus("钱包与站点钱包会话已断开");
            await ExpireCloudSessionCookiesAsync();
            SetStatus("所有钱包与站点钱包会话已断开");
        }
        catch (Exception ex)
        {
            Log.Write($"main: disconnect all failed: {ex.Message}");
            SetStatus($"断开失败: {ex.Message}");
        }
        finally
        {
            walletResetGate.Release();
        }
    }

    /// <summary>
    /// Builds a new context menu on each click. Its items only route to the same handlers that the
    /// settings dialog uses.
    /// </summary>
    private void MenuButton_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = MenuButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        var settings = new MenuItem { Header = "设置与诊断" };
        settings.Click += (_, _) => OpenSettings_Click(this, new RoutedEventArgs());
        var wallet = new MenuItem { Header = "钱包页" };
        wallet.Click += (_, _) => OpenWallet_Click(this, new RoutedEventArgs());
        var disconnect = new MenuItem { Header = "断开全部钱包" };
        disconnect.Click += async (_, _) => await DisconnectAllWalletsAsync();
        var exit = new MenuItem { Header = "退出" };
        exit.Click += (_, _) => Close();
        menu.Items.Add(settings);
        menu.Items.Add(wallet);
        menu.Items.Add(new Separator());
        menu.Items.Add(disconnect);
        menu.Items.Add(new Separator());
        menu.Items.Add(exit);
        menu.IsOpen = true;
    }

    /// <summary>
    /// Returns null when no wallet window exists, so the settings list never opens the wallet just
    /// to read approvals.
    /// </summary>
    private async Task<string?> TryGetApprovedSitesIfWalletOpenAsync()
    {
        var wallet = walletWindow;
        if (wallet is null) return null;   // don't open wallet just for the list
        return await wallet.GetApprovedSitesJsonAsync();
    }

    /// <summary>
    /// The revoke goes through the wallet, which is created and shown if needed, and then ends any
    /// site-window sessions for that origin.
    /// </summary>
    private async Task RevokeApprovedSiteAsync(string origin)
    {
        var wallet = GetOrCreateWalletWindow();
        await wallet.RevokeApprovedSiteAsync(origin);
        SiteWindow.RevokeSiteSession(origin);
    }

    /// <summary>
    /// The settings dialog is modal and owned by this window. It gets callbacks instead of
    /// references, and any failure to open it is only logged.
    /// </summary>
    private void OpenSettings_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dialog = new SettingsWindow(
                () => OpenWallet_Click(this, new RoutedEventArgs()),
                StartCloudLoginAsync,
                () => OpenSession_Click(this, new RoutedEventArgs()),
                () => Verify_Click(this, new RoutedEventArgs()),
                () => BridgeTest_Click(this, new RoutedEventArgs()),
                DisconnectAllWalletsAsync,
                TryGetApprovedSitesIfWalletOpenAsync,
                RevokeApprovedSiteAsync)
            {
                Owner = this
            };
            dialog.ShowDialog();
        }
        catch (Exception ex)
        {
            Log.Write($"settings: open failed: {ex.Message}");
        }
    }

    /// <summary>
    /// For an array, returns its first element; for a string, returns the string; any other kind
    /// returns "". A first element that is not a string makes GetString throw, which is caught and
    /// turned into "". For example, ["0xab…", "0xcd…"] returns "0xab…".
    /// </summary>
    private static string FirstAddress(JsonElement result)
    {
        try
        {
            if (result.ValueKind == JsonValueKind.Array && result.GetArrayLength() > 0)
            {
                return result[0].GetString() ?? "";
            }
            if (result.ValueKind == JsonValueKind.String) return result.GetString() ?? "";
        }
        catch { /* ignore */ }
        return "";
    }

    /// <summary>
    /// Requires https, the default port and exactly the app host, ignoring case. The path is not
    /// checked. Null, a relative URL, or the same host with an explicit port such as 8443 all
    /// return false.
    /// </summary>
    private static bool IsMainOrigin(string? source)
    {
        if (!Uri.TryCreate(source ?? "", UriKind.Absolute, out var uri)) return false;
        return string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
               uri.IsDefaultPort &&
               string.Equals(uri.Host, "app.chainshell.example", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// bridgeVersion must be the JSON number 1, so the string "1" fails. params may be missing, not
    /// an array, or empty. {"bridgeVersion":1,"params":["x"]} fails.
    /// </summary>
    private static bool HasProBridgeVersion(JsonElement root)
    {
        if (!root.TryGetProperty("bridgeVersion", out var versionElement) ||
            versionElement.ValueKind != JsonValueKind.Number ||
            !versionElement.TryGetInt32(out var version) ||
            version != 1)
        {
            return false;
        }
        // PRO UI entry bridge messages carry no parameters.
        return !root.TryGetProperty("params", out var parameters) || parameters.ValueKind != JsonValueKind.Array || parameters.GetArrayLength() == 0;
    }

    /// <summary>
    /// Accepts 1 to 420 characters that match the template exactly. The lines are the fixed title,
    /// Address 0x plus 40 hex digits, Nonce of 32 hex digits, a non-empty Issued At, an optional
    /// Origin of up to 200 characters, and the fixed Chain line. Line breaks must be \n: a \r after
    /// the title line breaks the match.
    /// </summary>
    private static bool IsValidCloudSignMessage(string message)
    {
        if (message.Length is 0 or > 420) return false;
        return Regex.IsMatch(
            message,
            "^QuaraRia Cloud Sync\\nAddress: 0x[0-9a-fA-F]{40}\\nNonce: [0-9a-fA-F]{32}\\nIssued At: [^\\n]+\\n(?:Origin: [^\\n]{1,200}\\n)?Chain: BSC$",
            RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Multiline mode lets ^ and $ match each line, so this takes the first Address line. After the
    /// template check that line is always present.
    /// </summary>
    private static string CloudMessageAddress(string message)
    {
        var match = Regex.Match(message, "(?m)^Address: (0x[0-9a-fA-F]{40})$");
        return match.Success ? match.Groups[1].Value : "";
    }

    /// <summary>
    /// Unwraps one level of string encoding: a JSON string whose content is an object is parsed a
    /// second time. Clone is needed because both documents are disposed when the method returns.
    /// Invalid JSON throws to the caller's catch block.
    /// </summary>
    private static JsonElement ParsePayload(string raw)
    {
        using var first = JsonDocument.Parse(raw);
        var root = first.RootElement;
        if (root.ValueKind == JsonValueKind.String)
        {
            using var second = JsonDocument.Parse(root.GetString() ?? "{}");
            return second.RootElement.Clone();
        }
        return root.Clone();
    }

    /// <summary>
    /// Opens two site windows on the same URL, or a default one, and runs their self-tests at the
    /// same time. It then closes them and exits with code 0, or with 5 on any failure. These
    /// windows are not tracked in siteWindows.
    /// </summary>
    private async Task RunSiteSelfTestAsync()
    {
        try
        {
            Log.Write("site selftest: start");
            var url = string.IsNullOrWhiteSpace(initialSiteUrl) ? "https://example.com/" : initialSiteUrl;
            var site = new SiteWindow(url, GetOrCreateWalletWindow, chainHint: initialSiteChain);
            site.Show();
            var site2 = new SiteWindow(url, GetOrCreateWalletWindow, chainHint: initialSiteChain);
            site2.Show();
            await Task.WhenAll(site.RunSelfTestAsync(), site2.RunSelfTestAsync());
            Log.Write("site selftest: two same-host windows isolated");
            Log.Write("site selftest: done");
            site.Close();
            site2.Close();
            await Task.Delay(400);
            ShutdownSelfTest(0);
        }
        catch (Exception ex)
        {
            Log.Write($"site selftest: failed: {ex.Message}");
            ShutdownSelfTest(5);
        }
    }

    /// <summary>
    /// Logs the chain read, then every manifest subpath except the main one, then a path that
    /// should be missing and read as null. It probes the injected page objects and the pro modal.
    /// It sends two malformed sign requests, which the template check should reject, and a wallet
    /// chain query. Then it runs the headless diagnostics, and the disconnect probe only when no
    /// live session exists. It exits with 0, or with 4 on an uncaught failure.
    /// </summary>
    private async Task RunSelfTestAsync()
    {
        try
        {
            Log.Write("selftest: start");
            if (lastRead is not null)
            {
                Log.Write(
                    $"selftest: main {lastRead.Sha256} size={lastRead.Bytes.Length} " +
                    $"chunks={lastRead.ChunkCount}");
            }
            else
            {
                Log.Write("selftest: main was not chain-verified");
            }

            // Manifest and subresource failures are logged without ending the self-test.
            try
            {
                var manifest = await chain.ReadManifestAsync();
                Log.Write($"selftest: manifest paths={string.Join(",", manifest.Paths)} fallback={(manifest.Fallback.Length==0?"(none)":manifest.Fallback)}");
                foreach (var subPath in manifest.Paths.Where(p => !string.Equals(p, TrustKeys.MainPath, StringComparison.OrdinalIgnoreCase)))
                {
                    var sub = await chain.ReadFileAsync(subPath);
                    Log.Write($"selftest: subresource {subPath}={(sub == null ? "404" : sub.Sha256[..12]+"… · "+sub.Bytes.Length+" B")}");
                }
                var missing = await chain.ReadFileAsync("__quararia_poc_missing__");
                Log.Write("selftest: missing subresource=" + (missing == null ? "404" : "UNEXPECTED 200"));
            }
            catch (Exception ex) { Log.Write($"selftest: manifest read failed: {ex.Message}"); }
            // core is set here, because the self-test only starts from a completed navigation.
            var bridgeSeen = await core!.ExecuteScriptAsync("typeof window.quarariaCloudAuth");
            Log.Write($"selftest: cloud bridge={bridgeSeen}");
            var desktopOpen = await core.ExecuteScriptAsync("typeof (window.quarariaNative && window.quarariaNative.openSite)");
            Log.Write($"selftest: desktop openSite={desktopOpen}");
            var desktopProbe = await core.ExecuteScriptAsync("(function(){try{window.quarariaNative.openSite('https://example.com/','bsc');return 'sent'}catch(e){return 'err:'+e.message}})()");
            Log.Write($"selftest: desktop openSite probe={desktopProbe}");
            await Task.Delay(900);
            var desktopUi = await core.ExecuteScriptAsync(
                "(function(){return JSON.stringify({settings:!!document.getElementById('deskSettings'),disconnect:!!document.getElementById('deskDisconnectAll')});})()");
            Log.Write($"selftest: desktop tray actions={desktopUi}");
            await OpenProAsync();
            await Task.Delay(350);
            var proUi = await core.ExecuteScriptAsync(
                "(function(){var m=document.getElementById('proMask');return JSON.stringify({exists:!!m,on:!!(m&&m.classList.contains('on'))});})()");
            Log.Write($"selftest: pro modal={proUi}");
            Log.Write($"selftest: site windows={siteWindows.Count}");
            var chrome = await core.ExecuteScriptAsync("JSON.stringify({chrome:typeof chrome,wv:typeof (window.chrome&&chrome.webview),post:typeof (window.chrome&&chrome.webview&&chrome.webview.postMessage)})");
            Log.Write($"selftest: chrome.webview={chrome}");
            // Posted from the page, this message passes the origin check in
            // Core_WebMessageReceived. Its text fails IsValidCloudSignMessage, so the page gets an
            // error reply and no wallet is asked.
            var direct = await core.ExecuteScriptAsync("(function(){try{chrome.webview.postMessage(JSON.stringify({id:'poc-direct',method:'sign',message:'ATTACK'}));return 'ok'}catch(e){return 'err:'+e.message}})()");
            Log.Write($"selftest: direct webview post={direct}");
            try
            {
                // Opens the wallet only to query the chain id, then closes it.
                var wallet = GetOrCreateWalletWindow();
                var chainId = await wallet.RequestAsync("eth_chainId", Array.Empty<object>(), CloudAuthOrigin, strict: false, forceConnect: false, chainHint: "56", windowId: "quararia-cloud", siteApproved: true, nativeConfirmed: true);
                Log.Write($"selftest: wallet eth_chainId={chainId}");
                wallet.Close();
            }
            catch (Exception ex) { Log.Write($"selftest: wallet bridge failed: {ex.Message}"); }
            var sign = await core.ExecuteScriptAsync("(function(){try{window.quarariaCloudAuth.sign('poc-bad','ATTACK');return 'sent'}catch(e){return 'err:'+e.message}})()");
            Log.Write($"selftest: bad sign probe={sign}");
            await Task.Delay(250);
            var window = new SessionDiagnosticsWindow(() => core, NavigateToApp, () => LastApiHadSessionCookie);
            await window.RunHeadlessSelfTestAsync();
            Log.Write($"selftest: last API request had session cookie={LastApiHadSessionCookie}");
            window.Close();

            // Skip the disconnect probe when a real session is present.
            var realSession = false;
            try
            {
                var cookiesNow = await core.CookieManager.GetCookiesAsync(ApiOrigin + "/");
                // A non-empty cookie of either name counts as a live session. A failed lookup
                // leaves realSession false.
                realSession = cookiesNow.Any(c => c.Value.Length > 0 &&
                    (string.Equals(c.Name, SessionCookie, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(c.Name, LegacyCookie, StringComparison.OrdinalIgnoreCase)));
            }
            catch { /* ignore */ }
            if (realSession)
            {
                Log.Write("selftest: real session present; disconnect probe skipped");
            }
            else
            {
                var disconnect = await core.ExecuteScriptAsync("(function(){try{window.quarariaCloudAuth.disconnect('poc-disconnect');return 'sent'}catch(e){return 'err:'+e.message}})()");
                Log.Write($"selftest: disconnect probe={disconnect}");
                await Task.Delay(400);
            }
            Log.Write("selftest: done");
            await Task.Delay(500);
            ShutdownSelfTest(0);
        }
        catch (Exception ex)
        {
            Log.Write($"selftest: failed: {ex.Message}");
            ShutdownSelfTest(4);
        }
    }

    /// <summary>
    /// Exit codes used by this window: 0 success, 2 WebView2 setup failure, 3 navigation failure, 4
    /// self-test failure, 5 site self-test failure, 6 missing runtime. Shutdown errors are ignored.
    /// </summary>
    private static void ShutdownSelfTest(int code)
    {
        try { Application.Current.Shutdown(code); } catch { /* ignore */ }
    }

    /// <summary>
    /// Reads params[0] as the URL and params[1] as the chain. A non-string URL becomes "" and is
    /// then rejected, and a missing or non-string chain becomes "web". Only URLs accepted by
    /// SiteWindow.IsSafeSiteUrl open a window, with the chain normalized first.
    /// </summary>
    private void OpenDesktopSite(JsonElement root)
    {
        try
        {
            if (!root.TryGetProperty("params", out var parameters) ||
                parameters.ValueKind != JsonValueKind.Array ||
                parameters.GetArrayLength() == 0) return;
            var url = parameters[0].ValueKind == JsonValueKind.String ? parameters[0].GetString() ?? "" : "";
            var chain = parameters.GetArrayLength() > 1 && parameters[1].ValueKind == JsonValueKind.String
                ? parameters[1].GetString() ?? "web"
                : "web";
            if (!SiteWindow.IsSafeSiteUrl(url))
            {
                Log.Write("main: desktop openSite rejected invalid URL");
                return;
            }
            var normalized = SiteWindow.NormalizeChain(chain);
            Log.Write($"main: desktop openSite {SafeLogUrl(url)} chain={chain}");
            OpenSiteWindow(url, chainHint: normalized);
        }
        catch (Exception ex)
        {
            Log.Write($"main: desktop openSite failed: {ex.Message}");
        }
    }

    private async void CloudLogin_Click(object sender, RoutedEventArgs e) => await StartCloudLoginAsync();

    /// <summary>
    /// Refuses to start while a login is in progress, and the flag stays set for the whole
    /// five-minute watch because it is only cleared in the finally block. An existing cookie that
    /// the session endpoint accepts ends the login at once. A rejected one is expired before the
    /// page flow starts.
    /// </summary>
    private async Task StartCloudLoginAsync()
    {
        if (cloudLoginStarted)
        {
            SetStatus("云同步登录已在进行中…");
            return;
        }
        cloudLoginStarted = true;
        try
        {
            if (core is not { } web || !IsMainOrigin(web.Source))
            {
                SetStatus("主容器尚未加载完成");
                cloudLoginStarted = false;
                return;
            }

            var existingCookie = await FindSessionCookieAsync();
            if (existingCookie is not null)
            {
                Log.Write($"cloud login: existing session cookie found · {existingCookie.Value.Length} chars · " +
                          $"httpOnly={existingCookie.IsHttpOnly} secure={existingCookie.IsSecure} " +
                          $"sameSite={existingCookie.SameSite} host={existingCookie.Domain}");
                if (await CheckCloudSessionAsync(existingCookie))
                {
                    return;
                }
                Log.Write("cloud login: existing cookie rejected; clearing it");
                await ExpireCloudSessionCookiesAsync();
            }

            // Returns "scheduled" at once. The page then polls for an enabled cmLogin button every
            // 100 ms, up to 150 times (about 15 s), clicks it, and records clicked or timeout in a
            // window variable.
            var result = await web.ExecuteScriptAsync(
                "(function(){\n" +
                "  try{\n" +
                "    if(!window.QuaraRiaCloudMembership) return 'no-cloud';\n" +
                "    window.QuaraRiaCloudMembership.refresh();\n" +
                "    var n=0;\n" +
                "    var t=setInterval(function(){\n" +
                "      var b=document.getElementById('cmLogin');\n" +
                "      if(b && !b.disabled){\n" +
                "        clearInterval(t);\n" +
                "        b.click();\n" +
                "        window.__quarariaPocCloudLogin='clicked';\n" +
                "      } else if(++n>150){\n" +
                "        clearInterval(t);\n" +
                "        window.__quarariaPocCloudLogin='timeout';\n" +
                "      }\n" +
                "    },100);\n" +
                "    return 'scheduled';\n" +
                "  }catch(e){return 'err:'+e.message}\n" +
                "})()");
            Log.Write($"cloud login: trigger={result}");
            SetStatus("云同步登录：请打开钱包页扫码并在 OKX 中确认签名…");
            // Any previous watch is cancelled and disposed before a new token is made.
            cloudWatchCts?.Cancel();
            cloudWatchCts?.Dispose();
            cloudWatchCts = new CancellationTokenSource();
            await WatchCloudLoginAsync(cloudWatchCts.Token);
        }
        catch (Exception ex)
        {
            Log.Write($"cloud login: start failed: {ex.Message}");
            SetStatus("云同步登录启动失败: " + ex.Message);
        }
        finally
        {
            cloudLoginStarted = false;
        }
    }

    /// <summary>
    /// Interlocked.Exchange returns the old flag value, so only the call that turns 0 into 1 starts
    /// a watch. Calls made while a watch runs return at once.
    /// </summary>
    private void StartCloudSignCloseWatch()
    {
        if (Interlocked.Exchange(ref cloudSignCloseWatch, 1) == 1) return;
        _ = WatchCloudSignCloseAsync();
    }

    /// <summary>
    /// Checks once a second, 15 times. A cookie alone is not enough: the session endpoint must
    /// accept it before the wallet is closed. The flag is reset in the finally block so a later
    /// sign can start a new watch.
    /// </summary>
    private async Task WatchCloudSignCloseAsync()
    {
        try
        {
            // ~15s total, every 1s.
            for (var i = 0; i < 15; i++)
            {
                await Task.Delay(1000);
                var current = await FindSessionCookieAsync();
                var ok = current is not null;
                if (ok) ok = await CheckCloudSessionAsync(current!);
                if (ok)
                {
                    Log.Write("cloud login: session verified after sign; closing wallet");
                    CloseWalletAfterCloudLogin();
                    return;
                }
            }
            Log.Write("cloud login: no session after sign within 15s; wallet kept open");
        }
        finally
        {
            Interlocked.Exchange(ref cloudSignCloseWatch, 0);
        }
    }

    /// <summary>
    /// 150 polls two seconds apart cover 300 s. Cancellation during a wait returns silently. When a
    /// cookie appears, it waits 400 ms, checks the session, and on success waits 500 ms more before
    /// closing the wallet. The waiting line is logged on every fifth poll, about every 10 s.
    /// </summary>
    private async Task WatchCloudLoginAsync(CancellationToken ct)
    {
        for (var i = 0; i < 150; i++) // 5 minutes
        {
            try { await Task.Delay(2000, ct); }
            catch (OperationCanceledException) { return; }
            if (ct.IsCancellationRequested) return;

            var cookie = await FindSessionCookieAsync();
            if (cookie is not null)
            {
                Log.Write($"cloud login: session cookie present · {cookie.Value.Length} chars · " +
                          $"httpOnly={cookie.IsHttpOnly} secure={cookie.IsSecure} " +
                          $"sameSite={cookie.SameSite} host={cookie.Domain}");
                await Task.Delay(400);
                if (await CheckCloudSessionAsync(cookie))
                {
                    SetStatus("CLOUD LOGIN OK · /auth/session verified");
                    await Task.Delay(500);
                    CloseWalletAfterCloudLogin();
                    return;
                }
                Log.Write("cloud login: cookie present but /auth/session failed; waiting…");
            }
            if (i % 5 == 0) Log.Write("cloud login: waiting for OKX scan/signature…");
        }
        Log.Write("cloud login: timed out after 5 minutes");
        SetStatus("云同步登录超时；请重试或检查 OKX App");
    }

    /// <summary>
    /// Returns the first cookie of either name with a non-empty value, in the order the cookie
    /// manager lists them. It returns null when core is missing or the lookup throws.
    /// </summary>
    private async Task<CoreWebView2Cookie?> FindSessionCookieAsync()
    {
        if (core is not { } web) return null;
        try
        {
            var cookies = await web.CookieManager.GetCookiesAsync(ApiOrigin + "/");
            return cookies.FirstOrDefault(c => c.Value.Length > 0 &&
                (string.Equals(c.Name, SessionCookie, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(c.Name, LegacyCookie, StringComparison.OrdinalIgnoreCase)));
        }
        catch (Exception ex)
        {
            Log.Write($"cloud login: cookie read failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Sends the cookie by hand to the session endpoint and treats any 2xx status as logged in. The
    /// log adds the address from the body, shortened to its first 8 and last 6 characters when
    /// longer than 14, or the body's error field. Body parse errors are ignored, and request errors
    /// or the 12 s timeout return false.
    /// </summary>
    private async Task<bool> CheckCloudSessionAsync(CoreWebView2Cookie cookie)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, ApiOrigin + "/api/auth/session");
            request.Headers.TryAddWithoutValidation("Cookie", cookie.Name + "=" + cookie.Value);
            request.Headers.TryAddWithoutValidation("Origin", AppOrigin);
            using var response = await cloudHttp.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            var suffix = "";
            try
            {
                using var doc = JsonDocument.Parse(text);
                if (doc.RootElement.TryGetProperty("address", out var addr))
                {
                    var value = addr.GetString() ?? "";
                    suffix = value.Length > 14 ? " · " + value[..8] + "…" + value[^6..] : "";
                }
                else if (doc.RootElement.TryGetProperty("error", out var err))
                {
                    suffix = " · " + err.GetString();
                }
            }
            catch { /* diagnostic only */ }

            Log.Write($"cloud login: native /auth/session HTTP {(int)response.StatusCode}{suffix}");
            if (response.IsSuccessStatusCode) SetStatus("CLOUD LOGIN OK · /auth/session HTTP 200" + suffix);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            Log.Write($"cloud login: session check failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Re-reads the main document with the cache bypassed, then reloads. The reload goes through
    /// the request handler again, which reads the document once more.
    /// </summary>
    private async void Verify_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            SetStatus("正在重新读取链上主容器…");
            lastRead = await chain.ReadMainAsync(bypassCache: true);
            SetStatus("已校验 · X Layer");
            Log.Write("main: manual chain re-verify OK");
            core?.Reload();
        }
        catch (Exception ex)
        {
            Log.Write($"main: manual chain re-verify failed: {ex.Message}");
            SetStatus($"重新校验失败：{ex.Message}");
        }
    }

    private void OpenWallet_Click(object sender, RoutedEventArgs e)
    {
        GetOrCreateWalletWindow();
    }

    private void OpenSite_Click(object sender, RoutedEventArgs e)
    {
        OpenSiteWindow("https://example.com/");
    }

    /// <summary>
    /// Site windows get the wallet factory instead of a wallet, so the wallet window only opens
    /// when a site first needs it.
    /// </summary>
    private void OpenSiteWindow(string url, string? clickText = null, string? clickText2 = null,
        string chainHint = "")
    {
        var window = new SiteWindow(url, GetOrCreateWalletWindow, clickText, clickText2, chainHint);
        siteWindows.Add(window);
        window.Closed += (_, _) => siteWindows.Remove(window);
        window.Show();
    }

    /// <summary>
    /// Only one diagnostics window at a time: a visible one is activated and reused.
    /// </summary>
    private void OpenSession_Click(object sender, RoutedEventArgs e)
    {
        if (sessionWindow is { IsVisible: true })
        {
            sessionWindow.Activate();
            return;
        }

        sessionWindow = new SessionDiagnosticsWindow(() => core, NavigateToApp, () => LastApiHadSessionCookie)
        {
            Owner = this
        };
        sessionWindow.Closed += (_, _) => sessionWindow = null;
        sessionWindow.Show();
    }

    /// <summary>
    /// Reloads when the view is already at the main URL, ignoring case. Otherwise, for example on a
    /// subpath, it navigates back to the main URL. Nothing happens before core exists.
    /// </summary>
    private void NavigateToApp()
    {
        if (core is null) return;
        if (string.Equals(core.Source, MainUrl, StringComparison.OrdinalIgnoreCase))
            core.Reload();
        else
            core.Navigate(MainUrl);
    }

    /// <summary>
    /// Needs an open wallet window and never creates one for the ping.
    /// </summary>
    private void BridgeTest_Click(object sender, RoutedEventArgs e)
    {
        if (walletWindow is null)
        {
            SetStatus("先打开钱包页再测桥");
            return;
        }
        walletWindow.SendPocPing("hello from WPF shell");
        SetStatus("bridge: ping sent to wallet");
    }

    /// <summary>
    /// The script marks the root element two animation frames after the DOM is ready, which is
    /// after the first paint. The loop polls the mark up to 40 times, 16 ms apart (about 640 ms
    /// plus the script round trips). If the mark is already set, the script does nothing.
    /// </summary>
    private async Task HideMainLoadingAfterPaintAsync()
    {
        if (core is not null)
        {
            try
            {
                await core.ExecuteScriptAsync(
                    "(function(){\n" +
                    "  try{\n" +
                    "    if(document.documentElement.getAttribute('data-quararia-paint')==='1') return;\n" +
                    "    var mark=function(){\n" +
                    "      requestAnimationFrame(function(){\n" +
                    "        requestAnimationFrame(function(){\n" +
                    "          document.documentElement.setAttribute('data-quararia-paint','1');\n" +
                    "        });\n" +
                    "      });\n" +
                    "    };\n" +
                    "    if(document.readyState!=='loading') mark();\n" +
                    "    else document.addEventListener('DOMContentLoaded',mark,{once:true});\n" +
                    "  }catch(e){}\n" +
                    "})()");
                for (var i = 0; i < 40; i++)
                {
                    var ready = await core.ExecuteScriptAsync(
                        "document.documentElement&&document.documentElement.getAttribute('data-quararia-paint')==='1'?'1':'0'");
                    // The script's string result comes back JSON-quoted.
                    if (ready == "\"1\"") break;
                    await Task.Delay(16);
                }
            }
            catch (Exception ex)
            {
                Log.Write($"main: first paint probe failed: {ex.Message}");
            }
        }
        // Always runs, so the overlay is hidden even when the paint probe throws or times out.
        await HideMainLoadingAsync();
    }

    /// <summary>
    /// The 80 ms pause comes before the view is shown and the overlay collapsed.
    /// </summary>
    private async Task HideMainLoadingAsync()
    {
        await Task.Delay(80);
        MainWeb.Visibility = Visibility.Visible;
        MainLoading.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Shows the overlay with the error text and the retry button, and hides the web view and the
    /// progress bar.
    /// </summary>
    private void ShowMainLoadingError(string text)
    {
        MainLoading.Visibility = Visibility.Visible;
        MainLoadingText.Text = text;
        MainLoadingBar.Visibility = Visibility.Collapsed;
        MainRetryButton.Visibility = Visibility.Visible;
        MainWeb.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Restores the progress state and hides the retry button before navigating, so a second
    /// failure shows the error again.
    /// </summary>
    private void MainRetry_Click(object sender, RoutedEventArgs e)
    {
        MainLoadingText.Text = "正在重试读取链上主容器…";
        MainLoadingBar.Visibility = Visibility.Visible;
        MainRetryButton.Visibility = Visibility.Collapsed;
        NavigateToApp();
    }

    /// <summary>
    /// Dispatcher.Invoke runs the update synchronously on the UI thread when called from elsewhere.
    /// Text over 220 characters is cut to 220 plus an ellipsis, so a 300-character message becomes
    /// 221 characters.
    /// </summary>
    internal void SetStatus(string text)
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => SetStatus(text)); return; }
        StatusText.Text = text.Length <= 220 ? text : text[..220] + "…";
    }

    private static string SafeContentType(string? declared, string path)
    {
        var fallback = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".html" or ".htm" => "text/html; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".mjs" or ".js" => "application/javascript; charset=utf-8",
            ".json" => "application/json; charset=utf-8",
            ".svg" => "image/svg+xml",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".woff" => "font/woff",
            ".woff2" => "font/woff2",
            ".txt" => "text/plain; charset=utf-8",
            _ => "application/octet-stream"
        };
        if (string.IsNullOrWhiteSpace(declared)) return fallback;
        var media = declared.Split(';')[0].Trim().ToLowerInvariant();
        if (media.Length == 0 || media.Contains('\r') || media.Contains('\n')) return fallback;
        var safe = media.StartsWith("text/", StringComparison.Ordinal) ||
                   media is "application/javascript" or "application/json" or
                   "application/octet-stream" or "image/svg+xml" or "image/png" or
                   "image/jpeg" or "image/gif" or "image/webp" or "font/woff" or "font/woff2";
        if (!safe) return fallback;
        return media.StartsWith("text/", StringComparison.Ordinal)
            ? media + "; charset=utf-8"
            : media;
    }

    /// <summary>
    /// HTML-encodes both the title and the detail, so an exception message cannot add markup to the
    /// error page.
    /// </summary>
    private static string ErrorPage(string title, string detail)
    {
        return $"""
<!doctype html><html><meta charset="utf-8"><body style="background:#07110c;color:#e8f5ec;font:14px system-ui;padding:32px"><h2 style="color:#ff8e7a">{System.Net.WebUtility.HtmlEncode(title)}</h2><pre style="white-space:pre-wrap;color:#91aa9a">{System.Net.WebUtility.HtmlEncode(detail)}</pre></body></html>
""";
    }
}
