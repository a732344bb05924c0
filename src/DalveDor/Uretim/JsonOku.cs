using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace DalveDor.Uretim
{
    /// <summary>JSON metnini çatının JavaScriptSerializer'ı ile okur.</summary>
    internal static class JsonOku
    {
        /// <summary>Nesne → Dictionary, dizi → object[], sayı/metin/bool olduğu gibi. Bozuk metin istisna atar.</summary>
        public static object Ayristir(string json)
        {
            return new JavaScriptSerializer().DeserializeObject(json);
        }

        /// <summary>JSON nesnesi değilse null.</summary>
        public static Dictionary<string, object> Nesne(object deger)
        {
            return deger as Dictionary<string, object>;
        }
    }
}
