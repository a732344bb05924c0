// Stands in for the FOSI web platform that BelvaNix Connector signs in to: users with passwords,
// lists of rows (the job queue and the AGENT heartbeat rows), file upload and the files under
// /files/ (the update check's connector-surum.js and the uploaded ZIPs). Only what
// TelreTix.Infrastructure.FosiClient and GuncellemeService ask for. Started by baslat.sh:
//   dotnet Fosi.dll --urls https://127.0.0.1:<port> --veri <datadir> (+ Kestrel certificate settings)
// On first start tohum.json is copied to <datadir>/veri.json; from then on users, lists, rows and
// sign-in tokens live there, and files under <datadir>/files/.
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
string veriKlasoru = Path.GetFullPath(builder.Configuration["veri"] ?? "veri");
string dosyaKlasoru = Path.Combine(veriKlasoru, "files");
Directory.CreateDirectory(dosyaKlasoru);
string veriDosyasi = Path.Combine(veriKlasoru, "veri.json");
if (!File.Exists(veriDosyasi)) File.Copy(Path.Combine(AppContext.BaseDirectory, "tohum.json"), veriDosyasi);

var secenek = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true };
var veri = JsonSerializer.Deserialize<Veri>(File.ReadAllText(veriDosyasi), secenek);
var kilit = new object();

// Her değişiklikte bütün durum yeniden yazılır (önce geçici dosyaya), yeniden başlatınca kalır.
void Kaydet()
{
    File.WriteAllText(veriDosyasi + ".yeni", JsonSerializer.Serialize(veri, secenek));
    File.Move(veriDosyasi + ".yeni", veriDosyasi, true);
}

IResult Hata(int kod, string metin) => Results.Json(new { hata = metin }, statusCode: kod);

// Authorization: Bearer <token> → oturumun e-postası; bilinmeyen token null.
string Oturum(HttpRequest istek)
{
    string baslik = istek.Headers.Authorization.ToString();
    if (!baslik.StartsWith("Bearer ")) return null;
    lock (kilit) return veri.Oturumlar.GetValueOrDefault(baslik.Substring(7));
}

var app = builder.Build();

app.Use(async (baglam, sonraki) =>
{
    await sonraki();
    Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + baglam.Request.Method + " "
                      + baglam.Request.Path + baglam.Request.QueryString + " → " + baglam.Response.StatusCode);
});

app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(dosyaKlasoru),
    RequestPath = "/files",
    ServeUnknownFileTypes = true
});

app.MapPost("/api/giris", (GirisIstegi g) =>
{
    lock (kilit)
    {
        if (!veri.Kullanicilar.Any(k => string.Equals(k.Eposta, g.Eposta, StringComparison.OrdinalIgnoreCase) && k.Parola == g.Parola))
            return Hata(401, "E-posta veya parola hatalı");
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        veri.Oturumlar[token] = g.Eposta;
        Kaydet();
        return Results.Json(new { token });
    }
});

app.MapGet("/api/listeler/{liste}", (string liste, HttpRequest istek) =>
{
    if (Oturum(istek) == null) return Hata(401, "Oturum geçersiz — yeniden giriş yapın");
    lock (kilit)
    {
        if (!veri.Listeler.TryGetValue(liste, out var satirlar)) return Hata(404, "Liste yok: " + liste);
        return Results.Json(satirlar);
    }
});

// Yeni satır: ID listedeki en büyük ID'nin bir fazlası; Item01…Item07 boş başlar.
app.MapPost("/api/listeler/{liste}", (string liste, Dictionary<string, string> degerler, HttpRequest istek) =>
{
    if (Oturum(istek) == null) return Hata(401, "Oturum geçersiz — yeniden giriş yapın");
    lock (kilit)
    {
        if (!veri.Listeler.TryGetValue(liste, out var satirlar)) return Hata(404, "Liste yok: " + liste);
        long id = satirlar.Select(s => long.TryParse(s.GetValueOrDefault("ID"), out long n) ? n : 0).DefaultIfEmpty(0).Max() + 1;
        var satir = new Dictionary<string, string> { ["ID"] = id.ToString() };
        for (int i = 1; i <= 7; i++) satir["Item0" + i] = "";
        foreach (var d in degerler) if (d.Key != "ID") satir[d.Key] = d.Value;
        satirlar.Add(satir);
        Kaydet();
        return Results.Json(new { ID = satir["ID"] });
    }
});

app.MapPut("/api/listeler/{liste}/{id}", (string liste, string id, Dictionary<string, string> degerler, HttpRequest istek) =>
{
    if (Oturum(istek) == null) return Hata(401, "Oturum geçersiz — yeniden giriş yapın");
    lock (kilit)
    {
        if (!veri.Listeler.TryGetValue(liste, out var satirlar)) return Hata(404, "Liste yok: " + liste);
        var satir = satirlar.FirstOrDefault(s => s.GetValueOrDefault("ID") == id);
        if (satir == null) return Hata(404, "Satır yok: " + liste + "/" + id);
        foreach (var d in degerler) if (d.Key != "ID") satir[d.Key] = d.Value;
        Kaydet();
        return Results.Json(new { ID = id });
    }
});

// Yükleme: gövde dosyanın kendisi; <datadir>/files/1/<tur>/<ad> olarak saklanır, GET ile geri verilir.
app.MapPost("/api/dosyalar/{tur}/{ad}", async (string tur, string ad, HttpRequest istek) =>
{
    if (Oturum(istek) == null) return Hata(401, "Oturum geçersiz — yeniden giriş yapın");
    tur = Path.GetFileName(tur);
    ad = Path.GetFileName(ad);
    string klasor = Path.Combine(dosyaKlasoru, "1", tur);
    Directory.CreateDirectory(klasor);
    using (var hedef = File.Create(Path.Combine(klasor, ad)))
        await istek.Body.CopyToAsync(hedef);
    return Results.Json(new { yol = "/files/1/" + tur + "/" + ad });
});

Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " FOSI stand-in: veri " + veriKlasoru);
app.Run();

record GirisIstegi(string Eposta, string Parola);

class Kullanici
{
    public string Eposta { get; set; }
    public string Parola { get; set; }
}

class Veri
{
    public List<Kullanici> Kullanicilar { get; set; } = new();
    public Dictionary<string, List<Dictionary<string, string>>> Listeler { get; set; } = new();
    // token → e-posta
    public Dictionary<string, string> Oturumlar { get; set; } = new();
}
