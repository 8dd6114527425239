using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace IoLEDControl.Tests
{
    // The window, on the display (Xvfb in CI), after a first start, beside the HID stand-in; the settings file is put back.
    public class PannelloTests : IDisposable
    {
        readonly string imp = Path.Combine(Rimozione.Cartella(), "impostazioni.txt");
        readonly byte[] vecchie;
        Pannello p;

        public PannelloTests()
        {
            vecchie = File.Exists(imp) ? File.ReadAllBytes(imp) : null;
            LicenzaTests.Cancella();
            Environment.SetEnvironmentVariable("YOPCCONTROL_API", "http://127.0.0.1:9/");
        }

        public void Dispose()
        {
            if (p != null && !p.IsDisposed) p.Close();
            Environment.SetEnvironmentVariable("YOPCCONTROL_API", null);
            LicenzaTests.Cancella();
            if (vecchie != null) File.WriteAllBytes(imp, vecchie); else File.Delete(imp);
        }

        static IEnumerable<Control> Tutti(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Tutti(x))); }

        // Shows a new window and lets it run until one of its controls is as asked, for five seconds at the most.
        void Aspetta(Func<Control, bool> finche)
        {
            if (p == null) { p = new Pannello(); p.Show(); }
            var fine = DateTime.Now.AddSeconds(5);
            do { Application.DoEvents(); System.Threading.Thread.Sleep(20); } while (!Tutti(p).Any(finche) && DateTime.Now < fine);
        }

        [Fact]
        public void LaFinestraHaLeSettePagineELaProva()
        {
            Aspetta(c => c is Riga);
            Assert.Equal(new[] { "Luci", "Componenti", "Conflitti", "Pulisci cache", "Avvio", "BIOS", "Licenza" }, Tutti(p).OfType<VoceMenu>().Select(v => v.Text));
            Assert.Contains(Tutti(p), c => c is Label && c.Text == "Prova: 2 h 0 min rimasti");
        }

        [Fact]
        public void LeLuciTornanoAlRiavvioESiSalvanoAllaChiusura()
        {
            File.WriteAllText(imp, "#00DCFF\n40\n1");
            Aspetta(c => c is Riga);
            Assert.Contains(Tutti(p), c => c.Text == "Luci spente");
            Assert.Contains(Tutti(p), c => c.Text.StartsWith("Colore scelto: Azzurro"));
            // A swatch turns the lights back on at the brightness that was kept, and sends the colour.
            var rosso = Tutti(p).OfType<Tondino>().Single(t => t.Text == "Rosso");
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(rosso, new object[] { EventArgs.Empty });
            Assert.Contains(Tutti(p), c => c.Text == "Luminosità 40%");
            Aspetta(c => c.Text.StartsWith("Fatto!"));
            File.Delete(imp);
            p.Close();
            string[] r = File.ReadAllLines(imp);
            Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), ColorTranslator.FromHtml(r[0]).ToArgb());
            Assert.Equal(new[] { "40", "0" }, r.Skip(1));
        }

        // --foto runs the same window in a program of its own; it too keeps the licence and the settings.
        [Fact]
        public void FotoFotografaLeSettePagineEFinisce()
        {
            string f = Path.Combine(Ambiente.Cartella(), "P");
            ProgramTests.Avvia("--foto " + f);
            for (int n = 1; n <= 7; n++) Assert.True(File.Exists(f + "_" + n + ".png"), f + "_" + n + ".png");
        }
    }
}
