using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using Sylavo.Core.Models;
using Sylavo.UI;

namespace Crimdio.Tests;

// E5: the LibreOffice jump's wait rule and how the UNO client's answer becomes the outcome the
// main window reports (LibreOffice itself is not needed for these); a Writer jump in LibreOffice.
public class LibreOfficeJumpTests
{
    // E5: a .docx footnote hit selects the match in the footnote, not the same word in the body;
    // the line starts with the tab after the reference, which Writer drops under a hanging indent.
    [Fact]
    public void DocxFootnoteJumpSelectsTheMatchInTheFootnote()
    {
        var path = Path.Combine(Path.GetTempPath(), "crimdio-lo-" + Guid.NewGuid().ToString("N") + ".docx");
        const string w = "xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"";
        const string rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            foreach (var (entry, xml) in new[]
            {
                ("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                    + "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/>"
                    + "<Override PartName=\"/word/footnotes.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.footnotes+xml\"/></Types>"),
                ("_rels/.rels", $"<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"r1\" Type=\"{rel}/officeDocument\" Target=\"word/document.xml\"/></Relationships>"),
                ("word/_rels/document.xml.rels", $"<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"r1\" Type=\"{rel}/footnotes\" Target=\"footnotes.xml\"/></Relationships>"),
                ("word/document.xml", $"<w:document {w}><w:body><w:p><w:r><w:t>Bake a plum tart</w:t></w:r><w:r><w:footnoteReference w:id=\"1\"/></w:r></w:p></w:body></w:document>"),
                ("word/footnotes.xml", $"<w:footnotes {w}><w:footnote w:id=\"1\"><w:p><w:pPr><w:ind w:left=\"340\" w:hanging=\"340\"/></w:pPr><w:r><w:footnoteRef/></w:r><w:r><w:tab/><w:t>A plum from the garden</w:t></w:r></w:p></w:footnote></w:footnotes>"),
            })
            {
                using var writer = new StreamWriter(zip.CreateEntry(entry).Open());
                writer.Write(xml);
            }
        try
        {
            JumpOutcome outcome = default;
            UiThread.Run(() => outcome = LibreOfficeNavigator.OpenAtText(path, new MatchSpot("\tA plum from the garden", 4, 4),
                false, false, -1, DocPartKind.Footnote, 0, -1));

            Assert.True(outcome.Opened);
            Assert.Equal("plum in footnote: True", SelectionAndQuit(path));
        }
        finally { File.Delete(path); }
    }

    /// <summary>What the shared office has selected in the document (and whether in a footnote); then the document
    /// closes, and the office with it when it holds no other.</summary>
    private static string SelectionAndQuit(string path)
    {
        int port = (int)typeof(LibreOfficeNavigator).GetField("_port", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        const string script = "import sys, uno\n"
            + "local = uno.getComponentContext()\n"
            + "ctx = local.ServiceManager.createInstanceWithContext('com.sun.star.bridge.UnoUrlResolver', local).resolve('uno:socket,host=127.0.0.1,port=%s;urp;StarOffice.ComponentContext' % sys.argv[1])\n"
            + "desktop = ctx.ServiceManager.createInstanceWithContext('com.sun.star.frame.Desktop', ctx)\n"
            + "doc = [c for c in desktop.Components if c.URL == uno.systemPathToFileUrl(sys.argv[2])][0]\n"
            + "sel = doc.CurrentController.Selection.getByIndex(0)\n"
            + "print('%s in footnote: %s' % (sel.String, sel.Text.supportsService('com.sun.star.text.Footnote')))\n"
            + "doc.close(True)\n"
            + "if not desktop.Components.createEnumeration().hasMoreElements(): desktop.terminate()\n";
        using var python = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-c \"{script}\" {port} \"{path}\"")
            { UseShellExecute = false, RedirectStandardOutput = true })!;
        string answer = python.StandardOutput.ReadToEnd().Trim();
        python.WaitForExit();
        return answer;
    }

    [Fact]
    public void WaitRuleCountsFromTheConnectionOnceThereIsOne()
    {
        Assert.False(LibreOfficeNavigator.IsOverdue(false, 59_000, -1));
        Assert.True(LibreOfficeNavigator.IsOverdue(false, 61_000, -1));
        // Connected at 50 s: the open limit runs from there, plus the jump's once the document is in.
        Assert.False(LibreOfficeNavigator.IsOverdue(false, 105_000, 50_000));
        Assert.True(LibreOfficeNavigator.IsOverdue(false, 115_000, 50_000));
        Assert.False(LibreOfficeNavigator.IsOverdue(true, 115_000, 50_000));
    }

    [Fact]
    public void ClientAnswersBecomeTheOutcomes()
    {
        Assert.Equal(AppSettingRequest.LibreOfficeHiddenSheet, LibreOfficeNavigator.OutcomeOf("hiddensheet").Request);
        Assert.True(LibreOfficeNavigator.OutcomeOf("csvreopened").Opened);
        Assert.True(LibreOfficeNavigator.OutcomeOf("busy").IsBusy);
        Assert.False(LibreOfficeNavigator.OutcomeOf("something else").Opened);
    }
}
