using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;

namespace IoLEDControl
{
    public class Conflitto
    {
        public string Nome;
        public string Tipo;     // "programma", "servizio", "cartella"
        public string Stato;    // comincia con "ACCESO" se gira adesso
    }

    // Altri programmi delle luci che comandano gli stessi LED.
    public static class Conflitti
    {
        static Gruppo[] Programmi()
        {
            return new[] { Gruppo.Asus(), Gruppo.Razer(),
                new Gruppo("MSI Mystic Light", "msi", null, new[] { "MSI Center", "MSI.CentralServer", "MysticLight", "LEDKeeper2" }, new[] { "MSI_Central_Service" }, new[] { @"C:\Program Files (x86)\MSI\One Dragon Center\Mystic_Light" }),
                new Gruppo("HyperX NGENUITY", "hyperx", null, new[] { "NGenuity2", "NGENUITY", "NGenuity2Helper" }, new string[0], new string[0]) };
        }

        public static List<Conflitto> Trova()
        {
            List<Conflitto> r = new List<Conflitto>();
            foreach (Gruppo g in Programmi())
            {
                foreach (Process p in g.Accesi())
                    r.Add(new Conflitto { Nome = p.ProcessName + " (" + g.Nome + ")", Tipo = "programma", Stato = "ACCESO adesso" });
                foreach (string s in g.Servizi)
                {
                    // Start 4 = disattivato: non conta, come nel controllo del BIOS.
                    int avvio = Gruppo.Avvio(s);
                    if (avvio < 0 || avvio == 4) continue;
                    bool gira = false;
                    try { using (ServiceController sc = new ServiceController(s)) gira = sc.Status == ServiceControllerStatus.Running; } catch { }
                    r.Add(new Conflitto { Nome = s + " (" + g.Nome + ")", Tipo = "servizio",
                        Stato = gira ? "ACCESO adesso" : "installato, spento" + (avvio == 2 ? " (parte da solo all'accensione)" : "") });
                }
                foreach (string d in g.Cartelle)
                    try { if (Directory.Exists(d)) r.Add(new Conflitto { Nome = d, Tipo = "cartella", Stato = "installato, spento (" + g.Nome + ")" }); } catch { }
            }
            return r;
        }

        // Chiude i programmi accesi; restituisce quanti.
        public static int ChiudiProgrammi()
        {
            int n = 0;
            foreach (Gruppo g in Programmi())
                foreach (Process p in g.Accesi())
                    try { p.Kill(); p.WaitForExit(3000); n++; } catch { }
            return n;
        }
    }
}
