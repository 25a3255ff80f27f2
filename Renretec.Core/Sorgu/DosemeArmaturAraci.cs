/*
 * Reports sanitary fixtures that solidly intersect a floor. It reads the exempt ids and an
 * optional level, then gets fixture–floor intersections from the model reader. It keeps one record
 * per fixture/floor pair, preferring the fixture body over a connected pipe, and sets exempt
 * fixtures aside. Element details are fetched only for fixtures on the current page, and the rest
 * are paged through Liste.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Renretec.Core.Sorgu.BuyukModel;
using Renretec.Core.Sunucu;

namespace Renretec.Core.Sorgu;

/// <summary>
/// renretec_doseme_armatur: dosemeyle (Floor, UBM) kati olarak kesisen sihhi
/// armatur — vitrifiye govdesi ya da ona bagli boru bir dosemeyle kesisiyor ve dosemede bosluk yok
/// (dus teknesi, sifon). Seviye uyari; cozum dosemede bosluk acmak (RC DEV komutlar/
/// armatur_doseme_boslugu_ac). Salt okunur.
/// </summary>
public sealed class DosemeArmaturAraci : OnBolgeAraciTemeli
{
    public DosemeArmaturAraci(OkuyucuCalistirici c) : base(c) { }

    public override string Ad => "renretec_doseme_armatur";

    public override string Aciklama =>
        "Dosemeye giren sihhi armatur: vitrifiyenin govdesi ya da ona bagli boru bir dosemeyle kati olarak " +
        "kesisiyor ve dosemede bosluk yok (dus teknesi, sifon). Seviye UYARI; cozum dosemede bosluk acmak. " +
        "Salt okunur.";

    protected override JsonNode Sorgula(IModelOkuyucu o, JsonObject p, Sayfa sayfa, IReadOnlyList<string> kategoriler)
    {
        HashSet<long> istisna = DuvaraGirenAraci.IstisnaOku(p);
        Dictionary<long, KatBilgisi> katlar = KatSozlugu(o);
        long? kat = KatCoz(p, katlar);
        // Within each (fixture, floor) group, a record whose ParcaId equals the fixture id is the
        // fixture body and sorts first. For example, body 5 plus pipes 7 and 9 for fixture 5 keep
        // only the body record. Sorting by fixture and then floor keeps paging stable across
        // calls.
        var kesisimler = o.ArmaturDosemeKesisimleri(kat)
            .GroupBy(k => (k.ArmaturId, k.DosemeId))
            .Select(g => g.OrderBy(k => k.ParcaId == k.ArmaturId ? 0 : 1).First())
            .OrderBy(k => k.ArmaturId).ThenBy(k => k.DosemeId)
            .ToList();
        // Exemption is counted per pair, so one exempt fixture crossing two floors adds 2 to
        // kabul.
        int istisnaSayisi = kesisimler.Count(k => istisna.Contains(k.ArmaturId));
        var bulgular = kesisimler.Where(k => !istisna.Contains(k.ArmaturId)).ToList();
        // Uses the same Skip/Take as Liste does later, so the ids looked up here are exactly the
        // fixtures that end up on the page.
        var bilgiler = o.ElemanlarKimlikle(sayfa.Al(bulgular).Select(k => k.ArmaturId).Distinct().ToList())
            .ToDictionary(e => e.Id);
        JsonObject sonuc = Liste(bulgular.Select(k =>
        {
            // If the reader returns no details for a fixture, the finding still appears with only
            // its id.
            var bilgi = bilgiler.TryGetValue(k.ArmaturId, out var e) ? Eleman(e, katlar)
                        : new JsonObject { ["id"] = k.ArmaturId };
            bilgi["seviye"] = "uyari";
            bilgi["parca"] = k.ParcaId == k.ArmaturId ? "armatur govdesi" : "bagli boru #" + k.ParcaId;
            bilgi["dosemeId"] = k.DosemeId;
            bilgi["cozum"] = "dosemede bosluk ac (RC DEV komutlar/armatur_doseme_boslugu_ac)";
            return (JsonNode)bilgi;
        }), bulgular.Count, sayfa);
        sonuc["kural"] =
            "D13 (RC DEV kutuphane/denetim/D13_dosemeye_giren_armatur.cs): her sihhi armatur (aile ornegi) " +
            "ve baglayicilarina bagli MEP egrileri x her doseme (Floor); ElementIntersectsElementFilter (kati " +
            "kesisim). Armatur x doseme basina bir bulgu.";
        sonuc["kabul"] = istisnaSayisi;
        // KatCoz only returns ids taken from katlar, so this lookup cannot miss.
        sonuc["kat"] = kat == null ? null : katlar[(long)kat].Ad;
        return sonuc;
    }
}
