/*
 * Scans a configuration folder for XML settings files and, for each one that loads, brings source
 * documents from a network folder, mapped on request, into a local temp folder. Each ReadConfig
 * call overwrites the shared m_param_* fields, so CopyFilesToLocalSystem and later Set_DokStatus
 * calls act on the settings of the config file read last. The expected order is Sub_Init, then
 * Start_Checking, then status updates through Set_DokStatus, then Sub_End, which re-arms a watcher
 * passed to Sub_Init. Errors are reported through LogToBMS with type 3 instead of being thrown,
 * except those from Move_Files_to_Localsystem.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.VisualBasic;
using System.Runtime.CompilerServices;
using System.Xml;

namespace EDKB08_VALVOBEX;

public class Common
{
    /// <summary>
    /// Prefixed directly to file names, so it must end with a path separator.
    /// </summary>
    private string m_Config_Path;
    private string m_Config_DateiEndung;
    /// <summary>
    /// Set only by the watcher overload of Sub_Init; it decides whether Sub_End re-enables the
    /// watcher's events.
    /// </summary>
    private bool m_MitWatcherObjekt;
    private FileSystemWatcher m_WatcherObjekt;
    // Parameter aus XML
    private string m_param_RootName;
    /// <summary>
    /// Only the value 1 wraps file access in a net use connect and disconnect.
    /// </summary>
    private int m_param_MitNetUse;
    private string m_param_NetUseParameter;
    /// <summary>
    /// Concatenated directly with bare file names, so it is expected to end with a separator; it is
    /// also the target the disconnect passes to net use.
    /// </summary>
    private string m_param_PfadSourceFiles;
    /// <summary>
    /// A value of 1 selects the net use form that passes user and password; any other value passes
    /// only m_param_NetUseParameter.
    /// </summary>
    private int m_param_NetUseNT;
    private string m_param_NetUseUser;
    private string m_param_NetUsePW;
    private string m_param_DateiEndung_Org_Files;
    private string m_param_DateiEndung_OK_Files;
    private string m_param_DateiEndung_Error_Files;
    private string m_param_DateiEndung_ErrorEDKB08_Files;
    /// <summary>
    /// Local destination; like the source path it is concatenated with bare file names.
    /// </summary>
    private string m_param_PfadTempSourceFiles;
    private bool m_error;
    /// <summary>
    /// Holds names, not paths, of the config files found by the last Start_Checking; it is a VB
    /// Collection, so it is indexed from 1.
    /// </summary>
    private Collection m_CollConfigFiles;
    /// <summary>
    /// True once at least one data file was handed to copySourceFiles in the current pass; it gates
    /// the StartVerarbeitung event.
    /// </summary>
    private bool m_DokToInit;

    public Common()
    {
        m_MitWatcherObjekt = false;
        m_error = false;
        m_CollConfigFiles = new Collection();
        m_DokToInit = false;
    }

    public delegate void StartVerarbeitungEventHandler(string InputVerzeichnis);
    /// <summary>
    /// Raised with the temp folder path after data files were copied there; the branch that moves
    /// whole subfolders never raises it.
    /// </summary>
    public event StartVerarbeitungEventHandler StartVerarbeitung;

    public delegate void LogToBMSEventHandler(string LogEintrag, int iTyp);
    /// <summary>
    /// Every error path here passes type 3; with no subscriber the message is dropped.
    /// </summary>
    public event LogToBMSEventHandler LogToBMS;

    public void Sub_Init(string Config_Path, string Config_DateiEndung)
    {
        m_Config_Path = Config_Path;
        m_Config_DateiEndung = Config_DateiEndung;
    }

    /// <summary>
    /// Events stay off until Sub_End, so changes made while checking raise nothing; the field
    /// refers to the caller's watcher object.
    /// </summary>
    public void Sub_Init(string Config_Path, string Config_DateiEndung, ref FileSystemWatcher WatcherObjekt)
    {
        m_MitWatcherObjekt = true;
        m_WatcherObjekt = WatcherObjekt;
        m_WatcherObjekt.EnableRaisingEvents = false;
        m_Config_Path = Config_Path;
        m_Config_DateiEndung = Config_DateiEndung;
    }

    public void Start_Checking()
    {
        string ConfigFile;

        // Cleared first because GetConfigFiles only appends; without this, repeated calls would
        // reprocess earlier names.
        m_CollConfigFiles.Clear();
        GetConfigFiles(ref m_CollConfigFiles, m_Config_DateiEndung, m_Config_Path);

        // Each config is read and acted on in turn; one that fails to load is skipped after
        // logging, and the next one still runs.
        for (int i = 1; i <= m_CollConfigFiles.Count; i++)
        {
            ConfigFile = m_Config_Path + m_CollConfigFiles[i];
            if (ReadConfig(ConfigFile))
                CopyFilesToLocalSystem();
        }

    }

    /// <summary>
    /// Selects which configured extension WriteDokumentStatus gives the source file.
    /// </summary>
    public enum Enum_DokStatus
    {
        OK = 1,
        Fehler = 2,
        FehlerEDKB08 = 3
    }
    /// <summary>
    /// Uses the settings of the config read last; returns false when the folder or file is missing
    /// or the rename throws.
    /// </summary>
    public bool Set_DokStatus(string DokumentName, Enum_DokStatus bStatus)
    {
        return WriteDokumentStatus(bStatus, DokumentName);
    }
    /// <summary>
    /// Only the watcher overload of Sub_Init makes this do anything.
    /// </summary>
    public void Sub_End()
    {
        if (m_MitWatcherObjekt)
            m_WatcherObjekt.EnableRaisingEvents = true;
    }

    /// <summary>
    /// Appends to Col_Data the names of files in sPfad that match *.sDateiendung. A missing folder
    /// or other failure is logged and leaves whatever was already added. On Windows, a three-letter
    /// extension pattern also matches longer extensions that begin with it.
    /// </summary>
    private void GetConfigFiles(ref Collection Col_Data, string sDateiendung, string sPfad)
    {
        try
        {

            var Verz = new DirectoryInfo(sPfad);
            FileInfo[] _dir_file;
            _dir_file = Verz.GetFiles("*." + sDateiendung);
            foreach (var _file in _dir_file)
                Col_Data.Add(_file.Name);
        }
        catch (Exception ex)
        {
            LogToBMS?.Invoke("Fehler: GetConfigFiles: " + ex.Message, 3);
        }

    }

    /// <summary>
    /// A missing node makes SelectSingleNode return null and the InnerText access throw, so the
    /// method logs and returns false; fields assigned before that node keep their new values.
    /// </summary>
    private bool ReadConfig(string ConfigFile)
    {
        bool ReadConfig = false;
        try
        {

            var xmlDoc = new XmlDocument();
            xmlDoc.Load(ConfigFile);
            m_param_RootName = xmlDoc.SelectSingleNode("/root/config/RootName").InnerText;
            // Non-numeric text throws here and is handled like any other load failure.
            m_param_MitNetUse = Conversions.ToInteger(xmlDoc.SelectSingleNode("/root/config/MitNetUse").InnerText);
            m_param_NetUseParameter = xmlDoc.SelectSingleNode("/root/config/NetUseParameter").InnerText;
            m_param_PfadSourceFiles = xmlDoc.SelectSingleNode("/root/config/PfadSourceFiles").InnerText;
            m_param_NetUseNT = Conversions.ToInteger(Conversion.Int(xmlDoc.SelectSingleNode("/root/config/NetUseNT").InnerText));
            m_param_NetUseUser = xmlDoc.SelectSingleNode("/root/config/NetUseUser").InnerText;
            m_param_NetUsePW = xmlDoc.SelectSingleNode("/root/config/NetUsePW").InnerText;
            m_param_DateiEndung_Org_Files = xmlDoc.SelectSingleNode("/root/config/DateiEndung_Org_Files").InnerText;
            m_param_DateiEndung_OK_Files = xmlDoc.SelectSingleNode("/root/config/DateiEndung_OK_Files").InnerText;
            m_param_DateiEndung_Error_Files = xmlDoc.SelectSingleNode("/root/config/DateiEndung_Error_Files").InnerText;
            m_param_DateiEndung_ErrorEDKB08_Files = xmlDoc.SelectSingleNode("/root/config/DateiEndung_ErrorEDKB08_Files").InnerText;
            m_param_PfadTempSourceFiles = xmlDoc.SelectSingleNode("/root/config/PfadTempSourceFiles").InnerText;
            ReadConfig = true;
        }
        catch (Exception ex)
        {
            LogToBMS?.Invoke("Fehler: ReadConfig: " + ConfigFile + ": " + ex.Message, 3);
            ReadConfig = false;
        }

        return ReadConfig;
    }

    /// <summary>
    /// Appends one line to a fixed debug file under VB file number 98; any failure is ignored.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    public void Debug_Write(string text)
    {
        // Hier die Protokolldatei eintragen
        try
        {
            FileSystem.FileOpen(98, "D:\\edoka\\vitruvdebug.txt", OpenMode.Append);
            FileSystem.WriteLine(98, text);
        }
        catch (Exception)
        {
            // Protokoll nur zur Fehlersuche: ohne Protokolldatei läuft die Verarbeitung weiter
        }
        finally
        {
            // Closes number 98 on every path, so the next call can open it again.
            FileSystem.FileClose(98);
        }
    }

    /// <summary>
    /// RootName, compared case-sensitively, picks the mode: the matching name moves whole
    /// subfolders through Move_Files_to_Localsystem; any other name copies data files and their tif
    /// images, then raises StartVerarbeitung.
    /// </summary>
    private void CopyFilesToLocalSystem()
    {
        if (m_param_MitNetUse == 1)
            makeNetUse(Enum_MapTyp.Mappen);

        if (string.Compare(m_param_RootName, "VITRUV", false) == 0)
        {
            Debug_Write("Vitruv)");
            try
            {
                // Exceptions from the move are not caught here; the finally still drops the
                // connection before they propagate to Start_Checking.
                Move_Files_to_Localsystem();
            }
            finally
            {
                if (m_param_MitNetUse == 1)
                    makeNetUse(Enum_MapTyp.Loeschen);
            }
        }
        else
        {
            m_DokToInit = false;
            var Col_Data = new Collection();

            // Lists the data files that have the original extension; each one is converted and
            // copied on its own.
            GetConfigFiles(ref Col_Data, m_param_DateiEndung_Org_Files, m_param_PfadSourceFiles);
            for (int i = 1; i <= Col_Data.Count; i++)
            {
                copySourceFiles(m_param_PfadSourceFiles, m_param_PfadTempSourceFiles, Conversions.ToString(Col_Data[i]));
                // Set even when the copy failed, because copySourceFiles logs and swallows its own
                // errors.
                m_DokToInit = true;
            }

            if (m_DokToInit)
                StartVerarbeitung?.Invoke(m_param_PfadTempSourceFiles);
            // Runs after the StartVerarbeitung handler has returned, so the connection stays up
            // while the handler works.
            if (m_param_MitNetUse == 1)
                makeNetUse(Enum_MapTyp.Loeschen);
        }
    }

    private enum Enum_MapTyp
    {
        Mappen = 0,
        Loeschen = 1
    }

    // Je nach Einstellung: Netzverbindung per Net Use aufbauen / abbauen
    private int makeNetUse(Enum_MapTyp iTyp)
    {
        // Holds the result of Interaction.Shell, which callers here ignore; when the command
        // cannot be started, the error is logged and 0 is returned.
        int makeNetUse = default;

        try
        {

            if (iTyp == Enum_MapTyp.Mappen)
            {
                if (m_param_NetUseNT == 1)
                {
                    // Wait is true, so the caller blocks until net use exits.
                    makeNetUse = Interaction.Shell("Net Use " + m_param_NetUseParameter + " " + m_param_NetUsePW + " /user:" + m_param_NetUseUser, AppWinStyle.NormalFocus, true);
                }
                // Bedingung nach "NetUse-Anmeldeskript"
                else
                {
                    makeNetUse = Interaction.Shell("Net Use " + m_param_NetUseParameter, AppWinStyle.NormalFocus, true);
                }
            }
            else
            {
                // Disconnects m_param_PfadSourceFiles, not NetUseParameter; /y answers any
                // confirmation prompt.
                makeNetUse = Interaction.Shell("Net Use " + m_param_PfadSourceFiles + " /d /y", AppWinStyle.NormalFocus, true);
            }
        }
        catch (Exception ex)
        {
            Debug_Write("Error NetUse:" + ex.Message);
            LogToBMS?.Invoke("Fehler: makeNetUse: " + ex.Message, 3);
        }

        return makeNetUse;
    }


    /// <summary>
    /// Writes one data file to the target as &lt;name&gt;.IND after word replacement, then copies
    /// the tif images from the source subfolder named after that file. Example: "Doc5.xml" with
    /// extension "xml" keeps 8-3-1=4 leading characters, giving "Doc5.IND" and image folder "Doc5"
    /// plus separator.
    /// </summary>
    private void copySourceFiles(string sPfad, string sZielPfad, string sDateiname)
    {
        try
        {

            // Create_Folders splits only on backslash.
            if (!DivFnk.FolderExist(sZielPfad))
                DivFnk.Create_Folders(sZielPfad);

            string ind2;
            ind2 = Strings.Left(sDateiname, Strings.Len(sDateiname) - Strings.Len(m_param_DateiEndung_Org_Files) - 1) + ".IND";
            ReplaceXMLBlanks(sPfad + sDateiname, sZielPfad + ind2);
            var Col_xml = new Collection();
            string image;
            image = Strings.Left(sDateiname, Strings.Len(sDateiname) - Strings.Len(m_param_DateiEndung_Org_Files) - 1) + Path.DirectorySeparatorChar;
            // Lists under m_param_PfadSourceFiles, which the only caller passes as sPfad, so
            // listing and copying use the same folder; a missing image folder is logged and yields
            // no images.
            GetConfigFiles(ref Col_xml, "tif", m_param_PfadSourceFiles + image);

            if (Col_xml.Count > 0)
                if (!DivFnk.FolderExist(sZielPfad))
                    DivFnk.Create_Folders(sZielPfad);
            // Images land flat in the target under their own names and overwrite existing files,
            // so same-named images of different documents replace each other.
            for (int i = 1; i <= Col_xml.Count; i++)
                File.Copy(sPfad + image + Col_xml[i], sZielPfad + Col_xml[i], true);
        }
        catch (Exception ex)
        {
            LogToBMS?.Invoke("Fehler: copySourceFiles: " + ex.Message, 3);
            // kein Exit Sub !
        }
    }

    public void Move_Files_to_Localsystem()
    {
        string strFolder;
        Debug_Write("Move_Files");
        var di = new DirectoryInfo(m_param_PfadSourceFiles);


        DirectoryInfo[] subdirs = di.GetDirectories();

        foreach (var subdir in subdirs)
        {
            bool fileExists = false;
            strFolder = m_param_PfadSourceFiles + Path.DirectorySeparatorChar + subdir.Name;

            // Prüfen ob schon file vorhanden ist. Wenn ja dann File nicht kopieren
            foreach (string tiff in Directory.GetFiles(strFolder, "*.tif"))
            {
                // A single existing target marks the whole subfolder as already moved.
                if (File.Exists(m_param_PfadTempSourceFiles + Path.GetFileName(tiff)))
                    fileExists = true;
            }

            foreach (string xml in Directory.GetFiles(strFolder, "*.xml"))
            {
                if (File.Exists(m_param_PfadTempSourceFiles + subdir.Name + "_" + Path.GetFileName(xml) + ".ind"))
                    fileExists = true;
            }

            if (!fileExists)
            {
                // ist kein filename vorhanden dann file verschieben
                foreach (string tiff in Directory.GetFiles(strFolder, "*.tif"))
                {
                    File.Move(tiff, m_param_PfadTempSourceFiles + Path.GetFileName(tiff));
                }

                foreach (string xml in Directory.GetFiles(strFolder, "*.xml"))
                {
                    File.Move(xml, m_param_PfadTempSourceFiles + subdir.Name + "_" + Path.GetFileName(xml) + ".ind");
                }

                // Waits two seconds before counting what is left in the folder.
                System.Threading.Thread.Sleep(2000);

                int filecount;
                filecount = 0;

                // Every remaining file counts; the folder is removed only when none are left, and
                // Delete without recursion also needs it to have no subfolders.
                foreach (string checkfile in Directory.GetFiles(strFolder, "*.*"))
                {
                    filecount += 1;
                }

                if (filecount == 0)
                {
                    DirectoryInfo dir = new DirectoryInfo(m_param_PfadSourceFiles + Path.DirectorySeparatorChar + subdir.Name);
                    dir.Delete();

                }
            }

        }
    }

    /// <summary>
    /// Loads replacement pairs from WordChange.txt in the config folder, one source;target pair per
    /// field. Entries shorter than three characters or without a semicolon are skipped, and text
    /// after a second semicolon is ignored. FileSystem.Input reads comma-delimited fields, so a
    /// comma inside a line splits it into separate entries.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    private void ReadXMLReplaceTextFile(ref Collection change_col)
    {
        try
        {
            string retString = "";
            FileSystem.FileOpen(1, m_Config_Path + "WordChange.txt", OpenMode.Input);
            while (!FileSystem.EOF(1))
            {
                FileSystem.Input(1, ref retString);
                if (Strings.Len(retString) >= 3 && Strings.InStr(retString, ";") > 0)
                {
                    string[] wordChangeString = retString.Split(';');
                    change_col.Add(new WordChange(wordChangeString[0], wordChangeString[1]));
                }
            }
        }
        catch (Exception ex)
        {
            LogToBMS?.Invoke("Fehler: ReplaceXMLBlanks: " + ex.Message, 3);
        }
        finally
        {
            // File number 1 is closed on every path, including after a read error.
            FileSystem.FileClose(1);
        }
    }

    /// <summary>
    /// Reads the whole file as ISO-8859-1, applies every pair in file order and writes the result
    /// in the same encoding, overwriting sOutputFile; the pairs are reloaded on every call.
    /// Replacements chain: with pairs a;b then b;c, an "a" ends up as "c".
    /// </summary>
    private void ReplaceXMLBlanks(string sOrgFile, string sOutputFile)
    {
        try
        {
            StreamReader oReader;
            StreamWriter oWriter;
            string s;
            var col_change = new Collection();

            ReadXMLReplaceTextFile(ref col_change);

            oReader = new StreamReader(sOrgFile, Encoding.GetEncoding("ISO-8859-1"));
            s = oReader.ReadToEnd();
            oReader.Close();
            for (int i = 1; i <= col_change.Count; i++)
            {
                var ch = (WordChange)col_change[i];
                s = s.Replace(ch.SourceString, ch.TargetString);
            }

            oWriter = new StreamWriter(sOutputFile, false, Encoding.GetEncoding("ISO-8859-1"));
            oWriter.Write(s);
            oWriter.Flush();
            oWriter.Close();

        }

        catch (Exception ex)
        {
            LogToBMS?.Invoke("Fehler: ReplaceXMLBlanks: " + ex.Message, 3);
            // kein Exit Sub !
        }
    }

    /// <summary>
    /// Every path, including the early returns, runs the finally, so a connection mapped at the top
    /// is always dropped. Example: document Doc5 with original extension xml and OK extension ok
    /// renames Doc5.xml to Doc5.ok. A rename that throws, such as when the target name exists,
    /// returns false with no log entry.
    /// </summary>
    private bool WriteDokumentStatus(Enum_DokStatus bStatus, string sDokumentName)
    {
        bool bresult = true;
        try
        {
            // Netzverbindung ggf. aufbauen
            if (m_param_MitNetUse == 1)
                makeNetUse(Enum_MapTyp.Mappen);
            if (!DivFnk.FolderExist(m_param_PfadSourceFiles))
            {
                LogToBMS?.Invoke("Fehler: Kann Ordner nicht Finden", 3);
                bresult = false;
                return bresult;
            }
            // File vorhanden ?
            if (!File.Exists(m_param_PfadSourceFiles + sDokumentName + "." + m_param_DateiEndung_Org_Files))
            {
                LogToBMS?.Invoke("Fehler: Kann Datei nicht Finden", 3);
                bresult = false;
                return bresult;
            }
            // Datei umbenennen - wobei die Endung geändert wird!
            switch (bStatus)
            {
                // A status outside these three renames nothing and still returns true.
                case Enum_DokStatus.OK:
                    File.Move(m_param_PfadSourceFiles + sDokumentName + "." + m_param_DateiEndung_Org_Files, m_param_PfadSourceFiles + sDokumentName + "." + m_param_DateiEndung_OK_Files);
                    break;

                case Enum_DokStatus.Fehler:
                    File.Move(m_param_PfadSourceFiles + sDokumentName + "." + m_param_DateiEndung_Org_Files, m_param_PfadSourceFiles + sDokumentName + "." + m_param_DateiEndung_Error_Files);
                    break;

                case Enum_DokStatus.FehlerEDKB08:
                    File.Move(m_param_PfadSourceFiles + sDokumentName + "." + m_param_DateiEndung_Org_Files, m_param_PfadSourceFiles + sDokumentName + "." + m_param_DateiEndung_ErrorEDKB08_Files);
                    break;
            }
        }
        catch (Exception)
        {
            bresult = false;
        }
        finally
        {
            // Netzverbindung ggf. wieder abbauen
            if (m_param_MitNetUse == 1)
                makeNetUse(Enum_MapTyp.Loeschen);
        }

        return bresult;
    }
}

/// <summary>
/// Folder helpers that Common uses for the local target path.
/// </summary>
internal static class DivFnk
{
    // Prüfen Ob Ordner (string) vorhanden ist
    public static bool FolderExist(string dn)
    {
        bool FolderExist;
        try
        {
            FolderExist = Directory.Exists(dn);
        }
        catch (Exception)
        {
            FolderExist = false;
        }

        return FolderExist;
    }


    // VerzeichnNis mit ALLEN Unterverzeichnissen erzeugen
    public static bool Create_Folders(string s)
    {
        // Splits s at each backslash into at most 11 segments, then rebuilds the path one segment
        // at a time and creates each level that is missing. Example: D:\x\y gives D:, x and y,
        // checked as D:, D:\x and D:\x\y. A path with more than ten backslashes runs past lev and
        // throws. The method always returns true.
        var lev = new string[11];
        int index;
        int mi;
        string dirpath = "";
        mi = Strings.InStr(s, @"\");
        index = 0;
        while (mi > 0)
        {
            lev[index] = Strings.Left(s, mi - 1);
            index += 1;
            s = Strings.Right(s, Strings.Len(s) - mi);
            mi = Strings.InStr(s, @"\");
        }

        lev[index] = s;

        for (int i = 0; i <= index; i++)
        {
            if (string.Compare(dirpath, "", false) != 0)
                dirpath += @"\";
            dirpath += lev[i];
            if (!FolderExist(dirpath))
                Create_Folder(dirpath);
        }

        return true;
    }

    // Ordner (string) evtl. erzeugen
    public static bool Create_Folder(string dn)
    {
        bool Create_Folder = default;

        // CreateDirectory also creates any missing parents; an exception from it is swallowed.
        try
        {
            // Ordner erzeugen ERFORDERLICH!
            Directory.CreateDirectory(dn);
        }
        catch (Exception)
        {
            Create_Folder = false;
        }

        return Create_Folder;
    }
}

/// <summary>
/// Holds one pair read from WordChange.txt; ReplaceXMLBlanks replaces each occurrence of
/// SourceString with TargetString.
/// </summary>
public class WordChange
{
    private string m_sourcestring;
    private string m_targetstring;

    public string SourceString
    {
        get
        {
            return m_sourcestring;
        }
        set
        {
            m_sourcestring = value;
        }
    }

    public string TargetString
    {
        get
        {
            return m_targetstring;
        }
        set
        {
            m_targetstring = value;
        }
    }

    public WordChange(string Source, string target)
    {
        m_sourcestring = Source;
        m_targetstring = target;
    }
}
