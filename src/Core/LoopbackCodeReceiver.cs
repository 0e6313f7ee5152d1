/*
 * Receives an OAuth 2.0 authorization code for an installed app. It reserves a free loopback port,
 * opens the consent URL in a browser and waits on an HttpListener for the redirect. The
 * constructor fixes the redirect URI once. ReceiveCodeAsync then stamps a fresh random state and
 * the account or picker hints onto the request URL, opens it, and loops over incoming requests
 * until one carries a code or an error with a matching state. Other requests get a waiting page or
 * a 400 without ending the wait. After answering, the listener keeps serving the result page for a
 * short grace period and then closes; on any exception it closes immediately.
 */
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Requests;
using Google.Apis.Auth.OAuth2.Responses;

namespace Sylavo.Core;

/// <summary>
/// OAuth 2.0 installed-app flow の<b>ループバック受け取り方式</b>:
///
///   <list type="bullet">
///     <item><description>既定ブラウザで Google の同意画面を開く</description></item>
///     <item><description>同意完了時、<c>http://127.0.0.1:&lt;空きポート&gt;/authorize/</c> に返る認可コードを <c>HttpListener</c> で受け取る</description></item>
///     <item><description>**<c>state</c> をセッションごとのランダム値で照合する**</description></item>
///     <item><description>ポートは <c>127.0.0.1</c> のみに bind する</description></item>
///   </list>
///
/// <para>
/// 待受が時間切れになったときは <see cref="AuthorizationTimeoutException"/> を投げる。
/// </para>
/// </summary>
public sealed class LoopbackCodeReceiver : ICodeReceiver
{
    /// <summary>
    /// Built once in the constructor, so RedirectUri and the listener prefix always agree and every
    /// ReceiveCodeAsync call listens on the same port.
    /// </summary>
    private readonly string _redirectUri;
    private readonly global::System.Action<string> _openBrowser;
    private readonly global::System.TimeSpan _timeout;
    private readonly IAuthPromptUi? _promptUi;
    private readonly string? _loginHint;
    private readonly bool _forceSelectAccount;
    private readonly global::System.Collections.Generic.IReadOnlyList<string>? _pickerFileIds;

    private const string ConsentPrompt = "consent";
    private const string OfflineAccess = "offline";
    internal const string PickedFileIdsParam = "picked_file_ids";
    private const string SelectAccountPrompt = "select_account";

    /// <summary>
    /// Seconds that KeepAliveBriefly keeps answering repeat requests after the result page has been
    /// sent.
    /// </summary>
    internal const int GraceSeconds = 10;
    public LoopbackCodeReceiver(global::System.Action<string>? openBrowser = null, global::System.TimeSpan? timeout = null, IAuthPromptUi? promptUi = null, string? loginHint = null, bool forceSelectAccount = false, global::System.Collections.Generic.IReadOnlyList<string>? pickerFileIds = null)
    {
        // An empty list is stored as null, so IsPicker is false and no picker parameters are added
        // to the request.
        _pickerFileIds = pickerFileIds != null && pickerFileIds.Count > 0 ? pickerFileIds : null;

        _timeout = timeout ?? GoogleAuth.AuthorizationTimeout;
        _promptUi = promptUi;
        // A whitespace-only hint becomes null, so ApplyAccountHints leaves LoginHint unset.
        _loginHint = string.IsNullOrWhiteSpace(loginHint) ? null : loginHint;
        _forceSelectAccount = forceSelectAccount;

        // OS に空きポートを選ばせる（固定ポート前提のコードにしない）。
        var probe = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the OS choose a free loopback port. The probe is stopped right after the
        // port is read, which frees it for the HttpListener that ReceiveCodeAsync starts later.
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        // HttpListener prefixes must end with '/', so the trailing slash is required.
        _redirectUri = $"http://127.0.0.1:{port}/authorize/";
        _openBrowser = openBrowser ?? OpenWithDefaultBrowser;
    }

    public string RedirectUri
    { get { return _redirectUri; }
    }

    /// <summary>Picker 向けの受信器か。</summary>
    public bool IsPicker
    { get { return _pickerFileIds != null; }
    }

    /// <summary>Picker 向けのとき Picker に渡す file_id の一覧。</summary>
    internal global::System.Collections.Generic.IReadOnlyList<string>? PickerFileIds
    { get { return _pickerFileIds; }
    }

    /// <summary>アカウント選択（<c>prompt=select_account</c>）を必ず出すか。</summary>
    internal bool ForceSelectAccount
    { get { return _forceSelectAccount; }
    }

    /// <summary>コールバックで受け取った <c>picked_file_ids</c> の生の値。
    ///   未受け取り／拒否のときは <c>null</c>。</summary>
    public string? PickedFileIdsRaw
    { get; internal set; }

    /// <summary>既定ブラウザで URL を開く。失敗は警告として記録する。</summary>
    private static void OpenWithDefaultBrowser(string url) =>
        global::Sylavo.UI.ProcessLauncher.TryOpenUrl("LoopbackCodeReceiver.OpenBrowser", url, AppLog.Level.Warn);

    /// <summary>
    /// Only the Google-specific URL type exposes these fields; any other request URL is left
    /// unchanged. Picker mode adds the consent prompt, offline access and the picker query. Forced
    /// account selection adds select_account afterwards, so with both set on an empty prompt the
    /// result is "consent select_account".
    /// </summary>
    private void ApplyAccountHints(AuthorizationCodeRequestUrl url)
    {
        if (url is not GoogleAuthorizationCodeRequestUrl g)
            return;
        if (_loginHint != null)
            g.LoginHint = _loginHint;
        if (_pickerFileIds != null)
        {
            AddPrompt(g, ConsentPrompt);
            g.AccessType = OfflineAccess;

            // A null parameter list is treated as empty. Existing parameters are kept and the
            // picker ones are appended after them.
            g.UserDefinedQueryParams = (g.UserDefinedQueryParams ?? global::System.Array.Empty<global::System.Collections.Generic.KeyValuePair<string, string>>()).Concat(PickerQueryParams(_pickerFileIds)).ToList();
        }
        if (_forceSelectAccount)
        {
            AddPrompt(g, SelectAccountPrompt);
        }
    }

    /// <summary>prompt に値を空白区切りで追加する（既にあれば何もしない）。</summary>
    private static void AddPrompt(GoogleAuthorizationCodeRequestUrl g, string value)
    {
        // Example: with Prompt "consent", adding "select_account" gives "consent select_account",
        // and adding "consent" again leaves it unchanged. The comparison is ordinal and therefore
        // case-sensitive.
        if (string.IsNullOrWhiteSpace(g.Prompt))
        {
            g.Prompt = value;
            return;
        }
        if (!g.Prompt.Split(' ', global::System.StringSplitOptions.RemoveEmptyEntries).Contains(value, global::System.StringComparer.Ordinal))
            g.Prompt = g.Prompt + " " + value;
    }

    /// <summary>Picker を開くための追加クエリ。</summary>
    internal static global::System.Collections.Generic.IEnumerable<global::System.Collections.Generic.KeyValuePair<string, string>> PickerQueryParams(global::System.Collections.Generic.IReadOnlyList<string> fileIds)
    {
        // The IDs are comma-joined, so ["a","b"] becomes file_ids=a,b.
        return
        [
            new global::System.Collections.Generic.KeyValuePair<string, string>("trigger_onepick", "true"),
            new global::System.Collections.Generic.KeyValuePair<string, string>("allow_multiple", "true"),
            new global::System.Collections.Generic.KeyValuePair<string, string>("file_ids", string.Join(",", fileIds)),
        ];
    }

    /// <summary>
    /// Mutates url (State and hints) before Build, so the URL opened in the browser carries them.
    /// The returned State is the echoed value, which has already been checked against the generated
    /// one.
    /// </summary>
    public async Task<AuthorizationCodeResponseUrl> ReceiveCodeAsync(AuthorizationCodeRequestUrl url, CancellationToken taskCancellationToken)
    {
        var state = NewState();
        url.State = state;
        ApplyAccountHints(url);

        var listener = new HttpListener();
        listener.Prefixes.Add(_redirectUri);
        // The listener starts before the browser opens, so a fast redirect cannot arrive while
        // nothing is listening.
        listener.Start();
        AppLog.Info("LoopbackCodeReceiver", $"認可の待受を開始しました（127.0.0.1:{(new global::System.Uri(_redirectUri).Port)}）。");

        // The linked token fires on caller cancellation, on timeout, or when the prompt UI calls
        // onCancel. The catch filters below use cancelledByUser and the caller's token to tell
        // these three cases apart.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(taskCancellationToken);
        timeoutCts.CancelAfter(_timeout);
        var cancelledByUser = false;
        try
        {
            // 説明画面でキャンセルされたら待受を止める。
            global::System.Action onCancel = () =>
            {
                // Written with Volatile because the UI may invoke the callback on another thread
                // while the wait loop reads the flag.
                Volatile.Write(ref cancelledByUser, true);
                try
                {
                    // The callback can fire after timeoutCts has been disposed; the resulting
                    // ObjectDisposedException is only logged.
                    timeoutCts.Cancel();
                }
                catch (global::System.ObjectDisposedException ex)
                {
                    AppLog.Debug("LoopbackCodeReceiver.CancelAuth", ex);
                }
            };

            // When _promptUi is null the using does nothing. Otherwise the object from Begin is
            // disposed when the block exits, including on exceptions.
            using (_promptUi?.Begin(onCancel, _loginHint))
            {
                _openBrowser(url.Build().AbsoluteUri);

                HttpListenerContext context;
                NameValueCollection query;
                string? code, error, returnedState;
                while (true)
                {
                    // Checked on every iteration so caller cancellation ends the wait even between
                    // requests.
                    taskCancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        // WaitAsync abandons the pending GetContextAsync on cancellation without
                        // stopping the listener; the outer catch closes it.
                        context = await listener.GetContextAsync().WaitAsync(timeoutCts.Token).ConfigureAwait(false);
                    }
                    catch (global::System.OperationCanceledException) when (Volatile.Read(ref cancelledByUser) && !taskCancellationToken.IsCancellationRequested)
                    {
                        AppLog.Info("LoopbackCodeReceiver", "認可の待受を中止しました（説明画面のキャンセル）。");
                        // User cancellation is rethrown as plain cancellation. If the caller also
                        // cancelled, the third filter handles it instead.
                        throw;
                    }
                    catch (global::System.OperationCanceledException) when (!taskCancellationToken.IsCancellationRequested)
                    {
                        AppLog.Info("LoopbackCodeReceiver", $"認可の待受が時間切れになりました（{_timeout.TotalSeconds:0} 秒）。");
                        // Only a timeout reaches this filter, because the caller's token is not
                        // set and the user did not cancel.
                        throw new AuthorizationTimeoutException(_timeout);
                    }
                    catch (global::System.OperationCanceledException)
                    {
                        AppLog.Info("LoopbackCodeReceiver", "認可の待受を中止しました（検索のキャンセル等）。");
                        throw;
                    }

                    query = context.Request.QueryString;
                    code = query["code"];
                    error = query["error"];
                    returnedState = query["state"];

                    // A request with neither code nor error, such as a favicon fetch, gets the
                    // waiting page with status 200.
                    if (string.IsNullOrEmpty(code) && string.IsNullOrEmpty(error))
                    {
                        // 認可の返答ではない（favicon 等）。待受は続ける。
                        AppLog.Debug("LoopbackCodeReceiver", "認可の返答ではないリクエストを無視しました（待受は継続）。");
                        Respond(context, Page(LocaleManager.Get("GoogleAuthWaitTitle"), LocaleManager.Get("GoogleAuthWaitBody")), 200);
                        continue;
                    }

                    // Error callbacks must match the state too. A missing state parameter is null
                    // and always fails the check.
                    if (FixedTimeEquals(state, returnedState))
                        break;

                    AppLog.Warn("LoopbackCodeReceiver", "state が一致しないコールバックを拒否しました（待受は継続）。");
                    // A mismatch is answered with 400 and the loop continues, so the genuine
                    // callback can still arrive before the timeout.
                    Respond(context, Page(LocaleManager.Get("GoogleAuthDeniedTitle"), LocaleManager.Get("GoogleAuthDeniedBody")), 400);
                }

                // An error parameter counts as denial even if a code is also present; both are
                // still returned to the caller.
                var denied = !string.IsNullOrEmpty(error);
                AppLog.Info("LoopbackCodeReceiver", denied ? "利用者が認可をキャンセルしました。" : "認可コードを受け取りました。");
                // Stored only on success in picker mode. The value is null when the callback has
                // no picked_file_ids parameter.
                if (!denied && _pickerFileIds != null)
                    PickedFileIdsRaw = query[PickedFileIdsParam];

                var html = denied
                    ? Page(LocaleManager.Get("GoogleAuthDeniedTitle"), LocaleManager.Get("GoogleAuthDeniedBody"))
                    : Page(LocaleManager.Get("GoogleAuthDoneTitle"), LocaleManager.Get("GoogleAuthDoneBody"));
                Respond(context, html, 200);
                // Runs without awaiting, so this method returns while the listener is still open.
                // From here the background task owns the listener and closes it.
                KeepAliveBriefly(listener, denied);

                return new AuthorizationCodeResponseUrl { Code = code, Error = error, State = returnedState };
            }
        }
        catch (global::System.Exception)
        {
            // On the success path, KeepAliveBriefly closes the listener instead of this catch.
            SafeClose(listener);
            throw;
        }
    }

    /// <summary>応答後もしばらく待受を残し、再読み込み等に同じページを返してから閉じる。</summary>
    private static void KeepAliveBriefly(HttpListener listener, bool denied)
    {
        var html = denied
            ? Page(LocaleManager.Get("GoogleAuthDeniedTitle"), LocaleManager.Get("GoogleAuthDeniedBody"))
            : Page(LocaleManager.Get("GoogleAuthDoneTitle"), LocaleManager.Get("GoogleAuthDoneBody"));

        // Every request during the grace period gets the same result page, whatever its path. The
        // loop ends when the token fires or the listener fails; the exception is only logged, and
        // the finally block closes the listener.
        _ = Task.Run(async () =>
        {
            using var cts = new CancellationTokenSource(global::System.TimeSpan.FromSeconds(GraceSeconds));
            try
            {
                while (true)
                {
                    var context = await listener.GetContextAsync().WaitAsync(cts.Token);
                    Respond(context, html, 200);
                }
            }
            catch (global::System.Exception ex)
            {
                AppLog.Debug("LoopbackCodeReceiver.KeepAlive", ex);
            }
            finally
            {
                SafeClose(listener);
                AppLog.Info("LoopbackCodeReceiver", "認可の待受を終了しました。");
            }
        });
    }

    /// <summary>
    /// Stop and Close sit in separate try blocks, so a failing Stop still leads to Close. Errors
    /// are logged only.
    /// </summary>
    private static void SafeClose(HttpListener listener)
    {
        try
        {
            if (listener.IsListening)
                listener.Stop();
        }
        catch (global::System.Exception ex)
        {
            AppLog.Debug("LoopbackCodeReceiver.Stop", ex);
        }
        try
        {
            listener.Close();
        }
        catch (global::System.Exception ex)
        {
            AppLog.Debug("LoopbackCodeReceiver.Close", ex);
        }
    }

    /// <summary>
    /// Write errors, for example when the browser has already disconnected, are swallowed, and the
    /// finally block always closes the response. ContentLength64 uses the UTF-8 byte count, not the
    /// string length.
    /// </summary>
    private static void Respond(HttpListenerContext ctx, string html, int status = 200)
    {
        try
        {
            var bytes = Encoding.UTF8.GetBytes(html);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "text/html; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.KeepAlive = false;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.OutputStream.Flush();
        }
        catch (global::System.Exception ex)
        {
            AppLog.Debug("LoopbackCodeReceiver.Respond", ex);
        }
        finally
        {
            try
            {
                ctx.Response.Close();
            }
            catch (global::System.Exception ex)
            {
                AppLog.Debug("LoopbackCodeReceiver.Close", ex);
            }
        }
    }

    /// <summary>
    /// Both the title and the body are HTML-encoded, so localized text cannot inject markup. The
    /// encoded title is reused for both the title and the heading.
    /// </summary>
    private static string Page(string title, string body)
    {
        var encodedTitle = WebUtility.HtmlEncode(title);
        return "<!doctype html><html><head><meta charset=\"utf-8\"><title>" + encodedTitle
            + "</title></head><body style=\"font-family:sans-serif;margin:3em;text-align:center\">"
            + $"<h2>{encodedTitle}</h2><p>{WebUtility.HtmlEncode(body)}</p></body></html>";
    }

    /// <summary>URL セーフな Base64 の 32 バイト乱数。</summary>
    private static string NewState()
    {
        // 32 bytes give 44 Base64 characters ending in one '='. Swapping '+' and '/' and trimming
        // the padding leaves 43 URL-safe characters.
        return global::System.Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }

    /// <summary>
    /// A null value is never equal. For inputs of equal byte length, the time taken does not depend
    /// on where the bytes differ.
    /// </summary>
    private static bool FixedTimeEquals(string expected, string? actual)
    {
        return actual != null
            && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(actual));
    }
}

/// <summary>認可がタイムアウトした。</summary>
public sealed partial class AuthorizationTimeoutException : global::System.Exception
{
    /// <summary>
    /// The message rounds to whole seconds, while the Timeout property keeps the exact value.
    /// </summary>
    public AuthorizationTimeoutException(global::System.TimeSpan timeout)
        : base($"Authorization timed out after {timeout.TotalSeconds:0} s.") => Timeout = timeout;

    public global::System.TimeSpan Timeout
    { get; }
}
