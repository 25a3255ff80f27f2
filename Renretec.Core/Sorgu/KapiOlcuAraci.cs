/*
 * Checks door heights and nominal widths against the regulation limits and reports only the doors
 * that fall short. It reads door openings through the model reader, optionally limited to one
 * storey. Doors listed in girisKapilari are held to the 1000 mm entry-door width and all others to
 * 900 mm. Doors in the exception list are counted as accepted and not checked. The result is a
 * paged list of violating doors plus the rule records and counters for unreadable, unmeasured,
 * skipped and accepted doors. KimlikListesi validates id arrays taken from the parameters.
 */
using System.Text.Json.Nodes;
using Renretec.Core.Sunucu;

namespace Renretec.Core.Sorgu;

/// <summary>Kapı ölçüsü: Yönetmelik 39/1-a yükseklik, 39/1-c genişlik.</summary>
public sealed class KapiOlcuAraci : OnBolgeAraciTemeli
{
    public KapiOlcuAraci(OkuyucuCalistirici c) : base(c) { }
    public override string Ad => "renretec_kapi_olcu";
    public override string Aciklama =>
        "Kapi olculeri, Imar Yonetmeligi 39/1: yukseklik >= 2100 mm (IMAR-39-01-01); net genislik >= 900 mm, " +
        "bagimsiz bolum giris kapilarinda >= 1000 mm (IMAR-39-03-01/02). Revit genisligi nominaldir: nominal sinirin " +
        "altindaysa ihlal kesin, ustundeyse net olculmeden karar verilmez ('netOlculmedi'). Giris kapilari " +
        "'girisKapilari' ile kimlikle verilir. Salt okunur.";

    protected override JsonObject TemelSema
    {
        get
        {
            // The new property is added to the base schema, and the cast assumes that schema has a
            // "properties" object.
            var s = base.TemelSema;
            ((JsonObject)s["properties"]!)["girisKapilari"] = new JsonObject
            {
                ["type"] = "array",
                ["items"] = new JsonObject { ["type"] = "number" },
                ["description"] = "Bagimsiz bolum giris kapilarinin kimlikleri (sinir 1000 mm). " +
                    "Verilmezse tum kapilara 900 mm uygulanir.",
            };
            return s;
        }
    }

    protected override JsonNode Sorgula(IModelOkuyucu o, JsonObject p, Sayfa sayfa, IReadOnlyList<string> kategoriler)
    {
        var istisna = DuvaraGirenAraci.IstisnaOku(p);
        var giris = KimlikListesi(p, "girisKapilari");
        var katlar = KatSozlugu(o);
        long? katId = KatCoz(p, katlar);
        var acik = o.Acikliklar("OST_Doors", katId, out int atlanan);
        var ihlaller = new List<JsonNode>();
        int kabul = 0, netOlculmedi = 0, yuksOkunamayan = 0, genOkunamayan = 0;
        // Ordering by element id keeps the output order stable, so paging gives the same pages on
        // repeated calls.
        foreach (var acikUrun in acik.OrderBy(x => x.Id))
        {
            // Excepted doors are not checked at all, so they never count as unreadable or
            // unmeasured.
            if (istisna.Contains(acikUrun.Id))
            {
                kabul++;
                continue;
            }
            var kapiIhlalleri = new JsonArray();
            // A missing or non-positive height is counted as unreadable and is never reported as a
            // violation.
            if (acikUrun.YukseklikMm is double h && h > 0)
            {
                // The 0.5 mm tolerance absorbs unit rounding: 2099.6 passes, 2099.4 fails and is
                // reported as 2099.
                if (h < ImarKurallari.KapiYukseklikMm - 0.5)
                    kapiIhlalleri.Add(new JsonObject
                    {
                        ["kural"] = "IMAR-39-01-01",
                        ["olcuMm"] = Math.Round(h),
                        ["sinirMm"] = ImarKurallari.KapiYukseklikMm,
                        ["olcu"] = "yukseklik (nominal)",
                    });
            }
            else
                yuksOkunamayan++;
            if (acikUrun.GenislikMm is double w && w > 0)
            {
                bool girisKapisi = giris.Contains(acikUrun.Id);
                double sinir = girisKapisi ? ImarKurallari.GirisKapiGenislikMm : ImarKurallari.KapiGenislikMm;
                // A width at or above the limit is not a pass but is counted in netOlculmedi,
                // because the net width is narrower than the nominal one. For example, 950 mm
                // breaks IMAR-39-03-01 on an entry door (limit 1000), but on any other door it
                // only increments netOlculmedi.
                if (w < sinir - 0.5)
                    kapiIhlalleri.Add(new JsonObject
                    {
                        ["kural"] = girisKapisi ? "IMAR-39-03-01" : "IMAR-39-03-02",
                        ["olcuMm"] = Math.Round(w),
                        ["sinirMm"] = sinir,
                        ["olcu"] = "genislik (nominal; net daha da dar)",
                    });
                else
                    netOlculmedi++;
            }
            else
                genOkunamayan++;
            // Doors with no finding produce no entry, even if one of their measures was
            // unreadable.
            if (kapiIhlalleri.Count == 0)
                continue;
            ihlaller.Add(new JsonObject
            {
                ["seviye"] = "hata",
                ["kapi"] = acikUrun.Mark + "#" + acikUrun.Id,
                ["kapiId"] = acikUrun.Id,
                ["kat"] = acikUrun.KatId is long kk && katlar.TryGetValue(kk, out var kat) ? kat.Ad : null,
                ["ihlaller"] = kapiIhlalleri,
            });
        }
        // The total passed is the violation count, so paging runs over violating doors, not over
        // all doors.
        var cikti = SorguAraci.Liste(ihlaller, ihlaller.Count, sayfa);
        cikti["kurallar"] = new JsonArray(
            ImarKurallari.Kural("IMAR-39-01-01", "39/1-a", ImarKurallari.Imar390101Metin,
                "butun kapilar; Revit nominal yukseklik (tip DOOR_HEIGHT / Height)"),
            ImarKurallari.Kural("IMAR-39-03-01", "39/1-c", ImarKurallari.Imar3903Metin,
                "bagimsiz bolum giris kapisi (girisKapilari); NET genislik >= 1000"),
            ImarKurallari.Kural("IMAR-39-03-02", "39/1-c", ImarKurallari.Imar3903Metin,
                "diger butun mahallerin kapilari; NET genislik >= 900"));
        // This counts every opening read, including excepted doors.
        cikti["kapiSayisi"] = acik.Count;
        cikti["netOlculmedi"] = netOlculmedi;
        cikti["yukseklikOkunamayan"] = yuksOkunamayan;
        cikti["genislikOkunamayan"] = genOkunamayan;
        cikti["atlanan"] = atlanan;
        cikti["kabul"] = kabul;
        cikti["girisKapisiSayisi"] = giris.Count;
        cikti["kat"] = katId is long ks ? katlar[ks].Ad : null;
        cikti["not"] = "Nominal genislik net degildir; nominal sinirin ustundeyse net genisligi yerinde ya da " +
            "ailede (kasa/kanat payi) dogrulayin.";
        return cikti;
    }

    /// <summary>
    /// A missing key or a JSON null gives an empty set. A non-array, or more than EnCokAzami items,
    /// throws -32602, the JSON-RPC invalid-params code. Duplicates collapse, so [12, 12, 7.0] gives
    /// {12, 7}.
    /// </summary>
    internal static HashSet<long> KimlikListesi(JsonObject p, string ad)
    {
        var kume = new HashSet<long>();
        if (p[ad] is null)
            return kume;
        if (p[ad] is not JsonArray dizi || dizi.Count > EnCokAzami)
            throw new AracHatasi(-32602, ad + " en cok 500 kimlikten olusan dizi olmali.");
        foreach (var oge in dizi)
        {
            // Values are read as double, so 7.0 is accepted but 3.5, 0 or a string throws.
            if (oge is not JsonValue v || !v.TryGetValue<double>(out var d) || d != Math.Floor(d) || d <= 0)
                throw new AracHatasi(-32602, ad + " ogeleri pozitif tam sayi (eleman kimligi) olmali.");
            kume.Add((long)d);
        }
        return kume;
    }
}
