/*
 * Starts the Revit add-in. It prepares a per-user data folder and file log, picks a licence
 * source, hooks Revit's dialog and document-change events, builds the transaction gate, registers
 * the tools and starts the RPC server on the configured port. Tools never touch Revit directly:
 * they receive private gateway methods that queue work onto Revit's main queue through
 * RevitCagirici, fetch the active document there and wrap it in a reader, writer or source for
 * that one call. Those gateways depend on fields set in OnStartup, so they only work after startup
 * succeeds. The file also holds the size-capped log writer and the machine identity reader used
 * for licensing.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.Loader;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Renretec.Core;
using Renretec.Core.Lisans;
using Renretec.Core.Lisans.Keygen;
using Renretec.Core.Olculendirme;
using Renretec.Core.Ruhsat;
using Renretec.Core.Duzeltme;
using Renretec.Core.Duzeltme.Plan;
using Renretec.Core.Pafta;
using Renretec.Core.Sorgu;
using Renretec.Core.Sunucu;
using Renretec.Core.Yonetmelik;
using Renretec.Revit.Araclar;

namespace Renretec.Revit;

/// <summary>
/// Revit eklentisi: Revit icinde calisir ve araclarini bir RPC sunucusu uzerinden disariya acar.
/// </summary>
public sealed class Uygulama : IExternalApplication
{
    /// <summary>Bu derlemenin hedefledigi Revit yili. Calisma zamani kontrolune ortam bilgisinde yer verilir.</summary>
    internal const string DerlemeYili = "2025";

    /// <summary>
    /// Shared by both licence clients built below and disposed in OnShutdown; each request times
    /// out after 20 seconds.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private RpcSunucu? _sunucu;
    private DosyaGunlugu? _gunluk;
    private EventHandler<DocumentChangedEventArgs>? _degisiklikIsleyici;
    private DiyalogKoruyucu? _diyalog;
    private System.Threading.Timer? _yenileme;

    public Result OnStartup(UIControlledApplication uygulama)
    {
        var veriKlasoru = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Renretec");
        Directory.CreateDirectory(veriKlasoru);
        // The log is created before the try block so that any later startup failure can still be
        // written to it.
        _gunluk = new DosyaGunlugu(Path.Combine(veriKlasoru, "gunluk.txt"));

        try
        {
            // A settings problem comes back as an out warning and is only logged; the returned
            // settings object is still used.
            var ayar = Yapilandirma.Oku(Path.Combine(veriKlasoru, "ayarlar.json"), out var ayarUyarisi);
            _ayar = ayar;
            if (ayarUyarisi != null) _gunluk.Yaz("uyari", ayarUyarisi);

            var kimlik = new WindowsMakineKimligi();
            // The machine digest is derived from the raw machine id and is passed to both licence
            // paths and to the clock guard, binding them to this computer.
            var makineOzeti = LisansDogrulayici.MakineOzeti(kimlik.HamKimlik());

            // If the key settings file parses, the online licence manager is used; otherwise the
            // offline verifier in the else branch is built.
            var keygenSonucu = KeygenAyarDosyasi.Oku(
                Path.Combine(veriKlasoru, "keygen.json"), out var keygenHatasi);
            if (keygenHatasi != null) _gunluk.Yaz("uyari", keygenHatasi);
            ILisansKaynagi kaynak;
            if (keygenSonucu != null)
            {
                var yonetici = new KeygenLisansYoneticisi(
                    new KeygenIstemcisi(_http, keygenSonucu.Ayarlar),
                    keygenSonucu.Ayarlar, veriKlasoru, makineOzeti);
                kaynak = new KeygenLisansKaynagi(yonetici, _gunluk, keygenSonucu.KayitSayfasi);
                if (keygenSonucu.AnahtarKaynagi == "dosya")
                    _gunluk.Yaz("uyari", "Keygen acik anahtari keygen.json dosyasindan okundu (yalniz deneme icin; satis surumunde yerlesik olmali).");
            }
            else
            {
                var dogrulayici = new LisansDogrulayici(
                    AnahtarDeposu.Yerlesik(), kimlik, new SistemSaati(),
                    new SaatKoruyucu(Path.Combine(veriKlasoru, "saat.json"), makineOzeti));
                // An empty or whitespace LisansYolu falls back to lisans.json in the data folder.
                var licenseYol = string.IsNullOrWhiteSpace(ayar.LisansYolu)
                    ? Path.Combine(veriKlasoru, "lisans.json") : ayar.LisansYolu;
                LisansIstemcisi? istemci = null;
                // The licence server client is optional. With no server URL it stays null, and a
                // malformed URL is logged and also leaves it null rather than failing startup.
                if (!string.IsNullOrWhiteSpace(ayar.LisansSunucusu))
                {
                    try
                    {
                        istemci = new LisansIstemcisi(_http, new Uri(ayar.LisansSunucusu), dogrulayici, kimlik, licenseYol);
                    }
                    catch (Exception ex) when (ex is ArgumentException or UriFormatException)
                    {
                        _gunluk.Yaz("uyari", "lisansSunucusu gecersiz: " + ex.Message);
                    }
                }
                kaynak = new LisansYoneticisi(dogrulayici, licenseYol,
                    Path.Combine(veriKlasoru, "anahtar.txt"), istemci, _gunluk);
            }
            var lisans = kaynak.Durum();
            // Only the first 12 characters of the machine digest are written to the log.
            _gunluk.Yaz("bilgi", $"Lisans ({kaynak.Kaynak}): {lisans.Durum} - {lisans.Aciklama} (makine ozeti {makineOzeti[..12]}...)");

            // Arka plan yenileme: 30 sn gecikmeyle baslar, sonra denetim araligiyla tekrarlanir.
            var lisansKitleservisi = kaynak;
            // The timer callback only launches a task, so the async refresh does not hold the
            // timer thread. Its exceptions are caught and logged here because nothing awaits that
            // task.
            _yenileme = new System.Threading.Timer(_ => Task.Run(async () =>
            {
                try { await lisansKitleservisi.YenileGerekirseAsync(CancellationToken.None).ConfigureAwait(false); }
                catch (Exception ex) { _gunluk.Yaz("uyari", "Lisans yenileme hatasi: " + ex.Message); }
            }), null, dueTime: TimeSpan.FromSeconds(30), period: LisansPolitikasi.DenetimAraligi);

            // Revit modali (Transaction karistirma hatasi gibi) MCP'yi deadlock'a sokmasin: otomatik gec.
            _diyalog = new DiyalogKoruyucu();
            uygulama.DialogBoxShowing += _diyalog.Olay;

            _cagirici = new RevitCagirici(_diyalog);
            _cagirici.Kur();
            // Kur runs before this handler is attached. The handler is kept in a field so the same
            // delegate can be removed at shutdown, and it forwards each changed document to
            // DegisiklikSay.
            _degisiklikIsleyici = (_, e) => _cagirici.DegisiklikSay(e.GetDocument());
            uygulama.ControlledApplication.DocumentChanged += _degisiklikIsleyici;
            // One gate instance is shared by every writer. Its reports go to kapi_raporlari.jsonl,
            // the same path SonRaporAraci is given.
            _kapi = new IslemKapisi(ayar, Path.Combine(veriKlasoru, "kapi_raporlari.jsonl"));

            _kayit = new AracKaydi();
            var versiyon = typeof(Uygulama).Assembly.GetName().Version?.ToString() ?? "?";
            // Calisma zamani ortami: Revit yili, alt surumu ve eklentinin yukleme baglami.
            _revitYili = uygulama.ControlledApplication.VersionNumber;
            _revitAltSurum = uygulama.ControlledApplication.SubVersionNumber;
            _baglam = AssemblyLoadContext.GetLoadContext(typeof(Uygulama).Assembly);
            // A mismatch between the build year and the running Revit year is only logged as a
            // warning, and startup continues.
            var uyum = OrtamBilgisi.UyumsuzlukAciklamasi(DerlemeYili, _revitYili);
            if (uyum != null) _gunluk.Yaz("uyari", uyum);
            _gunluk.Yaz("bilgi", $"Revit {_revitAltSurum}, .NET {Environment.Version}, derleme yili {DerlemeYili}, baglam {(_baglam == AssemblyLoadContext.Default ? "Default" : _baglam?.Name)}");
            // The status tool gets lambdas rather than values, so the registry, the settings-file
            // error and the runtime environment are read on each call.
            _kayit.Ekle(new DurumAraci(kaynak, () => _kayit, versiyon, keygenSonucu?.AnahtarKaynagi, () => keygenHatasi)
            {
                Ortam = () => OrtamBilgisi.Olustur(DerlemeYili, _revitYili, _revitAltSurum, Environment.Version, _baglam)
            });
            _kayit.Ekle(new SonRaporAraci(_kapi, _diyalog, Path.Combine(veriKlasoru, "kapi_raporlari.jsonl")));
            _kayit.Ekle(new LisansEtkinlestirAraci(kaynak));
            _kayit.Ekle(new ModelBilgiAraci(_cagirici, ayar));
            _kayit.Ekle(new KotOlusturAraci(_cagirici, _kapi));
            // Both code tools write to the same log file, kod_kayitlari.jsonl.
            _kayit.Ekle(new KodAraci(_cagirici, _kapi, Path.Combine(veriKlasoru, "kod_kayitlari.jsonl")));
            _kayit.Ekle(new KodYazAraci(_cagirici, _kapi, Path.Combine(veriKlasoru, "kod_kayitlari.jsonl")));

            // Yonetmelik oturumu: secim diskte kalicidir; ruhsat araclari etkin secimi buradan okur.
            _yonetmelik = new YonetmelikOturumu(Path.Combine(veriKlasoru, "yonetmelik_secimi.json"));
            _kayit.Ekle(new YonetmelikSecAraci(_yonetmelik));
            _kayit.Ekle(new YonetmelikDurumAraci(_yonetmelik));

            // Salt okuma sorgulari: okuyucu acik belgeden ana kuyrukta uretilir.
            var sorguCalistirici = new OkuyucuCalistirici(SorguIsi);
            // Query tools and large-model tools share one runner, so all of their reads go through
            // SorguIsi.
            foreach (var sorgu in SorguAraclari.Hepsi(sorguCalistirici))
                _kayit.Ekle(sorgu);

            // Buyuk model araclari ayni okuyucuya dayanir.
            foreach (var buyukOnku in BuyukModelAraclari.Hepsi(sorguCalistirici))
                _kayit.Ekle(buyukOnku);

            // Ruhsat on kontrolu: etkin yonetmelik secimiyle calisir.
            var ruhsatCalistirici = RuhsatDokucu.Calistirici(_cagirici);
            // EtkinSecimiAl is passed as a method, so each pre-check reads the current regulation
            // choice rather than the one active at startup.
            _kayit.Ekle(new RuhsatOnKontrolAraci(ruhsatCalistirici, EtkinSecimiAl));

            // Mark/Comments duzeltmesi: acik belgede islem kapisindan gecer.
            var yazici = new YaziciCalistirici(YaziciIsi);
            _kayit.Ekle(new MarkDuzeltAraci(yazici));

            // Toplu etiket ekleme: ayni yazici uzerinden, eleman siniri ayarlardan.
            _kayit.Ekle(new EtiketEkleAraci(yazici, ayar.Kapi.EnCokEleman));

            // Olculendirme yazicisi: acik belge ve o an acik gorunum uzerinden.
            _olcuYazici = new OlculendirmeYaziciCalistirici(OlcuYazicisiIsi);

            // Olculendirme plani ve denetimi: salt okuma.
            var olcuCalistirici = new OlculendirmeCalistirici(OlcuKaynagiIsi);
            _kayit.Ekle(new OlculendirmePlaniAraci(olcuCalistirici));
            _kayit.Ekle(new OlcuDenetimiAraci(olcuCalistirici));

            // Toplu olcu ekleme: eleman siniri ayarlardan.
            _kayit.Ekle(new OlcuEkleAraci(_olcuYazici, ayar.Kapi.EnCokEleman));

            // Paftalama: salt okuma kaynagi ve islem kapisindan gecen yazici.
            var paftaCalistirici = new PaftaCalistirici(PaftaKaynagiIsi);
            var paftaYazici = new PaftaYaziciCalistirici(PaftaYaziciIsi);
            foreach (var pafta in PaftaAraclari.Hepsi(paftaCalistirici, paftaYazici))
                _kayit.Ekle(pafta);

            // Duzeltme plani: ruhsat tablosundan kurulur; kaynak, yazici ve gunluk deposu ile calisir.
            var gunlukDeposu = new DuzeltmeGunlukDeposu();
            // The correction plan is built once from RuhsatVerisi.TabloMetni and shared by all its
            // tools, together with a single log store.
            var plan = new DuzeltmePlani(RuhsatVerisi.TabloMetni);
            var duzeltmeCalistirici = new DuzeltmeKaynakCalistirici(DuzeltmeKaynaginaErisimIsi);
            var yaziciCalistirici = new DuzeltmeYaziciCalistirici(DuzeltmeYaziciIsi);
            foreach (var d in DuzeltmePlanAraclari.Hepsi(plan, duzeltmeCalistirici, yaziciCalistirici, gunlukDeposu))
                _kayit.Ekle(d);

            // Kapali araclar ayarlar.json'dan; bilinmeyen ad sessizce yutulmaz, gunluge yazilir.
            foreach (var bilinmeyen in _kayit.Kapat(ayar.KapaliAraclar))
                _gunluk.Yaz("uyari", "ayarlar.json kapaliAraclar icinde bilinmeyen ad: " + bilinmeyen);
            // Dondur is called only after every tool has been added and the closed list applied,
            // right before the registry is handed to the server.
            _kayit.Dondur();

            // kaynak.Durum is passed as a method group, so the server can re-read licence status
            // later instead of using the value computed above; the per-tool timeout is
            // AracZamanAsimiSn seconds.
            _sunucu = new RpcSunucu(_kayit, kaynak.Durum, _gunluk, TimeSpan.FromSeconds(ayar.AracZamanAsimiSn));
            _sunucu.Baslat(ayar.Port);
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // Any startup exception is logged in full and Revit is told the add-in failed; objects
            // created before the throw are left as they are.
            _gunluk?.Yaz("hata", "Baslatma hatasi: " + ex);
            return Result.Failed;
        }
    }

    public Result OnShutdown(UIControlledApplication uygulama)
    {
        try
        {
            // The refresh timer is stopped before the HttpClient is disposed, so no new refresh
            // starts against a disposed client.
            _yenileme?.Dispose();
            _sunucu?.Dispose();
            _http.Dispose();
            // The same delegate instances stored at startup are removed here; if startup failed
            // before subscribing, the null checks skip them.
            if (_diyalog != null) uygulama.DialogBoxShowing -= _diyalog.Olay;
            if (_degisiklikIsleyici != null)
                uygulama.ControlledApplication.DocumentChanged -= _degisiklikIsleyici;
        }
        catch (Exception ex)
        {
            // Shutdown errors are logged by message only, and the method still reports success.
            _gunluk?.Yaz("hata", $"Kapatma hatasi: {ex.Message}");
        }
        return Result.Succeeded;
    }

    /// <summary>
    /// These fields are assigned in OnStartup and used by the gateway methods below; null! relies
    /// on startup having completed before any tool runs.
    /// </summary>
    private RevitCagirici _cagirici = null!;
    private AracKaydi _kayit = null!;
    private string? _revitYili;
    private string? _revitAltSurum;
    private AssemblyLoadContext? _baglam;
    private YonetmelikOturumu _yonetmelik = null!;
    private IslemKapisi _kapi = null!;
    private OlculendirmeYaziciCalistirici _olcuYazici = null!;
    private Yapilandirma _ayar = null!;

    /// <summary>Salt okuma sorgu kapisi: okuyucu ana kuyrukta acik belgeden uretilir.</summary>
    private Task<JsonNode> SorguIsi(Func<IModelOkuyucu, JsonNode> isi, CancellationToken iptal)
    {
        // Runs on Revit's main queue through the caller. With no active document it throws
        // AracHatasi with code -32003, and each gateway below does the same.
        return _cagirici.CalistirAsync(app =>
        {
            var belge = app.ActiveUIDocument?.Document
                ?? throw new AracHatasi(-32003, "Acik belge yok.");
            return isi(new RevitModelOkuyucu(belge, iptal));
        }, iptal);
    }

    /// <summary>Yonetmelik secimi her ruhsat denetimi icin tek noktadan okunur.</summary>
    private EtkinSecim EtkinSecimiAl()
    {
        return _yonetmelik.Etkin();
    }

    /// <summary>Duzeltme plani/denetim kapisi: kaynak ana kuyrukta acik belgeden uretilir.</summary>
    private Task<JsonNode> DuzeltmeKaynaginaErisimIsi(Func<IDuzeltmeKaynagi, JsonNode> isi, CancellationToken iptal)
    {
        return _cagirici.CalistirAsync(app =>
        {
            var belge = app.ActiveUIDocument?.Document
                ?? throw new AracHatasi(-32003, "Acik belge yok.");
            // The correction source and writer get a lookup delegate into the caller's Kimlik, so
            // id resolution goes through shared caller state.
            return isi(new RevitDuzeltmeKaynagi(belge, _ayar, kimlik => _cagirici.Kimlik(kimlik), iptal));
        }, iptal);
    }

    /// <summary>Duzeltme yazici kapisi: yazici ana kuyrukta acik belgeden + IslemKapisindan uretilir.</summary>
    private Task<JsonNode> DuzeltmeYaziciIsi(Func<IDuzeltmeYazici, JsonNode> isi, CancellationToken iptal)
    {
        return _cagirici.CalistirAsync(app =>
        {
            var belge = app.ActiveUIDocument?.Document
                ?? throw new AracHatasi(-32003, "Acik belge yok.");
            return isi(new RevitDuzeltmeYazici(belge, _kapi, _ayar, kimlik => _cagirici.Kimlik(kimlik), iptal));
        }, iptal);
    }

    /// <summary>Yazici giris kapisi: yazici ana kuyrukta acik belgeden + IslemKapisindan uretilir.</summary>
    private Task<JsonNode> YaziciIsi(Func<IModelYazici, JsonNode> isi, CancellationToken iptal)
    {
        return _cagirici.CalistirAsync(app =>
        {
            var belge = app.ActiveUIDocument?.Document
                ?? throw new AracHatasi(-32003, "Acik belge yok.");
            return isi(new RevitModelYazici(belge, _kapi, iptal));
        }, iptal);
    }

    /// <summary>Olculendirme yazici kapisi: yazici ana kuyrukta acik belgeden (+ o an acik gorunumden) + IslemKapisindan uretilir.</summary>
    private Task<JsonNode> OlcuYazicisiIsi(Func<IOlculendirmeYazici, JsonNode> isi, CancellationToken iptal)
    {
        return _cagirici.CalistirAsync(app =>
        {
            var uiBelge = app.ActiveUIDocument;
            var belge = uiBelge?.Document
                ?? throw new AracHatasi(-32003, "Acik belge yok.");
            // Besides the document, this writer captures the view that is active at call time and
            // only the Anlik part of the caller's Kimlik result.
            return isi(new RevitOlculendirmeKaynagi(belge, uiBelge!.ActiveView, _kapi, kimlik => _cagirici.Kimlik(kimlik).Anlik, iptal));
        }, iptal);
    }

    /// <summary>Olculendirme salt okuma kapisi: olcu yazicisi kaynak olarak kullanilir.</summary>
    private Task<JsonNode> OlcuKaynagiIsi(Func<IOlculendirmeKaynagi, JsonNode> isi, CancellationToken iptal)
    {
        // The measurement writer is passed where a measurement source is expected, so read-only
        // measurement work takes the same active-view path as OlcuYazicisiIsi.
        return _olcuYazici(y => isi(y), iptal);
    }

    /// <summary>Pafta salt okuma kapisi: okuyucu ana kuyrukta acik belgeden uretilir.</summary>
    private Task<JsonNode> PaftaKaynagiIsi(Func<IPaftaKaynagi, JsonNode> isi, CancellationToken iptal)
    {
        return _cagirici.CalistirAsync(app =>
        {
            var belge = app.ActiveUIDocument?.Document
                ?? throw new AracHatasi(-32003, "Acik belge yok.");
            return isi(new RevitPaftaKaynagi(belge, iptal));
        }, iptal);
    }

    /// <summary>Pafta yazici kapisi: yazici ana kuyrukta acik belgeden + IslemKapisindan uretilir.</summary>
    private Task<JsonNode> PaftaYaziciIsi(Func<IPaftaYazici, JsonNode> isi, CancellationToken iptal)
    {
        return _cagirici.CalistirAsync(app =>
        {
            var belge = app.ActiveUIDocument?.Document
                ?? throw new AracHatasi(-32003, "Acik belge yok.");
            return isi(new RevitPaftaYazici(belge, _kapi, iptal));
        }, iptal);
    }
}

/// <summary>Yerel gunluk dosyasi. Dosya yazilamiyorsa sessizce atlanir.</summary>
public sealed class DosyaGunlugu : IGunluk
{
    private readonly string _yol;
    private readonly object _kilit = new();

    public DosyaGunlugu(string yol) => _yol = yol;

    /// <summary>
    /// Each entry is one line: a UTC round-trip timestamp, the level in brackets and the text,
    /// written in UTF-8 without a byte-order mark.
    /// </summary>
    public void Yaz(string seviye, string mesaj)
    {
        try
        {
            // The lock serialises the size check, rotation and append for this instance, since
            // tool calls and the refresh timer can log from different threads.
            lock (_kilit)
            {
                var bilgi = new FileInfo(_yol);
                // Once the file grows past 5 MiB (5,242,880 bytes) it is renamed to .1, replacing
                // any earlier .1, so at most one old log is kept.
                if (bilgi.Exists && bilgi.Length > 5 * 1024 * 1024)
                    File.Move(_yol, _yol + ".1", overwrite: true);
                File.AppendAllText(_yol,
                    $"{DateTime.UtcNow:O} [{seviye}] {mesaj}{Environment.NewLine}",
                    new System.Text.UTF8Encoding(false));
            }
        }
        // Gunluk yazilamazsa sessizce gecilir.
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}

/// <summary>
/// Bu bilgisayarin kimligi: Windows makine GUID'i.
/// </summary>
public sealed class WindowsMakineKimligi : IMakineKimligi
{
    /// <summary>
    /// Returns a prefixed, lowercased id so values from the two sources cannot collide; a missing
    /// or blank MachineGuid throws rather than returning an empty identity.
    /// </summary>
    public string HamKimlik()
    {
        // Windows disinda (Revit yerine gecen barindirici) MachineGuid'in yerini /etc/machine-id tutar.
        if (!OperatingSystem.IsWindows())
            return "machine-id:" + File.ReadAllText("/etc/machine-id").Trim().ToLowerInvariant();
        // MachineGuid ilk kurulumda olusur ve normalde sabittir.
        using var key = Microsoft.Win32.RegistryKey.OpenBaseKey(
            Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
            .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        var makineGuid = key?.GetValue("MachineGuid") as string;
        if (string.IsNullOrWhiteSpace(makineGuid))
            throw new InvalidOperationException("MachineGuid okunamadi.");
        return "win-machineguid:" + makineGuid.Trim().ToLowerInvariant();
    }
}
