/*
 * Entry point that picks a mode from the first argument: a diagnostic run, a script run of the
 * Asus and Razer groups, screenshots of the two confirmation screens, or by default the Pannello
 * window. Each special mode returns before the window setup, so visual styles are enabled only on
 * the screenshot and default paths.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Windows.Forms;


namespace IoLEDControl
{
    internal static class Program
    {
        public const string Versione = "1.2";

        [STAThread]
        static void Main(string[] args)
        {
            // Arguments are checked in order and the first match wins; "--fotoconferma" and
            // "--foto" also need a second argument.
            if (args.Length > 0 && args[0] == "--prova")
            { Prova(args); return; }

            if (args.Length > 0 && args[0] == "--script")
            { Gruppo.SoloScript = true; Gruppo.Asus().Avvia(); Gruppo.Razer().Avvia(); return; }

            if (args.Length > 1 && args[0] == "--fotoconferma")
            {
                // per le fotografie: le due schermate dello script
                Application.EnableVisualStyles();
                Gruppo g = Gruppo.Asus();
                // With "--fotoconferma out" this writes out_asus.png, then out_razer.png.
                Conferma.Foto("Togli " + g.Nome, g.Spiega, g.Elenco(), "Avanti", args[1] + "_asus.png");
                Gruppo r = Gruppo.Razer();
                Conferma.Foto("Togli " + r.Nome, r.Spiega, r.Elenco(), "Avanti", args[1] + "_razer.png");
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Pannello p = new Pannello();
            if (args.Length > 1 && args[0] == "--foto") p.FotoAlLancio = args[1];
            Application.Run(p);
        }



        // Elenca le periferiche, le cerca e imposta il colore dei LED. Solo per diagnosi.
        static void Prova(string[] args)
        {
            HidDevice.FileTraccia = Path.Combine(Rimozione.Cartella(), "traccia.txt");
            // The trace file is deleted first so each run starts it fresh; a failed delete is
            // ignored.
            try { File.Delete(HidDevice.FileTraccia); } catch { }
            List<string> avvisi = new List<string>();
            List<HidInfo> lista = HidDevice.Enumerate();
            StringWriter testo = new StringWriter();
            // Only entries with one of three vendor IDs are listed, while LedDevice.Trova still
            // receives the full list.
            foreach (HidInfo h in lista.Where(x => x.Vid == 0x0B05 || x.Vid == 0x0DB0 || x.Vid == 0x03f0))
                testo.WriteLine(h);

            var leds = LedDevice.Trova(lista, avvisi);
            foreach (string a in avvisi) testo.WriteLine(a);

            if (args.Length >= 3)
            {
                // Example: "--prova FF0000 50" sets each device to red at 50, while "000000"
                // switches devices off instead of setting black; a non-numeric third argument
                // makes int.Parse throw.
                Color c = ColorTranslator.FromHtml("#" + args[1]);
                int luce = int.Parse(args[2]);
                foreach (var d in leds)
                    testo.WriteLine(d.Nome + " -> " + (args[1] == "000000" ? d.Spegni() : d.Colore(c, luce)));
            }
            foreach (var d in leds) d.Dispose();

            // The report lands in the same folder as the trace file.
            File.WriteAllText(Path.Combine(Rimozione.Cartella(), "prova.txt"), testo.ToString());
        }
    }
}
