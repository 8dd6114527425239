/*
 * Finds the supported LED peripherals in a list of enumerated HID entries and gives each one a
 * common interface to set a colour at a brightness or to turn it off. Trova passes each device
 * class's Apri to Prova, which treats any exception as "not found" and logs the outcome. Each Apri
 * uses ApriPrimo with a vendor, product and interface predicate, then wraps the opened handle in a
 * subclass that owns it until Dispose. Colore and Spegni build device-specific reports and AND
 * together the result of every write, so one failed report gives false but the remaining reports
 * are still sent. AuraScheda only works after its capability query has succeeded when it is
 * opened; the other devices are usable as soon as they open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace IoLEDControl
{
    // Un dispositivo LED da pilotare.
    public abstract class LedDevice : IDisposable
    {
        public string Nome;     // come compare nell'elenco
        public string Nota;     // dettaglio, tipo "1 presa ARGB, 8 led sulla scheda"
        /// <summary>
        /// Owned by the device. Dispose releases it and sets it to null, after which every
        /// subclass's Colore and Spegni return false.
        /// </summary>
        protected HidDevice hid;

        public abstract bool Colore(Color c, int luce);
        public abstract bool Spegni();

        public virtual void Dispose()
        {
            // Errors on release are swallowed and the field is cleared, so a second Dispose does
            // nothing.
            if (hid != null) { try { hid.Dispose(); } catch { } hid = null; }
        }

        /// <summary>
        /// Clamps brightness to 0..100; for example 150 becomes 100 and -5 becomes 0.
        /// </summary>
        protected static int Limita(int luce)
        {
            if (luce < 0) return 0;
            if (luce > 100) return 100;
            return luce;
        }

        /// <summary>
        /// Multiplies before dividing so integer truncation happens only once. For example, value
        /// 255 at brightness 33 gives 8415 / 100 = 84, and value 200 at 50 gives 100.
        /// </summary>
        protected static byte Scala(int valore, int luce) { return (byte)(valore * Limita(luce) / 100); }
        /// <summary>
        /// Blocks the calling thread; the device classes use it to pace consecutive reports.
        /// </summary>
        protected static void Aspetta(int ms) { Thread.Sleep(ms); }

        // Prova a trovare ogni LED noto tra i dispositivi HID elencati.
        public static List<LedDevice> Trova(List<HidInfo> tutti, List<string> log)
        {
            // Null arguments are replaced so the probes never see null. A null log means the
            // messages go to a list the caller never receives.
            List<LedDevice> trovati = new List<LedDevice>();
            if (tutti == null) tutti = new List<HidInfo>();
            if (log == null) log = new List<string>();

            // The order of these calls is the order of the returned list. Each probe is
            // independent, so a failure does not stop the later ones.
            Prova(trovati, log, "Scheda madre ASUS (Aura)", delegate { return AuraScheda.Apri(tutti); });
            Prova(trovati, log, "Tastiera MSI Vigor GK30", delegate { return MsiGK30.Apri(tutti); });
            Prova(trovati, log, "Microfono HyperX QuadCast S", delegate { return QuadCastS.Apri(tutti); });
            Prova(trovati, log, "Mouse ASUS ROG Gladius III", delegate { return Gladius3.Apri(tutti); });
            return trovati;
        }

        delegate LedDevice Apertura();
        static void Prova(List<LedDevice> trovati, List<string> log, string nome, Apertura apri)
        {
            LedDevice d = null;
            try { d = apri(); } catch { d = null; }
            // A found device logs its own Nome and Nota; a missing one logs the label passed in.
            if (d != null) { trovati.Add(d); log.Add(d.Nome + ": trovato - " + d.Nota); }
            else log.Add(nome + ": non trovato");
        }

        // Prende il primo dispositivo che apre tra quelli che rispondono al criterio.
        protected static HidDevice ApriPrimo(List<HidInfo> tutti, Predicate<HidInfo> vaBene)
        {
            foreach (HidInfo d in tutti)
            {
                // Null entries and entries rejected by the predicate are skipped.
                if (d == null || !vaBene(d)) continue;
                HidDevice h = null;
                // If an entry matches but fails to open, the loop moves on, so the first matching
                // interface that actually opens wins.
                try { h = HidDevice.Open(d); } catch { h = null; }
                if (h != null) return h;
            }
            // Reached when nothing matched or nothing that matched could be opened.
            return null;
        }
    }

    // Schede madri ASUS con Aura.
    public class AuraScheda : LedDevice
    {
        /// <summary>
        /// Written into byte 0 of every packet built by Pacchetto.
        /// </summary>
        const byte ID = 0xEC;
        static readonly ushort[] Pids = { 0x19AF, 0x18F3, 0x1939, 0x1AA6, 0x1BED, 0x1867, 0x1872 };
        /// <summary>
        /// Each entry in canali is {first LED index, LED count}. pronta becomes true only at the
        /// end of a successful Prepara.
        /// </summary>
        bool pronta; List<int[]> canali = new List<int[]>(); int ledScheda, preseArgb, preseRgb;

        public static LedDevice Apri(List<HidInfo> tutti)
        {
            HidDevice h = ApriPrimo(tutti, delegate(HidInfo d) { return d.Vid == 0x0B05 && Array.IndexOf(Pids, d.Pid) >= 0 && d.UsagePage == 0xFF72; });
            if (h == null) return null;
            AuraScheda a = new AuraScheda();
            a.Nome = "Scheda madre ASUS (Aura)"; a.hid = h;
            // The device is still returned when preparation fails, so it shows in the list with
            // the note "non risponde", but Colore and Spegni return false.
            try { a.Prepara(); } catch { a.pronta = false; }
            if (!a.pronta) a.Nota = "non risponde";
            return a;
        }

        byte[] Pacchetto(params byte[] dati)
        {
            // Builds a 65-byte report with ID at byte 0 and the data from byte 1; any data beyond
            // 64 bytes is dropped.
            byte[] p = new byte[65]; p[0] = ID;
            for (int i = 0; i < dati.Length && i + 1 < p.Length; i++) p[i + 1] = dati[i];
            return p;
        }

        // Scrive e legge finche non arriva la riga di risposta attesa: si scarta cio che non e.
        byte[] Chiedi(byte comando, byte rispostaAttesa)
        {
            // Drains up to four pending reports with a short 20 ms timeout so that a stale reply
            // is not taken for the answer. It stops at the first empty read.
            for (int i = 0; i < 4; i++) if (hid.Read(20) == null) break; // scarta residui
            if (!hid.Write(Pacchetto(comando))) return null;
            // Waits through up to eight reads of 300 ms each. Replies whose byte 1 is not the
            // expected code are discarded, and an empty read ends the wait at once.
            for (int t = 0; t < 8; t++)
            {
                byte[] r = hid.Read(300);
                if (r == null) return null; // non arriva niente
                if (r.Length > 1 && r[1] == rispostaAttesa) return r;
            }
            return null;
        }

        void Prepara()
        {
            // Versione firmware, solo per curiosita.
            string firmware = null;
            byte[] fw = Chiedi(0x82, 0x02);
            if (fw != null && fw.Length >= 18)
            {
                StringBuilder sb = new StringBuilder();
                // Reads bytes 2 to 17 as text, stopping at the first zero and keeping only
                // printable ASCII characters.
                for (int i = 2; i <= 17; i++) { if (fw[i] == 0) break; if (fw[i] >= 32 && fw[i] < 127) sb.Append((char)fw[i]); }
                if (sb.Length > 0) firmware = sb.ToString();
            }

            byte[] cap = Chiedi(0xB0, 0x30);
            // Without a full 64-byte capability reply, pronta stays false.
            if (cap == null || cap.Length < 64) return;
            // d starts at reply byte 4, so d[0x02] is reply byte 6 and d[0x1B] is reply byte 31.
            byte[] d = new byte[60]; Array.Copy(cap, 4, d, 0, 60);
            preseArgb = d[0x02];
            ledScheda = d[0x1B];
            preseRgb = d[0x1D]; if (preseRgb > ledScheda) preseRgb = 0;

            int start = 0;
            // Example: with ledScheda 8 and preseArgb 2, canali becomes {0,8}, {8,1} and {9,1}.
            // preseRgb adds no channel and appears only in Nota.
            if (ledScheda > 0) { canali.Add(new int[] { start, ledScheda }); start += ledScheda; }
            for (int p = 0; p < preseArgb; p++) { canali.Add(new int[] { start, 1 }); start += 1; }

            // Sent before pronta is set; its result is not checked.
            hid.Write(Pacchetto(0x52, 0x53, 0x00, 0x01));

            List<string> parti = new List<string>();
            if (preseArgb > 0) parti.Add(preseArgb + (preseArgb == 1 ? " presa ARGB" : " prese ARGB"));
            if (ledScheda > 0) parti.Add(ledScheda + " led sulla scheda");
            if (preseRgb > 0) parti.Add(preseRgb + (preseRgb == 1 ? " presa RGB" : " prese RGB"));
            if (parti.Count == 0) parti.Add("nessuna luce dichiarata");
            // For example, this produces "1 presa ARGB, 8 led sulla scheda".
            Nota = string.Join(", ", parti.ToArray());
            if (firmware != null) Nota += " (" + firmware + ")";
            pronta = true;
        }

        bool Effetto(int canale, byte modo)
        {
            // Places the channel index at byte 2 and the mode at byte 5. Colore passes mode 1 and
            // Spegni passes mode 0.
            return hid.Write(Pacchetto(0x35, (byte)canale, 0, 0, modo));
        }

        bool ColoreCanale(int[] canale, byte r, byte g, byte b)
        {
            // Sets one mask bit per LED and writes that LED's RGB at bytes 5+3k to 7+3k. Example:
            // channel {8,1} gives mask 0x0100, so p[2]=0x01, p[3]=0x00, and the colour goes to
            // bytes 29 to 31.
            byte[] p = Pacchetto(0x36);
            int maschera = 0;
            for (int k = canale[0]; k < canale[0] + canale[1]; k++)
            {
                // The mask is sent in 16 bits, so LEDs above index 15 are left out.
                if (k > 15) break;
                maschera |= (1 << k);
                p[5 + 3 * k] = r; p[6 + 3 * k] = g; p[7 + 3 * k] = b;
            }
            // A channel with no LEDs in range sends nothing and counts as success.
            if (maschera == 0) return true;
            p[2] = (byte)(maschera >> 8);
            p[3] = (byte)(maschera & 0xFF);
            p[4] = 0x00;
            return hid.Write(p);
        }

        // 0x3F 0x55: salva le impostazioni.
        bool Salva() { return hid.Write(Pacchetto(0x3F, 0x55)); }

        public override bool Colore(Color c, int luce)
        {
            if (!pronta || hid == null) return false;
            byte r = Scala(c.R, luce), g = Scala(c.G, luce), b = Scala(c.B, luce);
            bool ok = true;
            // For each channel the effect mode is set before the colour; Salva is sent once after
            // all channels. The index i matches the order of canali.
            for (int i = 0; i < canali.Count; i++) { ok &= Effetto(i, 1); ok &= ColoreCanale(canali[i], r, g, b); }
            ok &= Salva();
            return ok;
        }

        public override bool Spegni()
        {
            if (!pronta || hid == null) return false;
            bool ok = true;
            // When turning off, black is written before mode 0, which is the reverse of the order
            // used by Colore.
            for (int i = 0; i < canali.Count; i++) { ok &= ColoreCanale(canali[i], 0, 0, 0); ok &= Effetto(i, 0); }
            ok &= Salva();
            return ok;
        }
    }

    // Tastiera MSI Vigor GK30.
    // Solo 7 colori e 3 livelli di luce: niente RGB libero su questa tastiera.
    public class MsiGK30 : LedDevice
    {
        public static LedDevice Apri(List<HidInfo> tutti)
        {
            // The interface number may be either -1 or 1; usage page and usage must also match.
            HidDevice h = ApriPrimo(tutti, delegate(HidInfo d) { return d.Vid == 0x0DB0 && d.Pid == 0x0B30 && (d.Interface == -1 || d.Interface == 1) && d.UsagePage == 0xFF01 && d.Usage == 0x0001; });
            if (h == null) return null;
            return new MsiGK30 { Nome = "Tastiera MSI Vigor GK30", Nota = "solo 7 colori, 3 livelli di luce", hid = h };
        }

        bool Manda(byte modo, byte colore, byte luce)
        {
            // An 8-byte feature report: report ID 7, then 255, mode, colour index, and the
            // brightness level at byte 6.
            byte[] p = { 7, 255, modo, colore, 0, 0, luce, 0 };
            bool ok = hid.SetFeature(p);
            Aspetta(10); // senza attesa la tastiera non vede il comando successivo
            return ok;
        }

        /// <summary>
        /// Example: (200,120,30) gives max 200 and threshold 100, so red and green count and the
        /// result is 1. Since the largest channel always exceeds half of itself, at least one
        /// channel counts. A dim grey such as (10,10,10) therefore becomes white.
        /// </summary>
        static int ColoreVicino(Color c)
        {
            // Solo 7 colori fissi: un canale conta come acceso solo se supera la meta
            // del canale piu alto.
            int m = Math.Max(c.R, Math.Max(c.G, c.B));
            if (m == 0) return -1; // nero: spento
            int soglia = m / 2;
            bool r = c.R > soglia, g = c.G > soglia, b = c.B > soglia;
            if (r && g && b) return 6; // bianco
            if (r && g) return 1;      // giallo
            if (g && b) return 3;      // azzurro
            if (r && b) return 5;      // viola
            if (g) return 2;           // verde
            if (b) return 4;           // blu
            return 0;                  // rosso
        }

        public override bool Colore(Color c, int luce)
        {
            if (hid == null) return false;
            luce = Limita(luce);
            int n = ColoreVicino(c);
            // A black colour or a brightness of 0 both go through Spegni.
            if (n < 0 || luce == 0) return Spegni();
            // 1 to 33 maps to level 1, 34 to 66 to level 2, and 67 to 100 to level 3; for example
            // 50 maps to level 2.
            byte liv = (byte)(luce <= 33 ? 1 : (luce <= 66 ? 2 : 3));
            // Mode 0x10 carries the colour; Spegni instead sends mode 0 with colour and level set
            // to 0.
            return Manda(0x10, (byte)n, liv);
        }

        public override bool Spegni()
        {
            if (hid == null) return false;
            return Manda(0, 0, 0);
        }
    }

    // HyperX QuadCast S: microfono USB con anello a led sopra e sotto.
    // Il colore resta impostato nel microfono (effetto salvato in memoria).
    public class QuadCastS : LedDevice
    {
        public static LedDevice Apri(List<HidInfo> tutti)
        {
            Predicate<HidInfo> eMic = delegate(HidInfo d)
            {
                // Accepts only these vendor and product pairs, on interface 0 or -1.
                bool mico = (d.Vid == 0x03F0 && (d.Pid == 0x0F8B || d.Pid == 0x028C || d.Pid == 0x048C || d.Pid == 0x068C)) || (d.Vid == 0x0951 && d.Pid == 0x171F);
                if (!mico) return false;
                return d.Interface == 0 || d.Interface == -1;
            };
            // Canale corretto: report di 65 byte. Altrimenti l'interfaccia 0 con feature:
            // il primo che apre va bene.
            HidDevice h = ApriPrimo(tutti, delegate(HidInfo d) { return eMic(d) && d.FeatLen == 65; });
            // This fallback runs only when no matching entry with 65-byte feature reports opened.
            if (h == null) h = ApriPrimo(tutti, delegate(HidInfo d) { return eMic(d) && d.Interface == 0 && d.FeatLen > 0; });
            if (h == null) return null;
            return new QuadCastS { Nome = "Microfono HyperX QuadCast S", Nota = "2 zone (sopra e sotto), colore salvato nel microfono", hid = h };
        }

        bool Manda(byte[] p)
        {
            // Every feature report is followed by a 15 ms pause, so the eight reports of Memorizza
            // take at least 120 ms.
            bool ok = hid.SetFeature(p);
            Aspetta(15);
            return ok;
        }

        /// <summary>
        /// Byte 0, the report ID, stays 0.
        /// </summary>
        static byte[] Vuoto() { return new byte[65]; }

        bool Fotogramma(byte r, byte g, byte b)
        {
            // The same RGB is written in two groups, each led by 0x81, at bytes 1 to 4 and 5 to 8.
            byte[] p = Vuoto(); p[1] = 0x81; p[2] = r; p[3] = g; p[4] = b; p[5] = 0x81; p[6] = r; p[7] = g; p[8] = b;
            return Manda(p);
        }

        bool Registro(byte reg, byte p1, byte p2)
        {
            // Command 0x04 with the register at byte 2 and its two parameters at bytes 8 and 9.
            byte[] p = Vuoto(); p[1] = 0x04; p[2] = reg; p[8] = p1; p[9] = p2;
            return Manda(p);
        }

        bool FineTrasferimento(byte fotogrammi)
        {
            byte[] p = Vuoto(); p[1] = 0x08; p[60] = 0x28; p[61] = fotogrammi; p[62] = 0x00; p[63] = 0xAA; p[64] = 0x55;
            return Manda(p);
        }

        // Sequenza: imposta, manda un fotogramma, salva nello slot 0, effetto 0x23 1,
        // chiude il trasferimento, poi un ultimo fotogramma e 0xF2.
        bool Memorizza(byte r, byte g, byte b)
        {
            // All eight reports are sent even if an earlier one fails; the result is false if any
            // failed.
            bool ok = true;
            ok &= Registro(0x53, 1, 0);
            ok &= Fotogramma(r, g, b);
            ok &= Registro(0x02, 0, 0);
            ok &= Registro(0x23, 1, 0);
            ok &= FineTrasferimento(1);
            ok &= Registro(0x02, 0, 0);
            ok &= Fotogramma(r, g, b);
            ok &= Registro(0xF2, 0, 1);
            return ok;
        }

        public override bool Colore(Color c, int luce)
        {
            if (hid == null) return false;
            // The device has no brightness field, so brightness is applied by scaling each
            // channel.
            return Memorizza(Scala(c.R, luce), Scala(c.G, luce), Scala(c.B, luce));
        }

        public override bool Spegni()
        {
            if (hid == null) return false;
            // Turning off runs the same stored sequence with black, so the colour kept in the
            // microphone becomes black.
            return Memorizza(0, 0, 0);
        }
    }

    // ASUS ROG Gladius III: mouse da gioco.
    // 3 zone: 00 logo, 01 rotella, 02 luce sotto.
    public class Gladius3 : LedDevice
    {
        public static LedDevice Apri(List<HidInfo> tutti)
        {
            // Interface may be -1 or 0; the usage page must be 0xFF01.
            HidDevice h = ApriPrimo(tutti, delegate(HidInfo d) { return d.Vid == 0x0B05 && d.Pid == 0x197B && (d.Interface == -1 || d.Interface == 0) && d.UsagePage == 0xFF01; });
            if (h == null) return null;
            return new Gladius3 { Nome = "Mouse ASUS ROG Gladius III", Nota = "3 zone: logo, rotella, luce sotto", hid = h };
        }

        // Il mouse risponde a ogni comando: la risposta si legge e si scarta.
        bool Manda(byte[] p)
        {
            // A failed write returns false without reading. Once the write succeeds, the read's
            // outcome, even nothing within 250 ms, does not change the result.
            if (!hid.Write(p)) return false;
            hid.Read(250);
            return true;
        }

        bool Zona(byte zona, byte luce, byte r, byte g, byte b)
        {
            // Zone report: byte 1 is 0x51, byte 2 is 40, byte 3 is the zone, byte 6 is the
            // brightness, and bytes 7 to 9 are the RGB values.
            byte[] p = new byte[65]; p[0] = 0x00; p[1] = 0x51; p[2] = 40; p[3] = zona; p[6] = luce; p[7] = r; p[8] = g; p[9] = b;
            return Manda(p);
        }

        // 50 03: salva le impostazioni.
        bool Salva()
        {
            byte[] p = new byte[65]; p[1] = 0x50; p[2] = 3;
            return Manda(p);
        }

        public override bool Colore(Color c, int luce)
        {
            if (hid == null) return false;
            // Unlike the other devices, the colour is sent unscaled and the clamped 0..100
            // brightness goes in its own field.
            byte lv = (byte)Limita(luce);
            bool ok = true;
            // Zones 0, 1 and 2 are set first, then one save is sent.
            for (byte z = 0; z <= 2; z++) ok &= Zona(z, lv, c.R, c.G, c.B);
            ok &= Salva();
            return ok;
        }

        public override bool Spegni()
        {
            if (hid == null) return false;
            bool ok = true;
            for (byte z = 0; z <= 2; z++) ok &= Zona(z, 0, 0, 0, 0);
            ok &= Salva();
            return ok;
        }
    }
}
