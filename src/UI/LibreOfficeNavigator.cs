using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Sylavo.Core;
using Sylavo.Core.Models;

namespace Sylavo.UI;

/// <summary>
/// Opens a hit in LibreOffice Calc, Writer or Impress at its place.
/// </summary>
/// <remarks>
/// Design: there is no managed UNO bridge for every platform (cli_uno is Windows-only), so the
/// jump is done by a small UNO client in Python (LibreOfficeJump.py beside the exe), run with the
/// Python that has the uno module: LibreOffice's own program\python.exe on Windows, the system
/// python3 (python3-uno) elsewhere. One soffice, found by LaunchService, is started with
/// --accept on a free loopback port and shared by later jumps while it listens. The client gets
/// the request as one JSON line on stdin, connects, loads the document (or takes the open one),
/// jumps, and prints "connected", "registered" and "result NAME" on stdout; a failure exits
/// non-zero. LibreOfficeWaitForm shows until the document is registered, then the jump itself
/// gets <see cref="JumpTimeoutMs" /> more. A hidden sheet, a CSV reopened with the search's import
/// settings, a hidden comment or hidden text come back as the request the callers show; a CSV
/// that would need reopening but holds unsaved edits is Busy.
/// </remarks>
internal static class LibreOfficeNavigator
{
    /// <summary>Until the office accepts the connection: a first start creates the profile.</summary>
    private const int ConnectTimeoutMs = 60_000;
    /// <summary>From the connection until the document is loaded.</summary>
    private const int OpenTimeoutMs = 60_000;
    /// <summary>Added to <see cref="OpenTimeoutMs" /> once the document is loaded.</summary>
    private const int JumpTimeoutMs = 15_000;
    private const string ClientScript = "LibreOfficeJump.py";

    /// <summary>Port of the shared office; 0 until one is started.</summary>
    private static int _port;

    public static JumpOutcome OpenFile(string filePath)
        => Run(filePath, new() { ["action"] = "file" });

    /// <summary>A non-empty csvValue is the hit's CSV cell text, which the opened cell must show.</summary>
    public static JumpOutcome OpenAtCell(string filePath, string sheetName, string cell, string csvValue)
        => Run(filePath, new() { ["action"] = "cell", ["sheet"] = sheetName, ["cell"] = cell, ["value"] = csvValue });

    /// <summary>The shape is found by name, else by its text; without it the anchor cell is selected.</summary>
    public static JumpOutcome OpenAtShape(string filePath, string sheetName, string shapeName, string text, string navCell)
        => Run(filePath, new() { ["action"] = "shape", ["sheet"] = sheetName, ["shape"] = shapeName, ["text"] = text, ["cell"] = navCell });

    public static JumpOutcome OpenAtNote(string filePath, string sheetName, string cell)
        => Run(filePath, new() { ["action"] = "note", ["sheet"] = sheetName, ["cell"] = cell });

    /// <summary>slideOnly goes to the slide without selecting the shape that holds the text.</summary>
    public static JumpOutcome OpenAtSlide(string filePath, int slideNumber, MatchSpot spot, bool slideOnly)
        => Run(filePath, WithSpot(new() { ["action"] = "slide", ["slide"] = slideNumber, ["slideOnly"] = slideOnly }, spot));

    public static JumpOutcome OpenAtNotes(string filePath, int slideNumber, MatchSpot spot)
        => Run(filePath, WithSpot(new() { ["action"] = "notes", ["slide"] = slideNumber }, spot));

    /// <summary>chartNo counts charts across the slides up to slideNumber, as the search does.</summary>
    public static JumpOutcome OpenAtSlideChart(string filePath, int slideNumber, int chartNo)
        => Run(filePath, new() { ["action"] = "slideChart", ["slide"] = slideNumber, ["index"] = chartNo });

    public static JumpOutcome OpenAtSlideMath(string filePath, int slideNumber, int mathNo)
        => Run(filePath, new() { ["action"] = "slideMath", ["slide"] = slideNumber, ["index"] = mathNo });

    public static JumpOutcome OpenAtSlideControl(string filePath, int slideNumber, string controlName, string text)
        => Run(filePath, new() { ["action"] = "slideControl", ["slide"] = slideNumber, ["name"] = controlName, ["text"] = text });

    public static JumpOutcome OpenAtSlideLink(string filePath, int slideNumber, string url, bool notes)
        => Run(filePath, new() { ["action"] = "slideLink", ["slide"] = slideNumber, ["url"] = url, ["notes"] = notes });

    public static JumpOutcome OpenAtSlideImage(string filePath, int slideNumber, string shapeName, int imageNo)
        => Run(filePath, new() { ["action"] = "slideImage", ["slide"] = slideNumber, ["name"] = shapeName, ["imageNo"] = imageNo });

    public static JumpOutcome OpenAtWriterChart(string filePath, int chartNo)
        => Run(filePath, new() { ["action"] = "writerChart", ["index"] = chartNo });

    public static JumpOutcome OpenAtWriterMath(string filePath, int mathNo)
        => Run(filePath, new() { ["action"] = "writerMath", ["index"] = mathNo });

    /// <summary>The image is found by shape name, else by number; the spot's OCR text is not document text.</summary>
    public static JumpOutcome OpenAtWriterImage(string filePath, MatchSpot spot, string shapeName, int imageNo)
        => Run(filePath, new() { ["action"] = "writerImage", ["name"] = shapeName.Length > 0 ? shapeName : spot.AltShapeName, ["imageNo"] = imageNo });

    public static JumpOutcome OpenAtWriterControl(string filePath, string controlName, string text)
        => Run(filePath, new() { ["action"] = "writerControl", ["name"] = controlName, ["text"] = text });

    public static JumpOutcome OpenAtWriterLink(string filePath, string url)
        => Run(filePath, new() { ["action"] = "writerLink", ["url"] = url });

    /// <summary>
    /// Comments go to the commentIndex-th comment's anchor; shape and SmartArt text (smartArtOrder
    /// 0 or more) to the drawing shape holding the line; any other text, headers, footers and
    /// notes among it, is found and selected by a search.
    /// </summary>
    public static JumpOutcome OpenAtText(string filePath, MatchSpot spot, bool isShape, bool isComment, int commentIndex,
        DocPartKind part, int partIndex, int smartArtOrder)
        => Run(filePath, WithSpot(new()
        {
            ["action"] = "text", ["shape"] = isShape, ["comment"] = isComment, ["commentIndex"] = commentIndex,
            ["smartArt"] = smartArtOrder, ["hidden"] = spot.IsHidden,
        }, spot));

    /// <summary>
    /// The wait rule: before the connection the start-up limit counts from the start; after it the
    /// open limit counts from the connection, plus the jump limit once the document is loaded.
    /// connectedAtMs is -1 until the connection is seen.
    /// </summary>
    internal static bool IsOverdue(bool documentRegistered, long elapsedMs, long connectedAtMs)
        => connectedAtMs < 0
            ? elapsedMs > ConnectTimeoutMs
            : elapsedMs - connectedAtMs > OpenTimeoutMs + (documentRegistered ? JumpTimeoutMs : 0);

    /// <summary>The soffice arguments that open a UNO socket on the loopback port.</summary>
    internal static string OfficeArguments(int port)
        => $"\"--accept=socket,host=127.0.0.1,port={port};urp;StarOffice.ComponentContext\" --norestore --nologo --nodefault";

    private static Dictionary<string, object> WithSpot(Dictionary<string, object> request, MatchSpot spot)
    {
        request["line"] = spot.LineText;
        request["column"] = spot.Column;
        request["length"] = spot.MatchLength;
        return request;
    }

    private static JumpOutcome Run(string filePath, Dictionary<string, object> request)
    {
        string office = LaunchService.LibreOffice();
        string python = office != null ? PythonFor(office) : null;
        string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ClientScript);
        // Without the office, its Python or the client there is no jump; the caller opens the file.
        if (python == null || !File.Exists(script)) return JumpOutcome.NotOpened;
        request["file"] = Path.GetFullPath(filePath);
        try
        {
            int port = EnsureOffice(office);
            var clock = Stopwatch.StartNew();
            var state = new ClientState(clock);
            using var client = Process.Start(new ProcessStartInfo(python, $"\"{script}\" {port}")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            client.OutputDataReceived += (_, e) => state.Read(e.Data);
            client.BeginOutputReadLine();
            // Non-ASCII is escaped by the serializer, so the pipe's code page does not matter.
            client.StandardInput.WriteLine(JsonSerializer.Serialize(request));
            client.StandardInput.Close();

            DialogResult waited;
            using (var wait = new LibreOfficeWaitForm(() => state.ConnectedAtMs >= 0,
                       () => state.Registered || client.HasExited, () => clock.ElapsedMilliseconds))
                waited = wait.ShowDialog(Form.ActiveForm);
            if (waited != DialogResult.OK)
            {
                Stop(client);
                return waited == DialogResult.Abort ? JumpOutcome.TimedOut : JumpOutcome.Cancelled;
            }
            while (!client.WaitForExit(100))
            {
                if (IsOverdue(documentRegistered: true, clock.ElapsedMilliseconds, state.ConnectedAtMs))
                {
                    Stop(client);
                    return JumpOutcome.TimedOut;
                }
            }
            // The parameterless wait also drains the redirected output.
            client.WaitForExit();
            return client.ExitCode == 0 ? OutcomeOf(state.Result) : JumpOutcome.NotOpened;
        }
        catch (Exception ex)
        {
            AppLog.Warn("LibreOfficeNavigator.Run: " + filePath, ex);
            return JumpOutcome.NotOpened;
        }
    }

    internal static JumpOutcome OutcomeOf(string result) => result switch
    {
        "ok" => new(true, AppSettingRequest.None),
        "hiddensheet" => new(true, AppSettingRequest.LibreOfficeHiddenSheet),
        "csvreopened" => new(true, AppSettingRequest.LibreOfficeCsvReopened),
        "note" => new(true, AppSettingRequest.LibreOfficeNote),
        "hiddentext" => new(true, AppSettingRequest.LibreOfficeHiddenText),
        "busy" => JumpOutcome.Busy,
        _ => JumpOutcome.NotOpened,
    };

    /// <summary>The shared office's port, starting soffice when nothing listens there.</summary>
    private static int EnsureOffice(string office)
    {
        if (_port != 0 && Listening(_port)) return _port;
        _port = FreePort();
        // A running LibreOffice takes the --accept over from this process, which then ends.
        Process.Start(new ProcessStartInfo(office, OfficeArguments(_port)) { UseShellExecute = false })?.Dispose();
        return _port;
    }

    private static bool Listening(int port)
    {
        try
        {
            using var probe = new TcpClient();
            probe.Connect(IPAddress.Loopback, port);
            return true;
        }
        catch (SocketException) { return false; }
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>LibreOffice's own Python beside soffice, else the system python3 with python3-uno.</summary>
    private static string PythonFor(string office)
    {
        string dir = Path.GetDirectoryName(office) ?? "";
        foreach (string cand in new[] { Path.Combine(dir, "python.exe"), Path.Combine(dir, "python"), "/usr/bin/python3" })
            if (File.Exists(cand)) return cand;
        return null;
    }

    private static void Stop(Process client)
    {
        // Only the client is ended: the office may hold the user's other documents.
        try { if (!client.HasExited) client.Kill(); }
        catch (Exception ex) { AppLog.Debug("LibreOfficeNavigator.Stop", ex); }
    }

    /// <summary>What the client has said so far; written on the output thread, read on the UI thread.</summary>
    private sealed class ClientState(Stopwatch clock)
    {
        private long _connectedAtMs = -1;
        private volatile bool _registered;
        private volatile string _result = "";

        public long ConnectedAtMs => Interlocked.Read(ref _connectedAtMs);
        public bool Registered => _registered;
        public string Result => _result;

        public void Read(string? line)
        {
            if (line == "connected") Interlocked.Exchange(ref _connectedAtMs, clock.ElapsedMilliseconds);
            else if (line == "registered") _registered = true;
            else if (line != null && line.StartsWith("result ", StringComparison.Ordinal)) _result = line.Substring(7);
        }
    }
}
