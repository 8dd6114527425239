// STAND-IN, not part of the product: schtasks.exe for Mono, which has none. `/query /fo csv /nh`
// prints the tasks listed in the file that YOPC_ATTIVITA names, one a line as "name;next run;status"
// (nothing when unset), in the CSV form schtasks gives.
using System;
using System.IO;

static class Schtasks
{
    static int Main(string[] a)
    {
        if (Array.IndexOf(a, "/query") < 0) return 1;
        string file = Environment.GetEnvironmentVariable("YOPC_ATTIVITA");
        if (string.IsNullOrEmpty(file) || !File.Exists(file)) return 0;
        foreach (string riga in File.ReadAllLines(file))
        {
            if (riga.Trim() == "") continue;
            string[] c = riga.Split(';');
            Console.WriteLine("\"" + c[0].Trim() + "\",\"" + (c.Length > 1 ? c[1].Trim() : "N/A") + "\",\"" + (c.Length > 2 ? c[2].Trim() : "Ready") + "\"");
        }
        return 0;
    }
}
