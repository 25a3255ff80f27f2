/*
 * Checks each staircase read from the model against the riser, tread, 2a+b and run-width limits
 * held in the constants below, and returns a JSON report. Sorgula first validates the optional
 * parameters and rejects bad ones, then walks the stairs in id order. For each stair it collects
 * rule violations into a list, and bumps counters for exempted, unmeasurable and out-of-scope
 * stairs. Risers that only break the limit for buildings without a lift, while the lift status is
 * unknown, go to a separate list instead of being reported as violations. TemelSema advertises the
 * extra parameters that Sorgula reads on top of the base schema.
 */
using System.Text.Json.Nodes;
using Renretec.Core.Sunucu;

namespace Renretec.Core.Sorgu;

/// <summary>
/// İmar Yönetmeliği 31/2-a ve 31/2-b basamak ölçü denetimi. Riht sınırı tek değildir:
/// asansörsüz 160 mm, asansörlü 180 mm ('asansorVar' yoksa 160-180 arası kesin ihlal
/// sayılmaz; listelenir). Formül 600..640 mm, basis en az 270 mm.
/// Kaçış merdivenleri ('kacisMerdivenleri' kimlikleri): Yangın Yönetmeliği 41/7.
/// Kol genişliği (31/1-a) yalnız 'yapi' verilirse denetlenir.
/// </summary>
public sealed class MerdivenOlcuAraci : OnBolgeAraciTemeli
{
    /// <summary>Asansörsüz binalarda en çok 160 mm.</summary>
    public const double RihtAsansorsuzMm = 160;

    /// <summary>Asansörlü binalarda en çok 180 mm.</summary>
    public const double RihtAsansorluMm = 180;

    /// <summary>2a+b alt sınırı.</summary>
    public const double FormulAltMm = 600;

    /// <summary>2a+b üst sınırı.</summary>
    public const double FormulUstMm = 640;

    /// <summary>Basamak enin (b) alt sınırı: 27 cm.</summary>
    public const double BasisAltMm = 270;

    /// <summary>31/2-a aynen.</summary>
    public const string Imar3102Metin =
        "a) Asansörü olmayan binalarda basamak yüksekliği 0.16 metreden, asansörlü " +
        "binalarda 0.18 metreden fazla olamaz.";

    /// <summary>31/2-b aynen.</summary>
    public const string Imar3103Metin =
        "b) Basamak genişliği 2a+b= 60 ila 64 formülüne göre hesaplanır. Formüldeki " +
        "a: yükseklik, b: genişliktir. Ancak bu genişlik 0.27 metreden az olamaz.";

    /// <summary>Yangın Yönetmeliği 41/7: kaçış merdiveninde basamak yüksekliği (riht)
    /// en çok 175 mm.</summary>
    public const double YanginRihtMm = 175;

    /// <summary>Yangın Yönetmeliği 41/7: kaçış merdiveninde basamak genişliği en az 250 mm.</summary>
    public const double YanginBasisMm = 250;

    /// <summary>İmar 31/1-a: konut yapılarında ortak merdiven kolu ve sahanlık en az 1.20 m.</summary>
    public const double KolKonutOrtakMm = 1200;

    /// <summary>İmar 31/1-a: diğer yapılarda ortak merdiven kolu ve sahanlık en az 1.50 m.</summary>
    public const double KolKonutDisiMm = 1500;

    /// <summary>İmar 31/1-a: konutlarda bağımsız bölüm içindeki merdiven en az 1.00 m.</summary>
    public const double KolKonutIcMm = 1000;

    /// <summary>Yangın Yönetmeliği 41/7 aynen.</summary>
    public const string Yangin4107Metin =
        "(7) Herhangi bir kaçış merdiveninde basamak yüksekliği 175 mm'den çok ve " +
        "basamak genişliği 250 mm'den az olamaz.";

    /// <summary>Bakanlık görüşü notu: 31/1-a yangın merdivenlerini kapsamaz.</summary>
    public const string Imar3101Notu =
        "Bakanlık görüşü (kayıt notu): 31/1-a yangın merdivenlerini kapsamaz.";

    /// <summary>31/1-a aynen.</summary>
    public const string Imar3101Metin =
        "a) Ortak merdiven kolu ve sahanlık genişlikleri konut yapılarında Binaların " +
        "Yangından Korunması Hakkında Yönetmelik hükümlerine göre hesap edilecek " +
        "kaçış genişliğinden az olmamak üzere 1.20 metreden, diğer yapılarda 1.50 " +
        "metreden, konutlarda bağımsız bölüm içindeki merdivenler ise 1.00 metreden " +
        "az olamaz.";

    /// <param name="okuyucu">Salt okunur model okuyucu.</param>
    public MerdivenOlcuAraci(OkuyucuCalistirici okuyucu) : base(okuyucu)
    {
    }

    /// <inheritdoc />
    public override string Ad => "renretec_merdiven_olcu";

    /// <inheritdoc />
    public override string Aciklama =>
        "Merdiven basamaklari, Imar Yonetmeligi 31/2: riht en cok 160 mm (asansorsuz) / " +
        "180 mm (asansorlu) (IMAR-31-02-01/02), 2a+b 600..640 mm (IMAR-31-03-01/02), " +
        "basis en az 270 mm (IMAR-31-03-03). 'asansorVar' verilmezse 160-180 arasi riht " +
        "karar verilmeden 'asansoreBagli' listelenir. Cati arasi ic merdiveni (31/3) " +
        "'istisna' ile cikarilir. Kacis merdivenleri ('kacisMerdivenleri' kimlikleri): " +
        "riht <= 175, basis >= 250 (YANGIN-41-07-01/02). Kol genisligi ('yapi' konut/konut_disi " +
        "verilirse): konut ortak >= 1200, konut disi ortak >= 1500, konutta bagimsiz bolum " +
        "ici ('icMerdivenler') >= 1000 (IMAR-31-01-01/02/03). Salt okunur.";

    /// <inheritdoc />
    protected override JsonObject TemelSema
    {
        get
        {
            // Starts from the base schema and adds this tool's own properties to its "properties"
            // object.
            var sema = base.TemelSema;
            // A boolean with three states: absent, true or false; Sorgula picks the riser limit
            // and rule code from it.
            sema["properties"]!.AsObject()["asansorVar"] = new JsonObject
            {
                ["type"] = "boolean",
                ["description"] =
                    "Binada asansor var mi (riht siniri 180 / 160). Verilmezse 160-180 " +
                    "arasi riht karar verilmeden listelenir.",
            };
            // Same "properties" object as above, held in a variable so the remaining additions are
            // shorter.
            var ozellikler = sema["properties"]!.AsObject();
            ozellikler["kacisMerdivenleri"] = new JsonObject
            {
                ["type"] = "array",
                ["items"] = new JsonObject { ["type"] = "number" },
                ["description"] =
                    "Kacis merdiveni kimlikleri (YANGIN-41-07: riht <= 175, basis >= 250). " +
                    "Hangi merdivenin kacis merdiveni oldugu modelden bilinmez; 48/1 " +
                    "kapsamindaki konut normal merdivenlerini vermeyin.",
            };
            ozellikler["yapi"] = new JsonObject
            {
                ["type"] = "string",
                ["enum"] = new JsonArray { "konut", "konut_disi" },
                ["description"] =
                    "Kol genisligi kurali (IMAR-31-01) icin yapi turu. Verilmezse kol " +
                    "genisligi denetlenmez.",
            };
            ozellikler["icMerdivenler"] = new JsonObject
            {
                ["type"] = "array",
                ["items"] = new JsonObject { ["type"] = "number" },
                ["description"] =
                    "Konutta bagimsiz bolum ici merdiven kimlikleri (>= 1000 mm). " +
                    "Digerleri ortak merdiven sayilir. Yalniz 'yapi' ile.",
            };
            ozellikler["yanginMerdivenleri"] = new JsonObject
            {
                ["type"] = "array",
                ["items"] = new JsonObject { ["type"] = "number" },
                ["description"] =
                    "Yangin merdiveni kimlikleri: kol genisligi kuralina (IMAR-31-01) girmez " +
                    "(Bakanlik gorusu: 31/1-a yangin merdivenlerini kapsamaz). Riht/basis " +
                    "kurallari yine uygulanir.",
            };
            // The returned schema is the base schema plus five added properties.
            return sema;
        }
    }

    /// <inheritdoc />
    protected override JsonNode Sorgula(IModelOkuyucu o, JsonObject p, Sayfa sayfa,
        IReadOnlyList<string> kategoriler)
    {
        // Stairs whose ids are in this exception list are counted as accepted and skip every
        // check; the description says attic internal stairs (31/3) are to be excluded this way.
        var izinliKimlikler = DuvaraGirenAraci.IstisnaOku(p);
        // Null means the lift status is unknown, which is a distinct case from false below.
        bool? asansorVar = null;
        if (p["asansorVar"] is { } ham)
        {
            // Any value that is not a JSON boolean, such as the string "true" or a number, is
            // rejected rather than coerced.
            if (ham is not JsonValue deger || !deger.TryGetValue<bool>(out var dogru))
            {
                throw new AracHatasi(RpcHataKodu.GecersizParametre,
                    "asansorVar true ya da false olmali.");
            }
            asansorVar = dogru;
        }
        var kacisIdleri = KapiOlcuAraci.KimlikListesi(p, "kacisMerdivenleri");
        var icIdleri = KapiOlcuAraci.KimlikListesi(p, "icMerdivenler");
        string? yapi = null;
        // A JSON null reads back as a null node, so it is treated as absent; any other non-string
        // or any string other than the two enum values throws.
        if (p["yapi"] is { } ham5 && (ham5 is not JsonValue sY
            || !sY.TryGetValue<string>(out yapi)
            || (yapi != "konut" && yapi != "konut_disi")))
        {
            throw new AracHatasi(RpcHataKodu.GecersizParametre,
                "yapi 'konut' ya da 'konut_disi' olmali.");
        }
        // Internal stair ids only change the width limit, so supplying them without a building
        // type is an error rather than being silently ignored.
        if (icIdleri.Count > 0 && yapi is null)
        {
            throw new AracHatasi(RpcHataKodu.GecersizParametre,
                "icMerdivenler yalniz yapi ile verilir.");
        }
        var yanginIdleri = KapiOlcuAraci.KimlikListesi(p, "yanginMerdivenleri");
        var katlar = SorguAraci.KatSozlugu(o);
        var istenenKat = SorguAraci.KatCoz(p, katlar);
        var merdivenler = o.Merdivenler(istenenKat);
        var bulgular = new List<JsonNode>();
        var asansorle = new List<JsonNode>();
        // kabul counts excepted stairs, olculemez counts stairs with unreadable riser or tread,
        // kolOlculemez counts stairs with unreadable width, kolKuralYok counts non-residential
        // internal stairs, and yanginKolHaric counts fire stairs skipped for width.
        int kabul = 0, olculemez = 0, kolOlculemez = 0, kolKuralYok = 0, yanginKolHaric = 0;
        // Sorting by id keeps the order of findings stable between calls.
        foreach (var m in merdivenler.OrderBy(x => x.Id))
        {
            if (izinliKimlikler.Contains(m.Id)) { kabul++; continue; }
            var nedenler = new JsonArray();
            // 31/1-a kol genişliği yalnız 'yapi' verilirse denetlenir; yangın
            // merdivenleri kapsam dışıdır (Bakanlık görüşü), konut dışı yapılarda
            // bağımsız bölüm içi merdiven için kural yoktur.
            if (yapi is not null && yanginIdleri.Contains(m.Id))
            {
                // Fire stairs are exempt only from the width rule; their riser and tread are still
                // checked below.
                yanginKolHaric++;
            }
            else if (yapi is not null)
            {
                var ic = icIdleri.Contains(m.Id);
                // Limits: residential internal 1000, residential common 1200, non-residential
                // common 1500, and non-residential internal null, meaning no rule applies.
                double? kolSinirDegeri = yapi == "konut"
                    ? (ic ? KolKonutIcMm : KolKonutOrtakMm)
                    : (ic ? (double?)null : KolKonutDisiMm);
                if (kolSinirDegeri is not { } kolSinir)
                {
                    kolKuralYok++;
                }
                else if (m.KolGenislikMm is not { } kol || kol <= 0)
                {
                    // A missing or non-positive width is counted as unmeasurable, never as a
                    // violation.
                    kolOlculemez++;
                }
                else if (kol < kolSinir - 0.5)
                {
                    // There is a 0.5 mm tolerance: with a 1200 limit, 1199.6 passes and 1199.4
                    // fails. The rule code follows the building type first, then whether the stair
                    // is internal.
                    nedenler.Add(new JsonObject
                    {
                        ["kural"] = yapi == "konut_disi" ? "IMAR-31-01-02"
                            : ic ? "IMAR-31-01-03" : "IMAR-31-01-01",
                        ["olcuMm"] = Math.Round(kol, 1), ["sinirMm"] = kolSinir,
                        ["olcu"] = "kol genisligi (en dar kol)",
                    });
                }
            }
            // A riser or tread that is missing, zero or negative makes the stair unmeasurable for
            // every step rule.
            if (m.RihtMm is not { } riht || riht <= 0 || m.BasisMm is not { } b || b <= 0)
            {
                olculemez++;
                if (nedenler.Count > 0)
                {
                    // A width violation that was already found is still reported, with null riser
                    // and tread.
                    bulgular.Add(Bulgu(m, katlar, null, null, nedenler));
                }
                // Skips the escape, riser, formula and tread checks for this stair.
                continue;
            }
            // Escape-stair limits are added on top of the zoning limits below, so one stair can
            // carry both YANGIN and IMAR entries.
            if (kacisIdleri.Contains(m.Id))
            {
                if (riht > YanginRihtMm + 0.5)
                {
                    nedenler.Add(new JsonObject
                    {
                        ["kural"] = "YANGIN-41-07-01",
                        ["olcuMm"] = Math.Round(riht, 1),
                        ["sinirMm"] = YanginRihtMm,
                        ["olcu"] = "riht (kacis merdiveni)",
                    });
                }
                if (b < YanginBasisMm - 0.5)
                {
                    nedenler.Add(new JsonObject
                    {
                        ["kural"] = "YANGIN-41-07-02",
                        ["olcuMm"] = Math.Round(b, 1),
                        ["sinirMm"] = YanginBasisMm,
                        ["olcu"] = "basis (kacis merdiveni)",
                    });
                }
            }
            // Only an explicit false selects 160; unknown and true both use 180. With asansorVar
            // null, a 185 mm riser gets IMAR-31-02-02 against 180.
            var rihtSinir = asansorVar == false ? RihtAsansorsuzMm : RihtAsansorluMm;
            if (riht > rihtSinir + 0.5)
            {
                nedenler.Add(new JsonObject
                {
                    ["kural"] = asansorVar == false ? "IMAR-31-02-01" : "IMAR-31-02-02",
                    ["olcuMm"] = Math.Round(riht, 1), ["sinirMm"] = rihtSinir, ["olcu"] = "riht (a)",
                });
            }
            else if (asansorVar is null && riht > RihtAsansorsuzMm + 0.5)
            {
                // Unknown lift status with a riser between 160.5 and 180.5 lands here. For
                // example, 170 mm is listed here, while with asansorVar false it would be an
                // IMAR-31-02-01 violation. This entry adds no reason, so the stair is reported
                // only if another rule fails.
                asansorle.Add(new JsonObject
                {
                    ["merdiven"] = $"{m.Mark}#{m.Id}", ["merdivenId"] = m.Id,
                    ["rihtMm"] = Math.Round(riht, 1),
                });
            }
            // Worked numbers: riser 175 and tread 270 give 620, which is within 600..640. Riser
            // 150 and tread 280 give 580, which is below 599.5 and so gives IMAR-31-03-01.
            var formul = 2 * riht + b;
            if (formul < FormulAltMm - 0.5)
            {
                nedenler.Add(new JsonObject
                {
                    ["kural"] = "IMAR-31-03-01",
                    ["olcuMm"] = Math.Round(formul, 1), ["sinirMm"] = FormulAltMm, ["olcu"] = "2a+b",
                });
            }
            else if (formul > FormulUstMm + 0.5)
            {
                nedenler.Add(new JsonObject
                {
                    ["kural"] = "IMAR-31-03-02",
                    ["olcuMm"] = Math.Round(formul, 1), ["sinirMm"] = FormulUstMm, ["olcu"] = "2a+b",
                });
            }
            // The tread minimum is checked on its own. A 260 mm tread fails here even when its
            // 2a+b value is in range.
            if (b < BasisAltMm - 0.5)
            {
                nedenler.Add(new JsonObject
                {
                    ["kural"] = "IMAR-31-03-03",
                    ["olcuMm"] = Math.Round(b, 1), ["sinirMm"] = BasisAltMm, ["olcu"] = "basis (b)",
                });
            }
            // Only stairs with at least one reason are reported, and every finding has level
            // "hata".
            if (nedenler.Count > 0)
            {
                bulgular.Add(Bulgu(m, katlar, riht, b, nedenler));
            }
        }
        // The findings are paged with the caller's page argument, and the total is the unpaged
        // count.
        var sonuc = SorguAraci.Liste(bulgular, bulgular.Count, sayfa);
        // The rule texts are attached whether or not any finding exists; the fire rule object is
        // built inline with the same fields.
        sonuc["kurallar"] = new JsonArray(
            ImarKurallari.Kural("IMAR-31-02-01/02", "31/2-a", Imar3102Metin,
                "asansor yok: riht <= 160; asansor var: riht <= 180; 31/3 (cati arasi ic merdiveni) haric"),
            ImarKurallari.Kural("IMAR-31-03-01/02/03", "31/2-b", Imar3103Metin,
                "600 <= 2a+b <= 640 mm; b >= 270 mm; 31/3 haric"),
            new JsonObject
            {
                ["id"] = "YANGIN-41-07-01/02",
                ["kaynak"] = "Binalarin Yangindan Korunmasi Hakkinda Yonetmelik madde 41/7",
                ["metin"] = Yangin4107Metin,
                ["kosul"] = "yalniz kacisMerdivenleri; riht <= 175 mm, basis >= 250 mm; " +
                    "48/1 kapsamindaki konut normal merdivenleri haric",
                ["seviye"] = "hata",
            },
            ImarKurallari.Kural("IMAR-31-01-01/02/03", "31/1-a", Imar3101Metin,
                "yalniz 'yapi' verilirse: konut ortak >= 1200, konut disi ortak >= 1500, " +
                "konut bagimsiz bolum ici >= 1000 mm (en dar kol)"));
        // This is the number of escape ids supplied, not how many matched stairs on the floor.
        sonuc["kacisMerdiveni"] = kacisIdleri.Count;
        sonuc["yapi"] = yapi;
        sonuc["kolGenisligi"] = new JsonObject
        {
            ["denetlendi"] = yapi is not null,
            ["olculemeyen"] = kolOlculemez,
            ["kuralYok"] = kolKuralYok,
            ["yanginMerdiveniHaric"] = yanginKolHaric,
            ["not"] = "Yalniz merdiven kollari okunur (StairsRun.ActualRunWidth, en " +
                "dar kol); sahanlik genisligi okunmaz. Yangin yonetmeligine gore kacis " +
                "genisligi hesaplanmaz. Bakanlık görüşü (kayıt notu): 31/1-a yangın " +
                "merdivenlerini kapsamaz.",
        };
        sonuc["asansorVar"] = asansorVar;
        // The lift-dependent list is paged with the same page argument as the findings.
        sonuc["asansoreBagli"] = SorguAraci.Liste(asansorle, asansorle.Count, sayfa);
        // This counts every stair read, including excepted and unmeasurable ones.
        sonuc["merdivenSayisi"] = merdivenler.Count;
        sonuc["olculemeyen"] = olculemez;
        sonuc["kabul"] = kabul;
        // The floor name appears only when a floor was requested, and is looked up by its resolved
        // id.
        sonuc["kat"] = istenenKat is { } c ? katlar[c].Ad : null;
        sonuc["not"] = "Yalniz bilesenli merdivenler (Architecture.Stairs); riht = " +
            "merdiven yuksekligi / riht sayisi (Revit ActualRiserHeight). Cati arasi " +
            "ic merdivenleri (31/3) istisna ile cikarin.";
        return sonuc;
    }

    /// <summary>
    /// Builds one finding. The riser and tread are null when unmeasured, the floor is null when the
    /// stair's floor id is not in the dictionary, and the measurements are rounded to 0.1 mm.
    /// </summary>
    private static JsonObject Bulgu(MerdivenBilgisi m, Dictionary<long, KatBilgisi> katlar,
        double? riht, double? basis, JsonArray nedenler)
    {
        return new JsonObject
        {
            ["seviye"] = "hata",
            ["merdiven"] = $"{m.Mark}#{m.Id}",
            ["merdivenId"] = m.Id,
            ["kat"] = m.KatId is { } c && katlar.TryGetValue(c, out var kat) ? kat.Ad : null,
            ["rihtMm"] = riht is { } r ? (JsonNode?)Math.Round(r, 1) : null,
            ["basisMm"] = basis is { } b ? (JsonNode?)Math.Round(b, 1) : null,
            ["kolGenislikMm"] = m.KolGenislikMm is { } g ? (JsonNode?)Math.Round(g, 1) : null,
            ["ihlaller"] = nedenler,
        };
    }
}
