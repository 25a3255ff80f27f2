/*
 * Compiles a user-supplied C# method body into an in-memory assembly and runs it against the
 * active Revit document. Model changes go through a shared operation gate. CalistirAsync checks
 * the input and writes a start record. It compiles on a worker thread with the template and cached
 * references, then hands execution to the Revit caller, which builds an RcKapi for the active
 * document and invokes the compiled entry point. RcKapi keeps each gate report, and those reports
 * go into both the response and the closing record written in finally. The two concrete tools
 * differ only in name, description and whether RcKapi may write.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.CodeAnalysis;
using Renretec.Core.Kapi;
using Renretec.Core.Kod;
using Renretec.Core.Sunucu;
using Renretec.Kod;
using System.Diagnostics;
using System.Runtime.Loader;
using System.Text.Json.Nodes;

namespace Renretec.Revit.Araclar;

/// <summary>Kullanici koduna verilen kapi: model degisiklikleri islem kapisindan
/// gecer, her islemin raporu saklanir.</summary>
public sealed class RcKapi
{
    private readonly IslemKapisi _kapi;
    private readonly Document _belge;
    /// <summary>
    /// Holds one report per Degistir or Onizle call, in call order; the caller reads it after the
    /// user code returns.
    /// </summary>
    public List<JsonObject> Raporlar { get; } = new();

    public RcKapi(IslemKapisi kapi, Document belge)
    { _kapi = kapi; _belge = belge; }

    /// <summary>
    /// Passed unchanged into every gate call from this instance; null means no pairs were given.
    /// </summary>
    public IReadOnlyCollection<(string, string)>? IzinliCiftler { get; init; }
    /// <summary>Yalniz kod-yaz aracinda acik: kapi.Degistir ancak o zaman kullanilabilir.</summary>
    public bool YazmaIzni { get; init; }

    public JsonObject Degistir(string islemAdi, Action<Document> govde)
    {
        // The check comes before any gate call, so a read-only run throws here with -32004, before
        // the model is touched and with no report added.
        if (!YazmaIzni)
            throw new AracHatasi(-32004, "renretec_kod_calistir salt okunurdur: kapi.Degistir kullanilamaz (model DEGISMEDI). "
                + "Once kapi.Onizle ile deneyin; yazmak icin ayni kodu renretec_kod_yaz ile (belge zorunlu) gonderin.");
        // Passing false as the preview flag applies the change, and the trailing null gives no
        // mark-subject ids.
        JsonObject r = _kapi.Calistir(_belge, islemAdi, govde, false, IzinliCiftler, null);
        Raporlar.Add(r);
        return r;
    }

    public JsonObject Onizle(string islemAdi, Action<Document> govde)
    {
        // This matches Degistir except that the preview flag is true, and it is not blocked by
        // YazmaIzni, so read-only runs can still try changes.
        JsonObject r = _kapi.Calistir(_belge, islemAdi, govde, true, IzinliCiftler, null);
        Raporlar.Add(r);
        return r;
    }
}

/// <summary>Kullanici C# kodunu derleyip acik belge uzerinde calistiran araclarin
/// ortak tabani; her calisma kayit dosyasina yazilir.</summary>
public abstract class KodAraciTemel : IArac
{
    /// <summary>
    /// The user body is pasted at the marker comment, so it sees the four parameters by these names
    /// and must return an object. The namespace, class and method names must match those passed to
    /// KodBaglami.Calistir.
    /// </summary>
    private const string Sablon = @"using System;
using System.Linq;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Renretec.Revit.Araclar;
namespace RcKullaniciKodu
{
    public static class Giris
    {
        public static object Calistir(Document belge, UIApplication uygulama, RcKapi kapi, object[] parametreler)
        {
/*KULLANICI_KODU*/
        }
    }
}";

    private readonly RevitCagirici _cagirici;
    private readonly IslemKapisi _kapi;
    private readonly string? _kayitDosyasi;
    /// <summary>
    /// Built on the first run and reused by later runs of the same tool instance.
    /// </summary>
    private List<MetadataReference>? _referanslar;

    protected KodAraciTemel(RevitCagirici c, IslemKapisi kapi, string? kayitDosyasi)
    { _cagirici = c; _kapi = kapi; _kayitDosyasi = kayitDosyasi; }

    public abstract string Ad { get; }
    public abstract string Aciklama { get; }
    protected abstract bool Yazabilir { get; }
    public bool SaltOkunur => !Yazabilir;
    public bool LisansGerekir => true;

    /// <summary>
    /// Yazabilir alone decides between the writing and reading contract kinds; the notes array is
    /// the tool's stated limits.
    /// </summary>
    public AracSozlesmesi Sozlesme => new(
        "kod",
        Yazabilir ? "kod-yazma" : "kod-okuma",
        true,
        AracSozlesmesi.TumYillar,
        new[] {
            "Yasak listesi (Transaction, Save, Close ...) kaza onlemedir; kotu niyetli koda karsi koruma degildir.",
            "Kod dosya/ag/surec erisimi kisitlanmadi.",
            "Yanit 4 MB'i asarsa gonderilmez (sonucu kucultun).",
            "Revit icinde hic calistirilmadi; yalniz Revit'siz testler var." },
        new[] { "kod derleyici", "kod kaydi" });

    public JsonObject GirdiSemasi
    {
        get
        {
            // Only kod is required; parametreler and kapiIzin are added afterwards as optional
            // properties.
            JsonObject s = Sema.Nesne(("kod", "string",
                "C# metot govdesi; 'return' ile sonuc", true));
            s["properties"]!["parametreler"] = new JsonObject {
                ["type"] = "array", ["description"] = "Koda object[] parametreler olarak gecer (istege bagli)" };
            s["properties"]!["kapiIzin"] = new JsonObject {
                ["type"] = "array",
                ["items"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" } },
                ["description"] = "Istege bagli: bu iste kesismesine izin verilen kategori ciftleri, orn. [[\"OST_PipeCurves\",\"OST_Floors\"]]. Kalite kapisi bu ciftlerin kesisimini saymaz; izin rapora yazilir."
            };
            return s;
        }
    }

    public async Task<JsonNode> CalistirAsync(JsonObject p, CancellationToken iptal)
    {
        // A missing, non-string or blank kod is rejected with -32602 before anything is logged.
        if (p["kod"] is not JsonValue v || !v.TryGetValue(out string? kod) || string.IsNullOrWhiteSpace(kod))
            throw new AracHatasi(-32602, "kod (dize) gerekli.");
        // Each array element is deep-cloned, so user code gets detached JsonNode values and null
        // entries stay null. A missing or non-array value gives an empty array.
        object[] parametreler = p["parametreler"] is JsonArray pa
            ? pa.Select(n => (object?)n?.DeepClone()).ToArray()! : Array.Empty<object>();
        IReadOnlyCollection<(string, string)> izin = KapiIzni.Oku(p["kapiIzin"]);
        // Run id from the first 12 hex characters of a GUID; it pairs the start and end records
        // and is returned to the caller.
        string calisma = Guid.NewGuid().ToString("N")[..12];
        Stopwatch saat = Stopwatch.StartNew();
        BelgeIzi? iz = BelgeBaglami.Iz;
        // A failed log write does not stop the run; the error text is kept and attached to the
        // response.
        string? kayitHatasi = Kaydet(KodKaydi.Basladi(calisma, Ad, kod, parametreler.Length,
            iz?.Beklenen, DateTimeOffset.UtcNow));
        RcKapi? kapiRef = null;
        // Starts as "hata" so any exit before success is logged as an error.
        string sonucDurumu = "hata";
        string? hata = null;
        try
        {
            _referanslar ??= Referanslar();
            // Compiling runs on the thread pool, and each compile gets a fresh 8-character
            // assembly name suffix.
            KodSonucu d = await Task.Run(() => KodDerleyici.Derle(kod, Sablon, _referanslar,
                "RcKod_" + Guid.NewGuid().ToString("N")[..8]), iptal).ConfigureAwait(false);
            // The log keeps only the first five errors, while the thrown error carries all of
            // them.
            if (!d.Basarili)
            {
                sonucDurumu = "derlenmedi";
                hata = string.Join(" | ", d.Hatalar.Take(5));
                throw new AracHatasi(-32602, "Kod derlenmedi.", new JsonArray(
                    d.Hatalar.Select(h => (JsonNode)JsonValue.Create(h)!).ToArray()));
            }
            // The load context that holds RcKapi, or the default one, is given to KodBaglami as
            // the parent context.
            AssemblyLoadContext ebeveyn = AssemblyLoadContext.GetLoadContext(typeof(RcKapi).Assembly)
                ?? AssemblyLoadContext.Default;
            JsonNode? f = await _cagirici.CalistirAsync(uygulama =>
            {
                // Runs inside the Revit callback; with no active UI document the run fails with
                // -32003.
                Document? belge = uygulama.ActiveUIDocument?.Document;
                if (belge == null) throw new AracHatasi(-32003, "Acik belge yok.");
                RcKapi kapi = new(_kapi, belge) {
                    IzinliCiftler = izin, YazmaIzni = Yazabilir
                };
                // Captured outside the callback so finally can log the reports even when the user
                // code throws.
                kapiRef = kapi;
                JsonNode? sonuc = KodBaglami.Calistir<JsonNode?>(d.Dll, "RcKullaniciKodu.Giris",
                    "Calistir", new object?[] { belge, uygulama, kapi, parametreler },
                    ebeveyn, o => JsonDonusturucu.Donustur(o));
                // Reports are cloned before going into the response, so the JSON nodes kept in
                // Raporlar for the log stay separate.
                return new JsonObject {
                    ["sonuc"] = sonuc,
                    ["islemler"] = new JsonArray(kapi.Raporlar.Select(r => r.DeepClone()).ToArray()) };
            }, iptal).ConfigureAwait(false);
            // Set only after the Revit call returns normally.
            sonucDurumu = "tamam";
            if (f is JsonObject fo)
            {
                fo["calisma"] = calisma;
                if (kayitHatasi != null) fo["kayitHatasi"] = "Denetim kaydi yazilamadi: " + kayitHatasi;
            }
            return f!;
        }
        catch (AracHatasi ex) when (sonucDurumu != "derlenmedi")
        {
            // The filter lets a compile failure keep "derlenmedi". Codes -32007, -32006 and -32004
            // count as refused, so Degistir in the read-only tool ends as "reddedildi".
            sonucDurumu = ex.Kod is -32007 or -32006 or -32004 ? "reddedildi" : "hata";
            hata = ex.Message;
            throw;
        }
        catch (Exception ex) when (ex is not AracHatasi)
        {
            // Other exception types keep status "hata" and are rethrown unchanged.
            hata = ex.Message;
            throw;
        }
        finally
        {
            // The end record is written on every path; its own write error is ignored here.
            Kaydet(KodKaydi.Bitti(calisma, Ad, sonucDurumu, hata,
                kapiRef?.Raporlar, iz?.Son?.Json(), saat.Elapsed, DateTimeOffset.UtcNow));
        }
    }

    /// <summary>Kayit dosyasi yoksa yazmaz; yazim hatasini metin olarak doner.</summary>
    private string? Kaydet(JsonObject satir)
    {
        // With no log file configured nothing is written and no error is returned.
        if (_kayitDosyasi == null) return null;
        return KodKaydi.Yaz(_kayitDosyasi, satir);
    }

    /// <summary>Temel referanslara Revit API'leri ve bu derleme eklenir.</summary>
    private static List<MetadataReference> Referanslar()
    {
        // Revit DB, Revit UI and this assembly are added so the template's using directives and
        // RcKapi resolve.
        List<MetadataReference> r = KodDerleyici.TemelReferanslar();
        r.Add(KodDerleyici.Referans(typeof(Autodesk.Revit.DB.Document).Assembly));
        r.Add(KodDerleyici.Referans(typeof(Autodesk.Revit.UI.UIApplication).Assembly));
        r.Add(KodDerleyici.Referans(typeof(RcKapi).Assembly));
        return r;
    }
}

/// <summary>Salt okunur kod calistirma araci.</summary>
public sealed class KodAraci : KodAraciTemel
{
    public KodAraci(RevitCagirici c, IslemKapisi kapi, string? kayitDosyasi = null)
        : base(c, kapi, kayitDosyasi) { }
    public override string Ad => "renretec_kod_calistir";
    public override string Aciklama => "SALT OKUNUR C# kod govdesi calistirir (modeli degistiremez). Erisilenler: belge (Document), uygulama (UIApplication), kapi (RcKapi), parametreler (object[]). Degisikligi denemek icin kapi.Onizle(\"Renretec ...\", d => { ... }) (her zaman geri alinir, rapor doner); kapi.Degistir burada reddedilir, yazmak icin renretec_kod_yaz. Transaction/Save/Close yasak. 'return' ile sonuc dondurun. Her calisma kaydedilir.";
    /// <summary>
    /// With false, RcKapi gets YazmaIzni false and every Degistir call throws -32004.
    /// </summary>
    protected override bool Yazabilir => false;
}

/// <summary>Modeli degistirebilen kod calistirma araci.</summary>
public sealed class KodYazAraci : KodAraciTemel
{
    public KodYazAraci(RevitCagirici c, IslemKapisi kapi, string? kayitDosyasi = null)
        : base(c, kapi, kayitDosyasi) { }
    public override string Ad => "renretec_kod_yaz";
    public override string Aciklama => "MODELI DEGISTIREBILEN C# kod govdesi calistirir; yalniz kullanici degisikligi onayladiysa kullanin. 'belge' ZORUNLU (onceki yanittaki _belge.tanitici ya da _belge.anlik). Model degisikligi YALNIZ kapi.Degistir(\"Renretec ...\", d => { ... }) ile (kalite kapisi, geri alinabilir tek islem); once renretec_kod_calistir + kapi.Onizle ile deneyin. Transaction/Save/Close yasak. Her calisma kaydedilir.";
    /// <summary>
    /// With true, user code may call kapi.Degistir to apply changes.
    /// </summary>
    protected override bool Yazabilir => true;
}
