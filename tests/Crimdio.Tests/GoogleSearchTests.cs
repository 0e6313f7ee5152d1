/*
 * Runs the Google Docs, Sheets and Slides searchers over HTTP against a local GoogleApiServer
 * started for each test instance. The process-wide CRIMDIO_GOOGLE_API_BASE variable points the
 * program at that server. Put stores each document's API JSON in the server's folder and writes
 * the shortcut file that the searchers and the worker are given. SignInAsync completes an
 * authorization-code sign-in against the same server and returns the credential the searchers
 * need. Dispose clears the variable, stops the server and deletes the temp folder.
 */
using System.Net.Http;
using System.Text.RegularExpressions;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using GoogleApiStandIn;
using Sylavo.Core;
using Sylavo.Core.Models;
using Sylavo.UI;

namespace Crimdio.Tests;

// C11: Google Docs / Sheets / Slides search through the program's searchers, over HTTP against the
// local stand-in of Google's API server and sign-in (stubs/GoogleApiServer), set by CRIMDIO_GOOGLE_API_BASE.
public sealed class GoogleSearchTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "crimdio-google-" + Guid.NewGuid().ToString("N"));
    private readonly GoogleApiServer _server;

    public GoogleSearchTests()
    {
        // The server reads its documents from the api subfolder, where Put writes them.
        _server = new GoogleApiServer(Path.Combine(_dir, "api"));
        _server.Start();
        // The variable is set only after Start, using the server's BaseUri.
        Environment.SetEnvironmentVariable("CRIMDIO_GOOGLE_API_BASE", _server.BaseUri);
    }

    public void Dispose()
    {
        // Cleared before the server stops, so later code in the process does not call a server
        // that is gone.
        Environment.SetEnvironmentVariable("CRIMDIO_GOOGLE_API_BASE", null);
        _server.Dispose();
        Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task DocsHitInAMergedTableOfANamedTabCarriesCellAndTabUrl()
    {
        // Row 1: A spans two rows, B. Row 2 holds one cell, which therefore sits in column 2.
        string file = Put("documents", "doc1", ".gdoc", """
            {"tabs":[
              {"tabProperties":{"tabId":"t.0","title":"Intro"},"documentTab":{"body":{"content":[
                {"paragraph":{"elements":[{"textRun":{"content":"Welcome\n"}}]}}]}}},
              {"tabProperties":{"tabId":"t.plan","title":"Plan"},"documentTab":{"body":{"content":[
                {"table":{"columns":2,"tableRows":[
                  {"tableCells":[
                    {"tableCellStyle":{"rowSpan":2},"content":[{"paragraph":{"elements":[{"textRun":{"content":"Owner\n"}}]}}]},
                    {"content":[{"paragraph":{"elements":[{"textRun":{"content":"Kick-off\n"}}]}}]}]},
                  {"tableCells":[
                    {"content":[{"paragraph":{"elements":[{"textRun":{"content":"Budget review\n"}}]}}]}]}]}}]}}}]}
            """);
        var hits = new List<DocSearchResult>();

        // The searcher is given the signed-in credential and the shortcut path, and it reports
        // each hit through hits.Add.
        await GoogleDocsSearcher.SearchAsync(await SignInAsync(), file, "review", false, false, false, false, hits.Add);

        var hit = Assert.Single(hits);
        // The paragraph's trailing newline is not part of the hit text.
        Assert.Equal("Budget review", hit.LineText);
        // The location nests the table-cell text (row 2, column 2) inside the tab text, using the
        // tab's title "Plan".
        Assert.Equal(string.Format(LocaleManager.Get("LocInTab"), "Plan", string.Format(LocaleManager.Get("LocTableCell"), 2, 2)), hit.Location);
        // The link is built from the tab id "t.plan", not from the tab title.
        Assert.Equal(GoogleUrls.DocumentTab("doc1", "t.plan"), hit.WebUrl);
    }

    [Fact]
    public async Task SheetsHitCarriesSheetCellAndCellUrl()
    {
        string file = Put("spreadsheets", "sheet1", ".gsheet", """
            {"sheets":[{"properties":{"sheetId":7,"title":"Budget","gridProperties":{"rowCount":20,"columnCount":5}},
              "data":[{"startRow":0,"startColumn":0,"rowData":[
                {"values":[{"formattedValue":"Item","effectiveValue":{"stringValue":"Item"}},{"formattedValue":"Cost","effectiveValue":{"stringValue":"Cost"}}]},
                {"values":[{"formattedValue":"Annual review","effectiveValue":{"stringValue":"Annual review"}},{"formattedValue":"120","effectiveValue":{"numberValue":120}}]}]}]}]}
            """);
        var hits = new List<SearchResult>();

        // A2 comes from the second rowData entry, first value, counted from start row and column
        // 0.
        await GoogleSheetsSearcher.SearchAsync(await SignInAsync(), file, "review", false, false, false, false, hits.Add);

        var hit = Assert.Single(hits);
        Assert.Equal(("Budget", "A2", "Annual review"), (hit.SheetName, hit.CellAddress, hit.CellValue));
        // The cell link uses the numeric sheetId 7, not the title "Budget".
        Assert.Equal(GoogleUrls.SheetCell("sheet1", 7, "A2"), hit.WebUrl);
    }

    [Fact]
    public async Task SheetsOverTheCellLimitAreSkippedFromTheSizeRequestAlone()
    {
        // The grid reports 1000001 rows by 1 column while its data still contains "review", so the
        // absence of a hit shows the sheet was rejected on size alone.
        string file = Put("spreadsheets", "huge1", ".gsheet", """
            {"sheets":[{"properties":{"sheetId":0,"title":"Log","gridProperties":{"rowCount":1000001,"columnCount":1}},
              "data":[{"rowData":[{"values":[{"formattedValue":"review","effectiveValue":{"stringValue":"review"}}]}]}]}]}
            """);
        var hits = new List<SearchResult>();
        var skipped = new List<(string, string)>();

        await GoogleSheetsSearcher.SearchAsync(await SignInAsync(), file, "review", false, false, false, false, hits.Add,
            onSkipped: (f, reason) => skipped.Add((f, reason)));

        Assert.Empty(hits);
        // The skip carries the shortcut path and the locale key of its reason.
        Assert.Equal((file, "ScanSkipTooLarge"), Assert.Single(skipped));
    }

    [Fact]
    public async Task SlidesNotesHitOnASkippedSlideIsMarkedHiddenAndOpensThatSlide()
    {
        // The second slide is marked skipped, and its notes page holds a slide-number placeholder
        // and a body, both containing "review".
        string file = Put("presentations", "pres1", ".gslides", """
            {"slides":[
              {"objectId":"p1","pageElements":[{"shape":{"placeholder":{"type":"TITLE"},"text":{"textElements":[{"textRun":{"content":"Quarterly plan\n"}}]}}}]},
              {"objectId":"p2","slideProperties":{"isSkipped":true,"notesPage":{"pageElements":[
                {"shape":{"placeholder":{"type":"SLIDE_NUMBER"},"text":{"textElements":[{"textRun":{"content":"2 review\n"}}]}}},
                {"shape":{"placeholder":{"type":"BODY"},"text":{"textElements":[{"textRun":{"content":"Ask for review\n"}}]}}}]}}}]}
            """);
        var hits = new List<DocSearchResult>();

        // Passing SearchScope.All lets hits from speaker notes and skipped slides be reported.
        await GoogleSlidesSearcher.SearchAsync(await SignInAsync(), file, "review", false, false, false, false, hits.Add,
            scope: SearchScope.All);

        // The slide-number placeholder of the notes page is not searched.
        var hit = Assert.Single(hits);
        // Order 2 is the second slide, and the skipped flag becomes OnHiddenSlide.
        Assert.Equal(("Ask for review", 2, true), (hit.LineText, hit.Order, hit.OnHiddenSlide));
        Assert.Equal(LocaleManager.Get("LocNotes"), hit.Location);
        // The link opens slide p2 itself.
        Assert.Equal(GoogleUrls.Slide("pres1", "p2"), hit.WebUrl);
    }

    [Fact]
    public async Task ForbiddenDocumentIsAPermissionFailureOfItsAccount()
    {
        string file = Put("documents", "secret1", ".gdoc", "{\"body\":{\"content\":[]}}");
        // An empty file named after the document id in the api/forbidden folder; the test expects
        // fetching that document to end as a permission failure.
        Directory.CreateDirectory(Path.Combine(_dir, "api", "forbidden"));
        File.WriteAllText(Path.Combine(_dir, "api", "forbidden", "secret1"), "");
        var credential = await SignInAsync();
        // The worker's Google access callback grants the signed-in credential for every requested
        // id, and forgetting files does nothing, so only the server's refusal can cause the
        // failure.
        using var worker = new SearchWorker(new SearchBackends
        {
            EnsureGoogleAccess = (account, ids, t) => Task.FromResult(new GoogleAuth.GoogleAccess(credential, new HashSet<string>(ids))),
            ForgetGoogleFiles = (account, ids, t) => Task.CompletedTask,
        });
        // The list stays null unless the GoogleFilesFailed event fires, and Assert.Single then
        // fails on it.
        List<GoogleFileFailure> failures = null;
        worker.GoogleFilesFailed += f => failures = f;

        // The worker scans the temp folder, where the .gdoc shortcut written by Put is found.
        await worker.StartAsync(new SearchOptions { Folder = _dir, Query = "review" });

        var failure = Assert.Single(failures);
        // The failure names the shortcut path, the permission reason key and the account from the
        // shortcut's email field.
        Assert.Equal((file, "GoogleErrPermission", "user@example.com"), (failure.FilePath, failure.ReasonKey, failure.Account.Email));
    }

    /// <summary>Keeps the API's JSON in the stand-in's folder and writes the Drive shortcut file for it.</summary>
    private string Put(string kind, string id, string shortcutExt, string json)
    {
        Directory.CreateDirectory(Path.Combine(_dir, "api", kind));
        File.WriteAllText(Path.Combine(_dir, "api", kind, id + ".json"), json);
        string shortcut = Path.Combine(_dir, id + shortcutExt);
        // The shortcut holds only the document id and the account's email, the two fields these
        // tests rely on.
        File.WriteAllText(shortcut, "{\"doc_id\":\"" + id + "\",\"email\":\"user@example.com\"}");
        return shortcut;
    }

    /// <summary>Signs in at the stand-in: the consent redirect gives a code, which the flow trades for tokens.</summary>
    private async Task<UserCredential> SignInAsync()
    {
        string b = _server.BaseUri;
        var flow = new AuthorizationCodeFlow(new AuthorizationCodeFlow.Initializer(b + "o/oauth2/v2/auth", b + "token")
        {
            ClientSecrets = new ClientSecrets { ClientId = "crimdio-test", ClientSecret = "secret" },
            Scopes = new[] { GoogleAuth.DriveFileScope },
        });
        // Nothing listens on this redirect address; it is only compared and echoed, because the
        // flow reads the redirect's Location header instead of following it.
        const string redirect = "http://127.0.0.1:1/authorize/";
        // Turning off automatic redirects keeps the Location header with the code readable.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var back = (await http.GetAsync(flow.CreateAuthorizationCodeRequest(redirect).Build())).Headers.Location;
        // Takes the code query parameter from the redirect and unescapes it before the exchange.
        string code = Uri.UnescapeDataString(Regex.Match(back.Query, "[?&]code=([^&]+)").Groups[1].Value);
        // The token exchange must repeat the same redirect address, and "user" is the user id the
        // credential is stored under.
        return new UserCredential(flow, "user", await flow.ExchangeCodeForTokenAsync("user", code, redirect, CancellationToken.None));
    }
}
