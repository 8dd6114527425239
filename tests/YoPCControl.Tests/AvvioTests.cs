/*
 * Each startup test writes a uniquely named value into a Run key, reads it back through
 * Avvio.Elenco, and checks its judgement, explanation or on/off state. Dispose removes that value
 * from both Run and StartupApproved under both roots. The cache tests build a small cache folder
 * and run Esegui first as a dry run, then for real, and then CancellaVecchie. The vendor folder is
 * deleted before and after each cache test.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace IoLEDControl.Tests
{
    // The startup list and its switches, in Mono's registry (machine entries through the reg.exe stand-in).
    public class AvvioTests : IDisposable
    {
        const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run", App = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
        /// <summary>
        /// The random six-hex-digit suffix keeps the value name apart from real entries and from
        /// other runs, so the Single lookups find exactly one match.
        /// </summary>
        readonly string nome = "Voce prova " + Guid.NewGuid().ToString("N").Substring(0, 6), stubs = Ambiente.Stubs;

        static void Togli(RegistryKey radice, string chiave, string valore) { using (var k = radice.OpenSubKey(chiave, true)) if (k != null) k.DeleteValue(valore, false); }
        /// <summary>
        /// Because DeleteValue is called with throwOnMissingValue false, Dispose works whether or
        /// not a test ever wrote the StartupApproved value.
        /// </summary>
        public void Dispose() { foreach (var r in new[] { Registry.CurrentUser, Registry.LocalMachine }) { Togli(r, Run, nome); Togli(r, App, nome); } }

        VoceAvvio Voce(RegistryKey radice, string comando)
        {
            using (var k = radice.CreateSubKey(Run)) k.SetValue(nome, comando);
            // Single throws if Elenco lists the value twice or not at all, so a missing or
            // duplicated entry fails the test here.
            return Avvio.Elenco().Single(v => v.NomeValore == nome);
        }

        [Fact]
        public void UnaVoceSiSpegneESiRiaccende()
        {
            var v = Voce(Registry.CurrentUser, "discord.exe --start-minimized");
            Assert.True(v.Acceso);
            Assert.Equal(Giudizio.Sicuro, v.Giudizio);
            Assert.True(Avvio.Imposta(v, false));
            Assert.False(Avvio.Elenco().Single(x => x.NomeValore == nome).Acceso);
            // After switching the entry off, the first byte of its StartupApproved value is 3.
            // Acceso is checked on a fresh Elenco rather than on v.
            using (var k = Registry.CurrentUser.OpenSubKey(App)) Assert.Equal(3, ((byte[])k.GetValue(nome))[0]);
            Assert.True(Avvio.Imposta(v, true));
            Assert.True(Avvio.Elenco().Single(x => x.NomeValore == nome).Acceso);
        }

        [Fact]
        public void UnaVocePerTuttiPassaDaRegExe()
        {
            var v = Voce(Registry.LocalMachine, "discord.exe");
            Assert.True(v.Macchina);
            Assert.True(Avvio.Imposta(v, false));
            Assert.False(Avvio.Elenco().Single(x => x.NomeValore == nome).Acceso);
        }

        [Fact]
        public void LeRegoleSpecifichePrimaDiQuelleGenerali()
        {
            // "RtkAud" (Lascia) wins over its later, general rules; the entries sort by judgement.
            var v = Voce(Registry.CurrentUser, "RtkAudUService64.exe");
            Assert.Equal(Giudizio.Lascia, v.Giudizio);
            var el = Avvio.Elenco();
            // OrderBy is a stable sort, so the two sequences are equal only if Elenco already
            // returns the entries in Giudizio order.
            Assert.Equal(el.OrderBy(x => x.Giudizio).Select(x => x.Giudizio), el.Select(x => x.Giudizio));
        }

        [Fact]
        public void UnProgrammaCancellatoSiPuoSpegnereAncheSeImportante()
        {
            // The quoted path names a file that does not exist, and that alone turns the judgement
            // to Sicuro despite the program's name.
            var v = Voce(Registry.CurrentUser, "\"C:\\manca\\SecurityHealthSystray.exe\" /x");
            Assert.Equal(Giudizio.Sicuro, v.Giudizio);
            Assert.StartsWith("Il programma è già stato cancellato", v.Spiega);
        }

        [Fact]
        public void UnaVoceSconosciutaEGrigia()
        {
            Assert.Equal(Giudizio.Sconosciuto, Voce(Registry.CurrentUser, "qualcosa.exe").Giudizio);
        }
    }

    // Pulisci cache on files put in the NVIDIA cache folder (LocalApplicationData under Mono).
    public class CacheTests : IDisposable
    {
        readonly string nvidia = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NVIDIA");
        /// <summary>
        /// The constructor calls Dispose so that leftovers from an earlier run cannot change the
        /// file counts.
        /// </summary>
        public CacheTests() { Dispose(); }
        public void Dispose() { try { Directory.Delete(nvidia, true); } catch { } }

        [Fact]
        public void GuardaPulisciECancella()
        {
            string cache = Path.Combine(nvidia, "DXCache");
            Directory.CreateDirectory(cache);
            File.WriteAllBytes(Path.Combine(cache, "a.nvph"), new byte[1000]);
            File.WriteAllBytes(Path.Combine(cache, "b.nvph"), new byte[2000]);
            string guarda = PulisciCache.Esegui(true);
            Assert.Contains("Contiene: 2 file", guarda);
            Assert.Contains("PROVA: non ho spostato niente.", guarda);
            Assert.Equal(2, Directory.GetFiles(cache).Length);
            Assert.Contains("Spostati: 2 file", PulisciCache.Esegui(false));
            Assert.Empty(Directory.GetFiles(cache));
            // The real run moves the files into one sibling folder whose name starts with
            // DXCache_vecchia_. CancellaVecchie deletes that folder, and a second call reports
            // nothing to delete.
            Assert.Single(Directory.GetDirectories(nvidia, "DXCache_vecchia_*"));
            Assert.StartsWith("Cancellate 1 cartelle vecchie", PulisciCache.CancellaVecchie());
            Assert.Empty(Directory.GetDirectories(nvidia, "DXCache_vecchia_*"));
            Assert.Equal("Nessuna cache vecchia da cancellare.", PulisciCache.CancellaVecchie());
        }

        [Fact]
        public void SenzaCacheLoDice()
        {
            Assert.Contains("Nessuna cache NVIDIA trovata su questo PC.", PulisciCache.Esegui(false));
        }
    }
}
