/*
 * Holds one process-wide AgentSettings instance that is loaded from and saved to a JSON file under
 * the common application data folder. Yukle replaces Ayar as a whole and records in SonYuklemeNotu
 * what happened, and Kaydet serialises the current Ayar back to the file.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;

namespace TelreTix.Infrastructure
{
    /// <summary>
    /// Ayarlar programın veri klasöründeki settings.json dosyasında (ProgramData\BelvaNix) durur.
    /// </summary>
    internal static class SettingsManager
    {
        /// <summary>
        /// Not readonly, so it can be pointed elsewhere before Yukle or Kaydet run, as the tests do
        /// with a temporary folder.
        /// </summary>
        internal static string Dosya = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BelvaNix", "settings.json");

        public static AgentSettings Ayar { get; private set; } = new AgentSettings();

        public static string SonYuklemeNotu { get; private set; } = "Ayarlar henüz yüklenmedi (varsayılanlar).";

        /// <summary>Dosya yoksa ya da okunamazsa varsayılanlar geçerli kalır.</summary>
        public static void Yukle()
        {
            if (!File.Exists(Dosya))
            {
                Ayar = new AgentSettings();
                SonYuklemeNotu = "Ayar dosyası yok, varsayılanlar kullanılıyor: " + Dosya;
                return;
            }
            try
            {
                using (FileStream akis = File.OpenRead(Dosya))
                    Ayar = (AgentSettings)new DataContractJsonSerializer(typeof(AgentSettings)).ReadObject(akis)
                           ?? new AgentSettings();
                // The DataContract serializer leaves members missing from the JSON at null, so
                // this keeps callers of Ayar.Export.SacMaskesi() from getting a null Export.
                if (Ayar.Export == null) Ayar.Export = new DxfExportOptions();
                SonYuklemeNotu = "Ayarlar yüklendi: " + Dosya;
            }
            catch (Exception ex)
            {
                // Any read or parse failure falls back to fresh defaults rather than keeping a
                // partly loaded object.
                Ayar = new AgentSettings();
                SonYuklemeNotu = "Ayar dosyası okunamadı (" + ex.Message + "), varsayılanlar kullanılıyor: " + Dosya;
            }
        }

        public static void Kaydet()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Dosya));
            // Writing to a side file first means a serialisation failure leaves the existing
            // settings.json untouched.
            string gecici = Dosya + ".yeni";
            using (FileStream akis = File.Create(gecici))
                new DataContractJsonSerializer(typeof(AgentSettings)).WriteObject(akis, Ayar);
            if (File.Exists(Dosya)) File.Delete(Dosya);
            File.Move(gecici, Dosya);
        }
    }
}
