/*
 * Runs one check pass of Common over the config folder given as the first argument, with the
 * config file extension as the second. The watcher passed by ref is paused between Sub_Init and
 * Sub_End. Each StartVerarbeitung callback reports every delivered .IND file as OK.
 */
using System;
using System.IO;
using EDKB08_VALVOBEX;

namespace EDKB08_Example;

// Der Teil des EDKB08-Hosts: Konfiguration pruefen, gelieferte Dokumente verarbeiten und zurueckmelden
// Aufruf: EDKB08_Example <Config-Pfad mit Trennzeichen am Ende> <Config-Dateiendung>
public static class Program
{
    private static Common m_Common;

    public static void Main(string[] args)
    {
        var WatcherObjekt = new FileSystemWatcher(args[0]);
        WatcherObjekt.EnableRaisingEvents = true;

        m_Common = new Common();
        m_Common.LogToBMS += (LogEintrag, iTyp) => Console.WriteLine("LogToBMS (" + iTyp + "): " + LogEintrag);
        m_Common.StartVerarbeitung += Verarbeitung;

        m_Common.Sub_Init(args[0], args[1], ref WatcherObjekt);
        m_Common.Start_Checking();
        m_Common.Sub_End();
    }

    private static void Verarbeitung(string InputVerzeichnis)
    {
        foreach (string ind in Directory.GetFiles(InputVerzeichnis, "*.IND"))
        {
            Console.WriteLine(ind);
            // Set_DokStatus takes the document name without .IND and renames the source document
            // to the OK extension; it prints false when the file or folder is missing.
            Console.WriteLine(m_Common.Set_DokStatus(Path.GetFileNameWithoutExtension(ind), Common.Enum_DokStatus.OK));
        }
    }
}
