/*
 * Lists the programs that start with Windows, from three Run registry keys (per user, per machine,
 * 32-bit per machine) and the per-user and all-users Startup folders. Each entry gets its on/off
 * state from the matching StartupApproved subkey. Each entry also gets a verdict and an
 * explanation from a name-matching table. Elenco collects everything, Valuta grades each entry,
 * and the list is sorted by verdict and then by name. Imposta switches an entry by writing a
 * 12-byte block into StartupApproved, using ChiaveApproved and NomeValore to find the subkey and
 * the value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace IoLEDControl
{
    /// <summary>
    /// One startup entry, filled by Leggi or Cartella, graded by Valuta and updated by Imposta.
    /// </summary>
    public class VoceAvvio
    {
        public string Nome;
        public string Comando;
        public string Dove;
        public bool Acceso;
        public bool Macchina;            // per tutti, non solo te
        /// <summary>
        /// Subkey under StartupApproved that holds this entry's state: "Run" or "Run32" for
        /// registry entries, "StartupFolder" for files in the Startup folders.
        /// </summary>
        public string ChiaveApproved;
        /// <summary>
        /// Exact value name that Imposta writes: the untrimmed registry value name, or the file
        /// name with its extension. Nome is only the display form.
        /// </summary>
        public string NomeValore;
        public Giudizio Giudizio;
        public string Spiega;
    }

    public static class Avvio
    {
        const string RUN = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string APP = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

        /// <summary>
        /// Each row is {text to find, code, explanation}. "S" becomes Sicuro, "L" becomes Lascia,
        /// and any other code becomes NonToccare. The first matching row wins, so "NVIDIA
        /// Broadcast" must stay above "NVIDIA" and "RZTHX" above "Rz". Matching is a
        /// case-insensitive substring test on name plus command, so a short key such as "HP"
        /// matches any text that contains those letters.
        /// </summary>
        static readonly string[][] Regole = {
            new[]{"SecurityHealth","N","Icona della sicurezza di Windows (antivirus). Non toccare."},
            new[]{"WindowsDefender","N","Antivirus di Windows. Non toccare."},
            new[]{"Yo PC Control","L","Questo programma."},
            new[]{"RtkAud","L","Audio Realtek: senza, le cuffie e le casse possono non cambiare da sole. Meglio lasciare."},
            new[]{"Realtek","L","Driver audio Realtek. Meglio lasciare."},
            new[]{"NvBackend","L","Parte del driver NVIDIA. Meglio lasciare."},
            new[]{"NVIDIA Broadcast","S","Toglie il rumore al microfono e gli effetti webcam. Aprilo quando fai una diretta."},
            new[]{"NVIDIA","L","Parte del driver NVIDIA. Meglio lasciare."},
            new[]{"AMD","L","Parte del driver AMD. Meglio lasciare."},
            new[]{"Radeon","L","Parte del driver AMD. Meglio lasciare."},
            new[]{"RZTHX","S","Audio THX di Razer: senza prodotti Razer non serve."},
            new[]{"Razer","S","Programmi Razer: servono solo con mouse/tastiere Razer."},
            new[]{"Rz","S","Programmi Razer: servono solo con mouse/tastiere Razer."},
            new[]{"OneDrive","S","Copia i file su internet (Microsoft). Si apre da solo quando lo usi."},
            new[]{"Teams","S","Chat di Microsoft. Aprila quando ti serve."},
            new[]{"Discord","S","Chat. Se lo usi sempre puoi lasciarlo, altrimenti aprilo tu."},
            new[]{"Steam","S","Negozio giochi. Si apre da solo quando lanci un gioco Steam."},
            new[]{"Epic","S","Negozio giochi Epic. Aprilo quando giochi."},
            new[]{"Riot","S","Client dei giochi Riot. Aprilo quando giochi."},
            new[]{"BlueStacks","S","Servizi di BlueStacks. Partono comunque quando apri BlueStacks."},
            new[]{"NordVPN","S","VPN. Aprila quando ti serve."},
            new[]{"Spotify","S","Musica. Aprilo quando ti serve."},
            new[]{"Skype","S","Chiamate. Aprilo quando ti serve."},
            new[]{"Ubisoft","S","Negozio giochi Ubisoft."},
            new[]{"EADM","S","Negozio giochi EA."},
            new[]{"Origin","S","Negozio giochi EA."},
            new[]{"Battle.net","S","Negozio giochi Blizzard."},
            new[]{"GOG","S","Negozio giochi GOG."},
            new[]{"Rockstar","S","Launcher Rockstar."},
            new[]{"Paradox","S","Launcher Paradox."},
            new[]{"Wand","S","Trucchi per i giochi (WeMod)."},
            new[]{"WeMod","S","Trucchi per i giochi."},
            new[]{"Overwolf","S","Aggiunte per i giochi."},
            new[]{"Medal","S","Registrazione clip."},
            new[]{"Streamlabs","S","Programma per le dirette."},
            new[]{"TikTok","S","Programma per le dirette TikTok."},
            new[]{"WhatsApp","S","Chat. Aprila quando ti serve."},
            new[]{"Telegram","S","Chat. Aprila quando ti serve."},
            new[]{"Zoom","S","Videochiamate."},
            new[]{"MicrosoftEdge","S","Fa partire Edge in anticipo. Non serve."},
            new[]{"Edge","S","Fa partire Edge in anticipo. Non serve."},
            new[]{"GoogleUpdate","S","Aggiornamenti di Google: Chrome si aggiorna comunque."},
            new[]{"Adobe","S","Aggiornamenti Adobe."},
            new[]{"CCleaner","S","Pulizia che gira sempre: non serve."},
            new[]{"uTorrent","S","Download torrent."},
            new[]{"Malwarebytes","S","Secondo antivirus: Windows ne ha gia uno."},
            new[]{"Armoury","S","ASUS Armoury Crate: le luci le fa questo programma."},
            new[]{"Wallpaper","S","Sfondi animati."},
            new[]{"Logitech","L","Programma di mouse/tastiera Logitech: senza, alcuni tasti speciali non vanno."},
            new[]{"Corsair","L","Programma Corsair: senza, alcuni tasti speciali non vanno."},
            new[]{"HP","L","Stampante HP: meglio lasciare se la usi."},
        };

        /// <summary>
        /// Per-user sources are read before machine sources, but the final sort discards that
        /// order.
        /// </summary>
        public static List<VoceAvvio> Elenco()
        {
            List<VoceAvvio> lista = new List<VoceAvvio>();
            Leggi(lista, Registry.CurrentUser,  RUN, "Run", false);
            Leggi(lista, Registry.LocalMachine, RUN, "Run", true);
            Leggi(lista, Registry.LocalMachine, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", "Run32", true);
            Cartella(lista, Environment.GetFolderPath(Environment.SpecialFolder.Startup), false);
            Cartella(lista, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), true);
            foreach (VoceAvvio v in lista) Valuta(v);
            // OrderBy uses the Giudizio enum's underlying values, then Nome alphabetically within
            // each verdict.
            return lista.OrderBy(v => v.Giudizio).ThenBy(v => v.Nome).ToList();
        }

        /// <summary>
        /// Adds one entry per named value under the key. A missing key adds nothing, and any
        /// exception is swallowed, so an unreadable key also adds nothing.
        /// </summary>
        static void Leggi(List<VoceAvvio> r, RegistryKey radice, string percorso, string tipo, bool macchina)
        {
            try
            {
                using (RegistryKey k = radice.OpenSubKey(percorso)) { if (k == null) return;
                    // The unnamed default value comes back as "" and is skipped.
                    foreach (string n in k.GetValueNames()) { if (n == "") continue;
                        // Concatenating with "" turns a null value into an empty command and any
                        // non-string value into its text form.
                        VoceAvvio v = new VoceAvvio{ Nome = n.Trim(), NomeValore = n, Comando = "" + k.GetValue(n), Macchina = macchina, ChiaveApproved = tipo, Dove = macchina ? "per tutti" : "per te" };
                        // The on/off state is read from the same hive as the Run key, under
                        // StartupApproved plus tipo.
                        v.Acceso = Acceso(radice, tipo, n);
                        r.Add(v); } }
            }
            catch { }
        }

        /// <summary>
        /// Treats each file in the folder as a startup entry, with its full path as the command.
        /// desktop.ini is skipped.
        /// </summary>
        static void Cartella(List<VoceAvvio> r, string dir, bool macchina)
        {
            try
            {
                if (!Directory.Exists(dir)) return;
                foreach (string f in Directory.GetFiles(dir))
                {
                    string nome = Path.GetFileName(f);
                    if (nome.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                    VoceAvvio v = new VoceAvvio{ Nome = Path.GetFileNameWithoutExtension(f), NomeValore = nome, Comando = f, Macchina = macchina, ChiaveApproved = "StartupFolder", Dove = "cartella Esecuzione automatica" };
                    // Folder entries share the "StartupFolder" subkey and are looked up by file
                    // name with extension, in HKLM for the all-users folder and in HKCU otherwise.
                    v.Acceso = Acceso(macchina ? Registry.LocalMachine : Registry.CurrentUser, "StartupFolder", nome);
                    r.Add(v);
                }
            }
            catch { }
        }

        // primo byte pari = acceso, dispari = spento
        static bool Acceso(RegistryKey radice, string tipo, string nome)
        {
            // A missing subkey, a missing or non-binary value, an empty array or any error all
            // count as on, so only an explicit odd first byte marks an entry off.
            try
            {
                using (RegistryKey k = radice.OpenSubKey(APP + tipo))
                {
                    byte[] v = k == null ? null : k.GetValue(nome) as byte[];
                    // Example: a block starting 03 gives 3 & 1 = 1, so off; a block starting 02
                    // gives 0, so on.
                    return v == null || v.Length == 0 || (v[0] & 1) == 0;
                }
            }
            catch { return true; }
        }

        // scrive, oppure chiede il permesso per le voci di tutti
        public static bool Imposta(VoceAvvio v, bool acceso)
        {
            // First byte 2 (even) means on and 3 (odd) means off, matching the parity rule in
            // Acceso.
            byte[] blocco = new byte[12];
            blocco[0] = acceso ? (byte)2 : (byte)3;
            // Only when switching off, bytes 4 to 11 receive the current UTC FILETIME. An enabling
            // block keeps those bytes zero.
            if (!acceso) Array.Copy(BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()), 0, blocco, 4, 8);

            // Per-user entries are written directly under HKCU, creating the subkey if it is
            // missing. v.Acceso changes only after the write succeeds.
            if (!v.Macchina)
            {
                try { using (RegistryKey k = Registry.CurrentUser.CreateSubKey(APP + v.ChiaveApproved))
                        k.SetValue(v.NomeValore, blocco, RegistryValueKind.Binary);
                    v.Acceso = acceso; return true; }
                catch { return false; }
            }

            try
            {
                // The names are placed inside quotes on the reg.exe command line, so a name
                // containing a quote is refused instead of written.
                if (v.NomeValore.IndexOf('"') >= 0 || v.ChiaveApproved.IndexOf('"') >= 0) return false;
                // Produces 24 hex digits with no dashes, for example "03" followed by the
                // timestamp bytes, which is the form reg.exe's /d expects for REG_BINARY.
                string esa = BitConverter.ToString(blocco).Replace("-", "");
                ProcessStartInfo i = new ProcessStartInfo("reg.exe",
                    "add \"HKLM\\" + APP + v.ChiaveApproved
                    + "\" /v \"" + v.NomeValore + "\" /t REG_BINARY /d " + esa + " /f");
                // The "runas" verb needs UseShellExecute and shows the elevation prompt. If the
                // user refuses, Process.Start throws and the method returns false.
                i.Verb = "runas"; i.UseShellExecute = true; i.WindowStyle = ProcessWindowStyle.Hidden;
                // If reg.exe has not exited within 15 s, reading ExitCode throws, and that also
                // ends in false.
                using (Process p = Process.Start(i)) { p.WaitForExit(15000); if (p.ExitCode != 0) return false; }
                v.Acceso = acceso; return true;
            }
            catch { return false; }
        }

        static void Valuta(VoceAvvio v)
        {
            // The name and the command are searched together, so a rule can match through either
            // one.
            string testo = v.Nome + " " + v.Comando;
            foreach (string[] r in Regole)
                if (testo.IndexOf(r[0], StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    v.Giudizio = r[1] == "S" ? Giudizio.Sicuro : r[1] == "L" ? Giudizio.Lascia : Giudizio.NonToccare;
                    v.Spiega = r[2]; break;
                }
            // No rule matched.
            if (v.Spiega == null) { v.Giudizio = Giudizio.Sconosciuto; v.Spiega = "Non lo conosco: spegnilo solo se sai cos'è."; }
            // This check runs last, so a missing program overrides every verdict, including
            // NonToccare.
            if (!FileEsiste(v)) { v.Giudizio = Giudizio.Sicuro; v.Spiega = "Il programma è già stato cancellato: è una voce vuota, spegnila pure."; }
        }

        /// <summary>
        /// Pulls the executable path out of the command. Quoted commands use the text between the
        /// first two quotes: "\"C:\P\a.exe\" -m" gives C:\P\a.exe. Unquoted commands are cut after
        /// the first ".exe": C:\x\b.exe /s gives C:\x\b.exe. With no ".exe" the whole command is
        /// used.
        /// </summary>
        public static bool FileEsiste(VoceAvvio v)
        {
            string c = v.Comando.Trim(), f;
            if (c.StartsWith("\"")) { int j = c.IndexOf('"', 1); f = j > 0 ? c.Substring(1, j - 1) : c.Trim('"'); }
            else { int j = c.IndexOf(".exe", StringComparison.OrdinalIgnoreCase); f = j > 0 ? c.Substring(0, j + 4) : c; }
            f = Environment.ExpandEnvironmentVariables(f);
            // A path with no backslash is not searched for and counts as present.
            if (!f.Contains("\\")) return true;
            // An invalid path or a lookup error counts as present, so such entries are never
            // marked as leftovers.
            try { return File.Exists(f); } catch { return true; }
        }
    }
}
