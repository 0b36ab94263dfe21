/*
 * Exercises Common end to end on real files. Each test writes .cfg XML files and source documents
 * into its own temporary tree, runs one or more check passes, and asserts on the files left in the
 * source and temp folders, on the log texts and on the folders passed to StartVerarbeitung. The
 * tests cover copying per document in VALVOBEX mode, moving out of delivery folders in VITRUV
 * mode, status renaming, pausing the watcher and error reporting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace EDKB08_VALVOBEX.Tests;

// Jeder Test legt Config-, Quell- und Temp-Ordner unter einem eigenen Temp-Ordner an und geht wie der Host ueber Common.
// Alle Tests stehen in einer Klasse: die VB-Dateinummern von Start_Checking sind global, die Tests laufen nacheinander.
public class CommonTests : IDisposable
{
    private static readonly char Sep = Path.DirectorySeparatorChar;
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets a fresh root and a fresh
    /// Common; the trailing separator lets every path below be built by plain concatenation.
    /// </summary>
    private readonly string m_Root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + Sep;
    private readonly Common m_Common = new Common();
    /// <summary>
    /// Only the log text is kept; the type number from LogToBMS is dropped.
    /// </summary>
    private readonly List<string> m_Log = new List<string>();
    private readonly List<string> m_Events = new List<string>();

    private string Cfg => m_Root + "cfg" + Sep;
    private string Source => m_Root + "in" + Sep;
    private string Temp => m_Root + "temp" + Sep;

    public CommonTests()
    {
        Directory.CreateDirectory(Cfg);
        // An empty replacement file means no word changes; one test deletes it to reach the error
        // path.
        File.WriteAllText(Cfg + "WordChange.txt", "");
        m_Common.LogToBMS += (LogEintrag, iTyp) => m_Log.Add(LogEintrag);
        m_Common.StartVerarbeitung += InputVerzeichnis => m_Events.Add(InputVerzeichnis);
    }

    public void Dispose()
    {
        Directory.Delete(m_Root, true);
    }

    /// <summary>
    /// Writes &lt;name&gt;.cfg with a fixed set of elements; omit leaves one out, so a call with
    /// omit "PfadTempSourceFiles" yields a config that is reported as a ReadConfig error. The ok,
    /// err and err08 extensions are the ones the status test expects.
    /// </summary>
    private void WriteConfig(string name, string RootName, string PfadSourceFiles, string omit = null)
    {
        var xml = new StringBuilder("<root><config>");
        foreach (var (element, value) in new[] { ("RootName", RootName), ("MitNetUse", "0"), ("NetUseParameter", ""), ("PfadSourceFiles", PfadSourceFiles), ("NetUseNT", "0"), ("NetUseUser", ""), ("NetUsePW", ""), ("DateiEndung_Org_Files", "xml"), ("DateiEndung_OK_Files", "ok"), ("DateiEndung_Error_Files", "err"), ("DateiEndung_ErrorEDKB08_Files", "err08"), ("PfadTempSourceFiles", Temp) })
        {
            if (element != omit)
                xml.Append("<" + element + ">" + value + "</" + element + ">");
        }
        File.WriteAllText(Cfg + name + ".cfg", xml + "</config></root>");
    }

    private static void WriteFile(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Latin1 keeps the umlaut in "Müller" as a single byte, and the standard test reads the
        // .IND back in Latin1 too.
        File.WriteAllText(path, text, Encoding.Latin1);
    }

    private void Check()
    {
        m_Common.Sub_Init(Cfg, "cfg");
        m_Common.Start_Checking();
        m_Common.Sub_End();
    }

    [Fact]
    public void StandardMode_CopiesDocumentsAsIndWithWordChangesAndTifPages_ThenRaisesStartVerarbeitungOncePerCheck()
    {
        WriteConfig("valvobex", "VALVOBEX", Source);
        File.WriteAllText(Cfg + "WordChange.txt", "Kunden Nr;KundenNr\r\nDokument Typ;DokumentTyp\r\n");
        WriteFile(Source + "DOC1.xml", "<Kunden Nr>Müller</Kunden Nr>");
        WriteFile(Source + "DOC1" + Sep + "p1.tif", "tif");
        WriteFile(Source + "DOC2.xml", "<Dokument Typ>Brief</Dokument Typ>");

        Check();
        // The second pass finds the same sources again, because they are copied and not moved, and
        // raises one more event.
        Check();

        Assert.Equal(new[] { Temp, Temp }, m_Events);
        // A WordChange line "Kunden Nr;KundenNr" replaces the blank tag name with the joined one.
        Assert.Equal("<KundenNr>Müller</KundenNr>", File.ReadAllText(Temp + "DOC1.IND", Encoding.Latin1));
        Assert.Equal("<DokumentTyp>Brief</DokumentTyp>", File.ReadAllText(Temp + "DOC2.IND"));
        // The tif in the folder named after DOC1 lands directly in Temp, not in a subfolder.
        Assert.True(File.Exists(Temp + "p1.tif"));
        Assert.True(File.Exists(Source + "DOC1.xml"));
    }

    [Fact]
    public void VitruvMode_MovesTifAndXmlOutOfEachDeliveryFolder_UnlessOneIsAlreadyInTempUnderItsMovedName()
    {
        WriteConfig("vitruv", "VITRUV", Source);
        WriteFile(Source + "B1" + Sep + "s1.tif", "tif");
        WriteFile(Source + "B1" + Sep + "idx.xml", "<idx/>");
        WriteFile(Source + "B2" + Sep + "s2.tif", "tif");
        WriteFile(Temp + "s2.tif", "schon da");
        WriteFile(Source + "B3" + Sep + "idx.xml", "<neu/>");
        WriteFile(Temp + "B3_idx.xml.ind", "<alt/>");

        Check();

        Assert.True(File.Exists(Temp + "s1.tif"));
        Assert.Equal("<idx/>", File.ReadAllText(Temp + "B1_idx.xml.ind"));
        Assert.False(Directory.Exists(Source + "B1"));
        // s2.tif already exists in Temp, so the source file stays where it is and the file in Temp
        // is not overwritten.
        Assert.True(File.Exists(Source + "B2" + Sep + "s2.tif"));
        Assert.Equal("schon da", File.ReadAllText(Temp + "s2.tif"));
        Assert.True(File.Exists(Source + "B3" + Sep + "idx.xml"));
        Assert.Equal("<alt/>", File.ReadAllText(Temp + "B3_idx.xml.ind"));
        // This mode raises no StartVerarbeitung and writes no log entry.
        Assert.Empty(m_Events);
        Assert.Empty(m_Log);
    }

    [Fact]
    public void SetDokStatus_RenamesSourceDocumentToTheExtensionOfItsStatus()
    {
        WriteConfig("valvobex", "VALVOBEX", Source);
        foreach (string name in new[] { "A", "B", "C" })
            WriteFile(Source + name + ".xml", name);
        Check();

        Assert.True(m_Common.Set_DokStatus("A", Common.Enum_DokStatus.OK));
        Assert.True(m_Common.Set_DokStatus("B", Common.Enum_DokStatus.Fehler));
        Assert.True(m_Common.Set_DokStatus("C", Common.Enum_DokStatus.FehlerEDKB08));

        // Each status maps to its configured extension: OK to ok, Fehler to err, FehlerEDKB08 to
        // err08.
        Assert.Equal(new[] { "A.ok", "B.err", "C.err08" }, Directory.GetFiles(Source).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void SetDokStatus_UnknownDocumentOrFolder_ReturnsFalseAndReports()
    {
        WriteConfig("valvobex", "VALVOBEX", Source);
        WriteFile(Source + "A.xml", "A");
        Check();
        // Clearing the log leaves only the entries from the two Set_DokStatus calls.
        m_Log.Clear();

        Assert.False(m_Common.Set_DokStatus("X", Common.Enum_DokStatus.OK));
        Directory.Delete(Source, true);
        // With the source folder gone, the folder error is reported instead of the file error.
        Assert.False(m_Common.Set_DokStatus("A", Common.Enum_DokStatus.OK));

        Assert.Equal(new[] { "Fehler: Kann Datei nicht Finden", "Fehler: Kann Ordner nicht Finden" }, m_Log);
    }

    [Fact]
    public void SubInit_PausesTheCallersWatcherUntilSubEnd()
    {
        WriteConfig("valvobex", "VALVOBEX", Source);
        using var watcher = new FileSystemWatcher(Cfg);
        watcher.EnableRaisingEvents = true;
        // The ref parameter needs a variable; it holds the same object, so watcher shows the state
        // that Common sets.
        var WatcherObjekt = watcher;

        m_Common.Sub_Init(Cfg, "cfg", ref WatcherObjekt);
        Assert.False(watcher.EnableRaisingEvents);
        m_Common.Start_Checking();
        Assert.False(watcher.EnableRaisingEvents);
        m_Common.Sub_End();
        Assert.True(watcher.EnableRaisingEvents);
    }

    [Fact]
    public void MissingWordChange_IsReportedAndTheIndIsWrittenUnchanged()
    {
        WriteConfig("valvobex", "VALVOBEX", Source);
        File.Delete(Cfg + "WordChange.txt");
        WriteFile(Source + "DOC1.xml", "<Kunden Nr>1</Kunden Nr>");

        Check();

        Assert.Equal("<Kunden Nr>1</Kunden Nr>", File.ReadAllText(Temp + "DOC1.IND"));
        // The .IND is still written, unchanged, and the event still fires after the replacement
        // step fails.
        Assert.Contains(m_Log, LogEintrag => LogEintrag.StartsWith("Fehler: ReplaceXMLBlanks: "));
        Assert.Single(m_Events);
    }

    [Fact]
    public void NoDocumentFound_RaisesNoEvent()
    {
        WriteConfig("valvobex", "VALVOBEX", Source);
        Directory.CreateDirectory(Source);

        Check();

        Assert.Empty(m_Events);
    }

    [Fact]
    public void ConfigMissingAnElement_IsSkippedAndReported_AndTheNextConfigIsProcessed()
    {
        WriteConfig("a_unvollstaendig", "VALVOBEX", m_Root + "in2" + Sep, "PfadTempSourceFiles");
        WriteConfig("b_valvobex", "VALVOBEX", Source);
        WriteFile(m_Root + "in2" + Sep + "DOC9.xml", "9");
        WriteFile(Source + "DOC1.xml", "1");
        WriteFile(Source + "DOC1" + Sep + "p1.tif", "tif");

        Check();

        Assert.Equal(new[] { Temp }, m_Events);
        Assert.Equal(new[] { Temp + "DOC1.IND" }, Directory.GetFiles(Temp, "*.IND"));
        // The incomplete config yields exactly one log entry, DOC9 is never copied, and the
        // complete config still runs.
        Assert.StartsWith("Fehler: ReadConfig: " + Cfg + "a_unvollstaendig.cfg: ", Assert.Single(m_Log));
    }
}
