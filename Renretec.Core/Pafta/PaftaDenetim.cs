/*
 * Runs a set of sheet-set checks, coded P09 to P21, over JSON descriptions of sheets, viewports,
 * scales, revisions and title blocks. Each check reads one JsonObject and returns an object whose
 * "bulgular" array holds findings, each carrying a "kod" and a "seviye". The shared helpers keep
 * first-seen order so the output is deterministic: SiraliSozluk groups nodes by key, KumeyeEkle
 * keeps lists free of duplicates, and Katla with Uyar match Turkish and ASCII text against
 * regex-style patterns. PlanSiniflari is shared by P13 and P21, and P20 and P21 answer
 * "UYGULANMADI" when the given stage does not apply.
 */
using Renretec.Core.Sorgu.BuyukModel;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Renretec.Core.Pafta;

public static class PaftaDenetim
{
    /// <summary>
    /// Default patterns for Uyar; both the pattern and the text are folded by Katla before
    /// matching, so the Turkish and ASCII spellings both match.
    /// </summary>
    public const string VaziyetDesen = "vaziyet|site plan";
    public const string CatiDesen = "(çatı|cati) plan|roof plan";
    public const string CatiDislama = "yangın|yangin|life safety|fire";

    /// <summary>
    /// View types treated as main drawings; P11 and P20 use them, and P19 uses them when the input
    /// gives no "turler".
    /// </summary>
    public static readonly string[] AnaTurler = { "FloorPlan", "CeilingPlan", "Section", "Elevation" };

    /// <summary>
    /// Allowed scale denominators for each stage code; P20 skips a viewport whose scale appears in
    /// its stage's list.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, long[]> EvreOlcek = new Dictionary<string, long[]>(StringComparer.Ordinal)
    {
        ["FP"] = new long[] { 500, 200 },
        ["ÖP"] = new long[] { 200, 100, 50 },
        ["KP"] = new long[] { 100, 50 },
        ["UP"] = new long[] { 100, 50 },
        ["SD"] = new long[] { 20, 10, 5 },
        ["ID"] = new long[] { 5, 2, 1 },
    };

    /// <summary>
    /// Severity of P20 findings for each stage; it has the same keys as EvreOlcek, so the lookup in
    /// P20 cannot miss once EvreOlcek matched.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> EvreSeviye = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["FP"] = "BILGI", ["ÖP"] = "BILGI", ["KP"] = "UYARI", ["UP"] = "UYARI", ["SD"] = "UYARI", ["ID"] = "UYARI",
    };

    /// <summary>
    /// Union of the SD and ID scales, sorted: 1, 2, 5, 10, 20. P20 uses it to tolerate detail views
    /// on early-stage sheets.
    /// </summary>
    public static readonly long[] DetayOlcek = EvreOlcek["SD"].Concat(EvreOlcek["ID"]).Distinct().OrderBy(x => x).ToArray();

    /// <summary>
    /// Maps lowercase Turkish letters to their ASCII base letters for Katla.
    /// </summary>
    private static readonly Dictionary<char, char> KatlaTablo = new()
    {
        ['ç'] = 'c', ['ğ'] = 'g', ['ı'] = 'i', ['ö'] = 'o', ['ş'] = 's', ['ü'] = 'u',
    };

    /// <summary>
    /// Insertion-ordered map from a JSON key to a value, so findings come out in the order their
    /// groups were first seen.
    /// </summary>
    private sealed class SiraliSozluk<T>
    {
        public readonly List<(JsonNode, T)> Ogeler = new();
        private readonly Dictionary<string, int> _yer = new(StringComparer.Ordinal);

        public T Al(JsonNode anahtar, Func<T> yeni)
        {
            // Nodes are compared through their PaftaPy.Anahtar string, so equal values given as
            // different node instances share one entry.
            var k = PaftaPy.Anahtar(anahtar);
            if (_yer.TryGetValue(k, out var i)) return Ogeler[i].Item2;
            var v = yeni();
            // Record the index before the Add so it points at the new element; Ogeler keeps the
            // first node seen for this key.
            _yer[k] = Ogeler.Count;
            Ogeler.Add((anahtar, v));
            return v;
        }
    }

    public static string Katla(string s)
    {
        var a = PaftaPy.Kucuk(s.Replace("I", "ı", StringComparison.Ordinal).Replace("İ", "i", StringComparison.Ordinal)).ToCharArray();
        for (int i = 0; i < a.Length; i++)
            if (KatlaTablo.TryGetValue(a[i], out var c)) a[i] = c;
        return new string(a);
    }

    public static bool Uyar(JsonNode desen, JsonNode? metin)
    {
        // A falsy pattern never matches. A falsy text is searched as an empty string, so a pattern
        // that can match empty text still returns true.
        if (!PaftaPy.Dogru(desen)) return false;
        return PaftaPy.Ara(Katla(PaftaPy.Metin(desen)), Katla(PaftaPy.Dogru(metin) ? PaftaPy.Metin(metin) : ""));
    }

    public static bool Uyar(string desen, JsonNode? metin) => Uyar(PaftaPy.M(desen), metin);

    private static JsonObject Bulgu(string kod, string seviye) => new JsonObject { ["kod"] = kod, ["seviye"] = seviye };

    private static JsonObject Bulgular(IEnumerable<JsonNode> b) => new JsonObject { ["bulgular"] = PaftaPy.JDizi(b) };

    /// <summary>
    /// Linear search with PaftaPy.Esit keeps the list distinct and keeps its first-seen order.
    /// </summary>
    private static void KumeyeEkle(List<JsonNode> kume, JsonNode x)
    {
        if (!kume.Any(e => PaftaPy.Esit(e, x))) kume.Add(x);
    }

    /// <summary>
    /// Sorts by numeric value, so scales 200, 50, 100 come out as 50, 100, 200 and not in string
    /// order.
    /// </summary>
    private static JsonArray SayiSirali(IEnumerable<JsonNode> l) => PaftaPy.JDizi(l.OrderBy(PaftaPy.Sayi).Select(PaftaPy.K));

    // P09
    public static JsonObject P09(JsonObject g)
    {
        var gruplar = new SiraliSozluk<List<JsonNode>>();
        foreach (var v in PaftaPy.Gez(PaftaPy.Al(g, "viewportlar")))
        {
            // Legend and Schedule views can be placed on several sheets, so they are left out of
            // the duplicate-placement check.
            if (PaftaPy.Icinde(PaftaPy.Al(v, "tur"), new[] { "Legend", "Schedule" })) continue;
            // Groups viewports by "uid" and collects the distinct sheets each one appears on.
            var l = gruplar.Al(PaftaPy.Al(v, "uid"), () => new List<JsonNode>());
            var pafta = PaftaPy.Al(v, "pafta");
            if (!l.Any(x => PaftaPy.Esit(x, pafta))) l.Add(pafta);
        }
        // Only a uid placed on more than one sheet is reported; for example, u1 on A101 and A102
        // gives paftalar [A101, A102].
        return Bulgular(gruplar.Ogeler.Where(x => x.Item2.Count > 1).Select(x =>
        {
            var d = Bulgu("P09", "UYARI");
            d["uid"] = PaftaPy.K(x.Item1); d["paftalar"] = PaftaPy.JDizi(x.Item2.Select(PaftaPy.K));
            return (JsonNode)d;
        }));
    }

    // P10
    public static JsonObject P10(JsonObject g)
    {
        var gruplar = new SiraliSozluk<List<JsonNode>>();
        // Sheet numbers are grouped by their PaftaUretim.NormNo form, so numbers that differ only
        // in ways NormNo removes count as duplicates. Each group lists all of its original
        // numbers.
        foreach (var p in PaftaPy.Gez(PaftaPy.Al(g, "paftalar")))
            gruplar.Al(PaftaPy.M(PaftaUretim.NormNo(PaftaPy.Metin(p))), () => new List<JsonNode>()).Add(p);
        return Bulgular(gruplar.Ogeler.Where(x => x.Item2.Count > 1).Select(x =>
        {
            var d = Bulgu("P10", "UYARI");
            d["numaralar"] = PaftaPy.JDizi(x.Item2.Select(PaftaPy.K));
            return (JsonNode)d;
        }));
    }

    // P11
    public static JsonObject P11(JsonObject g)
    {
        var os = PaftaPy.Nesne(PaftaPy.Al(g, "olcekSayimi"));
        var bulgular = new List<JsonNode>();
        // Group keys are sorted with KodNoktasiKarsilastirici, so the finding order does not
        // depend on the order of the input object.
        foreach (var grup in os.Select(kv => kv.Key).OrderBy(x => x, KodNoktasiKarsilastirici.Ornek).ToList())
        {
            // Each key must contain '|'; its second '|'-separated segment is taken as the view
            // type.
            var tur = grup.Split('|')[1];
            if (!AnaTurler.Contains(tur, StringComparer.Ordinal)) continue;
            // Scales of 0 are dropped and the rest made distinct and sorted; for example, [100,
            // 100, 50, 0] becomes [50, 100], which raises a finding.
            var olcekler = PaftaPy.Gez(os[grup])
                .Select(PaftaPy.Tam)
                .Where(x => x != 0)
                .Distinct()
                .OrderBy(x => x)
                .ToList();
            if (olcekler.Count > 1)
                bulgular.Add(new JsonObject
                {
                    ["kod"] = "P11",
                    ["seviye"] = "UYARI",
                    ["grup"] = grup,
                    ["olcekler"] = PaftaPy.JDizi(olcekler.Select(o => (JsonNode)JsonValue.Create(o))),
                });
        }
        return Bulgular(bulgular);
    }

    // P12
    public static JsonObject P12(JsonObject g)
    {
        var bulgular = new List<JsonNode>();
        var kullanimi = PaftaPy.Ya(g, "paftaKullanimi", new JsonObject());
        // Revisions are ordered by numeric "sira"; OrderBy is stable, so equal values keep their
        // input order.
        var sirali = PaftaPy.Gez(PaftaPy.Al(g, "revizyonlar")).Select(PaftaPy.Nesne).OrderBy(r => PaftaPy.Sayi(PaftaPy.Al(r, "sira"))).ToList();
        foreach (var r in sirali)
        {
            // A revision can raise up to three separate findings, one for each condition below.
            if (!PaftaUretim.TarihGecerli(PaftaPy.Al(r, "tarih")))
                bulgular.Add(new JsonObject
                {
                    ["kod"] = "P12", ["seviye"] = "UYARI", ["sira"] = PaftaPy.K(PaftaPy.Al(r, "sira")),
                    ["neden"] = "tarih gecerli bicimde degil: " + (PaftaPy.Dogru(PaftaPy.Al(r, "tarih")) ? PaftaPy.Metin(PaftaPy.Al(r, "tarih")) : ""),
                });
            if (!PaftaPy.Dogru(PaftaPy.Al(r, "no")))
                bulgular.Add(new JsonObject
                {
                    ["kod"] = "P12", ["seviye"] = "BILGI", ["sira"] = PaftaPy.K(PaftaPy.Al(r, "sira")), ["neden"] = "revizyon numarasi bos",
                });
            // Looks up how many sheets use the revision by its string uid in "paftaKullanimi". A
            // non-string uid or a missing entry gives 0.
            var say = PaftaPy.MetinMi(PaftaPy.Al(r, "uid"), out var u) && PaftaPy.Nesne(kullanimi).TryGetPropertyValue(u, out var s) ? s : JsonValue.Create(0);
            // An unpublished revision is reported only when at least one sheet uses it.
            if (!PaftaPy.Dogru(PaftaPy.Al(r, "yayinlandi")) && PaftaPy.Sayi(say) > 0d)
                bulgular.Add(new JsonObject
                {
                    ["kod"] = "P12", ["seviye"] = "BILGI", ["sira"] = PaftaPy.K(PaftaPy.Al(r, "sira")),
                    ["neden"] = "yayinlanmamis revizyon " + PaftaPy.YuzdeD(say) + " paftada",
                });
        }
        // Unlike the other checks, this one also returns a count of findings by severity.
        return new JsonObject { ["bulgular"] = PaftaPy.JDizi(bulgular), ["sayim"] = SeviyeSayimi(bulgular) };
    }

    // Seviye sayimi
    public static JsonObject SeviyeSayimi(IEnumerable<JsonNode> bulgular)
    {
        var s = new JsonObject();
        foreach (var b in bulgular)
        {
            var d = PaftaPy.Metin(PaftaPy.Al(b, "seviye"));
            // Keys appear in first-seen order; for example, UYARI, BILGI, UYARI gives
            // {"UYARI":2,"BILGI":1}.
            s[d] = (s.TryGetPropertyValue(d, out var c) ? c!.GetValue<long>() : 0L) + 1L;
        }
        return s;
    }

    /// <summary>
    /// Returns the distinct sheet numbers holding a site plan, the distinct sheet numbers holding a
    /// roof plan, and the number of floor-plan views left over as storey plans.
    /// </summary>
    public static (List<JsonNode> A, List<JsonNode> C, int K) PlanSiniflari(JsonNode paftalar, JsonNode desenler)
    {
        // Each pattern can be overridden through the matching key of "desenler".
        var va = PaftaPy.Ya(desenler, "vaziyet", PaftaPy.M(VaziyetDesen));
        var ca = PaftaPy.Ya(desenler, "cati", PaftaPy.M(CatiDesen));
        var cd = PaftaPy.Ya(desenler, "catiDislama", PaftaPy.M(CatiDislama));
        var vazs = new List<JsonNode>();
        var catis = new List<JsonNode>();
        int katSayisi = 0;
        foreach (var p in PaftaPy.Gez(paftalar))
        {
            foreach (var f in PaftaPy.Gez(PaftaPy.Al(p, "floorPlanlar")))
            {
                // A view is excluded when its own name or its sheet name matches the fire and
                // life-safety pattern.
                var dislama = Uyar(cd, f) || Uyar(cd, PaftaPy.Al(p, "ad"));
                // A site-plan match is checked first and ignores the exclusion; a roof match is
                // tried only when the site-plan pattern does not match.
                if (Uyar(va, f) || Uyar(va, PaftaPy.Al(p, "ad")))
                {
                    var no = PaftaPy.Al(p, "no");
                    if (!vazs.Any(x => PaftaPy.Esit(x, no))) vazs.Add(no);
                }
                else if (Uyar(ca, f) || Uyar(ca, PaftaPy.Al(p, "ad")))
                {
                    var no = PaftaPy.Al(p, "no");
                    // An excluded roof plan is neither recorded as a roof nor counted as a storey,
                    // because the else-if chain ends here for it. For example, a sheet named
                    // "Yangın Çatı Planı" adds nothing.
                    if (!dislama && !catis.Any(x => PaftaPy.Esit(x, no))) catis.Add(no);
                }
                else if (!dislama) katSayisi++;
            }
        }
        return (vazs, catis, katSayisi);
    }

    // P13
    public static (JsonObject? Ana, JsonObject? Ek) P13(JsonObject g)
    {
        static JsonObject Eksik(string eksik)
        {
            var d = Bulgu("P13", "UYARI");
            d["eksik"] = eksik;
            return d;
        }
        // Runs plan classification on the given sheets, then compares the section and elevation
        // counts with their minimums.
        JsonObject Denetle(IEnumerable<JsonNode> paftalar)
        {
            var (vazs, catis, kat) = PlanSiniflari(PaftaPy.JDizi(paftalar.Select(PaftaPy.K)), PaftaPy.Ya(g, "desenler", new JsonObject()));
            var bulgular = new List<JsonNode>();
            if (vazs.Count == 0) bulgular.Add(Eksik("vaziyet plani"));
            if (kat < 1) bulgular.Add(Eksik("kat plani"));
            if (catis.Count == 0) bulgular.Add(Eksik("cati plani"));
            // The section and elevation counts come from g itself and not from the sheets passed
            // in, so the main run and the "ek" run use the same figures.
            if (PaftaPy.Sayi(PaftaPy.Al(g, "sectionSayisi")) < PaftaPy.Sayi(PaftaPy.Al(g, "enAzKesit")))
                bulgular.Add(Eksik("kesit (" + PaftaPy.YuzdeD(PaftaPy.Al(g, "sectionSayisi")) + " < " + PaftaPy.YuzdeD(PaftaPy.Al(g, "enAzKesit")) + ")"));
            if (PaftaPy.Sayi(PaftaPy.Al(g, "elevationSayisi")) < PaftaPy.Sayi(PaftaPy.Al(g, "enAzGorunus")))
                bulgular.Add(Eksik("gorunus (" + PaftaPy.YuzdeD(PaftaPy.Al(g, "elevationSayisi")) + " < " + PaftaPy.YuzdeD(PaftaPy.Al(g, "enAzGorunus")) + ")"));
            return new JsonObject
            {
                ["bulgular"] = PaftaPy.JDizi(bulgular),
                ["bulunan"] = new JsonObject { ["vaziyet"] = PaftaPy.JDizi(vazs.Select(PaftaPy.K)), ["cati"] = PaftaPy.JDizi(catis.Select(PaftaPy.K)) },
            };
        }
        var ana = Denetle(PaftaPy.Gez(PaftaPy.Al(g, "paftalar")));
        // When "ek" is present, the second run checks the main sheets together with the extra
        // sheets; otherwise Ek is null.
        JsonObject? ek = g.ContainsKey("ek") ? Denetle(PaftaPy.Gez(PaftaPy.Al(g, "paftalar")).Concat(PaftaPy.Gez(PaftaPy.Al(PaftaPy.Al(g, "ek"), "paftalar")))) : null;
        return (ana, ek);
    }

    // P14
    public static JsonObject P14(JsonObject g)
    {
        static double Koord(JsonNode o, string k) => PaftaPy.Sayi(PaftaPy.Al(o, k));
        var antet = PaftaPy.Al(g, "antetKutusu");
        // The tolerance defaults to 0.5, in the same units as the coordinates.
        var tol = PaftaPy.Sayi(PaftaPy.Ya(g, "tolerans", JsonValue.Create(0.5)));
        var vps = PaftaPy.Gez(PaftaPy.Al(g, "viewportlar")).ToList();
        var bulgular = new List<JsonNode>();
        foreach (var vp in vps)
        {
            // A viewport is reported when any edge lies more than the tolerance outside the title
            // block.
            if (Koord(vp, "x0") < Koord(antet, "x0") - tol || Koord(vp, "y0") < Koord(antet, "y0") - tol ||
                Koord(vp, "x1") > Koord(antet, "x1") + tol || Koord(vp, "y1") > Koord(antet, "y1") + tol)
            {
                var d = Bulgu("P14", "UYARI");
                d["ad"] = PaftaPy.K(PaftaPy.Al(vp, "ad")); d["neden"] = "antet kutusu disina tasiyor";
                bulgular.Add(d);
            }
        }
        for (int i = 0; i < vps.Count; i++)
        {
            for (int j = i + 1; j < vps.Count; j++)
            {
                var a = vps[i]; var b = vps[j];
                // The overlap width is the smaller right edge minus the larger left edge; for
                // example, a spans 0 to 10 and b spans 8 to 20, which gives 2. A negative value
                // means no overlap.
                var gen = PaftaPy.Min(Koord(a, "x1"), Koord(b, "x1")) - PaftaPy.Max(Koord(a, "x0"), Koord(b, "x0"));
                var yuk = PaftaPy.Min(Koord(a, "y1"), Koord(b, "y1")) - PaftaPy.Max(Koord(a, "y0"), Koord(b, "y0"));
                // Both overlap dimensions must exceed the tolerance, so edges that only touch, or
                // slight overlaps, are not reported. The check compares every pair once.
                if (gen > tol && yuk > tol)
                {
                    var d = Bulgu("P14", "BILGI");
                    d["adlar"] = PaftaPy.JDizi(new[] { PaftaPy.K(PaftaPy.Al(a, "ad")), PaftaPy.K(PaftaPy.Al(b, "ad")) });
                    d["kesisim"] = new JsonObject { ["gen"] = PaftaPy.R1J(gen), ["yuk"] = PaftaPy.R1J(yuk) };
                    bulgular.Add(d);
                }
            }
        }
        return Bulgular(bulgular);
    }

    /// <summary>
    /// Builds a scale finding from a view's "pafta" and "olcek" fields; P15 and P17 share it.
    /// </summary>
    private static JsonObject PaftaOlcek(string kod, JsonNode v)
    {
        var d = Bulgu(kod, "UYARI");
        d["pafta"] = PaftaPy.K(PaftaPy.Al(v, "pafta")); d["olcek"] = PaftaPy.K(PaftaPy.Al(v, "olcek"));
        return d;
    }

    // P15
    public static JsonObject P15(JsonObject g)
    {
        // A site-plan view is reported when its scale is not in the single "izinli" list.
        return Bulgular(PaftaPy.Gez(PaftaPy.Al(g, "vaziyetGorunusleri"))
            .Where(v => !PaftaPy.Icinde(PaftaPy.Al(v, "olcek"), PaftaPy.Al(g, "izinli")))
            .Select(v => (JsonNode)PaftaOlcek("P15", v))
            .ToList());
    }

    // P16
    public static JsonObject P16(JsonObject g)
    {
        // Levels are compared by their PaftaPy.Anahtar string.
        var paftadakiSeviyeler = new HashSet<string>(PaftaPy.Gez(PaftaPy.Al(g, "paftadakiKatPlanlari")).Select(k => PaftaPy.Anahtar(PaftaPy.Al(k, "seviye"))), StringComparer.Ordinal);
        var benzer = PaftaPy.Gez(PaftaPy.Ya(g, "benzerKatlar", new JsonArray())).ToList();
        var bulgular = new List<JsonNode>();
        foreach (var s in PaftaPy.Gez(PaftaPy.Al(g, "seviyeler")))
        {
            if (paftadakiSeviyeler.Contains(PaftaPy.Anahtar(s))) continue;
            // Collects members of any similar-floor group that contains this level and that do
            // appear on a sheet. The first one found is reported as the representing level, so a
            // BILGI is raised instead of a UYARI.
            var temsil = benzer.Where(grp => PaftaPy.Icinde(s, grp)).SelectMany(PaftaPy.Gez).Where(t => paftadakiSeviyeler.Contains(PaftaPy.Anahtar(t))).ToList();
            if (temsil.Count > 0)
            {
                var d = Bulgu("P16", "BILGI"); d["seviyeAdi"] = PaftaPy.K(s); d["temsilEden"] = PaftaPy.K(temsil[0]);
                bulgular.Add(d);
            }
            else
            {
                var d = Bulgu("P16", "UYARI"); d["seviyeAdi"] = PaftaPy.K(s);
                bulgular.Add(d);
            }
        }
        return Bulgular(bulgular);
    }

    // P17
    public static JsonObject P17(JsonObject g)
    {
        // Unlike P15, the allowed scales are looked up per view, under "izinli" keyed by the
        // view's "tur" text.
        return Bulgular(PaftaPy.Gez(PaftaPy.Al(g, "elektrikGorunusleri"))
            .Where(v => !PaftaPy.Icinde(PaftaPy.Al(v, "olcek"), PaftaPy.Al(PaftaPy.Al(g, "izinli"), PaftaPy.Metin(PaftaPy.Al(v, "tur")))))
            .Select(v => (JsonNode)PaftaOlcek("P17", v))
            .ToList());
    }

    // P18
    public static JsonObject P18(JsonObject g)
    {
        double tol = PaftaPy.Sayi(PaftaPy.Al(g, "tolerans"));
        var taban = PaftaPy.Gez(PaftaPy.Al(g, "taban")).ToList();
        bool KatMi(JsonNode xn)
        {
            // A size fits when it lies within the tolerance of k times some base size, for some k
            // of 1 or more.
            var x = PaftaPy.PSayi(xn);
            foreach (var th in taban)
            {
                var t = PaftaPy.PSayi(th);
                // The candidates run k from 1 up to the truncated TabanBol quotient plus one. For
                // example, width 420 with base 210 gives a quotient of 2, so k runs 1 to 3, and k
                // = 2 matches exactly. The checked conversion throws OverflowException when the
                // quotient does not fit in a long.
                long max = checked((long)Math.Truncate(PaftaPy.TabanBol(x, t).Deger) + 2);
                for (long k = 1; k < max; k++)
                    if (Math.Abs(x.Deger - k * t.Deger) <= tol + 1e-9) return true;
            }
            return false;
        }
        bool AntetUygun(JsonNode antet) => KatMi(PaftaPy.Al(antet, "gen")) && KatMi(PaftaPy.Al(antet, "yuk"));
        var antetler = PaftaPy.Gez(PaftaPy.Al(g, "antetler")).ToList();
        // Holds one boolean per title block, in input order; it is returned as "a4Kati" alongside
        // the findings for the blocks that fail.
        var y = antetler.Select(AntetUygun).ToList();
        var sorunlu = antetler.Zip(y).Where(x => !x.Second)
            .Select(x => { var d = Bulgu("P18", "BILGI"); d["antet"] = PaftaPy.K(PaftaPy.Al(x.First, "ad")); return (JsonNode)d; }).ToList();
        return new JsonObject { ["a4Kati"] = PaftaPy.JDizi(y.Select(x => (JsonNode)JsonValue.Create(x))), ["bulgular"] = PaftaPy.JDizi(sorunlu) };
    }

    // P19
    public static JsonObject P19(JsonObject g)
    {
        // The view types can be overridden through "turler"; by default they are the AnaTurler.
        var turler = PaftaPy.Ya(g, "turler", PaftaPy.JMetinler(AnaTurler));
        var gruplar = new SiraliSozluk<List<JsonNode>>();
        foreach (var v in PaftaPy.Gez(PaftaPy.Al(g, "viewportlar")))
        {
            var l = gruplar.Al(PaftaPy.Al(v, "pafta"), () => new List<JsonNode>());
            // A group is created for every viewport's sheet, but only main-type views with a
            // nonzero scale add to it.
            if (PaftaPy.Icinde(PaftaPy.Al(v, "tur"), turler) && !PaftaPy.Esit(PaftaPy.Al(v, "olcek"), JsonValue.Create(0)))
                KumeyeEkle(l, PaftaPy.Al(v, "olcek"));
        }
        return Bulgular(gruplar.Ogeler.Where(x => x.Item2.Count > 1).Select(x =>
        {
            var d = Bulgu("P19", "UYARI"); d["pafta"] = PaftaPy.K(x.Item1); d["olcekler"] = SayiSirali(x.Item2);
            return (JsonNode)d;
        }).ToList());
    }

    /// <summary>
    /// Treats the ASCII stage code "OP" as "ÖP".
    /// </summary>
    public static string AsamaEsi(string a) => a == "OP" ? "ÖP" : a;

    // P20
    public static JsonObject P20(JsonObject g)
    {
        var asama = PaftaPy.Al(g, "asama");
        // An array or object stage throws InvalidCastException; any other non-string stage becomes
        // "".
        string asamaKodu = asama switch { JsonArray or JsonObject => throw new InvalidCastException("asama hashable degil"), _ => (PaftaPy.MetinMi(asama, out var m) ? AsamaEsi(m) : "") };
        // A non-string or unknown stage is reported as not applied, with no findings.
        if (!PaftaPy.MetinMi(asama, out var asamaMetin) || !EvreOlcek.TryGetValue(asamaKodu, out var olc))
            return new JsonObject { ["durum"] = "UYGULANMADI", ["bulgular"] = new JsonArray() };
        var evre = olc;
        var sev = EvreSeviye[asamaKodu];
        var gruplar = new SiraliSozluk<List<JsonNode>>();
        foreach (var v in PaftaPy.Gez(PaftaPy.Al(g, "viewportlar")))
        {
            var l = gruplar.Al(PaftaPy.Al(v, "pafta"), () => new List<JsonNode>());
            if (!PaftaPy.Icinde(PaftaPy.Al(v, "tur"), AnaTurler)) continue;
            if (PaftaPy.Esit(PaftaPy.Al(v, "olcek"), JsonValue.Create(0))) continue;
            // Site-plan views are skipped when either the view name or the sheet name matches,
            // since P15 covers their scales.
            if (Uyar(VaziyetDesen, PaftaPy.Ya(v, "ad", PaftaPy.M(""))) || Uyar(VaziyetDesen, PaftaPy.Ya(v, "paftaAdi", PaftaPy.M(""))))
                continue;
            var ol = PaftaPy.Al(v, "olcek");
            var pd = PaftaPy.Sayi(ol);
            // The scale is read as a double and compared with the stage's long denominators.
            if (evre.Any(z => z == pd)) continue;
            bool detay = asamaKodu is "FP" or "ÖP" or "KP" or "UP";
            // In the FP, ÖP, KP and UP stages, a detail scale finer than the stage's finest scale
            // is tolerated. For example, at KP with [100, 50], scale 20 is below 50 and is in
            // DetayOlcek, so it is skipped, while 200 is reported. At SD, scale 50 is reported.
            if (detay && pd < evre.Min() && DetayOlcek.Any(z => z == pd)) continue;
            KumeyeEkle(l, ol);
        }
        // Any sheet with even one off-stage scale is reported, at the severity EvreSeviye gives
        // for the stage.
        return Bulgular(gruplar.Ogeler.Where(x => x.Item2.Count > 0).Select(x =>
        {
            var d = Bulgu("P20", sev); d["pafta"] = PaftaPy.K(x.Item1); d["olcekler"] = SayiSirali(x.Item2);
            return (JsonNode)d;
        }).ToList());
    }

    // P21
    public static JsonObject P21(JsonObject g)
    {
        var asama = PaftaPy.Al(g, "asama");
        // Applies the same input rules as P20: an array or object stage throws, and "OP" is read
        // as "ÖP". Only ÖP, KP and UP are checked.
        if (asama is JsonArray or JsonObject) throw new InvalidCastException("asama hashable degil");
        if (PaftaPy.MetinMi(asama, out var am) && am == "OP") asama = JsonValue.Create("ÖP")!;
        if (!PaftaPy.Icinde(asama, new[] { "ÖP", "KP", "UP" }))
            return new JsonObject { ["durum"] = "UYGULANMADI", ["bulgular"] = new JsonArray() };
        var (vazs, catis, katSayisi) = PlanSiniflari(PaftaPy.Al(g, "paftalar"), PaftaPy.Ya(g, "desenler", new JsonObject()));
        // The UP stage selects the 14.5 clause references and the per-block section rule; the
        // other stages use the 14.3 references.
        bool uzun = PaftaPy.Esit(asama, "UP");
        var bulgular = new List<JsonNode>();
        JsonObject EksikBulgu(string sev, string eksik, string madde)
        {
            var d = Bulgu("P21", sev); d["eksik"] = eksik; d["madde"] = madde; return d;
        }
        if (vazs.Count == 0) bulgular.Add(EksikBulgu("UYARI", "vaziyet plani", "MO 3/2; " + (uzun ? "14.5.1" : "14.3.1")));
        if (katSayisi < 1) bulgular.Add(EksikBulgu("UYARI", "kat plani", uzun ? "MO 14.5.3" : "MO 14.3.3"));
        if (catis.Count == 0) bulgular.Add(EksikBulgu("UYARI", "cati plani", uzun ? "MO 14.5.3" : "MO 14.3.3"));
        var blokBilgi = PaftaPy.Ya(g, "bloklar", null);
        // With no truthy "bloklar", a single empty-named block is assumed, so the count is 1.
        var bloklar = PaftaPy.Dogru(blokBilgi) ? PaftaPy.Gez(blokBilgi).ToList() : new List<JsonNode> { PaftaPy.M("") };
        var kesitler = PaftaPy.Gez(PaftaPy.Al(g, "kesitler")).ToList();
        // Only at UP with several blocks does each block need two sections whose "blok" equals it.
        // For example, blocks A and B with sections A, A, B give "kesit blok B (1 < 2)". In every
        // other case, the total number of sections must reach 2.
        if (uzun && bloklar.Count > 1)
            foreach (var bl in bloklar)
            {
                int n = kesitler.Count(k => PaftaPy.Esit(PaftaPy.Ya(k, "blok", null), bl));
                if (n < 2) bulgular.Add(EksikBulgu("UYARI", "kesit blok " + PaftaPy.Str(bl) + " (" + n + " < 2)", "MO 14.5.4"));
            }
        else if (kesitler.Count < 2)
            bulgular.Add(EksikBulgu("UYARI", "kesit (" + kesitler.Count + " < 2)", uzun ? "MO 14.5.4" : "MO 14.3.4"));
        var gorunus = PaftaPy.Al(g, "elevationSayisi");
        var mGor = uzun ? "MO 14.5.3 (gorunusler)" : "MO 14.3.5";
        // Missing elevations are a UYARI. Fewer than four elevations are a BILGI, and only for a
        // single-block project.
        if (PaftaPy.Sayi(gorunus) < 1d) bulgular.Add(EksikBulgu("UYARI", "gorunus (0 < 1)", mGor));
        else if (bloklar.Count == 1 && PaftaPy.Sayi(gorunus) < 4d)
            bulgular.Add(EksikBulgu("BILGI", "gorunus (" + PaftaPy.YuzdeD(gorunus) + " < 4)", mGor));
        return new JsonObject { ["durum"] = "UYGULANDI", ["bulgular"] = PaftaPy.JDizi(bulgular) };
    }
}
