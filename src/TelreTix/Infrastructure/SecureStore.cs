/*
 * Keeps the FOSI email and password in one file under the local application data folder, encrypted
 * with DPAPI for the current Windows user plus a fixed entropy. The plain text is the email, a
 * newline, then the password. Kaydet writes that form, Oku splits it at the first newline, and Sil
 * removes the file.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TelreTix.Infrastructure
{
    /// <summary>
    /// FOSI e-posta ve parolası, yalnız bu Windows kullanıcısının çözebileceği biçimde
    /// (ProtectedData, CurrentUser) programın kullanıcı klasöründe saklanır.
    /// </summary>
    internal static class SecureStore
    {
        internal static string Dosya = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelvaNix", "fosi-kimlik.dat");

        /// <summary>
        /// Must be identical in Kaydet and Oku, otherwise Unprotect fails and Oku returns false.
        /// </summary>
        static readonly byte[] Entropi = Encoding.UTF8.GetBytes("BelvaNix Connector FOSI");

        public static bool Oku(out string eposta, out string parola)
        {
            eposta = null;
            parola = null;
            try
            {
                if (!File.Exists(Dosya)) return false;
                byte[] acik = ProtectedData.Unprotect(File.ReadAllBytes(Dosya), Entropi, DataProtectionScope.CurrentUser);
                string metin = Encoding.UTF8.GetString(acik);
                int ayrac = metin.IndexOf('\n');
                // A missing newline, or a newline in first position (an empty email), counts as no
                // stored identity.
                if (ayrac <= 0) return false;
                eposta = metin.Substring(0, ayrac);
                // Everything after the first newline is the password, so the password may itself
                // contain newlines.
                parola = metin.Substring(ayrac + 1);
                return true;
            }
            catch (Exception ex)
            {
                // Decryption or read failures, such as a file written by another user, are logged
                // and returned as false instead of being thrown.
                Log.Uyari("Kayıtlı FOSI kimliği okunamadı: " + ex.Message);
                return false;
            }
        }

        public static void Kaydet(string eposta, string parola)
        {
            byte[] sifreli = ProtectedData.Protect(Encoding.UTF8.GetBytes(eposta + "\n" + parola), Entropi, DataProtectionScope.CurrentUser);
            // Creates the parent folder on the first save; an existing file is overwritten.
            Directory.CreateDirectory(Path.GetDirectoryName(Dosya));
            File.WriteAllBytes(Dosya, sifreli);
        }

        public static void Sil()
        {
            if (File.Exists(Dosya)) File.Delete(Dosya);
        }
    }
}
