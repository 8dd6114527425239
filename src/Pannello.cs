/*
 * Builds the main window: a left menu of seven pages (lights, components, conflicts, cache,
 * startup, BIOS, licence) and a status line at the bottom. Each page is filled by helpers that
 * call external classes such as LedDevice, Conflitti, Avvio, Bios and Licenza. Pages are created
 * in the constructor and later shown or rebuilt by Mostra, whose page indices follow the order of
 * the AggiungiPagina calls. The lights page keeps the chosen colour, brightness and off state in
 * fields, sends them on a pool thread to the devices whose switch is on, and saves them to a
 * three-line settings file. Slow work comes back to the UI through BeginInvoke, and every card is
 * registered in riquadri so Larghezze can re-fit widths on resize.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace IoLEDControl {
    /// <summary>
    /// Main form. Device objects are the only state used from pool threads, and those sends happen
    /// under lock(d); the collections and controls are changed on the UI thread.
    /// </summary>
    public class Pannello : Form {
        /// <summary>
        /// Devices found by the last Cerca; the whole list is replaced on each search after the old
        /// devices have been disposed.
        /// </summary>
        List<LedDevice> dispositivi = new List<LedDevice>();
        /// <summary>
        /// Maps each found device to the switch on its row; Applica sends only to devices whose
        /// switch is on.
        /// </summary>
        Dictionary<LedDevice, Interruttore> scelte = new Dictionary<LedDevice, Interruttore>();
        /// <summary>
        /// Colour swatches, scanned by Aggiorna to mark the one whose colour equals colore.
        /// </summary>
        List<Tondino> tondini = new List<Tondino>();
        /// <summary>
        /// The default equals the Blu swatch, so with no settings file that swatch starts selected.
        /// </summary>
        Color colore = Color.FromArgb(0, 60, 255);
        /// <summary>
        /// spento means the lights should be turned off rather than coloured; caricando is true
        /// only while Carica restores settings, so the slider handler does not schedule a send.
        /// </summary>
        bool spento, caricando;
        /// <summary>
        /// Debounce timer: every swatch or slider change restarts it, and Applica runs once 350 ms
        /// after the last change. Dragging the slider through ten values within 100 ms gives one
        /// send, not ten.
        /// </summary>
        Timer ritardo;
        Panel contenuto;
        Label stato;
        List<VoceMenu> voci = new List<VoceMenu>();
        /// <summary>
        /// Page panels, kept index-aligned with voci; Mostra uses the same index for both lists.
        /// </summary>
        List<Control> pagine = new List<Control>();
        /// <summary>
        /// Every card built by Scheda, mapped to its inner panel, so Larghezze can size cards on
        /// resize. Pages that rebuild themselves remove their own entries first.
        /// </summary>
        Dictionary<Riquadro, FlowLayoutPanel> riquadri = new Dictionary<Riquadro, FlowLayoutPanel>();
        Anteprima anteprima;
        Cursore luce;
        Label lblLuce, lblColore;
        FlowLayoutPanel listaDisp;
        FlowLayoutPanel pagComp, pagConf, pagCache, pagAvvio, pagBios, pagLic;
        Label lblCache, lblLicBarra;
        /// <summary>
        /// When set before the form is shown, Foto steps through every page, saves a screenshot per
        /// page using this value as the path prefix, and then closes the window.
        /// </summary>
        public string FotoAlLancio;
        /// <summary>
        /// Payment polling timer, kept in a field so a later purchase click can stop the earlier
        /// poller.
        /// </summary>
        Timer attesaPag;

        /// <summary>
        /// Builds the whole UI before loading settings: Carica needs the slider created in
        /// PaginaLuci. The order of the AggiungiPagina calls fixes the indices used by Mostra and
        /// the licence logic, with 1 for Componenti and 6 for Licenza.
        /// </summary>
        public Pannello() {
            // Licence state is loaded first because the licence page subtitle and the sidebar
            // label read it during construction.
            Licenza.Carica();
            Text = "Yo PC Control " + Program.Versione;
            BackColor = Tema.Fondo; ForeColor = Tema.Testo; Font = Tema.F(12, false);
            ClientSize = new Size(1180, 820); MinimumSize = new Size(900, 640);
            StartPosition = FormStartPosition.CenterScreen;
            DoubleBuffered = true;
            // Any failure to extract the executable's icon leaves the default form icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // barra a sinistra con le pagine
            var barra = new Panel { Dock = DockStyle.Left, Width = 240, BackColor = Tema.Barra };
            // Top-down column without wrapping, so the brand, the menu items and the licence label
            // stack vertically in the order they are added.
            var colonna = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = Tema.Barra, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(4, 22, 0, 0) };
            barra.Controls.Add(colonna);
            barra.Controls.Add(new LogoBasso());
            colonna.Controls.Add(new Marchio { Versione = Program.Versione, BackColor = Tema.Barra });

            // contenuto
            contenuto = new Panel { Dock = DockStyle.Fill, BackColor = Tema.Fondo };
            // Shared status line written by Stato from every page.
            stato = new Label { Dock = DockStyle.Bottom, Height = 46, Font = Tema.F(13, false), ForeColor = Tema.Grigio, BackColor = Tema.Fondo, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(30, 0, 0, 0), Text = "Pronto." };

            // Resulting indices: 0 Luci, 1 Componenti, 2 Conflitti, 3 Pulisci cache, 4 Avvio, 5
            // BIOS, 6 Licenza.
            AggiungiPagina(colonna, "Luci", "\uE82F", PaginaLuci());
            AggiungiPagina(colonna, "Componenti", "\uE950", PaginaComponenti());
            AggiungiPagina(colonna, "Conflitti", "\uE7BA", PaginaConflitti());
            AggiungiPagina(colonna, "Pulisci cache", "\uE74D", PaginaCache());
            AggiungiPagina(colonna, "Avvio", "\uE7E8", PaginaAvvio());
            AggiungiPagina(colonna, "BIOS", "\uE950", PaginaBios());
            AggiungiPagina(colonna, "Licenza", "\uE8D7", PaginaLicenza());

            // Licence label under the menu, refreshed at start, on every minute tick and after
            // activation or payment.
            lblLicBarra = new Label { AutoSize = true, Font = Tema.F(12, true), BackColor = Tema.Barra, Margin = new Padding(26, 14, 0, 0) };
            colonna.Controls.Add(lblLicBarra);
            AggiornaBarraLicenza();

            // WinForms lays out docked controls added later first, so the left bar and the bottom
            // status line take their edges and contenuto fills what is left.
            Controls.Add(contenuto); Controls.Add(stato); Controls.Add(barra);

            ritardo = new Timer { Interval = 350 };
            // Stopping the timer inside Tick makes each burst of changes end in a single Applica.
            ritardo.Tick += (s, e) => { ritardo.Stop(); Applica(); };

            Carica();
            Resize += (s, e) => Larghezze();
            // Work that goes through BeginInvoke waits for Shown, when the window handle exists;
            // the first page, the device search and the conflict scan also run here.
            Shown += (s, e) => {
                Tema.TitoloScuro(this);
                Mostra(0); Larghezze(); Cerca(); AggiornaConflitti();
                // The online licence check runs off the UI thread; its result is applied through
                // BeginInvoke, which opens the licence page if the trial is over. The empty catch
                // covers a window that has already closed.
                System.Threading.ThreadPool.QueueUserWorkItem(delegate {
                    Licenza.Controlla();
                    try { BeginInvoke((Action)(() => { AggiornaBarraLicenza(); if (Licenza.ProvaFinita) Mostra(6); })); } catch { }
                });
                if (FotoAlLancio != null) Foto();
                // ogni minuto scala il tempo e aggiorna la barra
                var tick = new Timer { Interval = 60000 };
                tick.Tick += (s2, e2) => {
                    // The flag is read before Conta so that the extra online check and the jump to
                    // the licence page happen only on the tick where the trial changes from
                    // running to finished, not on every later tick.
                    bool eraFinita = Licenza.ProvaFinita;
                    Licenza.Conta(60);
                    AggiornaBarraLicenza();
                    if (!eraFinita && Licenza.ProvaFinita) {
                        System.Threading.ThreadPool.QueueUserWorkItem(delegate { Licenza.Controlla(); });
                        Mostra(6);
                    }
                };
                tick.Start();
            };
            // Settings are written before the devices are disposed, each once its send is done.
            FormClosed += (s, e) => { Salva(); foreach (var d in dispositivi) lock (d) d.Dispose(); };
        }

        /// <summary>
        /// Screenshot tour. Each tick first saves the page shown by the previous tick and then
        /// shows the next one. The first tick saves nothing and shows page 0; the tick with i = 1
        /// saves page 0 as prefix_1.png; the tick with i = 7 saves page 6 as prefix_7.png and
        /// closes the form, giving seven files.
        /// </summary>
        void Foto() {
            var t = new Timer { Interval = 1500 };
            int i = 0;
            t.Tick += (s, e) => {
                if (i > 0) {
                    using (var f = new Bitmap(Width, Height))
                        { DrawToBitmap(f, new Rectangle(0, 0, Width, Height)); f.Save(FotoAlLancio + "_" + i + ".png"); }
                }
                if (i >= 7) { t.Stop(); Close(); return; }
                Mostra(i);
                i++;
                // Only the wait after page 1 is shown, the page whose content is filled on a pool
                // thread, lasts 4000 ms; every other wait is 1500 ms.
                t.Interval = i == 2 ? 4000 : 1500;
            };
            t.Start();
        }

        // ---------------- struttura ----------------
        void AggiungiPagina(FlowLayoutPanel barra, string nome, string icona, Control pagina) {
            // idx is taken before the add, so each handler keeps its own position. Because voci,
            // pagine and contenuto each get exactly one entry per call, that position selects the
            // matching page.
            var voce = new VoceMenu(nome, icona);
            int idx = voci.Count;
            voce.Click += (s, e) => Mostra(idx);
            voci.Add(voce); barra.Controls.Add(voce);
            // Pages start hidden; only Mostra makes one visible.
            pagina.Visible = false; pagine.Add(pagina); contenuto.Controls.Add(pagina);
        }

        /// <summary>
        /// Shows one page and highlights its menu item. Without a usable licence every index except
        /// 1 and 6 is redirected to 6 with a warning. Pages 2, 4, 5 and 6 are rebuilt each time
        /// they are shown. Page 1 loads only while it holds just its title and subtitle.
        /// </summary>
        void Mostra(int idx) {
            if (!Licenza.PuoUsare && idx != 1 && idx != 6) { idx = 6; Stato("La prova è finita: sblocca Yo PC Control per usare questa pagina.", Tema.Arancio); }
            for (int i = 0; i < pagine.Count; i++) { pagine[i].Visible = (i == idx); voci[i].Attiva = (i == idx); voci[i].Invalidate(); }
            if (idx == 1 && pagComp.Controls.Count <= 2) CaricaComponenti();
            if (idx == 2) AggiornaConflitti();
            if (idx == 4) AggiornaAvvio();
            if (idx == 5) AggiornaBios();
            if (idx == 6) AggiornaLicenza();
            // Widths are computed last because Larghezze skips hidden pages, so the page just made
            // visible must already be visible when it runs.
            Larghezze();
        }

        // pagina generica con titolo
        FlowLayoutPanel NuovaPagina(string titolo, string sotto) {
            // Every page starts with exactly two labels, a title and a subtitle; the rebuild
            // methods rely on this and remove every control from index 2 onward.
            var p = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Tema.Fondo, Padding = new Padding(30, 24, 30, 20) };
            p.Controls.Add(new Label { Text = titolo, Font = Tema.F(26, true), ForeColor = Tema.Testo, AutoSize = true, Margin = new Padding(0, 0, 0, 2) });
            p.Controls.Add(new Label { Text = sotto, Font = Tema.F(13, false), ForeColor = Tema.Grigio, AutoSize = true, Margin = new Padding(2, 0, 0, 18) });
            return p;
        }

        // una scheda (riquadro arrotondato) dentro una pagina
        FlowLayoutPanel Scheda(FlowLayoutPanel pagina, string titolo, Color? c = null) {
            // Returns the inner panel, not the card, so callers add content straight into it; the
            // card is its Parent, which the rebuild methods cast back to Riquadro. A passed colour
            // sets both the card colour and its background, and the inner panel and title take
            // r.Colore so they match.
            var r = new Riquadro { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            if (c.HasValue) { r.Colore = c.Value; r.BackColor = c.Value; }
            var dentro = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, BackColor = r.Colore, Location = new Point(22, 18), Margin = new Padding(0) };
            if (titolo != null) {
                var t = new Label { Text = titolo, Font = Tema.F(15, true), ForeColor = Tema.Testo, AutoSize = true, Margin = new Padding(0, 0, 0, 14), BackColor = r.Colore };
                dentro.Controls.Add(t); dentro.SetFlowBreak(t, true);
            }
            r.Controls.Add(dentro);
            pagina.Controls.Add(r);
            // Registering the card lets Larghezze fix its width later.
            riquadri[r] = dentro;
            return dentro;
        }

        // le schede e le righe hanno larghezza fissa: va aggiornata al ridimensionamento
        void Larghezze() {
            // Sizes only cards on a visible page. Example: a page 1000 px wide with 30 px padding
            // on each side gives w = 1000 - 60 - 4 = 936, and the inner panel and each Riga get
            // 892. Below about 564 px of page width, w stays at 500.
            foreach (var kv in riquadri) {
                var pag = kv.Key.Parent;
                if (pag == null || !pag.Visible) continue;
                int w = Math.Max(500, pag.ClientSize.Width - pag.Padding.Horizontal - 4);
                // Equal minimum and maximum widths with height 0 fix the width while AutoSize
                // still chooses the height.
                kv.Key.MinimumSize = kv.Key.MaximumSize = new Size(w, 0);
                kv.Value.MinimumSize = kv.Value.MaximumSize = new Size(w - 44, 0);
                // Only Riga rows are stretched to the inner width; other controls keep their own
                // size.
                foreach (Control c in kv.Value.Controls) if (c is Riga) c.Width = w - 44;
            }
        }

        /// <summary>
        /// Label helper whose background defaults to Tema.Scheda, so labels placed on coloured
        /// bands must pass fondo.
        /// </summary>
        Label Testo(string t, float s, Color c, bool b = false, Color? fondo = null) {
            return new Label { Text = t, Font = Tema.F(s, b), ForeColor = c, AutoSize = true, BackColor = fondo ?? Tema.Scheda, Margin = new Padding(0, 0, 14, 8) };
        }

        void Stato(string t, Color c) { stato.Text = t; stato.ForeColor = c; }

        // ================== LUCI ==================
        Control PaginaLuci() {
            // Builds the lights page as three cards: swatches, preview with brightness and on/off
            // buttons, and the device list. Swatch and slider changes go through the debounce
            // timer, while Altro, Accendi and Spegni call Applica at once.
            var p = NuovaPagina("Luci", "Scegli un colore e a chi mandarlo. Si salva nei dispositivi.");

            // sinistra: colore
            var colori = Scheda(p, "Colore");
            var nomi = new[] { Tuple.Create("Rosso", Color.FromArgb(255, 0, 0)), Tuple.Create("Arancio", Color.FromArgb(255, 90, 0)),
                Tuple.Create("Giallo", Color.FromArgb(255, 200, 0)), Tuple.Create("Verde", Color.FromArgb(0, 255, 0)),
                Tuple.Create("Azzurro", Color.FromArgb(0, 220, 255)), Tuple.Create("Blu", Color.FromArgb(0, 60, 255)),
                Tuple.Create("Viola", Color.FromArgb(150, 0, 255)), Tuple.Create("Rosa", Color.FromArgb(255, 0, 160)),
                Tuple.Create("Bianco", Color.FromArgb(255, 255, 255)) };
            // Each handler captures its own tuple n, so a click applies that swatch's colour.
            foreach (var n in nomi) {
                var t = new Tondino(n.Item2, n.Item1);
                // Picking any colour also turns the lights back on.
                t.Click += (s, e) => { colore = n.Item2; spento = false; Aggiorna(); ritardo.Stop(); ritardo.Start(); };
                tondini.Add(t); colori.Controls.Add(t);
            }
            var piu = new Tondino(Color.White, "Altro") { Piu = true };
            // A cancelled colour dialog changes nothing and sends nothing.
            piu.Click += (s, e) => {
                using (var dlg = new ColorDialog { Color = colore, FullOpen = true })
                    if (dlg.ShowDialog(this) == DialogResult.OK) { colore = dlg.Color; spento = false; Aggiorna(); Applica(); }
            };
            colori.Controls.Add(piu); colori.SetFlowBreak(piu, true);
            lblColore = Testo("", 13, Tema.Grigio); colori.Controls.Add(lblColore);

            // centro: anteprima e luminosità
            var mezzo = Scheda(p, null);
            anteprima = new Anteprima { Margin = new Padding(0, 0, 24, 0), BackColor = Tema.Scheda };
            var pila = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Tema.Scheda, Margin = new Padding(0) };
            lblLuce = Testo("Luminosità 100%", 15, Tema.Testo, true);
            luce = new Cursore { Width = 420, BackColor = Tema.Scheda, Margin = new Padding(0, 0, 0, 12) };
            // Returns while Carica sets the slider, so restoring settings does not start a send.
            luce.Cambiato += (s, e) => { if (caricando) return; spento = false; Aggiorna(); ritardo.Stop(); ritardo.Start(); };
            var pulsanti = new FlowLayoutPanel { AutoSize = true, BackColor = Tema.Scheda, Margin = new Padding(0) };
            var accendi = new Pulsante("Accendi", Tema.Accento, 190, 56, "\uE7E8");
            accendi.Click += (s, e) => { spento = false; Aggiorna(); Applica(); };
            var spegni = new Pulsante("Spegni", Tema.SchedaSu, 190, 56, "\uE7E8");
            spegni.Click += (s, e) => { spento = true; Aggiorna(); Applica(); };
            pulsanti.Controls.Add(accendi); pulsanti.Controls.Add(spegni);
            pila.Controls.Add(lblLuce); pila.Controls.Add(luce); pila.Controls.Add(pulsanti);
            mezzo.Controls.Add(anteprima); mezzo.Controls.Add(pila);

            // sotto: dispositivi
            var disp = Scheda(p, "Dispositivi");
            var righe = new FlowLayoutPanel { AutoSize = true, BackColor = Tema.Scheda, Margin = new Padding(0) };
            var tutti = new Pulsante("Tutti", Tema.SchedaSu, 130, 46, "\uE73E");
            tutti.Font = Tema.F(12, true);
            // Tutti and Nessuno only flip switches; nothing is sent until the next Applica.
            tutti.Click += (s, e) => { foreach (var k in scelte.Values) k.Acceso = true; };
            var nessuno = new Pulsante("Nessuno", Tema.SchedaSu, 150, 46, "\uE711");
            nessuno.Font = Tema.F(12, true);
            nessuno.Click += (s, e) => { foreach (var k in scelte.Values) k.Acceso = false; };
            var cerca = new Pulsante("Cerca di nuovo", Tema.SchedaSu, 210, 46, "\uE72C");
            cerca.Font = Tema.F(12, true);
            cerca.Click += (s, e) => Cerca();
            righe.Controls.Add(tutti); righe.Controls.Add(nessuno); righe.Controls.Add(cerca);
            disp.Controls.Add(righe); disp.SetFlowBreak(righe, true);
            // The device card is kept so Cerca can append rows after its first two controls, the
            // title and the button row.
            listaDisp = disp;

            Aggiorna();
            return p;
        }

        /// <summary>
        /// Repaints the lights page from colore, luce and spento without sending anything. The
        /// preview scales each channel by brightness with integer division, so (0, 60, 255) at 50%
        /// becomes (0, 30, 127). Colours with brightness under 0.15 tint the slider with
        /// Tema.Accento instead. The label names the swatch whose colour equals colore, or
        /// personalizzato if none does, followed by the hex form such as #003CFF.
        /// </summary>
        void Aggiorna() {
            // Guard for calls made before PaginaLuci has created the controls.
            if (lblLuce == null) return;
            lblLuce.Text = spento ? "Luci spente" : "Luminosità " + luce.Valore + "%";
            var prev = Color.FromArgb(colore.R * luce.Valore / 100, colore.G * luce.Valore / 100, colore.B * luce.Valore / 100);
            anteprima.Colore = prev; anteprima.Spento = spento; anteprima.Invalidate();
            luce.Colore = colore.GetBrightness() < 0.15f ? Tema.Accento : colore; luce.Invalidate();
            string qualeColore = "personalizzato";
            foreach (var t in tondini) { t.Scelto = (t.Colore == colore); if (t.Scelto) qualeColore = t.Text; t.Invalidate(); }
            lblColore.Text = "Colore scelto: " + qualeColore + "   (" + ColorTranslator.ToHtml(colore) + ")";
        }

        // icona per il dispositivo
        static string IconaDi(LedDevice d) {
            // Chooses a glyph by the device's concrete class; any other LedDevice gets the last,
            // default glyph.
            if (d is MsiGK30) return "\uE765";
            if (d is QuadCastS) return "\uE720";
            if (d is Gladius3) return "\uE962";
            return "\uE950";
        }

        void Cerca() {
            // Old handles are disposed and both collections emptied before enumerating again. This
            // way a device never appears twice, and scelte holds only current devices. The lock
            // waits for a send still running on that device (Applica).
            foreach (var d in dispositivi) lock (d) d.Dispose();
            dispositivi.Clear(); scelte.Clear();
            while (listaDisp.Controls.Count > 2) listaDisp.Controls.RemoveAt(2);
            Stato("Cerco i dispositivi...", Tema.Grigio);
            // Refresh paints the status text now, because the search below runs on the UI thread
            // and blocks painting until it ends.
            Refresh();
            var perche = new List<string>();
            dispositivi = LedDevice.Trova(HidDevice.Enumerate(), perche);
            foreach (var d in dispositivi) {
                var r = new Riga(IconaDi(d), d.Nome, d.Nota, true);
                // Each found device gets a row built with true as the last argument, and that
                // row's switch is recorded in scelte, which is all that Applica reads.
                scelte[d] = r.Interr;
                listaDisp.Controls.Add(r); listaDisp.SetFlowBreak(r, true);
            }
            // componenti senza comando pubblicato: spiegazione onesta
            var senza = new[] {
                Tuple.Create("\uE950", "RAM Kingston FURY", "per ora no: serve un driver speciale"),
                Tuple.Create("\uE7F4", "Scheda video Gigabyte RTX 4060 Ti", "per ora no: comando sconosciuto"),
                Tuple.Create("\uE9CA", "Dissipatore e ventole", "seguono la scheda madre (prese ARGB)") };
            // These fixed rows are built with false and never enter scelte, so no colour is ever
            // sent to them; they are rebuilt after every search.
            foreach (var x in senza) { var r = new Riga(x.Item1, x.Item2, x.Item3, false); listaDisp.Controls.Add(r); listaDisp.SetFlowBreak(r, true); }
            Larghezze();
            Stato("Trovati " + dispositivi.Count + " dispositivi con luci.", Tema.Verde);
        }

        // ================== Applica (a mano) ==================
        void Applica() {
            // Sends the current colour and brightness, or the off command, to every device whose
            // switch is on.
            var scelti = new List<LedDevice>();
            foreach (var kv in scelte) if (kv.Value.Acceso) scelti.Add(kv.Key);
            // With no switch on, nothing is sent and nothing is saved.
            if (scelti.Count == 0) { Stato("Accendi l'interruttore di almeno un dispositivo.", Tema.Arancio); return; }
            Stato("Mando il colore...", Tema.Grigio);
            // Values are copied before queueing, so the pool thread uses what was chosen at this
            // moment even if the UI keeps changing.
            Color c0 = colore; int l = luce.Valore; bool off = spento;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate {
                var bad = new List<string>();
                foreach (var d in scelti) {
                    bool ok;
                    // The lock is the same one Cerca and FormClosed take before disposing, so a
                    // send never overlaps disposal. A thrown exception and a false return both
                    // count as no reply.
                    try { lock (d) ok = off ? d.Spegni() : d.Colore(c0, l); } catch { ok = false; }
                    if (!ok) bad.Add(d.Nome);
                }
                // BeginInvoke throws once the window is closed; FormClosed has saved the settings.
                try { BeginInvoke((Action)(() => {
                    // Success names the number of devices sent to; otherwise the devices that did
                    // not reply are listed in red. Settings are saved in both cases.
                    if (bad.Count == 0) Stato(off ? "Luci spente." : "Fatto! Colore mandato a " + scelti.Count + " dispositivi.", Tema.Verde);
                    else Stato("Non risponde: " + String.Join(", ", bad), Tema.Rosso);
                    Salva();
                })); } catch { }
            });
        }

        // ================== COMPONENTI ==================
        Control PaginaComponenti() {
            // Only the titled page is created here; CaricaComponenti fills it the first time page
            // 1 is shown.
            pagComp = NuovaPagina("Componenti", "Cosa c'è dentro il tuo PC.");
            return pagComp;
        }
        /// <summary>
        /// Reads the component text on a pool thread, then on the UI thread turns it into one card
        /// per section. Sections are split at blank lines; the first line is the title and the rest
        /// are the lines. Example: "SCHEDA MADRE\nModello X\nBIOS 1.2" gives a card titled "Scheda
        /// madre" with two lines, the BIOS line in grey.
        /// </summary>
        void CaricaComponenti() {
            Stato("Leggo i componenti...", Tema.Grigio);
            System.Threading.ThreadPool.QueueUserWorkItem(delegate {
                string testo = Componenti.Testo();
                // BeginInvoke throws once the window is closed, hence the empty catch.
                try { BeginInvoke((Action)(() => {
                    while (pagComp.Controls.Count > 2) pagComp.Controls.RemoveAt(2);
                    var icone = new Dictionary<string, string> { { "PROCESSORE", "\uE950" }, { "SCHEDA MADRE", "\uE964" }, { "SCHEDE VIDEO", "\uE7F4" },
                        { "MEMORIA RAM", "\uE950" }, { "DISCHI", "\uEDA2" }, { "SISTEMA", "\uE770" } };
                    // ogni sezione del testo diventa una scheda
                    foreach (string blocco in testo.Replace("\r", "").Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries)) {
                        var righe = new List<string>(blocco.Split('\n'));
                        righe.RemoveAll(x => x.Trim() == "");
                        // Blank lines are dropped first, so a section made only of whitespace is
                        // skipped and the trimmed title always has a first character for
                        // Substring(0, 1).
                        if (righe.Count == 0) continue;
                        string titolo = righe[0].Trim();
                        var s = Scheda(pagComp, null);
                        // Titles missing from the table get the default glyph.
                        string icona; if (!icone.TryGetValue(titolo, out icona)) icona = "\uE950";
                        var ic = new Label { Text = icona, Font = Tema.Icone(18), ForeColor = Tema.Accento, AutoSize = true, BackColor = Tema.Scheda, Margin = new Padding(0, 4, 10, 10) };
                        // Titles become sentence case, with the first letter kept and the rest
                        // lowered; MEMORIA RAM is handled separately so RAM stays in capitals.
                        var t = Testo(titolo == "MEMORIA RAM" ? "Memoria RAM" : titolo.Substring(0, 1) + titolo.Substring(1).ToLower(), 15, Tema.Testo, true);
                        s.Controls.Add(ic); s.Controls.Add(t); s.SetFlowBreak(t, true);
                        foreach (string r in righe.Skip(1)) {
                            var l = Testo(r.Trim(), 13, Tema.Testo);
                            l.Margin = new Padding(0, 0, 0, 6);
                            // Lines starting with Totale or BIOS are greyed as secondary details.
                            if (r.Trim().StartsWith("Totale") || r.Trim().StartsWith("BIOS")) l.ForeColor = Tema.Grigio;
                            s.Controls.Add(l); s.SetFlowBreak(l, true);
                        }
                    }
                    Larghezze();
                    Stato("Componenti letti.", Tema.Verde);
                })); } catch { }
            });
        }

        // ================== CONFLITTI ==================
        Control PaginaConflitti() {
            pagConf = NuovaPagina("Conflitti", "Altri programmi che comandano le stesse luci: se sono accesi, i colori cambiano da soli.");
            return pagConf;
        }
        /// <summary>
        /// Scans for other lighting software synchronously on the UI thread and rebuilds the page.
        /// The top band is red when any entry's Stato starts with ACCESO and green otherwise. Its
        /// text tells apart three cases: some entries running, entries installed but none running,
        /// and nothing found.
        /// </summary>
        void AggiornaConflitti() {
            // Returns if called before the page exists.
            if (pagConf == null) return;
            var cosa = Conflitti.Trova();
            // tolgo le schede vecchie
            pagConf.SuspendLayout();
            // The page's old cards leave riquadri before their controls leave the page.
            foreach (var k in new List<Riquadro>(riquadri.Keys)) if (k.Parent == pagConf) riquadri.Remove(k);
            while (pagConf.Controls.Count > 2) pagConf.Controls.RemoveAt(2);
            int acceso = cosa.FindAll(x => x.Stato.StartsWith("ACCESO")).Count;
            var fascia = Scheda(pagConf, null, acceso > 0 ? Color.FromArgb(70, 30, 34) : Color.FromArgb(24, 60, 44));
            ((Riquadro)fascia.Parent).BordoRgb = false;
            fascia.Controls.Add(new Label { Text = acceso > 0 ? "\uE7BA" : "\uE73E", Font = Tema.Icone(22), ForeColor = acceso > 0 ? Tema.Rosso : Tema.Verde, AutoSize = true, BackColor = fascia.BackColor, Margin = new Padding(0, 2, 14, 0) });
            fascia.Controls.Add(Testo(acceso > 0 ? acceso + " cose accese si litigano le luci" : (cosa.Count > 0 ? "Niente di acceso, ma c'è ancora roba installata" : "Tutto pulito!"), 16, Tema.Testo, true, fascia.BackColor));
            var bottoni = new FlowLayoutPanel { AutoSize = true, BackColor = Tema.Fondo, Margin = new Padding(0, 0, 0, 8) };
            var controlla = new Pulsante("Controlla", Tema.SchedaSu, 180, 52, "\uE72C");
            controlla.Click += (s, e) => AggiornaConflitti();
            bottoni.Controls.Add(controlla);
            var ferma = new Pulsante("Chiudi i programmi accesi", Color.FromArgb(160, 100, 20), 320, 52, "\uE711");
            // Programs are closed only after a Yes. The page is then rescanned so the band shows
            // what is still running, and n is the count returned by Conflitti.ChiudiProgrammi.
            ferma.Click += (s, e) => {
                if (MessageBox.Show(this, "Chiudo adesso i programmi delle luci accesi?\n(Non disinstallo niente.)", "Yo PC Control", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                int n = Conflitti.ChiudiProgrammi();
                AggiornaConflitti();
                Stato("Chiusi " + n + " programmi. I servizi ASUS possono riaccenderli: per toglierli usa i pulsanti rossi \"Togli\".", Tema.Arancio);
            };
            bottoni.Controls.Add(ferma);
            // pulsanti per togliere del tutto quello che e' installato
            foreach (var g in new[] { Gruppo.Asus(), Gruppo.Razer() }) if (g.CeQualcosa()) {
                // A removal button appears only for a group that reports something installed. A
                // group recognised by its name prefix gets a different label; the others use their
                // own name.
                var tolgo = new Pulsante("Togli " + (g.Nome.StartsWith("ASUS") ? "Armoury Crate" : g.Nome), Color.FromArgb(185, 45, 45), 250, 52, "\uE74D");
                tolgo.Click += (s, e) => {
                    // Removal needs two confirmations, and backing out of either stops before
                    // Avvia. A false from Avvia shows the not-started message.
                    if (!Conferma.Chiedi(this, "Togli " + g.Nome, g.Spiega, g.Elenco(), "Avanti")) return;
                    if (!Conferma.Chiedi(this, "Sei sicuro?", "Windows ti chiederà il permesso di amministratore.\nSi apre una finestra blu che fa tutto da sola.\nAlla fine riavvia il PC.", null, "Sì, togli")) return;
                    if (g.Avvia()) Stato("Rimozione di " + g.Nome + " avviata: segui la finestra blu, poi riavvia il PC.", Tema.Verde);
                    else Stato("Rimozione non avviata.", Tema.Arancio);
                };
                bottoni.Controls.Add(tolgo);
            }
            pagConf.Controls.Add(bottoni);
            // The list card appears only when something was found; entries whose Stato starts with
            // ACCESO get a red icon.
            if (cosa.Count > 0) {
                var s = Scheda(pagConf, "Trovati sul PC");
                foreach (var x in cosa) {
                    bool acc = x.Stato.StartsWith("ACCESO");
                    var r = new Riga("\uE91F", x.Nome, x.Tipo + "  -  " + x.Stato, false) { ColoreIcona = acc ? Tema.Rosso : Tema.Grigio };
                    s.Controls.Add(r); s.SetFlowBreak(r, true);
                }
            }
            pagConf.ResumeLayout();
            Larghezze();
        }

        // ================== PULISCI CACHE ==================
        Control PaginaCache() {
            // Static page. The Guarda button calls Esegui(true) and Pulisci calls Esegui(false);
            // the text each call returns replaces the result label.
            pagCache = NuovaPagina("Pulisci cache", "Cache degli shader NVIDIA: la mette da parte e NVIDIA ne rifa una pulita.");
            var s = Scheda(pagCache, null);
            var sp = Testo("Non cancella niente: sposta i file in \"DXCache_vecchia_<data>\".\nI file in uso vengono saltati, si può usare quando vuoi.", 13, Tema.Grigio);
            s.Controls.Add(sp); s.SetFlowBreak(sp, true);
            var bottoni = new FlowLayoutPanel { AutoSize = true, BackColor = Tema.Scheda, Margin = new Padding(0, 6, 0, 0) };
            var guarda = new Pulsante("Guarda quanta ce n'è", Tema.SchedaSu, 290, 54, "\uE721"); guarda.Click += (s2, e2) => lblCache.Text = PulisciCache.Esegui(true);
            var mette = new Pulsante("Pulisci", Tema.Accento, 180, 54, "\uE74D"); mette.Click += (s2, e2) => { lblCache.Text = PulisciCache.Esegui(false); Stato("Cache messa da parte.", Tema.Verde); };
            var cancella = new Pulsante("Cancella cache vecchie", Color.FromArgb(160, 100, 20), 310, 54, "\uE711");
            // The old folders are deleted only after a Yes.
            cancella.Click += (s2, e2) => { if (MessageBox.Show(this, "Cancello per sempre le cartelle \"DXCache_vecchia_...\"?", "Yo PC Control", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes) lblCache.Text = PulisciCache.CancellaVecchie(); };
            bottoni.Controls.Add(guarda); bottoni.Controls.Add(mette); bottoni.Controls.Add(cancella);
            s.Controls.Add(bottoni);
            var ris = Scheda(pagCache, "Risultato");
            lblCache = Testo("Premi \"Guarda quanta ce n'è\" per vedere.", 13, Tema.Testo);
            ris.Controls.Add(lblCache);
            return pagCache;
        }

        // ================== AVVIO ==================
        Control PaginaAvvio() {
            pagAvvio = NuovaPagina("Avvio", "Programmi che partono da soli quando accendi il PC. Spegnerli non li cancella: puoi riaccenderli quando vuoi.");
            return pagAvvio;
        }
        /// <summary>
        /// Rebuilds the startup page from Avvio.Elenco. It shows a band counting enabled entries
        /// judged Sicuro, the action buttons, a legend of the four icon colours, then one card for
        /// enabled and one for disabled entries, each skipped when empty. Example: with 3 entries
        /// on and Sicuro, the band is amber with "3 programmi inutili partono da soli" and the bulk
        /// button appears.
        /// </summary>
        void AggiornaAvvio() {
            var el = Avvio.Elenco();
            pagAvvio.SuspendLayout();
            foreach (var k in new List<Riquadro>(riquadri.Keys)) if (k.Parent == pagAvvio) riquadri.Remove(k);
            while (pagAvvio.Controls.Count > 2) pagAvvio.Controls.RemoveAt(2);
            int sicuri = el.FindAll(v => v.Acceso && v.Giudizio == Giudizio.Sicuro).Count;
            var fascia = Scheda(pagAvvio, null, sicuri > 0 ? Color.FromArgb(70, 52, 22) : Color.FromArgb(24, 60, 44));
            ((Riquadro)fascia.Parent).BordoRgb = false;
            fascia.Controls.Add(new Label { Text = sicuri > 0 ? "\uE7BA" : "\uE73E", Font = Tema.Icone(22), ForeColor = sicuri > 0 ? Tema.Arancio : Tema.Verde, AutoSize = true, BackColor = fascia.BackColor, Margin = new Padding(0, 2, 14, 0) });
            fascia.Controls.Add(Testo(sicuri > 0 ? sicuri + " programmi inutili partono da soli" : "Avvio pulito!", 16, Tema.Testo, true, fascia.BackColor));
            var bottoni = new FlowLayoutPanel { AutoSize = true, BackColor = Tema.Fondo, Margin = new Padding(0, 0, 0, 8) };
            var controlla = new Pulsante("Controlla", Tema.SchedaSu, 180, 52, "\uE72C");
            controlla.Click += (s, e) => AggiornaAvvio();
            bottoni.Controls.Add(controlla);
            if (sicuri > 0) {
                var spegni = new Pulsante("Spegni tutti quelli verdi", Tema.Verde, 320, 52, "\uE73E");
                spegni.Click += (s, e) => {
                    int n = 0;
                    // Counts only entries for which Avvio.Imposta returns true, then rebuilds the
                    // page from a fresh list.
                    foreach (var v in el) if (v.Acceso && v.Giudizio == Giudizio.Sicuro) { if (Avvio.Imposta(v, false)) n++; }
                    Stato("Spenti " + n + " programmi all'avvio. Vale dalla prossima accensione.", Tema.Verde);
                    AggiornaAvvio();
                };
                bottoni.Controls.Add(spegni);
            }
            pagAvvio.Controls.Add(bottoni);
            // spiegazione dei 4 colori
            var leg = Scheda(pagAvvio, null);
            foreach (var l in new[] { Tuple.Create(Tema.Verde, "Verde: si può spegnere"),
                Tuple.Create(Tema.Arancio, "Giallo: meglio lasciare"),
                Tuple.Create(Tema.Rosso, "Rosso: non toccare"),
                Tuple.Create(Tema.Grigio, "Grigio: non lo conosco") }) {
                var p = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Tema.Scheda, Margin = new Padding(0, 0, 18, 4) };
                p.Controls.Add(new Label { Text = "\uE91F", Font = Tema.Icone(14), ForeColor = l.Item1, AutoSize = true, BackColor = Tema.Scheda, Margin = new Padding(0, 3, 6, 0) });
                p.Controls.Add(Testo(l.Item2, 12.5f, Tema.Testo));
                leg.Controls.Add(p);
            }
            foreach (var gruppo in new[] { Tuple.Create(true, "Partono all'accensione"), Tuple.Create(false, "Già spenti") }) {
                var tanti = el.FindAll(v => v.Acceso == gruppo.Item1);
                if (tanti.Count == 0) continue;
                var s = Scheda(pagAvvio, gruppo.Item2 + "  (" + tanti.Count + ")");
                foreach (var v in tanti) {
                    // Icon colour follows Giudizio: green Sicuro, amber Lascia, red NonToccare,
                    // grey for any other value; machine-wide entries get a suffix.
                    var r = new Riga("\uE91F", v.Nome, v.Spiega + (v.Macchina ? "   [per tutti gli utenti]" : ""), true) {
                        ColoreIcona = v.Giudizio == Giudizio.Sicuro ? Tema.Verde : v.Giudizio == Giudizio.Lascia ? Tema.Arancio : v.Giudizio == Giudizio.NonToccare ? Tema.Rosso : Tema.Grigio };
                    // The switch is set to the current state before the handler is attached, so
                    // this first value never reaches Avvio.Imposta.
                    r.Interr.Acceso = v.Acceso;
                    // Per-row flag the handler checks first. It is raised while the code itself
                    // puts the switch back, so any change event from that reset does nothing.
                    bool ignora = false;
                    r.Interr.Cambiato += (s2, e2) => {
                        if (ignora) return;
                        bool voglio = r.Interr.Acceso;
                        // Turning off a NonToccare entry needs a Yes; otherwise the switch goes
                        // back on and nothing is written.
                        if (!voglio && v.Giudizio == Giudizio.NonToccare)
                            if (MessageBox.Show(this, v.Nome + " è importante per Windows.\nSpegnerlo può dare problemi. Lo spengo lo stesso?", "Yo PC Control", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) {
                                ignora = true; r.Interr.Acceso = true; ignora = false; return;
                            }
                        // If Imposta fails, the switch returns to its old state so the row keeps
                        // showing the real setting.
                        if (Avvio.Imposta(v, voglio)) Stato(v.Nome + (voglio ? ": parte di nuovo all'avvio." : ": non parte più all'avvio."), Tema.Verde);
                        else { Stato("Non sono riuscito a cambiare " + v.Nome + ".", Tema.Rosso); ignora = true; r.Interr.Acceso = !voglio; ignora = false; }
                    };
                    s.Controls.Add(r); s.SetFlowBreak(r, true);
                }
            }
            pagAvvio.ResumeLayout();
            Larghezze();
        }

        // ================== BIOS ==================
        Control PaginaBios() {
            pagBios = NuovaPagina("BIOS", "Come la scheda madre rimette Armoury Crate in Windows, e come impedirlo.");
            return pagBios;
        }
        /// <summary>
        /// Rebuilds the BIOS page from Bios.Controlla. The band is red if any check is NonToccare,
        /// each check gets a coloured row, and the block button reflects Bios.Bloccato as read at
        /// build time.
        /// </summary>
        void AggiornaBios() {
            var el = Bios.Controlla();
            pagBios.SuspendLayout();
            foreach (var k in new List<Riquadro>(riquadri.Keys)) if (k.Parent == pagBios) riquadri.Remove(k);
            while (pagBios.Controls.Count > 2) pagBios.Controls.RemoveAt(2);
            int male = el.FindAll(x => x.Esito == Giudizio.NonToccare).Count;
            var fascia = Scheda(pagBios, null, male > 0 ? Color.FromArgb(70, 30, 34) : Color.FromArgb(24, 60, 44));
            ((Riquadro)fascia.Parent).BordoRgb = false;
            fascia.Controls.Add(new Label { Text = male > 0 ? "\uE7BA" : "\uE73E", Font = Tema.Icone(22), ForeColor = male > 0 ? Tema.Rosso : Tema.Verde, AutoSize = true, BackColor = fascia.BackColor, Margin = new Padding(0, 2, 14, 0) });
            fascia.Controls.Add(Testo(male > 0 ? "Attenzione: il BIOS sta ancora reinstallando" : "Il BIOS non reinstalla più niente", 16, Tema.Testo, true, fascia.BackColor));
            var s = Scheda(pagBios, "Controlli");
            foreach (var c in el) {
                // Any result other than Sicuro or Lascia is shown red here; the startup page uses
                // grey for unknown entries instead.
                var r = new Riga("\uE91F", c.Titolo, c.Dettaglio, false) { ColoreIcona = c.Esito == Giudizio.Sicuro ? Tema.Verde : c.Esito == Giudizio.Lascia ? Tema.Arancio : Tema.Rosso };
                s.Controls.Add(r); s.SetFlowBreak(r, true);
            }
            var bottoni = new FlowLayoutPanel { AutoSize = true, BackColor = Tema.Fondo, Margin = new Padding(0, 0, 0, 8) };
            var controlla = new Pulsante("Controlla", Tema.SchedaSu, 180, 52, "\uE72C");
            controlla.Click += (s2, e2) => AggiornaBios();
            bottoni.Controls.Add(controlla);
            // The click handler captures bloccato, and the page is rebuilt after every click, so
            // the next click sees the new state.
            bool bloccato = Bios.Bloccato();
            var blocca = new Pulsante(bloccato ? "Togli il blocco in Windows" : "Metti il blocco in Windows",
                bloccato ? Tema.SchedaSu : Tema.Accento, 340, 52, bloccato ? "\uE785" : "\uE72E");
            blocca.Click += (s2, e2) => {
                string che = bloccato
                    ? "Tolgo il valore DisableWpbtExecution: Windows torna a comportarsi come prima."
                    : "Scrivo nel registro DisableWpbtExecution = 1 (in HKLM\\SYSTEM\\CurrentControlSet\\Control\\Session Manager).\nWindows non eseguirà più i programmi messi dal BIOS.\n\nNon è documentato da Microsoft: lo usano strumenti noti (winutil). Si toglie con lo stesso pulsante.";
                if (!Conferma.Chiedi(this, bloccato ? "Togli il blocco" : "Metti il blocco", che + "\n\nServe il permesso di amministratore. Vale dal prossimo avvio.", null, bloccato ? "Togli" : "Metti il blocco")) return;
                // ImpostaBlocco is asked for the opposite of the current state; a false return
                // means it was not done.
                if (Bios.ImpostaBlocco(!bloccato)) Stato(bloccato ? "Blocco tolto." : "Blocco messo: vale dal prossimo avvio.", Tema.Verde);
                else Stato("Non fatto (permesso negato o errore).", Tema.Arancio);
                AggiornaBios();
            };
            bottoni.Controls.Add(blocca);
            pagBios.Controls.Add(bottoni);
            var s3 = Scheda(pagBios, "Come funziona");
            foreach (var r in new[] {
                "Windows ha una funzione, WPBT (Windows Platform Binary Table), che permette al BIOS di mettere un programma in Windows a ogni accensione.",
                "ASUS la usa per installare Armoury Crate. L'opzione nel BIOS è accesa di fabbrica e non lo dice: per questo dopo averlo tolto ritornava.",
                "Per spegnerla: BIOS (Canc all'accensione) → Tool → ASUS Armoury Crate → \"Download & Install ARMOURY CRATE app\" → Disabled → F10.",
                "Il controllo qui sopra guarda il file wpbbin.exe: se è più vecchio dell'ultima accensione, il BIOS non ha messo niente." }) {
                // Long explanation lines are capped at 900 px so they wrap.
                var l = Testo(r, 13, Tema.Testo); l.MaximumSize = new Size(900, 0); l.Margin = new Padding(0, 0, 0, 10);
                s3.Controls.Add(l); s3.SetFlowBreak(l, true);
            }
            pagBios.ResumeLayout(); Larghezze();
        }

        // ================== LICENZA ==================
        Control PaginaLicenza() {
            // The subtitle reads Licenza.OreProva once, at construction; the rest of the page is
            // built by AggiornaLicenza.
            pagLic = NuovaPagina("Licenza", "Yo PC Control si prova gratis per " + Licenza.OreProva + " ore di utilizzo. Poi si sblocca con un pagamento unico.");
            return pagLic;
        }

        /// <summary>
        /// Rebuilds the licence page in one of three states: unlocked (green band), trial finished
        /// (red band) or trial running (blue band showing Licenza.Stato()). The purchase and code
        /// cards appear only while the program is not unlocked; the privacy card is always shown.
        /// </summary>
        void AggiornaLicenza() {
            pagLic.SuspendLayout();
            foreach (var k in new List<Riquadro>(riquadri.Keys)) if (k.Parent == pagLic) riquadri.Remove(k);
            while (pagLic.Controls.Count > 2) pagLic.Controls.RemoveAt(2);
            bool sb = Licenza.Sbloccata;
            bool finita = Licenza.ProvaFinita;
            var fascia = Scheda(pagLic, null, sb ? Color.FromArgb(24, 60, 44) : (finita ? Color.FromArgb(70, 30, 34) : Color.FromArgb(20, 40, 80)));
            ((Riquadro)fascia.Parent).BordoRgb = false;
            fascia.Controls.Add(new Label { Text = sb ? "\uE73E" : (finita ? "\uE72E" : "\uE823"), Font = Tema.Icone(22),
                ForeColor = sb ? Tema.Verde : (finita ? Tema.Rosso : Tema.Ciano), AutoSize = true, BackColor = fascia.BackColor, Margin = new Padding(0, 2, 14, 0) });
            fascia.Controls.Add(Testo(sb ? "Versione completa: grazie!" : (finita ? "La prova è finita" : Licenza.Stato()), 16, Tema.Testo, true, fascia.BackColor));
            if (!sb) {
                var sp = Scheda(pagLic, "Sblocca Yo PC Control");
                var txt = Testo("Pagamento unico di " + Licenza.Prezzo + ". Vale per sempre, su un massimo di 3 PC.\nDopo il pagamento il programma si sblocca da solo in pochi secondi.",
                    13, Tema.Testo);
                sp.Controls.Add(txt); sp.SetFlowBreak(txt, true);
                var compra = new Pulsante("Compra (" + Licenza.Prezzo + ")", Tema.Accento, 260, 54, "\uE7BF");
                compra.Enabled = true;
                // Opening the payment page starts polling, so the program unlocks without a
                // restart.
                compra.Click += (s, e) => { Licenza.Compra(); Stato("Pagina di pagamento aperta. Appena paghi, il programma si sblocca da solo.", Tema.Ciano); AttendiPagamento(); };
                sp.Controls.Add(compra); sp.SetFlowBreak(compra, true);
                var ha = Scheda(pagLic, "Hai già un codice?");
                var cod = new TextBox { Width = 330, Font = Tema.F(15, false), BackColor = Tema.SchedaSu, ForeColor = Tema.Testo, BorderStyle = BorderStyle.FixedSingle, CharacterCasing = CharacterCasing.Upper, Margin = new Padding(0, 6, 12, 12) };
                var att = new Pulsante("Attiva", Tema.SchedaSu, 160, 50, "\uE73E");
                // Attiva runs on the UI thread. Its returned text goes to the status line, green
                // if the program is now unlocked, and the page and sidebar are rebuilt either way.
                att.Click += (s, e) => {
                    Stato("Controllo il codice...", Tema.Grigio);
                    string r = Licenza.Attiva(cod.Text);
                    Stato(r, Licenza.Sbloccata ? Tema.Verde : Tema.Arancio);
                    AggiornaLicenza(); AggiornaBarraLicenza();
                };
                ha.Controls.Add(cod); ha.Controls.Add(att);
            }
            var pri = Scheda(pagLic, "Privacy");
            // The second line shows the value of Licenza.Pc that the privacy text says is sent.
            foreach (var r in new[] { "Il programma si collega a internet solo per chiedere a licenze.example se questo PC è sbloccato.",
                "Manda soltanto un numero anonimo del PC: " + Licenza.Pc, "Nessuna pubblicità, nessuna statistica, non parte da solo all'accensione." }) {
                var l = Testo(r, 12.5f, Tema.Grigio); l.MaximumSize = new Size(900, 0);
                pri.Controls.Add(l); pri.SetFlowBreak(l, true);
            }
            var fine = Testo("© 2026 Mario Rossi (Studio Esempio) · licenze.example · Tutti i diritti riservati.", 11.5f, Tema.Grigio);
            pri.Controls.Add(fine);
            pagLic.ResumeLayout(); Larghezze();
        }

        /// <summary>
        /// Polls the licence every 5 s for up to 15 minutes after a purchase click, about 180
        /// checks. Each check runs on a pool thread, and the stop test runs on the UI thread. Once
        /// the program is unlocked or the deadline has passed, the timer stops and the page and
        /// sidebar are rebuilt. A new call stops the previous poller first, so repeated clicks
        /// leave a single one running.
        /// </summary>
        void AttendiPagamento() {
            if (attesaPag != null) attesaPag.Stop();
            // The deadline is fixed at call time and is not reset by later ticks.
            var fine = DateTime.Now.AddMinutes(15);
            attesaPag = new Timer { Interval = 5000 };
            attesaPag.Tick += (s, e) => {
                System.Threading.ThreadPool.QueueUserWorkItem(delegate {
                    Licenza.Controlla();
                    // The result is read back on the UI thread, where the timer and the controls
                    // live. BeginInvoke throws once the window is closed, hence the empty catch.
                    try { BeginInvoke((Action)(() => {
                        if (Licenza.Sbloccata || DateTime.Now > fine) {
                            attesaPag.Stop();
                            AggiornaLicenza(); AggiornaBarraLicenza();
                            if (Licenza.Sbloccata) Stato("Sbloccato! Grazie.", Tema.Verde);
                        }
                    })); } catch { }
                });
            };
            attesaPag.Start();
        }

        /// <summary>
        /// Shows the Licenza.Stato() text: green when unlocked, red when the trial is over, cyan
        /// otherwise. The guard covers calls made before the label is created.
        /// </summary>
        void AggiornaBarraLicenza() {
            if (lblLicBarra == null) return;
            lblLicBarra.Text = Licenza.Stato();
            lblLicBarra.ForeColor = Licenza.Sbloccata ? Tema.Verde : (Licenza.ProvaFinita ? Tema.Rosso : Tema.Ciano);
        }

        /// <summary>
        /// Settings file in the folder returned by Rimozione.Cartella().
        /// </summary>
        string FileImp { get { return System.IO.Path.Combine(Rimozione.Cartella(), "impostazioni.txt"); } }

        /// <summary>
        /// Writes three lines: the HTML colour, the brightness, and 1 when off or 0 when on, for
        /// example #003CFF, 80, 0. Any write error is ignored.
        /// </summary>
        void Salva() {
            try {
                System.IO.File.WriteAllText(FileImp, ColorTranslator.ToHtml(colore) + "\n" + luce.Valore + "\n" + (spento ? "1" : "0"));
            } catch { }
        }
        /// <summary>
        /// Reads those three lines back. Brightness is clamped to 5..100, so a saved 250 becomes
        /// 100 and 0 becomes 5. Any error, such as a missing file, fewer than three lines or a bad
        /// number, stops reading at that point: values already read stay, the rest keep their
        /// defaults, and Aggiorna then repaints.
        /// </summary>
        void Carica() {
            // Set while luce.Valore changes, so the slider handler returns without scheduling a
            // send.
            caricando = true;
            try {
                var r = System.IO.File.ReadAllLines(FileImp);
                colore = ColorTranslator.FromHtml(r[0]);
                luce.Valore = Math.Max(5, Math.Min(100, int.Parse(r[1])));
                spento = (r[2] == "1");
            } catch { }
            caricando = false;
            Aggiorna();
        }
    }
}
