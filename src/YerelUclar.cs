/*
 * Answers requests that the embedded WebView2 page makes to the app's own origin, routing by path.
 * Session endpoints are handled first, then a login gate, then a proxy at /veri limited to listed
 * HTTPS hosts, then application endpoints under /api/, and finally static files from a folder or
 * from embedded resources. IstekGeldi is the event handler: it takes a deferral, awaits
 * YanitlaAsync and completes the deferral even when an exception turns into a JSON 500. Every
 * response builder ends in Yanit. Shared state is the data folder, which /api/ayarlar can switch
 * at run time and saves to a settings file, and a disk cache keyed by a SHA-1 of method, URL and
 * Range, which the proxy fills and /api/onbellek empties.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;

namespace SuEtut;

// Arayüzün yereldeki isteklerinin karşılandığı köprü: uygulama dosyaları, veri vekili ve yerel uçlar.
internal sealed class YerelUclar
{
    private readonly AnaPencere _pencere;
    private readonly CoreWebView2Environment _ortam;
    private readonly CoreWebView2 _cekirdek;
    private readonly string _yerelKlasor;
    private readonly string _onbellek;               // DEM/STAC parçaları kalıcı
    private readonly string? _webKlasoru;            // Doluysa dosyalar buradan, değilse gömülü kaynaklardan okunur
    private readonly string _ayarDosyasi;
    /// <summary>
    /// One client is reused by every proxy call; its decompression, timeout and User-Agent are set
    /// once in the constructor.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Not readonly: a PUT to /api/ayarlar replaces it, and every later /api/ call builds its paths
    /// from the new folder.
    /// </summary>
    private string _veriKlasoru;

    // Yalnız DEM/uydu verisi barındıran genel erişilebilir depolar.
    private static readonly HashSet<string> IzinliKaynaklar = new HashSet<string>(
        StringComparer.OrdinalIgnoreCase)
    {
        "copernicus-dem-30m.s3.amazonaws.com",        // Copernicus GLO-30 DEM (AWS Açık Veri)
        "sentinel-cogs.s3.us-west-2.amazonaws.com",   // Sentinel-2 L2A COG (doğrudan S3)
        "earth-search.aws.element84.com",             // Sentinel-2 L2A STAC API
    };

    /// <summary>
    /// Session state; its Girisli flag decides whether the login gate in YanitlaAsync lets a
    /// request through.
    /// </summary>
    private readonly Lisans _lisans;
    /// <summary>
    /// Lifts the serializer's default length limit so large project bodies and cache metadata can
    /// be parsed and written.
    /// </summary>
    private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

    /// <summary>
    /// Creates the cache and data folders up front, so later reads and writes can assume both
    /// exist.
    /// </summary>
    public YerelUclar(AnaPencere pencere, CoreWebView2Environment ortam, CoreWebView2 cekirdek,
                      string yerelKlasor, string? webKlasoru, Lisans lisans)
    {
        _lisans = lisans;
        _pencere = pencere;
        _ortam = ortam;
        _cekirdek = cekirdek;
        _yerelKlasor = yerelKlasor;
        _webKlasoru = webKlasoru;
        _onbellek = Path.Combine(yerelKlasor, "onbellek");
        Directory.CreateDirectory(_onbellek);
        // Must be set before AyarOku is called below, because AyarOku reads this path.
        _ayarDosyasi = Path.Combine(yerelKlasor, "ayarlar.json");

        // AyarOku returns null when the settings file is missing, unreadable or lacks the key; the
        // folder then falls back to Documents\SuEtut.
        _veriKlasoru = AyarOku() ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Personal), "SuEtut");
        Directory.CreateDirectory(_veriKlasoru);

        // Gzip and deflate bodies are decompressed here, so the cache and the page both receive
        // the plain bytes.
        _http = new HttpClient(new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        })
        {
            // A request that runs past 90 seconds throws, and VekilAsync turns that into a 502.
            Timeout = TimeSpan.FromSeconds(90)
        };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("SuEtut/0.1 (+yerel masaustu)");
    }

    /// <summary>
    /// async void because this is an event handler. The deferral keeps WebView2 waiting until
    /// Response is set, and the catch stops an exception from escaping an async void method.
    /// </summary>
    public async void IstekGeldi(object? gonderen, CoreWebView2WebResourceRequestedEventArgs e)
    {
        CoreWebView2Deferral erteleme = e.GetDeferral();
        try
        {
            e.Response = await YanitlaAsync(e.Request);
        }
        catch (Exception ex)
        {
            e.Response = Json(500, new { hata = ex.Message });
        }
        finally
        {
            // Completes the deferral whether the request succeeded or failed; a request whose
            // deferral is never completed would get no response.
            erteleme.Complete();
        }
    }

    private async Task<CoreWebView2WebResourceResponse> YanitlaAsync(CoreWebView2WebResourceRequest istek)
    {
        Uri adres = new Uri(istek.Uri);
        // The path is unescaped before matching, so "/api/proje" and its percent-encoded form
        // route the same way.
        string yol = Uri.UnescapeDataString(adres.AbsolutePath);
        Dictionary<string, string> sorgu = SorguCoz(adres.Query);

        // Giriş uçları önce ve her zaman eşik kontrolünden önce yanıtlanır.
        if (yol.StartsWith("/api/oturum/"))
            return await OturumAsync(istek, yol.Substring(12));

        // Eşik: giriş yapılmamışsa ve giriş gerekiyorsa yalnız giriş sayfası, dosyaları ve görseller
        // sunulur; sayfa istekleri giriş sayfasına yönlenir, diğerleri 401 alır.
        if (!_lisans.Girisli && !_pencere.GirisGerekmez && !SerbestYollar.Contains(yol) && !yol.StartsWith("/img/"))
        {
            // Page requests get the login page's contents at the requested URL, not a redirect.
            // For example, "/" or "/rapor.html" returns giris.html.
            if (yol == "/" || yol.EndsWith(".html")) return Dosya("/giris.html");
            return Json(401, new { hata = "Giriş gerekli" });
        }

        // The remote address comes from the u parameter. If it is missing, Deger gives null and
        // VekilAsync answers 403.
        if (yol == "/veri")
            return await VekilAsync(istek, Deger(sorgu, "u"));

        // Substring(5) drops "/api/", so "/api/proje" becomes "proje".
        if (yol.StartsWith("/api/"))
            return await ApiAsync(istek, yol.Substring(5), sorgu);

        return Dosya(yol == "/" ? "/index.html" : yol);
    }

    // -- Uygulamanın kendi dosyaları (web klasöründen) --------------------------

    private CoreWebView2WebResourceResponse Dosya(string yol)
    {
        // "/js/app.js" becomes "js\app.js", used both as a path under the web folder and inside
        // the resource name.
        string bagil = yol.TrimStart('/').Replace('/', '\\');
        // Any ".." in the path gives a 400, even inside a name such as "a..b.txt".
        if (bagil.Contains(".."))
            return Metin(400, "Geçersiz yol");
        // Extensions missing from Turler are served as application/octet-stream.
        string tur = Turler.TryGetValue(Path.GetExtension(bagil), out string? t)
            ? t
            : "application/octet-stream";

        // Folder mode sends no-store so files edited on disk show up on reload; embedded mode
        // sends no-cache.
        if (_webKlasoru is not null)
        {
            string dosya = Path.Combine(_webKlasoru, bagil);
            if (!File.Exists(dosya)) return Metin(404, "Bulunamadı");
            return Yanit(200, File.ReadAllBytes(dosya), tur, "Cache-Control: no-store");
        }

        using Stream? stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("web\\" + bagil);
        // The resource name must match exactly, for example "web\js\app.js". If no resource has
        // that name, the answer is 404.
        if (stream is null) return Metin(404, "Bulunamadı");
        using var hafiza = new MemoryStream();
        stream.CopyTo(hafiza);
        return Yanit(200, hafiza.ToArray(), tur, "Cache-Control: no-cache");
    }

    // -- Ağ vekili: /veri?u=uzakadres (GET, HEAD, Range; POST gövdesi de iletilir) ---

    private async Task<CoreWebView2WebResourceResponse> VekilAsync(
        CoreWebView2WebResourceRequest istek, string? hedefAdres)
    {
        // Only absolute https addresses whose host is in IzinliKaynaklar pass. A missing u,
        // another scheme or another host all get 403.
        if (hedefAdres is null || !Uri.TryCreate(hedefAdres, UriKind.Absolute, out var hedef)
            || hedef.Scheme != "https" || !IzinliKaynaklar.Contains(hedef.Host))
        {
            return Json(403, new { hata = "İzinli olmayan veri kaynağı" });
        }

        string yontem = istek.Method.ToUpperInvariant();
        // The Range header is both forwarded upstream and part of the cache key, so each byte
        // range is cached on its own.
        string menzil = istek.Headers.Contains("Range") ? istek.Headers.GetHeader("Range") : "";

        // Parçaların önbelleği: GDAL'ın üst üste binen deneme okumaları diske düşer, yeniden
        // istenmez.
        bool onbellekli = yontem == "GET" || yontem == "HEAD";
        string anahtar = Ozet(yontem + "|" + hedef.AbsoluteUri + "|" + menzil);
        string govdeYol = Path.Combine(_onbellek, anahtar + ".bin");
        string ustYol = Path.Combine(_onbellek, anahtar + ".json");
        // A hit needs both the body and the metadata file. If only one exists, the request goes
        // upstream again and both files are rewritten.
        if (onbellekli && File.Exists(ustYol) && File.Exists(govdeYol))
        {
            // The stored status, content type and extra headers are replayed as they were; a HEAD
            // hit returns an empty body.
            var ust = _json.Deserialize<Dictionary<string, object?>>(File.ReadAllText(ustYol))!;
            return Yanit(Convert.ToInt32(ust["durum"]),
                yontem == "HEAD" ? Array.Empty<byte>() : File.ReadAllBytes(govdeYol),
                (string)ust["tur"]!, (string)ust["ek"]!);
        }

        // Özgün yöntem korunur, gövde de iletilir (geri kalan arama çağrıları için).
        var giden = new HttpRequestMessage(new HttpMethod(yontem), hedef);
        // TryAddWithoutValidation passes the Range value upstream unchanged.
        if (menzil != "") giden.Headers.TryAddWithoutValidation("Range", menzil);
        // Only POST bodies are forwarded. If the page sent no Content-Type, the forwarded body is
        // labelled application/json.
        if (yontem == "POST" && istek.Content is not null)
        {
            using var govde = new MemoryStream();
            istek.Content.CopyTo(govde);
            giden.Content = new ByteArrayContent(govde.ToArray());
            string govdeTuru = istek.Headers.Contains("Content-Type")
                ? istek.Headers.GetHeader("Content-Type") : "application/json";
            giden.Content.Headers.TryAddWithoutValidation("Content-Type", govdeTuru);
        }

        HttpResponseMessage cevap;
        try
        {
            // ResponseContentRead buffers the whole body. Network failures and timeouts become
            // 502, but upstream error statuses do not throw and are passed on below.
            cevap = await _http.SendAsync(giden, HttpCompletionOption.ResponseContentRead);
        }
        catch (Exception ex)
        {
            return Json(502, new { hata = "Veri kaynağına ulaşılamadı: " + ex.Message });
        }

        // The body of a HEAD response is not read.
        byte[] yanitGovdesi = yontem == "HEAD" ? Array.Empty<byte>() : await cevap.Content.ReadAsByteArrayAsync();
        string tur = cevap.Content.Headers.ContentType?.ToString() ?? "application/octet-stream";

        // Boyut ve aralık Chromium'a açıkça verilir.
        var ek = new StringBuilder("Accept-Ranges: bytes");
        if (cevap.Content.Headers.ContentRange is not null)
            ek.Append("\r\nContent-Range: " + cevap.Content.Headers.ContentRange);
        // For HEAD, the upstream Content-Length is passed in a separate header, for example
        // "X-Icerik-Boyu: 52428800".
        if (yontem == "HEAD" && cevap.Content.Headers.ContentLength is long boy)
            ek.Append("\r\nX-Icerik-Boyu: " + boy);

        int durum = (int)cevap.StatusCode;
        // Yalnız başarılı ya da kesin sonuçlar önbelleğe alınır; geçici hatalar alınmaz.
        if (onbellekli && (durum == 200 || durum == 206 || durum == 403 || durum == 404))
        {
            // The body is written before the metadata, and a cache hit needs both files.
            File.WriteAllBytes(govdeYol, yanitGovdesi);
            File.WriteAllText(ustYol, _json.Serialize(new
            {
                durum = durum,
                tur = tur,
                ek = ek.ToString()
            }));
        }

        // Statuses not listed in Neden, such as 416, get the reason phrase "Status".
        return Yanit(durum, yanitGovdesi, tur, ek.ToString());
    }

    // -- Oturum uçları: /api/oturum/<ad> ---------------------------------------

    private async Task<CoreWebView2WebResourceResponse> OturumAsync(
        CoreWebView2WebResourceRequest istek, string ad)
    {
        string yontem = istek.Method.ToUpperInvariant();
        try
        {
            // Each case answers only its own method. Any other method falls through the break to
            // the 404 at the end.
            switch (ad)
            {
                case "giris":
                    if (yontem == "POST")
                    {
                        // A null body becomes an empty dictionary, and missing fields become empty
                        // strings.
                        var govde = _json.Deserialize<Dictionary<string, object?>>(GovdeMetni(istek))
                            ?? new Dictionary<string, object?>();
                        // The user name is trimmed; the password is used exactly as sent.
                        string kullanici = Convert.ToString(
                            govde.TryGetValue("kullanici", out var kv) ? kv : "")!.Trim();
                        string sifre = Convert.ToString(
                            govde.TryGetValue("sifre", out var sv) ? sv : "")!;
                        // Only a JSON boolean true counts; the string "true" leaves the flag off.
                        bool hatirla = govde.TryGetValue("hatirla", out var hv) && hv is true;
                        bool otomatik = govde.TryGetValue("otomatik", out var ov) && ov is true;
                        // Parola boş gelirse aynı kullanıcı için kayıtlı parola kullanılır.
                        if (sifre.Length == 0)
                        {
                            // The saved password is used only when the saved user name matches the
                            // typed one, ignoring case.
                            var d = _lisans.KayitOku();
                            if (d is not null && d.Sifre is not null
                                && string.Equals(d.Kullanici, kullanici, StringComparison.OrdinalIgnoreCase))
                                sifre = d.Sifre;
                        }
                        // Temizle strips the token before the result reaches the page.
                        return Json(200, Temizle(await _lisans.GirisAsync(kullanici, sifre, hatirla, otomatik)));
                    }
                    break;
                case "otomatik":
                    if (yontem == "POST")
                    {
                        var d = _lisans.KayitOku();
                        // A missing record, missing password or disabled auto-login gives 200 with
                        // tamam false, not an error status.
                        if (d is null || d.Sifre is null || !d.Otomatik)
                            return Json(200, new { tamam = false, mesaj = "Kayıtlı giriş yok." });
                        return Json(200, Temizle(await _lisans.GirisAsync(
                            d.Kullanici, d.Sifre, true, true)));
                    }
                    break;
                case "cikis":
                    if (yontem == "POST") { await _lisans.CikisAsync(true); return Tamam(); }
                    break;
                case "unut":
                    if (yontem == "POST") { _lisans.KaydiSil(); return Tamam(); }
                    break;
                // Answers any method. kayitli is null when no record is saved, and the password
                // itself is never returned.
                case "durum":
                {
                    var kayit = _lisans.KayitOku();
                    return Json(200, new
                    {
                        girisli = _lisans.Girisli,
                        kullanici = _lisans.Kullanici,
                        lisans = _lisans.LisansBilgisi,
                        satinAlmaAdresi = _lisans.SatinAlmaAdresi,
                        surum = "1.0.0",
                        sunucu = _lisans.EtkinSunucu,
                        bilgisayar = Environment.MachineName,
                        // Giriş ekranı alanları: son kullanıcı ve seçimler; parolanın kendisi değil,
                        // yalnız kayıtlı olup olmadığı döner.
                        kayitli = kayit is null ? null : new Dictionary<string, object?>
                        {
                            ["kullanici"] = kayit.Kullanici,
                            ["hatirla"] = kayit.Hatirla,
                            ["otomatik"] = kayit.Otomatik,
                            ["sifreVar"] = kayit.Sifre is not null
                        }
                    });
                }
                // Answers any method.
                case "bilgi":
                    return Json(200, await _lisans.BilgiAsync());
            }
        }
        catch (LisansSunucuHatasi ex)
        {
            return Json(200, new { tamam = false, kod = "baglanti", mesaj = ex.Message });
        }
        return Json(404, new { hata = "Bilinmeyen uç: " + ad });
    }

    // Yanıttaki belirteç arayüze gönderilmez.
    private static Dictionary<string, object?> Temizle(Dictionary<string, object?> yanit)
    {
        // Works on a copy, so the dictionary passed in keeps its token.
        var kopya = new Dictionary<string, object?>(yanit);
        kopya.Remove("belirtec");
        return kopya;
    }

    // -- Uygulamaya özel uçlar: /api/<ad> --------------------------------------

    private async Task<CoreWebView2WebResourceResponse> ApiAsync(
        CoreWebView2WebResourceRequest istek, string ad, Dictionary<string, string> sorgu)
    {
        string yontem = istek.Method.ToUpperInvariant();
        // Recomputed on every call from the current data folder, so it follows a folder change
        // made through /api/ayarlar.
        string projeKlasoru = Path.Combine(_veriKlasoru, "projeler");
        Directory.CreateDirectory(projeKlasoru);

        string yerlerYol = Path.Combine(_veriKlasoru, "yerler.json");
        string kuyularYol = Path.Combine(_veriKlasoru, "kuyular.json");
        switch (ad)
        {
            // Çalışma dosyaları yerel dosyadadır. PUT: yazma öncesi .yedek alınır.
            case "yerler":
                // When the file does not exist yet, the response is "[]" so the page always gets
                // an array.
                if (yontem == "GET")
                    return Yanit(200, File.Exists(yerlerYol) ? File.ReadAllBytes(yerlerYol)
                        : Encoding.UTF8.GetBytes("[]"), "application/json; charset=utf-8", "Cache-Control: no-store");
                if (yontem == "PUT")
                {
                    string metin = GovdeMetni(istek);
                    // Parsing here only checks that the body is valid JSON. Invalid JSON throws,
                    // becomes a 500, and leaves the file on disk untouched.
                    _json.DeserializeObject(metin);
                    // Each save overwrites the previous .yedek, so only the version before the
                    // latest save is kept.
                    if (File.Exists(yerlerYol)) File.Copy(yerlerYol, yerlerYol + ".yedek", true);
                    AtomikYaz(yerlerYol, metin);
                    return Tamam();
                }
                break;
            case "durum":
                return Json(200, new
                {
                    veriKlasoru = _veriKlasoru,
                    onbellekKlasoru = _onbellek,
                    onbellekMB = KlasorBoyutu(_onbellek) / (1024.0 * 1024.0),
                    kabuk = "Windows · WebView2 " + _ortam.BrowserVersionString
                });

            case "kuyular":
                if (yontem == "GET")
                    return Yanit(200, File.Exists(kuyularYol) ? File.ReadAllBytes(kuyularYol)
                        : Encoding.UTF8.GetBytes("[]"), "application/json; charset=utf-8", "Cache-Control: no-store");
                if (yontem == "PUT")
                {
                    string metin = GovdeMetni(istek);
                    // Same validation, backup and atomic write as for yerler above.
                    _json.DeserializeObject(metin);
                    if (File.Exists(kuyularYol)) File.Copy(kuyularYol, kuyularYol + ".yedek", true);
                    AtomikYaz(kuyularYol, metin);
                    return Tamam();
                }
                break;

            // Proje: proje klasöründe <ad>.json.
            case "projeler":
                var projeler = new List<object?>();
                // Files are listed newest first by last write time. A file that cannot be read or
                // parsed is skipped silently.
                foreach (string dosya in Directory.GetFiles(projeKlasoru, "*.json")
                    .OrderByDescending(File.GetLastWriteTimeUtc))
                {
                    try
                    {
                        var d = _json.Deserialize<Dictionary<string, object?>>(File.ReadAllText(dosya))!;
                        // The name comes from the file's "ad" field, or from the file name if that
                        // field is missing.
                        projeler.Add(new Dictionary<string, object?>
                        {
                            ["ad"] = d.TryGetValue("ad", out var a) ? a : Path.GetFileNameWithoutExtension(dosya)
                        });
                    }
                    catch { }
                }
                return Json(200, projeler);

            case "proje":
            {
                // A missing ad parameter gives GuvenliAd's fallback, so the file is "adsiz.json".
                string dosya = Path.Combine(projeKlasoru, GuvenliAd(Deger(sorgu, "ad")) + ".json");
                if (yontem == "GET")
                    return File.Exists(dosya)
                        ? Yanit(200, File.ReadAllBytes(dosya), "application/json; charset=utf-8", "Cache-Control: no-store")
                        : Json(404, new { hata = "Proje bulunamadı" });
                if (yontem == "PUT")
                {
                    string metin = GovdeMetni(istek);
                    _json.DeserializeObject(metin);
                    // Projects are validated and written atomically but, unlike yerler and
                    // kuyular, get no .yedek copy.
                    AtomikYaz(dosya, metin);
                    return Json(200, new { tamam = true, yol = dosya });
                }
                break;
            }

            case "ayarlar":
                if (yontem == "PUT")
                {
                    var uygulanan = _json.Deserialize<Dictionary<string, object?>>(GovdeMetni(istek))!;
                    // A missing, null or all-space value gives a 400.
                    string? yeni = uygulanan.TryGetValue("veriKlasoru", out var d) ? Convert.ToString(d)?.Trim() : null;
                    if (string.IsNullOrEmpty(yeni))
                        return Json(400, new { hata = "Veri klasörü boş olamaz" });
                    // The new folder is created before the switch, so a path that cannot be
                    // created throws and the old folder stays in use.
                    Directory.CreateDirectory(yeni);
                    _veriKlasoru = yeni;
                    // The settings file is rewritten with only this key, and existing data is not
                    // moved to the new folder.
                    File.WriteAllText(_ayarDosyasi,
                        _json.Serialize(new Dictionary<string, object?> { ["veriKlasoru"] = yeni }));
                    return Tamam();
                }
                break;

            case "dosya":
                if (yontem == "PUT")
                {
                    // Dışa aktarılan dosyalar veri klasöründe saklanır.
                    string klasor = Path.Combine(_veriKlasoru, "disa-aktarim");
                    Directory.CreateDirectory(klasor);
                    // The sanitized name is used as given, with no extension added, and an
                    // existing file with that name is overwritten.
                    string dosya = Path.Combine(klasor, GuvenliAd(Deger(sorgu, "ad")));
                    File.WriteAllBytes(dosya, GovdeBaytlari(istek));
                    return Json(200, new { yol = dosya });
                }
                break;

            case "pdf":
                if (yontem == "POST")
                {
                    // gecici=1 writes to the system temp folder; otherwise reports go to the data
                    // folder.
                    string klasor = Deger(sorgu, "gecici") == "1"
                        ? Path.GetTempPath()
                        : Path.Combine(_veriKlasoru, "raporlar");
                    Directory.CreateDirectory(klasor);
                    string dosya = Path.Combine(klasor,
                        GuvenliAd(Deger(sorgu, "ad")) + " " + DateTime.Now.ToString("yyyy-MM-dd HHmm") + ".pdf");
                    CoreWebView2PrintSettings ayar = _ortam.CreatePrintSettings();
                    ayar.Orientation = CoreWebView2PrintOrientation.Portrait;
                    // Page size and margins are in inches: 0.55 is about 14 mm and 0.47 is about
                    // 12 mm.
                    ayar.PageWidth = 8.27;           // A4, inç
                    ayar.PageHeight = 11.69;
                    ayar.MarginTop = ayar.MarginBottom = 0.55;
                    ayar.MarginLeft = ayar.MarginRight = 0.47;
                    ayar.ShouldPrintBackgrounds = true;
                    ayar.ShouldPrintHeaderAndFooter = false;
                    // Prints whatever the WebView currently shows; a false result from the print
                    // call becomes a 500.
                    if (!await _cekirdek.PrintToPdfAsync(dosya, ayar))
                        return Json(500, new { hata = "PDF yazılamadı" });
                    return Json(200, new { yol = dosya });
                }
                break;

            case "ac":
                if (yontem == "POST")
                {
                    string? yol = Deger(sorgu, "yol");
                    // An empty or missing yol opens the data folder.
                    if (string.IsNullOrEmpty(yol)) yol = _veriKlasoru;
                    // A file is shown selected in Explorer, a folder is opened, and any other path
                    // gets 404.
                    if (File.Exists(yol)) Process.Start("explorer.exe", "/select,\"" + yol + "\"");
                    else if (Directory.Exists(yol)) Process.Start("explorer.exe", "\"" + yol + "\"");
                    else return Json(404, new { hata = "Bulunamadı: " + yol });
                    return Tamam();
                }
                break;

            case "onbellek":
                if (yontem == "DELETE")
                {
                    foreach (string dosya in Directory.GetFiles(_onbellek))
                        try { File.Delete(dosya); } catch { }
                    return Tamam();
                }
                break;

            // Öz sınamanın raporu geçici klasöre yazılır; öz sınama kipinde sonuç pencereye bildirilir.
            case "oz-sinama":
                if (yontem == "POST")
                {
                    string metin = GovdeMetni(istek);
                    // The report is written without a BOM and replaces the previous one every
                    // time.
                    File.WriteAllText(Path.Combine(Path.GetTempPath(), "suetut_oz_sinama.json"),
                        metin, new UTF8Encoding(false));
                    if (_pencere.OzSinamaModu)
                    {
                        var sonuc = _json.Deserialize<Dictionary<string, object?>>(metin)!;
                        // Success means gecen equals toplam. If either key is missing, this throws
                        // and the request becomes a 500.
                        _pencere.OzSinamaBitti(Convert.ToInt32(sonuc["gecen"]) == Convert.ToInt32(sonuc["toplam"]));
                    }
                    return Tamam();
                }
                break;
        }
        return Json(404, new { hata = "Bilinmeyen uç: " + ad });
    }

    // -- Yanıt kurucular -------------------------------------------------------

    private CoreWebView2WebResourceResponse Yanit(int durum, byte[] govde, string tur, string? ekBasliklar = null)
    {
        // Content-Type always comes first, with extra headers joined by CRLF, for example
        // "Content-Type: text/plain; charset=utf-8\r\nCache-Control: no-store".
        string basliklar = "Content-Type: " + tur + (string.IsNullOrEmpty(ekBasliklar) ? "" : "\r\n" + ekBasliklar);
        // The body stream is handed to WebView2 together with the status and its reason phrase.
        return _ortam.CreateWebResourceResponse(new MemoryStream(govde), durum, Neden(durum), basliklar);
    }

    private CoreWebView2WebResourceResponse Json(int durum, object? nesne)
    {
        // Every JSON answer is serialized as UTF-8 and marked no-store.
        return Yanit(durum, Encoding.UTF8.GetBytes(_json.Serialize(nesne)),
            "application/json; charset=utf-8", "Cache-Control: no-store");
    }

    private CoreWebView2WebResourceResponse Metin(int durum, string metin)
    {
        return Yanit(durum, Encoding.UTF8.GetBytes(metin), "text/plain; charset=utf-8");
    }

    private CoreWebView2WebResourceResponse Tamam()
    {
        return Json(200, new { tamam = true });
    }

    /// <summary>
    /// Maps a status to its reason phrase; any code not listed gets "Status".
    /// </summary>
    private static string Neden(int durum) => durum switch
    {
        200 => "OK",
        206 => "Partial Content",
        400 => "Bad Request",
        403 => "Forbidden",
        404 => "Not Found",
        500 => "Internal Server Error",
        502 => "Bad Gateway",
        _ => "Status"
    };

    // -- Yardımcılar -----------------------------------------------------------

    private static byte[] GovdeBaytlari(CoreWebView2WebResourceRequest istek)
    {
        // A request without a body gives an empty array, not null.
        if (istek.Content is null) return Array.Empty<byte>();
        using var akim = new MemoryStream();
        istek.Content.CopyTo(akim);
        return akim.ToArray();
    }

    private static string GovdeMetni(CoreWebView2WebResourceRequest istek) =>
        Encoding.UTF8.GetString(GovdeBaytlari(istek));

    // Yaz-yeniden-taşı: yarım yazılmış bir çalışma dosyası veri kaybı olur.
    private static void AtomikYaz(string dosya, string metin)
    {
        // The temporary file sits next to the target. File.Replace swaps it in when the target
        // exists and File.Move renames it otherwise, so a crash mid-write leaves the old file
        // intact.
        string gecici = dosya + ".yaziliyor";
        File.WriteAllText(gecici, metin, new UTF8Encoding(false));
        if (File.Exists(dosya)) File.Replace(gecici, dosya, null);
        else File.Move(gecici, dosya);
    }

    private static Dictionary<string, string> SorguCoz(string sorgu)
    {
        var d = new Dictionary<string, string>();
        // For example, "?ad=Proje+1&gecici=1" gives ad "Proje 1" and gecici "1". A key without "="
        // gets an empty value, and a repeated key keeps its last value.
        foreach (string parca in (sorgu ?? "").TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
        {
            int esit = parca.IndexOf('=');
            // "+" becomes a space before unescaping, so an encoded "%2B" still comes out as a plus
            // sign.
            string ad = Uri.UnescapeDataString((esit < 0 ? parca : parca.Substring(0, esit)).Replace('+', ' '));
            string deger = esit < 0 ? "" : Uri.UnescapeDataString(parca.Substring(esit + 1).Replace('+', ' '));
            d[ad] = deger;
        }
        return d;
    }

    /// <summary>
    /// Returns null when the parameter is absent, which callers use to tell it apart from an empty
    /// value.
    /// </summary>
    private static string? Deger(Dictionary<string, string> d, string ad) =>
        d.TryGetValue(ad, out string? v) ? v : null;

    /// <summary>
    /// Characters not allowed in file names become "_", trailing dots are removed, and the result
    /// is capped at 120 characters. For example, "a/b?." gives "a_b_", and empty input gives
    /// "adsiz".
    /// </summary>
    private static string GuvenliAd(string? ad)
    {
        var s = new StringBuilder();
        var gecersiz = Path.GetInvalidFileNameChars();
        foreach (char c in (ad ?? "").Trim())
            s.Append(Array.IndexOf(gecersiz, c) >= 0 ? '_' : c);
        string temiz = s.ToString().Trim().TrimEnd('.');
        if (temiz.Length > 120) temiz = temiz.Substring(0, 120);
        return temiz.Length == 0 ? "adsiz" : temiz;
    }

    private static string Ozet(string s)
    {
        using var sha = SHA1.Create();
        // Gives 40 lowercase hex characters, used as the cache file name.
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "").ToLowerInvariant();
    }

    private static long KlasorBoyutu(string klasor)
    {
        if (!Directory.Exists(klasor)) return 0;
        // Counts only files directly in the folder, not in subfolders.
        return Directory.GetFiles(klasor).Sum(f => new FileInfo(f).Length);
    }

    private string? AyarOku()
    {
        try
        {
            if (!File.Exists(_ayarDosyasi)) return null;
            var d = _json.Deserialize<Dictionary<string, object?>>(File.ReadAllText(_ayarDosyasi))!;
            return d.TryGetValue("veriKlasoru", out object? v) ? Convert.ToString(v) : null;
        }
        catch { return null; }
    }

    // Uzantıya göre içerik türleri.
    private static readonly Dictionary<string, string> Turler = new Dictionary<string, string>(
        StringComparer.OrdinalIgnoreCase)
    {
        [".html"] = "text/html; charset=utf-8",
        [".js"] = "text/javascript; charset=utf-8",
        [".mjs"] = "text/javascript; charset=utf-8",
        [".css"] = "text/css; charset=utf-8",
        [".gz"] = "application/gzip",
        [".png"] = "image/png",
        [".svg"] = "image/svg+xml",
        [".json"] = "application/json; charset=utf-8",
        [".txt"] = "text/plain; charset=utf-8",
        [".md"] = "text/plain; charset=utf-8",
        [".ico"] = "image/x-icon"
    };

    /// <summary>
    /// These exact paths, together with anything under /img/, are served before login so the login
    /// page can load.
    /// </summary>
    private static readonly string[] SerbestYollar = { "/giris.html", "/css/giris.css", "/js/giris.js" };
}
