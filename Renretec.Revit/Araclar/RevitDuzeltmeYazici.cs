/*
 * Applies correction operations to a Revit document through the shared operation gate.
 * RevitDuzeltmeYazici turns element unique ids into numeric ids and runs a body through the gate,
 * wrapping the gate's Document in a RevitDuzeltmeDegistirici. The changer carries out each
 * operation directly on that document. It converts millimetre inputs to Revit's internal feet by
 * dividing by 304.8 and reports every failure as error -32004.
 */
using Autodesk.Revit.DB;
using Renretec.Core;
using Renretec.Core.Duzeltme;
using Renretec.Core.Sunucu;
using System.Text.Json.Nodes;

namespace Renretec.Revit.Araclar;

/// <summary>Duzeltme yazicisinin Revit hali: okuma taban siniftan gelir,
/// degisiklikler islem kapisindan gecirilir.</summary>
public sealed class RevitDuzeltmeYazici : RevitDuzeltmeKaynagi, IDuzeltmeYazici
{
    private readonly IslemKapisi _kapi;

    public RevitDuzeltmeYazici(Document belge, IslemKapisi kapi, Yapilandirma ayar,
        Func<Document, BelgeKimligi> kimlik, CancellationToken iptal)
        : base(belge, ayar, kimlik, iptal) => _kapi = kapi;

    /// <summary>Govdeyi kapi islemi icinde bir degistiriciyle calistirir.
    /// markKonusu: belgede bulunan elemanlarin kimlikleri kapiya iletilir.</summary>
    public JsonObject KapidanGecir(string islemAdi, Action<IDuzeltmeDegistirici> govde,
        bool onizle, IReadOnlyCollection<string>? markKonusu)
    {
        // Unique ids with no element in the document are dropped. A null input stays null rather
        // than becoming an empty list.
        List<long>? konu = markKonusu == null ? null :
            markKonusu.Select(u => Belge.GetElement(u)?.Id.Value)
                      .Where(i => i != null).Select(i => i!.Value).ToList();
        // The changer wraps the document the gate hands to the body, and the category-pair
        // argument is always null here.
        return _kapi.Calistir(Belge, islemAdi, d => govde(new RevitDuzeltmeDegistirici(d)),
            onizle, null, konu);
    }
}

/// <summary>Degistiricinin Revit hali: kapi islemi icinde calisir.</summary>
internal sealed class RevitDuzeltmeDegistirici : IDuzeltmeDegistirici
{
    /// <summary>
    /// Millimetres per foot; e.g. 3048 mm divided by 304.8 gives 10 ft.
    /// </summary>
    private const double MmFt = 304.8;
    private readonly Document _d;

    public RevitDuzeltmeDegistirici(Document d) => _d = d;

    /// <summary>
    /// An unknown unique id throws -32004 instead of returning null.
    /// </summary>
    private Element El(string uid) => _d.GetElement(uid)
        ?? throw new AracHatasi(-32004, "Eleman bulunamadi: " + uid);
    private static AracHatasi Red(string m) => new(-32004, m);

    /// <summary>Parametrenin depolama turune gore yazar: sayilar mm olarak gelir.</summary>
    public void ParamAta(string uid, string param, JsonNode deger)
    {
        // A missing parameter and a read-only one are both refused before the storage type is
        // checked.
        Parameter p = RevitDuzeltmeKaynagi.Bul(El(uid), param) ?? throw Red(uid + ": '" + param + "' parametresi yok.");
        if (p.IsReadOnly) throw Red(uid + ": '" + param + "' salt okunur.");
        switch (p.StorageType)
        {
            case StorageType.Double:
                // Any JSON value that is not a number is rejected, including numeric text in a
                // string.
                if ((deger as JsonValue)?.TryGetValue(out double d) != true)
                    throw Red(uid + ": '" + param + "' sayi bekliyor.");
                // Parameter.Set returning false is turned into an error instead of being ignored.
                if (!p.Set(d / MmFt)) throw Red(uid + ": '" + param + "' yazilamadi.");
                break;
            case StorageType.String:
                // A JSON string is written as its text; any other JSON is written as its JSON
                // text, and a null node as an empty string.
                if (!p.Set((deger as JsonValue)?.TryGetValue(out string? s) == true
                    ? s : deger?.ToJsonString() ?? ""))
                    throw Red(uid + ": '" + param + "' yazilamadi.");
                break;
            // Integer, ElementId and other storage types are refused.
            default: throw Red($"{uid}: '{param}' depolama turu yazilmiyor: {p.StorageType}");
        }
    }

    /// <summary>Parametre yoksa null doner.</summary>
    public JsonNode? ParamOku(string uid, string param) =>
        RevitDuzeltmeKaynagi.Bul(El(uid), param) is { } p
            ? RevitDuzeltmeKaynagi.Oku(p)
            : null;

    /// <summary>Elemani mm cinsinden 3 bilesenli vektor kadar tasir.</summary>
    public void Tasi(string uid, double[] vektorMm)
    {
        // The length is checked before the element lookup, so a bad vector fails even for an
        // unknown id.
        if (vektorMm.Length != 3) throw Red("TASI vektoru 3 bilesenli olmali.");
        // For example, [304.8, 0, 609.6] moves the element 1 ft along X and 2 ft along Z.
        ElementTransformUtils.MoveElement(_d, El(uid).Id,
            new XYZ(vektorMm[0] / MmFt, vektorMm[1] / MmFt, vektorMm[2] / MmFt));
    }

    /// <summary>TIP_DEGISTIR: elemanin tipini verilen tiple degistirir.</summary>
    public void TipDegistir(string uid, long tipId)
    {
        // The id must name an ElementType, so ids of other elements are refused before the change
        // is tried.
        if (_d.GetElement(new ElementId(tipId)) is not ElementType)
            throw Red("Tip bulunamadi: " + tipId);
        El(uid).ChangeTypeId(new ElementId(tipId));
    }

    /// <summary>SEVIYE_ATA: ilk yazilabilir seviye parametresine seviyeyi,
    /// verilirse Ofset parametresine ofseti yazar.</summary>
    public void SeviyeAta(string uid, string seviyeUid, double? ofsetMm)
    {
        Element e = El(uid);
        if (_d.GetElement(seviyeUid) is not Level lv) throw Red("Seviye bulunamadi: " + seviyeUid);
        // The order of SeviyeParametreleri decides which parameter is used: the first one present
        // and writable.
        Parameter p = RevitDuzeltmeKaynagi.SeviyeParametreleri
            .Select(b => e.get_Parameter(b))
            .FirstOrDefault(x => x != null && !x.IsReadOnly)
            ?? throw Red(uid + ": yazilabilir seviye parametresi yok.");
        if (!p.Set(lv.Id)) throw Red(uid + ": seviye yazilamadi.");
        // The level is written first, so an offset failure throws after the level parameter has
        // already been set.
        if (ofsetMm.HasValue)
        {
            Parameter? o = RevitDuzeltmeKaynagi.Bul(e, "Ofset");
            if (o == null || o.IsReadOnly || !o.Set(ofsetMm.Value / MmFt))
                throw Red(uid + ": ofset yazilamadi.");
        }
    }

    /// <summary>ETIKET_EKLE: bagimsiz etiket; etiket tipi verilirse o tiple,
    /// verilmezse hedefin kategorisine gore olusturulur.</summary>
    public string EtiketEkle(string hedefUid, string gorunusUid, long? etiketTipiId,
        double[] noktaMm, bool lider)
    {
        Element hedef = El(hedefUid);
        Autodesk.Revit.DB.View gor = _d.GetElement(gorunusUid) as Autodesk.Revit.DB.View
            ?? throw Red("Gorunus bulunamadi: " + gorunusUid);
        // The box in the given view is tried first, then the model box.
        BoundingBoxXYZ? bb = hedef.get_BoundingBox(gor) ?? hedef.get_BoundingBox(null);
        // The centre of the bounding box is used, or else a point location; curve-located elements
        // without a box are refused.
        XYZ merkez = bb != null ? (bb.Min + bb.Max) / 2 :
            (hedef.Location as LocationPoint)?.Point
            ?? throw Red(hedefUid + ": etiket noktasi bulunamadi.");
        // Only X and Y come from the input, and Z stays at the target centre; with fewer than two
        // values the centre is used.
        XYZ nokta = noktaMm is { Length: >= 2 }
            ? new XYZ(noktaMm[0] / MmFt, noktaMm[1] / MmFt, merkez.Z)
            : merkez;
        // With a type id that tag type is used; otherwise Revit picks the tag by the target's
        // category.
        IndependentTag et = etiketTipiId is { } tid
            ? IndependentTag.Create(_d, new ElementId(tid), gor.Id,
                new Reference(hedef), lider, TagOrientation.Horizontal, nokta)
            : IndependentTag.Create(_d, gor.Id, new Reference(hedef),
                lider, TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, nokta);
        // The new tag must list the target among its tagged local elements, or the operation
        // fails.
        if (!et.GetTaggedLocalElementIds().Contains(hedef.Id))
            throw Red(hedefUid + ": yeni etiket hedefi etiketlemiyor.");
        return et.UniqueId;
    }

    /// <summary>ETIKET_SIL: yalniz bagimsiz etiketleri siler.</summary>
    public void EtiketSil(string etiketUid)
    {
        // Any element other than an IndependentTag is refused.
        if (_d.GetElement(etiketUid) is not IndependentTag et)
            throw Red("Yalniz etiket silinir: " + etiketUid);
        _d.Delete(et.Id);
    }

    /// <summary>
    /// Regenerates the document so that reads made later in the same gate operation see the edits.
    /// </summary>
    public void Yenile() => _d.Regenerate();
}
