/*
 * Turns a PaftaDokumu (sheets, viewport placements, revisions, levels and title block types) plus
 * a PaftaDenetimAyari into JSON payloads, one per P-numbered method. Most payloads are projections
 * or counts over d.Yerlesimler; several are joined to sheets through PaftaId. The helpers
 * PlanPaftalari, Vpl, PaftaAdi and TurSayisi are shared between payloads. The constant arrays and
 * tolerances are copied into payloads next to the data. Values taken from the settings are
 * DeepClone'd, because a JsonNode can belong to only one parent and the settings object is reused
 * across calls.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Renretec.Core.Pafta;

/// <summary>
/// Of these settings, the methods below read only Asama, Desenler, Bloklar and BenzerKatlar.
/// </summary>
public sealed record PaftaDenetimAyari(
    string Profil,
    string Asama,
    IReadOnlyList<string> Kodlar,
    JsonObject Desenler,
    JsonArray? Bloklar,
    JsonArray? BenzerKatlar);

public static class PaftaModeli
{
    /// <summary>
    /// Allowed scale values that P15 places in its payload.
    /// </summary>
    public static readonly long[] VaziyetIzinli = { 500, 200, 100 };
    public static readonly long[] ElektrikKatPlani = { 200, 100, 50 };
    public static readonly long[] ElektrikVaziyet = { 1000, 500 };
    /// <summary>
    /// A4 sheet dimensions in millimetres, emitted by P18 together with A4Tolerans.
    /// </summary>
    public static readonly long[] A4Taban = { 210, 297 };
    public const double A4Tolerans = 1.0;
    public const long EnAzKesit = 2;
    public const long EnAzGorunus = 1;
    public const double P14Tolerans = 0.5;

    /// <summary>
    /// Group 1 is the optional prefix of capital letters before the type code; it is the only group
    /// MimariMi reads. "A-FP-01" gives group 1 "A", "FP-01" leaves it unmatched, and "E-KP-3" gives
    /// "E".
    /// </summary>
    internal static readonly Regex TrNumara = new(
        @"\A(?:([A-Z]+)-)?(FP|ÖP|OP|KP|UP|SD|ID)-(?:([A-ZÇĞİÖŞÜ])-)?(\d+)\z", RegexOptions.CultureInvariant);

    /// <summary>MimariMi: pafta numarası mimari mi?</summary>
    public static bool MimariMi(string no)
    {
        // A matching number counts as architectural when it has no prefix or has prefix "A". When
        // the pattern does not match, the raw input goes to PaftaSonda.Onek instead.
        Match m = TrNumara.Match(PaftaPy.NdAscii(PaftaPy.Buyuk(no)));
        return m.Success ? !m.Groups[1].Success || m.Groups[1].Value == "A" : PaftaSonda.Onek(no) == "A";
    }

    /// <summary>
    /// A missing size becomes a JSON null rather than being left out.
    /// </summary>
    private static JsonNode? D(double? x) => x.HasValue ? JsonValue.Create((double)x) : null;

    private static JsonObject Kutu(PaftaKutusu k) => new()
    {
        ["x0"] = k.X0, ["y0"] = k.Y0, ["x1"] = k.X1, ["y1"] = k.Y1,
    };

    private static void Say(JsonObject c, string k)
    {
        // A missing key starts from 0, so the first call stores 1. Counts are stored as long,
        // which is the type read back here.
        c[k] = (c.TryGetPropertyValue(k, out JsonNode? n) ? n!.GetValue<long>() : 0L) + 1L;
    }

    public static JsonObject P09(PaftaDokumu d) => new()
    {
        ["viewportlar"] = PaftaPy.JDizi(d.Yerlesimler.Select(v => (JsonNode?)new JsonObject
        {
            ["pafta"] = v.Pafta,
            ["uid"] = v.Uid,
            ["tur"] = v.Tur,
        })),
    };

    public static JsonObject P10(PaftaDokumu d) => new()
    {
        ["paftalar"] = PaftaPy.JMetinler(d.Paftalar.Select(p => p.No)),
    };

    /// <summary>
    /// Counts placements by sheet prefix and viewport type, then by scale. For example, two
    /// FloorPlan placements at scale 100 whose sheets share prefix P give {"P|FloorPlan": {"100":
    /// 2}}.
    /// </summary>
    public static JsonObject P11(PaftaDokumu d)
    {
        JsonObject say = new();
        foreach (YerlesimKaydi v in d.Yerlesimler)
        {
            string k = PaftaSonda.Onek(v.Pafta) + "|" + v.Tur;
            if (!say.ContainsKey(k))
            {
                say[k] = new JsonObject();
            }

            // The scale is formatted with the invariant culture, so keys never carry
            // culture-specific digits or separators.
            Say((JsonObject)say[k]!, v.Olcek.ToString(CultureInfo.InvariantCulture));
        }

        return new JsonObject { ["olcekSayimi"] = say };
    }

    /// <summary>
    /// paftaKullanimi counts how often each revision uid is referenced across all sheets. A uid
    /// repeated on one sheet counts each time. A revision referenced by no sheet has no key at all.
    /// </summary>
    public static JsonObject P12(PaftaDokumu d)
    {
        JsonObject kul = new();
        foreach (PaftaKaydi p in d.Paftalar)
        {
            foreach (string u in p.RevizyonUidleri)
            {
                // Empty uid strings are skipped, so they never form a "" key.
                if (u.Length > 0)
                {
                    Say(kul, u);
                }
            }
        }

        JsonArray rev = PaftaPy.JDizi(d.Revizyonlar.Select(r => (JsonNode?)new JsonObject
        {
            ["uid"] = r.Uid,
            ["sira"] = r.Sira,
            ["no"] = r.No,
            ["tarih"] = r.Tarih,
            ["yayinlandi"] = r.Yayinlandi,
        }));
        return new JsonObject { ["revizyonlar"] = rev, ["paftaKullanimi"] = kul };
    }

    /// <summary>
    /// Lists every sheet with the names of its FloorPlan placements, matched by PaftaId; a sheet
    /// with none gets an empty array. P13 and P21 both use it.
    /// </summary>
    public static JsonArray PlanPaftalari(PaftaDokumu d) => PaftaPy.JDizi(d.Paftalar.Select(p => (JsonNode?)new JsonObject
    {
        ["no"] = p.No,
        ["ad"] = p.Ad,
        ["floorPlanlar"] = PaftaPy.JMetinler(
            d.Yerlesimler.Where(v => v.PaftaId == p.Id && v.Tur == "FloorPlan").Select(v => v.Ad)),
    }));

    private static int TurSayisi(PaftaDokumu d, string tur) => d.Yerlesimler.Count(v => v.Tur == tur);

    public static JsonObject P13(PaftaDokumu d, PaftaDenetimAyari a) => new()
    {
        ["paftalar"] = PlanPaftalari(d),
        ["sectionSayisi"] = TurSayisi(d, "Section"),
        ["elevationSayisi"] = TurSayisi(d, "Elevation"),
        ["desenler"] = a.Desenler.DeepClone(),
        ["enAzKesit"] = EnAzKesit,
        ["enAzGorunus"] = EnAzGorunus,
    };

    /// <summary>
    /// Sheets that have no title block box are appended to the caller's antetsiz list, which is not
    /// cleared first, and are left out of the result. Placements without a box are skipped as well.
    /// </summary>
    public static List<(string, JsonObject)> P14(PaftaDokumu d, List<string> antetsiz)
    {
        List<(string, JsonObject)> liste = [];
        foreach (PaftaKaydi p in d.Paftalar)
        {
            PaftaKutusu? b = p.AntetKutusu;
            if (b is null)
            {
                antetsiz.Add(p.No);
                continue;
            }

            JsonArray vp = PaftaPy.JDizi(
                d.Yerlesimler.Where(v => v.PaftaId == p.Id && v.Kutu is not null).Select(v => (JsonNode?)new JsonObject
                {
                    ["ad"] = v.Ad,
                    ["x0"] = v.Kutu!.X0,
                    ["y0"] = v.Kutu.Y0,
                    ["x1"] = v.Kutu.X1,
                    ["y1"] = v.Kutu.Y1,
                }));
            liste.Add((p.No, new JsonObject
            {
                ["antetKutusu"] = Kutu(b),
                ["tolerans"] = P14Tolerans,
                ["viewportlar"] = vp,
            }));
        }

        return liste;
    }

    /// <summary>
    /// Returns "" when no sheet has the placement's PaftaId.
    /// </summary>
    private static string PaftaAdi(PaftaDokumu d, YerlesimKaydi v)
        => d.Paftalar.FirstOrDefault(p => p.Id == v.PaftaId)?.Ad ?? "";

    /// <summary>
    /// A FloorPlan placement qualifies when either its own name or its sheet's name matches the
    /// "vaziyet|site plan" pattern through PaftaDenetim.Uyar.
    /// </summary>
    public static JsonObject P15(PaftaDokumu d) => new()
    {
        ["izinli"] = PaftaPy.JDizi(VaziyetIzinli.Select(x => (JsonNode?)JsonValue.Create(x))),
        ["vaziyetGorunusleri"] = PaftaPy.JDizi(
            d.Yerlesimler.Where(v => v.Tur == "FloorPlan" && (
                PaftaDenetim.Uyar("vaziyet|site plan", PaftaPy.M(v.Ad)) ||
                PaftaDenetim.Uyar("vaziyet|site plan", PaftaPy.M(PaftaAdi(d, v))))
            ).Select(v => (JsonNode?)new JsonObject
            {
                ["ad"] = v.Ad,
                ["olcek"] = v.Olcek,
                ["pafta"] = v.Pafta,
            })),
    };

    public static JsonObject P16(PaftaDokumu d, PaftaDenetimAyari a)
    {
        JsonObject sonuc = new()
        {
            ["paftadakiKatPlanlari"] = PaftaPy.JDizi(
                d.Yerlesimler.Where(v => v.Tur == "FloorPlan" && !string.IsNullOrEmpty(v.Seviye)).Select(v => (JsonNode?)new JsonObject
                {
                    ["pafta"] = v.Pafta,
                    ["seviye"] = v.Seviye,
                })),
            ["seviyeler"] = PaftaPy.JMetinler(
                d.Seviyeler.Where(s => s.KatMi).OrderBy(s => s.Kot).Select(s => s.Ad)),
        };
        // benzerKatlar is present only when it is configured. When it is null the key is absent,
        // not set to null.
        if (a.BenzerKatlar is not null)
        {
            sonuc["benzerKatlar"] = a.BenzerKatlar.DeepClone();
        }

        return sonuc;
    }

    /// <summary>
    /// Electrical floor plans are labelled "vaziyet" or "katPlani" by the same name test as P15.
    /// Each label has its own allowed scale list.
    /// </summary>
    public static JsonObject P17(PaftaDokumu d) => new()
    {
        ["elektrikGorunusleri"] = PaftaPy.JDizi(
            d.Yerlesimler.Where(v => v.Tur == "FloorPlan" && v.Disiplin == "Electrical").Select(v => (JsonNode?)new JsonObject
            {
                ["olcek"] = v.Olcek,
                ["pafta"] = v.Pafta,
                ["tur"] = PaftaDenetim.Uyar("vaziyet|site plan", PaftaPy.M(v.Ad)) ||
                          PaftaDenetim.Uyar("vaziyet|site plan", PaftaPy.M(PaftaAdi(d, v)))
                    ? "vaziyet" : "katPlani",
            })),
        ["izinli"] = new JsonObject
        {
            ["katPlani"] = PaftaPy.JDizi(ElektrikKatPlani.Select(x => (JsonNode?)JsonValue.Create(x))),
            ["vaziyet"] = PaftaPy.JDizi(ElektrikVaziyet.Select(x => (JsonNode?)JsonValue.Create(x))),
        },
    };

    public static JsonObject P18(PaftaDokumu d) => new()
    {
        ["antetler"] = PaftaPy.JDizi(
            d.AntetTipleri.Where(t => t.Gen is > 0 && t.Yuk is > 0).Select(t => (JsonNode?)new JsonObject
            {
                ["ad"] = t.Ad,
                ["gen"] = D(t.Gen),
                ["yuk"] = D(t.Yuk),
            })),
        ["taban"] = PaftaPy.JDizi(A4Taban.Select(x => (JsonNode?)JsonValue.Create(x))),
        ["tolerans"] = A4Tolerans,
    };

    /// <summary>
    /// Builds a flat record for every placement. P19 emits these records unchanged, and P20 filters
    /// them.
    /// </summary>
    private static List<JsonObject> Vpl(PaftaDokumu d) => d.Yerlesimler.Select(v => new JsonObject
    {
        ["pafta"] = v.Pafta,
        ["ad"] = v.Ad,
        ["paftaAdi"] = PaftaAdi(d, v),
        ["tur"] = v.Tur,
        ["olcek"] = v.Olcek,
    }).ToList();

    public static JsonObject P19(PaftaDokumu d) => new()
    {
        ["viewportlar"] = PaftaPy.JDizi(Vpl(d)),
    };

    public static JsonObject P20(PaftaDokumu d, PaftaDenetimAyari a) => new()
    {
        ["asama"] = a.Asama,
        ["viewportlar"] = PaftaPy.JDizi(
            Vpl(d).Where(v => MimariMi(PaftaPy.Metin(v["pafta"])))),
    };

    public static JsonObject P21(PaftaDokumu d, PaftaDenetimAyari a)
    {
        JsonObject b = new()
        {
            ["asama"] = a.Asama,
            ["paftalar"] = PlanPaftalari(d),
            ["kesitler"] = PaftaPy.JDizi(d.Yerlesimler.Where(v => v.Tur == "Section").Select(v => (JsonNode?)new JsonObject { ["ad"] = v.Ad })),
            ["elevationSayisi"] = TurSayisi(d, "Elevation"),
        };
        // Unlike P13, which always includes desenler, this payload includes it only when at least
        // one pattern is configured.
        if (a.Desenler.Count > 0)
        {
            b["desenler"] = a.Desenler.DeepClone();
        }

        if (a.Bloklar is not null)
        {
            b["bloklar"] = a.Bloklar.DeepClone();
        }

        return b;
    }
}
