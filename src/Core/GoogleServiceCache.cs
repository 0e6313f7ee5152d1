/*
 * Keeps one Google API service, built by a caller-supplied factory, and returns it for as long as
 * callers pass the same credential object. A different credential object rebuilds it under a lock.
 * Each new service gets a handler that retries HTTP 429 responses with exponential backoff.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Http;
using Google.Apis.Services;
using Google.Apis.Util;
using System.Net;

namespace Sylavo.Core;

/// <summary>
/// Google API サービスインスタンスを認証情報に対して1つキャッシュする。
/// <para>
/// 呼出し側での new 構築を廃し、認証情報が変わるまで再利用する。thread-safe。
/// </para>
/// <para>
/// Google には HTTP レート制限（429）があるため、指数バックオフで再試行するハンドラを取付ける。
/// </para>
/// </summary>
internal sealed class GoogleServiceCache<TService> where TService : BaseClientService
{
    private const int MaxRetryCount = 3;
    private readonly Func<BaseClientService.Initializer, TService> _factory;

    /// <summary>
    /// These two fields are read and written only while holding _lock.
    /// </summary>
    private TService? _svc;
    private UserCredential? _svcCred;
    private readonly object _lock = new();

    public GoogleServiceCache(Func<BaseClientService.Initializer, TService> factory)
    {
        _factory = factory;
    }

    public TService Get(UserCredential cred)
    {
        lock (_lock)
        {
            // Credentials are compared by reference, so an equal but distinct object still causes
            // a rebuild.
            if (_svc == null || !ReferenceEquals(_svcCred, cred))
            {
                _svc = _factory(new BaseClientService.Initializer
                {
                    HttpClientInitializer = cred,
                    ApplicationName = "Crimdio",
                    // Unset means Google's own address; set, it points at a stand-in server.
                    BaseUri = Environment.GetEnvironmentVariable("CRIMDIO_GOOGLE_API_BASE"),
                });

                ConfigureRateLimitRetry(_svc);
                _svcCred = cred;
            }
            return _svc;
        }
    }

    /// <summary>
    /// HTTP 429（レート制限）を指数バックオフで再試行するようサービスに組込む。
    /// </summary>
    private static void ConfigureRateLimitRetry(TService svc)
    {
        var handler = svc.HttpClient.MessageHandler;
        // 試行回数は少なくとも初回＋再試行回数にする
        handler.NumTries = Math.Max(handler.NumTries, MaxRetryCount + 1);
        handler.AddUnsuccessfulResponseHandler(new BackOffHandler(
            new BackOffHandler.Initializer(new ExponentialBackOff(TimeSpan.FromSeconds(1), MaxRetryCount))
            {
                // Only status 429 triggers this backoff, which starts at one second and retries up
                // to three times.
                HandleUnsuccessfulResponseFunc = response =>
                    response.StatusCode == (HttpStatusCode)429,
            }));
    }
}
