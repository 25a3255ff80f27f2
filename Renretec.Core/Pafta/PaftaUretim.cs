using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Renretec.Core.Pafta;

/// <summary>
/// Pafta üretim çekirdeği: numara önerisi, sunuş sırası, raf yerleşimi, ölçek seçimi, antet
/// alanları, pafta listesi ve revizyon planı. Callers run it inside PaftaArac.Koru, so input of
/// the wrong shape throws here and is turned into a characterized error there.
/// </summary>
public static class PaftaUretim
{
    /// <summary>
    /// Standard scale denominators: the union of the MO Md. 9 phase scales and the site and
    /// electrical scale tables, ascending (1, 2, 5, 10, 20, 50, 100, 200, 500, 1000).
    /// </summary>
    public static readonly long[] OlcekDizisi = PaftaDenetim.EvreOlcek.Values.SelectMany(x => x)
        .Concat(PaftaModeli.VaziyetIzinli).Concat(PaftaModeli.ElektrikKatPlani).Concat(PaftaModeli.ElektrikVaziyet)
        .Distinct().OrderBy(x => x).ToArray();

    // MO Md. 3 sunuş sırası (araç şemasındaki kategori sırası).
    private static readonly string[] SunusSirasi =
        ["genel", "vaziyet", "yerlesim", "plan", "tavan", "kesit", "gorunus", "sistemDetayi", "mahalListesi",
         "otopark", "teknik", "diger"];

    // MO Md. 8 grup harfleri (Ğ ve Ş yok).
    private const string GrupHarfleri = "ABCÇDEFGHIİJKLMNOÖPRSTUÜVYZ";

    private static readonly string[] TarihBicimleri = ["dd.MM.yyyy", "yyyy-MM-dd"];

    private static readonly Regex SiraRe = new(@"\{sira:(\d)\}", RegexOptions.CultureInvariant);

    /// <summary>
    /// Karşılaştırma biçimi: büyük harf; '-', '.' ve boşluk yok sayılır, so 'A-101', 'a.101' and
    /// 'A101' are one number. Null gives "".
    /// </summary>
    public static string NormNo(string? no)
    {
        var b = new StringBuilder();
        foreach (var c in PaftaPy.Buyuk(no ?? ""))
            if (c is not ('-' or '.') && !PaftaPy.BoslukMu(c)) b.Append(c);
        return b.ToString();
    }

    /// <summary>
    /// Valid only for a string holding a real calendar day as GG.AA.YYYY or YYYY-AA-GG; null, ""
    /// and non-strings are not valid.
    /// </summary>
    public static bool TarihGecerli(JsonNode? tarih)
        => PaftaPy.MetinMi(tarih, out var s)
           && DateTime.TryParseExact(s, TarihBicimleri, CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

    // ---- numarala / sunus ----

    /// <summary>
    /// One number per request, in request order. A request may carry its own asama, bicim, onek
    /// and grup; {sira:n} takes the first free sequence from 1, skipping numbers already taken
    /// (in mevcut or given earlier in this call), compared by NormNo.
    /// </summary>
    public static JsonObject Numarala(JsonObject g)
    {
        var bicim = PaftaPy.Metin(PaftaPy.Al(g, "bicim"));
        var asama = PaftaPy.Metin(PaftaPy.Ya(g, "asama", PaftaPy.M(PaftaArac.VarsayilanAsama)));
        var dolu = DoluNolar(g);
        var numaralar = new JsonArray();
        var istekler = PaftaPy.Gez(PaftaPy.Al(g, "istekler")).Select(PaftaPy.Nesne).ToList();
        for (var i = 0; i < istekler.Count; i++)
        {
            var q = istekler[i];
            numaralar.Add(SiradakiNo(Secenek(q, "bicim") ?? bicim, Secenek(q, "asama") ?? asama,
                Secenek(q, "onek") ?? "", Secenek(q, "grup") ?? "", dolu, $"girdi.istekler[{i}].asama"));
        }
        return new JsonObject { ["numaralar"] = numaralar };
    }

    /// <summary>
    /// Sheets in MO Md. 3 order (category, then kot upwards, then group letter, then input order),
    /// numbered '{asama}-{sira:2}'; system details take '{asama}-{grup}-{sira:2}', counted per group.
    /// </summary>
    public static JsonObject Sunus(JsonObject g)
    {
        var asama = PaftaPy.Metin(PaftaPy.Ya(g, "asama", PaftaPy.M(PaftaArac.VarsayilanAsama)));
        var dolu = DoluNolar(g);
        var sirali = PaftaPy.Gez(PaftaPy.Al(g, "paftalar")).Select(PaftaPy.Nesne)
            .Select(p => (p, i: Array.IndexOf(SunusSirasi, PaftaPy.Metin(PaftaPy.Al(p, "kategori")))))
            .Select(x => x.i >= 0 ? x : throw new ArgumentException(
                $"kategori '{PaftaPy.Metin(x.p["kategori"])}' gecersiz; su degerlerden biri olmali: {string.Join(", ", SunusSirasi)}."))
            .ToList()
            .OrderBy(x => x.i)
            .ThenBy(x => x.p["kot"] is { } k ? PaftaPy.Sayi(k) : double.PositiveInfinity)
            .ThenBy(x => GrupSirasi(Secenek(x.p, "grup") ?? ""))
            .ThenBy(x => Secenek(x.p, "grup") ?? "", StringComparer.Ordinal)
            .Select(x => x.p).ToList();
        var sonuc = new JsonArray();
        foreach (var p in sirali)
        {
            var grup = PaftaPy.Esit(p["kategori"], "sistemDetayi") ? Secenek(p, "grup") ?? "" : "";
            var o = (JsonObject)p.DeepClone();
            o["no"] = SiradakiNo(grup.Length > 0 ? "{asama}-{grup}-{sira:2}" : "{asama}-{sira:2}", asama, "", grup,
                dolu, "girdi.asama");
            sonuc.Add(o);
        }
        return new JsonObject { ["paftalar"] = sonuc };
    }

    private static string? Secenek(JsonObject q, string k) => q[k] is null ? null : PaftaPy.Metin(q[k]);

    private static HashSet<string> DoluNolar(JsonObject g)
        => PaftaPy.Gez(PaftaPy.Ya(g, "mevcut", new JsonArray())).Select(n => NormNo(PaftaPy.Metin(n)))
            .ToHashSet(StringComparer.Ordinal);

    private static string SiradakiNo(string bicim, string asama, string onek, string grup, HashSet<string> dolu,
        string yer)
    {
        asama = PaftaDenetim.AsamaEsi(asama);
        if (bicim.Contains("{asama}", StringComparison.Ordinal)) PaftaArac.AsamaDenetle(asama, yer);
        // An empty field drops together with the '-' after it: '{onek}-{asama}-{sira:2}' with no
        // prefix gives 'UP-01', not '-UP-01'.
        foreach (var (ad, deger) in new[] { ("asama", asama), ("onek", onek), ("grup", grup) })
            bicim = deger.Length == 0
                ? bicim.Replace("{" + ad + "}-", "").Replace("{" + ad + "}", "")
                : bicim.Replace("{" + ad + "}", deger);
        // Without {sira:n} every try would give the same number and the search would not end.
        if (!SiraRe.IsMatch(bicim)) throw new ArgumentException($"bicim '{bicim}' {{sira:n}} icermeli.");
        for (var sira = 1L; ; sira++)
        {
            var no = SiraRe.Replace(bicim, m => sira.ToString("D" + m.Groups[1].Value, CultureInfo.InvariantCulture));
            if (dolu.Add(NormNo(no))) return no;
        }
    }

    // Grup harfi MO sırasıyla; harfsiz önce, listede olmayan harf Z'den sonra.
    private static int GrupSirasi(string grup)
        => grup.Length == 0 ? -1 : GrupHarfleri.IndexOf(grup, StringComparison.Ordinal) is >= 0 and var i && grup.Length == 1
            ? i : GrupHarfleri.Length;

    // ---- yerlestir / olcek ----

    /// <summary>
    /// Usable area of the sheet: the title-block box (corners in any order) less the margins, less
    /// the title-block band on its side. For A1 (841 x 594) with the fixed rule it is x 20..651,
    /// y 10..584. An area too small stays as it is (x1 &lt;= x0); nothing fits in it then.
    /// </summary>
    public static (double X0, double Y0, double X1, double Y1) Kullanilabilir(JsonObject g)
    {
        static double S(JsonNode o, string k) => PaftaPy.Sayi(PaftaPy.Al(o, k));
        var k = PaftaPy.Al(g, "antetKutusu");
        var kenar = PaftaPy.Al(g, "kenar");
        var bant = PaftaPy.Al(g, "antetBandi");
        double x0 = Math.Min(S(k, "x0"), S(k, "x1")) + S(kenar, "sol"), x1 = Math.Max(S(k, "x0"), S(k, "x1")) - S(kenar, "sag");
        double y0 = Math.Min(S(k, "y0"), S(k, "y1")) + S(kenar, "alt"), y1 = Math.Max(S(k, "y0"), S(k, "y1")) - S(kenar, "ust");
        var gen = S(bant, "genislik");
        switch (PaftaPy.Metin(PaftaPy.Al(bant, "taraf")))
        {
            case "sag": x1 -= gen; break;
            case "sol": x0 += gen; break;
            case "alt": y0 += gen; break;
            case "ust": y1 -= gen; break;
            default: throw new ArgumentException("antetBandi.taraf sag, sol, alt ya da ust olmali.");
        }
        return (x0, y0, x1, y1);
    }

    /// <summary>
    /// Raf yerleşimi (pafta.md §2): views go in input order left to right from the top-left of
    /// the usable area, aralik apart; a view that does not fit in the row opens a new row under
    /// the tallest view of the row. Each slot is the view plus its title band (baslik.yuk, below
    /// it for hiza alt, above for ust); the centre given is the view's, without the band. When the
    /// sheet is full, bol moves on to the next sheet, otherwise the rest are left out. A view that
    /// does not fit even alone is left out and gets the next coarser scale that fits (from dizi,
    /// within ustSinir). durum: YERLESTI (one sheet), BOLUNDU (several), SIGMADI (any left out,
    /// with neden). The self-check writes to notlar, labelled with no, any slot outside the area
    /// or overlapping another.
    /// </summary>
    public static JsonObject Yerlestir(JsonObject g, List<string> notlar, string? no)
    {
        var (x0, y0, x1, y1) = Kullanilabilir(g);
        var aralik = PaftaPy.Sayi(PaftaPy.Al(g, "aralik"));
        var baslik = PaftaPy.Al(g, "baslik");
        var baslikYuk = PaftaPy.Sayi(PaftaPy.Al(baslik, "yuk"));
        var ustte = PaftaPy.Esit(PaftaPy.Ya(baslik, "hiza", PaftaPy.M("alt")), "ust");
        var bol = PaftaPy.Dogru(g["bol"]);
        var dizi = Dizi(g);
        double? ust = g["ustSinir"] is { } u ? PaftaPy.Sayi(u) : null;
        var merkezler = new JsonArray();
        var olcek = new JsonArray();
        var buyuk = new List<string>();
        var yersiz = new List<string>();
        var kutular = new List<(int Pafta, double X0, double Y0, double X1, double Y1)>();
        int pafta = 1;
        double x = x0, tavan = y1, rafYuk = 0;
        foreach (var v in PaftaPy.Gez(PaftaPy.Al(g, "gorunusler")))
        {
            var id = PaftaPy.Al(v, "id");
            double gen = PaftaPy.Sayi(PaftaPy.Al(v, "gen")), yuk = PaftaPy.Sayi(PaftaPy.Al(v, "yuk")), h = yuk + baslikYuk;
            if (!(gen > 0) || !(yuk > 0)) throw new ArgumentException($"gorunus {PaftaPy.Str(id)}: gen ve yuk pozitif olmali.");
            if (gen > x1 - x0 || h > y1 - y0)
            {
                buyuk.Add(PaftaPy.Str(id));
                var payda = v["payda"] is { } pn ? PaftaPy.Sayi(pn) : (double?)null;
                var oneri = payda is { } pd
                    ? Sigan(gen * pd, yuk * pd, x1 - x0, y1 - y0 - baslikYuk, dizi.Where(d => d > pd && (ust is null || d <= ust)))
                    : null;
                olcek.Add(new JsonObject { ["id"] = id.DeepClone(), ["payda"] = v["payda"]?.DeepClone(), ["oneri"] = Payda(oneri) });
                continue;
            }
            if (yersiz.Count > 0) { yersiz.Add(PaftaPy.Str(id)); continue; }
            if (x > x0 && x + gen > x1) { tavan -= rafYuk + aralik; x = x0; rafYuk = 0; }
            if (tavan - h < y0)
            {
                if (!bol) { yersiz.Add(PaftaPy.Str(id)); continue; }
                pafta++; x = x0; tavan = y1; rafYuk = 0;
            }
            kutular.Add((pafta, x, tavan - h, x + gen, tavan));
            merkezler.Add(new JsonObject
            {
                ["id"] = id.DeepClone(), ["pafta"] = pafta,
                ["cx"] = PaftaPy.R1J(x + gen / 2), ["cy"] = PaftaPy.R1J((ustte ? tavan - baslikYuk : tavan) - yuk / 2),
            });
            x += gen + aralik;
            rafYuk = Math.Max(rafYuk, h);
        }
        // Öz-sınama.
        const double e = 1e-6;
        for (var i = 0; i < kutular.Count; i++)
        {
            var a = kutular[i];
            if (a.X0 < x0 - e || a.Y0 < y0 - e || a.X1 > x1 + e || a.Y1 > y1 + e)
                notlar.Add($"{no}: pafta {a.Pafta} kutu {i + 1} kullanilabilir alan disinda.");
            for (var j = i + 1; j < kutular.Count; j++)
            {
                var b = kutular[j];
                if (a.Pafta == b.Pafta && Math.Min(a.X1, b.X1) - Math.Max(a.X0, b.X0) > e && Math.Min(a.Y1, b.Y1) - Math.Max(a.Y0, b.Y0) > e)
                    notlar.Add($"{no}: pafta {a.Pafta} kutu {i + 1} ile {j + 1} cakisiyor.");
            }
        }
        var sonuc = new JsonObject
        {
            ["durum"] = buyuk.Count + yersiz.Count > 0 ? "SIGMADI" : pafta > 1 ? "BOLUNDU" : "YERLESTI",
            ["paftaSayisi"] = pafta,
            ["alan"] = new JsonObject { ["x0"] = PaftaPy.R1J(x0), ["y0"] = PaftaPy.R1J(y0), ["x1"] = PaftaPy.R1J(x1), ["y1"] = PaftaPy.R1J(y1) },
            ["merkezler"] = merkezler,
        };
        var neden = new List<string>();
        if (buyuk.Count > 0) neden.Add("tek basina kullanilabilir alana sigmayan gorunus: " + string.Join(", ", buyuk.Take(10)));
        if (yersiz.Count > 0) neden.Add("paftada yer kalmadi (bol verilmedi): " + string.Join(", ", yersiz.Take(10)));
        if (neden.Count > 0) sonuc["neden"] = string.Join("; ", neden);
        if (olcek.Count > 0) sonuc["olcekOnerisi"] = olcek;
        return sonuc;
    }

    /// <summary>
    /// The scale at which the view's model size fits the area. Candidates are tercih and the
    /// coarser scales of dizi: a more detailed scale than tercih is never chosen. durum: TERCIH,
    /// KABA (a coarser one), SIGMADI (none fits, or only past ustSinir; olcek null, with neden).
    /// </summary>
    public static JsonObject OlcekSec(JsonObject g)
    {
        static double S(JsonNode o, string k) => PaftaPy.Sayi(PaftaPy.Al(o, k));
        var model = PaftaPy.Al(g, "model");
        var alan = PaftaPy.Al(g, "alan");
        var tercih = PaftaPy.Sayi(PaftaPy.Al(g, "tercih"));
        double? ust = g["ustSinir"] is { } u ? PaftaPy.Sayi(u) : null;
        var p = Sigan(S(model, "gen"), S(model, "yuk"), S(alan, "gen"), S(alan, "yuk"),
            Dizi(g).Where(d => d > tercih).Prepend(tercih));
        if (p is { } s && (ust is null || s <= ust))
            return new JsonObject
            {
                ["durum"] = s == tercih ? "TERCIH" : "KABA",
                ["olcek"] = Payda(s),
                ["kagit"] = new JsonObject { ["gen"] = PaftaPy.R1J(S(model, "gen") / s), ["yuk"] = PaftaPy.R1J(S(model, "yuk") / s) },
            };
        return new JsonObject
        {
            ["durum"] = "SIGMADI",
            ["olcek"] = null,
            ["neden"] = p is null
                ? "tercih ve dizideki daha kaba olceklerin hicbirinde sigmiyor."
                : $"1/{Payda(p)} ile sigar, ama ust sinir 1/{Payda(ust)}.",
        };
    }

    private static List<double> Dizi(JsonObject g)
        => g["dizi"] is JsonArray d ? d.Select(PaftaPy.Sayi).OrderBy(x => x).ToList() : OlcekDizisi.Select(x => (double)x).ToList();

    private static double? Sigan(double mg, double my, double ag, double ay, IEnumerable<double> adaylar)
        => adaylar.Cast<double?>().FirstOrDefault(p => mg / p <= ag + 1e-9 && my / p <= ay + 1e-9);

    // Tam payda tam sayı olarak yazılır (100.0 → 100).
    private static JsonNode? Payda(double? p)
        => p is not { } v ? null : v == Math.Floor(v) && Math.Abs(v) < 9.2e18 ? JsonValue.Create((long)v) : JsonValue.Create(v);

    // ---- antet / liste / revizyon ----

    /// <summary>
    /// Which title-block values are written and which are skipped. A field counts as empty when its
    /// current value (trimmed) is one of sablonDegerleri (Revit's placeholders, "?" or ""). A
    /// value is skipped when it is empty, when a date is not valid (TarihGecerli), or when the
    /// field is already filled and uzerineYaz is false. eksik lists the known fields still empty
    /// once the writes are done.
    /// </summary>
    public static JsonObject Antet(JsonObject g)
    {
        var mevcut = PaftaPy.Nesne(PaftaPy.Al(g, "mevcut"));
        var sablon = PaftaPy.Gez(PaftaPy.Al(g, "sablonDegerleri")).Select(PaftaPy.Metin).ToHashSet(StringComparer.Ordinal);
        var uzerine = PaftaPy.Dogru(g["uzerineYaz"]);
        var alanlar = PaftaPy.Gez(PaftaPy.Al(g, "alanlar"))
            .Select(a => (Anahtar: PaftaPy.Metin(PaftaPy.Al(a, "anahtar")), Parametre: PaftaPy.Metin(PaftaPy.Al(a, "parametre"))))
            .ToList();
        string Simdi(string parametre) => mevcut[parametre] is { } n ? PaftaPy.Metin(n) : "";
        bool Bos(string s) => sablon.Contains(PaftaPy.Kirp(s));
        var bos = alanlar.Where(a => Bos(Simdi(a.Parametre))).Select(a => a.Anahtar).ToHashSet(StringComparer.Ordinal);
        var yaz = new JsonArray();
        var atla = new JsonArray();
        foreach (var (anahtar, deger) in PaftaPy.Nesne(PaftaPy.Al(g, "degerler")))
        {
            // Listede olmayan anahtar parametre adı sayılır.
            var parametre = alanlar.FirstOrDefault(a => a.Anahtar == anahtar).Parametre ?? anahtar;
            var simdi = Simdi(parametre);
            var neden =
                deger is null || Bos(PaftaPy.Metin(deger)) ? "deger bos" :
                parametre == "SHEET_ISSUE_DATE" && !TarihGecerli(deger) ? "tarih gecerli bicimde degil (GG.AA.YYYY ya da YYYY-AA-GG)" :
                !Bos(simdi) && !uzerine ? "alan dolu (uzerineYaz false)" : null;
            var o = new JsonObject { ["anahtar"] = anahtar, ["parametre"] = parametre, ["mevcut"] = simdi, ["deger"] = deger?.DeepClone() };
            if (neden is null) { yaz.Add(o); bos.Remove(anahtar); }
            else { o["neden"] = neden; atla.Add(o); }
        }
        return new JsonObject
        {
            ["yazilacak"] = yaz, ["atlanacak"] = atla,
            ["eksik"] = PaftaPy.JMetinler(alanlar.Select(a => a.Anahtar).Where(bos.Contains)),
        };
    }

    /// <summary>
    /// Pafta listesi sırası: discipline prefix in disiplinSirasi order (others after it, by name;
    /// a TR number without a prefix is architectural, 'A'), then phase, then MO group letter, then
    /// the number's value. A prefix starting with a non-ASCII letter counts as empty.
    /// </summary>
    public static JsonObject Liste(JsonObject g)
    {
        var ds = PaftaPy.Gez(PaftaPy.Al(g, "disiplinSirasi")).Select(PaftaPy.Metin).ToList();
        var sirali = PaftaPy.Gez(PaftaPy.Al(g, "paftalar")).Select(PaftaPy.Metin).Select(no =>
            {
                var m = PaftaModeli.TrNumara.Match(PaftaPy.NdAscii(PaftaPy.Buyuk(no)));
                var onek = m.Success ? (m.Groups[1].Success ? m.Groups[1].Value : "A") : PaftaSonda.Onek(no);
                var sayi = m.Success ? m.Groups[4].Value : Regex.Match(no[onek.Length..], @"\d+").Value;
                return (No: no, Onek: onek, D: ds.IndexOf(onek) is >= 0 and var i ? i : ds.Count,
                    Evre: m.Success ? Array.IndexOf(PaftaArac.Asamalar, PaftaDenetim.AsamaEsi(m.Groups[2].Value)) : -1,
                    Grup: m.Success ? m.Groups[3].Value : "",
                    Sayi: sayi.Length > 0 ? PaftaPy.RakamDegeri(sayi) : -1);
            })
            .OrderBy(x => x.D).ThenBy(x => x.Onek, StringComparer.Ordinal).ThenBy(x => x.Evre)
            .ThenBy(x => GrupSirasi(x.Grup)).ThenBy(x => x.Grup, StringComparer.Ordinal)
            .ThenBy(x => x.Sayi).ThenBy(x => x.No, StringComparer.Ordinal)
            .Select(x => x.No);
        return new JsonObject { ["paftalar"] = PaftaPy.JMetinler(sirali) };
    }

    /// <summary>
    /// tarihler: the validity of each date. istek: the plan of a new revision after the last
    /// sequence; an unissued revision with the same description and date is reused instead.
    /// </summary>
    public static JsonObject Revizyon(JsonObject g)
    {
        if (g["tarihler"] is { } tl)
            return new JsonObject
            {
                ["tarihler"] = PaftaPy.JDizi(PaftaPy.Gez(tl).Select(t => (JsonNode)new JsonObject
                    { ["tarih"] = t.DeepClone(), ["gecerli"] = TarihGecerli(t) })),
            };
        var istek = PaftaPy.Al(g, "istek");
        var aciklama = PaftaPy.Metin(PaftaPy.Al(istek, "aciklama"));
        var tarih = PaftaPy.Al(istek, "tarih");
        var mevcut = PaftaPy.Gez(PaftaPy.Ya(g, "mevcut", new JsonArray())).Select(PaftaPy.Nesne).ToList();
        var ayni = mevcut.FirstOrDefault(r => !PaftaPy.Dogru(r["yayinlandi"])
            && PaftaPy.Esit(r["aciklama"], aciklama) && PaftaPy.Esit(r["tarih"], tarih));
        return new JsonObject
        {
            ["durum"] = ayni is null ? "YENI" : "MEVCUT",
            ["revizyon"] = ayni?.DeepClone() ?? new JsonObject
            {
                ["sira"] = mevcut.Count == 0 ? 1 : mevcut.Max(r => PaftaPy.Tam(PaftaPy.Al(r, "sira"))) + 1,
                ["aciklama"] = aciklama, ["tarih"] = tarih?.DeepClone(), ["yayinlandi"] = false,
            },
            ["tarihGecerli"] = TarihGecerli(tarih),
            ["paftalar"] = PaftaPy.JMetinler(PaftaPy.Gez(PaftaPy.Ya(istek, "paftalar", new JsonArray())).Select(PaftaPy.Metin)),
        };
    }
}
