/*
 * Componenti and Bios read machine data from the text file named in YOPC_WMI, which is made of
 * [Class] headings, one per instance, followed by key=value lines. The tests write that file, a
 * wpbbin.exe with a chosen date in the current folder, or a task list named by YOPC_ATTIVITA, and
 * then check the resulting text and checks. Dispose clears both variables, restores the current
 * folder and removes the DisableWpbtExecution value.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace IoLEDControl.Tests
{
    // Componenti and the BIOS page through the WMI, reg.exe and schtasks.exe stand-ins.
    public class PcTests : IDisposable
    {
        readonly string cartella = Ambiente.Cartella(), vecchia = Environment.CurrentDirectory;
        const string Tutto = "[Win32_Processor]\nName=Intel Core i7-12700K\nNumberOfCores=12\nNumberOfLogicalProcessors=20\nMaxClockSpeed=3600\n"
            + "[Win32_BaseBoard]\nManufacturer=ASUSTeK\nProduct=ROG STRIX B660-F\n[Win32_BIOS]\nManufacturer=AMI\nSMBIOSBIOSVersion=2803\nReleaseDate=20230512000000.000000+000\n"
            + "[Win32_VideoController]\nName=NVIDIA GeForce RTX 4060 Ti\nAdapterRAM=4293918720\n[Win32_VideoController]\nName=Intel UHD 770\n"
            + "[Win32_PhysicalMemory]\nDeviceLocator=DIMM_A1\nCapacity=17179869184\n[Win32_PhysicalMemory]\nDeviceLocator=DIMM_B1\nCapacity=8589934592\n"
            + "[Win32_DiskDrive]\nModel=Samsung SSD 980\nSize=1073741824000\n[Win32_DiskDrive]\nModel=WDC WD20\nSize=2147483648000\n"
            + "[Win32_OperatingSystem]\nCaption=Windows 11 Pro\nCSName=PC\nLastBootUpTime=20261201100000.000000+060\n";

        void Wmi(string testo) { File.WriteAllText(Path.Combine(cartella, "wmi.txt"), testo); Environment.SetEnvironmentVariable("YOPC_WMI", Path.Combine(cartella, "wmi.txt")); }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("YOPC_WMI", null); Environment.SetEnvironmentVariable("YOPC_ATTIVITA", null);
            Environment.CurrentDirectory = vecchia;
            using (var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager", true)) if (k != null) k.DeleteValue("DisableWpbtExecution", false);
        }

        [Fact]
        public void ComponentiDaiDatiDiWmi()
        {
            Wmi(Tutto);
            // The report is split on blank lines into sections, each a list of lines whose first
            // entry is the heading.
            var sezioni = Componenti.Testo().Replace("\r", "").Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim().Split('\n')).ToList();
            Assert.Equal(new[] { "PROCESSORE", "SCHEDA MADRE", "SCHEDE VIDEO", "MEMORIA RAM", "DISCHI", "SISTEMA" }, sezioni.Select(s => s[0]));
            Assert.Contains("Intel Core i7-12700K", sezioni[0]);
            Assert.StartsWith("BIOS AMI 2803 del 12/05/2023", sezioni[1].Last());
            // A heading plus two cards gives 3 lines. The memory section has a heading, two
            // modules and a total, so 4 lines.
            Assert.Equal(3, sezioni[2].Length);
            Assert.Equal(4, sezioni[3].Length);
            // 17179869184 + 8589934592 bytes are 16 + 8 GiB, shown as 24 GB. The disks add 1000 +
            // 2000 GiB to 3000 GB.
            Assert.StartsWith("Totale 24 GB", sezioni[3].Last());
            Assert.StartsWith("Totale 3000 GB", sezioni[4].Last());
        }

        [Fact]
        public void UnaSezioneCheNonSiLeggeLasciaLeAltre()
        {
            // Renaming every video heading removes that class, and only its section falls back to
            // the message.
            Wmi(Tutto.Replace("Win32_VideoController", "Altro"));
            string t = Componenti.Testo();
            Assert.Contains("SCHEDE VIDEO\nNon riesco a leggerlo su questo PC.", t.Replace("\r", ""));
            Assert.Contains("Totale 24 GB", t);
            Assert.Contains("Windows 11 Pro", t);
        }

        // Under Mono the system folder is empty, so wpbbin.exe is looked for in the current folder.
        Controllo Wpbbin(DateTime scritto)
        {
            Environment.CurrentDirectory = cartella;
            File.WriteAllText("wpbbin.exe", "");
            // The tests set the file's last-write time to place it before or after the last boot.
            File.SetLastWriteTime("wpbbin.exe", scritto);
            return Bios.Controlla()[0];
        }

        [Fact]
        public void WpbbinPiuVecchioDellAvvioVaBene()
        {
            Wmi(Tutto);
            // LastBootUpTime carries an offset of +060 minutes, so 10:00 there is 09:00 UTC, which
            // is then shown in local time.
            Assert.Equal(new DateTime(2026, 12, 1, 9, 0, 0, DateTimeKind.Utc).ToLocalTime(), Bios.UltimoAvvio());
            // Written two hours before boot, the file predates this start and is judged Sicuro.
            var c = Wpbbin(Bios.UltimoAvvio().AddHours(-2));
            Assert.Equal(Giudizio.Sicuro, c.Esito);
            Assert.Equal("BIOS non reinstalla più", c.Titolo);
        }

        [Fact]
        public void WpbbinScrittoAQuestoAvvioEUnAllarme()
        {
            Wmi(Tutto);
            // Written 30 seconds after boot, the file appeared during this start and is judged
            // NonToccare.
            var c = Wpbbin(Bios.UltimoAvvio().AddSeconds(30));
            Assert.Equal(Giudizio.NonToccare, c.Esito);
            Assert.Equal("Il BIOS ha messo un programma in Windows", c.Titolo);
        }

        [Fact]
        public void IlBloccoSiMetteESiToglie()
        {
            Assert.True(Bios.ImpostaBlocco(true));
            Assert.True(Bios.Bloccato());
            Assert.Contains(Bios.Controlla(), c => c.Titolo == "Windows ignora il BIOS (blocco attivo)");
            Assert.True(Bios.ImpostaBlocco(false));
            Assert.False(Bios.Bloccato());
        }

        [Fact]
        public void LeAttivitaAsusSpenteNonContano()
        {
            // Of the four tasks, two are switched off, one marked with the English and one with
            // the Italian state word. One more has an unrelated name, which leaves exactly one
            // counted.
            File.WriteAllText(Path.Combine(cartella, "attivita.txt"), "ASUS Update Checker;N/A;Pronto\nArmouryCrate Installer;N/A;Disabled\nROG Live Service;N/A;Disabilitato\nprogramma;N/A;Pronto\n");
            Environment.SetEnvironmentVariable("YOPC_ATTIVITA", Path.Combine(cartella, "attivita.txt"));
            var c = Bios.Controlla().Single(x => x.Titolo.Contains("attivit"));
            Assert.Equal("1 attività automatiche ASUS", c.Titolo);
            Assert.Equal("ASUS Update Checker", c.Dettaglio);
        }
    }
}
