/*
 * Tracks a time-limited trial and a per-machine unlock. Carica derives a machine id, reads up to
 * three stored copies of the state (two files and one registry value), keeps those for this id,
 * checks their seals and merges them into a start time, a last-seen time and the seconds used.
 * Salva writes the current state back to all three places. Conta adds usage during the trial.
 * Controlla and Attiva ask the server and store a returned signature only if FirmaValida verifies
 * it for this app and machine. Pc and the stored state are set by Carica, so it runs before the
 * other members.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace IoLEDControl
{
    // Prova + licenza a vita legata al PC. Prova vera (7200 secondi di uso), poi si compra.
    // Sblocco a vita = firma del server sul codice macchina.
    public static class Licenza
    {
        public const int OreProva = 2;
        /// <summary>
        /// With OreProva at 2, this gives 7200 seconds.
        /// </summary>
        const long SecondiProva = OreProva * 3600L;
        public const string Prezzo = "4,99 €";
        public const string LinkPagamento = "https://buy.stripe.com/PAYMENT_LINK_ID";
        const string Api = "https://licenze.example/api/yopccontrol/";
        // Chiavi pubbliche per controllare le firme delle licenze.
        static readonly string[] ChiaviPubbliche = { "PUBLIC_KEY_BASE64" };
        const string Reg = @"Software\ElraRex\YoPCControl";
        static string firma; static DateTime visto; static long usati;
        public static string Pc { get; private set; }
        public static bool Sbloccata { get; private set; }
        public static DateTime Inizio { get; private set; }
        public static bool ProvaFinita { get { return !Sbloccata && usati >= SecondiProva; } }
        public static bool PuoUsare { get { return Sbloccata || !ProvaFinita; } }
        /// <summary>
        /// Rounds up to whole minutes: with 7141 seconds used, 59 remain and (59+59)/60 gives 1. It
        /// is never negative.
        /// </summary>
        public static int MinutiRimasti { get { return (int)Math.Max(0, (SecondiProva - usati + 59) / 60); } }
        /// <summary>
        /// Each addition is saved at once. Nothing is added once the program is unlocked or the
        /// trial is over.
        /// </summary>
        public static void Conta(int secondi) { if (Sbloccata || ProvaFinita) return; usati += secondi; Salva(); }

        static string Cartella1 { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IoLEDControl", "licenza.dat"); } }
        static string Cartella2 { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElraRex", "yopccontrol-licenza.dat"); } }

        /// <summary>
        /// Uses the machine GUID from the 64-bit registry view, or machine name plus user name if
        /// it is missing. The result is hashed with SHA-256 and the first 32 lowercase hex
        /// characters are kept.
        /// </summary>
        static string IdPc()
        {
            string g = "";
            try { using (RegistryKey r = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) { g = "" + r.GetValue("MachineGuid"); } } catch { }
            if (g == "") g = Environment.MachineName + "|" + Environment.UserName;
            using (SHA256 s = SHA256.Create())
                return BitConverter.ToString(s.ComputeHash(Encoding.UTF8.GetBytes("yopccontrol|" + g.ToLowerInvariant()))).Replace("-", "").ToLowerInvariant().Substring(0, 32);
        }

        // Sigillo: chiave derivata dall'ID PC (nessun segreto nel file).
        static string Sigillo(string pc, long inizio, long visto)
        {
            // An HMAC-SHA256 keyed by a string built around the reversed machine id, computed over
            // "pc|inizio|visto" and cut to 24 hex characters.
            string sale = "Yo" + new string(pc.Reverse().ToArray()) + "PcC7"; string h;
            using (HMACSHA256 t = new HMACSHA256(Encoding.UTF8.GetBytes(sale)))
                h = BitConverter.ToString(t.ComputeHash(Encoding.UTF8.GetBytes(pc + "|" + inizio + "|" + visto))).Replace("-", "").ToLowerInvariant().Substring(0, 24);
            return h;
        }
        // Volti nuovi: il sigillo ci infila dentro il tempo usato (usati*7 sommato al visto).
        static string Sigillo(string pc, long inizio, long visto, long usati) { return Sigillo(pc, inizio, visto + 7 * usati); }

        /// <summary>
        /// One stored record. nuova marks the six-line format, which carries usati and is sealed
        /// with the four-argument Sigillo.
        /// </summary>
        class Copia { public string pc; public long inizio, visto; public string h, firma; public long usati; public bool nuova; }
        /// <summary>
        /// Six lines; a null signature is written as an empty line.
        /// </summary>
        static string Scrivi(Copia c) { return string.Join("\n", new[] { c.pc, "" + c.inizio, "" + c.visto, c.h, c.firma ?? "", "" + c.usati }); }
        static Copia Leggi(string t)
        {
            try
            {
                // Fewer than four lines or an unparsable number gives null. A missing fifth line
                // gives an empty signature.
                string[] r = t.Replace("\r", "").Split('\n'); Copia c = new Copia { pc = r[0], inizio = long.Parse(r[1]), visto = long.Parse(r[2]), h = r[3], firma = r.Length > 4 ? r[4] : "" };
                // A non-empty sixth line marks the new format; otherwise usati stays 0 and the old
                // three-argument seal is checked.
                if (r.Length > 5 && r[5] != "") { c.usati = long.Parse(r[5]); c.nuova = true; }
                return c;
            } catch { return null; }
        }
        static bool Buona(Copia c) { return c.h == (c.nuova ? Sigillo(c.pc, c.inizio, c.visto, c.usati) : Sigillo(c.pc, c.inizio, c.visto)); }
        public static void Carica()
        {
            Pc = IdPc();
            List<Copia> tutti = new List<Copia>();
            string[] p1 = { Cartella1, Cartella2 };
            // Each file holds base64 of UTF-8 text. Missing or unreadable files are skipped.
            foreach (string p in p1) try { if (File.Exists(p)) { Copia c = Leggi(Encoding.UTF8.GetString(Convert.FromBase64String(File.ReadAllText(p)))); if (c != null) tutti.Add(c); } } catch { }
            try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Reg)) if (k != null) { Copia c = Leggi(Encoding.UTF8.GetString(Convert.FromBase64String("" + k.GetValue("s")))); if (c != null) tutti.Add(c); } } catch { }
            // Copies that belong to a different machine id are ignored.
            List<Copia> miei = tutti.Where(c => c.pc == Pc).ToList(); DateTime adesso = DateTime.UtcNow;
            if (miei.Count == 0) { Inizio = adesso; visto = adesso; usati = 0; } // primo avvio: prova piena
            else
            {
                // If any copy for this machine fails its seal, the trial counts as fully used.
                // Otherwise the earliest start, the latest last-seen time and the largest usage
                // are taken.
                List<Copia> buoni = miei.Where(Buona).ToList();
                if (buoni.Count < miei.Count || buoni.Count == 0) { Inizio = adesso; visto = adesso; usati = SecondiProva; } // fallisce il sigillo: prova finita, niente reset
                else { Inizio = new DateTime(buoni.Min(c => c.inizio), DateTimeKind.Utc); visto = new DateTime(buoni.Max(c => c.visto), DateTimeKind.Utc); usati = buoni.Max(c => c.usati); }
            }
            // Takes the first copy whose signature verifies for this machine, or null if none
            // does.
            firma = miei.Select(c => c.firma).FirstOrDefault(x => FirmaValida(x, Pc));
            Salva();
        }
        static void Salva()
        {
            // Unlock status is recomputed from the signature on every save.
            Sbloccata = FirmaValida(firma, Pc);
            if (DateTime.UtcNow > visto) visto = DateTime.UtcNow; // mai indietro rispetto all'ultimo avvio
            Copia c = new Copia { pc = Pc, inizio = Inizio.Ticks, visto = visto.Ticks, firma = firma, usati = usati, nuova = true };
            // The seal always covers the values being written and uses the new format.
            c.h = Sigillo(c.pc, c.inizio, c.visto, c.usati); string b = Convert.ToBase64String(Encoding.UTF8.GetBytes(Scrivi(c)));
            string[] p1 = { Cartella1, Cartella2 };
            // A failure at one location is ignored and the other locations are still written.
            foreach (string p in p1) try { Directory.CreateDirectory(Path.GetDirectoryName(p)); File.WriteAllText(p, b); } catch { }
            try { using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Reg)) k.SetValue("s", b); } catch { }
        }

        /// <summary>
        /// Turns base64url into standard base64 and pads it; for example a 22-character string gets
        /// "==".
        /// </summary>
        static byte[] B64Url(string s) { s = s.Replace('-', '+').Replace('_', '/'); while (s.Length % 4 != 0) s += "="; return Convert.FromBase64String(s); }
        // Firma ECDSA sul payload, app+pc legati.
        public static bool FirmaValida(string f, string pc)
        {
            // Expects the form "payload.signature".
            if (string.IsNullOrEmpty(f) || f.IndexOf('.') < 0 || ChiaviPubbliche.Length == 0) return false;
            try
            {
                string[] x = f.Split('.'); byte[] dati = B64Url(x[0]), sig = B64Url(x[1]); string json = Encoding.UTF8.GetString(dati);
                // The payload's app and pc fields must match before any signature check is tried.
                if (Campo(json, "app") != "yopccontrol" || Campo(json, "pc") != pc) return false;
                foreach (string ch in ChiaviPubbliche)
                {
                    // Builds a 72-byte public key blob: a 4-byte header value, the key length 32,
                    // then 64 key bytes copied from byte 1 of the decoded key. A key shorter than
                    // 65 bytes throws, and the method returns false.
                    byte[] p = Convert.FromBase64String(ch); byte[] blob = new byte[72];
                    BitConverter.GetBytes(827540293).CopyTo(blob, 0); BitConverter.GetBytes(32).CopyTo(blob, 4);
                    Array.Copy(p, 1, blob, 8, 64);
                    // Any one key that verifies the payload is enough.
                    using (CngKey k = CngKey.Import(blob, CngKeyBlobFormat.EccPublicBlob))
                    using (ECDsaCng e = new ECDsaCng(k)) { e.HashAlgorithm = CngAlgorithm.Sha256; if (e.VerifyData(dati, sig)) return true; }
                }
            } catch { }
            return false;
        }
        /// <summary>
        /// Matches only quoted string values and returns the first match. Boolean fields such as
        /// sbloccata are therefore tested with Contains instead.
        /// </summary>
        static string Campo(string json, string nome) { Match m = Regex.Match(json, "\"" + nome + "\"\\s*:\\s*\"([^\"]*)\""); return m.Success ? m.Groups[1].Value : null; }
        static string Chiedi(string percorso, string corpo)
        {
            // Adds TLS 1.2 to the enabled protocols without removing the others.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // A null body sends a GET. Otherwise the body is POSTed as JSON.
            // YOPCCONTROL_API, se impostata, prende il posto di Api.
            string api = Environment.GetEnvironmentVariable("YOPCCONTROL_API") ?? Api;
            using (WebClient c = new WebClient()) { c.Encoding = Encoding.UTF8; c.Headers[HttpRequestHeader.UserAgent] = "YoPCControl"; if (corpo == null) return c.DownloadString(api + percorso); c.Headers[HttpRequestHeader.ContentType] = "application/json"; return c.UploadString(api + percorso, corpo); }
        }
        public static void Controlla()
        {
            // No request is made once unlocked.
            if (Sbloccata) return;
            try
            {
                string r = Chiedi("stato?pc=" + Pc + (ProvaFinita ? "&finita=1" : ""), null); string f = Campo(r, "firma");
                // Unlocks only with a verified signature. Otherwise, a server report that the
                // trial is over ends the local trial. Network or parsing errors change nothing.
                if (r.Contains("\"sbloccata\":true") && FirmaValida(f, Pc)) { firma = f; Salva(); }
                else if (r.Contains("\"provaFinita\":true") && !ProvaFinita) { usati = SecondiProva; Salva(); }
            }
            catch { }
        }
        public static string Attiva(string codice)
        {
            try
            {
                // Keeps only letters, digits and hyphens in the code before placing it in the
                // JSON.
                string r = Chiedi("attiva", "{\"pc\":\"" + Pc + "\",\"codice\":\"" + Regex.Replace(codice ?? "", "[^A-Za-z0-9-]", "") + "\"}"); string f = Campo(r, "firma");
                if (r.Contains("\"ok\":true") && FirmaValida(f, Pc)) { firma = f; Salva(); return "Sbloccato! Grazie."; }
                // A reply containing "troppi" gives the three-PC message; any other failure gives
                // the invalid-code message.
                return r.Contains("troppi") ? "Questo codice è già usato su 3 PC." : "Codice non valido.";
            }
            catch { return "Non riesco a collegarmi a licenze.example. Controlla internet."; }
        }
        /// <summary>
        /// Opens the payment page with the machine id as the reference; errors are ignored.
        /// </summary>
        public static void Compra() { try { Process.Start(LinkPagamento + "?client_reference_id=" + Pc + "&locale=auto"); } catch { } }
        /// <summary>
        /// Example: 125 minutes left gives "Prova: 2 h 5 min rimasti", and 45 gives "Prova: 45 min
        /// rimasti".
        /// </summary>
        public static string Stato() { if (Sbloccata) return "Versione completa"; if (ProvaFinita) return "Prova finita"; int m = MinutiRimasti; return "Prova: " + (m >= 60 ? (m / 60) + " h " + (m % 60) + " min" : m + " min") + " rimasti"; }
    }
}
