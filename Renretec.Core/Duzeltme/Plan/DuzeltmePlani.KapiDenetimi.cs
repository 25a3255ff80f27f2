/*
 * Implements the static gate checks for a correction plan. Fark diffs two models element by
 * element and field by field. KapiDenetle applies rules K01–K04 to the model after the change, and
 * the overlap helpers (KutuOrtusur, BoslukVar, Kapanis) support those checks. UyariIsle turns
 * reported failures into a continue-or-rollback verdict, and SahiplikKarar decides whether
 * ownership allows an edit. IslemAdi, Parcala and Aday build operation names, size-limited chunks
 * and candidate records, with the name prefix overridable per scope through _onekOrtusu.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Renretec.Core.Duzeltme.Plan;

public sealed partial class DuzeltmePlani
{
    // ---------------- FARK (savunma) ----------------
    public static JsonArray Fark(DzModel M1, DzModel M2)
    {
        // Walks the union of both models' uids in DzPy.Sirali order and emits one row per event.
        // OLUSTU is emitted when the uid exists only in M2. SILINDI is emitted when it exists only
        // in M1. DEGISTI is emitted per differing field when it exists in both.
        var fark = new JsonArray();
        foreach (var uid in DzPy.Sirali(M1.E.Select(kv => kv.Key).Union(M2.E.Select(kv => kv.Key))))
        {
            if (!M1.Has(uid))
                fark.Add(new JsonObject { ["uid"] = uid, ["kategori"] = DzPy.K(M2.El(uid)["kategori"]), ["alan"] = "*", ["eski"] = null, ["yeni"] = "OLUSTU", ["degisim"] = "OLUSTU" });
            else if (!M2.Has(uid))
                fark.Add(new JsonObject { ["uid"] = uid, ["kategori"] = DzPy.K(M1.El(uid)["kategori"]), ["alan"] = "*", ["eski"] = "VAR", ["yeni"] = null, ["degisim"] = "SILINDI" });
            else
            {
                // Both versions go through Duz before comparing. The union of their keys is then
                // compared, so a field that exists on only one side is reported when DzPy.Esit
                // rejects the pair. Category on DEGISTI rows is taken from M1.
                var e1 = Duz(M1, uid); var e2 = Duz(M2, uid);
                foreach (var alan in DzPy.Sirali(e1.Select(kv => kv.Key).Union(e2.Select(kv => kv.Key))))
                    if (!DzPy.Esit(DzPy.G(e1, alan), DzPy.G(e2, alan)))
                        fark.Add(new JsonObject { ["uid"] = uid, ["kategori"] = DzPy.K(M1.El(uid)["kategori"]), ["alan"] = alan, ["eski"] = DzPy.K(DzPy.G(e1, alan)), ["yeni"] = DzPy.K(DzPy.G(e2, alan)), ["degisim"] = "DEGISTI" });
            }
        }
        return fark;
    }

    // ---------------- BOZUK SEZGILERI (yorum) ----------------
    public static bool Kutu2dOrtusur(double[] a, double[] b) =>
        Math.Min(a[2], b[2]) - Math.Max(a[0], b[0]) > 0 && Math.Min(a[3], b[3]) - Math.Max(a[1], b[1]) > 0;

    /// <summary>
    /// Returns the view's own notKutulari first, then the kutu2d box of each ETIKET element listed
    /// in that view, in M.E enumeration order.
    /// </summary>
    public static List<double[]> NotKutulari(DzModel M, string vuid)
    {
        var kutular = DzPy.Ad(DzPy.G(Gorunus(M, vuid), "notKutulari")).Select(DzPy.Vek).ToList();
        foreach (var kv in M.E)
        {
            var e = kv.Value;
            if (DzPy.S(e["kategori"]) == "ETIKET" && DzPy.Icinde(vuid, e["gorunusler"]) && DzPy.T(DzPy.G(e, "kutu2d")))
                kutular.Add(DzPy.Vek(e["kutu2d"]));
        }
        return kutular;
    }

    /// <summary>
    /// Direction matters: the BOSLUK element must have this exact host and this exact gecen. This
    /// is why KapiDenetle calls it with the arguments both ways round.
    /// </summary>
    public static bool BoslukVar(DzModel M, string host, string gecen) =>
        M.E.Any(kv => DzPy.S(kv.Value["kategori"]) == "BOSLUK" &&
                      DzPy.Esit(DzPy.G(kv.Value["iliski"], "host"), DzPy.StrN(host)) &&
                      DzPy.Esit(DzPy.G(kv.Value["iliski"], "gecen"), DzPy.StrN(gecen)));

    /// <summary>
    /// Returns false in only one case: the code is D06, D09 or D13, both uid and host exist and
    /// have boxes, those boxes still overlap, and no BOSLUK links host to uid. Every other path,
    /// including missing data, counts as closed.
    /// </summary>
    public static bool Kapanis(DzModel M, JsonObject b)
    {
        var olcu = DzPy.Or(DzPy.G(b, "olcu"), null);
        var host = DzPy.S(DzPy.G(olcu, "host"));
        var uid = DzPy.S(DzPy.G(b, "uid"));
        if (!(DzPy.S(b["kod"]) is "D06" or "D09" or "D13") || !DzPy.T(DzPy.G(olcu, "host")) || !M.Has(uid) || !M.Has(host))
            return true;
        var ekb = M.El(uid)["kutu"]; var ekh = M.El(host)["kutu"];
        if (!(DzPy.T(ekb) && DzPy.T(ekh))) return true;
        return !KutuOrtusur(DzPy.Vek(ekb), DzPy.Vek(ekh)) || BoslukVar(M, host, uid);
    }

    /// <summary>
    /// Boxes are laid out as three minimums then three maximums, and the overlap must exceed 0.5 on
    /// every axis. For example, with a=[0,0,0,1,1,1] and b=[0.6,0,0,2,1,1], the x overlap is
    /// 1-0.6=0.4, so the result is false.
    /// </summary>
    public static bool KutuOrtusur(double[] a, double[] b) =>
        Enumerable.Range(0, 3).All(i => Math.Min(a[i + 3], b[i + 3]) - Math.Max(a[i], b[i]) > 0.5);

    // ---------------- KORUMA KURALLARI (soyut kume) ----------------
    public static JsonArray KapiDenetle(DzModel M0, DzModel M1, ISet<string> konu, IReadOnlyList<string> olusan, JsonObject ayar)
    {
        var fail = new JsonArray();
        // K01 counts created elements present in M1, excluding ETIKET. When the count exceeds the
        // limit, only K01 is returned and the later rules are not evaluated. For example, with
        // k01=3 and four created non-label elements, the result is one K01 entry with sayi 4.
        int say = olusan.Count(u => M1.Has(u) && DzPy.S(M1.El(u)["kategori"]) != "ETIKET");
        if (say > DzPy.D(ayar["k01"]))
        {
            fail.Add(new JsonObject { ["kural"] = "K01", ["sayi"] = say });
            return fail;
        }
        var onem = new HashSet<string>(konu.Where(M1.Has));
        // Groups elements by (category, mark key). K02 fires when a group holds more than one
        // element and at least one of them is a konu element still present in M1.
        var marklar = new Dictionary<(string, string), (string, JsonNode, List<string>)>();
        foreach (var kv in M1.E)
        {
            var mark = DzPy.G(kv.Value["p"], "Mark");
            if (!DzPy.T(mark)) continue;
            var gk = (DzPy.Sz(kv.Value["kategori"]), DzPy.Anahtar(mark));
            if (!marklar.TryGetValue(gk, out var v))
            {
                v = (gk.Item1, mark, new List<string>());
                marklar[gk] = v;
            }
            // The tuple is copied, but its List is shared with the dictionary entry, so adding
            // here updates the stored group.
            v.Item3.Add(kv.Key);
        }
        // Sorting by category and then by the mark's string form keeps the K02 output order
        // deterministic.
        foreach (var v in marklar.Values.OrderBy(x => x.Item1, DzPy.Sira).ThenBy(x => DzPy.PyStr(x.Item2), DzPy.Sira))
            if (v.Item3.Count > 1 && v.Item3.Any(onem.Contains))
                fail.Add(new JsonObject { ["kural"] = "K02", ["kategori"] = v.Item1, ["mark"] = DzPy.K(v.Item2), ["elemanlar"] = DzPy.Dizi(DzPy.Sirali(v.Item3)) });
        // K03 applies to created elements whose category is in EtiketV2 and for which Etiketli
        // returns false.
        foreach (var u in DzPy.Sirali(olusan))
            if (M1.Has(u) && DzSabit.EtiketV2.Contains(DzPy.Sz(M1.El(u)["kategori"])) && !Etiketli(M1, u))
                fail.Add(new JsonObject { ["kural"] = "K03", ["elemanlar"] = DzPy.Dizi(new JsonNode[] { u }) });
        var ciftler = new HashSet<(string, string)>();
        foreach (var cift in M1.Dizi("dogalCiftler"))
        {
            // Each natural pair is stored in sorted order, so category lookups ignore argument
            // order. Every entry needs at least two items for x[1].
            var x = DzPy.Sirali(DzPy.A(cift).Select(DzPy.Sz));
            ciftler.Add((x[0], x[1]));
        }
        var bildirilen = new HashSet<(string, string)>();
        var tumu = DzPy.Sirali(M1.E.Select(kv => kv.Key));
        // K04 compares each konu element against every other boxed element. The sorted pair key in
        // bildirilen stops A–B being reported again when both are in konu.
        foreach (var ku in DzPy.Sirali(konu))
        {
            var e1 = M1.ElVeyaNull(ku);
            if (e1 == null || !DzPy.T(e1["kutu"])) continue;
            foreach (var k2 in tumu)
            {
                var e2 = M1.El(k2);
                if (k2 == ku || !DzPy.T(e2["kutu"])) continue;
                var ciftAnahtar = DzPy.Sirali(new[] { ku, k2 });
                var ck = (ciftAnahtar[0], ciftAnahtar[1]);
                if (bildirilen.Contains(ck)) continue;
                var kz = DzPy.Sirali(new[] { DzPy.Sz(e1["kategori"]), DzPy.Sz(e2["kategori"]) });
                // Allowed category pairs, explicit dependencies, host relations and BOSLUK
                // openings in either direction all exempt a pair before the box test.
                if (ciftler.Contains((kz[0], kz[1])) || DzPy.Icinde(k2, e1["bagliOlanlar"]) || DzPy.Icinde(ku, e2["bagliOlanlar"]) ||
                    DzPy.S(DzPy.G(e1["iliski"], "host")) == k2 || DzPy.S(DzPy.G(e2["iliski"], "host")) == ku) continue;
                if (BoslukVar(M1, k2, ku) || BoslukVar(M1, ku, k2)) continue;
                if (KutuOrtusur(DzPy.Vek(e1["kutu"]), DzPy.Vek(e2["kutu"])))
                {
                    bildirilen.Add(ck);
                    fail.Add(new JsonObject { ["kural"] = "K04", ["elemanlar"] = DzPy.Dizi(new JsonNode[] { ck.Item1, ck.Item2 }) });
                }
            }
        }
        return fail;
    }

    public static JsonObject UyariIsle(IEnumerable<JsonNode> failures, JsonObject ayar)
    {
        // Patterns are compiled once per call and match case-insensitively.
        var desenler = DzPy.Ad(DzPy.G(ayar, "engelleyiciDesenler")).Select(d => new Regex(DzPy.Sz(d), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)).ToList();
        var uy = new List<string>(); var hatalar = new List<string>();
        var engel = new List<string>();
        foreach (var fh in failures)
        {
            var metin = DzPy.Sz(fh["metin"]);
            // Only the severity "Warning" is treated as a warning. Any other severity, null
            // included, becomes an error line prefixed with its severity.
            if (DzPy.S(fh["siddet"]) == "Warning")
            {
                uy.Add(metin);
                if (desenler.Any(d => d.IsMatch(metin))) engel.Add(metin);
            }
            else hatalar.Add(DzPy.Sz(fh["siddet"]) + ": " + metin);
        }
        // Rollback happens when there is any error or any warning that matches a blocking pattern.
        // silinenUyari still counts every warning.
        bool dur = hatalar.Count > 0 || engel.Count > 0;
        return new JsonObject
        {
            ["sonuc"] = dur ? "GERI_AL" : "DEVAM",
            ["donus"] = dur ? "ProceedWithRollBack" : "Continue",
            ["clearAfterRollback"] = dur,
            ["silinenUyari"] = uy.Count,
            ["uyarilar"] = DzPy.Dizi(uy),
            ["hatalar"] = DzPy.Dizi(hatalar),
            ["engelleyen"] = DzPy.Dizi(engel),
            ["diyalog"] = false,
            ["cozumKullanildi"] = false,
        };
    }

    // ---------------- SAHIPLIK / ENTEGRE KAPI ----------------
    public static JsonObject SahiplikKarar(IEnumerable<JsonObject> durumlar, bool sahiplikAl, JsonNode checkoutSonucu)
    {
        var erken = new JsonArray(); var alinacak = new List<string>();
        // Items are processed in uid order, so the first early rejection, whose code becomes kod,
        // is deterministic.
        foreach (var it in durumlar.OrderBy(x => DzPy.Sz(x["uid"]), DzPy.Sira))
        {
            var uid = DzPy.Sz(it["uid"]);
            var checkout = DzPy.S(it["checkout"]);
            var gunc = DzPy.S(it["guncellik"]);
            // Checks run in a fixed order: unknown values, owned by another user, then a central
            // update or delete. Items already owned and current add nothing.
            if (checkout == null || gunc == null || !DzSabit.Checkout.Contains(checkout) || !DzSabit.Guncellik.Contains(gunc))
                erken.Add(new JsonObject { ["uid"] = uid, ["kod"] = "DZ-WS-BILINMEYEN" });
            else if (checkout == "OwnedByOtherUser")
                erken.Add(new JsonObject { ["uid"] = uid, ["kod"] = "DZ-WS-BASKASINDA", ["sahip"] = DzPy.T(DzPy.G(it, "sahip")) ? DzPy.K(it["sahip"]) : "(sahip adi yok)" });
            else if (gunc is "UpdatedInCentral" or "DeletedInCentral")
                erken.Add(new JsonObject { ["uid"] = uid, ["kod"] = "DZ-WS-GUNCEL-DEGIL" });
            else if (checkout == "NotOwned")
                alinacak.Add(uid);
        }
        var ara = new JsonObject
        {
            ["erkenRet"] = erken,
            ["alinacak"] = DzPy.Dizi(alinacak),
            ["alinamayan"] = new JsonArray(),
            ["sahiplenilen"] = new JsonArray(),
            ["checkoutCagrildi"] = false,
        };
        // Decision ladder: any early rejection denies. With nothing to acquire, the edit is
        // allowed. If acquisition is needed but not permitted, it is denied without a checkout.
        if (erken.Count > 0)
        {
            ara["izin"] = false; ara["kod"] = DzPy.K(erken[0]["kod"]); return ara;
        }
        if (alinacak.Count == 0)
        {
            ara["izin"] = true; ara["kod"] = null; return ara;
        }
        if (!sahiplikAl)
        {
            ara["izin"] = false; ara["kod"] = "DZ-WS-SAHIPLIK-YOK"; return ara;
        }
        ara["checkoutCagrildi"] = true;
        // checkoutSonucu lists the uids actually obtained. For example, if alinacak is [a,b] and
        // the result is [a], then sahiplenilen is [a], alinamayan is [b], izin is false and kod is
        // DZ-WS-ALINAMADI.
        var alinan = new HashSet<string>(DzPy.Ad(checkoutSonucu).Select(DzPy.Sz));
        var sahip = DzPy.Sirali(alinacak.Where(alinan.Contains));
        var kacan = DzPy.Sirali(alinacak.Where(u => !alinan.Contains(u)));
        ara["sahiplenilen"] = DzPy.Dizi(sahip);
        ara["alinamayan"] = DzPy.Dizi(kacan);
        ara["izin"] = kacan.Count == 0;
        ara["kod"] = kacan.Count > 0 ? "DZ-WS-ALINAMADI" : null;
        return ara;
    }

    // ---------------- ISLEM ADI + PARCALAMA + ANA ----------------
    public static string IslemOneki => _onekOrtusu.Value ?? UrunIslemOneki;

    /// <summary>
    /// Swaps in the reference prefix only for the duration of f. finally restores the previous
    /// value even when f throws, so nested calls unwind correctly.
    /// </summary>
    public static T ReferansOnekiyle<T>(Func<T> f)
    {
        var onceki = _onekOrtusu.Value;
        _onekOrtusu.Value = ReferansIslemOneki;
        try
        {
            return f();
        }
        finally
        {
            _onekOrtusu.Value = onceki;
        }
    }

    public static string IslemAdi(IEnumerable<string> kodlar, int n, string tur = "Duzelt", ValueTuple<long, long>? parca = null)
    {
        // Duplicate codes are dropped and the rest are ordered with KodKarsilastir before joining.
        var kod = kodlar.Distinct().OrderBy(x => x, Comparer<string>.Create(DzPy.KodKarsilastir)).ToList();
        var onek = IslemOneki + " ";
        var ad = onek + tur + " " + string.Join(",", kod) + " x" + n;
        var p = parca == null ? "" : " (" + parca.Value.Item1 + "/" + parca.Value.Item2 + ")";
        // The length in runes, minus the prefix length, is compared with 80. Above that, the code
        // list is replaced by "coklu" while the part suffix is kept. For example, D06 and D09 with
        // n=3 and parca (1,2) give the prefix followed by " Duzelt D06,D09 x3 (1/2)".
        if ((ad + p).EnumerateRunes().Count() - onek.Length > 80) ad = onek + tur + " coklu x" + n;
        return ad + p;
    }

    /// <summary>Sayimlari sirayla islem, yeni eleman ve etiket sinirlarina gore parcalara boler.</summary>
    public static JsonObject Parcala(IReadOnlyList<Sayim> sayilar, JsonObject sinir)
    {
        // Greedy split in input order. An item that alone exceeds any limit is listed in sigmayan
        // and skipped. For example, with enCokIslem 10 and Islem values 6, 5, 4, the result is [6]
        // then [5,4].
        double enCok = DzPy.D(sinir["enCokIslem"]);
        double k01 = DzPy.D(sinir["k01"]);
        double enCokEtiket = DzPy.D(sinir["enCokEtiket"]);
        var parcalar = new JsonArray();
        var suan = new List<string>();
        double toplamIslem = 0, toplamYeni = 0, toplamEtiket = 0;
        var sigmayan = new List<string>();
        foreach (var x in sayilar)
        {
            if (x.Islem > enCok || x.YeniEleman > k01 || x.Etiket > enCokEtiket)
            {
                sigmayan.Add(x.PlanId); continue;
            }
            // The count check avoids emitting an empty chunk when the very first fitting item
            // arrives.
            if (suan.Count > 0 && (toplamIslem + x.Islem > enCok || toplamYeni + x.YeniEleman > k01 || toplamEtiket + x.Etiket > enCokEtiket))
            {
                parcalar.Add(DzPy.Dizi(suan)); suan = new List<string>();
                toplamIslem = toplamYeni = toplamEtiket = 0;
            }
            suan.Add(x.PlanId); toplamIslem += x.Islem; toplamYeni += x.YeniEleman; toplamEtiket += x.Etiket;
        }
        // The last open chunk is flushed. A hata of DZ-BOYUT marks that some plans could not fit
        // at all.
        if (suan.Count > 0) parcalar.Add(DzPy.Dizi(suan));
        return new JsonObject
        {
            ["parcalar"] = parcalar,
            ["sigmayan"] = DzPy.Dizi(sigmayan),
            ["hata"] = sigmayan.Count > 0 ? "DZ-BOYUT" : null,
        };
    }

    /// <summary>
    /// Builds a candidate record, and soru stays null when no question is given.
    /// </summary>
    public static JsonObject Aday(int no, string tur, string baslik, JsonArray islemler, string gerekce, string? soru = null) =>
        new()
        {
            ["adayNo"] = no, ["tur"] = tur, ["baslik"] = baslik,
            ["islemler"] = islemler, ["gerekce"] = gerekce, ["soru"] = soru,
        };
}
