using System;
using System.Configuration;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SuEtut;

// Ana pencere: tüm arayüz WebView2 içindeki sayfadır; sayfanın istekleri YerelUclar'a gider.
public sealed class AnaPencere : Form
{
    private const string Adres = "https://suetut.yerel/";
    private readonly WebView2 _gorunum = new WebView2 { Dock = DockStyle.Fill };
    private readonly string? _webKlasoru;

    public AnaPencere(bool ozSinamaModu, string? webKlasoru)
    {
        OzSinamaModu = ozSinamaModu;
        _webKlasoru = webKlasoru;
        Text = "SuEtut";
        Width = 1280;
        Height = 800;
        Controls.Add(_gorunum);
    }

    // Giriş eşiği kaldırılmaz: program bunu hiçbir yerde açmaz.
    public bool GirisGerekmez { get; set; }

    public bool OzSinamaModu { get; }

    public int CikisKodu { get; private set; }

    protected override async void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        string yerelKlasor = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SuEtut");
        var ortam = await CoreWebView2Environment.CreateAsync(null, Path.Combine(yerelKlasor, "WebView2"));
        await _gorunum.EnsureCoreWebView2Async(ortam);
        CoreWebView2 cekirdek = _gorunum.CoreWebView2;
        var lisans = new Lisans(yerelKlasor, ConfigurationManager.AppSettings["LisansSunucusu"]);
        var uclar = new YerelUclar(this, ortam, cekirdek, yerelKlasor, _webKlasoru, lisans);
        cekirdek.AddWebResourceRequestedFilter(Adres + "*", CoreWebView2WebResourceContext.All);
        cekirdek.WebResourceRequested += uclar.IstekGeldi;
        cekirdek.Navigate(Adres + (OzSinamaModu ? "?oz-sinama=1" : ""));
    }

    // Öz sınama bitti: çıkış kodu 0 (hepsi geçti) ya da 1; pencere yanıt gittikten sonra kapanır.
    public void OzSinamaBitti(bool gecti)
    {
        CikisKodu = gecti ? 0 : 1;
        // Posted, so the report's answer is sent before the window and its port close.
        BeginInvoke(new Action(Close));
    }
}
