// RevitHost — stand-in for Autodesk Revit as the add-in's host, written for this project (not Autodesk code).
// It plays Revit's part and no more: reads an .addin manifest the way Revit does, loads each Application
// add-in's assembly from the manifest's folder and creates its class through IExternalApplication, opens
// the model file in the stand-in Document (stubs/RevitAPI, format in ModelDosyasi.cs), calls OnStartup and
// prints its result and the add-in's data folder, runs the external-event loop (Revit's
// idle loop, on this "main" thread) until Ctrl+C, SIGTERM or stdin closing, then calls OnShutdown.
//
//   dotnet run --project stubs/RevitHost -- <path to Renretec.addin> <model.json>
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Autodesk.Revit.UI;
using RevitStandIn;

if (args.Length != 2)
{
    Console.Error.WriteLine("kullanim: RevitHost <eklenti.addin> <model.json>");
    return 2;
}

List<(string Ad, IExternalApplication Uygulama)> eklentiler;
// Revit reports an add-in it cannot load and goes on without it; here that leaves nothing to run.
try { eklentiler = Eklenti.Yukle(args[0]); }
catch (Exception ex) when (ex is IOException or TypeLoadException or BadImageFormatException
                               or InvalidOperationException or System.Xml.XmlException)
{
    Console.Error.WriteLine("Eklenti yuklenemedi: " + ex.Message);
    return 1;
}
var oturum = new RevitOturumu(ModelDosyasi.Yukle(args[1]));
Console.WriteLine($"Model: {oturum.Belge.Title} ({args[1]}), Revit {oturum.Kontrollu.ControlledApplication.VersionNumber}");

// Windows always has %APPDATA%. .NET gives "" for a missing ApplicationData folder (~/.config here), and the
// add-in would then put its data folder under the working directory; so the host makes sure it exists.
Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
    Environment.SpecialFolderOption.DoNotVerify));

var baslayanlar = new List<IExternalApplication>();
foreach (var (ad, uygulama) in eklentiler)
{
    Result sonuc;
    // Revit catches what an add-in throws from OnStartup and counts it as a failed start.
    try { sonuc = uygulama.OnStartup(oturum.Kontrollu); }
    catch (Exception ex) { Console.WriteLine($"{ad}: OnStartup hata: {ex}"); sonuc = Result.Failed; }
    Console.WriteLine($"{ad}: OnStartup {sonuc}");
    if (sonuc == Result.Succeeded) baslayanlar.Add(uygulama);
}
if (baslayanlar.Count == 0) return 1;

// The add-in reads its own settings; the port it listens on is in its log.
Console.WriteLine($"Eklenti verisi: {Eklenti.VeriKlasoru()} (ayarlar.json; gunluk.txt sunucunun portunu yazar)");
Console.WriteLine("Calisiyor; Ctrl+C, SIGTERM ya da stdin kapaninca durur.");

using var dur = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; dur.Cancel(); };
using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; dur.Cancel(); });
new Thread(() =>
{
    try { while (Console.In.ReadLine() != null) { } }
    catch (IOException) { }
    dur.Cancel();
}) { IsBackground = true }.Start();

oturum.Calistir(dur.Token);

foreach (var uygulama in baslayanlar)
    Console.WriteLine($"OnShutdown {uygulama.OnShutdown(oturum.Kontrollu)}");
return 0;

/// <summary>Revit'in eklenti bulma adımları: manifest, derleme, sınıf.</summary>
public static class Eklenti
{
    /// <summary>
    /// Manifestteki her <c>AddIn Type="Application"</c> için: derleme manifestin klasörüne göre
    /// (Revit gibi) yüklenir, <c>FullClassName</c> sınıfı oluşturulur.
    /// </summary>
    public static List<(string Ad, IExternalApplication Uygulama)> Yukle(string manifest)
    {
        var klasor = Path.GetDirectoryName(Path.GetFullPath(manifest))!;
        var liste = new List<(string, IExternalApplication)>();
        foreach (var a in XDocument.Load(manifest).Root!.Elements("AddIn")
                     .Where(a => (string?)a.Attribute("Type") == "Application"))
        {
            string Alan(string ad) => ((string?)a.Element(ad))?.Trim()
                ?? throw new InvalidOperationException("manifestte " + ad + " yok: " + manifest);
            var yol = Path.Combine(klasor, Alan("Assembly").Replace('\\', Path.DirectorySeparatorChar));
            // LoadFrom, as Revit 2025 does: the default context, dependencies from the assembly's folder.
            var tip = Assembly.LoadFrom(yol).GetType(Alan("FullClassName"), throwOnError: true)!;
            var uygulama = Activator.CreateInstance(tip) as IExternalApplication
                ?? throw new InvalidOperationException(tip.FullName + " IExternalApplication degil.");
            liste.Add(((string?)a.Element("Name") ?? tip.FullName!, uygulama));
        }
        return liste;
    }

    /// <summary>Eklentinin veri klasörü (Uygulama.OnStartup ile aynı): ApplicationData/Renretec.</summary>
    public static string VeriKlasoru() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Renretec");
}
