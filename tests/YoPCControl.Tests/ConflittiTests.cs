/*
 * Each test either starts a process whose file name matches a watched program or writes a service
 * key with a given Start value. It then checks what Conflitti.Trova and the Gruppo objects report.
 * Dispose kills the process, removes both service keys and resets Gruppo.SoloScript, because that
 * flag is static and would otherwise reach later tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace IoLEDControl.Tests
{
    // Lighting programs that fight over the LEDs: a renamed copy of sleep plays LightingService.
    public class ConflittiTests : IDisposable
    {
        const string Servizi = @"SYSTEM\CurrentControlSet\Services\";
        Process finto;

        public void Dispose()
        {
            try { if (finto != null && !finto.HasExited) finto.Kill(); } catch { }
            Registry.LocalMachine.DeleteSubKeyTree(Servizi + "LightingService", false);
            Registry.LocalMachine.DeleteSubKeyTree(Servizi + "RzActionSvc", false);
            Gruppo.SoloScript = false;
        }

        void Acceso(string nome)
        {
            string file = Path.Combine(Ambiente.Cartella(), nome);
            File.Copy("/bin/sleep", file);
            Process.Start("chmod", "+x \"" + file + "\"").WaitForExit();
            // The copy of /bin/sleep runs for the 60 seconds passed here, which is long enough for
            // Trova and ChiudiProgrammi to see it.
            finto = Process.Start(new ProcessStartInfo(file, "60") { UseShellExecute = false });
            // The 300 ms pause gives the new process time to appear in the process list before
            // Trova looks.
            System.Threading.Thread.Sleep(300);
        }

        /// <summary>
        /// Start is the Windows service start type: 2 means automatic, 3 manual and 4 disabled.
        /// </summary>
        static void Servizio(string nome, int avvio) { using (var k = Registry.LocalMachine.CreateSubKey(Servizi + nome)) k.SetValue("Start", avvio, RegistryValueKind.DWord); }

        [Fact]
        public void UnProgrammaAccesoSiTrovaESiChiude()
        {
            Acceso("LightingService");
            var x = Conflitti.Trova().Single(c => c.Nome.StartsWith("LightingService"));
            Assert.Equal("programma", x.Tipo);
            Assert.StartsWith("ACCESO", x.Stato);
            Assert.Equal(1, Conflitti.ChiudiProgrammi());
            Assert.True(finto.WaitForExit(3000));
            Assert.DoesNotContain(Conflitti.Trova(), c => c.Stato.StartsWith("ACCESO"));
        }

        [Fact]
        public void UnServizioDisattivatoNonConta()
        {
            // A disabled service (Start 4) is left out of the list. The same key with Start 2 is
            // listed, but not as running.
            Servizio("LightingService", 4);
            Assert.DoesNotContain(Conflitti.Trova(), c => c.Tipo == "servizio");
            Servizio("LightingService", 2);
            var x = Conflitti.Trova().Single(c => c.Tipo == "servizio");
            Assert.StartsWith("LightingService", x.Nome);
            Assert.False(x.Stato.StartsWith("ACCESO"));
        }

        [Fact]
        public void LoScriptNominaCioCheHaTrovato()
        {
            Servizio("LightingService", 2);
            var asus = Gruppo.Asus();
            Assert.True(asus.CeQualcosa());
            Assert.Equal(new[] { "servizio LightingService" }, asus.Elenco());
            // With SoloScript set, Avvia is expected to succeed, and the test then reads the
            // script it leaves in Rimozione.Cartella().
            Gruppo.SoloScript = true;
            Assert.True(asus.Avvia());
            string script = File.ReadAllText(Path.Combine(Rimozione.Cartella(), "togli_asus.ps1"));
            Assert.Contains("#   servizio LightingService", script);
            Assert.Contains("Stop-Service -Name $s -Force; sc.exe delete $s", script);
            Assert.Contains("'ArmouryCrateService'", script);
        }

        [Fact]
        public void UnGruppoSenzaTracceNonHaNiente()
        {
            Assert.False(Gruppo.Razer().CeQualcosa());
            Servizio("RzActionSvc", 3);
            Assert.True(Gruppo.Razer().CeQualcosa());
        }
    }
}
