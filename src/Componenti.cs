using System;
using System.Collections.Generic;
using System.Management;
using System.Text;

namespace IoLEDControl
{
    // I componenti del PC letti da WMI, come testo: sezioni separate da una riga vuota.
    public static class Componenti
    {
        static string S(ManagementObject o, string campo) { object v = o[campo]; return v == null ? "" : Convert.ToString(v).Trim(); }
        static ulong N(ManagementObject o, string campo) { try { return Convert.ToUInt64(o[campo]); } catch { return 0; } }
        static string GB(ulong b) { return (b / 1073741824.0).ToString("0.#") + " GB"; }

        // Una sezione: se la lettura fallisce lo dice in una riga e le altre vanno avanti.
        static void Sezione(StringBuilder t, string titolo, string classe, Action<ManagementObject, List<string>> riga, Func<List<string>, string> totale = null)
        {
            t.AppendLine(titolo);
            List<string> righe = new List<string>();
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT * FROM " + classe))
                    foreach (ManagementObject o in s.Get()) riga(o, righe);
                if (righe.Count == 0) righe.Add("Niente trovato.");
                else if (totale != null) righe.Add(totale(righe));
            }
            catch { righe.Clear(); righe.Add("Non riesco a leggerlo su questo PC."); }
            foreach (string r in righe) t.AppendLine(r);
            t.AppendLine();
        }

        // Il BIOS sta nella scheda madre: una riga, o quella che dice che non si legge.
        static string Bios()
        {
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT * FROM Win32_BIOS"))
                    foreach (ManagementObject o in s.Get())
                    {
                        string d = S(o, "ReleaseDate");
                        return "BIOS " + S(o, "Manufacturer") + " " + S(o, "SMBIOSBIOSVersion") + (d.Length >= 8 ? " del " + d.Substring(6, 2) + "/" + d.Substring(4, 2) + "/" + d.Substring(0, 4) : "");
                    }
            }
            catch { }
            return "BIOS: non riesco a leggerlo.";
        }

        public static string Testo()
        {
            StringBuilder t = new StringBuilder();
            ulong ram = 0, dischi = 0;
            Sezione(t, "PROCESSORE", "Win32_Processor", (o, l) =>
            {
                l.Add(S(o, "Name"));
                l.Add(S(o, "NumberOfCores") + " core, " + S(o, "NumberOfLogicalProcessors") + " thread, " + S(o, "MaxClockSpeed") + " MHz");
            });
            Sezione(t, "SCHEDA MADRE", "Win32_BaseBoard", (o, l) => { l.Add((S(o, "Manufacturer") + " " + S(o, "Product")).Trim()); l.Add(Bios()); });
            Sezione(t, "SCHEDE VIDEO", "Win32_VideoController", (o, l) =>
            {
                ulong m = N(o, "AdapterRAM");
                l.Add(S(o, "Name") + (m > 0 ? ", " + GB(m) : "") + (S(o, "DriverVersion") != "" ? ", driver " + S(o, "DriverVersion") : ""));
            });
            Sezione(t, "MEMORIA RAM", "Win32_PhysicalMemory", (o, l) =>
            {
                ulong c = N(o, "Capacity"); ram += c;
                l.Add((S(o, "DeviceLocator") + ": " + S(o, "Manufacturer") + " " + S(o, "PartNumber")).Trim() + ", " + GB(c) + (S(o, "Speed") != "" ? ", " + S(o, "Speed") + " MHz" : ""));
            }, l => "Totale " + GB(ram) + " in " + l.Count + " moduli");
            Sezione(t, "DISCHI", "Win32_DiskDrive", (o, l) =>
            {
                ulong c = N(o, "Size"); dischi += c;
                l.Add(S(o, "Model") + ", " + GB(c));
            }, l => "Totale " + GB(dischi) + " in " + l.Count + " dischi");
            Sezione(t, "SISTEMA", "Win32_OperatingSystem", (o, l) =>
            {
                l.Add(S(o, "Caption") + " " + S(o, "OSArchitecture"));
                l.Add("Versione " + S(o, "Version") + ", nome del PC " + S(o, "CSName"));
            });
            return t.ToString();
        }
    }
}
