using System.Collections.Concurrent;
using Sylavo.Core;
using Sylavo.Core.Models;
using Sylavo.Core.Ocr;
using Google.Apis.Auth.OAuth2;

namespace Sylavo.UI;

public class SearchWorker : IDisposable
{
    private static ValueTuple<long, DateTime> StampOf(string path)
    {
        try
        {
            var fi = new FileInfo(path);
            // A missing file gets the same zero stamp as an unreadable one.
            return fi.Exists ? (fi.Length, fi.LastWriteTimeUtc) : (0, default);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            AppLog.Debug(nameof(SearchWorker) + "." + nameof(StampOf), ex.GetType().Name);
            return (0, default);
        }
    }
    private readonly SearchBackends _backends;
    private const int GoogleConcurrency = 4;
    private const int ProgressThrottleMs = 75;
    private const int OcrTimeoutMs = Limits.OcrImageTimeoutMs;

    /// <summary>Search-source identifier for the Name category.</summary>
    public const string NameKind = "name";

    private CancellationTokenSource? _cts;
    private int _running;

    public SearchWorker()
        : this(SearchBackends.Default)
    {
    }

    // SearchBackends is internal, so this seam is too.
    // Parameterless public construction keeps the real production backends.
    internal SearchWorker(SearchBackends backends)
    {
        _backends = backends;
    }

    public void Dispose()
    {
        _cts?.Dispose();
    }

    public event Action<SearchResult>? ResultFound;

    public event Action<TextSearchResult>? TextResultFound;

    public event Action<DocSearchResult>? DocResultFound;

    public event Action<NameSearchResult>? NameResultFound;

    public event Action<int, int>? ProgressChanged;

    public event Action<int, int>? OcrProgressChanged;

    public event Action? SearchCompleted;

    /// <summary>Outcome of the image OCR stage of the most recent search, or
    /// <see langword="null"/> when the image layer was not active. Read on SearchCompleted.</summary>
    public OcrSearchOutcome? LastOcrOutcome { get; private set; }

    public event Action<string>? SearchError;

    public event Action<List<string>>? FilesLocked;

    /// <summary>Google Sheets/Docs files that were collected but could not be searched —
    /// reported on <see cref="SearchCompleted"/>.</summary>
    public event Action<List<GoogleFileFailure>>? GoogleFilesFailed;

    /// <summary>Files the skip stage dropped before handing them to the workers.
    /// Reported on <see cref="SearchCompleted"/>.</summary>
    public event Action<List<SkippedFile>>? FilesSkipped;

    /// <summary>Every file the scan examined (the full type picture).</summary>
    public event Action<List<ScannedFile>>? FilesScanned;

    public async Task StartAsync(SearchOptions options, IReadOnlyCollection<string>? targetFiles = null)
    {
        // Guards StartAsync re-entry. The UI also disables Search while a search runs, but this
        // prevents a second overlapping search from sharing _cts with the running one.
        if (Interlocked.Exchange(ref _running, 1) == 1)
        {
            throw new InvalidOperationException("SearchWorker is already running (StartAsync re-entry is not allowed).");
        }

        try
        {
            await RunSearchAsync(options, targetFiles);
        }
        finally
        {
            Interlocked.Exchange(ref _running, 0);
        }
    }

    private async Task RunSearchAsync(SearchOptions options, IReadOnlyCollection<string>? targetFiles)
    {
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        LastOcrOutcome = null;

        // The Name category is independent of the targets, so it runs concurrently with
        // the file search; SearchCompleted still fires exactly once after it.
        var nameTask = targetFiles == null && options.SearchKinds.Contains(NameKind)
            ? _backends.Name(options, r => NameResultFound?.Invoke(r), token)
            : Task.CompletedTask;

        var cloudOnlyFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Action<string>? onCloudOnly = options.SkipCloudOnlyFiles ? p => cloudOnlyFiles.Add(p) : null;
        var scanOptions = new ScanTargetOptions
        {
            Folder = options.Folder,
            Recursive = options.Recursive,
            DisabledTargets = options.DisabledTargets,
            CustomTextExtensions = options.CustomTextExtensions,
            SearchKinds = options.SearchKinds,
            // Own image files join the intake only while OCR is active.
            IncludeImages = options.OcrActive && options.SearchImageFiles
        };

        ScanTargetResult targets;
        try
        {
            if (targetFiles != null)
            {
                targets = ScanTargetCollector.CollectFrom(targetFiles, scanOptions);
            }
            else
            {
                targets = await Task.Run(() => _backends.Collect(scanOptions, onCloudOnly, token), token);
                FilesScanned?.Invoke(targets.ScannedFiles);
            }
        }
        catch (OperationCanceledException)
        {
            await AwaitNameSearchAsync(nameTask);
            _cts?.Dispose();
            _cts = null;
            SearchCompleted?.Invoke();
            return;
        }
        catch (Exception ex)
        {
            AppLog.Error(nameof(SearchWorker) + ".Collect", ex);
            SearchError?.Invoke(LocaleManager.Get("SearchUnexpectedError"));
            await AwaitNameSearchAsync(nameTask);
            _cts?.Dispose();
            _cts = null;
            SearchCompleted?.Invoke();
            return;
        }

        var excelFiles = targets.ExcelFiles;
        var textFiles = targets.TextFiles;
        var docFiles = targets.DocFiles;
        var gsheetFiles = targets.GSheetFiles;
        var gdocFiles = targets.GoogleDocFiles;
        // Only cloud-only paths the collector actually kept become skip entries; paths it reported
        // but then dropped by other rules are not listed twice.
        var skippedFiles = new ConcurrentBag<SkippedFile>(cloudOnlyFiles
            .Where(targets.AllPaths.Contains)
            .Select(p => new SkippedFile(p, "ScanSkipCloudOnly")));
        // Cloud-only files stay in AllPaths, but they must never reach a worker —
        // that would make the provider download them.
        if (cloudOnlyFiles.Count > 0)
        {
            foreach (var list in new[] { excelFiles, textFiles, docFiles, gsheetFiles, gdocFiles })
            {
                list.RemoveAll(cloudOnlyFiles.Contains);
            }
        }
        var total = excelFiles.Count + textFiles.Count + docFiles.Count + gsheetFiles.Count + gdocFiles.Count;

        // ConcurrentBag (not List<string> under lock) so returning workers do not contend on one
        // mutex — matches the revokedAccounts / googleDocIds lock-free pattern below.
        int completed = 0;
        long lastProgressTick = 0;
        var lockedFiles = new ConcurrentBag<string>();
        var imageRefs = new ConcurrentQueue<ImageRef>();
        var imageRefCount = 0;
        long lastOcrProgressTick = 0;
        const int maxOcrImages = Limits.OcrMaxImagesPerSearch;
        var fileStamps = new ConcurrentDictionary<string, ValueTuple<long, DateTime>>(StringComparer.OrdinalIgnoreCase);
        var googleFailures = new ConcurrentBag<GoogleFileFailure>();
        var revokedAccounts = new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);
        // Google file id per collected file — matches errors/access back to the right account
        // and decides whether an account's consent covers its files.
        var googleDocIds = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var unreadable = new ConcurrentBag<(GoogleAccount Account, string DocId)>();

        // Called from worker threads; the progress aggregates atomically via Interlocked.Increment.
        void HandleFileComplete(Task task)
        {
            // The not-picked and declined-account branches also add to completed in bulk, so every
            // file is counted exactly once across all paths and the final count equals total.
            int completedNow = Interlocked.Increment(ref completed);
            var now = Environment.TickCount64;
            long prev = Interlocked.Read(ref lastProgressTick);
            // Throttle the progress bar to ~75 ms, but always fire on the final file so it
            // ends at total/total. Mirrors the OCR throttle in the image handler below.
            if (completedNow == total || now - prev >= ProgressThrottleMs
                && Interlocked.CompareExchange(ref lastProgressTick, now, prev) == prev)
            {
                ProgressChanged?.Invoke(completedNow, total);
            }
        }

        // Present the progress bar at 0 immediately, before any file work begins.
        ProgressChanged?.Invoke(0, total);

        // Yield so subscribers get a chance to reset the previous search's progress
        // before this search's first file resolves.
        await Task.Yield();

        // CPU-bound local work (per-file extraction) parallelizes across all cores.
        var localSemaphore = new SemaphoreSlim(Environment.ProcessorCount);
        // Google tasks run concurrently too — but capped, and on their own pool, so a large
        // account's queue does not starve the local files.
        var googleSemaphore = new SemaphoreSlim(GoogleConcurrency);
        var sink = new SearchSink(
            r => ResultFound?.Invoke(r),
            r => TextResultFound?.Invoke(r),
            r => DocResultFound?.Invoke(r),
            p => lockedFiles.Add(p),
            (p, k) => skippedFiles.Add(new SkippedFile(p, k)),
            r =>
            {
                    // Snapshot Length+LastWriteUtc once per distinct file (a workbook reports
                    // its images once per sheet); a file that cannot be read gets a 0 stamp.
                    var stamp = fileStamps.GetOrAdd(r.FilePath, StampOf);
                    imageRefs.Enqueue(r with { FileLengthAtScan = stamp.Item1, FileWriteUtcAtScan = stamp.Item2 });
                    // Every image is queued, even past the limit, but progress stops advancing
                    // after maxOcrImages. RunOcrStage sorts the full queue and then takes its own
                    // first 1000, so which images are analysed does not depend on discovery order.
                    var n = Interlocked.Increment(ref imageRefCount);
                    if (n > maxOcrImages)
                    {
                        return;
                    }
                    var now = Environment.TickCount64;
                    var prev = Interlocked.Read(ref lastOcrProgressTick);
                    // Throttle to ~75 ms so the bar does not re-render once per discovered image.
                    if (n == 1 || now - prev >= ProgressThrottleMs
                        && Interlocked.CompareExchange(ref lastOcrProgressTick, now, prev) == prev)
                    {
                        // During scanning the OCR bar shows zero done out of the images found so
                        // far. The real count starts when RunOcrStage raises (0, imageCount).
                        OcrProgressChanged?.Invoke(0, n);
                    }
                });

        List<Task> Submit(ISearchSource source, SemaphoreSlim semaphore) =>
            source.Files.Select(async file =>
            {
                // WaitAsync throws on cancellation before the try block, so a cancelled wait never
                // releases the semaphore and never counts the file as complete. That exception
                // reaches WhenAll, where it is swallowed as OperationCanceledException.
                await semaphore.WaitAsync(token);
                try
                {
                    // A wait that was granted just as cancellation arrived still releases the slot
                    // and counts the file in finally, but does no search work.
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    await source.SearchAsync(file, token);
                }
                catch (OperationCanceledException) when (source.SwallowErrors && token.IsCancellationRequested)
                {
                }
                catch (Exception ex) when (source.SwallowErrors)
                {
                    var reason = GoogleAuth.MapFileErrorKey(ex);
                    googleFailures.Add(new GoogleFileFailure(file, reason, source.Account));
                    AppLog.Warn(nameof(SearchWorker) + ".Search: " + file + " (" + reason + ")", ex);
                    // Revoked credential: drop this account's cached token (so the next search
                    // re-auths), but only once per account per search.
                    if (GoogleAuth.IsCredentialRevoked(ex) && source.CredAccount is { } revAccount
                        && revokedAccounts.TryAdd(revAccount.Key, 0))
                    {
                        // CancellationToken.None lets the cached token be dropped even when the
                        // search is being cancelled.
                        await _backends.InvalidateGoogleCredential(revAccount, CancellationToken.None);
                    }

                    // Remember why each file of the account was unreadable — the failure
                    // tells us WHICH ids its consent does not cover.
                    if (reason is "GoogleErrPermission" or "GoogleErrNotFound"
                        && source.CredAccount is { } denyAccount
                        && googleDocIds.TryGetValue(file, out var deniedId))
                    {
                        unreadable.Add((denyAccount, deniedId));
                    }
                }
                finally
                {
                    semaphore.Release();
                    // Every file that gets past the wait ends up here, whether it succeeded, was
                    // skipped or failed, so progress advances exactly once for it.
                    HandleFileComplete(Task.CompletedTask);
                }
            }).ToList();

        ISearchSource[] localSources =
        [
            new SearchSource(excelFiles, false, (file, t) => _backends.Excel(file, options, sink, t)),
            new SearchSource(textFiles, false, (file, t) => _backends.Text(file, options, sink, t)),
            new SearchSource(docFiles, false, (file, t) => options.OcrActive && FileScanner.IsImageFile(file)
                ? _backends.ImageFile(file, options, sink, t)
                : _backends.Doc(file, options, sink, t))
        ];
        // Tasks start as soon as ToList enumerates them, so local work is already running while
        // the Google sign-in below awaits.
        var localTasks = localSources.SelectMany(s => Submit(s, localSemaphore)).ToList();

        var googleTasks = new List<Task>();
        if (gsheetFiles.Count + gdocFiles.Count > 0)
        {
            // Id and account reads are blocking I/O — keep them off the UI thread. Each file's
            // Google id is resolved once here, so the workers never reopen the package.
            var groups = await Task.Run(() =>
            {
                foreach (var f in gsheetFiles.Concat(gdocFiles))
                {
                    var id = _backends.GoogleDocIdOf(f);
                    if (id != null)
                    {
                        googleDocIds[f] = id;
                    }
                }

                return GroupByAccount(gsheetFiles, gdocFiles);
            });
            var reportedAuthErrors = new HashSet<string>(StringComparer.Ordinal);
            foreach (var (account, sheets, docs) in groups)
            {
                var accountFileCount = sheets.Count + docs.Count;
                UserCredential? credential = null;
                // The empty default means that if access could not be obtained, no id counts as
                // allowed; with a null credential the else branch handles the group anyway.
                ISet<string> allowed = new HashSet<string>();
                if (!token.IsCancellationRequested)
                {
                    // Every known Google id of this account's files.
                    var targetIds = sheets.Concat(docs)
                        .Select(f => googleDocIds.TryGetValue(f, out var gid) ? gid : null)
                        .OfType<string>().Distinct(StringComparer.Ordinal).ToList();
                    try
                    {
                        // An account with no resolvable ids skips sign-in, so credential stays
                        // null and its files are counted as done without being searched.
                        if (targetIds.Count > 0)
                        {
                            var access = await _backends.EnsureGoogleAccess(account, targetIds, token);
                            credential = access.Credential;
                            allowed = access.AllowedDocIds;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (GoogleAuth.GoogleAuthException authEx)
                    {
                        AppLog.Warn(nameof(SearchWorker) + "." + nameof(GoogleAuth) + "/" + authEx.Kind + " (" + account.LogId + ")", authEx.InnerException ?? authEx);
                        var authMessage = GoogleAuth.AuthErrorMessage(authEx.Kind);
                        // Each distinct message is raised once per search, however many accounts
                        // fail the same way.
                        if (reportedAuthErrors.Add(authMessage))
                        {
                            SearchError?.Invoke(authMessage);
                        }
                    }
                    catch (Exception ex)
                    {
                        AppLog.Error(nameof(SearchWorker) + "." + nameof(GoogleAuth) + " (" + account.LogId + ")", ex);
                        var unexpected = LocaleManager.Get("SearchUnexpectedError");
                        if (reportedAuthErrors.Add(unexpected))
                        {
                            SearchError?.Invoke(unexpected);
                        }
                    }
                }

                if (credential is not null && !token.IsCancellationRequested)
                {
                    // Sign in as — and cache by — the account that ACTUALLY MINTED this
                    // credential, falling back to the group's account.
                    var credAccount = GoogleAccount.FromKey(credential.UserId) ?? account;
                    var groupAllowed = allowed;
                    bool AccessRevoked(string file)
                    {
                        // This check runs per file before each request. Revocation found by one
                        // worker therefore stops the account's files that are still queued.
                        if (!revokedAccounts.ContainsKey(credAccount.Key)) return false;
                        // Report the failure too, or the end-of-search summary
                        // undercounts the files silently dropped on revocation.
                        googleFailures.Add(new GoogleFileFailure(file, "GoogleErrRevoked", account));
                        return true;
                    }
                    // The user denied access to these in the picker → report them and stop.
                    var notPicked = sheets.Concat(docs).Where(f => googleDocIds.TryGetValue(f, out var gid) && !groupAllowed.Contains(gid)).ToList();
                    foreach (var f in notPicked)
                    {
                        googleFailures.Add(new GoogleFileFailure(f, "GoogleErrNotPicked", account));
                    }
                    if (notPicked.Count > 0)
                    {
                        // These files never reach Submit, so they are counted as done here. The
                        // bar is updated directly, bypassing the throttle.
                        int notPickedCompleted = Interlocked.Add(ref completed, notPicked.Count);
                        ProgressChanged?.Invoke(notPickedCompleted, total);
                    }
                    IEnumerable<Task> GoogleSubmit(ISearchSource s) => Submit(s, googleSemaphore);
                    var allowedSheets = sheets.Where(f => !googleDocIds.TryGetValue(f, out var gid) || groupAllowed.Contains(gid)).ToList();
                    var allowedDocs = docs.Where(f => !googleDocIds.TryGetValue(f, out var gid) || groupAllowed.Contains(gid)).ToList();
                    // This captures a per-iteration copy, because credential is reset to null at
                    // the end of each loop pass, before the workers read it.
                    var groupCred = credential;
                    ISearchSource[] googleSources =
                    [
                        new SearchSource(allowedSheets, true,
                            async (file, t) => { if (!AccessRevoked(file)) await _backends.GSheet(groupCred, file, options, sink, t); }) { Account = account, CredAccount = credAccount },
                        new SearchSource(allowedDocs, true,
                            async (file, t) => { if (!AccessRevoked(file)) await _backends.GDoc(groupCred, file, options, sink, t); }) { Account = account, CredAccount = credAccount }
                    ];
                    googleTasks.AddRange(googleSources.SelectMany(GoogleSubmit));
                }
                else
                {
                    // Sign-in was declined or failed, so no worker runs for this account and none
                    // of its files will report. Count them as done — otherwise the bar stalls.
                    var groupCompleted = Interlocked.Add(ref completed, accountFileCount);
                    ProgressChanged?.Invoke(groupCompleted, total);
                }

                credential = null;
            }
        }

        // Excel/Text/Doc/Google run in parallel, gated by their per-pool semaphores; the
        // name search started above joins the same wait.
        try
        {
            try
            {
                // nameTask joins here, so its failure is logged by the catch below instead of
                // going unobserved.
                await Task.WhenAll(localTasks.Concat(googleTasks).Append(nameTask));
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                AppLog.Error(nameof(SearchWorker) + ".Search", ex);
                SearchError?.Invoke(LocaleManager.Get("SearchUnexpectedError"));
            }
            // Forget stored ids for this search's FAILED files (not-found / permission),
            // so the next reconnect offers a picker again.
            foreach (var group in unreadable.GroupBy(u => u.Account))
            {
                try
                {
                    await _backends.ForgetGoogleFiles(group.Key, group.Select(u => u.DocId).Distinct(StringComparer.Ordinal).ToList(), CancellationToken.None);
                }
                catch (Exception ex)
                {
                    AppLog.Warn(nameof(SearchWorker) + ".ForgetGoogleFiles (" + group.Key.LogId + ")", ex);
                }
            }

            // OCR runs only after all extraction has finished, so the queue no longer grows while
            // it is being read.
            if (options.OcrActive && !token.IsCancellationRequested && !imageRefs.IsEmpty)
            {
                await Task.Run(() => RunOcrStage(options, imageRefs.ToList(), sink, token));
            }
        }
        finally
        {
            // _cts is released before the completion events, so a handler can start a new search.
            // Cancel after this point does nothing.
            _cts?.Dispose();
            _cts = null;
            if (!lockedFiles.IsEmpty)
            {
                // The same file can be reported locked by both extraction and OCR, so duplicates
                // are removed.
                FilesLocked?.Invoke(lockedFiles.Distinct().ToList());
            }

            if (!revokedAccounts.IsEmpty)
            {
                SearchError?.Invoke(LocaleManager.Get("MsgGoogleRevoked"));
            }

            if (!skippedFiles.IsEmpty)
            {
                // One entry is kept per path: whichever reason was added first to the bag wins.
                FilesSkipped?.Invoke(skippedFiles.DistinctBy(f => f.FilePath, StringComparer.OrdinalIgnoreCase).ToList());
            }

            // Sorted by file name for a stable, readable failure section.
            if (!googleFailures.IsEmpty)
            {
                // One failure per file is kept, because a revoked-access entry and a worker
                // failure can both name the same file.
                GoogleFilesFailed?.Invoke(googleFailures.DistinctBy(f => f.FilePath, StringComparer.OrdinalIgnoreCase).OrderBy(f => f.FileName, StringComparer.OrdinalIgnoreCase).ToList());
            }

            SearchCompleted?.Invoke();
        }
    }

    private void RunOcrStage(SearchOptions options, List<ImageRef> collected, SearchSink sink, CancellationToken token)
    {
        // The sort groups each file's refs together, which the per-file dedup map below relies on.
        // It also makes the cut at 1000 stable across runs.
        var refs = collected.OrderBy(r => r.FilePath, StringComparer.OrdinalIgnoreCase).ToList();
        const int maxOcrImages = Limits.OcrMaxImagesPerSearch;
        // For example, with 1250 refs, 1000 are analysed and imageLimitSkipped is 250.
        var imageCount = Math.Min(refs.Count, maxOcrImages);
        var imageLimitSkipped = refs.Count - imageCount;
        var exceptionCount = 0;
        var ocrUnavailable = false;
        // Every accepted image runs to completion: one that cannot be analysed is skipped
        // and logged, never a reason to stop. The cache is what keeps this cheap on
        // a repeat search.
        var cacheUpdated = false;
        if (imageLimitSkipped > 0)
        {
            AppLog.Info(nameof(SearchWorker) + ".Ocr", $"image limit reached: {imageLimitSkipped} image(s) not analyzed");
        }

        OcrProgressChanged?.Invoke(0, imageCount);

        IOcrTextReader? reader = null;
        // Opened when the option is ON — a failure degrades to the uncached path, it
        // never blocks OCR.
        OcrCache? cache = null;
        if (options.OcrCacheEnabled)
        {
            try
            {
                cache = _backends.OpenOcrCache();
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
            {
                AppLog.Warn(nameof(SearchWorker) + ".OcrCache", ex.GetType().Name);
            }
        }
        using var session = new OcrImageSession();
        try
        {
            // A loader supplied by the backends replaces the session's own loader.
            var loader = _backends.LoadImage ?? session.Load;
            // Per-file dedup: identical images of one file (same path, kind, rotation, inline
            // offset/length and provenance) are analysed once and their outcome replayed.
            // The map is cleared whenever the next file starts.
            var analysed = new Dictionary<(string, ImageRefKind, uint, long, int, int), IReadOnlyList<OcrLine>?>();
                string? currentPath = null;
            int count = 0;
            try
            {
                var limits = new RegexTimeoutBudget(10);
                var matcher = LineMatcher.Create(options.Query, options.ExactMatch, options.CaseSensitive, !options.DistinguishWidth, options.UseRegex, options.UnifyKana, limits);
                if (matcher == null)
                {
                    // Empty/"*" query: nothing to do. The cache trim below never runs in
                    // this branch, since no cache entry was written.
                    return;
                }

                for (var i = 0; i < imageCount; i++)
                {
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    var imageRef = refs[i];
                    var ext = Path.GetExtension(imageRef.FilePath).ToLowerInvariant();
                    // New containing file: previous file's image cache is stale.
                    if (!string.Equals(currentPath, imageRef.FilePath, StringComparison.OrdinalIgnoreCase))
                    {
                        analysed.Clear();
                        currentPath = imageRef.FilePath;
                    }

                    try
                    {
                        if (analysed.TryGetValue(imageRef.DedupKey, out var cachedLines))
                        {
                            // Identical image already analysed in this file: replaying the recorded
                            // lines yields the same hits. A null outcome (skipped or failed image)
                            // is not replayed.
                            if (cachedLines is not null)
                            {
                                OcrTextMatcher.Match(
                                    imageRef, cachedLines, matcher, options.UseRegex, sink.DocMatch, sink.SheetMatch);
                            }

                            continue;
                        }

                        // The null placeholder is set before loading, so a repeat of an image that
                        // was skipped or threw is not retried within the same file.
                        analysed[imageRef.DedupKey] = null; // placeholder: a skip records the image as analysed
                        var loaded = loader(imageRef, token);
                        if (loaded.Image == null)
                        {
                            AppLog.Info(nameof(SearchWorker) + ".Ocr", ext + ": skipped (" + loaded.LogReason + ")");
                            if (loaded.SkipReasonKey != null)
                            {
                                sink.Skipped(imageRef.FilePath, loaded.SkipReasonKey);
                                // Skips that have no reason key are only logged and do not count
                                // toward exceptionCount.
                                exceptionCount++;
                            }

                            continue;
                        }

                        // Cache: a HIT serves the lines without the reader — and without
                        // loading it for a cache-only search; a MISS runs OCR and records the result.
                        var cacheKey = cache != null && loaded.Image.SourceHash != null ? OcrCache.KeyOf(loaded.Image.SourceHash, options.OcrLanguages) : null;
                        var lines = cacheKey != null ? cache!.TryGet(cacheKey) : null;
                        if (lines == null)
                        {
                            // The reader is created lazily, so a search served fully from the
                            // cache never loads the engine.
                            if (reader == null)
                            {
                                reader = _backends.CreateOcrReader(options.OcrLanguages);
                                try
                                {
                                    reader.Load();
                                }
                                catch (Exception ex) when (ex is not OcrUnavailableException)
                                {
                                    // A load failure is wrapped so the per-image handlers let it
                                    // through, and the outer catch then ends the whole stage once.
                                    throw new OcrUnavailableException(ex.GetType().Name, ex);
                                }
                            }

                            // Bounded, cancellable analysis: the engine may never complete on
                            // some pictures.
                            using var ocrTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                            // A fired timeout cancels only this linked source. The outer token
                            // stays uncancelled, so the next catch, not the first, handles it.
                            ocrTimeout.CancelAfter(OcrTimeoutMs);
                            lines = reader.Read(loaded.Image, ocrTimeout.Token);
                            // Only after FULL success — a throw above or a failed write leaves
                            // the cache without this image.
                            if (cacheKey != null && cache!.Put(cacheKey, lines))
                            {
                                cacheUpdated = true;
                            }
                        }

                        analysed[imageRef.DedupKey] = lines;
                        OcrTextMatcher.Match(imageRef, lines, matcher, options.UseRegex, sink.DocMatch, sink.SheetMatch);
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                        // Stop the whole search promptly (user Cancel was raised).
                        return;
                    }
                    catch (OperationCanceledException)
                    {
                        AppLog.Warn(nameof(SearchWorker) + ".Ocr", $"{ext}: timed out ({OcrTimeoutMs} ms)");
                        exceptionCount++;
                    }
                    catch (IOException ioEx) when (SkipReason.IsFileLock(imageRef.FilePath, ioEx))
                    {
                        sink.Locked(imageRef.FilePath);
                    }
                    catch (RegexTimeoutBudgetExceededException)
                    {
                        AppLog.Warn(nameof(SearchWorker) + ".Ocr", ext + ": regex timed out");
                        sink.Skipped(imageRef.FilePath, "ScanSkipRegexTimeout");
                    }
                    catch (Exception ex) when (ex is not OcrUnavailableException)
                    {
                        // One image that cannot be analysed must not abort the run —
                        // skip it, log the exception TYPE only (no exception.Message),
                        // keep processing the rest.
                        AppLog.Warn(nameof(SearchWorker) + ".Ocr", ext + ": " + ex.GetType().Name);
                        // The file is reported unreachable, so the footer count and the
                        // skipped list agree.
                        sink.Skipped(imageRef.FilePath, "ScanSkipUnreadable");
                        exceptionCount++;
                    }
                    finally
                    {
                        // After cancellation no further progress is raised, so the bar is not
                        // moved by images that were abandoned.
                        if (!token.IsCancellationRequested)
                        {
                            OcrProgressChanged?.Invoke(++count, imageCount);
                        }
                    }
                }
            }
            catch (OcrUnavailableException ex)
            {
                // Engine failed to load mid-run: stop trying and tell the
                // user once (not once per remaining image).
                AppLog.Warn(nameof(SearchWorker) + ".Ocr", ex.Message);
                ocrUnavailable = true;
            }
            catch (Exception ex)
            {
                // Structural failure outside the per-image handler (keep TYPE for
                // diagnostics) — stop the image stage, tell the user once.
                AppLog.Error(nameof(SearchWorker) + ".Ocr", ex.GetType().Name);
                SearchError?.Invoke(LocaleManager.Get("SearchUnexpectedError"));
            }
        }
        finally
        {
            reader?.Dispose();
            // This is set in finally, so a cancelled or failed stage still publishes an outcome
            // for SearchCompleted handlers.
            LastOcrOutcome = new OcrSearchOutcome(imageLimitSkipped, exceptionCount, ocrUnavailable);
            // Trim only after the reader is disposed, and in the background, so a long
            // compaction does not hold up the end of the search.
            if (cache != null && cacheUpdated)
            {
                // Trimming happens only when at least one new entry was stored.
                LastOcrCacheTrim = Task.Run(() => TrimOcrCache(cache));
            }
        }
    }

    /// <summary>Test observability for the background trim (production never
    /// reads it).</summary>
    internal Task? LastOcrCacheTrim { get; private set; }

    /// <summary>Trim failures are maintenance trouble, never search failures:
    /// stored rows stay valid even when the file cannot be compacted.</summary>
    private static void TrimOcrCache(OcrCache cache)
    {
        try
        {
            cache.Trim();
        }
        catch (Exception ex)
        {
            AppLog.Warn(nameof(SearchWorker) + ".OcrCacheTrim", ex.GetType().Name);
        }
    }

    private async Task AwaitNameSearchAsync(Task nameTask)
    {
        try
        {
            await nameTask;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            AppLog.Error(nameof(SearchWorker) + ".NameSearch", ex);
            SearchError?.Invoke(LocaleManager.Get("SearchUnexpectedError"));
        }
    }

    private List<GoogleGroup> GroupByAccount(IReadOnlyList<string> sheets, IReadOnlyList<string> docs)
    {
        var map = new Dictionary<GoogleAccount, GoogleGroup>();
        // Sheets first, then docs.
        foreach (var file in sheets)
        {
            GroupFor(map, file).Sheets.Add(file);
        }

        foreach (var file in docs)
        {
            GroupFor(map, file).Docs.Add(file);
        }

        // Current accounts before legacy ones, then by e-mail.
        return map.Values
            .OrderBy(g => g.Account.IsLegacy)
            .ThenBy(g => g.Account.Email, StringComparer.Ordinal)
            .ToList();
    }

    public void Cancel()
    {
        // Before a search starts, or after one ends, _cts is null, so this does nothing.
        _cts?.Cancel();
    }

    // Group of the file's account, created on first use.
    private GoogleGroup GroupFor(Dictionary<GoogleAccount, GoogleGroup> map, string file)
    {
        var account = _backends.GoogleAccountOf(file);
        // GoogleAccount is used as a dictionary key, so the grouping depends on how it defines
        // equality.
        if (!map.TryGetValue(account, out var group))
        {
            map[account] = group = new GoogleGroup(account, new List<string>(), new List<string>());
        }

        return group;
    }

    /// <summary>
    /// One search target: its files plus what to do per file. <c>Files</c> is a
    /// reference to the collector's list — never mutate one through a source.
    /// </summary>
    private interface ISearchSource
    {
        IReadOnlyList<string> Files { get; }

        /// <summary>Whether a per-file failure stays in the worker (Google sources) or
        /// propagates to the search-wide catch (the local pass).</summary>
        bool SwallowErrors { get; }

        GoogleAccount Account { get; }

        GoogleAccount CredAccount { get; }

        Task SearchAsync(string file, CancellationToken token);
    }

    private sealed record SearchSource(
        IReadOnlyList<string> Files,
        bool SwallowErrors,
        Func<string, CancellationToken, Task> Search) : ISearchSource
    {
        public GoogleAccount Account { get; init; } = null!;
        public GoogleAccount CredAccount { get; init; } = null!;
        public Task SearchAsync(string file, CancellationToken token) => Search(file, token);
    }

    /// <summary>Files of one Google account and which kind they are.</summary>
    private sealed record GoogleGroup(GoogleAccount Account, List<string> Sheets, List<string> Docs);
}
