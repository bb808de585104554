/*
 * Keeps a client-side session with the license server and a saved login on disk. GonderAsync is
 * the only path to the server: it posts a JSON body to EtkinSunucu plus an endpoint name, and it
 * turns every failure into LisansSunucuHatasi. GirisAsync opens the session by storing the
 * server's token, which BilgiAsync and CikisAsync later send back. Girisli only tells whether that
 * token is held. The saved login is giris.json in the local folder, and its password is encrypted
 * with DPAPI for the current Windows user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SuEtut;

// Lisans sunucusunun istemcisi: giriş, çıkış, lisans bilgisi ve kayıtlı giriş.
internal sealed class Lisans
{
    private readonly string _kayitDosyasi;
    /// <summary>
    /// One client serves every call, and a request slower than 20 seconds fails and reaches the
    /// caller as the unreachable-server error.
    /// </summary>
    private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
    private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
    private string? _belirtec;

    public Lisans(string yerelKlasor, string sunucu)
    {
        _kayitDosyasi = Path.Combine(yerelKlasor, "giris.json");
        EtkinSunucu = sunucu.EndsWith("/") ? sunucu : sunucu + "/";
    }

    public bool Girisli => _belirtec is not null;
    public string? Kullanici { get; private set; }
    public object? LisansBilgisi { get; private set; }
    public string EtkinSunucu { get; }
    public string SatinAlmaAdresi => EtkinSunucu + "satin-al";

    /// <summary>
    /// The server's answer goes back to the caller as received, whether the login succeeded or not
    /// and with the token included; a thrown LisansSunucuHatasi leaves the session and the record
    /// untouched.
    /// </summary>
    public async Task<Dictionary<string, object?>> GirisAsync(string kullanici, string sifre, bool hatirla, bool otomatik)
    {
        var cevap = await GonderAsync("giris", new { kullanici, sifre, bilgisayar = Environment.MachineName });
        // Only an answer with tamam true and a token opens the session.
        if (cevap.TryGetValue("tamam", out var t) && t is true
            && cevap.TryGetValue("belirtec", out var b) && b is string belirtec)
        {
            // Session state is set before the record is written, so if writing the file throws,
            // the session stays open while the exception reaches the caller. Every successful
            // login rewrites the record, even when hatirla is false.
            _belirtec = belirtec;
            Kullanici = kullanici;
            LisansBilgisi = cevap.TryGetValue("lisans", out var l) ? l : null;
            // Parola ve otomatik giriş yalnız "beni hatırla" ile saklanır.
            Kaydet(new GirisKaydi
            {
                Kullanici = kullanici, Hatirla = hatirla,
                Sifre = hatirla ? sifre : null, Otomatik = hatirla && otomatik
            });
        }
        return cevap;
    }

    public async Task CikisAsync(bool otomatigiKapat)
    {
        string? belirtec = _belirtec;
        // Local state is cleared before the server is called, so the client is logged out even
        // when the cikis request throws.
        _belirtec = null;
        Kullanici = null;
        LisansBilgisi = null;
        // Clearing Otomatik keeps the login page from logging straight back in.
        var kayit = KayitOku();
        // The record is rewritten only when it exists and has Otomatik set; the user name and
        // password in it are kept.
        if (otomatigiKapat && kayit is not null && kayit.Otomatik)
        {
            kayit.Otomatik = false;
            Kaydet(kayit);
        }
        if (belirtec is not null) await GonderAsync("cikis", new { belirtec });
    }

    public async Task<Dictionary<string, object?>> BilgiAsync()
    {
        var cevap = await GonderAsync("bilgi", new { belirtec = _belirtec });
        // The token key is removed, so the token never reaches the caller. LisansBilgisi is not
        // updated from this answer, and with no session a null token is sent.
        cevap.Remove("belirtec");
        return cevap;
    }

    // Kayıtlı giriş; yoksa ya da okunamıyorsa null. Parola geçerli kullanıcı için şifrelidir.
    public GirisKaydi? KayitOku()
    {
        try
        {
            if (!File.Exists(_kayitDosyasi)) return null;
            // Any failure gives null: unreadable JSON, a file holding null, a missing key (the
            // indexer throws), bad base64, or a password protected for another Windows user.
            var d = _json.Deserialize<Dictionary<string, object?>>(File.ReadAllText(_kayitDosyasi))!;
            return new GirisKaydi
            {
                Kullanici = Convert.ToString(d["kullanici"]) ?? "",
                Hatirla = d["hatirla"] is true,
                Otomatik = d["otomatik"] is true,
                Sifre = d["sifre"] is string s
                    ? Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(s), null, DataProtectionScope.CurrentUser))
                    : null
            };
        }
        catch { return null; }
    }

    public void KaydiSil()
    {
        if (File.Exists(_kayitDosyasi)) File.Delete(_kayitDosyasi);
    }

    private void Kaydet(GirisKaydi k)
    {
        // All four keys are always written, because KayitOku needs each one. A null password is
        // stored as JSON null and read back as null, and write errors are not caught.
        File.WriteAllText(_kayitDosyasi, _json.Serialize(new Dictionary<string, object?>
        {
            ["kullanici"] = k.Kullanici,
            ["hatirla"] = k.Hatirla,
            ["otomatik"] = k.Otomatik,
            ["sifre"] = k.Sifre is null ? null : Convert.ToBase64String(
                ProtectedData.Protect(Encoding.UTF8.GetBytes(k.Sifre), null, DataProtectionScope.CurrentUser))
        }));
    }

    private async Task<Dictionary<string, object?>> GonderAsync(string uc, object govde)
    {
        HttpResponseMessage cevap;
        try
        {
            cevap = await _http.PostAsync(EtkinSunucu + uc,
                new StringContent(_json.Serialize(govde), Encoding.UTF8, "application/json"));
        }
        catch (Exception ex)
        {
            throw new LisansSunucuHatasi("Lisans sunucusuna ulaşılamadı: " + ex.Message);
        }
        using (cevap)
        {
            // Any non-2xx status is an error naming the code; for example, 500 gives "Lisans
            // sunucusu hata verdi: 500".
            if (!cevap.IsSuccessStatusCode)
                throw new LisansSunucuHatasi("Lisans sunucusu hata verdi: " + (int)cevap.StatusCode);
            try
            {
                // A body of "null" is turned into an exception too, so it, a JSON array and
                // non-JSON text all give the same unreadable-answer error.
                return _json.Deserialize<Dictionary<string, object?>>(await cevap.Content.ReadAsStringAsync())
                    ?? throw new FormatException();
            }
            catch (Exception)
            {
                throw new LisansSunucuHatasi("Lisans sunucusunun yanıtı okunamadı.");
            }
        }
    }
}

// Kayıtlı giriş: son kullanıcı, seçimleri ve (hatırla ile) parolası.
internal sealed class GirisKaydi
{
    public string Kullanici { get; set; } = "";
    public string? Sifre { get; set; }
    public bool Hatirla { get; set; }
    public bool Otomatik { get; set; }
}

// Lisans sunucusuna ulaşılamadı ya da yanıtı okunamadı.
internal sealed class LisansSunucuHatasi : Exception
{
    /// <summary>
    /// Only the message is kept; the exception that caused it is not attached.
    /// </summary>
    public LisansSunucuHatasi(string mesaj) : base(mesaj) { }
}
