/*
 * Talks to the FOSI server over HTTPS with JSON bodies. Giris trades the email and password for a
 * token, which every later request sends as a Bearer header. ListeCek and SatirYaz read and write
 * list rows, and DurumYaz writes a status and then rereads the whole list to confirm it. Every
 * call goes through Istek, which turns transport failures into FosiAgHatasi and HTTP rejections
 * into InvalidOperationException carrying the server's hata text. Request JSON is built by hand,
 * with J escaping the values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using DalveDor.Uretim;

namespace TelreTix.Infrastructure
{
    /// <summary>
    /// FOSI web platformu istemcisi: https://&lt;alan&gt; üzerinde JSON. Giriş bir token verir, sonraki
    /// çağrılar onu "Authorization: Bearer" başlığında taşır.
    ///   POST /api/giris {"eposta","parola"} → {"token"}
    ///   GET  /api/listeler/{liste} → [ {"ID","Item01"…"Item07"}, … ]
    ///   POST /api/listeler/{liste} {alanlar} → yeni satır {"ID"};  PUT /api/listeler/{liste}/{id} {alanlar}
    ///   POST /api/dosyalar/{tur}/{ad} (gövde: dosya) → {"yol":"/files/1/{tur}/{ad}"}
    /// Ret yanıtları {"hata":"…"} taşır. Sunucuya ulaşılamazsa FosiAgHatasi, diğer retlerde Exception.
    /// </summary>
    internal sealed class FosiClient
    {
        private readonly string _parola;
        /// <summary>
        /// Null until Giris succeeds; requests sent before that carry no Authorization header.
        /// </summary>
        private string _token;

        public FosiClient(string alan, string eposta, string parola)
        {
            Alan = alan;
            Eposta = eposta;
            _parola = parola;
        }

        public string Alan { get; private set; }
        public string Eposta { get; private set; }

        public void Giris()
        {
            var yanit = JsonOku.Nesne(Istek("POST", "/api/giris",
                Encoding.UTF8.GetBytes("{\"eposta\":\"" + J(Eposta) + "\",\"parola\":\"" + J(_parola) + "\"}"), "application/json"));
            // An empty body, a non-object reply or a missing token all count as a failed login,
            // and the old token is kept.
            string token = yanit == null ? "" : Alan_(yanit, "token");
            if (token == "") throw new InvalidOperationException("FOSI girişi token vermedi.");
            _token = token;
        }

        public List<Dictionary<string, object>> ListeCek(string listeId)
        {
            var satirlar = new List<Dictionary<string, object>>();
            // A reply that is not an array gives an empty list rather than an error.
            var dizi = Istek("GET", "/api/listeler/" + Uri.EscapeDataString(listeId), null, null) as object[];
            if (dizi != null)
                foreach (object o in dizi)
                {
                    var satir = JsonOku.Nesne(o);
                    // Array elements that are not objects are skipped.
                    if (satir != null) satirlar.Add(satir);
                }
            return satirlar;
        }

        /// <summary>Item04'e durumu (verilmişse Item05'e sonuç yolunu) yazar, satırı geri okuyup durumun tuttuğunu doğrular.</summary>
        public bool DurumYaz(string listeId, string satirId, string durum, string sonucYolu)
        {
            var degerler = new Dictionary<string, string> { { "Item04", durum } };
            // A null result path leaves Item05 untouched, while an empty string sends an empty
            // value.
            if (sonucYolu != null) degerler["Item05"] = sonucYolu;
            // The write and the check are separate requests, so an accepted PUT whose value did
            // not stick reads back as false.
            SatirYaz(listeId, satirId, degerler);
            foreach (var satir in ListeCek(listeId))
                if (Alan_(satir, "ID") == satirId) return Alan_(satir, "Item04") == durum;
            return false;
        }

        /// <summary>satirId null ise yeni satır oluşturulur (ID'yi sunucu verir).</summary>
        public void SatirYaz(string listeId, string satirId, Dictionary<string, string> degerler)
        {
            // Every value is sent as a JSON string; a null value becomes an empty string through
            // J.
            var sb = new StringBuilder("{");
            foreach (var d in degerler)
            {
                // A length greater than 1 means an entry already follows the opening brace, so a
                // comma is needed first.
                if (sb.Length > 1) sb.Append(',');
                sb.Append('"').Append(J(d.Key)).Append("\":\"").Append(J(d.Value)).Append('"');
            }
            sb.Append('}');
            string yol = "/api/listeler/" + Uri.EscapeDataString(listeId);
            // A null satirId makes this a POST that creates a row; the reply with the new ID is
            // not returned to the caller.
            if (satirId == null) Istek("POST", yol, Encoding.UTF8.GetBytes(sb.ToString()), "application/json");
            else Istek("PUT", yol + "/" + Uri.EscapeDataString(satirId), Encoding.UTF8.GetBytes(sb.ToString()), "application/json");
        }

        /// <summary>Dosyayı yükler; sunucudaki yolunu ("/files/1/zip/…") döner.</summary>
        public string DosyaGonder(string tur, string dosyaAdi, string yol)
        {
            // The whole file is read into memory and sent as the raw request body.
            var yanit = JsonOku.Nesne(Istek("POST", "/api/dosyalar/" + Uri.EscapeDataString(tur) + "/" + Uri.EscapeDataString(dosyaAdi),
                File.ReadAllBytes(yol), "application/octet-stream"));
            string sunucuYolu = yanit == null ? "" : Alan_(yanit, "yol");
            if (sunucuYolu == "") throw new InvalidOperationException("FOSI yüklemesi yol vermedi: " + dosyaAdi);
            return sunucuYolu;
        }

        public static string Alan_(Dictionary<string, object> satir, string ad)
        {
            object d;
            // A null row, a missing key and a null value all give "", which is why callers compare
            // against the empty string.
            if (satir == null || !satir.TryGetValue(ad, out d) || d == null) return "";
            // Invariant culture renders numbers with '.' whatever the thread culture is.
            return Convert.ToString(d, CultureInfo.InvariantCulture);
        }

        /// <summary>JSON metni içine yazılacak hale getirir (tırnak, ters bölü, denetim karakterleri).</summary>
        public static string J(string metin)
        {
            if (string.IsNullOrEmpty(metin)) return "";
            var sb = new StringBuilder(metin.Length + 8);
            foreach (char ch in metin)
            {
                switch (ch)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (ch < ' ') sb.Append("\\u").Append(((int)ch).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(ch);
                        break;
                }
            }
            return sb.ToString();
        }

        // Tek istek: gövde (varsa) gönderilir, yanıt JSON olarak ayrıştırılır (boşsa null).
        private object Istek(string yontem, string yol, byte[] govde, string icerikTuru)
        {
            // Tüm HTTPS işlemlerinde TLS 1.2 zorunlu (GuncellemeService ile aynı)
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            string metin;
            try
            {
                // Alan is used as the host, and yol is appended directly, so it must begin with
                // '/'.
                var istek = (HttpWebRequest)WebRequest.Create("https://" + Alan + yol);
                istek.Method = yontem;
                // The timeout is 30 000 ms, in milliseconds, and covers both getting the request
                // stream and getting the response.
                istek.Timeout = 30000;
                istek.Accept = "application/json";
                if (_token != null) istek.Headers[HttpRequestHeader.Authorization] = "Bearer " + _token;
                if (govde != null)
                {
                    istek.ContentType = icerikTuru;
                    istek.ContentLength = govde.Length;
                    using (Stream s = istek.GetRequestStream()) s.Write(govde, 0, govde.Length);
                }
                using (var yanit = (HttpWebResponse)istek.GetResponse())
                using (var okuyucu = new StreamReader(yanit.GetResponseStream(), Encoding.UTF8))
                    metin = okuyucu.ReadToEnd();
            }
            catch (WebException ex)
            {
                // A WebException that carries a response means the server answered with an error
                // status.
                var yanit = ex.Response as HttpWebResponse;
                // Yanıt yok: bağlantı, zaman aşımı, ad çözümleme, TLS — sunucuya ulaşılamadı
                if (yanit == null) throw new FosiAgHatasi("FOSI'ye ulaşılamadı (" + Alan + "): " + ex.Message, ex);
                string neden = "";
                using (yanit)
                {
                    try
                    {
                        // If the error body cannot be read or parsed, the HTTP status description
                        // is used instead.
                        using (var okuyucu = new StreamReader(yanit.GetResponseStream(), Encoding.UTF8))
                            neden = Alan_(JsonOku.Nesne(JsonOku.Ayristir(okuyucu.ReadToEnd())), "hata");
                    }
                    catch { }
                }
                // Example: a 401 reply with {"hata":"x"} produces "x (HTTP 401)".
                throw new InvalidOperationException((neden == "" ? yanit.StatusDescription : neden)
                    + " (HTTP " + ((int)yanit.StatusCode).ToString(CultureInfo.InvariantCulture) + ")", ex);
            }
            catch (IOException ex)
            {
                // An IOException, such as a connection dropped mid-transfer, is also reported as a
                // network error.
                throw new FosiAgHatasi("FOSI bağlantısı koptu (" + Alan + "): " + ex.Message, ex);
            }
            // A body that is only whitespace gives null; malformed JSON throws from Ayristir.
            return metin.Trim() == "" ? null : JsonOku.Ayristir(metin);
        }
    }

    /// <summary>FOSI sunucusuna ulaşılamadı (bağlantı, zaman aşımı, ad çözümleme, TLS/soket).</summary>
    internal sealed class FosiAgHatasi : Exception
    {
        public FosiAgHatasi(string mesaj, Exception ic) : base(mesaj, ic) { }
    }
}
