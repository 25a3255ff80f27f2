/*
 * Checks railing heights against a 1100 mm minimum, using the top-rail height the model reader
 * reports without adding the base offset. Sorgula reads exception ids and an optional scope list
 * of ids, then reads the railings for the resolved floor. It narrows them to the scope when one is
 * given and walks them in id order. Each railing counts as an exception, unmeasurable, passing, or
 * a finding at level hata. Findings are paged and returned with the rule, the counters and the
 * number of scope ids that matched no railing.
 */
using System.Text.Json.Nodes;
using Renretec.Core.Sunucu;

namespace Renretec.Core.Sorgu;

/// <summary>
/// <c>IMAR-38-01-01</c> (Imar Yönetmeliği 38/1): balkon, teras, galeri boşluğu,
/// açık merdiven ve rampa, istinat duvarı üstü korkulukları döşeme kotundan
/// itibaren en az 1.10 m yüksekliğe kadar yapılır. Ölçü korkuluk tipinin üst
/// küpeste yüksekliğidir (korkuluk tabanından); taban ofseti eklenmez,
/// <c>tabanOfsetMm</c> bulguda bilgi olarak verilir. Hangi korkuluğun bu
/// kapsamda olduğu modelden bilinmez: <c>kimlikler</c> verilirse yalnız onlar,
/// verilmezse bütün korkuluklar denetlenir. Salt okunur.
/// </summary>
public sealed class KorkulukYuksekligiAraci : OnBolgeAraciTemeli
{
    /// <summary>Yükseklik sınırı, mm (IMAR-38-01-01).</summary>
    public const double EnAzMm = 1100.0;

    public const string Imar380101Metin =
        "döşeme kotundan itibaren en az 1.10 metre yüksekliğe kadar teknik " +
        "gereklere ve standartlara uygun olarak korkuluk yapılması mecburidir.";

    public const string Imar380101Kosul =
        "balkon, teras, galeri boşluğu, sahanlık boş kenarı, 1'den fazla " +
        "basamaklı açık merdiven ve rampa, istinat duvarı üstü, 0.50 m kot " +
        "farklı bahçe, 1.10 m'den alçak bahçe duvarı";

    public KorkulukYuksekligiAraci(OkuyucuCalistirici c) : base(c) { }

    public override string Ad => "renretec_korkuluk_yuksekligi";

    public override string Aciklama =>
        "Korkuluk yuksekligi, Imar Yonetmeligi 38/1 (IMAR-38-01-01): " +
        "balkon, teras, galeri boslugu, sahanlik bos kenari, acik merdiven " +
        "ve rampa vb. korkuluklari en az 1100 mm. Yukseklik = korkuluk " +
        "tipinin ust kupeste yuksekligi (Top Rail Height). Hangi korkulugun " +
        "bu kapsamda oldugu modelden bilinmez: 'kimlikler' verilirse yalniz " +
        "onlar, verilmezse butun korkuluklar denetlenir. Salt okunur.";

    protected override JsonObject TemelSema
    {
        get
        {
            var s = base.TemelSema;
            ((JsonObject)s["properties"]!)["kimlikler"] = new JsonObject
            {
                ["type"] = "array",
                ["items"] = new JsonObject { ["type"] = "number" },
                ["description"] =
                    "38/1 kapsamindaki korkuluklarin kimlikleri (en cok " +
                    "500). Verilmezse butun " +
                    "korkuluklar denetlenir."
            };
            return s;
        }
    }

    protected override JsonNode Sorgula(IModelOkuyucu o, JsonObject p, Sayfa sayfa,
        IReadOnlyList<string> kategoriler)
    {
        var istisna = DuvaraGirenAraci.IstisnaOku(p);
        // An empty result, whether the key was absent or the array was empty, means every railing
        // is checked.
        var kapsam = KapiOlcuAraci.KimlikListesi(p, "kimlikler");
        var katlar = SorguAraci.KatSozlugu(o);
        var katId = SorguAraci.KatCoz(p, katlar);
        var hepsi = o.Korkuluklar(katId);
        // Without a scope, the reader's list is used as is. With a scope, only railings whose id
        // is listed are kept, so unknown ids simply drop out here.
        IReadOnlyList<KorkulukBilgisi> liste = kapsam.Count == 0
            ? hepsi
            : (IReadOnlyList<KorkulukBilgisi>)hepsi.Where(x => kapsam.Contains(x.Id)).ToList();

        var ihlal = new List<JsonNode?>();
        int kabul = 0, olculemeyen = 0, uygun = 0;
        foreach (var k in liste.OrderBy(x => x.Id))
        {
            // Exceptions are counted before the height test, so an excepted railing is never
            // unmeasurable or a finding.
            if (istisna.Contains(k.Id)) { kabul++; continue; }
            // A missing height, zero or a negative value counts as unmeasurable.
            if (k.YukseklikMm is not double usf || usf <= 0) { olculemeyen++; continue; }
            // There is a 0.5 mm tolerance. For example, 1099.5 passes, while 1099.4 becomes a
            // finding with olcuMm 1099.4.
            if (usf >= EnAzMm - 0.5)
            {
                uygun++;
                continue;
            }
            var satir = new JsonObject
            {
                ["seviye"] = "hata",
                ["kural"] = "IMAR-38-01-01",
                ["korkuluk"] = k.Mark + "#" + k.Id,
                ["korkulukId"] = k.Id,
                ["tip"] = k.Tip,
                ["kat"] = k.KatId is { } kid && katlar.TryGetValue(kid, out var ka) ? ka.Ad : null,
                ["olcuMm"] = Math.Round(usf, 1),
                ["sinirMm"] = EnAzMm,
                ["tabanOfsetMm"] = k.TabanOfsetMm is { } t ? Math.Round(t, 1) : null,
                ["evSahibiId"] = k.EvSahibiId
            };
            ihlal.Add(satir);
        }

        var yanit = SorguAraci.Liste(ihlal, ihlal.Count, sayfa);
        yanit["kural"] = ImarKurallari.Kural("IMAR-38-01-01", "38/1",
            Imar380101Metin, Imar380101Kosul);
        // This counts the in-scope railings, including exceptions and unmeasurable ones.
        yanit["korkulukSayisi"] = liste.Count;
        yanit["kapsam"] = kapsam.Count == 0 ? "butun korkuluklar (kapsam verilmedi)" : "verilen kimlikler";
        // This counts scope ids that are absent from the railings read for the resolved floor. It
        // is zero when no scope was given.
        yanit["bulunamayanKimlik"] = kapsam.Count == 0 ? 0
            : kapsam.Count(x => hepsi.All(h => h.Id != x));
        yanit["uygun"] = uygun;
        yanit["olculemeyen"] = olculemeyen;
        yanit["kabul"] = kabul;
        yanit["kat"] = katId is { } ki ? katlar[ki].Ad : null;
        yanit["not"] = "Yukseklik korkuluk tipinin ust kupeste yuksekligidir " +
            "(korkuluk tabanindan); taban ofseti eklenmez, 'tabanOfsetMm' ile " +
            "gosterilir. Korkuluk dosemenin ustune oturmuyorsa ya da dosemede " +
            "kaplama varsa sonuc kayar. Yalniz Revit korkuluk elemanlari okunur " +
            "(aile/genel model olarak cizilmis korkuluk okunmaz). Ust kupestesi " +
            "olmayan tip 'olculemeyen'.";
        return yanit;
    }
}
