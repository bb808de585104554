/*
 * Tests what the window serves over its port. Before login every page is the login page and data
 * endpoints answer 401. Files come with their content types, and a web folder replaces the
 * embedded files and is sent uncached. Paths containing ".." are refused.
 */
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace SuEtut.Tests;

public class PencereTestleri
{
    [Fact]
    public async Task AcilanPencere_OturumDurumunuVerir_GirisOncesiUclar401()
    {
        using var p = new Pencere(girisGerekmez: false);
        dynamic durum = await p.JsonIste("GET", "/api/oturum/durum");
        Assert.False(durum["girisli"]);
        // The configured server address is reported with its trailing slash.
        Assert.Equal("http://127.0.0.1:8790/", durum["sunucu"]);
        Assert.Equal(401, (await p.Iste("GET", "/api/yerler")).Durum);
        // The data proxy sits behind the login gate too.
        Assert.Equal(401, (await p.Iste("GET", "/veri?u=x")).Durum);
    }

    [Fact]
    public async Task GirisOncesi_SayfalarGirisSayfasi_SerbestDosyalarTuruyle()
    {
        using var p = new Pencere(girisGerekmez: false);
        foreach (string yol in new[] { "/", "/index.html", "/giris.html" })
        {
            var (durum, metin, _) = await p.Iste("GET", yol);
            Assert.Equal(200, durum);
            Assert.Contains("/js/giris.js", metin);
        }
        var css = await p.Iste("GET", "/css/giris.css");
        // The stylesheet's type carries an explicit UTF-8 charset.
        Assert.Equal("text/css; charset=utf-8", css.Yanit.Content.Headers.ContentType.ToString());
        var js = await p.Iste("GET", "/js/giris.js");
        Assert.StartsWith("text/javascript", js.Yanit.Content.Headers.ContentType.ToString());
        Assert.Contains("/api/oturum/giris", js.Metin);
        Assert.Equal(404, (await p.Iste("GET", "/img/yok.png")).Durum);
    }

    [Fact]
    public async Task WebKlasoru_DosyalarKlasordenGelir_Onbelleksiz()
    {
        string web = Path.Combine(Path.GetTempPath(), "suetut-web-" + System.Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(web, "css"));
        File.WriteAllText(Path.Combine(web, "css", "giris.css"), "body{}");
        using var p = new Pencere(girisGerekmez: false, web: web);
        var (durum, metin, yanit) = await p.Iste("GET", "/css/giris.css");
        Assert.Equal((200, "body{}"), (durum, metin));
        Assert.True(yanit.Headers.CacheControl.NoStore);
        // Not in the folder: the embedded files are not used then.
        Assert.Equal(404, (await p.Iste("GET", "/giris.html")).Durum);
    }

    [Fact]
    public async Task Dosya_IkiNoktaliYol400_Bilinmeyen404()
    {
        using var p = new Pencere(girisGerekmez: true);
        // Any ".." in a path is refused, even inside a file name, and an encoded slash after it
        // does not slip past.
        Assert.Equal(400, (await p.Iste("GET", "/css/a..b.css")).Durum);
        Assert.Equal(400, (await p.Iste("GET", "/css/..%2Fgiris.css")).Durum);
        Assert.Equal(404, (await p.Iste("GET", "/yok.js")).Durum);
        // Once login is not required, "/" serves the main page, which links to logout.
        Assert.Contains("/api/oturum/cikis", (await p.Iste("GET", "/")).Metin);
    }
}
