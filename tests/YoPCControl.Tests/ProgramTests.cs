/*
 * Each test runs the built YoPCControl.exe under mono from the test output folder with one
 * command-line option, then checks the files it leaves, mostly in Rimozione.Cartella(). Avvia
 * fails the test unless the program exits with code 0 within a minute.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace IoLEDControl.Tests
{
    // The --prova, --script and --fotoconferma starts, run as the user runs them, beside the HID stand-in.
    public class ProgramTests
    {
        internal static void Avvia(string argomenti)
        {
            var i = new ProcessStartInfo("mono", "YoPCControl.exe " + argomenti) { UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory };
            using (var p = Process.Start(i))
            {
                // A run that hangs is killed before the test fails, so it does not outlive the
                // test.
                if (!p.WaitForExit(60000)) { p.Kill(); Assert.Fail("YoPCControl.exe " + argomenti + " did not end"); }
                Assert.Equal(0, p.ExitCode);
            }
        }

        [Fact]
        public void ProvaScriveLElencoELaTraccia()
        {
            Avvia("--prova 00FF00 50");
            string prova = File.ReadAllText(Path.Combine(Rimozione.Cartella(), "prova.txt"));
            Assert.Contains("0DB0:0B30 mi 1 pagina FF01 uso 0001", prova);
            Assert.Contains("Mouse ASUS ROG Gladius III: trovato", prova);
            Assert.Contains("Scheda madre ASUS (Aura) -> True", prova);
            Assert.Contains("Tastiera MSI Vigor GK30 -> True", prova);
            // Only one expected line is checked among those the run writes to traccia.txt.
            Assert.Contains("F 0DB0:0B30 07 FF 10 02 00 00 02 00", File.ReadAllText(Path.Combine(Rimozione.Cartella(), "traccia.txt")));
        }

        [Fact]
        public void ScriptScriveIDueScriptSenzaLanciarli()
        {
            // Deleting both scripts first means the assertions see files written by this run, not
            // ones left by an earlier run.
            foreach (string n in new[] { "togli_asus.ps1", "togli_razer.ps1" }) File.Delete(Path.Combine(Rimozione.Cartella(), n));
            Avvia("--script");
            Assert.StartsWith("# Yo PC Control: toglie ASUS Armoury Crate", File.ReadAllText(Path.Combine(Rimozione.Cartella(), "togli_asus.ps1")));
            Assert.StartsWith("# Yo PC Control: toglie Razer Synapse", File.ReadAllText(Path.Combine(Rimozione.Cartella(), "togli_razer.ps1")));
        }

        // The pictures need a display (Xvfb in CI); under Mono they show only the windows' backgrounds.
        [Fact]
        public void FotoconfermaFotografaLeDueRimozioni()
        {
            string p = Path.Combine(Ambiente.Cartella(), "P");
            // Both PNG files take their names from the prefix p plus one suffix per removal.
            Avvia("--fotoconferma " + p);
            Assert.True(File.Exists(p + "_asus.png"));
            Assert.True(File.Exists(p + "_razer.png"));
        }
    }
}
