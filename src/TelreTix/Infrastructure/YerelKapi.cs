/*
 * Runs a small HTTP/1.1 server on the loopback address so a web page in the browser can ask this
 * program to show a native file-open dialog and get back the chosen paths. Baslat must be called
 * first with a UI control; it binds one of five consecutive ports and starts a background accept
 * thread, and Durdur stops the listener, which makes the blocking accept throw and ends that loop.
 * Each connection is handled on the thread pool: the headers are read, Host and Origin are
 * checked, then /durum or /sec is served, and every reply goes through Yaz with CORS headers and a
 * closed connection. For /sec the dialog is run on the UI thread through the control, a
 * lock-guarded flag allows one dialog at a time, and the chosen paths also go to DosyaSecildi
 * subscribers on a pool thread after the reply is written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace TelreTix.Infrastructure
{
    /// <summary>
    /// Web arayüzü dosya penceresini açabilsin diye yalnız bu bilgisayardan
    /// (127.0.0.1) erişilen bir yerel uç sunar.
    /// </summary>
    public static class YerelKapi
    {
        /// <summary>
        /// Used when the configured port is outside 1024–65530; the upper bound leaves room for the
        /// four extra attempts, since 65530 + 4 = 65534.
        /// </summary>
        public const int VarsayilanPort = 47131;
        /// <summary>
        /// Non-null only once a port was bound; Baslat's retry loop stops on it and Dongu accepts
        /// from it.
        /// </summary>
        private static TcpListener _dinleyici;
        private static Thread _is;
        /// <summary>
        /// Volatile so the accept thread sees the false written by Durdur instead of a cached
        /// value.
        /// </summary>
        private static volatile bool _calis;
        /// <summary>
        /// Needed for Invoke from pool threads, which requires the control's handle to exist.
        /// </summary>
        private static Control _ui;
        /// <summary>
        /// True while a dialog is on screen, read and written only under _pencereKilidi, so a
        /// second /sec request gets 409 instead of a second dialog.
        /// </summary>
        private static bool _pencereAcik;
        private static readonly object _pencereKilidi = new object();

        [DllImport("kernel32.dll", EntryPoint = "SetHandleInformation", SetLastError = true)]
        private static extern bool SetHandleInformation(IntPtr h, int mask, int flags);

        /// <summary>
        /// The port actually bound, which can be up to 4 above the setting; it is reported by
        /// /durum and is part of the accepted Host values.
        /// </summary>
        public static int Port { get; private set; }

        /// <summary>
        /// Raised on a pool thread with a copy of the paths, only when at least one file was chosen
        /// and only after the HTTP reply was written.
        /// </summary>
        public static event Action<string[]> DosyaSecildi;

        public static void Baslat(Control ui)
        {
            _ui = ui;
            try
            {
                // Reading Handle creates it if it does not exist yet; a failure is ignored here.
                if (!ui.IsHandleCreated) { var tutamak = ui.Handle; }
            }
            catch { }

            int baslangic = SettingsManager.Ayar.YerelKapiPort;
            if (baslangic < 1024 || baslangic > 65530) baslangic = VarsayilanPort;
            // Example: with the setting at 47131 and that port busy, 47132, 47133, 47134 and 47135
            // are tried in turn, and the first that starts is kept.
            for (int deneme = 0; deneme < 5 && _dinleyici == null; deneme++)
            {
                int port = baslangic + deneme;
                try
                {
                    var l = new TcpListener(IPAddress.Loopback, port);
                    // Start throws SocketException when the port is in use; that is caught below
                    // and the next port is tried.
                    l.Start();
                    // Soket tutamağı alt süreçlere miras kalmasın.
                    try { SetHandleInformation(l.Server.Handle, 1, 0); } catch { }
                    _dinleyici = l;
                    Port = port;
                }
                catch (SocketException) { }
            }
            if (_dinleyici == null)
            {
                Log.Uyari("Yerel kapı açılamadı (" + baslangic + "–" + (baslangic + 4) + " dolu) — web dosya penceresi kullanılamaz, yol elle girilir.");
                return;
            }
            _calis = true;
            // A background thread, so it does not keep the process alive on exit.
            _is = new Thread(Dongu) { IsBackground = true, Name = "YerelKapi" };
            _is.Start();
            Log.Bilgi("Yerel kapı: http://127.0.0.1:" + Port + "/ (yalnız bu bilgisayar; web sayfasının dosya penceresi)");
        }

        /// <summary>
        /// Stop makes the pending AcceptTcpClient throw, so Dongu leaves its loop; the thread is
        /// not joined.
        /// </summary>
        public static void Durdur()
        {
            _calis = false;
            try { var l = _dinleyici; if (l != null) l.Stop(); } catch { }
        }

        private static void Dongu()
        {
            while (_calis)
            {
                TcpClient c;
                // Any exception ends the loop, including the one caused by Durdur stopping the
                // listener.
                try { c = _dinleyici.AcceptTcpClient(); }
                catch { break; }
                // c is declared inside the loop, so each queued work item gets its own client.
                ThreadPool.QueueUserWorkItem(_ => Isle(c));
            }
        }

        private static void Isle(TcpClient c)
        {
            try
            {
                using (c)
                {
                    // Reads and writes time out after 5 seconds; the resulting exception is caught
                    // at the end of Isle and logged, so a slow client does not hold a pool thread
                    // indefinitely.
                    c.ReceiveTimeout = 5000;
                    c.SendTimeout = 5000;
                    NetworkStream akis = c.GetStream();
                    string baslik = BasliklariOku(akis);
                    // Null when the client closed before a blank line arrived or sent more than 16
                    // KB of headers; nothing is answered.
                    if (baslik == null) return;

                    string[] satirlar = baslik.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    // Example: "GET /sec?tur=sldprt HTTP/1.1" gives method GET and target
                    // "/sec?tur=sldprt".
                    string[] ilk = satirlar[0].Split(' ');
                    if (ilk.Length < 2)
                    { Yaz(akis, 400, "text/plain", "Bad Request", null); return; }
                    string yontem = ilk[0].ToUpperInvariant();
                    string hedef = ilk[1];

                    // Header names are matched case-insensitively; a repeated header keeps its
                    // last value.
                    var basliklar = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 1; i < satirlar.Length; i++)
                    {
                        int iki = satirlar[i].IndexOf(':');
                        if (iki > 0)
                            basliklar[satirlar[i].Substring(0, iki).Trim()] = satirlar[i].Substring(iki + 1).Trim();
                    }

                    string origin, host;
                    basliklar.TryGetValue("Origin", out origin);
                    basliklar.TryGetValue("Host", out host);
                    // The host and origin are checked before the method, so preflights from other
                    // origins are refused too. A page whose name was rebound to 127.0.0.1 sends its
                    // own name as Host and no Origin, so only a loopback Host is answered.
                    if (!HostIzinli(host) || !OriginIzinli(origin))
                    { Yaz(akis, 403, "text/plain", "Forbidden", null); return; }
                    // A browser preflight gets 204 with the CORS headers Yaz adds and the caller's
                    // origin echoed.
                    if (yontem == "OPTIONS")
                    { Yaz(akis, 204, null, "", origin); return; }
                    if (yontem != "GET")
                    { Yaz(akis, 405, "text/plain", "Method Not Allowed", origin); return; }

                    // Example: "/sec?tur=sldprt&coklu=1" gives path "/sec" and query
                    // "tur=sldprt&coklu=1"; with no '?', the query is empty.
                    int soru = hedef.IndexOf('?');
                    string yol = soru >= 0 ? hedef.Substring(0, soru) : hedef;
                    var q = SorguCoz(soru >= 0 ? hedef.Substring(soru + 1) : "");

                    if (yol == "/durum")
                    {
                        Yaz(akis, 200, "application/json",
                            "{\"agentVersion\":\"" + FosiClient.J(AgentSettings.AgentVersion) +
                            "\",\"cihaz\":\"" + FosiClient.J(Environment.MachineName) +
                            "\",\"port\":" + Port.ToString(CultureInfo.InvariantCulture) + "}", origin);
                        return;
                    }

                    if (yol == "/sec")
                    {
                        string tur;
                        q.TryGetValue("tur", out tur);
                        string cokluDeger;
                        q.TryGetValue("coklu", out cokluDeger);
                        // Only the exact value "1" turns on multiple selection.
                        bool coklu = cokluDeger == "1";
                        string[] yollar;
                        // Check and set happen in one lock so two concurrent /sec requests cannot
                        // both open a dialog.
                        lock (_pencereKilidi)
                        {
                            if (_pencereAcik)
                            { Yaz(akis, 409, "application/json", "{\"hata\":\"Dosya penceresi zaten açık\"}", origin); return; }
                            _pencereAcik = true;
                        }
                        try
                        {
                            // Any tur other than "sldprt" in any letter case, including a missing
                            // one, selects the assembly filter.
                            yollar = DosyaSec(string.Equals(tur, "sldprt", StringComparison.OrdinalIgnoreCase) ? "sldprt" : "sldasm", coklu);
                        }
                        finally
                        {
                            // Reset in finally so an exception from the dialog does not leave
                            // every later /sec answered with 409.
                            lock (_pencereKilidi) _pencereAcik = false;
                        }
                        // A cancelled dialog gives an empty array, so the body is {"yollar":[]}.
                        var sb = new StringBuilder("{\"yollar\":[");
                        for (int i = 0; i < yollar.Length; i++)
                        {
                            if (i > 0) sb.Append(',');
                            sb.Append('"').Append(FosiClient.J(yollar[i])).Append('"');
                        }
                        sb.Append("]}");

                        Log.Bilgi("Yerel kapı: dosya penceresi (" + tur + ") → " + yollar.Length + " dosya");
                        Yaz(akis, 200, "application/json", sb.ToString(), origin);
                        // The event is copied to a local so a handler removed between the null
                        // check and the call cannot turn it null.
                        var secildi = DosyaSecildi;
                        if (secildi != null && yollar.Length > 0)
                        {
                            var kopya = (string[])yollar.Clone();
                            // Queued after the reply so a slow handler does not delay the browser;
                            // handler exceptions are logged, not thrown.
                            ThreadPool.QueueUserWorkItem(_ =>
                            {
                                try { secildi(kopya); }
                                catch (Exception x) { Log.Uyari("Dosya seçimi dinleyicisi: " + x.Message); }
                            });
                        }
                        return;
                    }

                    Yaz(akis, 404, "text/plain", "Not Found", origin);
                }
            }
            catch (Exception x) { Log.Uyari("Yerel kapı isteği: " + x.Message); }
        }

        /// <summary>
        /// Runs the dialog synchronously on the UI thread through Invoke, blocking the calling pool
        /// thread until it closes; sonuc is set inside the delegate and stays an empty array on
        /// cancel.
        /// </summary>
        private static string[] DosyaSec(string tur, bool coklu)
        {
            string[] sonuc = new string[0];
            _ui.Invoke(new MethodInvoker(delegate()
            {
                // An invisible, 1×1, topmost, borderless owner form, so the dialog opens in front
                // of other windows and is owned by it.
                using (var sahip = new Form
                {
                    TopMost = true,
                    ShowInTaskbar = false,
                    Opacity = 0d,
                    StartPosition = FormStartPosition.CenterScreen,
                    Width = 1,
                    Height = 1,
                    FormBorderStyle = FormBorderStyle.None
                })
                {
                    sahip.Show();
                    sahip.Activate();
                    using (var dlg = new OpenFileDialog())
                    {
                        bool parca = tur == "sldprt";
                        dlg.Title = parca ? "SolidWorks parçası seçin (SLDPRT → DXF)" : "SolidWorks montajı seçin (SLDASM → DXF)";
                        dlg.Filter = parca
                            ? "SolidWorks parçası (*.SLDPRT)|*.SLDPRT|Tüm dosyalar (*.*)|*.*"
                            : "SolidWorks montajı (*.SLDASM)|*.SLDASM|Tüm dosyalar (*.*)|*.*";
                        dlg.Multiselect = coklu;
                        dlg.CheckFileExists = true;
                        dlg.RestoreDirectory = false;
                        string klasor = SettingsManager.Ayar.SonSecimKlasoru;
                        // The start folder falls back from the last saved folder to a fixed drive
                        // root if that exists, then to the Desktop.
                        if (string.IsNullOrEmpty(klasor) || !Directory.Exists(klasor))
                            klasor = Directory.Exists("P:\\") ? "P:\\" : Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                        dlg.InitialDirectory = klasor;
                        if (dlg.ShowDialog(sahip) == DialogResult.OK && dlg.FileNames != null && dlg.FileNames.Length > 0)
                        {
                            sonuc = dlg.FileNames;
                            try
                            {
                                // The folder of the first chosen file is saved for next time; a
                                // failure to save is ignored and the paths are still returned.
                                SettingsManager.Ayar.SonSecimKlasoru = Path.GetDirectoryName(sonuc[0]);
                                SettingsManager.Kaydet();
                            }
                            catch { }
                        }
                    }
                }
            }));
            return sonuc;
        }

        private static bool HostIzinli(string h)
        {
            if (string.IsNullOrEmpty(h)) return false;
            h = h.Trim().ToLowerInvariant();
            // Missing Host is refused. Accepted are the loopback IP or "localhost", bare or with
            // exactly the bound port; with Port 47132, "localhost:47132" passes and
            // "localhost:47131" does not.
            return h == "127.0.0.1" || h == "127.0.0.1:" + Port || h == "localhost" || h == "localhost:" + Port;
        }

        private static bool OriginIzinli(string o)
        {
            // A request with no Origin header is allowed; otherwise two fixed https origins and
            // any http loopback origin on any port pass.
            if (string.IsNullOrEmpty(o)) return true;
            o = o.Trim().ToLowerInvariant();
            return o == "https://belvanix.example" || o == "https://www.belvanix.example" ||
                   o.StartsWith("http://localhost:") || o == "http://localhost" ||
                   o.StartsWith("http://127.0.0.1:") || o == "http://127.0.0.1";
        }

        /// <summary>
        /// Reads one byte at a time so nothing past the blank line is consumed, stops at 16384
        /// bytes, and returns the header text without the final CRLF CRLF, decoded as ASCII.
        /// </summary>
        private static string BasliklariOku(NetworkStream s)
        {
            var ms = new MemoryStream();
            byte[] bir = new byte[1];
            while (ms.Length < 16384)
            {
                if (s.Read(bir, 0, 1) <= 0) break;
                ms.WriteByte(bir[0]);
                if (ms.Length >= 4)
                {
                    // GetBuffer avoids a copy; only its first n bytes are valid.
                    byte[] tampon = ms.GetBuffer();
                    long n = ms.Length;
                    if (tampon[n - 4] == 13 && tampon[n - 3] == 10 && tampon[n - 2] == 13 && tampon[n - 1] == 10)
                        return Encoding.ASCII.GetString(tampon, 0, (int)n - 4);
                }
            }
            return null;
        }

        /// <summary>
        /// Splits on '&amp;' and unescapes name and value; a part with no '=' maps to an empty
        /// value, a repeated name keeps its last value, and names match case-insensitively.
        /// Uri.UnescapeDataString leaves '+' as it is.
        /// </summary>
        private static Dictionary<string, string> SorguCoz(string q)
        {
            var sonuc = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string parca in q.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int esit = parca.IndexOf('=');
                string ad = Uri.UnescapeDataString(esit >= 0 ? parca.Substring(0, esit) : parca);
                string deger = esit >= 0 ? Uri.UnescapeDataString(parca.Substring(esit + 1)) : "";
                sonuc[ad] = deger;
            }
            return sonuc;
        }

        /// <summary>
        /// Writes a full response and flushes; an unlisted code gets the reason "Error", and
        /// Content-Type is left out when tur is null, as for the 204 preflight.
        /// </summary>
        private static void Yaz(NetworkStream s, int kod, string tur, string govde, string origin)
        {
            string durum;
            switch (kod)
            {
                case 200: durum = "OK"; break;
                case 204: durum = "No Content"; break;
                case 400: durum = "Bad Request"; break;
                case 403: durum = "Forbidden"; break;
                case 404: durum = "Not Found"; break;
                case 405: durum = "Method Not Allowed"; break;
                case 409: durum = "Conflict"; break;
                default: durum = "Error"; break;
            }
            // Content-Length counts UTF-8 bytes, so in "açık" the letters ç and ı each add two
            // bytes.
            byte[] b = Encoding.UTF8.GetBytes(govde ?? "");
            var sb = new StringBuilder();
            sb.Append("HTTP/1.1 ").Append(kod).Append(' ').Append(durum).Append("\r\n");
            if (tur != null) sb.Append("Content-Type: ").Append(tur).Append("; charset=utf-8\r\n");
            sb.Append("Content-Length: ").Append(b.Length).Append("\r\n");
            // Echoes the caller's origin, or "*" when the request had none.
            sb.Append("Access-Control-Allow-Origin: ").Append(string.IsNullOrEmpty(origin) ? "*" : origin).Append("\r\n");
            sb.Append("Access-Control-Allow-Methods: GET, OPTIONS\r\n");
            sb.Append("Access-Control-Allow-Headers: *\r\n");
            sb.Append("Access-Control-Allow-Private-Network: true\r\n");
            // Lets the browser cache a preflight result for 600 seconds.
            sb.Append("Access-Control-Max-Age: 600\r\n");
            sb.Append("Cache-Control: no-store\r\n");
            sb.Append("Connection: close\r\n\r\n");
            byte[] basliklar = Encoding.ASCII.GetBytes(sb.ToString());
            s.Write(basliklar, 0, basliklar.Length);
            if (b.Length > 0) s.Write(b, 0, b.Length);
            s.Flush();
        }
    }
}
