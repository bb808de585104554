using System;
using System.IO;
using System.Windows.Forms;

namespace SuEtut;

internal static class Program
{
    // --oz-sinama: öz sınama kipi; --web KLASOR: sayfa dosyaları gömülü kaynaklar yerine o klasörden.
    [STAThread]
    private static int Main(string[] args)
    {
        int web = Array.IndexOf(args, "--web");
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var pencere = new AnaPencere(Array.IndexOf(args, "--oz-sinama") >= 0,
            web >= 0 && web + 1 < args.Length ? Path.GetFullPath(args[web + 1]) : null);
        Application.Run(pencere);
        // The exit code is the window's: 1 when a self-test failed.
        return pencere.CikisKodu;
    }
}
