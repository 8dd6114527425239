using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace IoLEDControl
{
    public static class Rimozione
    {
        // %AppData%\IoLEDControl: impostazioni, prove, tracce e script di rimozione.
        public static string Cartella()
        {
            string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IoLEDControl");
            Directory.CreateDirectory(d);
            return d;
        }
    }

    // Un programma delle luci che si toglie tutto insieme: programmi, servizi, app e cartelle.
    public class Gruppo
    {
        public string Nome, Spiega;
        internal string[] Processi, Servizi, Cartelle;
        string pacchetto, chiave;
        public static bool SoloScript;

        internal Gruppo(string nome, string chiave, string pacchetto, string[] processi, string[] servizi, string[] cartelle)
        { Nome = nome; this.chiave = chiave; this.pacchetto = pacchetto; Processi = processi; Servizi = servizi; Cartelle = cartelle; }

        public static Gruppo Asus()
        {
            return new Gruppo("ASUS Armoury Crate", "asus", "ArmouryCrate",
                new[] { "ArmouryCrate", "ArmouryCrate.UserSessionHelper", "ArmouryCrateControlInterface", "ArmourySocketServer", "ArmourySwAgent", "LightingService", "asComSvc" },
                new[] { "ArmouryCrateService", "ArmouryCrateControlInterface", "LightingService", "asComSvc" },
                new[] { @"C:\Program Files\ASUS\ARMOURY CRATE Lite Service", @"C:\Program Files\ASUS\ArmouryDevice", @"C:\Program Files (x86)\ASUS\ArmouryDevice", @"C:\ProgramData\ASUS\ARMOURY CRATE Diagnosis" })
            { Spiega = "Tolgo Armoury Crate di ASUS: chiudo i suoi programmi, fermo e cancello i suoi servizi, tolgo l'app e le sue cartelle. Le luci poi le comanda solo Yo PC Control." };
        }

        public static Gruppo Razer()
        {
            return new Gruppo("Razer Synapse", "razer", null,
                new[] { "Razer Synapse", "Razer Synapse 3", "Razer Synapse Service", "Razer Synapse Service Process", "RazerCentralService", "Razer Central" },
                new[] { "Razer Synapse Service", "RzActionSvc", "Razer Chroma SDK Service", "Razer Central Service" },
                new[] { @"C:\Program Files (x86)\Razer", @"C:\ProgramData\Razer" })
            { Spiega = "Tolgo Razer Synapse: chiudo i suoi programmi, fermo e cancello i suoi servizi e tolgo le sue cartelle. Serve solo con mouse e tastiere Razer." };
        }

        // Valore Start del servizio; -1 se non c'e.
        internal static int Avvio(string servizio)
        {
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + servizio))
                    return k == null ? -1 : Convert.ToInt32(k.GetValue("Start", 4));
            }
            catch { return -1; }
        }

        internal List<Process> Accesi()
        {
            List<Process> l = new List<Process>();
            try { foreach (Process p in Process.GetProcesses()) if (Processi.Any(n => n.Equals(p.ProcessName, StringComparison.OrdinalIgnoreCase))) l.Add(p); } catch { }
            return l;
        }

        // Cosa c'e adesso su questo PC, una riga per cosa.
        public List<string> Elenco()
        {
            List<string> l = new List<string>();
            foreach (Process p in Accesi()) l.Add("programma acceso " + p.ProcessName);
            foreach (string s in Servizi) if (Avvio(s) >= 0) l.Add("servizio " + s);
            if (pacchetto != null)
                try { foreach (string d in Directory.GetDirectories(@"C:\Program Files\WindowsApps", "*" + pacchetto + "*")) l.Add("app " + Path.GetFileName(d)); } catch { }
            foreach (string d in Cartelle) try { if (Directory.Exists(d)) l.Add("cartella " + d); } catch { }
            return l.Distinct().ToList();
        }

        public bool CeQualcosa() { return Elenco().Count > 0; }

        static string Lista(IEnumerable<string> v) { return "@(" + string.Join(", ", v.Select(x => "'" + x.Replace("'", "''") + "'")) + ")"; }

        string Script()
        {
            StringBuilder s = new StringBuilder();
            s.AppendLine("# Yo PC Control: toglie " + Nome);
            s.AppendLine("# Trovato su questo PC:");
            foreach (string x in Elenco()) s.AppendLine("#   " + x);
            s.AppendLine("$ErrorActionPreference = 'SilentlyContinue'");
            s.AppendLine("Write-Host 'Tolgo " + Nome + "...' -ForegroundColor Cyan");
            s.AppendLine("foreach ($p in " + Lista(Processi) + ") { Get-Process -Name $p | Stop-Process -Force }");
            s.AppendLine("foreach ($s in " + Lista(Servizi) + ") { Stop-Service -Name $s -Force; sc.exe delete $s | Out-Null }");
            if (pacchetto != null)
            {
                s.AppendLine("Get-AppxPackage -AllUsers -Name '*" + pacchetto + "*' | Remove-AppxPackage -AllUsers");
                s.AppendLine("Get-AppxProvisionedPackage -Online | Where-Object { $_.DisplayName -like '*" + pacchetto + "*' } | Remove-AppxProvisionedPackage -Online");
            }
            s.AppendLine("foreach ($c in " + Lista(Cartelle) + ") { Remove-Item -LiteralPath $c -Recurse -Force }");
            s.AppendLine("Write-Host 'Fatto. Riavvia il PC.' -ForegroundColor Green");
            s.AppendLine("Read-Host 'Premi Invio per chiudere'");
            return s.ToString();
        }

        // Scrive lo script in Rimozione.Cartella() e, se non SoloScript, lo lancia come amministratore.
        public bool Avvia()
        {
            string file = Path.Combine(Rimozione.Cartella(), "togli_" + chiave + ".ps1");
            try { File.WriteAllText(file, Script(), Encoding.UTF8); } catch { return false; }
            if (SoloScript) return true;
            try
            {
                // Se l'utente rifiuta il permesso, Process.Start lancia un'eccezione.
                Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -File \"" + file + "\"") { Verb = "runas", UseShellExecute = true });
                return true;
            }
            catch { return false; }
        }
    }
}
