/*
 * Tests the login endpoints of a real window, either against the license stub or with no server
 * running. A refused login opens no session and saves nothing, and an unreachable server is
 * reported with kod "baglanti". A saved login is shown without its password and used only for its
 * own user. Logout changes the saved login and unut removes it.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace SuEtut.Tests;

public class OturumTestleri
{
    [Fact]
    public async Task Giris_SunucuReddeder_OturumAcilmaz_BilgiVeCikisSunucudan()
    {
        using var sunucu = new LisansSunucusu();
        using var p = new Pencere(girisGerekmez: false);
        // The name is sent with spaces, and the reply below names "ali", so the spaces do not
        // reach the server's answer.
        var (_, metin, _) = await p.Iste("POST", "/api/oturum/giris",
            Pencere.Json.Serialize(new { kullanici = " ali ", sifre = "x", hatirla = true, otomatik = true }));
        dynamic g = Pencere.Json.DeserializeObject(metin);
        Assert.False(g["tamam"]);
        Assert.Equal("ali için geçerli lisans yok.", g["mesaj"]);
        Assert.DoesNotContain("belirtec", metin);
        dynamic durum = await p.JsonIste("GET", "/api/oturum/durum");
        Assert.False(durum["girisli"]);
        // A refused login saves no record, even with hatirla and otomatik set.
        Assert.Null(durum["kayitli"]);
        Assert.Equal(401, (await p.Iste("GET", "/api/yerler")).Durum);
        Assert.Equal("Geçerli lisans yok.", (await p.JsonIste("GET", "/api/oturum/bilgi"))["mesaj"]);
        // Logout still answers tamam when no session is open.
        Assert.True((await p.JsonIste("POST", "/api/oturum/cikis"))["tamam"]);
    }

    [Fact]
    public async Task Giris_SunucuYoksa_KodBaglanti()
    {
        // No license stub runs here, so nothing listens on the server's port.
        using var p = new Pencere(girisGerekmez: false);
        dynamic g = await p.JsonIste("POST", "/api/oturum/giris", new { kullanici = "ali", sifre = "x" });
        Assert.False(g["tamam"]);
        Assert.Equal("baglanti", g["kod"]);
    }

    [Fact]
    public async Task KayitliGiris_ParolaAyniKullaniciya_OtomatikGiris_CikisVeUnut()
    {
        using var sunucu = new LisansSunucusu();
        string kok = Path.Combine(Path.GetTempPath(), "suetut-sinama-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(kok, "SuEtut"));
        // The password is protected as Lisans.Kaydet does, for the current Windows user, so the
        // window can read it back.
        byte[] sifre = ProtectedData.Protect(Encoding.UTF8.GetBytes("gizli"), null, DataProtectionScope.CurrentUser);
        File.WriteAllText(Path.Combine(kok, "SuEtut", "giris.json"), Pencere.Json.Serialize(
            new { kullanici = "ali", hatirla = true, otomatik = true, sifre = Convert.ToBase64String(sifre) }));
        using var p = new Pencere(girisGerekmez: false, kok: kok);

        var durum = await p.Iste("GET", "/api/oturum/durum");
        Assert.Contains("\"kayitli\":{\"kullanici\":\"ali\",\"hatirla\":true,\"otomatik\":true,\"sifreVar\":true}", durum.Metin);
        Assert.DoesNotContain("gizli", durum.Metin);
        // The saved password reaches the server only for the saved user, whatever the case.
        Assert.Equal("ALI için geçerli lisans yok.",
            (await p.JsonIste("POST", "/api/oturum/giris", new { kullanici = "ALI", sifre = "" }))["mesaj"]);
        // For another user an empty password is not filled from the record, so the window rejects
        // the login before asking the server.
        Assert.Equal("Kullanıcı adı ve parola gerekli.",
            (await p.JsonIste("POST", "/api/oturum/giris", new { kullanici = "veli", sifre = "" }))["mesaj"]);
        Assert.Equal("ali için geçerli lisans yok.", (await p.JsonIste("POST", "/api/oturum/otomatik"))["mesaj"]);

        await p.Iste("POST", "/api/oturum/cikis");
        // Logout keeps the record but turns Otomatik off, so automatic login then finds no usable
        // record.
        Assert.False((await p.JsonIste("GET", "/api/oturum/durum"))["kayitli"]["otomatik"]);
        Assert.Equal("Kayıtlı giriş yok.", (await p.JsonIste("POST", "/api/oturum/otomatik"))["mesaj"]);
        await p.Iste("POST", "/api/oturum/unut");
        Assert.Null((await p.JsonIste("GET", "/api/oturum/durum"))["kayitli"]);
    }
}
