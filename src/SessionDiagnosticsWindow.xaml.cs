/*
 * A WPF window that reports on and tests the login session cookie held by an embedded WebView2
 * browser for an API origin and an app origin. It gets the browser core through a delegate on
 * every operation and reports when the core is not yet available. Refresh builds a cookie snapshot
 * with values hidden. The session test checks the cookie store, calls the session endpoint
 * natively with the cookie copied into a header, repeats the call from page script and round-trips
 * a probe cookie. Clear attempts a server logout, then deletes both session cookie names, and the
 * headless self-test chains refresh and test before an optional synthetic-cookie run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace SolneRen;

public partial class SessionDiagnosticsWindow : Window
{
    /// <summary>
    /// Both origins serve as cookie lookup URIs (with a trailing slash); the app origin is also
    /// sent as the Origin header and the API origin is the request target.
    /// </summary>
    private const string ApiOrigin = "https://api.chainshell.example";
    private const string AppOrigin = "https://app.chainshell.example";
    /// <summary>
    /// A session cookie is recognised under this name or the legacy one, compared
    /// case-insensitively in IsSessionCookie.
    /// </summary>
    private const string SessionCookie = "__Host-quararia_session";
    private const string LegacyCookie = "quararia_session";

    /// <summary>
    /// Kept as a delegate so each operation sees the current core, which may still be null before
    /// the browser is initialised.
    /// </summary>
    private readonly Func<CoreWebView2?> getCore;
    private readonly Action openCloud;
    /// <summary>
    /// Optional; when set, the session test asks it whether the session cookie was attached to an
    /// observed request and prints the answer.
    /// </summary>
    private readonly Func<bool>? sessionCookieObserver;
    /// <summary>
    /// With UseCookies off, the handler keeps no cookie container, so the only cookie sent is the
    /// header built explicitly in the test and logout requests.
    /// </summary>
    private readonly HttpClient http = new(new HttpClientHandler { UseCookies = false })
    {
        // A 12-second limit bounds the native probe and the logout; on expiry SendAsync throws,
        // and the surrounding catch reports it.
        Timeout = TimeSpan.FromSeconds(12),
    };
    /// <summary>
    /// Newest-first list of formatted API events, capped at 30 entries by AddApiEvent.
    /// </summary>
    private readonly List<string> apiEvents = new();

    public SessionDiagnosticsWindow(
        Func<CoreWebView2?> getCore,
        Action openCloud,
        Func<bool>? sessionCookieObserver = null)
    {
        InitializeComponent();
        this.getCore = getCore;
        this.openCloud = openCloud;
        this.sessionCookieObserver = sessionCookieObserver;
        // Fills the report as soon as the window is shown.
        Loaded += async (_, _) => await RefreshCookiesAsync();
    }

    /// <summary>
    /// Formats a line such as "14:05:09  /api/x  -&gt; 200  [Set-Cookie]", prepends it, drops the
    /// oldest entries beyond 30, then redraws the log on the UI thread.
    /// </summary>
    public void AddApiEvent(string path, int status, bool hasSetCookie)
    {
        var line = $"{DateTime.Now:HH:mm:ss}  {path}  -> {status}" +
                   (hasSetCookie ? "  [Set-Cookie]" : "");
        apiEvents.Insert(0, line);
        while (apiEvents.Count > 30) apiEvents.RemoveAt(apiEvents.Count - 1);
        // Dispatcher.Invoke blocks the calling thread until the UI thread has redrawn the log.
        if (Dispatcher.CheckAccess()) RefreshApiLog();
        else Dispatcher.Invoke(RefreshApiLog);
    }

    /// <summary>
    /// Shows a placeholder until the first event is recorded.
    /// </summary>
    private void RefreshApiLog()
    {
        ApiLogText.Text = apiEvents.Count == 0
            ? "API events…"
            : string.Join(Environment.NewLine, apiEvents);
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshCookiesAsync();

    /// <summary>
    /// Builds the per-origin cookie listing, then a session summary, and writes both to the report.
    /// Any exception replaces the report with an error message, and finally clears the busy state,
    /// also on the early return when the core is null.
    /// </summary>
    private async Task RefreshCookiesAsync()
    {
        try
        {
            SetBusy(true);
            var core = getCore();
            if (core is null)
            {
                ReportText.Text = "WebView2 尚未初始化。";
                return;
            }

            var sb = new StringBuilder();
            sb.AppendLine("CORE COOKIES");
            sb.AppendLine("============");

            foreach (var uri in new[] { $"{ApiOrigin}/", $"{AppOrigin}/" })
            {
                sb.AppendLine();
                sb.AppendLine(uri);
                var cookies = await core.CookieManager.GetCookiesAsync(uri);
                if (cookies.Count == 0)
                {
                    sb.AppendLine("  (none)");
                    continue;
                }
                // Sorted case-insensitively by name so repeated snapshots list cookies in the same
                // order.
                foreach (var cookie in cookies.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
                {
                    // Session cookies carry no expiry, so they print as "session"; the others use
                    // the universal sortable "u" format.
                    var expiry = cookie.IsSession
                        ? "session"
                        : cookie.Expires.ToString("u");
                    sb.AppendLine(
                        $"  {cookie.Name}  domain={cookie.Domain}  path={cookie.Path}  " +
                        $"secure={cookie.IsSecure}  httpOnly={cookie.IsHttpOnly}  " +
                        $"sameSite={cookie.SameSite}  expires={expiry}");
                    // Value is the session credential — never surface it.
                    sb.AppendLine($"      value=<hidden {cookie.Value.Length} chars>");
                }
            }

            // The summary checks only the API origin and takes the first cookie with a session
            // name and a non-empty value.
            var session = await FindSessionCookieAsync(core, $"{ApiOrigin}/");
            sb.AppendLine();
            sb.AppendLine("SESSION STATE");
            sb.AppendLine("=============");
            sb.AppendLine(session is null
                ? "  no __Host-quararia_session for api.chainshell.example"
                : $"  {session.Name} present · {session.Value.Length} chars · " +
                  $"httpOnly={session.IsHttpOnly} · secure={session.IsSecure} · " +
                  $"sameSite={session.SameSite}");

            ReportText.Text = sb.ToString();
            SetStatus("cookie snapshot refreshed");
            // Only presence goes to the log, never the length or the value.
            Log.Write("cookie: snapshot refreshed; session=" +
                      (session is null ? "absent" : "present"));
        }
        catch (Exception ex)
        {
            ReportText.Text = "Cookie 读取失败：" + ex.Message;
            SetStatus("cookie read failed");
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void Test_Click(object sender, RoutedEventArgs e) => await TestSessionAsync(false);

    /// <summary>
    /// The steps are the same for the button and the self-test; headless only changes the final
    /// status text.
    /// </summary>
    private async Task TestSessionAsync(bool headless)
    {
        try
        {
            SetBusy(true);
            var core = getCore();
            if (core is null)
            {
                ReportText.Text = "WebView2 尚未初始化。";
                return;
            }

            var sb = new StringBuilder();
            sb.AppendLine("SESSION TEST");
            sb.AppendLine("============");

            // 1) CookieManager: is there a session cookie for the API?
            //    Verified by presence only; the credential value is never
            //    printed and goes at most into one request header below.
            var cookie = await FindSessionCookieAsync(core, $"{ApiOrigin}/");
            sb.AppendLine(cookie is null
                ? "cookie manager: no session cookie"
                : $"cookie manager: {cookie.Name} present ({cookie.Value.Length} chars, value hidden)");

            // 2) Native probe: the session cookie goes into the Cookie header
            //    and the app origin into the Origin header. Only the status
            //    reaches the log; the report shows at most a redacted address.
            //    Without a cookie the probe is skipped, since 401 is the
            //    expected "not logged in" response.
            if (cookie is not null)
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, $"{ApiOrigin}/api/auth/session");
                // Only the name=value pair goes into the header; attributes such as HttpOnly and
                // SameSite are not part of a request cookie.
                request.Headers.TryAddWithoutValidation("Cookie", $"{cookie.Name}={cookie.Value}");
                request.Headers.TryAddWithoutValidation("Origin", AppOrigin);
                using var response = await http.SendAsync(request);
                // The whole body is read and passed to DescribeSessionBody, which reduces it to a
                // redacted address, an error text or a truncated excerpt.
                var body = await response.Content.ReadAsStringAsync();
                sb.AppendLine(
                    $"native GET /api/auth/session: HTTP {(int)response.StatusCode} " +
                    $"{DescribeSessionBody(body)}");
                Log.Write($"cookie: native /auth/session HTTP {(int)response.StatusCode}");
            }
            else
            {
                sb.AppendLine("native GET /api/auth/session: skipped (no cookie; expected 401)");
            }

            // 3) Run the fetch against the API from page context, with
            //    credentials: 'include' - the webapp's own path. The request
            //    carries whatever cookies that origin holds; the cookie value
            //    never crosses into managed code.
            var browserResult = await RunBrowserSessionFetchAsync(core);
            // DescribeBrowserResult unpacks the {status, body} or {error} JSON produced by the
            // page script.
            sb.AppendLine("browser fetch /api/auth/session: " +
                          DescribeBrowserResult(browserResult));
            Log.Write("cookie: browser fetch completed (body not logged)");

            // The observer answer is reported only when a delegate was supplied to the
            // constructor.
            if (sessionCookieObserver is not null)
            {
                var attached = sessionCookieObserver();
                sb.AppendLine("request observer: session cookie attached=" + attached);
                Log.Write("cookie: request observer session cookie=" + attached);
            }

            // 4) Round-trip a probe cookie through the CookieManager. A
            //    non-sensitive probe name keeps the diagnostic write from
            //    replacing the real session cookie if it is present.
            try
            {
                // A probe left by an earlier run is deleted first, so the read-back reflects this
                // write.
                var probeName = "quararia_poc_probe";
                var all = await core.CookieManager.GetCookiesAsync($"{ApiOrigin}/");
                var old = all.FirstOrDefault(c => c.Name == probeName);
                if (old is not null) core.CookieManager.DeleteCookie(old);

                // The probe is secure, readable by script and Lax; after a successful read-back it
                // is deleted again.
                var probe = core.CookieManager.CreateCookie(probeName, "1", "api.chainshell.example", "/");
                probe.IsSecure = true;
                probe.IsHttpOnly = false;
                probe.SameSite = CoreWebView2CookieSameSiteKind.Lax;
                core.CookieManager.AddOrUpdateCookie(probe);

                // "OK" means only that the store returned a cookie of the probe name after the
                // write.
                var stored = (await core.CookieManager.GetCookiesAsync($"{ApiOrigin}/"))
                    .FirstOrDefault(c => c.Name == probeName);
                sb.AppendLine("cookie manager round-trip: " +
                              (stored is null ? "FAILED" : "OK"));
                if (stored is not null) core.CookieManager.DeleteCookie(stored);
            }
            catch (Exception ex)
            {
                // A round-trip failure goes into the report without aborting the rest of the test.
                sb.AppendLine("cookie manager round-trip: ERROR " + ex.Message);
            }

            // When no session cookie was found, guidance for the not-logged-in case is appended to
            // the report.
            if (cookie is null)
            {
                sb.AppendLine();
                sb.AppendLine("未登录状态符合预期：没有 Cookie 时 /auth/session 应返回 401。");
                sb.AppendLine("端到端登录需要打开钱包页，在 OKX App 中扫码并签名；签名成功后");
                sb.AppendLine("Worker 会 Set-Cookie（HttpOnly / Secure / SameSite=Lax / Path=/）。");
            }

            ReportText.Text = sb.ToString();
            SetStatus(headless ? "session self-test done" : "session test done");
        }
        catch (Exception ex)
        {
            ReportText.Text = "会话测试失败：" + ex.Message;
            SetStatus("session test failed");
            Log.Write("cookie: test failed: " + ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Runs a credentialed fetch to the API from page context and returns a
    /// JSON string {status, body} or {error}. The session cookie value never
    /// leaves the cookie store or the request stack.
    /// </summary>
    private static async Task<string> RunBrowserSessionFetchAsync(CoreWebView2 core)
    {
        // The script starts the fetch without awaiting it and evaluates to 'started', so
        // ExecuteScriptAsync returns at once; the outcome is published on a window global for the
        // poll to read. The global is reset to empty first so a result from an earlier run is not
        // mistaken for this one, and the body is cut to 300 characters.
        const string start = """
        (async () => {
          window.__quarariaPocSessionResult = '';
          try {
            const r = await fetch('https://api.chainshell.example/api/auth/session',
              { credentials: 'include', cache: 'no-store' });
            let body = '';
            try { body = (await r.text()).slice(0, 300); } catch (e) {}
            window.__quarariaPocSessionResult =
              JSON.stringify({ status: r.status, body });
          } catch (e) {
            window.__quarariaPocSessionResult =
              JSON.stringify({ error: String((e && e.message) || e) });
          }
        })();
        'started'
        """;

        // Evaluates to the empty string until the fetch settles.
        const string poll = "window.__quarariaPocSessionResult || ''";

        _ = await core.ExecuteScriptAsync(start);
        // Up to 50 polls at 100 ms, about five seconds, before returning a timeout error in the
        // same JSON shape.
        for (var i = 0; i < 50; i++)
        {
            await Task.Delay(100);
            // ExecuteScriptAsync returns the script value JSON-encoded, so a string comes back
            // quoted and escaped. UnwrapJsonString restores the plain text, and an empty result
            // means the fetch is still pending.
            var value = await core.ExecuteScriptAsync(poll);
            var text = UnwrapJsonString(value);
            if (!string.IsNullOrEmpty(text)) return text;
        }
        return "{\"error\":\"timeout waiting for fetch\"}";
    }

    /// <summary>
    /// Returns the decoded text when raw is a JSON string literal and raw unchanged otherwise,
    /// including when parsing fails; for example "\"abc\"" gives abc, while null stays "null".
    /// </summary>
    private static string UnwrapJsonString(string raw)
    {
        try
        {
            using var document = JsonDocument.Parse(raw);
            return document.RootElement.ValueKind == JsonValueKind.String
                ? document.RootElement.GetString() ?? ""
                : raw;
        }
        catch
        {
            return raw;
        }
    }

    /// <summary>Headless session self-test: refreshes the cookie snapshot
    /// and runs the session test. When no real session cookie exists it
    /// also plants a short-lived fake __Host session cookie, reruns the
    /// test against it and deletes it again, so the user's login is never
    /// overwritten. No cookie value reaches the log.</summary>
    public async Task RunHeadlessSelfTestAsync()
    {
        // Order matters: refresh, then test with whatever cookie is present, and only afterwards
        // the synthetic step.
        await RefreshCookiesAsync();
        await TestSessionAsync(headless: true);

        var core = getCore();
        if (core is null) return;

        // Skip the synthetic probe when a real session already exists so
        // we don't delete the user's logged-in cookie at cleanup time.
        var existing = await FindSessionCookieAsync(core, $"{ApiOrigin}/");
        // A real session ends the self-test here, so the cleanup below never runs against it.
        if (existing is not null)
        {
            Log.Write("selftest: real session cookie present; synthetic host-cookie test skipped");
            return;
        }

        // The random suffix makes the planted value unique, so cleanup can match exactly this
        // cookie by value.
        var probeValue = "poc-invalid-" + Guid.NewGuid().ToString("N");
        try
        {
            // HttpOnly, Secure and Lax, with a two-minute expiry so a leftover cookie lapses by
            // itself if the deletion below fails.
            var probe = core.CookieManager.CreateCookie(SessionCookie, probeValue, "api.chainshell.example", "/");
            probe.IsHttpOnly = true;
            probe.IsSecure = true;
            probe.SameSite = CoreWebView2CookieSameSiteKind.Lax;
            probe.Expires = DateTime.Now.AddMinutes(2);
            core.CookieManager.AddOrUpdateCookie(probe);

            // Read back to confirm the store accepted the cookie; the retest runs only when it
            // did.
            var stored = await FindSessionCookieAsync(core, $"{ApiOrigin}/");
            Log.Write("selftest: synthetic __Host cookie stored=" + (stored is not null));

            if (stored is not null)
            {
                // A fake cookie must yield "no session", never a crash.
                await TestSessionAsync(headless: true);
            }
        }
        catch (Exception ex)
        {
            Log.Write("selftest: synthetic __Host cookie failed: " + ex.Message);
        }
        finally
        {
            try
            {
                // Targeted delete only — other host cookies (CSRF, etc.)
                // stay untouched, and no other site's cookies are affected.
                var all = await core.CookieManager.GetCookiesAsync($"{ApiOrigin}/");
                // Only a cookie with the session name and this run's value is deleted.
                foreach (var synthetic in all.Where(c =>
                    c.Name == SessionCookie && c.Value == probeValue))
                {
                    core.CookieManager.DeleteCookie(synthetic);
                }

                CoreWebView2Cookie? still = null;
                // Waits up to about one second (10 × 100 ms) for the lookup to stop finding a
                // session cookie; a cookie under either session name keeps the loop going, not
                // only the synthetic one.
                for (var i = 0; i < 10; i++)
                {
                    await Task.Delay(100);
                    still = await FindSessionCookieAsync(core, $"{ApiOrigin}/");
                    if (still is null) break;
                }

                Log.Write("selftest: synthetic __Host cookie cleared=" + (still is null));
            }
            catch (Exception ex)
            {
                Log.Write("selftest: synthetic cookie cleanup failed: " + ex.Message);
            }

            // Runs in finally so the report shows the state after cleanup, even when the synthetic
            // step threw.
            await RefreshCookiesAsync();
        }
    }

    /// <summary>
    /// Asks for confirmation, attempts a server logout with the current session cookie, then
    /// deletes both session names from both origins. The early return when the core is null still
    /// reaches finally and re-enables the buttons.
    /// </summary>
    private async void Clear_Click(object sender, RoutedEventArgs e)
    {
        var confirm = MessageBox.Show(
            "清除本机 QuaraRia 云会话 Cookie？\n\n" +
            "只会删除 __Host-quararia_session 和 quararia_session，不会断开钱包，也不会删除云端数据。",
            "QuaraRia", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.OK) return;

        try
        {
            SetBusy(true);
            var core = getCore();
            if (core is null) return;

            // Best-effort logout first; cookies are removed even on failure.
            var session = await FindSessionCookieAsync(core, $"{ApiOrigin}/");
            if (session is not null)
            {
                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Post, $"{ApiOrigin}/api/auth/logout");
                    request.Headers.TryAddWithoutValidation("Cookie", $"{session.Name}={session.Value}");
                    request.Headers.TryAddWithoutValidation("Origin", AppOrigin);
                    using var response = await http.SendAsync(request);
                    Log.Write("cookie: logout HTTP " + (int)response.StatusCode);
                }
                catch (Exception ex)
                {
                    Log.Write("cookie: logout failed (cookie still cleared): " + ex.Message);
                }
            }

            // Both origins are swept and names match case-insensitively, so every spelling of
            // either session name is removed.
            foreach (var uri in new[] { $"{ApiOrigin}/", $"{AppOrigin}/" })
            {
                var cookies = await core.CookieManager.GetCookiesAsync(uri);
                foreach (var cookie in cookies.Where(c => IsSessionCookie(c.Name)))
                {
                    core.CookieManager.DeleteCookie(cookie);
                }
            }

            // The refresh clears the busy state itself; the outer finally clears it again.
            await RefreshCookiesAsync();
            SetStatus("session cookies cleared");
        }
        catch (Exception ex)
        {
            SetStatus("clear failed: " + ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void Cloud_Click(object sender, RoutedEventArgs e)
    {
        // The navigation itself happens inside the delegate; this window only reports it.
        openCloud();
        SetStatus("main window navigated to app.chainshell.example");
    }

    /// <summary>
    /// Returns the first cookie for the URI whose name matches either session name and whose value
    /// is non-empty, so an empty-valued cookie counts as absent.
    /// </summary>
    private static async Task<CoreWebView2Cookie?> FindSessionCookieAsync(CoreWebView2 core, string uri)
    {
        var cookies = await core.CookieManager.GetCookiesAsync(uri);
        return cookies.FirstOrDefault(c => IsSessionCookie(c.Name) && c.Value.Length > 0);
    }

    private static bool IsSessionCookie(string name) =>
        string.Equals(name, SessionCookie, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(name, LegacyCookie, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An "address" property yields a redacted address and an "error" property its text; otherwise
    /// the result is the first 120 characters. A body that is not JSON, or a property that is not a
    /// string, falls through to that excerpt.
    /// </summary>
    private static string DescribeSessionBody(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.TryGetProperty("address", out var address))
                return "address=" + RedactAddress(address.GetString());
            if (root.TryGetProperty("error", out var error))
                return "error=" + error.GetString();
        }
        catch { /* not JSON */ }
        return "body=" + Truncate(body, 120);
    }

    /// <summary>
    /// Accepts the JSON object itself or a JSON string containing it, since the polled value may
    /// still be encoded. A missing status shows as 0, and any parse failure returns raw cut to 160
    /// characters.
    /// </summary>
    private static string DescribeBrowserResult(string raw)
    {
        try
        {
            using var outer = JsonDocument.Parse(raw);
            var payload = outer.RootElement.ValueKind == JsonValueKind.String
                ? outer.RootElement.GetString() ?? "{}"
                : raw;
            using var doc = JsonDocument.Parse(payload);
            var root = doc.RootElement;
            if (root.TryGetProperty("error", out var error))
                return "error=" + error.GetString();
            var status = root.TryGetProperty("status", out var st) ? st.GetInt32() : 0;
            var body = root.TryGetProperty("body", out var bd) ? bd.GetString() ?? "" : "";
            return $"HTTP {status} {DescribeSessionBody(body)}";
        }
        catch
        {
            return Truncate(raw, 160);
        }
    }

    /// <summary>
    /// Keeps the first 8 and last 6 characters, so a 42-character address becomes 8 + "…" + 6 = 15
    /// characters; anything shorter than 14 shows "(none)".
    /// </summary>
    private static string RedactAddress(string? address)
    {
        if (string.IsNullOrEmpty(address) || address.Length < 14) return "(none)";
        return address[..8] + "…" + address[^6..];
    }

    /// <summary>
    /// A cut value gains an ellipsis, so the result can be max + 1 characters long.
    /// </summary>
    private static string Truncate(string value, int max) =>
        value.Length <= max ? value : value[..max] + "…";

    private void SetStatus(string text)
    {
        // When called off the UI thread, the method re-runs itself there and returns.
        if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => SetStatus(text)); return; }
        StatusText.Text = text;
    }

    /// <summary>
    /// Touches the controls directly, so it must run on the UI thread.
    /// </summary>
    private void SetBusy(bool busy)
    {
        RefreshButton.IsEnabled = !busy;
        TestButton.IsEnabled = !busy;
        ClearButton.IsEnabled = !busy;
        CloudButton.IsEnabled = !busy;
    }
}
