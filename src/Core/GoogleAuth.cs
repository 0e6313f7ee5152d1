/*
 * Connects the app to Google accounts through the OAuth desktop flow, limited to the drive.file
 * scope. Each account gets its own encrypted token and its own encrypted record of granted file
 * IDs, both kept in a token folder under the data folder. EnsureAccessAsync is the main path. It
 * resolves the effective account and loads the record, then runs one picker-backed authorization
 * for each chunk of unapproved IDs. A final authorization supplies the credential, which is
 * returned together with the requested IDs that are granted. Per-account in-memory state and the
 * set of accounts that must choose again are shared; EnsureAccessAsync, ForgetFilesAsync,
 * InvalidateCachedCredentialAsync and both disconnect paths wait on one semaphore. New tokens stay
 * under a pending key until authorization succeeds, and disconnecting revokes tokens over HTTP
 * before it deletes their files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util.Store;

namespace Sylavo.Core;

/// <summary>
/// Google アカウント連携（OAuth 2.0 デスクトップ・<c>drive.file</c> スコープ・アカウント単位の資格情報と許可済みファイルの記録）。
/// </summary>
public static partial class GoogleAuth
{
    // ---------------- 資格情報 ----------------

    private const string ClientFileName = "google_oauth_client.json";
    /// <summary>
    /// Both the scope requested in every authorization and the only scope that ScopeDisplayName
    /// maps to a localized name.
    /// </summary>
    public const string DriveFileScope = "https://www.googleapis.com/auth/drive.file";

    /// <summary>Picker 1 リクエストで選んでもらう ID の上限。</summary>
    internal const int PickerMaxFilesPerRequest = 300;
    /// <summary>ファイル ID として受け付ける長さの上限。</summary>
    internal const int PickedFileIdMaxLength = 128;
    /// <summary>許可済みファイル記録 1 件あたりの ID 数（無制限に溜めない）。</summary>
    internal const int GrantedFileRecordMaxCount = 100000;
    /// <summary>
    /// Token key of the account-less connection. ResolveEffectiveAccount looks for its token file,
    /// and the overloads of the pending-token helpers without a key fall back to it.
    /// </summary>
    private const string TokenUserKey = "user";
    /// <summary>
    /// Resolves to the same text that PendingKeyOf builds for the key above. ListAccounts skips
    /// token files whose key ends in this suffix.
    /// </summary>
    internal const string PendingTokenUserKey = TokenUserKey + "-pending";
    // Unset means Google's own sign-in; set, the sign-in, token and revoke steps go to a stand-in server.
    private static readonly string? SignInBase = Environment.GetEnvironmentVariable("CRIMDIO_GOOGLE_API_BASE");
    /// <summary>
    /// Built by plain concatenation, so a base taken from the environment must end with a slash for
    /// the path to be "…/revoke".
    /// </summary>
    private static readonly string RevokeEndpoint = (SignInBase ?? "https://oauth2.googleapis.com/") + "revoke";
    /// <summary>
    /// Applies per revoke call. A timeout ends that call with false instead of blocking the
    /// disconnect.
    /// </summary>
    private const int RevokeTimeoutSeconds = 15;
    internal const string EmbeddedClientResourceName = "Sylavo.google_oauth_client.json";

    /// <summary>
    /// Single-element scope list passed to every AuthorizeHook call and to the missing-scope check.
    /// </summary>
    private static readonly string[] RequestedScopes = new[] { DriveFileScope };
    /// <summary>
    /// Wait limit for the loopback receiver. AuthErrorMessage also shows it as whole minutes, so
    /// five minutes is inserted as 5.
    /// </summary>
    internal static readonly TimeSpan AuthorizationTimeout = TimeSpan.FromMinutes(5);

    /// <summary>再連携のときにアカウントの選び直しを必須にするアカウント。</summary>
    private static readonly System.Collections.Generic.HashSet<string> _selectAccountRequired = new(System.StringComparer.Ordinal);
    /// <summary>
    /// \A and \z anchor the whole string, so a trailing newline fails (unlike $). Only ASCII
    /// letters, digits, underscore and hyphen pass.
    /// </summary>
    private static readonly Regex DocIdPattern = new(
        @"\A[a-zA-Z0-9_-]+\z",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Token error codes treated as a lost connection. They are compared case-insensitively by
    /// IsRevokedTokenError.
    /// </summary>
    private static readonly string[] RevokedErrorCodes = new[] { "invalid_grant", "invalid_token" };

    /// <summary>認可フローの呼び出し口（既定は <c>GoogleWebAuthorizationBroker.AuthorizeAsync</c>）。</summary>
    internal static Func<ClientSecrets, IEnumerable<string>, string, CancellationToken, IDataStore, ICodeReceiver, Task<UserCredential>> AuthorizeHook
        = (secrets, scopes, user, ct, store, receiver) => SignInBase is null
            ? GoogleWebAuthorizationBroker.AuthorizeAsync(secrets, scopes, user, ct, store, receiver)
            : GoogleWebAuthorizationBroker.AuthorizeAsync(new SignInAt(SignInBase) { ClientSecrets = secrets },
                scopes, user, ct, store, receiver);

    /// <summary>Google のサインインを <paramref name="b"/> の下の同じパスへ向ける。</summary>
    private sealed class SignInAt(string b) : Google.Apis.Auth.OAuth2.Flows.GoogleAuthorizationCodeFlow.Initializer(
        b + "o/oauth2/v2/auth", b + "token", b + "revoke");

    // ---------------- 状態 ----------------

    private static readonly System.Collections.Generic.Dictionary<string, AccountState> _states = new(System.StringComparer.Ordinal);
    /// <summary>
    /// One permit. Account state, the granted records and token files are changed by only one gated
    /// operation at a time.
    /// </summary>
    private static readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Mutable per-account entry in _states, created on demand by StateOf and removed by the
    /// disconnect methods.
    /// </summary>
    private sealed class AccountState
    {
        /// <summary>
        /// Credential from the last successful final authorization. It is null before that and
        /// after a revocation or invalidation.
        /// </summary>
        public UserCredential? Cred;
        /// <summary>資格情報が失効している。次の認可で保存済みのトークンと記録を捨ててやり直す。</summary>
        public bool ReauthRequired;
    }

    /// <summary>指定アカウント（<paramref name="account"/>）の状態。無ければ作る。</summary>
    private static AccountState StateOf(GoogleAccount account)
        => _states.TryGetValue(account.Key, out var s) ? s : _states[account.Key] = new AccountState();

    /// <summary><paramref name="account"/> で <paramref name="docIds"/> を読むための資格情報と、
    /// そのうち許可済みの ID を返す。未許可のものがあれば Picker で選んでもらい、許可済み記録に加える。
    /// 要求がすべて許可済みで資格情報を保持していれば、フローを開かずに返す。
    /// 失敗は <see cref="GoogleAuthException"/> の Kind で返す。</summary>
    public static async Task<GoogleAccess> EnsureAccessAsync(
        GoogleAccount account,
        System.Collections.Generic.IReadOnlyCollection<string> docIds,
        CancellationToken token = default)
    {
        // Validation happens before the gate is taken, so a null argument never holds the
        // semaphore.
        ArgumentNullException.ThrowIfNull(account);
        ArgumentNullException.ThrowIfNull(docIds);

        // Everything below reads or writes shared state and token files, so it runs under the
        // gate. The finally releases it on every exit, including the NoClient throw.
        await _gate.WaitAsync(token);
        try
        {
            // The token store and the granted record both live in this folder, so one path is
            // computed and reused.
            var tokenDir = TokenDir();
            // アカウント別の連携が無ければ旧連携（アカウント不明）を引き継ぐ。
            account = ResolveEffectiveAccount(account, tokenDir);
            // State is taken after resolving, so a legacy fallback uses the legacy entry and not
            // the requested account's entry.
            var state = StateOf(account);
            // Duplicates and malformed IDs are dropped silently here. The returned allowed set can
            // therefore contain only well-formed requested IDs.
            var requested = docIds.Distinct(StringComparer.Ordinal)
                .Where(IsValidDocId)
                .ToList();
            // 許可済み記録はアカウントごとの暗号化ファイルにある。読めなければ空として扱う。
            var granted = LoadGrantedFileIds(tokenDir, account);
            // 資格情報が無いなら記録も信用しない（残っているのは失効した連携の名残）。
            var hasToken = TokenExists(tokenDir, account.Key);
            // A record with no token file is treated as stale, so it is both cleared in memory and
            // deleted on disk.
            if (!hasToken && granted.Count > 0)
            {
                granted.Clear();
                DeleteGrantedFileRecord(tokenDir, account);
            }
            // Requested IDs not yet in the record. Example: requested {a,b,c} with granted {b}
            // gives pending [a,c].
            var pending = requested.Where(id => !granted.Contains(id)).ToList();
            // Fast path: no client file, no network and no browser. It is taken only when a
            // credential is cached, no reauth is flagged, and every requested ID is already
            // granted.
            if (!state.ReauthRequired && state.Cred != null && pending.Count == 0)
            {
                return new GoogleAccess(state.Cred, AllowedOf(granted, requested));
            }

            // 連携を切ったアカウントは、再認可でアカウントを選び直させる。
            var selectAccount = _selectAccountRequired.Contains(account.Key);

            // A user-placed client file wins over the embedded one. Null means neither exists.
            var stream = OpenClientSecretStream();
            if (stream is null)
                throw new GoogleAuthException(GoogleError.NoClient, null);
            try
            {
                // Takes ownership of the stream so it is disposed on every path out of the try.
                using var _ = stream;
                var secrets = (await GoogleClientSecrets.FromStreamAsync(stream, token)).Secrets;
                // Tokens for the account key and its pending key are stored through this encrypted
                // store in the token folder.
                var store = new EncryptedFileDataStore(tokenDir);
                // Set by a revoked-token failure or by InvalidateCachedCredentialAsync. The stored
                // token and record are wiped, so every requested ID goes through the picker again.
                if (state.ReauthRequired)
                {
                    await store.DeleteAsync<TokenResponse>(account.Key);
                    DeleteGrantedFileRecord(tokenDir, account);
                    granted.Clear();
                    pending = requested;
                    // With no token, a picker round that is closed or denied is not tolerated and
                    // fails the whole call.
                    hasToken = false;
                    state.ReauthRequired = false;
                    AppLog.Info("GoogleAuth.EnsureAccess", $"資格情報が失効していたため再認可します（{account.LogId}）。");
                }
                // Clears any pending token left by an interrupted earlier attempt before picker
                // rounds begin.
                await DiscardPendingTokenAsync(store, account.Key);
                // 未許可のファイルは Picker で選んでもらう（drive.file の明示的な許可）。
                var chunks = ChunkForPicker(pending);
                for (var i = 0; i < chunks.Count; i++)
                {
                    var chunk = chunks[i];
                    AppLog.Info("GoogleAuth.EnsureAccess", $"未許可のファイルを Picker で選んでもらいます（{account.LogId}・{i + 1}/{chunks.Count} 回目・{chunk.Count} 件）。");
                    // Each round gets a fresh receiver carrying this chunk's IDs. The same
                    // receiver is read afterwards for the picked IDs.
                    var receiver = NewCodeReceiver(account, selectAccount, chunk);
                    try
                    {
                        // Authorizes under the pending key. The token is written to the account
                        // key only when this round succeeds.
                        await AuthorizeReplacingAsync(store, account.Key,
                            userKey => AuthorizeHook(secrets,
                            RequestedScopes, userKey, token, store,
                            receiver),
                            c => c.Token);
                    }
                    catch (Exception ex) when (hasToken && IsPickerAbandoned(ex, token))
                    {
                        // 選択画面を閉じた・拒否した・時間切れなら、許可済みのファイルだけで続ける。
                        AppLog.Info("GoogleAuth.EnsureAccess", $"Picker が完了しなかったため、許可済みのファイルだけで続けます（{account.LogId}・{ex.GetType().Name}）。");
                        // Stops all remaining rounds. IDs granted in earlier rounds stay saved and
                        // are still returned.
                        break;
                    }
                    // After one successful round a token exists, so abandoning a later round only
                    // stops the loop.
                    hasToken = true;
                    // Re-selecting the account is forced only on the first successful round, and
                    // the requirement is then cleared for good.
                    selectAccount = false;
                    _selectAccountRequired.Remove(account.Key);
                    // 選ばれた ID はリダイレクトで受け口に届く。
                    var picked = ParsePickedFileIds(receiver.PickedFileIdsRaw, chunk);
                    AppLog.Info("GoogleAuth.EnsureAccess", $"Picker で {picked.Count} / {chunk.Count} 件が選ばれました（{account.LogId}）。");
                    if (picked.Count > 0)
                    {
                        granted.UnionWith(picked);
                        // Saved after every round, so a failure in a later round keeps what was
                        // granted so far. A save failure propagates to the catches below.
                        SaveGrantedFileIds(tokenDir, account, granted);
                    }
                }
                // Reached with no token only when nothing was pending, for example when every
                // requested ID was malformed. No sign-in is attempted in that case.
                if (!hasToken)
                    throw new GoogleAuthException(GoogleError.AuthFailed, null);
                // Final authorization under the account key itself. Its store holds the token
                // committed by the rounds above or by an earlier session.
                var cred = await AuthorizeHook(
                    secrets, RequestedScopes, account.Key, token, store,
                    NewCodeReceiver(account, selectAccount));
                state.Cred = cred;
                // A missing drive.file scope is only logged. The credential is still cached and
                // returned.
                var scope = cred.Token?.Scope;
                ResolveGrantedScopes(scope, RequestedScopes, out var missing);
                if (missing > 0)
                    AppLog.Warn("GoogleAuth.EnsureAccess", "drive.file スコープが付与されませんでした。Google ファイルは読めません。");
                // 要求のうち許可済みの ID だけを返す。
                return new GoogleAccess(cred, AllowedOf(granted, requested));
            }
            catch (GoogleAuthException) { throw; }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) when (FindAuthorizationTimeout(ex) is not null) { AppLog.Info("GoogleAuth.EnsureAccess", "認可の待受が時間切れになりました。"); throw new GoogleAuthException(GoogleError.AuthTimeout, ex); }
            catch (Exception ex)
            {
                // 連携が失われていたら保持した資格情報を捨て、次回は再認可する。
                if (IsCredentialRevoked(ex))
                {
                    // Forgets the credential and flags reauth. The next EnsureAccessAsync then
                    // deletes the stored token and record before signing in.
                    state.Cred = null;
                    state.ReauthRequired = true;
                }
                // Any other failure is classified as Network when the chain contains an HTTP or
                // socket error, and as AuthFailed otherwise.
                throw new GoogleAuthException(IsNetworkError(ex) ? GoogleError.Network : GoogleError.AuthFailed, ex);
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Decides whether a failed picker round may be skipped. The caller's own cancellation is never
    /// counted as abandonment, so it still propagates.
    /// </summary>
    internal static bool IsPickerAbandoned(Exception ex, CancellationToken searchToken)
    {
        if (searchToken.IsCancellationRequested)
            return false;
        // Cancellation not caused by the caller's token, such as the receiver giving up, counts as
        // the user leaving the picker.
        if (ex is OperationCanceledException)
            return true;
        if (FindAuthorizationTimeout(ex) is not null)
            return true;

        // Walks the whole InnerException chain, so a denial wrapped by the library is still
        // recognized.
        for (var inner = ex; inner is not null; inner = inner.InnerException)
        {
            if (inner is TokenResponseException tex
                && string.Equals(tex.Error?.Error, "access_denied", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Intersection of requested and granted. Example: requested [a,b,c] with granted {b,c,d} gives
    /// {b,c}.
    /// </summary>
    private static System.Collections.Generic.HashSet<string> AllowedOf(
        System.Collections.Generic.HashSet<string> granted,
        System.Collections.Generic.IEnumerable<string> requested)
        => new(requested.Where(granted.Contains), StringComparer.Ordinal);

    /// <summary>未許可の id を Picker の 1 リクエスト分（<see cref="PickerMaxFilesPerRequest"/>）ずつに分ける
    /// （順序は呼び出し側のまま）。</summary>
    internal static System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<string>> ChunkForPicker(
        System.Collections.Generic.IReadOnlyList<string> pending)
        => pending.Chunk(PickerMaxFilesPerRequest).Select(c => (System.Collections.Generic.IReadOnlyList<string>)c).ToList();

    /// <summary>Picker の「選ばれた ID 一覧」（カンマ区切り）から、要求した集合に含まれる正しい形の ID だけを
    /// 取り出す（重複は畳む・形式不正・要求外・件数超過は捨てて記録する）。</summary>
    internal static System.Collections.Generic.IReadOnlyList<string> ParsePickedFileIds(
        string? raw, System.Collections.Generic.IReadOnlyCollection<string> requested)
    {
        // No input or nothing requested yields an empty list, and nothing is logged.
        if (string.IsNullOrEmpty(raw) || requested.Count == 0)
            return Array.Empty<string>();
        // Ordinal lookup set. Its count also caps how many IDs can be accepted.
        var set = new System.Collections.Generic.HashSet<string>(requested, StringComparer.Ordinal);
        var accepted = new System.Collections.Generic.List<string>();
        var seen = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        var dropped = 0;
        foreach (var id in raw.SplitTrimmed(','))
        {
            // Once as many IDs have been accepted as were requested, every further entry is
            // dropped. Example: requested {a,b} and raw "a,a,b,c" accept a and b and drop c. The
            // second a is skipped without counting as dropped.
            if (accepted.Count >= set.Count)
            {
                // 要求した件数を超える分は採用しない。
                dropped++;
                continue;
            }
            // Malformed or unrequested entries are dropped and counted for the warning below.
            if (!IsValidDocId(id) || !set.Contains(id))
            {
                dropped++;
                continue;
            }
            if (seen.Add(id))
                accepted.Add(id);
        }
        // Only the count is logged, never the IDs themselves.
        if (dropped > 0)
            AppLog.Warn("GoogleAuth.ParsePickedFileIds",
                $"Picker の戻りのうち {dropped} 件を捨てました（形式不正・要求外・件数超過）。");
        return accepted;
    }

    /// <summary>
    /// Shared ID check: non-empty, at most 128 characters, and matching the anchored pattern.
    /// </summary>
    private static bool IsValidDocId(string? id)
        => !string.IsNullOrEmpty(id)
            && id.Length <= PickedFileIdMaxLength
            && DocIdPattern.IsMatch(id);

    /// <summary>アカウントの許可済み記録を読む（正しい形の ID だけ・上限まで）。
    /// 読めなければ空を返し、その事実をログに残す。</summary>
    internal static HashSet<string> LoadGrantedFileIds(string tokenDir, GoogleAccount account)
    {
        // Ordinal comparison, matching the comparison used everywhere else for document IDs.
        var set = new HashSet<string>(StringComparer.Ordinal);
        var path = GrantedRecordPath(tokenDir, account);
        // A missing record is the normal case before any grant, so it returns empty without
        // logging.
        if (!File.Exists(path))
            return set;
        try
        {
            var store = new EncryptedFileDataStore(tokenDir);
            // Blocks on the async store read. The caller runs this under the gate.
            var record = store.GetAsync<global::Sylavo.Core.GoogleGrantedFileRecord>(account.Key)
                .GetAwaiter().GetResult();
            foreach (var id in record?.FileIds ?? new System.Collections.Generic.List<string>())
            {
                // Stops at the record cap even if the stored list is longer.
                if (set.Count >= GrantedFileRecordMaxCount)
                    break;
                if (IsValidDocId(id))
                    set.Add(id);
            }
        }
        catch (Exception ex)
        {
            // Decryption or parse failures are logged with the store's log name for the path, and
            // the IDs collected so far are returned.
            AppLog.Warn("GoogleAuth.LoadGrantedFileIds: " + EncryptedFileDataStore.LogName(path), ex);
        }
        return set;
    }

    /// <summary>アカウントの許可済み記録を保存する（正しい形の ID を重複なく整列し、上限まで）。</summary>
    internal static void SaveGrantedFileIds(
        string tokenDir,
        GoogleAccount account,
        System.Collections.Generic.IEnumerable<string> ids)
    {
        // Sorting comes before Take, so above the cap the ordinally smallest IDs are kept and the
        // file content does not depend on set order.
        var record = new GoogleGrantedFileRecord
        {
            FileIds = ids.Where(IsValidDocId)
                .Distinct(StringComparer.Ordinal)
                .OrderBy(static id => id, StringComparer.Ordinal)
                .Take(GrantedFileRecordMaxCount)
                .ToList(),
        };
        // Blocking write. Unlike deletion, a failure here is not caught and reaches the caller.
        new EncryptedFileDataStore(tokenDir).StoreAsync(account.Key, record).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Uses the store's own file naming, so existence checks and deletes hit the file that GetAsync
    /// and StoreAsync use.
    /// </summary>
    private static string GrantedRecordPath(string tokenDir, GoogleAccount account)
        => Path.Combine(
            tokenDir,
            EncryptedFileDataStore.GenerateStoredKey(account.Key, typeof(GoogleGrantedFileRecord)));

    /// <summary>アカウントの許可済み記録を削除する（失敗はログに残すだけ）。</summary>
    internal static void DeleteGrantedFileRecord(string tokenDir, GoogleAccount account)
    {
        // A missing file is a no-op. An IO error is logged and does not stop the caller.
        var path = GrantedRecordPath(tokenDir, account);
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex)
        {
            AppLog.Warn("GoogleAuth.DeleteGrantedFileRecord: " + EncryptedFileDataStore.LogName(path), ex);
        }
    }

    /// <summary>
    /// Finds every account's record by the type name embedded in the stored file name. A listing
    /// error yields none.
    /// </summary>
    private static string[] GrantedRecordFiles(string tokenDir)
    {
        try
        {
            return Directory.Exists(tokenDir)
                ? Directory.GetFiles(tokenDir, "*GoogleGrantedFileRecord*")
                : Array.Empty<string>();
        }
        catch (Exception ex)
        {
            AppLog.Warn("GoogleAuth.GrantedRecordFiles", ex);
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Reads without taking the gate.
    /// </summary>
    internal static ISet<string> GrantedFileIdsFor(GoogleAccount account)
        => LoadGrantedFileIds(TokenDir(), account);

    /// <summary>読めなかった id を許可済みの記録から外す。記録が空になればファイルごと消す。</summary>
    public static Task ForgetFilesAsync(
        GoogleAccount account,
        System.Collections.Generic.IReadOnlyCollection<string> docIds,
        CancellationToken token = default)
        => ForgetFilesAsync(TokenDir(), account, docIds, token);

    /// <summary>
    /// Removes IDs from the record, used after a document turned out to be unreadable.
    /// </summary>
    internal static async Task ForgetFilesAsync(
        string tokenDir,
        GoogleAccount account,
        System.Collections.Generic.IReadOnlyCollection<string> docIds,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(account);
        // Returns before waiting on the gate when there is nothing to remove.
        if (docIds.Count == 0)
            return;
        await _gate.WaitAsync(token);
        try
        {
            var granted = LoadGrantedFileIds(tokenDir, account);
            // Counts the IDs actually removed. A duplicate in docIds counts once, because the
            // second Remove returns false.
            var removed = docIds.Count(granted.Remove);
            // Nothing removed means nothing is rewritten and nothing is logged.
            if (removed == 0)
                return;
            // An empty record is deleted rather than stored as an empty list.
            if (granted.Count == 0)
                DeleteGrantedFileRecord(tokenDir, account);
            else
                SaveGrantedFileIds(tokenDir, account, granted);
            AppLog.Info("GoogleAuth.ForgetFiles", $"読めなかったファイル {removed} 件を許可済みの記録から外しました（{account.LogId}）。");
        }
        finally { _gate.Release(); }
    }

    /// <summary>アカウント（<paramref name="account"/>）の保持済みの資格情報を捨て、次回は再認可させる。</summary>
    public static async Task InvalidateCachedCredentialAsync(GoogleAccount account, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(account);
        await _gate.WaitAsync(token);
        try
        {
            // Creates the entry if it is missing, so the reauth flag holds even for an account
            // that never connected in this session.
            var s = StateOf(account);
            s.Cred = null;
            s.ReauthRequired = true;
        }
        finally { _gate.Release(); }
    }

    /// <summary>旧連携（アカウント不明）の引き継ぎ。アカウント別の資格情報が無く、選び直しの要求も無く、
    /// 旧連携のトークンがあるときだけ <see cref="GoogleAccount.Legacy"/> を返す。</summary>
    internal static GoogleAccount ResolveEffectiveAccount(GoogleAccount account, string tokenDir)
    {
        // The requested account is kept if it is the legacy account itself, must choose again, has
        // a cached credential, or has its own token file. It is also kept when no token exists
        // under the legacy key. Only otherwise does the legacy connection stand in.
        if (account.IsLegacy || _selectAccountRequired.Contains(account.Key)
            || _states.TryGetValue(account.Key, out var st) && st.Cred is not null
            || TokenExists(tokenDir, account.Key) || !TokenExists(tokenDir, TokenUserKey))
            return account;
        AppLog.Info("GoogleAuth.EnsureCredential",
            "アカウント別の連携が無いため、旧連携（アカウント不明）の資格情報を使います（" + account.LogId + "）。");
        return GoogleAccount.Legacy;
    }

    /// <summary>そのキーの資格情報ファイルがあるか。</summary>
    private static bool TokenExists(string tokenDir, string key)
        => File.Exists(TokenFilePath(tokenDir, key));

    /// <summary>
    /// Path of the token file for a key, using the same naming as the encrypted store.
    /// </summary>
    private static string TokenFilePath(string tokenDir, string key)
        => Path.Combine(tokenDir,
            EncryptedFileDataStore.GenerateStoredKey(key, typeof(TokenResponse)));

    /// <summary>Google アカウントが 1 つ以上連携されているか。</summary>
    public static bool IsConnected => ListAccounts().Count > 0;

    /// <summary>連携済みアカウントを、保存されたトークンファイルの名前から列挙する
    /// （保留中のトークンは除く・旧連携は末尾・それ以外はメールの順）。</summary>
    public static IReadOnlyList<GoogleAccount> ListAccounts()
        => ListAccounts(TokenDir());

    internal static IReadOnlyList<GoogleAccount> ListAccounts(string tokenDir)
    {
        // The stored name for an empty key is the prefix shared by every token file. The rest of a
        // file name after it is the account key.
        var prefix = EncryptedFileDataStore.GenerateStoredKey(string.Empty, typeof(TokenResponse));
        var found = new List<GoogleAccount>();
        foreach (var file in TokenFiles(tokenDir))
        {
            var name = Path.GetFileName(file);
            // Skips files that merely contain TokenResponse somewhere in the name.
            if (!name.StartsWith(prefix, StringComparison.Ordinal))
                continue;
            var keyPart = name[prefix.Length..];
            // Pending tokens belong to an authorization in progress, not to a connected account.
            if (keyPart.EndsWith("-pending", StringComparison.Ordinal))
                continue;
            // Keys that FromKey cannot map return null and are skipped.
            var account = GoogleAccount.FromKey(keyPart);
            // 同じアカウントが 2 回出ないようにする。
            if (account is not null && !found.Contains(account))
                found.Add(account);
        }
        // false sorts before true, so the legacy account comes last. Others are ordered by email.
        return found.OrderBy(a => a.IsLegacy).ThenBy(a => a.Email, StringComparer.Ordinal).ToList();
    }

    // ---------------- 解除 ----------------

    /// <summary>すべての連携を解除する: 許可済み記録を消し、各トークンを失効させてファイルを削除する。
    /// 失効と削除がどちらも成功すれば Disconnected、そうでなければ LocalOnly。</summary>
    public static async Task<DisconnectResult> DisconnectAsync(CancellationToken token = default)
    {
        await _gate.WaitAsync(token);
        try
        {
            var tokenDir = TokenDir();
            // 許可済みファイルの記録も連携の解除で片付ける。
            foreach (var f in GrantedRecordFiles(tokenDir))
                DeleteFileLogged(f);
            // The pattern also matches pending token files, so those are revoked and deleted too.
            var files = TokenFiles();
            if (files.Length == 0)
                return DisconnectResult.NotConnected;
            // All revokes happen before any delete, because each revoke reads its token from the
            // file.
            var (revokedAll, deletedAll) = await RevokeAndDeleteAsync(files, token);
            // 全部消せたら保存先のフォルダも消す。
            if (deletedAll)
            {
                // Removes the whole folder and anything else in it. Errors are ignored, since
                // every token file is already gone.
                try { Directory.Delete(TokenDir(), recursive: true); } catch (Exception) { }
            }
            _states.Clear();
            _selectAccountRequired.Clear();
            // Local files may already be gone while the result is LocalOnly, for example when a
            // revoke call failed.
            return revokedAll && deletedAll ? DisconnectResult.Disconnected : DisconnectResult.LocalOnly;
        }
        finally { _gate.Release(); }
    }

    /// <summary>アカウント（<paramref name="account"/>）の連携を解除する。</summary>
    /// <param name="requireAccountSelection">次にそのアカウントを連携するとき、アカウントの選び直しを必須にする。</param>
    /// <remarks>そのアカウントの保持状態と許可済みファイルの記録を捨て、資格情報（保留中のものも）を失効・削除する。</remarks>
    public static Task<DisconnectResult> DisconnectAccountAsync(
        GoogleAccount account, bool requireAccountSelection = false, CancellationToken token = default)
        => DisconnectAccountAsync(TokenDir(), account, requireAccountSelection, token);

    internal static async Task<DisconnectResult> DisconnectAccountAsync(
        string tokenDir, GoogleAccount account, bool requireAccountSelection, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(account);
        await _gate.WaitAsync(token);
        try
        {
            // The legacy account is never marked, because it has no email to select again.
            if (requireAccountSelection && !account.IsLegacy)
                _selectAccountRequired.Add(account.Key);
            // State is dropped before any file checks, so it is cleared even when nothing is on
            // disk.
            _states.Remove(account.Key);
            // この連携の許可済みファイルの記録も捨てる。
            DeleteGrantedFileRecord(tokenDir, account);
            // 保留中のトークンも一緒に消す。
            var files = new[]
                {
                    TokenFilePath(tokenDir, account.Key),
                    TokenFilePath(tokenDir, account.PendingKey),
                }
                .Where(File.Exists)
                .ToArray();
            if (files.Length == 0)
                return DisconnectResult.NotConnected;   // state はもう消してある
            var (revoked, deleted) = await RevokeAndDeleteAsync(files, token);
            AppLog.Info("GoogleAuth.DisconnectAccount",
                $"アカウント単位で連携を解除しました（{account.LogId}・revoke={(revoked ? "ok" : "ng")}・削除={(deleted ? "ok" : "ng")}）。");
            return revoked && deleted ? DisconnectResult.Disconnected : DisconnectResult.LocalOnly;
        }
        finally { _gate.Release(); }
    }

    /// <summary>各トークンを失効させてからファイルを消す。失効と削除の成否を別々に返す。</summary>
    private static async Task<(bool revokedAll, bool deletedAll)> RevokeAndDeleteAsync(
        string[] files, CancellationToken token)
    {
        // A file whose token cannot be read counts as not revoked, but it is still deleted in the
        // second loop.
        var revokedAll = true;
        foreach (var f in files)
        {
            var tokenValue = ReadTokenValue(f);
            if (tokenValue is null) { revokedAll = false; continue; }
            // Cancellation propagates out of RevokeAsync, in which case no file has been deleted
            // yet.
            if (!await RevokeAsync(tokenValue, token))
                revokedAll = false;
        }
        var deletedAll = true;
        foreach (var f in files)
        {
            // Each file is attempted even after an earlier delete fails.
            try { File.Delete(f); }
            catch (Exception ex)
            {
                deletedAll = false;
                AppLog.Warn("GoogleAuth.Disconnect(delete): " + EncryptedFileDataStore.LogName(f), ex);
            }
        }
        return (revokedAll, deletedAll);
    }

    /// <summary>保存済みの資格情報のファイル（名前に TokenResponse を含むもの）。</summary>
    private static string[] TokenFiles()
        => TokenFiles(TokenDir());

    /// <summary>
    /// Any listing error returns an empty array, which callers treat as not connected.
    /// </summary>
    private static string[] TokenFiles(string dir)
    {
        try
        {
            return Directory.Exists(dir)
                ? Directory.GetFiles(dir, "*TokenResponse*")
                : Array.Empty<string>();
        }
        catch (Exception)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>そのアカウントの保存済みの資格情報が持つスコープ（整列済み）。</summary>
    public static IReadOnlyList<string> GetGrantedScopes(GoogleAccount account)
        => GetGrantedScopes(TokenDir(), account);

    /// <summary>
    /// Reads only the account's main token file. A pending token is not included.
    /// </summary>
    internal static IReadOnlyList<string> GetGrantedScopes(string tokenDir, GoogleAccount account)
    {
        ArgumentNullException.ThrowIfNull(account);
        // A sorted set merges duplicates and gives ordinal order.
        var scopes = new SortedSet<string>(StringComparer.Ordinal);
        AddScopesFromFile(TokenFilePath(tokenDir, account.Key), scopes);
        return scopes.ToList();
    }

    /// <summary>
    /// Union of scopes across every token file, pending ones included, because the TokenResponse
    /// pattern matches them.
    /// </summary>
    internal static IReadOnlyList<string> GetGrantedScopes(string tokenDir)
    {
        var scopes = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var file in TokenFiles(tokenDir))
            AddScopesFromFile(file, scopes);
        return scopes.ToList();
    }

    private static void AddScopesFromFile(string file, SortedSet<string> scopes)
    {
        var json = EncryptedFileDataStore.ReadJson(file);
        // A file that the store cannot read or decrypt contributes no scopes.
        if (json is null) return;   // 読めないファイルは無視する
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("scope", out var scopeEl)
                && scopeEl.ValueKind == JsonValueKind.String)
            {
                // The OAuth scope field is space-separated. Example: "a b" adds a and b.
                var raw = scopeEl.GetString();
                if (!string.IsNullOrEmpty(raw))
                    foreach (var s in raw.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                        scopes.Add(s);
            }
        }
        catch (Exception ex)   // 壊れたトークンは読み飛ばす
        {
            AppLog.Debug("GoogleAuth.GetGrantedScopes: " + EncryptedFileDataStore.LogName(file), ex);
        }
    }

    /// <summary>スコープを表示用の名前にする（未知のものは URI のまま）。</summary>
    public static string ScopeDisplayName(string scope)
        => scope == DriveFileScope
            ? LocaleManager.Get("OptGoogleScopeDriveFile")
            : scope;

    // ---------------- 内部 ----------------

    private static void DeleteFileLogged(string path)
    {
        // Used for the granted-record files. A failure is logged and does not stop the disconnect.
        try { File.Delete(path); }
        catch (Exception ex) { AppLog.Warn("GoogleAuth.Disconnect(delete): " + EncryptedFileDataStore.LogName(path), ex); }
    }

    /// <summary>保存済みトークンから失効に使う値（refresh_token 優先・無ければ access_token）を取り出す。</summary>
    private static string? ReadTokenValue(string file)
    {
        // Reads the stored token JSON to find a value worth revoking.
        try
        {
            var json = EncryptedFileDataStore.ReadJson(file);
            if (json is null) return null;
            using var doc = JsonDocument.Parse(json);
            // Checks refresh_token before access_token and takes the first non-empty string.
            foreach (var key in new[] { "refresh_token", "access_token" })
                if (doc.RootElement.TryGetProperty(key, out var el)
                    && el.ValueKind == JsonValueKind.String)
                {
                    var v = el.GetString();
                    if (!string.IsNullOrEmpty(v)) return v;   // 空トークンは失効呼び出しの対象外
                }
        }
        catch (Exception) { /* 読めなかったトークンは失効できないだけ */ }
        return null;
    }

    /// <summary>失効エンドポイントにトークンを送る。400（すでに無効）も成功扱い。
    /// ネットワーク異常は失敗、キャンセルはそのまま投げる。</summary>
    private static async Task<bool> RevokeAsync(string tokenValue, CancellationToken token)
    {
        // A new client per call carries the 15-second timeout.
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(RevokeTimeoutSeconds) };
            using var content = new FormUrlEncodedContent(
                new[] { new KeyValuePair<string, string>("token", tokenValue) });
            var resp = await http.PostAsync(RevokeEndpoint, content, token);
            // 400 is accepted as well, because the token is already not usable at the endpoint.
            return resp.IsSuccessStatusCode || resp.StatusCode == HttpStatusCode.BadRequest;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception) { return false; }
    }

    /// <summary>ショートカットファイルからドキュメント ID を取り出す。</summary>
    public static string? ParseDocId(string filePath) => ParseShortcut(filePath).Item1;

    /// <summary>ショートカットファイル（JSON）からドキュメント ID とアカウント（メールアドレス）を取り出す
    /// （<c>doc_id</c> 優先・無ければ <c>url</c> から）。ID が取れなくてもメールは読めれば返す。</summary>
    public static (string? DocId, string? AccountEmail) ParseShortcut(string filePath)
    {
        // Any failure ends in (null, null), even when the email could have been read.
        try
        {
            var fi = new FileInfo(filePath);
            // The size is checked before the whole file is read into memory.
            if (fi.Length > Limits.GoogleShortcutMaxBytes)   // OOM 対策
            {
                AppLog.Warn("GoogleAuth.ParseDocId", "サイズ上限超過: " + filePath);
                return (null, null);
            }
            using var doc = JsonDocument.Parse(File.ReadAllText(filePath));
            var root = doc.RootElement;
            // A root that is not a JSON object, such as an array, is not a shortcut.
            if (root.ValueKind != JsonValueKind.Object) return (null, null);
            // The email is normalized through GoogleAccount. A non-string or missing email gives
            // null.
            var email = root.TryGetProperty("email", out var eEl) && eEl.ValueKind == JsonValueKind.String
                ? GoogleAccount.NormalizeEmail(eEl.GetString())
                : null;
            // doc_id wins when it passes the anchored pattern. There is no length cap here, unlike
            // IsValidDocId.
            if (root.TryGetProperty("doc_id", out var idEl) && idEl.ValueKind == JsonValueKind.String)
            {
                var v = idEl.GetString();
                if (!string.IsNullOrEmpty(v) && DocIdPattern.IsMatch(v))
                    return (v, email);
            }
            if (root.TryGetProperty("url", out var urlEl) && urlEl.ValueKind == JsonValueKind.String)
            {
                // Takes the ID segment after /d/. Example: "…/document/d/Ab_1-x/edit" yields
                // "Ab_1-x".
                var m = Regex.Match(urlEl.GetString() ?? "", @"/(?:spreadsheets|document|presentation)/d/([a-zA-Z0-9_-]+)");
                if (m.Success) return (m.Groups[1].Value, email);
            }

            // No usable ID, but a readable email is still returned for account matching.
            return (null, email);
        }
        catch (Exception ex)
        {
            AppLog.Warn("GoogleAuth.ParseDocId: " + filePath, ex);
        }
        return (null, null);
    }

    /// <summary>ショートカットに書かれたアカウント。</summary>
    public static GoogleAccount? AccountOfShortcut(string filePath)
        => GoogleAccount.ForEmail(ParseShortcut(filePath).AccountEmail);

    /// <summary>連携トークンの保存先（データフォルダの google_token）。</summary>
    private static string TokenDir()
    {
        // The folder holding every token file and granted record.
        return Path.Combine(AppInfo.DataFolder, "google_token");
    }

    /// <summary>OAuth クライアント JSON を開く。データフォルダに利用者が置いたファイルを優先し、
    /// 無ければ exe に埋め込んだものを使う。</summary>
    internal static Stream? OpenClientSecretStream()
    {
        // Logs only which source was used, never the file contents.
        var stream = OpenClientSecretStream(ResolveClientSecretPath(),
            typeof(GoogleAuth).Assembly, out var source);
        if (source != ClientSource.None)
            AppLog.Info("GoogleAuth.Client", source == ClientSource.Embedded
                ? "OAuth クライアントは exe に埋め込んだものを使います。"
                : "OAuth クライアントはファイルに置いたものを使います。");
        return stream;
    }

    /// <summary><see cref="OpenClientSecretStream()"/> の本体。開いたクライアントの出処を <paramref name="source"/> で返す。</summary>
    internal static Stream? OpenClientSecretStream(string? filePath, Assembly embeddedSource, out ClientSource source)
    {
        ArgumentNullException.ThrowIfNull(embeddedSource);
        // An existing user file wins and is opened for reading. The caller disposes it.
        if (filePath is not null && File.Exists(filePath))
        {
            source = ClientSource.UserFile;
            return File.OpenRead(filePath);
        }
        // A null resource means neither source exists, and the source is reported as None.
        var s = embeddedSource.GetManifestResourceStream(EmbeddedClientResourceName);
        source = s is null ? ClientSource.None : ClientSource.Embedded;
        return s;
    }

    /// <summary><paramref name="assembly"/> にクライアントが埋め込まれているか（中身は読まない）。</summary>
    internal static bool HasEmbeddedClient(Assembly assembly)
        => assembly.GetManifestResourceInfo(EmbeddedClientResourceName) is not null;

    /// <summary>データフォルダに利用者が置いたクライアントのパス（無ければ null）。</summary>
    private static string? ResolveClientSecretPath()
    {
        // Fixed file name in the data folder. Null is returned when it is absent.
        var p = Path.Combine(AppInfo.DataFolder, ClientFileName);
        return File.Exists(p) ? p : null;
    }

    // ---------------- 内部（エラー分類） ----------------

    /// <summary>ネットワーク由来の失敗か（HttpRequestException・SocketException を InnerException の連鎖でたどる）。</summary>
    private static bool IsNetworkError(Exception ex)
    {
        // Walks from the outer exception inward and stops at the first HTTP or socket error.
        for (var inner = ex; inner is not null; inner = inner.InnerException)
            if (inner is HttpRequestException || inner is System.Net.Sockets.SocketException)
                return true;
        return false;
    }

    /// <summary>失敗の種別から、利用者に出す案内の文を返す。</summary>
    public static string AuthErrorMessage(GoogleError kind)
        => kind switch
        {
            GoogleError.NoClient =>
                LocaleManager.Get("MsgGoogleNoClient"),
            GoogleError.Network =>
                LocaleManager.Get("MsgGoogleNetwork"),
            GoogleError.AuthTimeout =>
                string.Format(LocaleManager.Get("MsgGoogleAuthTimeout"), (int)AuthorizationTimeout.TotalMinutes),
            _ => LocaleManager.Get("MsgGoogleAuthFailed"),
        };

    /// <summary>ファイルの読み込み失敗を、利用者への案内文のキーに写す。</summary>
    public static string MapFileErrorKey(Exception ex)
    {
        // Checks each level from the outside in, and the first match decides. Within a level, a
        // revoked token takes priority over an API error, which takes priority over a network
        // error.
        for (var inner = ex; inner is not null; inner = inner.InnerException)
        {
            if (inner is TokenResponseException tex && IsRevokedTokenError(tex))
                return "GoogleErrRevoked";
            if (inner is Google.GoogleApiException gex)
            {
                // 403 でも理由が制限数なら再試行の案内にする
                if (IsRateLimitReason(gex))
                    return "GoogleErrRateLimit";
                // 403 and 401 both map to permission. 429 needs a cast because it is not a named
                // status in this switch.
                return gex.HttpStatusCode switch
                {
                    HttpStatusCode.Forbidden or HttpStatusCode.Unauthorized => "GoogleErrPermission",
                    (HttpStatusCode)429 => "GoogleErrRateLimit",
                    HttpStatusCode.NotFound => "GoogleErrNotFound",
                    _ => "GoogleErrOther",
                };
            }
            // TaskCanceledException counts as network, since HttpClient timeouts surface as that
            // type.
            if (inner is HttpRequestException or System.Net.Sockets.SocketException or TaskCanceledException)
                return "GoogleErrNetwork";
        }
        return "GoogleErrOther";
    }

    /// <summary>連携が失われた（<c>invalid_grant</c>・<c>invalid_token</c> の <c>TokenResponseException</c>）かを判定する。</summary>
    public static bool IsCredentialRevoked(Exception ex)
    {
        // Any TokenResponseException in the chain with a revoked code is enough.
        for (var inner = ex; inner is not null; inner = inner.InnerException)
            if (inner is TokenResponseException tex && IsRevokedTokenError(tex))
                return true;
        return false;
    }

    private static bool IsRevokedTokenError(TokenResponseException tex)
    {
        // A missing error object becomes an empty string, which matches no code.
        var code = tex.Error?.Error ?? string.Empty;
        return RevokedErrorCodes.Contains(code, StringComparer.OrdinalIgnoreCase);
    }

    // ---------------- 認可の進行表示（任意） ----------------

    /// <summary>認可フローの進行表示（任意）。</summary>
    public static IAuthPromptUi? AuthPromptUi { get; set; }

    /// <summary>認可の受け口を組み立てる。</summary>
    private static LoopbackCodeReceiver NewCodeReceiver(GoogleAccount account, bool selectAccount,
        IReadOnlyList<string>? pickerFileIds = null)
        => new(null, AuthorizationTimeout, AuthPromptUi,
            account.Email, selectAccount, pickerFileIds);

    // ---------------- 内部（保留トークン） ----------------

    /// <summary>旧連携のキーで <see cref="AuthorizeReplacingAsync{T}(IDataStore, string, Func{string, Task{T}}, Func{T, TokenResponse?})"/> を行う。</summary>
    internal static Task<T> AuthorizeReplacingAsync<T>(
        IDataStore store, Func<string, Task<T>> authorize,
        Func<T, TokenResponse?> tokenOf)
        => AuthorizeReplacingAsync(store, TokenUserKey, authorize, tokenOf);

    /// <summary>保留キーで認可し、成功したときだけトークンを本来のキーへ保存する。保留トークンは前後で必ず消す。</summary>
    internal static async Task<T> AuthorizeReplacingAsync<T>(
        IDataStore store, string userKey, Func<string, Task<T>> authorize,
        Func<T, TokenResponse?> tokenOf)
    {
        // Starts with nothing stored under the pending key.
        await DiscardPendingTokenAsync(store, userKey);
        try
        {
            // The existing token under the real key is left alone while the new authorization
            // runs.
            var result = await authorize(PendingKeyOf(userKey));
            // A result without a token fails before anything is committed.
            var token = tokenOf(result)
                ?? throw new InvalidOperationException("authorization returned no token.");
            // Overwrites the real key only after authorization fully succeeded.
            await CommitPendingTokenAsync(store, userKey, token);
            return result;
        }
        finally
        {
            // Runs on success and failure alike, so only the real key can remain afterwards.
            await DiscardPendingTokenAsync(store, userKey);
        }
    }

    /// <summary>
    /// Suffix form shared with PendingTokenUserKey and with ListAccounts' pending filter.
    /// </summary>
    private static string PendingKeyOf(string userKey) => userKey + "-pending";

    /// <summary>認可に成功したトークンを保存する。</summary>
    internal static Task CommitPendingTokenAsync(IDataStore store, TokenResponse token)
        => CommitPendingTokenAsync(store, TokenUserKey, token);

    /// <summary>
    /// Stores under the real key, replacing any earlier token there.
    /// </summary>
    internal static Task CommitPendingTokenAsync(IDataStore store, string userKey, TokenResponse token)
        => store.StoreAsync(userKey, token);

    /// <summary>保留中のトークンを消す（失敗はログに残すだけ）。</summary>
    internal static Task DiscardPendingTokenAsync(IDataStore store)
        => DiscardPendingTokenAsync(store, TokenUserKey);

    /// <summary>
    /// Cancellation propagates. Any other delete error is logged and swallowed.
    /// </summary>
    internal static async Task DiscardPendingTokenAsync(IDataStore store, string userKey)
    {
        try { await store.DeleteAsync<TokenResponse>(PendingKeyOf(userKey)); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { AppLog.Warn("GoogleAuth.DiscardPendingToken", ex); }
    }

    /// <summary>トークンのスコープを整列して返し、要求したスコープのうち付与されなかった数を <paramref name="missing"/> に返す。
    /// スコープが空なら要求したものをそのまま返す。</summary>
    internal static IReadOnlyList<string> ResolveGrantedScopes(
        string? tokenScope, IReadOnlyCollection<string> requested, out int missing)
    {
        // A blank scope yields the requested list with missing 0, so nothing is reported as
        // missing.
        missing = 0;
        if (string.IsNullOrWhiteSpace(tokenScope))
            return requested.ToList();
        // Splits on any whitespace. Example: "a b" with requested [a,c] returns [a,b] and missing
        // 1.
        var granted = new SortedSet<string>(
            tokenScope.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries),
            StringComparer.Ordinal);
        missing = requested.Count(r => !granted.Contains(r));
        return granted.ToList();
    }

    /// <summary>例外の連鎖から認可の待受の時間切れを取り出す。</summary>
    internal static AuthorizationTimeoutException? FindAuthorizationTimeout(Exception ex)
    {
        // Returns the first timeout found in the chain, or null.
        for (var inner = ex; inner is not null; inner = inner.InnerException)
            if (inner is AuthorizationTimeoutException tex)
                return tex;
        return null;
    }

    /// <summary>
    /// This property and ReauthRequired below look only at the legacy account's entry.
    /// </summary>
    internal static bool HasCachedCredential => HasCachedCredentialFor(GoogleAccount.Legacy);
    internal static bool HasCachedCredentialFor(GoogleAccount account)
        => _states.TryGetValue(account.Key, out var s) && s.Cred is not null;
    internal static bool ReauthRequired => ReauthRequiredFor(GoogleAccount.Legacy);
    internal static bool ReauthRequiredFor(GoogleAccount account)
        => _states.TryGetValue(account.Key, out var s) && s.ReauthRequired;
    internal static bool SelectAccountRequiredFor(GoogleAccount account)
        => _selectAccountRequired.Contains(account.Key);
    /// <summary>
    /// Null clears every account's state and every selection requirement, not just the legacy
    /// entry.
    /// </summary>
    internal static void SetCachedCredential(UserCredential? cred)
    {
        if (cred is null)
        {
            _states.Clear();
            _selectAccountRequired.Clear();
            return;
        }
        SetCachedCredential(GoogleAccount.Legacy, cred);
    }
    /// <summary>
    /// Setting a credential also clears the reauth flag for that account.
    /// </summary>
    internal static void SetCachedCredential(GoogleAccount account, UserCredential? cred)
    {
        var s = StateOf(account);
        s.Cred = cred;
        s.ReauthRequired = false;
    }

    /// <summary>Google のエラー理由が制限数（<c>rateLimit</c>・<c>quota</c> を含む）かを見る。
    /// HTTP ステータスが 403 でもこれは「拒否」ではない。</summary>
    private static bool IsRateLimitReason(Google.GoogleApiException gex)
    {
        // Without an error body, a 403 is not treated as rate limiting.
        var errors = gex.Error?.Errors;
        if (errors is null) return false;
        foreach (var e in errors)
        {
            // A case-insensitive substring match. For example, a reason containing "quota" such as
            // "quotaExceeded" counts.
            var reason = e?.Reason ?? string.Empty;
            if (reason.Contains("rateLimit", StringComparison.OrdinalIgnoreCase)
                || reason.Contains("quota", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    // ---------------- 型 ----------------

    /// <summary>Google 連携の失敗。呼び出し側は <see cref="Kind"/> を見て利用者に出す案内を決める。</summary>
    public sealed partial class GoogleAuthException : Exception
    {
        /// <summary>
        /// The message carries the kind's name, for example "Google: Network". The cause stays as
        /// InnerException.
        /// </summary>
        public GoogleAuthException(GoogleError kind, Exception? inner) : base("Google: " + kind, inner) => Kind = kind;

        /// <summary>
        /// Callers pick the user message from this through AuthErrorMessage.
        /// </summary>
        public GoogleError Kind { get; }
    }

    /// <summary>認可済みの資格情報と、要求のうち読んでよいドキュメント ID。</summary>
    public sealed record GoogleAccess(UserCredential Credential, ISet<string> AllowedDocIds);

    /// <summary>OAuth クライアントの出処。</summary>
    internal enum ClientSource
    {
        /// <summary>
        /// Neither a user file nor an embedded resource was found.
        /// </summary>
        None = 0,
        UserFile = 1,
        Embedded = 2,
    }

    /// <summary>連携解除の結果。</summary>
    public enum DisconnectResult
    {
        NotConnected = 0,   // 連携されていなかった
        Disconnected = 1,   // 失効と削除がどちらも成功した
        LocalOnly = 2,      // 失効か削除のどちらかが失敗した
    }

    /// <summary>
    /// Failure kinds carried by GoogleAuthException and mapped to messages in AuthErrorMessage.
    /// </summary>
    public enum GoogleError
    {
        NoClient = 0,       // OAuth クライアント（JSON）が無い
        Network = 1,        // ネットワーク等で取得できない
        AuthFailed = 2,     // 認可に失敗した（取り消した・拒否した）
        AuthTimeout = 3,    // 認可の待受が時間切れになった
    }
}
