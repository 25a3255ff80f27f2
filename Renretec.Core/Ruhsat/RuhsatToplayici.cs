/*
 * Runs each registered regulation check against its raw measurement text and turns the results
 * into finding rows, unmeasurable-item records, lists of codes that were not run, and notes. Topla
 * walks the Denetimler table in order. For each code with raw input it parses the measures, runs
 * the per-measure and group rule requests, and scans the passed and extra lines for unmeasured
 * text. It then adds the evaluator's own BULGU lines that no earlier row of that code already
 * covers. The local functions share the current kod, the cloned building object and the
 * accumulating lists. A final pass makes repeated bulguIds distinct before the run object is
 * built.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Renretec.Core.Bulgu;
using Renretec.Core.Yonetmelik;
using Renretec.Core.Yonetmelik.Denetimler;
using static Renretec.Core.Yonetmelik.DenetimKurali;

namespace Renretec.Core.Ruhsat;

/// <summary>
/// Yönetmelik denetimlerini koşar ve ham ölçü satırlarını (kural denetimi,
/// ölçülemedi satırları, değerlendiricinin kendi bulguları) bulgu satırlarına çevirir.
/// </summary>
public static class RuhsatToplayici
{
    /// <summary>
    /// Degerlendir returns multi-line text, and only its lines starting with "BULGU|" are used.
    /// EkBulgu is consulted only when EkDisa is true, and only its unmeasured lines are kept.
    /// GrupKurallari sees all measures of the code at once. OlculemediKurallar maps a pattern
    /// matched against an unmeasured reason to extra rule ids.
    /// </summary>
    public sealed record Denetim(
        string Kod,
        Func<string, JsonObject, string> Degerlendir,
        Func<DenetimKurali.Olcu, JsonObject, IEnumerable<DenetimKurali.KuralIstegi>> Kurallar,
        Func<DenetimKurali.Olcu, IEnumerable<string>>? EkBulgu = null,
        bool EkDisa = false,
        Func<List<DenetimKurali.Olcu>, JsonObject, IEnumerable<DenetimKurali.KuralIstegi>>? GrupKurallari = null,
        IReadOnlyList<(Regex Desen, string[] Idler)>? OlculemediKurallar = null);

    /// <summary>
    /// Array order is both the run order and the order of Kodlar. Only D18 and D21 set EkDisa, and
    /// only D23 and D26 supply group rules.
    /// </summary>
    public static readonly IReadOnlyList<Denetim> Denetimler = new[]
    {
        new Denetim("D17", D17_Merdiven.Degerlendir, D17_Merdiven.Kurallar),
        new Denetim("D18", D18_Kapi.Degerlendir, D18_Kapi.Kurallar, D18_Kapi.EkBulgu, true, null, D18_Kapi.OlculemediKurallar),
        new Denetim("D19", D19_Korkuluk.Degerlendir, D19_Korkuluk.Kurallar, D19_Korkuluk.EkBulgu),
        new Denetim("D20", D20_Kolon.Degerlendir, D20_Kolon.Kurallar),
        new Denetim("D21", D21_Doseme.Degerlendir, D21_Doseme.Kurallar, D21_Doseme.EkBulgu, true),
        new Denetim("D22", D22_Pencere.Degerlendir, D22_Pencere.Kurallar),
        new Denetim("D23", D23_Mahal.Degerlendir, D23_Mahal.Kurallar, GrupKurallari: D23_Mahal.GrupKurallari),
        new Denetim("D24", D24_Rampa.Degerlendir, D24_Rampa.Kurallar),
        new Denetim("D25", D25_Otopark.Degerlendir, D25_Otopark.Kurallar, D25_Otopark.EkBulgu),
        new Denetim("D26", D26_Asansor.Degerlendir, D26_Asansor.Kurallar, D26_Asansor.EkBulgu, GrupKurallari: D26_Asansor.GrupKurallari),
        new Denetim("D27", D27_EngelliPlatform.Degerlendir, D27_EngelliPlatform.Kurallar),
        new Denetim("D28", D28_AsansorSahanlik.Degerlendir, D28_AsansorSahanlik.Kurallar, D28_AsansorSahanlik.EkBulgu),
        new Denetim("D29", D29_BanyoPriz.Degerlendir, D29_BanyoPriz.Kurallar, D29_BanyoPriz.EkBulgu),
        new Denetim("D30", D30_MontajKotu.Degerlendir, D30_MontajKotu.Kurallar, D30_MontajKotu.EkBulgu),
    };

    /// <summary>Runner'da koşan yönetmelik kodları (koşma sırasıyla).</summary>
    public static IReadOnlyList<string> Kodlar => Denetimler.Select(d => d.Kod).ToList();

    // Desendeki ASCII harflerini büyük/küçük harf sınıfına çevirir; diğer karakterler aynen kalır.
    internal static string AsciiBuyukKucuk(string desen)
    {
        // Turns a pattern into one that ignores case for ASCII letters only, without IgnoreCase.
        // For example, "yok" becomes "[yY][oO][kK]". Non-ASCII characters must match exactly, and
        // the metacharacters that make up an alternation such as "|" pass through unchanged.
        var b = new StringBuilder();
        foreach (char c in desen)
        {
            if (char.IsAsciiLetter(c))
            {
                b.Append('[').Append(char.ToLowerInvariant(c)).Append(char.ToUpperInvariant(c)).Append(']');
            }
            else
            {
                b.Append(c);
            }
        }
        return b.ToString();
    }

    // Sonlu sayı JSON sayısı olur; sonsuz/NaN metin taşır; değer yoksa null.
    private static JsonNode? Deger(double? v) =>
        v is not double x ? null
        : double.IsFinite(x) ? JsonValue.Create(x)
        : JsonValue.Create(double.IsNaN(x) ? "NaN" : x > 0 ? "Infinity" : "-Infinity");

    /// <summary>
    /// Used with 160 to cap reasons and evaluator texts placed in rows and bulgu measure names.
    /// </summary>
    private static string Kes(string s, int n) => s.Length <= n ? s : s[..n];

    /// <summary>Metin dizisini JSON dizisine çevirir.</summary>
    private static JsonArray Dizi(IEnumerable<string> l) => new(l.Select(x => (JsonNode?)JsonValue.Create(x)).ToArray());

    /// <summary>
    /// Matched against the free text after the third pipe field and not anchored, so "okunamad"
    /// also matches "Okunamadi".
    /// </summary>
    private static readonly Regex OlculemediRe = new(AsciiBuyukKucuk("olculemedi|olculmedi|okunamad|olcu yok|parametresi yok"), RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches an id such as "ABC-1-2" or "ABCD3-10/4-7": three or more capitals, optional digits,
    /// then at least two hyphen-led number groups. "ABC-12" does not match. The lookarounds stop a
    /// match inside a longer word.
    /// </summary>
    private static readonly Regex KimlikRe = new(@"(?<![A-Za-z0-9_])[A-Z]{3,}[0-9]*-[0-9]+(?:[-/][0-9]+)*-[0-9]+(?![A-Za-z0-9_])", RegexOptions.CultureInvariant);

    // Değerlendiricinin kendi bulgusundaki [KIMLIK] etiketi.
    private static readonly Regex KendiRe = new(@"\[([A-Z]{3,}[0-9]*-[^\]]+)\]", RegexOptions.CultureInvariant);

    /// <summary>
    /// Tested against the whole BULGU line, not only its text part.
    /// </summary>
    private static readonly Regex OlculmemisRe = new("olculmemis sayildi", RegexOptions.CultureInvariant);

    // Kuralın birimi: önce bulgu şemasındaki kural kaydı, yoksa yönetmelik tablosu.
    private static string? Birim(string id, BulguSemasi bs)
    {
        // A string "birim" in the schema's rule entry wins, otherwise the table value is used.
        // When neither exists the result is null and the bulgu stores a null unit.
        return bs.KuralRef(id)["birim"] is JsonValue v && v.TryGetValue<string>(out var birim)
            ? birim : Kural(id)?["birim"]?.GetValue<string>();
    }

    /// <summary>
    /// Ölçülemedi nedenindeki kural kimliklerini ve denetimin ölçülemedi
    /// eşlemelerinden gelen kimlikleri sırasıyla, tekrarsız döndürür.
    /// </summary>
    private static List<string> OlculemeyenKuralIdleri(string neden, Denetim d)
    {
        // Ids found in the reason text come first, in order of appearance. Ids from every matching
        // pattern follow in table order. One set drops duplicates across both sources.
        var gor = new HashSet<string>(StringComparer.Ordinal);
        var l = new List<string>();
        foreach (Match m in KimlikRe.Matches(neden))
        {
            if (gor.Add(m.Value))
            {
                l.Add(m.Value);
            }
        }
        if (d.OlculemediKurallar is not null)
        {
            foreach (var (desen, idler) in d.OlculemediKurallar)
            {
                if (desen.IsMatch(neden))
                {
                    foreach (var id in idler)
                    {
                        if (gor.Add(id))
                        {
                            l.Add(id);
                        }
                    }
                }
            }
        }
        return l;
    }

    /// <summary>
    /// NodeDurum is one of "uyuyor", "uymuyor", "uygulanmaz", "ölçülemedi" or "bilgi gerekli".
    /// NodeOnem is empty, "HATA", "UYARI" or the evaluator's own status. Yol records which path
    /// made the row: "kural", "kendi" or "olculemedi".
    /// </summary>
    public sealed record Satir(
        string Kod,
        string Id,
        string Eleman,
        string NodeDurum,
        string NodeOnem,
        double? Deger,
        string Not,
        string Olcu,
        string Yol,
        JsonObject Bulgu);

    /// <summary>
    /// Records are kept unique per code on element and reason together.
    /// </summary>
    public sealed record Olculemeyen(string Kod, string Eleman, string Neden);

    internal static JsonObject OnKosulJson(OnKosulDurumuSonucu od) => new()
    {
        ["durum"] = od.Durum,
        ["bilinmeyen"] = Dizi(od.Bilinmeyen),
        ["saglanmayan"] = Dizi(od.Saglanmayan),
    };

    public sealed record Toplama(
        RuhsatOnKontrol.Kosu Kosu,
        IReadOnlyList<Satir> Satirlar,
        IReadOnlyList<Olculemeyen> Olculemeyenler,
        IReadOnlyList<string> Kosulmayan,
        IReadOnlyList<string> Notlar);

    /// <summary>
    /// Denetimleri ham ölçülere koşar ve sonuçları bulgu satırlarına çevirir.
    /// <paramref name="istenen"/>: denetlenecek kodlar (null=tümü);
    /// <paramref name="hamlar"/>: kod->ham ölçü (null ya da anahtar yok = koşulmadı + not).
    /// </summary>
    public static Toplama Topla(IReadOnlyDictionary<string, string?> hamlar,
        JsonObject? bina0, BulguSemasi bs, RuhsatOnKontrol ruhsat, string tabloSurumu,
        IReadOnlyCollection<string>? istenen = null)
    {
        // The building object is deep-cloned so rule code cannot change the caller's object. A
        // null input becomes an empty object.
        var bina = (JsonObject?)bina0?.DeepClone() ?? new JsonObject();
        var kosulan = new List<string>();
        var satirlar = new List<Satir>();
        var olculemeyenler = new List<Olculemeyen>();
        var kosulmayan = new List<string>();
        var notlar = new List<string>();
        foreach (var d in Denetimler)
        {
            var kod = d.Kod;
            // Codes outside istenen are skipped entirely and are not reported as not run.
            if (istenen is not null && !istenen.Contains(kod))
            {
                continue;
            }
            // A missing key and a null value are treated alike. The code goes to kosulmayan with a
            // note and is not added to kosulan.
            if (!hamlar.TryGetValue(kod, out var ham) || ham is null)
            {
                kosulmayan.Add(kod);
                notlar.Add($"{kod}: ham ölçü YOK (koşulmadı)");
                continue;
            }
            kosulan.Add(kod);
            var doku = AyristirOlcu(ham);
            foreach (var o in doku.Olculer)
            {
                // Aynı kural id'si ölçü başına bir kez denetlenir.
                var gor = new HashSet<string>(StringComparer.Ordinal);
                // The seen-set is fresh for each measure, so the same rule id can still yield one
                // row per measure.
                foreach (var k in d.Kurallar(o, bina))
                {
                    if (gor.Add(k.Id))
                    {
                        KuralSatiriEkle(o.Eleman, k);
                    }
                }
                // Extra lines produce no rows of their own. Their element is field 2 or
                // "undefined" when the line is too short.
                if (d.EkDisa && d.EkBulgu is not null)
                {
                    foreach (var ek in d.EkBulgu(o))
                    {
                        var eP = Parca(ek);
                        if (OlculemediRe.IsMatch(MetinKismi(eP)))
                        {
                            OlculemeyenEkle(eP.Length > 2 ? eP[2] : "undefined", MetinKismi(eP));
                        }
                    }
                }
            }
            // Group requests are not deduplicated by id. Each one goes straight to a rule row.
            if (d.GrupKurallari is not null)
            {
                foreach (var k in d.GrupKurallari(doku.Olculer, bina))
                {
                    KuralSatiriEkle(k.Eleman ?? "undefined", k);
                }
            }
            // Passed lines contribute only unmeasured records and the rows mapped from their
            // reasons.
            foreach (var gkl in doku.Gecen)
            {
                var gP = Parca(gkl);
                if (OlculemediRe.IsMatch(MetinKismi(gP)))
                {
                    OlculemeyenEkle(gP.Length > 2 ? gP[2] : "undefined", MetinKismi(gP));
                }
            }
            // Değerlendiricinin kendi bulgusu: aynı kural id'si ve eleman zaten
            // bir satırda varsa atlanır.
            var kodSatirAnahtarlari = new HashSet<string>(
                satirlar.Where(BuKodunSatiriMi).Select(x => x.Id + "|" + x.Eleman), StringComparer.Ordinal);
            // The key set is built after this code's rule and unmeasured rows exist. Add both
            // tests and reserves the key, so a second evaluator line with the same id and element
            // is dropped as well. The evaluator gets its own clone of the building.
            foreach (var sat in d.Degerlendir(ham, (JsonObject)bina.DeepClone()).Split('\n')
                .Where(x => x.StartsWith("BULGU|", StringComparison.Ordinal)))
            {
                var p = Parca(sat);
                var nDurum = p.Length > 1 ? p[1] : "";
                var elem = p.Length > 2 ? p[2] : "undefined";
                // For EkDisa codes, unmeasured BILGI lines fall through to the own-finding path
                // instead. The "ozet" element never becomes an unmeasured record.
                if (d.EkDisa is false && nDurum == "BILGI" && elem != "ozet"
                    && OlculemediRe.IsMatch(MetinKismi(p)))
                {
                    OlculemeyenEkle(elem, MetinKismi(p));
                    continue;
                }
                // When a BILGI line only reports that a zero or negative measure was counted as
                // unmeasured, it is skipped. That case is already recorded by the OLCU_SIFIR
                // branch of KuralSatiriEkle.
                if (nDurum == "BILGI" && OlculmemisRe.IsMatch(sat))
                {
                    continue;
                }
                var km = KendiRe.Match(sat);
                if (!km.Success)
                {
                    continue;
                }
                // A tag that does not resolve in the table is dropped silently, with no note.
                var tam = ruhsat.Tam(km.Groups[1].Value);
                if (tam is null || !kodSatirAnahtarlari.Add(tam.Id + "|" + elem))
                {
                    continue;
                }
                // If normalisation does not give "BULGU", a null bulgu is passed and SatirEkle
                // writes a note instead of a row.
                var (dur, ob, _, _) = bs.SatirNormallestir(kod, sat, null);
                // BILGI maps to "uyuyor" with empty importance. Any other status maps to "uymuyor"
                // with that status as importance. The text is cut from the first bracket onward,
                // so "genislik 80 [ABC-1-2] ek" becomes "genislik 80", then capped at 160
                // characters.
                SatirEkle(tam.Id, elem, nDurum == "BILGI" ? "uyuyor" : "uymuyor",
                    nDurum == "BILGI" ? "" : nDurum, null,
                    "değerlendiricinin kendi satırı (formüllü/grup kuralı)",
                    Kes(Regex.Replace(MetinKismi(p), @"\s*\[[^\]]+\].*$", ""), 160), "kendi", dur == "BULGU" ? ob : null);
            }

            // Keys from earlier codes never block this code's own findings.
            bool BuKodunSatiriMi(Satir x) => x.Kod == kod;

            // Girdiyi bulguya çevirir; elemanı çözülemeyen bulguda konu eleman adıdır.
            JsonObject BulguKur(string eleman, JsonObject girdi)
            {
                // When the element cannot be resolved, a placeholder with elemanId 0 lets the
                // schema evaluate the input. The element is then replaced by konu and the bulguId
                // is recomputed from the changed object.
                var ns = BulguSemasi.ElemanAlani(eleman, "", null).Item1;
                girdi["eleman"] = ns ?? new JsonObject { ["elemanId"] = 0 };
                var b = bs.OlcumDegerlendir(girdi);
                if (ns is not null || b["hata"] is not null)
                {
                    return b;
                }
                b["eleman"] = null;
                b["konu"] = eleman.Length > 0 ? eleman : "(eleman kimligi yok)";
                b["bulguId"] = BulguSemasi.BulguId(kod, b);
                return b;
            }

            void SatirEkle(string id, string eleman, string nDurum, string nOnem,
                double? deger, string @not, string olcu, string yol, JsonObject? bulgu)
            {
                // Rows that could not be converted appear only in the notes, never in satirlar.
                if (bulgu is null || bulgu["hata"] is not null)
                {
                    notlar.Add($"{kod}: {id} {eleman} bulgu/1'e cevrilemedi ({bulgu?["hata"]?.ToJsonString() ?? "satir bicimi"}); satir rapora girmedi");
                    return;
                }
                satirlar.Add(new Satir(kod, id, eleman, nDurum, nOnem, deger, @not, olcu, yol, bulgu!));
            }

            void KuralSatiriEkle(string eleman, KuralIstegi q)
            {
                var kural = ruhsat.Tam(q.Id);
                if (kural is null)
                {
                    notlar.Add($"{kod}: {q.Id} tabloda yok");
                    return;
                }
                // Every rule request passes its id, value, element, measure name, the shared
                // building object and the element filters. The zero-valid flag is passed too.
                var sonuc = KuralDenetle(q.Id, q.Deger, eleman, q.Olcu, bina, q.ElemanKabul, q.ElemanFn, null, q.SifirGecerli);
                string nDurum;
                var nOnem = "";
                var notMetni = "";
                switch (sonuc.Durum)
                {
                    case "UYGUN":
                        nDurum = "uyuyor";
                        break;
                    case "UYGULANMAZ":
                        nDurum = "uygulanmaz";
                        notMetni = string.Join(" / ", sonuc.On?.Saglanmayan ?? new List<string>());
                        break;
                    case "SAYISAL_DEGIL":
                        nDurum = "ölçülemedi";
                        break;
                    case "OLCU_SIFIR":
                        nDurum = "ölçülemedi";
                        notMetni = "0/eksi ölçü, ölçülmemiş sayıldı; kural denetlenmedi";
                        // The reason is built to match the shape used by OlculemeyenEkle's duplicate check, so
                        // a zero measure on the same element and measure name is recorded only
                        // once.
                        var neden = (string.IsNullOrEmpty(q.Olcu) ? "olcu" : q.Olcu) + " 0/eksi (olculmemis)";
                        if (!olculemeyenler.Any(o => o.Kod == kod && o.Eleman == eleman && o.Neden == neden))
                        {
                            olculemeyenler.Add(new Olculemeyen(kod, eleman, neden));
                        }
                        break;
                    case "AYKIRI":
                        // Example: level "hata" with no unknown preconditions gives
                        // "uymuyor"/"HATA". Any other level gives "uymuyor"/"UYARI" with the level
                        // noted. Level "hata" with unknown preconditions gives "bilgi gerekli".
                        // That last branch is only reached when On is non-null, because a null On
                        // counts as zero unknowns.
                        var bilinmeyen = sonuc.On?.Bilinmeyen.Count ?? 0;
                        if (kural.Seviye == "hata" && bilinmeyen == 0)
                        {
                            nDurum = "uymuyor";
                            nOnem = "HATA";
                        }
                        else if (kural.Seviye != "hata")
                        {
                            nDurum = "uymuyor";
                            nOnem = "UYARI";
                            notMetni = "kural seviyesi " + kural.Seviye;
                        }
                        else
                        {
                            nDurum = "bilgi gerekli";
                            nOnem = "UYARI";
                            notMetni = "ön koşul doğrulanamadı: " + string.Join(" / ", sonuc.On!.Bilinmeyen);
                        }
                        break;
                    // Any other status yields neither a row nor a note.
                    default:
                        return;
                }
                // When the result carries no precondition state, it is recomputed from the table's
                // kosul_on for this element.
                var od = sonuc.On ?? OnKosulDurumu(Kural(q.Id)?["kosul_on"]?.GetValue<string>(), bina, q.ElemanKabul, q.ElemanFn);
                var b = BulguKur(eleman, new JsonObject
                {
                    ["kod"] = kod, ["kural"] = q.Id, ["profil"] = "TR",
                    ["olcu"] = new JsonObject
                    {
                        ["ad"] = string.IsNullOrEmpty(q.Olcu) ? "olcu" : q.Olcu,
                        ["deger"] = Deger(q.Deger),
                        ["birim"] = Birim(q.Id, bs),
                        ["okuma"] = "TAMAM",
                        ["sifirGecerli"] = q.SifirGecerli,
                    },
                    ["onKosul"] = OnKosulJson(od),
                });
                // The row value is rounded with Yuvarla1 only when finite. The bulgu keeps the raw
                // value through Deger.
                SatirEkle(q.Id, eleman, nDurum, nOnem,
                    q.Deger is double x && double.IsFinite(x) ? Yuvarla1(x) : (double?)null,
                    notMetni, q.Olcu ?? "", "kural", b);
            }

            // Rule rows are created only on the first occurrence of an element and reason pair. A
            // reason that maps to no ids leaves just the record.
            void OlculemeyenEkle(string eleman, string neden)
            {
                if (olculemeyenler.Any(o => o.Kod == kod && o.Eleman == eleman && o.Neden == neden))
                {
                    return;
                }
                olculemeyenler.Add(new Olculemeyen(kod, eleman, neden));
                foreach (var eid in OlculemeyenKuralIdleri(neden, d))
                {
                    if (ruhsat.Tam(eid) is null)
                    {
                        notlar.Add($"{kod}: {eid} tabloda yok (ölçülemedi eşlemesi)");
                        continue;
                    }
                    var od = OnKosulDurumu(Kural(eid)?["kosul_on"]?.GetValue<string>(), bina, null, null);
                    var b = BulguKur(eleman, new JsonObject
                    {
                        ["kod"] = kod, ["kural"] = eid, ["profil"] = "TR",
                        ["olcu"] = new JsonObject { ["ad"] = Kes(neden, 160), ["deger"] = null, ["birim"] = Birim(eid, bs), ["okuma"] = "YOK" },
                        ["onKosul"] = OnKosulJson(od),
                    });
                    // Each mapped id becomes an "ölçülemedi" row whose measure reading is "YOK"
                    // and whose value is null.
                    SatirEkle(eid, eleman, "ölçülemedi", "", null, Kes(neden, 160), "", "olculemedi", b);
                }
            }
        }

        // Aynı bulguId'nin tekrarları -2, -3 ... ekiyle ayrılır.
        var bulguIdSayaci = new Dictionary<string, int>(StringComparer.Ordinal);
        // Example: three rows sharing id X end up as X, X-2 and X-3. The objects are changed in
        // place, so satirlar and bulgular see the same ids.
        foreach (var x in satirlar)
        {
            var bid = x.Bulgu["bulguId"]!.GetValue<string>();
            if (!bulguIdSayaci.TryGetValue(bid, out var n))
            {
                n = 0;
            }
            bulguIdSayaci[bid] = ++n;
            if (n > 1)
            {
                x.Bulgu["bulguId"] = bid + "-" + n.ToString(CultureInfo.InvariantCulture);
            }
        }
        var bulgular = satirlar.Select(x => x.Bulgu).ToList();
        return new Toplama(new RuhsatOnKontrol.Kosu(kosulan, tabloSurumu, bulgular), satirlar, olculemeyenler, kosulmayan, notlar);

        // Field 1 is the status and field 2 the element. MetinKismi rejoins fields from index 3
        // on, so text containing pipes survives.
        string[] Parca(string satir) => satir.Split('|');
        string MetinKismi(string[] alanlar) => string.Join("|", alanlar.Skip(3));
    }

    /// <summary>
    /// Counts ids of the form "BG-", one hyphen-free segment, 12 uppercase hex digits and a
    /// trailing "-number". That is the suffix shape the renumbering loop appends to a repeated id.
    /// </summary>
    public static int TestCiftSayisi(IEnumerable<JsonObject> bulgular)
        => bulgular.Count(b => Regex.IsMatch(b["bulguId"]?.GetValue<string>() ?? "",
            @"^BG-[^-]+-[0-9A-F]{12}-[0-9]+$"));
}
