/*
 * Moves the files of the NVIDIA DXCache folders into a timestamped sibling folder and reports
 * counts and sizes as text. A second command later deletes those sibling folders. Esegui with
 * prova set to true only counts and reports. Esegui finds folders through Cartelle, and
 * CancellaVecchie finds the moved copies next to the same folders through the "DXCache_vecchia_"
 * prefix.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace IoLEDControl
{
    public static class PulisciCache
    {
        static string[] Cartelle()
        {
            string g = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string profilo = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return new[] { Path.Combine(g, @"NVIDIA\DXCache"), Path.Combine(profilo, @"AppData\LocalLow\NVIDIA\DXCache") };
        }

        /// <summary>
        /// Divides by 2^30 with two decimals: 1610612736 bytes gives 1.50 GB, with the decimal mark
        /// set by the current culture.
        /// </summary>
        static string GB(long b) { return (b / 1073741824.0).ToString("N2") + " GB"; }

        // prova = conta soltanto, non sposta niente
        public static string Esegui(bool prova)
        {
            StringBuilder r = new StringBuilder();
            // Minute resolution, so two runs in the same minute share one destination folder. A
            // file whose name already exists there fails to move and is counted as skipped.
            string stampo = DateTime.Now.ToString("yyyyMMdd_HHmm");
            bool trovata = false; long tot = 0;
            foreach (string cartella in Cartelle())
            {
                if (!Directory.Exists(cartella)) continue;
                trovata = true;
                // Only top-level files are counted and moved. Subfolders stay where they are.
                FileInfo[] fi = new DirectoryInfo(cartella).GetFiles();
                long peso = fi.Sum(f => f.Length);
                r.AppendLine("Cartella: " + cartella);
                r.AppendLine("Contiene: " + fi.Length + " file, " + GB(peso));
                if (fi.Length == 0 || prova) { r.AppendLine(); continue; }
                // Sibling of the cache folder, for example ...\NVIDIA\DXCache_vecchia_ followed by
                // the stamp.
                string messo = Path.Combine(Path.GetDirectoryName(cartella), "DXCache_vecchia_" + stampo);
                Directory.CreateDirectory(messo);
                int spostati = 0, saltati = 0; long raccolto = 0;
                foreach (FileInfo x in fi)
                    try { long n = x.Length; x.MoveTo(Path.Combine(messo, x.Name)); spostati++; raccolto += n; }
                    catch { saltati++; }
                // An empty destination folder is removed, so no leftover folder remains for
                // CancellaVecchie.
                if (spostati == 0) { try { Directory.Delete(messo); } catch { } }
                r.AppendLine("Spostati: " + spostati + " file, " + GB(raccolto));
                if (saltati > 0) r.AppendLine("Saltati perché in uso: " + saltati + " file (normale)");
                r.AppendLine(); tot += raccolto;
            }
            if (!trovata) r.AppendLine("Nessuna cache NVIDIA trovata su questo PC.");
            else if (prova) r.AppendLine("PROVA: non ho spostato niente.");
            else
            {
                r.AppendLine("FATTO: messi da parte " + GB(tot) + " di cache.");
                r.AppendLine("Le prime volte che apri un gioco potresti avere qualche scatto: la cache si rifa.");
                r.AppendLine("Se dopo qualche giorno va tutto bene, usa \"Cancella cache vecchie\".");
            }
            return r.ToString();
        }

        /// <summary>
        /// Deletes every DXCache_vecchia_* folder next to each cache folder, adding up all file
        /// sizes recursively before each delete. A folder that fails is skipped.
        /// </summary>
        public static string CancellaVecchie()
        {
            long liberati = 0; int cancellate = 0;
            foreach (string cartella in Cartelle())
            {
                string sopra = Path.GetDirectoryName(cartella);
                if (!Directory.Exists(sopra)) continue;
                foreach (DirectoryInfo d in new DirectoryInfo(sopra).GetDirectories("DXCache_vecchia_*"))
                {
                    try
                    {
                        liberati += d.GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
                        d.Delete(true);
                        cancellate++;
                    }
                    catch { }
                }
            }
            // Reports the size only when at least one folder was removed.
            if (cancellate != 0) return "Cancellate " + cancellate + " cartelle vecchie: liberati " + GB(liberati) + ".";
            return "Nessuna cache vecchia da cancellare.";
        }
    }
}
