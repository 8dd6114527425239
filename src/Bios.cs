/*
 * Checks whether firmware is placing a program into Windows at boot, and whether Armoury Crate has
 * come back. It compares wpbbin.exe's write time with the last boot time, and looks for ASUS app
 * folders, services, processes and enabled scheduled tasks. It also reads the DisableWpbtExecution
 * value under Session Manager. Controlla turns each check into a Controllo row with a verdict,
 * title and detail. ImpostaBlocco writes or deletes that value through an elevated reg.exe and
 * confirms the change by reading it again with Bloccato.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using Microsoft.Win32;

namespace IoLEDControl
{
    /// <summary>
    /// One result row shown to the user.
    /// </summary>
    public class Controllo
    {
        public Giudizio Esito;
        public string Titolo;
        public string Dettaglio;
    }

    public static class Bios
    {
        const string SM = @"SYSTEM\CurrentControlSet\Control\Session Manager";
        static readonly string Wpbbin = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "wpbbin.exe");

        /// <summary>
        /// Returns the first LastBootUpTime from WMI, converted to local time.
        /// </summary>
        public static DateTime UltimoAvvio()
        {
            try
            {
                using (System.Management.ManagementObjectSearcher s = new System.Management.ManagementObjectSearcher("SELECT LastBootUpTime FROM Win32_OperatingSystem"))
                    foreach (System.Management.ManagementObject o in s.Get())
                        return System.Management.ManagementDateTimeConverter.ToDateTime(o["LastBootUpTime"].ToString());
            }
            catch { }
            // Fallback when WMI fails: the current time minus the milliseconds since the system
            // started.
            return DateTime.Now.AddMilliseconds(-Environment.TickCount);
        }

        /// <summary>
        /// True only when the value exists as a DWORD equal to 1. A missing key or value, another
        /// type or an error all give false.
        /// </summary>
        public static bool Bloccato()
        {
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(SM))
                { object v = k == null ? null : k.GetValue("DisableWpbtExecution"); return v is int && (int)v == 1; }
            }
            catch { return false; }
        }

        /// <summary>
        /// Day/month/year with 24-hour time, used in the detail texts.
        /// </summary>
        static string D(DateTime d) { return d.ToString("dd/MM/yyyy HH:mm"); }

        public static List<Controllo> Controlla()
        {
            List<Controllo> r = new List<Controllo>();
            DateTime avvio = UltimoAvvio();

            // 1. il file che viene eseguito
            if (!File.Exists(Wpbbin))
                r.Add(new Controllo{ Esito = Giudizio.Sicuro, Titolo = "Il BIOS non mette programmi in Windows", Dettaglio = "Il file wpbbin.exe non c'è." });
            else
            {
                DateTime t = File.GetLastWriteTime(Wpbbin);
                // A file written more than one minute before boot predates this boot. Example:
                // boot at 09:00 and file at 08:58 is Sicuro, while a file at 08:59:30 falls inside
                // the margin and is flagged.
                if (t < avvio.AddMinutes(-1))
                    r.Add(new Controllo{ Esito = Giudizio.Sicuro, Titolo = "BIOS non reinstalla più", Dettaglio = "wpbbin.exe è del " + D(t) + ", il PC è stato acceso il " + D(avvio) + ": a questo avvio il BIOS non ha messo niente." });
                else
                    r.Add(new Controllo{ Esito = Giudizio.NonToccare, Titolo = "Il BIOS ha messo un programma in Windows", Dettaglio = "wpbbin.exe è stato scritto il " + D(t) + ", a questo avvio (" + D(avvio) + "). Spegni l'opzione nel BIOS." });
            }

            // 2. Armoury Crate, app o servizi
            List<string> trovati = new List<string>();
            // If WindowsApps cannot be listed, the exception is swallowed and nothing is added.
            try { if (Directory.GetDirectories(@"C:\Program Files\WindowsApps", "*ArmouryCrate*").Length > 0) trovati.Add("app Armoury Crate"); } catch { }
            string[] cartelle = { @"C:\Program Files\ASUS\ARMOURY CRATE Lite Service", @"C:\Program Files\ASUS\ArmouryDevice", @"C:\Program Files (x86)\ASUS\ArmouryDevice", @"C:\ProgramData\ASUS\ARMOURY CRATE Diagnosis" };
            List<string> avanzi = new List<string>();
            // Leftover folders are kept apart from trovati and only produce a Lascia row.
            foreach (string d in cartelle) if (Directory.Exists(d)) avanzi.Add(d);
            string[] servizi = { "ArmouryCrateService", "ArmouryCrateControlInterface", "LightingService", "asComSvc" };
            foreach (string s in servizi)
            {
                try
                {
                    RegistryKey sk = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + s);
                    // A missing Start value defaults to 4, the disabled start type, so only
                    // services with some other start type count as present.
                    if (sk != null && Convert.ToInt32(sk.GetValue("Start", 4)) != 4) trovati.Add("servizio " + s);
                    if (sk != null) sk.Dispose();
                }
                catch { }
            }
            // The loop breaks at the first matching process, so at most one running program is
            // reported.
            foreach (Process p in Process.GetProcesses())
                if (p.ProcessName.IndexOf("Armoury", StringComparison.OrdinalIgnoreCase) >= 0
                    || p.ProcessName.IndexOf("ArmouryCrateInstaller", StringComparison.OrdinalIgnoreCase) >= 0)
                { trovati.Add("programma acceso " + p.ProcessName); break; }

            if (trovati.Count == 0) r.Add(new Controllo{ Esito = Giudizio.Sicuro, Titolo = "Armoury Crate non è tornato", Dettaglio = "Nessuna app, servizio o installatore ASUS delle luci." });
            else r.Add(new Controllo{ Esito = Giudizio.NonToccare, Titolo = "Armoury Crate è tornato", Dettaglio = string.Join(", ", trovati.Distinct()) });
            if (avanzi.Count > 0)
                r.Add(new Controllo{ Esito = Giudizio.Lascia, Titolo = "Restano cartelle ASUS", Dettaglio = "Non partono da sole, sono solo avanzi: " + string.Join(", ", avanzi) });

            // 3. attività automatiche ASUS
            List<string> attivita = AttivitaAsus();
            if (attivita.Count == 0) r.Add(new Controllo{ Esito = Giudizio.Sicuro, Titolo = "Nessuna attività automatica ASUS", Dettaglio = "Windows non ha in programma installazioni ASUS." });
            else r.Add(new Controllo{ Esito = Giudizio.Lascia, Titolo = attivita.Count + " attività automatiche ASUS", Dettaglio = string.Join(", ", attivita.Take(6)) });

            // 4. il blocco
            if (Bloccato())
                r.Add(new Controllo{ Esito = Giudizio.Sicuro, Titolo = "Windows ignora il BIOS (blocco attivo)", Dettaglio = "DisableWpbtExecution = 1. Si toglie col pulsante qui sotto." });
            else
                r.Add(new Controllo{ Esito = Giudizio.Lascia, Titolo = "Blocco in Windows non attivo", Dettaglio = "Va bene se l'opzione nel BIOS è spenta. Il blocco è una seconda sicurezza." });

            return r;
        }

        /// <summary>
        /// Lists enabled scheduled tasks whose name contains "Armoury" (any case) or "ASUS"/"ROG"
        /// (exact case). It splits the header-less CSV from schtasks on commas: column 0 is the
        /// name and column 2 is the status.
        /// </summary>
        static List<string> AttivitaAsus()
        {
            List<string> l = new List<string>();
            try
            {
                ProcessStartInfo i = new ProcessStartInfo("schtasks.exe", "/query /fo csv /nh") { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
                using (Process p = Process.Start(i))
                {
                    // All output is read before waiting, so a full output pipe cannot block
                    // schtasks while this code waits.
                    string testo = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(10000);
                    foreach (string riga in testo.Split('\n'))
                    {
                        string[] c = riga.Split(',');
                        if (c.Length < 1) continue;
                        string nome = c[0].Trim().Trim('"');
                        string stato = c.Length > 2 ? c[2] : "";
                        // Tasks whose status contains "Disabil" or "Disabled" are skipped.
                        if (stato.IndexOf("Disabil", StringComparison.OrdinalIgnoreCase) >= 0 || stato.IndexOf("Disabled", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                        if (nome.IndexOf("Armoury", StringComparison.OrdinalIgnoreCase) >= 0 || nome.IndexOf("ASUS", StringComparison.Ordinal) >= 0 || nome.IndexOf("ROG", StringComparison.Ordinal) >= 0)
                            if (!l.Contains(nome)) l.Add(nome);
                    }
                }
            }
            catch { }
            // Empty if schtasks could not run, which Controlla reports as no ASUS tasks.
            return l;
        }

        // true = messo, false = niente da fare o serve il permesso
        public static bool ImpostaBlocco(bool blocca)
        {
            // Blocking adds DWORD 1, and unblocking deletes the value rather than writing 0.
            string a = blocca
                ? "add \"HKLM\\" + SM + "\" /v DisableWpbtExecution /t REG_DWORD /d 1 /f"
                : "delete \"HKLM\\" + SM + "\" /v DisableWpbtExecution /f";
            try
            {
                ProcessStartInfo i = new ProcessStartInfo("reg.exe", a) { Verb = "runas", UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden };
                using (Process p = Process.Start(i)) p.WaitForExit(15000);
                // Success is judged by reading the value again, not by reg.exe's exit code.
                // Unblocking when the value is already absent therefore returns true.
                return Bloccato() == blocca;
            }
            catch { return false; }
        }
    }
}
