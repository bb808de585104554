/*
 * Runs the real AnaPencere inside the test process, each window in a new temporary root and on its
 * own WEBVIEW2_PORT. The WebView2 stub's loopback listener on that port serves the window, and
 * Iste sends requests to it. All windows are created on one shared STA thread with a message loop.
 * The settings travel through process-wide environment variables that are read when a window
 * opens, so tests run one at a time. LisansSunucusu starts the Python license stub on port 8790
 * and waits until it accepts connections.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SuEtut.Tests;

// Programın yaptığı gibi açılan bir AnaPencere; istekler WebView2 yedeğinin portuna gider.
internal sealed class Pencere : IDisposable
{
    /// <summary>
    /// The counter is incremented before use, so the first window gets 8801 and no two windows in
    /// one run share a port.
    /// </summary>
    private static int _port = 8800;
    public static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    public AnaPencere Ana = null!;
    public readonly string Kok, Yerel, Veri, Adres;
    public readonly ManualResetEventSlim Kapandi = new ManualResetEventSlim();

    static Pencere()
    {
        // The data hosts are reached through a closed loopback port, so nothing leaves this machine.
        Environment.SetEnvironmentVariable("https_proxy", "http://127.0.0.1:9/");
        // Loopback is excluded from the proxy so that requests to the windows and to the license
        // stub go directly.
        Environment.SetEnvironmentVariable("no_proxy", "127.0.0.1,localhost");
        // Programs started by name are looked up in the stubs folder first.
        Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    // kok: a folder prepared beforehand or left by an earlier window, whose local folder is used.
    public Pencere(bool girisGerekmez, bool ozSinama = false, string? web = null, string? kok = null)
    {
        Kok = kok ?? Path.Combine(Path.GetTempPath(), "suetut-sinama-" + Guid.NewGuid().ToString("N"));
        Yerel = Path.Combine(Kok, "SuEtut");
        Veri = Path.Combine(Kok, "veri");
        Directory.CreateDirectory(Yerel);
        string ayarlar = Path.Combine(Yerel, "ayarlar.json");
        // The settings file is written only when missing, so a window reopened on an earlier kok
        // keeps the settings the previous window saved.
        if (!File.Exists(ayarlar)) File.WriteAllText(ayarlar, Json.Serialize(new { veriKlasoru = Veri }));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Kok);
        int port = Interlocked.Increment(ref _port);
        // The WebView2 stub reads this whenever it builds its loopback address, so each window
        // must be opened before the next Pencere changes it.
        Environment.SetEnvironmentVariable("WEBVIEW2_PORT", port.ToString());
        Adres = "http://127.0.0.1:" + port;

        // All windows share one UI thread: Mono's WinForms synchronization context posts to the first one.
        Arayuz.Invoke(new Action(() =>
        {
            Ana = new AnaPencere(ozSinama, web) { GirisGerekmez = girisGerekmez };
            Ana.FormClosed += (_, _) => Kapandi.Set();
            Ana.Show();
        }));
    }

    private static readonly Control Arayuz = ArayuzBaslat();

    /// <summary>
    /// Returns only after the UI thread's control has a window handle, since Invoke needs one. The
    /// thread is a background thread, so it never keeps the test process alive.
    /// </summary>
    private static Control ArayuzBaslat()
    {
        Control? arayuz = null;
        var hazir = new ManualResetEventSlim();
        var arayuzIsi = new Thread(() =>
        {
            arayuz = new Control();
            arayuz.CreateControl();
            hazir.Set();
            Application.Run();
        }) { IsBackground = true };
        arayuzIsi.SetApartmentState(ApartmentState.STA);
        arayuzIsi.Start();
        hazir.Wait();
        return arayuz!;
    }

    public static string Stubs
    {
        get
        {
            // Walks up from the test output folder to the first folder that holds stubs; reaching
            // the root without finding one ends in an exception.
            string k = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(k, "stubs"))) k = Path.GetDirectoryName(k)!;
            return Path.Combine(k, "stubs");
        }
    }

    public async Task<(int Durum, string Metin, HttpResponseMessage Yanit)> Iste(string yontem, string yol, string? govde = null)
    {
        var istek = new HttpRequestMessage(new HttpMethod(yontem), Adres + yol);
        if (govde is not null) istek.Content = new StringContent(govde, Encoding.UTF8, "application/json");
        var yanit = await _http.SendAsync(istek);
        // Error statuses are returned, not thrown, so tests can assert on them.
        return ((int)yanit.StatusCode, await yanit.Content.ReadAsStringAsync(), yanit);
    }

    public async Task<dynamic> JsonIste(string yontem, string yol, object? govde = null)
    {
        var (_, metin, _) = await Iste(yontem, yol, govde is null ? null : Json.Serialize(govde));
        return Json.DeserializeObject(metin);
    }

    public void Dispose()
    {
        // Closing is posted to the UI thread unless the window has already closed itself, and the
        // wait gives up silently after 10 seconds.
        if (!Kapandi.IsSet) Ana.BeginInvoke(new Action(Ana.Close));
        Kapandi.Wait(TimeSpan.FromSeconds(10));
    }
}

// Lisans sunucusunun yedeği (stubs/lisans-sunucusu.py), App.config'teki adreste.
internal sealed class LisansSunucusu : IDisposable
{
    private readonly Process _surec;

    public LisansSunucusu()
    {
        _surec = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Pencere.Stubs, "lisans-sunucusu.py") + "\" 8790")
            { UseShellExecute = false });
        // The connection is tried up to 100 times, 100 ms apart, about 10 seconds in all, before
        // giving up.
        for (int i = 0; i < 100; i++)
        {
            try { using var c = new TcpClient("127.0.0.1", 8790); return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        throw new TimeoutException("lisans sunucusu açılmadı");
    }

    public void Dispose()
    {
        _surec.Kill();
        _surec.WaitForExit();
    }
}
