/*
 * Creates a new Revit level at a height given in millimetres under a given name, for a caller that
 * supplies a JSON parameter object. Calistir checks the height and the name, refuses a name that
 * an existing level already matches, and then hands the creation to the IslemKapisi gate under the
 * transaction name "Renretec Kot olustur". By default the gate runs in preview mode, and only an
 * explicit onizle=false writes the change. The gate's result object is returned with the new level
 * id and the requested height added to it.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Renretec.Core;
using Renretec.Core.Duzeltme;
using Renretec.Core.Sunucu;

namespace Renretec.Revit.Araclar;

/// <summary>
/// Kot (Level) oluşturma.
/// <c>onizle</c> varsayılanı DOĞRU: değişiklik yapılır, kalite kapısından
/// geçirilir ve geri alınır; gerçek yazma yalnız <c>onizle=false</c> ile
/// kapıdan geçerek olur.
/// </summary>
public sealed class KotOlusturAraci : RevitAraci
{
    private readonly IslemKapisi _kapi;

    public KotOlusturAraci(RevitCagirici c, IslemKapisi kapi) : base(c) => _kapi = kapi;

    public override string Ad => "renretec_kot_olustur";
    public override string Aciklama =>
        "Verilen kotta (mm) ve adla yeni kot olusturur. Parametreler: kotMm (sayi), ad " +
        "(dize), onizle (istege bagli, varsayilan true: yapar, kalite kapisindan gecirir, " +
        "geri alir; model degismez). Yazmak icin onizle:false. Islem adi 'Renretec Kot olustur'.";
    public override bool SaltOkunur => false;

    public override JsonObject? GirdiSemasi => Sema.Nesne(
        Sema.S("kotMm", "number", "Kot, milimetre", true),
        Sema.S("ad", "string", "Yeni kotun adi (1-100 karakter)", true),
        Sema.S("onizle", "boolean",
            "Varsayilan true: degisikligi yap, kalite kapisindan gecir, geri al " +
            "(rapor doner; model degismez). false: kapi uzerinden yazar.", false));

    protected override JsonNode Calistir(UIApplication app, Document belge, JsonObject p)
    {
        // Rejects a missing or non-numeric kotMm, NaN, and any magnitude above one million.
        // Infinity also fails the magnitude test, so only finite values from -1,000,000 to
        // 1,000,000 get through.
        if (p["kotMm"] is not JsonValue deger ||
            !deger.TryGetValue<double>(out var kotMm) || double.IsNaN(kotMm) ||
            Math.Abs(kotMm) > 1_000_000)
            throw new AracHatasi(-32602, "kotMm sayi olmali (|kotMm| <= 1.000.000).");

        // A missing, null or non-string ad becomes "" here, and the length check below then
        // rejects it. Surrounding whitespace is trimmed first, so "  Kat 1 " is stored as "Kat 1".
        var ad = (p["ad"] is JsonValue s && s.TryGetValue<string>(out var str)
                  ? str ?? "" : "").Trim();
        if (ad.Length is > 100 or 0)
            throw new AracHatasi(-32602, "ad 1-100 karakter olmali.");

        // Aynı isimde kot zaten var mı?
        var cakisan = new FilteredElementCollector(belge).OfClass(typeof(Level))
            .Cast<Level>().FirstOrDefault(l => TurkceMetin.Esit(l.Name, ad));
        // The match is made with TurkceMetin.Esit, not plain string equality, so any name that
        // function treats as equal blocks creation.
        if (cakisan is not null)
            throw new AracHatasi(-32602, "Bu adla kot zaten var: " + ad);

        // Önizleme: <c>onizle</c> VARSAYILANI doğru (true) — yazılmaz, kapıdan
        // geçer, geri alınır. Yazma için AÇIKÇA onizle=false.
        var onizle = YazanArac.Onizle(p);
        // Stays -1 if the gate never runs the delegate, so a caller can tell that no level was
        // created.
        var yeniId = -1L; // mutasyon daima çalıştırılır (önizlemede de rapor)
        var sonuc = _kapi.Calistir(belge, "Renretec Kot olustur", d =>
        {
            // The height passes through FiteCevir before Level.Create, which takes Revit's
            // internal length units. The new level's name is assigned after creation.
            var level = Level.Create(d, FiteCevir(kotMm));
            level.Name = ad;
            yeniId = level.Id.Value;
        }, onizle: onizle);
        // Set in preview mode as well. There the change is undone, so the id may not point to a
        // level in the model.
        sonuc["yeniKotId"] = yeniId;
        // Formatted with the invariant culture, so 3000.5 is always written as "3000.5", whatever
        // the machine's locale.
        sonuc["kotMm"] = kotMm.ToString(CultureInfo.InvariantCulture);
        return sonuc;
    }
}
