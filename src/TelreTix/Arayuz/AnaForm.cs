/*
 * Builds the tray program's main window and connects it to the background services. When the
 * window handle is created, it starts the local port, update checks, old-job cleanup, the FOSI
 * login and CAD detection; when the window closes, it stops them. Background threads reach the
 * controls only through UI, which posts with BeginInvoke and drops the call if no handle exists.
 * Jobs are created by Donustur and reported back through JobService.Degisti, which adds or updates
 * one list row per JobId. A user close only hides the window to the tray; the Çıkış item or a
 * non-user close reason ends the program.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using TelreTix.Infrastructure;
using TelreTix.Models;
using TelreTix.Services;

namespace TelreTix.Arayuz
{
    /// <summary>
    /// Tepsi penceresi: durum (SolidWorks, FOSI, yerel kapı), FOSI girişi, dönüştürmeler ve iş listesi;
    /// gelişmiş görünümde ayarlar ve günlük de. Pencereyi kapatmak tepsiye indirir, "Çıkış" programı bitirir.
    /// </summary>
    internal sealed class AnaForm : Form
    {
        /// <summary>
        /// This is the per-user Run key; AyarKaydet writes or deletes the CalistirDegeri value here
        /// so that the program starts at logon in tray mode.
        /// </summary>
        private const string CalistirAnahtari = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string CalistirDegeri = "BelvaNix Connector";
        private const string Baslik = "BelvaNix Connector";

        private readonly FosiConnection _fosi = new FosiConnection();
        /// <summary>
        /// Shared status object that starts as STARTING. SolidWorksAra fills it on a pool thread
        /// and SolidWorksTesti fills it on the UI thread, and both pass it to FOSI through
        /// DurumBildir.
        /// </summary>
        private readonly AgentStatus _durum = new AgentStatus { AgentVersion = AgentSettings.AgentVersion, Durum = AgentDurumu.STARTING };
        private readonly NotifyIcon _tepsi;
        private readonly Label _swEtiket = new Label { AutoSize = true, Text = "SolidWorks: aranıyor…" };
        private readonly Label _fosiEtiket = new Label { AutoSize = true };
        private readonly Label _kapiEtiket = new Label { AutoSize = true, Text = "Yerel kapı: —" };
        private readonly TextBox _eposta = new TextBox { Width = 220 };
        private readonly TextBox _parola = new TextBox { Width = 140, UseSystemPasswordChar = true };
        private readonly ListView _isler = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
        /// <summary>
        /// Assigned only in the advanced view; in the simple view it stays null and Log_Satir is
        /// never subscribed.
        /// </summary>
        private readonly TextBox _gunluk;
        // --tray: Application.Run pencereyi gösteremez; "Aç" ile açılır.
        private bool _tepside;
        /// <summary>
        /// Set only by the Çıkış menu item, so that OnFormClosing lets the close go ahead.
        /// </summary>
        private bool _cikis;
        /// <summary>
        /// Guards OnHandleCreated so the services start only once, even if the handle is created
        /// again.
        /// </summary>
        private bool _basladi;

        public AnaForm(bool tepsidenBasla, bool? zorlaEk)
        {
            _tepside = tepsidenBasla;
            // A non-null zorlaEk overrides the saved advanced-view setting in either direction.
            bool gelismis = zorlaEk ?? SettingsManager.Ayar.GelismisArayuz;
            Text = Baslik + " " + AgentSettings.AgentVersion;
            Icon = SystemIcons.Application;
            ClientSize = new Size(780, 480);
            StartPosition = FormStartPosition.CenterScreen;

            var menu = new ContextMenuStrip();
            menu.Items.Add("Aç", null, (s, e) => Ac());
            // The flag must be set before Close, because OnFormClosing reads it to choose between
            // hiding and exiting.
            menu.Items.Add("Çıkış", null, (s, e) => { _cikis = true; Close(); });
            // The tray icon is visible from construction, so the program can be reached even when
            // the window never shows.
            _tepsi = new NotifyIcon { Icon = SystemIcons.Application, Text = Baslik, ContextMenuStrip = menu, Visible = true };
            _tepsi.DoubleClick += (s, e) => Ac();

            _fosiEtiket.Text = "FOSI: " + _fosi.DurumMetni;
            _eposta.Text = SettingsManager.Ayar.FosiEposta;
            var durumKutusu = Sira(_swEtiket, _fosiEtiket, _kapiEtiket);
            durumKutusu.FlowDirection = FlowDirection.TopDown;
            var fosiKutusu = Sira(new Label { AutoSize = true, Text = "FOSI e-posta:" }, _eposta,
                new Label { AutoSize = true, Text = "Parola:" }, _parola,
                Dugme("Bağlan", Baglan), Dugme("Çıkış yap", _fosi.CikisYap));
            var isKutusu = Sira(Dugme("Montaj → DXF", () => Sec(JobAction.SLDASM_TO_DXF)),
                Dugme("Parça → DXF", () => Sec(JobAction.SLDPRT_TO_DXF)), Dugme("İptal", IptalEt),
                Dugme("SolidWorks testi", SolidWorksTesti),
                Dugme("SolidWorks'ü kapat", () => { Log.Bilgi("SolidWorks kapatılıyor (pencereden)."); SolidWorksService.Kapat(null); }));
            _isler.Columns.Add("İş", 200);
            _isler.Columns.Add("Eylem", 110);
            _isler.Columns.Add("Durum", 160);
            _isler.Columns.Add("Son not", 280);
            // Dock sırası: önce eklenen en son yerleşir, dolgu listesi bu yüzden ilk eklenir.
            var ana = new Panel { Dock = DockStyle.Fill };
            ana.Controls.AddRange(new Control[] { _isler, isKutusu, fosiKutusu, durumKutusu });

            if (!gelismis) Controls.Add(ana);
            else
            {
                var sekmeler = new TabControl { Dock = DockStyle.Fill };
                var anaSekme = new TabPage("Durum");
                anaSekme.Controls.Add(ana);
                var ayarSekme = new TabPage("Ayarlar");
                // The grid edits the live settings object through AlanGorunumu; changes reach disk
                // only when Kaydet calls AyarKaydet.
                ayarSekme.Controls.Add(new PropertyGrid { Dock = DockStyle.Fill, ToolbarVisible = false, SelectedObject = new AlanGorunumu(SettingsManager.Ayar) });
                ayarSekme.Controls.Add(Sira(Dugme("Kaydet", AyarKaydet)));
                _gunluk = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, WordWrap = false, ScrollBars = ScrollBars.Both, Font = new Font(FontFamily.GenericMonospace, 8.5f) };
                var gunlukSekme = new TabPage("Günlük");
                gunlukSekme.Controls.Add(_gunluk);
                sekmeler.TabPages.AddRange(new[] { anaSekme, ayarSekme, gunlukSekme });
                Controls.Add(sekmeler);
                // Fills in the last 500 log lines before subscribing, so the log tab opens with
                // recent history.
                foreach (string satir in Log.SonSatirlar(500)) _gunluk.AppendText(satir + Environment.NewLine);
                // Unsubscribed in Dispose, since a static event keeps a reference to this form
                // while it is subscribed.
                Log.Satir += Log_Satir;
            }

            JobService.Degisti += Is_Degisti;
            // These events are raised from worker threads, so each label or balloon update goes
            // through UI.
            _fosi.BaglantiDegisti += (bagli, metin) => UI(() => _fosiEtiket.Text = "FOSI: " + metin);
            _fosi.IsGeldi += is_ => UI(() => _tepsi.ShowBalloonTip(5000, "FOSI işi geldi",
                is_.JobId + " ← " + Path.GetFileName(is_.GirdiYolu), ToolTipIcon.Info));
        }

        /// <summary>Pencerenin durum satırları (SolidWorks, FOSI, yerel kapı) olduğu gibi.</summary>
        internal string DurumMetni { get { return _swEtiket.Text + "\n" + _fosiEtiket.Text + "\n" + _kapiEtiket.Text; } }

        private static FlowLayoutPanel Sira(params Control[] denetimler)
        {
            // Each row docks to the top and sizes itself to its controls.
            var p = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4) };
            p.Controls.AddRange(denetimler);
            return p;
        }

        private static Button Dugme(string metin, Action tik)
        {
            var b = new Button { Text = metin, AutoSize = true };
            b.Click += (s, e) => tik();
            return b;
        }

        /// <summary>Arka plan iş parçacığından arayüze; pencere kapanmışsa bırakılır.</summary>
        private void UI(Action a)
        {
            // Calls that arrive before the handle exists or after it is gone are dropped without
            // error.
            if (!IsHandleCreated) return;
            // BeginInvoke posts and returns at once, so background threads never wait on the UI
            // thread; an InvalidOperationException from a handle torn down in between is
            // swallowed.
            try { BeginInvoke(a); }
            catch (InvalidOperationException) { }
        }

        // ------------------------------ açılış / kapanış ------------------------------

        protected override void SetVisibleCore(bool value)
        {
            // Tepsiden başlarken pencere gizli kalır, ama tutamak oluşur (yerel kapı ve olaylar ona Invoke eder).
            if (_tepside)
            {
                value = false;
                // CreateHandle raises OnHandleCreated, so the services start even though the
                // window stays hidden.
                if (!IsHandleCreated) CreateHandle();
            }
            base.SetVisibleCore(value);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Any later handle creation raises this again; the flag keeps the port and the worker
            // threads from starting twice.
            if (_basladi) return;
            _basladi = true;
            YerelKapi.Baslat(this);
            // A port of 0 or less is shown as a failed start.
            _kapiEtiket.Text = YerelKapi.Port > 0 ? "Yerel kapı: http://127.0.0.1:" + YerelKapi.Port + "/" : "Yerel kapı: açılamadı (günlüğe bakın)";
            GuncellemeService.Baslat(GuncellemeSor);
            // Cleanup, login and detection run in parallel on pool threads; their results come
            // back through events or UI.
            ThreadPool.QueueUserWorkItem(_ => JobService.EskiIsleriTemizle());
            // Kayıtlı kimlikle giriş ağ ister: arayüzü bekletmesin.
            ThreadPool.QueueUserWorkItem(_ => _fosi.Baslat(_durum));
            ThreadPool.QueueUserWorkItem(_ => SolidWorksAra());
        }

        private void SolidWorksAra()
        {
            SolidWorksInfo b = SolidWorksDetector.Tespit();
            // Counts as found only when the CAD application is both installed and COM-registered;
            // if either is missing the status becomes NO_SOLIDWORKS.
            _durum.SolidWorksBulundu = b.Kurulu && b.ComKaydiVar;
            _durum.SolidWorksVersion = b.Ad;
            _durum.Durum = _durum.SolidWorksBulundu ? AgentDurumu.READY : AgentDurumu.NO_SOLIDWORKS;
            // This runs on a pool thread: the status is sent directly, and only the label update
            // is marshalled.
            _fosi.DurumBildir(_durum);
            UI(() => _swEtiket.Text = "SolidWorks: " + b.Mesaj);
        }

        private bool GuncellemeSor(string surum, string notlar)
        {
            bool evet = false;
            // Called from the update service's thread; Invoke blocks that thread until the user
            // answers, and the captured flag carries the choice back.
            Invoke(new MethodInvoker(() => evet = MessageBox.Show(
                "Yeni sürüm " + surum + " var (kurulu " + AgentSettings.AgentVersion + ")."
                + (notlar == "" ? "" : "\n\n" + notlar) + "\n\nŞimdi kurulsun mu? Connector kapanıp yeniden açılır.",
                Baslik + " güncellemesi", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes));
            return evet;
        }

        private void Ac()
        {
            // _tepside must be cleared first, otherwise SetVisibleCore would force the window
            // hidden again.
            _tepside = false;
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Kullanıcı pencereyi kapatınca program tepside sürer; yalnız "Çıkış" (ya da oturum kapanışı) bitirir.
            if (!_cikis && e.CloseReason == CloseReason.UserClosing)
            {
                // Cancelling keeps the form and its handle alive, so UI calls from background
                // threads keep working while the window is hidden.
                e.Cancel = true;
                Hide();
            }
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Kapanis leaves the CAD queue running, so it is stopped separately here, after the
            // other services.
            Kapanis();
            SolidWorksService.Durdur();
            base.OnFormClosed(e);
        }

        /// <summary>Açılışta başlatılanları durdurur (SolidWorks kuyruğu hariç: o süreçte yeniden başlamaz).</summary>
        internal void Kapanis()
        {
            GuncellemeService.Durdur();
            YerelKapi.Durdur();
            _fosi.Durdur();
            // Hides the tray icon during shutdown; the icon object itself is disposed in Dispose.
            _tepsi.Visible = false;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                JobService.Degisti -= Is_Degisti;
                Log.Satir -= Log_Satir;
                _tepsi.Dispose();
            }
            base.Dispose(disposing);
        }

        // ------------------------------ FOSI ------------------------------

        private void Baglan()
        {
            // The values are read on the UI thread before the work is queued, and the password box
            // is cleared right away.
            string eposta = _eposta.Text.Trim(), parola = _parola.Text;
            _parola.Clear();
            _fosiEtiket.Text = "FOSI: bağlanıyor…";
            // The login result comes back through BaglantiDegisti, which rewrites the FOSI label.
            ThreadPool.QueueUserWorkItem(_ => _fosi.Giris(eposta, parola));
        }

        // ------------------------------ işler ------------------------------

        private void Sec(JobAction eylem)
        {
            using (var dlg = new OpenFileDialog())
            {
                bool parca = eylem == JobAction.SLDPRT_TO_DXF;
                dlg.Title = parca ? "SolidWorks parçası seçin (SLDPRT → DXF)" : "SolidWorks montajı seçin (SLDASM → DXF)";
                dlg.Filter = parca
                    ? "SolidWorks parçası (*.SLDPRT)|*.SLDPRT|Tüm dosyalar (*.*)|*.*"
                    : "SolidWorks montajı (*.SLDASM)|*.SLDASM|Tüm dosyalar (*.*)|*.*";
                string klasor = SettingsManager.Ayar.SonSecimKlasoru;
                // A saved folder that no longer exists is ignored, and the dialog chooses its own
                // starting folder.
                if (!string.IsNullOrEmpty(klasor) && Directory.Exists(klasor)) dlg.InitialDirectory = klasor;
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // Failing to remember the folder does not stop the conversion.
                try
                {
                    SettingsManager.Ayar.SonSecimKlasoru = Path.GetDirectoryName(dlg.FileName);
                    SettingsManager.Kaydet();
                }
                catch { }
                // Only a rejection from Olustur is shown here; later failures appear as the job's
                // status in the list.
                string red = Donustur(eylem, dlg.FileName);
                if (red != null) MessageBox.Show(this, red, Baslik, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>İşi oluşturup SolidWorks kuyruğuna verir. Olustur reddederse nedenini döner (düğme onu gösterir), yoksa null.</summary>
        internal string Donustur(JobAction eylem, string yol)
        {
            ConversionJob is_;
            // Only argument and missing-file errors become a message; any other exception reaches
            // the caller.
            try { is_ = JobService.Olustur(eylem, yol); }
            catch (Exception ex) when (ex is ArgumentException || ex is FileNotFoundException)
            {
                Log.Uyari("İş oluşturulamadı: " + ex.Message);
                return ex.Message;
            }
            // The job is queued only after it was created successfully.
            JobService.Baslat(is_);
            return null;
        }

        /// <summary>Listede seçili işi, seçim yoksa süren işi iptal eder.</summary>
        internal void IptalEt()
        {
            // The selected row's Tag holds the job object stored in Is_Degisti; with no selection,
            // the active job is the one cancelled.
            ConversionJob is_ = _isler.SelectedItems.Count > 0 ? (ConversionJob)_isler.SelectedItems[0].Tag : JobService.AktifIs;
            if (is_ == null) { Log.Bilgi("İptal: seçili ya da süren iş yok."); return; }
            JobService.Iptal(is_);
        }

        private void Is_Degisti(ConversionJob is_, string not)
        {
            UI(() =>
            {
                // Rows are keyed by JobId, so repeated notifications update the same row; the
                // string indexer returns null for an unknown key.
                ListViewItem s = _isler.Items[is_.JobId];
                if (s == null)
                {
                    s = _isler.Items.Add(is_.JobId, is_.JobId, -1);
                    s.Tag = is_;
                    // Adds three subitems for action, state and note, which gives the indexes 1 to
                    // 3 used below.
                    s.SubItems.AddRange(new[] { is_.Action.ToString(), "", "" });
                }
                s.SubItems[2].Text = is_.Durum.ToString();
                // An empty note leaves the previous note visible.
                if (!string.IsNullOrEmpty(not)) s.SubItems[3].Text = not;
            });
        }

        private void SolidWorksTesti()
        {
            Log.Bilgi("SolidWorks testi istendi (pencereden).");
            // The result callback is marshalled to the UI thread, where API readiness is stored
            // and reported to FOSI before the message box appears.
            SolidWorksService.BaglantiTesti(false, t => UI(() =>
            {
                _durum.ApiHazir = t.ApiHazir;
                _fosi.DurumBildir(_durum);
                MessageBox.Show(this, t.ApiHazir
                        ? t.Ad + "\nRevizyon: " + t.RevizyonNo + "\nPID: " + t.PID_Metni()
                        : "SolidWorks testi başarısız [" + t.HataKodu + "]\n" + t.Hata,
                    "SolidWorks testi", MessageBoxButtons.OK, t.ApiHazir ? MessageBoxIcon.Information : MessageBoxIcon.Error);
            }));
        }

        // ------------------------------ günlük / ayarlar ------------------------------

        private void Log_Satir(string satir)
        {
            // Subscribed only in the advanced view, where _gunluk exists.
            UI(() => _gunluk.AppendText(satir + Environment.NewLine));
        }

        private void AyarKaydet()
        {
            try
            {
                SettingsManager.Kaydet();
                // CreateSubKey opens the key, or creates it if it is missing.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(CalistirAnahtari))
                {
                    if (SettingsManager.Ayar.StartWithWindows)
                        k.SetValue(CalistirDegeri, "\"" + Assembly.GetExecutingAssembly().Location + "\" --tray");
                    else
                        k.DeleteValue(CalistirDegeri, false);
                }
                Log.Bilgi("Ayarlar kaydedildi: " + SettingsManager.Dosya);
            }
            catch (Exception ex)
            {
                Log.Hata("Ayarlar kaydedilemedi", ex);
                MessageBox.Show(this, "Ayarlar kaydedilemedi: " + ex.Message, Baslik, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>AgentSettings'in alanlarını (özellik değil) PropertyGrid'e özellik olarak gösterir.</summary>
        private sealed class AlanGorunumu : CustomTypeDescriptor
        {
            /// <summary>
            /// The wrapped object: either the settings root or a nested options object.
            /// </summary>
            internal readonly object Nesne;
            public AlanGorunumu(object nesne) { Nesne = nesne; }
            public override PropertyDescriptorCollection GetProperties() { return GetProperties(null); }
            public override PropertyDescriptorCollection GetProperties(Attribute[] nitelikler)
            {
                var liste = new List<PropertyDescriptor>();
                // Only public instance fields become rows; the object's properties are not listed.
                foreach (FieldInfo f in Nesne.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                    liste.Add(new AlanOzelligi(f));
                return new PropertyDescriptorCollection(liste.ToArray());
            }
            public override object GetPropertyOwner(PropertyDescriptor pd) { return Nesne; }
            public override string ToString() { return Nesne.ToString(); }
        }

        private sealed class AlanOzelligi : PropertyDescriptor
        {
            private readonly FieldInfo _f;
            /// <summary>
            /// The field name becomes the row name, and no attributes are attached.
            /// </summary>
            public AlanOzelligi(FieldInfo f) : base(f.Name, null) { _f = f; }
            // İç içe ayar nesnesi (Export) açılır satır olarak gösterilir, alanları tek tek düzenlenir.
            private bool Ic { get { return _f.FieldType == typeof(DxfExportOptions); } }
            /// <summary>
            /// The grid may pass either the wrapper or the raw object; both resolve to the real
            /// target.
            /// </summary>
            private static object Sahip(object c) { var g = c as AlanGorunumu; return g != null ? g.Nesne : c; }
            public override Type ComponentType { get { return _f.DeclaringType; } }
            public override Type PropertyType { get { return Ic ? typeof(AlanGorunumu) : _f.FieldType; } }
            /// <summary>
            /// The nested row cannot be replaced as a whole; its fields are edited through the
            /// expanded wrapper that GetValue returns.
            /// </summary>
            public override bool IsReadOnly { get { return Ic; } }
            public override TypeConverter Converter { get { return Ic ? new ExpandableObjectConverter() : base.Converter; } }
            public override object GetValue(object c) { object d = _f.GetValue(Sahip(c)); return Ic ? new AlanGorunumu(d) : d; }
            /// <summary>
            /// Writes straight into the field, then raises the change event so the grid refreshes.
            /// </summary>
            public override void SetValue(object c, object d) { _f.SetValue(Sahip(c), d); OnValueChanged(c, EventArgs.Empty); }
            /// <summary>
            /// Reset is disabled, and ShouldSerializeValue returning false means no value is shown
            /// as changed from a default.
            /// </summary>
            public override bool CanResetValue(object c) { return false; }
            public override void ResetValue(object c) { }
            public override bool ShouldSerializeValue(object c) { return false; }
        }
    }
}
