/*
 * Collects log lines into three places at once: a capped in-memory list, a per-day file and any
 * subscriber of the Satir event. Every public writer funnels into Yaz, which stamps the time,
 * appends under one lock and then notifies listeners outside it. Until Baslat runs, the file goes
 * to the system temp folder; Baslat moves later output to the chosen folder. KonsolYonlendir swaps
 * Console.Out for a writer that rebuilds whole lines and feeds them back through Ham.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace TelreTix.Infrastructure
{
    /// <summary>
    /// Günlük dosyaya (agent-YYYYMMDD.log) ve arayüzün günlük ekranına yazan basit
    /// kayıt katmanı. Dosyaya yazma hatası ana akışı asla durdurmaz.
    /// </summary>
    static class Log
    {
        /// <summary>
        /// Cap on the lines kept in memory for SonSatirlar; Yaz drops the oldest once it is passed.
        /// </summary>
        public const int BellekSatirSiniri = 4000;

        /// <summary>
        /// Guards the memory list and the current file path, and makes file appends from different
        /// threads run one at a time.
        /// </summary>
        static readonly object _kilit = new object();
        static readonly List<string> _bellek = new List<string>();
        static string _klasor;
        static string _dosya;
        /// <summary>
        /// Day stamp of the file in _dosya; a change of day makes DosyayiSec pick a new file.
        /// </summary>
        static string _dosyaGunu;

        /// <summary>Her satır yazıldığında tetiklenir (arayüz günlük ekranı buna bağlanır).</summary>
        public static event Action<string> Satir;

        public static string Klasor { get { return _klasor; } }
        public static string Dosya { get { return _dosya; } }

        public static void Baslat(string klasor)
        {
            lock (_kilit)
            {
                _klasor = klasor;
                // This is outside any try, so a folder that cannot be created throws to the caller
                // instead of being swallowed like write errors.
                Directory.CreateDirectory(_klasor);
                // Forgets the file chosen before, so lines written earlier the same day (in the temp
                // folder or an older folder) do not keep the output there.
                _dosya = null;
                DosyayiSec();
            }
        }

        /// <summary>
        /// Must be called with _kilit held. Keeps the current path while the day is unchanged, so a
        /// line written just after midnight switches to the next day's file; a null folder falls
        /// back to the temp path.
        /// </summary>
        static void DosyayiSec()
        {
            string gun = DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            if (gun == _dosyaGunu && _dosya != null) return;
            _dosyaGunu = gun;
            _dosya = Path.Combine(_klasor ?? Path.GetTempPath(), "agent-" + gun + ".log");
        }

        public static void Bilgi(string metin) { Yaz("", metin); }
        public static void Uyari(string metin) { Yaz("⚠ ", metin); }
        public static void Hata(string metin) { Yaz("✗ ", metin); }
        public static void Basari(string metin) { Yaz("✔ ", metin); }

        public static void Hata(string metin, Exception ex)
        {
            if (ex == null) { Hata(metin); return; }
            Yaz("✗ ", metin + " — " + ex.GetType().Name + ": " + ex.Message);
            if (ex.InnerException != null)
                Yaz("   ", "İç hata: " + ex.InnerException.Message);
        }

        /// <summary>Önek eklemeden satır yazar (konsol yazıcı için).</summary>
        public static void Ham(string metin) { Yaz("", metin); }

        static void Yaz(string onek, string metin)
        {
            string satir = "[" + DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "] " + onek + metin;
            lock (_kilit)
            {
                _bellek.Add(satir);
                // One line is added per call, so this normally removes a single line and leaves
                // exactly BellekSatirSiniri.
                if (_bellek.Count > BellekSatirSiniri)
                    _bellek.RemoveRange(0, _bellek.Count - BellekSatirSiniri);
                try
                {
                    DosyayiSec();
                    File.AppendAllText(_dosya, satir + Environment.NewLine, Encoding.UTF8);
                }
                catch
                {
                    // Günlük hatası ana akışı durdurmaz.
                }
            }
            // Raised after the lock is released, so a slow listener does not hold up other
            // writers; its exceptions are dropped like file errors.
            Action<string> dinleyici = Satir;
            if (dinleyici != null)
            {
                try { dinleyici(satir); }
                catch { }
            }
        }

        /// <summary>Son N satırın kopyası (arayüz ilk açıldığında doldurmak için).</summary>
        public static string[] SonSatirlar(int adet)
        {
            lock (_kilit)
            {
                // Asking for more lines than exist returns all of them, and zero returns an empty
                // array. The result is a copy, so later writes leave it unchanged.
                int baslangic = Math.Max(0, _bellek.Count - adet);
                return _bellek.GetRange(baslangic, _bellek.Count - baslangic).ToArray();
            }
        }

        /// <summary>Console.WriteLine ile bilgi basan eski kod da günlüğe düşsün diye.</summary>
        public static void KonsolYonlendir()
        {
            Console.SetOut(new KonsolYazici());
        }

        /// <summary>
        /// '\n' ends a line and '\r' is dropped, so a Windows line ending yields one line rather
        /// than an extra blank one.
        /// </summary>
        sealed class KonsolYazici : TextWriter
        {
            readonly StringBuilder _tampon = new StringBuilder();
            readonly object _tamponKilit = new object();

            public override Encoding Encoding { get { return Encoding.UTF8; } }

            public override void Write(char value)
            {
                lock (_tamponKilit)
                {
                    if (value == '\n') { Bosalt(); return; }
                    if (value == '\r') return;
                    _tampon.Append(value);
                }
            }

            public override void Write(string value)
            {
                if (value == null) return;
                foreach (char c in value) Write(c);
            }

            public override void WriteLine() { lock (_tamponKilit) Bosalt(); }
            /// <summary>
            /// A string with its own newlines is split at them: WriteLine("a\nb") logs "a" and then
            /// "b". WriteLine() with nothing buffered still logs an empty line, unlike Flush.
            /// </summary>
            public override void WriteLine(string value) { Write(value); lock (_tamponKilit) Bosalt(); }

            public override void Flush()
            {
                lock (_tamponKilit)
                {
                    if (_tampon.Length > 0) Bosalt();
                }
            }

            /// <summary>
            /// Callers hold _tamponKilit, so the buffer lock is always taken before Log's own lock.
            /// </summary>
            void Bosalt()
            {
                string satir = _tampon.ToString();
                _tampon.Length = 0;
                Log.Ham(satir);
            }
        }
    }
}
