/*
 * Tests the endpoints behind the login gate on a window opened with GirisGerekmez. It covers work
 * files saved with one backup, the project list ordered newest first, settings that outlive the
 * window, and export and PDF files. It also covers opening paths in the file manager, the data
 * proxy with its allow list and disk cache, and the self-test report that closes the window with
 * an exit code.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SuEtut.Tests;

// Giriş eşiğinin arkasındaki uçlar: sınama, pencereyi GirisGerekmez ile açarak başlar.
public class UcTestleri
{
    [Theory]
    [InlineData("yerler")]
    [InlineData("kuyular")]
    public async Task CalismaDosyasi_YazilirOkunur_TekYedek_BozukJsonReddedilir(string ad)
    {
        using var p = new Pencere(girisGerekmez: true);
        string dosya = Path.Combine(p.Veri, ad + ".json");
        // A work file that has not been written yet reads as an empty array.
        Assert.Equal("[]", (await p.Iste("GET", "/api/" + ad)).Metin);
        await p.Iste("PUT", "/api/" + ad, "[1]");
        await p.Iste("PUT", "/api/" + ad, "[2]");
        Assert.Equal("[2]", (await p.Iste("GET", "/api/" + ad)).Metin);
        // Each PUT moves the previous content to .yedek, so after [1] and then [2] the backup
        // holds [1] only.
        Assert.Equal("[1]", File.ReadAllText(dosya + ".yedek"));
        // JSON that does not parse is refused with 500 and leaves both the file and its backup as
        // they were.
        Assert.Equal(500, (await p.Iste("PUT", "/api/" + ad, "[3,]")).Durum);
        Assert.Equal(("[2]", "[1]"), (File.ReadAllText(dosya), File.ReadAllText(dosya + ".yedek")));
    }

    [Fact]
    public async Task Projeler_YeniOnce_Eksik404()
    {
        using var p = new Pencere(girisGerekmez: true);
        await p.Iste("PUT", "/api/proje?ad=eski", "{\"ad\":\"Eski proje\"}");
        // The pause gives the two projects different times, which fixes the newest-first order.
        Thread.Sleep(20);
        await p.Iste("PUT", "/api/proje?ad=yeni", "{}");
        // A project's name in the list is its own ad field, or its file name when it has none.
        Assert.Equal("[{\"ad\":\"yeni\"},{\"ad\":\"Eski proje\"}]", (await p.Iste("GET", "/api/projeler")).Metin);
        Assert.Equal("{\"ad\":\"Eski proje\"}", (await p.Iste("GET", "/api/proje?ad=eski")).Metin);
        Assert.Equal(404, (await p.Iste("GET", "/api/proje?ad=yok")).Durum);
    }

    [Fact]
    public async Task Ayarlar_VeriKlasoruDegisir_SonrakiAcilistaKalir_BosDeger400()
    {
        string yeni;
        string kok;
        using (var p = new Pencere(girisGerekmez: true))
        {
            kok = p.Kok;
            yeni = Path.Combine(kok, "yeni veri");
            Assert.Equal(400, (await p.Iste("PUT", "/api/ayarlar", "{\"veriKlasoru\":\"  \"}")).Durum);
            Assert.Equal(200, (await p.Iste("PUT", "/api/ayarlar", Pencere.Json.Serialize(new { veriKlasoru = yeni }))).Durum);
            await p.Iste("PUT", "/api/yerler", "[]");
            Assert.True(File.Exists(Path.Combine(yeni, "yerler.json")));
        }
        // The second window opens on the same root, so it reads the settings file the first window
        // changed.
        using var p2 = new Pencere(girisGerekmez: true, kok: kok);
        dynamic durum = await p2.JsonIste("GET", "/api/durum");
        Assert.Equal(yeni, durum["veriKlasoru"]);
        Assert.Contains("WebView2", durum["kabuk"]);
    }

    [Fact]
    public async Task DisaAktarim_VePdf_DosyalarYerinde()
    {
        using var p = new Pencere(girisGerekmez: true);
        dynamic d = Pencere.Json.DeserializeObject((await p.Iste("PUT", "/api/dosya?ad=a/b.csv", "x;y")).Metin);
        // The slash in the name becomes an underscore, which keeps the file inside disa-aktarim.
        Assert.Equal(Path.Combine(p.Veri, "disa-aktarim", "a_b.csv"), d["yol"]);
        Assert.Equal("x;y", File.ReadAllText(d["yol"]));

        dynamic pdf = await p.JsonIste("POST", "/api/pdf?ad=rapor");
        string yol = pdf["yol"];
        Assert.StartsWith(Path.Combine(p.Veri, "raporlar", "rapor "), yol);
        string metin = File.ReadAllText(yol);
        Assert.StartsWith("%PDF-", metin);
        // The stub sizes its page as inches times 72, so 8.27 × 72 = 595.44 and 11.69 × 72 =
        // 841.68, meaning the window asks for an 8.27 by 11.69 inch page.
        Assert.Contains("/MediaBox[0 0 595.44 841.68]", metin);
        Assert.StartsWith(Path.GetTempPath(), (string)(await p.JsonIste("POST", "/api/pdf?ad=rapor&gecici=1"))["yol"]);
    }

    [Fact]
    public async Task DosyaYoneticisi_VarOlanYolAcilir_Yoksa404()
    {
        using var p = new Pencere(girisGerekmez: true);
        Assert.Equal(200, (await p.Iste("POST", "/api/ac")).Durum);
        Assert.Equal(200, (await p.Iste("POST", "/api/ac?yol=" + Uri.EscapeDataString(Path.Combine(p.Yerel, "ayarlar.json")))).Durum);
        Assert.Equal(404, (await p.Iste("POST", "/api/ac?yol=/yok/yol")).Durum);
    }

    [Fact]
    public async Task Vekil_IzinsizKaynak403_OnbellektenYanit_UlasilamazsaBozukAgGecidi_OnbellekSilinir()
    {
        using var p = new Pencere(girisGerekmez: true);
        const string kaynak = "https://copernicus-dem-30m.s3.amazonaws.com/a.tif";
        // No source, a plain http address and another host are all refused; only https from the
        // allowed host passes.
        foreach (string u in new[] { "", "?u=http://copernicus-dem-30m.s3.amazonaws.com/a.tif", "?u=https://ornek.com/a.tif" })
            Assert.Equal(403, (await p.Iste("GET", "/veri" + u)).Durum);
        // The source is not cached and the proxy points at a closed port, so fetching it fails
        // with 502.
        Assert.Equal(502, (await p.Iste("GET", "/veri?u=" + Uri.EscapeDataString(kaynak))).Durum);

        using var sha = SHA1.Create();
        // Builds the cache key the window is expected to use: lowercase hex SHA-1 of "GET|", the
        // address and a final "|".
        string anahtar = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes("GET|" + kaynak + "|")).Select(b => b.ToString("x2")));
        string onbellek = Path.Combine(p.Yerel, "onbellek", anahtar);
        File.WriteAllText(onbellek + ".bin", "DEM");
        // The cache metadata holds the status, the content type and extra header lines sent with
        // the cached body.
        File.WriteAllText(onbellek + ".json", "{\"durum\":200,\"tur\":\"image/tiff\",\"ek\":\"Accept-Ranges: bytes\"}");
        var (durum, metin, yanit) = await p.Iste("GET", "/veri?u=" + Uri.EscapeDataString(kaynak));
        Assert.Equal((200, "DEM", "image/tiff"), (durum, metin, yanit.Content.Headers.ContentType.MediaType));
        Assert.True((await p.JsonIste("GET", "/api/durum"))["onbellekMB"] > 0);

        await p.Iste("DELETE", "/api/onbellek");
        Assert.Empty(Directory.GetFiles(Path.Combine(p.Yerel, "onbellek")));
        Assert.Equal(0m, (await p.JsonIste("GET", "/api/durum"))["onbellekMB"]);
    }

    /// <summary>
    /// With all 4 tests passing the exit code is 0, and with 3 of 4 it is 1. In both cases the
    /// window closes itself and the report is written unchanged to the temp folder.
    /// </summary>
    [Theory]
    [InlineData(4, 0)]
    [InlineData(3, 1)]
    public async Task OzSinama_RaporYazilir_PencereSonucaGoreKapanir(int gecen, int cikisKodu)
    {
        using var p = new Pencere(girisGerekmez: true, ozSinama: true);
        string rapor = Pencere.Json.Serialize(new { gecen, toplam = 4, sonuclar = new object[0] });
        Assert.Equal(200, (await p.Iste("POST", "/api/oz-sinama", rapor)).Durum);
        Assert.True(p.Kapandi.Wait(TimeSpan.FromSeconds(10)));
        Assert.Equal(cikisKodu, p.Ana.CikisKodu);
        Assert.Equal(rapor, File.ReadAllText(Path.Combine(Path.GetTempPath(), "suetut_oz_sinama.json")));
    }
}
