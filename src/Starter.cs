/*
 * Guards against a second running copy with a named system-wide mutex, then installs or refreshes
 * the bundled package under the local application data folder and copies the running executable
 * there. A desktop shortcut is created only when Install reports a fresh extraction, so a start
 * with an unchanged package skips it. The embedded Python then runs the script and this process
 * blocks until it exits. The script's exit code is returned after a keypress, and any exception
 * along the way is reported and turns into exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;

/// <summary>
/// Startprogramm fuer den Hydra Endu Manager.
///
/// Das Programm enthaelt das Programm-Paket als Ressource: Python und die
/// Programmdateien. Beim ersten Start entpackt es alles in den lokalen Ordner
/// %LOCALAPPDATA%\Hydra-Endu-Manager, legt ein Desktop-Symbol an und startet
/// lmu_telemetry.py. Bei spaeteren Starts prueft es nur die Versions-Pruefsumme
/// und laesst das Entpacken aus, wenn sich nichts geaendert hat.
/// </summary>
internal static class Starter
{
    private const string AppName = "Hydra Endu Manager";
    private const string ExeName = "Hydra Endu Manager.exe";
    private const string MutexName = "HydraEnduManager-Telemetrie";

    private static int Main(string[] args)
    {
        Console.Title = AppName + " - Telemetrie";
        string home = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Hydra-Endu-Manager");

        try
        {
            // Nur eine Telemetrie gleichzeitig.
            using (var mutex = new Mutex(false, MutexName))
            {
                bool gotIt;
                try
                {
                    // A timeout of zero means a second instance fails at once instead of waiting
                    // for the first one to finish.
                    gotIt = mutex.WaitOne(0);
                }
                catch (AbandonedMutexException)
                {
                    // When a previous owner ended without releasing the mutex, .NET throws here
                    // but still hands ownership to this thread, so the start may go on.
                    gotIt = true;
                }
                if (!gotIt)
                {
                    Console.WriteLine("Die Telemetrie laeuft schon (anderes schwarzes Fenster).");
                    Console.WriteLine("Sie darf nur einmal laufen.");
                    return Wait(0);
                }

                // Install runs before CopySelf because Directory.CreateDirectory(home) happens
                // inside Install on a new version, so the target folder for the copy exists.
                bool installed = Install(home);
                string exe = CopySelf(home);
                if (installed)
                {
                    CreateShortcut(exe, home);
                    Console.WriteLine("Installiert in " + home);
                    Console.WriteLine("Auf dem Desktop liegt jetzt das Symbol \"" + AppName + "\".");
                    Console.WriteLine();
                }

                // The mutex is held for the whole script run, which is what keeps a second window
                // from starting while telemetry is active.
                int code = RunScript(home, args);
                mutex.ReleaseMutex();
                return Wait(code);
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("Fehler beim Start: " + e.Message);
            return Wait(1);
        }
    }

    private static int Wait(int code)
    {
        Console.WriteLine();
        Console.WriteLine("Fenster schliessen mit einer beliebigen Taste ...");
        // ReadKey throws InvalidOperationException when input is redirected; the wait is then
        // skipped and the code is still returned.
        try { Console.ReadKey(true); } catch (InvalidOperationException) { }
        return code;
    }

    // ------------------------------------------------------------------
    // Skript starten: das mitgelieferte Python, nicht das der PATH-Variable
    // ------------------------------------------------------------------
    private static int RunScript(string home, string[] args)
    {
        string python = Path.Combine(home, "python", "python.exe");
        // Each argument is wrapped in double quotes after its own quotes are stripped, so an
        // argument with spaces arrives as one value. For example, args a b and c d become "a b" "c
        // d".
        string extra = string.Join(" ", Array.ConvertAll(args,
            a => "\"" + a.Replace("\"", "") + "\""));

        // The -B flag stops Python from writing .pyc files into the program folder; the script
        // name is relative and resolves through WorkingDirectory.
        var psi = new ProcessStartInfo(python, "-B lmu_telemetry.py " + extra);
        psi.UseShellExecute = false;
        psi.WorkingDirectory = home;
        using (Process p = Process.Start(psi))
        {
            // Strg+C beendet nicht dieses Fenster, es wartet auf die Telemetrie
            Console.CancelKeyPress += delegate(object s, ConsoleCancelEventArgs e)
            {
                e.Cancel = true;
            };
            p.WaitForExit();
            return p.ExitCode;
        }
    }

    // ------------------------------------------------------------------
    // Paket entpacken
    // ------------------------------------------------------------------
    private static Stream OpenPackage()
    {
        // The resource name must match the logical name given when the package was embedded; a
        // mismatch surfaces as the exception below and ends in Main's catch.
        Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("paket.zip");
        if (s == null)
            throw new InvalidOperationException("Das Programm-Paket fehlt in der .exe.");
        return s;
    }

    // Die Pruefsumme des Pakets dient als Version.
    private static string PackageVersion()
    {
        using (Stream s = OpenPackage())
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "");
    }

    private static bool Install(string home)
    {
        string version = PackageVersion();
        string marker = Path.Combine(home, "version.txt");
        // A reinstall happens whenever the marker is missing, differs, or the main script was
        // deleted, so removing lmu_telemetry.py forces a fresh extraction.
        if (File.Exists(marker) && File.ReadAllText(marker).Trim() == version
            && File.Exists(Path.Combine(home, "lmu_telemetry.py")))
        {
            return false;
        }

        Console.WriteLine("Neue Version wird eingerichtet ...");
        Directory.CreateDirectory(home);
        string pythonDir = Path.Combine(home, "python");
        // Only the python folder is wiped, so files left from an older runtime cannot mix with the
        // new one; other files are overwritten entry by entry.
        if (Directory.Exists(pythonDir))
            Directory.Delete(pythonDir, true);

        string prefix = Path.GetFullPath(home) + Path.DirectorySeparatorChar;
        using (Stream s = OpenPackage())
        using (var zip = new ZipArchive(s, ZipArchiveMode.Read))
        {
            foreach (ZipArchiveEntry entry in zip.Entries)
            {
                // Der oberste Ordner im Zip wird abgeschnitten
                string name = entry.FullName.Replace('\\', '/');
                int cut = name.IndexOf('/');
                // For example, "pkg/python/python.exe" becomes "python/python.exe", "pkg/" becomes
                // empty and is skipped, and a top-level "readme.txt" with no slash is kept as is.
                string rel = cut >= 0 ? name.Substring(cut + 1) : name;
                if (rel.Length == 0 || rel.EndsWith("/"))
                    continue;

                // An entry such as "pkg/../x.txt" resolves outside home, fails the prefix test and
                // is skipped; the trailing separator in prefix also rejects sibling folders whose
                // names start with the same text.
                string target = Path.GetFullPath(Path.Combine(home, rel));
                if (!target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    continue; // nichts ausserhalb des Zielordners schreiben

                // config.json, eine eigene Konfiguration bleibt erhalten
                if (rel == "config.json" && File.Exists(target))
                    continue;

                Directory.CreateDirectory(Path.GetDirectoryName(target));
                entry.ExtractToFile(target, true);
            }
        }
        // The marker is written only after every entry is extracted, so an interrupted extraction
        // leaves no matching marker and the next start extracts again.
        File.WriteAllText(marker, version);
        return true;
    }

    // ------------------------------------------------------------------
    // Startprogramm in den Programmordner kopieren
    // ------------------------------------------------------------------
    private static string CopySelf(string home)
    {
        string self = Assembly.GetExecutingAssembly().Location;
        string target = Path.Combine(home, ExeName);
        // When the program already runs from home, no copy is made and the home path is returned.
        if (!string.Equals(Path.GetFullPath(self), Path.GetFullPath(target),
                StringComparison.OrdinalIgnoreCase))
        {
            // On a failed copy the original location is returned, so the shortcut then points to
            // wherever the program was started from.
            try { File.Copy(self, target, true); }
            catch (IOException) { return self; }      // Datei ist in Benutzung
            catch (UnauthorizedAccessException) { return self; }
        }
        return target;
    }

    private static void CreateShortcut(string exe, string home)
    {
        try
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // The shell object is created through late binding, so no interop reference is needed;
            // every call below goes through InvokeMember.
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell,
                new object[] { Path.Combine(desktop, AppName + ".lnk") });
            Type st = sc.GetType();
            st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { exe });
            st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { home });
            // The ",0" suffix selects the first icon embedded in the executable.
            st.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { exe + ",0" });
            st.InvokeMember("Description", BindingFlags.SetProperty, null, sc,
                new object[] { AppName + " - Telemetrie starten" });
            st.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
        }
        catch (Exception) { /* ohne Verknuepfung laeuft das Programm auch */ }
    }
}
