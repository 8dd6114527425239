using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace IoLEDControl
{
    // Finestra di conferma nel tema: titolo, testo, elenco, un pulsante che fa e uno che annulla.
    public static class Conferma
    {
        static Form Crea(string titolo, string testo, IEnumerable<string> elenco, string pulsante)
        {
            Form f = new Form { Text = "Yo PC Control", BackColor = Tema.Fondo, ForeColor = Tema.Testo, Font = Tema.F(12, false), FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            FlowLayoutPanel p = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(28, 22, 28, 18), BackColor = Tema.Fondo };
            p.Controls.Add(new Label { Text = titolo, Font = Tema.F(18, true), AutoSize = true, ForeColor = Tema.Testo, Margin = new Padding(0, 0, 0, 12) });
            p.Controls.Add(new Label { Text = testo, Font = Tema.F(12.5f, false), AutoSize = true, MaximumSize = new Size(560, 0), ForeColor = Tema.Testo, Margin = new Padding(0, 0, 0, 12) });
            if (elenco != null)
            {
                List<string> righe = elenco.ToList();
                if (righe.Count > 0)
                    p.Controls.Add(new Label { Text = string.Join("\n", righe.Select(x => "•  " + x)), Font = Tema.F(11.5f, false), AutoSize = true, MaximumSize = new Size(560, 0),
                        ForeColor = Tema.Grigio, BackColor = Tema.Scheda, Padding = new Padding(12, 10, 12, 10), Margin = new Padding(0, 0, 0, 14) });
            }
            FlowLayoutPanel botti = new FlowLayoutPanel { AutoSize = true, BackColor = Tema.Fondo, Margin = new Padding(0, 6, 0, 0) };
            Pulsante si = new Pulsante(pulsante, Tema.Accento, 200, 48, "\uE73E") { BackColor = Tema.Fondo };
            si.Click += (s, e) => { f.DialogResult = DialogResult.OK; };
            Pulsante no = new Pulsante("Annulla", Tema.SchedaSu, 160, 48, "\uE711") { BackColor = Tema.Fondo };
            no.Click += (s, e) => { f.DialogResult = DialogResult.Cancel; };
            botti.Controls.Add(si); botti.Controls.Add(no);
            p.Controls.Add(botti);
            f.Controls.Add(p);
            return f;
        }

        // true solo se si preme il pulsante che fa.
        public static bool Chiedi(IWin32Window padre, string titolo, string testo, IEnumerable<string> elenco, string pulsante)
        {
            using (Form f = Crea(titolo, testo, elenco, pulsante))
            {
                f.Shown += (s, e) => Tema.TitoloScuro(f);
                return f.ShowDialog(padre) == DialogResult.OK;
            }
        }

        // La stessa finestra, fotografata in un PNG.
        public static void Foto(string titolo, string testo, IEnumerable<string> elenco, string pulsante, string file)
        {
            using (Form f = Crea(titolo, testo, elenco, pulsante))
            {
                f.StartPosition = FormStartPosition.CenterScreen;
                f.Show(); Application.DoEvents();
                using (Bitmap b = new Bitmap(f.Width, f.Height))
                { f.DrawToBitmap(b, new Rectangle(0, 0, f.Width, f.Height)); b.Save(file, System.Drawing.Imaging.ImageFormat.Png); }
                f.Close();
            }
        }
    }
}
