/*
 * Applies one JSON edit operation, selected by its "tur" string, to the in-memory model M by
 * mutating or adding element objects in M.E. New uids and deleted uids are reported through the
 * context. TersUret builds the operation that undoes a given one, or reports that it cannot be
 * undone. For most types it reads the target's current model values as the values to restore, so
 * it has to see the model before UygulaIslem changes it. For creating types it is given the uids
 * that were produced instead. IslemGeriAlinabilir answers the reversibility question from the type
 * alone where it can.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Renretec.Core.Duzeltme.Plan;

/// <summary>
/// düzeltme işlemlerinin modele uygulanması ve ters planın üretilmesi.
/// </summary>
public sealed partial class DuzeltmePlani
{
    // ---------- işlem uygulama ----------

    public static void UygulaIslem(DzModel M, JsonObject op, Baglam ctx)
    {
        string tur = DzPy.Sz(op["tur"]);

        // The outer switch separates OLUSTUR and SIL_KENDI, which need no existing target, from
        // every other type, which first resolves "hedef" to an element.
        switch (tur)
        {
            case "OLUSTUR":
                // Every uid referenced in "iliski" must already exist, and this is checked before
                // a uid is allocated or M is touched, so a bad reference leaves both the model and
                // the context unchanged.
                foreach (string iu in IliskiUidler(DzPy.G(op, "iliski")))
                    if (!M.Has(iu)) throw new DzHata("DZ-ELEMAN-YOK", iu);

                // The uid is requested per temporary name ("gecici") and index; a single creation
                // uses index 0, while KAPAK_KOY asks for indices 0..n-1 under one temporary name.
                string uid = ctx.UidVer(M, DzPy.Sz(op["gecici"]), 0);

                var yeni = ElemanVarsayilan();
                yeni["uid"] = uid;
                yeni["id"] = 0;
                yeni["kategori"] = DzPy.K(op["kategori"]);
                yeni["tip"] = DzPy.K(DzPy.G(op, "tip"));
                yeni["seviye"] = DzPy.K(DzPy.G(op, "seviye"));
                yeni["konum"] = DzPy.K(DzPy.G(op, "konum"));
                // The empty-object fallback applies only when the "p" key is absent; a key present
                // with a null value is copied as it stands.
                yeni["p"] = op.ContainsKey("p")
                    ? DzPy.K(op["p"])
                    : new JsonObject();                        // anahtar YOKSA {}
                yeni["iliski"] = DzPy.K(DzPy.G(op, "iliski"));
                yeni["kutu"] = DzPy.K(DzPy.G(op, "kutu"));

                // kategori alanları yalnız sağlandıysa konur
                foreach (string ky in new[] { "duzlemKutu", "daire", "yontem", "parametrik" })
                    if (op.ContainsKey(ky)) yeni[ky] = DzPy.K(op[ky]);

                M.E[uid] = yeni;
                // The temporary name is mapped to the list of uids just inserted into M.E.
                ctx.Olustu(DzPy.Sz(op["gecici"]), new List<string> { uid });
                break;

            case "SIL_KENDI":
                // Targets no longer in the model are skipped without error. Whatever SilBagimli
                // returns for the others is appended to ctx.Silinen.
                foreach (var h in DzPy.A(op["hedefler"]))
                {
                    if (M.Has(DzPy.S(h)))                      // yoksa sessiz
                        ctx.Silinen.AddRange(SilBagimli(M, DzPy.Sz(h)));
                }
                break;

            default:
                string hu = DzPy.S(DzPy.G(op, "hedef"));
                // A missing target fails with DZ-ELEMAN-YOK, carrying the raw "hedef" value
                // rendered by PyStr.
                var eh = M.ElVeyaNull(hu) ?? throw new DzHata("DZ-ELEMAN-YOK", DzPy.PyStr(DzPy.G(op, "hedef")));
                // An element can carry a per-type error table in "hataUret". A matching entry
                // throws before any other check, including for types that would otherwise fall to
                // DZ-ISLEM-TURU.
                if (DzPy.O(eh["hataUret"]).ContainsKey(tur))
                    throw new DzHata("DZ-REVIT-HATA", DzPy.Sz(eh["hataUret"][tur]));

                switch (tur)
                {
                    case "PARAM_ATA":
                        // Checks run in a fixed order: the parameter must exist, must not be
                        // read-only, and the element must not be grouped. Only then is the
                        // write-swallowing list consulted.
                        string pa = DzPy.Sz(op["param"]);
                        var pp = DzPy.O(eh["p"]);
                        if (!pp.ContainsKey(pa)) throw new DzHata("DZ-PARAM-YOK", hu + " " + pa);
                        if (DzPy.Icinde(pa, eh["saltOkunurP"])) throw new DzHata("DZ-PARAM-SALTOKUNUR", hu + " " + pa);
                        if (DzPy.T(eh["grupta"])) throw new DzHata("DZ-GRUP", hu);
                        // This break leaves the inner switch with the value unchanged, so a
                        // swallowed write still reaches the warning step after the switch.
                        if (DzPy.Icinde(pa, eh["yazmaYutar"])) break;   // sessiz geçiş
                        pp[pa] = DzPy.K(op["yeni"]);
                        break;

                    case "TIP_DEGISTIR":
                        // The group check precedes the pin check, so an element that is both
                        // grouped and pinned reports DZ-GRUP.
                        if (DzPy.T(eh["grupta"])) throw new DzHata("DZ-GRUP", hu);
                        if (DzPy.T(eh["pinned"])) throw new DzHata("DZ-PIN", hu);
                        string yt = DzPy.S(op["yeniTip"]);
                        // The new type must exist in "tipler" and share the element's kategori. A
                        // null "yeniTip" also ends in DZ-TIP-UYUMSUZ.
                        var novTip = yt != null ? DzPy.G(M.Nesne("tipler"), yt) : null;
                        if (novTip == null || !DzPy.Esit(DzPy.G(novTip, "kategori"), eh["kategori"]))
                            throw new DzHata("DZ-TIP-UYUMSUZ", DzPy.PyStr(op["yeniTip"]));
                        eh["tip"] = DzPy.K(op["yeniTip"]);
                        break;

                    case "TASI":
                        if (DzPy.T(eh["pinned"])) throw new DzHata("DZ-PIN", hu);
                        if (DzPy.T(eh["grupta"])) throw new DzHata("DZ-GRUP", hu);
                        if (DzPy.Bos(eh["konum"])) throw new DzHata("DZ-KONUM-YOK", hu);
                        // Only the first three components are shifted. For example, konum [1,2,3]
                        // moved by [10,0,-1] becomes [11,2,2].
                        double[] tv = DzPy.Vek(op["vektor"]), kn = DzPy.Vek(eh["konum"]);
                        eh["konum"] = DzPy.Dizi(Enumerable.Range(0, 3).Select(i => kn[i] + tv[i]));
                        if (DzPy.T(eh["kutu"]))
                        {
                            double[] ku = DzPy.Vek(eh["kutu"]);
                            // Using i % 3 shifts both corners of the six-value box by the same
                            // vector. For example, [0,0,0,2,2,2] moved by [1,0,0] becomes
                            // [1,0,0,3,2,2].
                            eh["kutu"] = DzPy.Dizi(Enumerable.Range(0, 6).Select(i => ku[i] + tv[i % 3]));
                        }
                        if (DzPy.T(DzPy.G(eh, "eksen")))
                            eh["eksen"] = DzPy.Dizi(DzPy.A(eh["eksen"]).Select(pn =>
                            {
                                double[] pv = DzPy.Vek(pn);
                                // Each point of "eksen" is shifted by the same vector, so the axis
                                // keeps its direction and length.
                                return DzPy.Dizi(new[] { pv[0] + tv[0], pv[1] + tv[1], pv[2] + tv[2] });
                            }));
                        break;

                    case "ETIKET_EKLE":
                        string gor = DzPy.Sz(op["gorunus"]);
                        var gr = Gorunus(M, gor);
                        // The view must exist and must not be a template, and the target must be
                        // listed as visible in it.
                        if (gr == null || DzPy.T(DzPy.G(gr, "sablon")))
                            throw new DzHata("DZ-GORUNUS", gor);
                        if (!DzPy.Icinde(gor, eh["gorunusler"]))
                            throw new DzHata("DZ-GORUNUS", hu + " gorunuste gorunmuyor");
                        var k2 = DzPy.G(op, "kutu2d");
                        if (DzPy.T(k2))
                        {
                            double[] k2v = DzPy.Vek(k2);
                            // A supplied 2D box must not overlap any existing note box in that
                            // view. Without "kutu2d" no overlap test is made.
                            if (NotKutulari(M, gor).Any(x => Kutu2dOrtusur(k2v, x)))
                                throw new DzHata("DZ-ETIKET-CAKISMA", hu + " " + gor);
                        }

                        string eu = ctx.UidVer(M, DzPy.Sz(op["gecici"]), 0);
                        var etiket = ElemanVarsayilan();
                        etiket["uid"] = eu;
                        etiket["kategori"] = "ETIKET";
                        etiket["etiketHedef"] = hu;
                        etiket["gorunusler"] = DzPy.Dizi(new JsonNode[] { gor });
                        etiket["tip"] = DzPy.K(DzPy.G(op, "etiketTipi"));
                        if (DzPy.T(DzPy.G(op, "nokta")))
                        {
                            // The array is cloned because a System.Text.Json node can have only
                            // one parent. Cloning also keeps the operation's own "nokta" unchanged
                            // when z is appended.
                            var en = (JsonArray)op["nokta"]!.DeepClone();
                            en.Add(0);                         // nokta (x, y) + z=0
                            etiket["konum"] = en;
                        }
                        else
                        {
                            // Without a point, the label takes a copy of the target element's
                            // position.
                            etiket["konum"] = DzPy.K(eh["konum"]);
                        }
                        etiket["kutu2d"] = DzPy.K(k2);

                        M.E[eu] = etiket;
                        ctx.Olustu(DzPy.Sz(op["gecici"]), new List<string> { eu });
                        break;

                    case "KAPAK_KOY":
                        // Only categories listed in DzSabit.Kapakli accept caps, and at least one
                        // open end must exist.
                        if (!DzSabit.Kapakli.Contains(DzPy.Sz(eh["kategori"])))
                            throw new DzHata("DZ-KAPAK-DESTEK", DzPy.Sz(eh["kategori"]));
                        var ut = AcikUclar(M, hu);
                        if (ut.Count == 0) throw new DzHata("DZ-KAPAK-ACIKUC-YOK", hu);
                        string tipU = DzPy.S(eh["tip"]);
                        // The target's type entry must define "kapakTipi". A null tip fails the
                        // same way.
                        if (!DzPy.T(DzPy.G(tipU != null ? DzPy.G(M.Nesne("tipler"), tipU) : null, "kapakTipi")))
                            throw new DzHata("DZ-REVIT-HATA", "kapak tipi borunun yonlendirme tercihlerinde tanimli degil");
                        var kuids = new List<string>();
                        // One cap element is created per open end, each with index i under the
                        // same temporary name. All of their uids are reported together, so the
                        // inverse deletes every one of them.
                        for (int i = 0; i < ut.Count; i++)
                        {
                            string ku2 = ctx.UidVer(M, DzPy.Sz(op["gecici"]), i);
                            var kapak = ElemanVarsayilan();
                            kapak["uid"] = ku2;
                            kapak["kategori"] = "OST_PipeFitting";
                            kapak["kapak"] = new JsonObject { ["hedef"] = hu, ["uc"] = DzPy.K(ut[i]) };
                            M.E[ku2] = kapak;
                            kuids.Add(ku2);
                        }
                        ctx.Olustu(DzPy.Sz(op["gecici"]), kuids);
                        break;

                    case "SISTEM_TIPI_ATA":
                        // No precondition is checked here; the value is replaced directly.
                        eh["sistem"] = DzPy.K(op["yeniSistem"]);
                        break;

                    case "ODA_YERLESTIR":
                        // Only unplaced OST_Rooms elements can be placed, and the requested level
                        // must exist in "seviyeler".
                        if (DzPy.S(eh["kategori"]) != "OST_Rooms") throw new DzHata("DZ-ODA", hu);
                        if (DzPy.T(eh["yerlesik"])) throw new DzHata("DZ-ODA-YERLESIK", hu);
                        var ss = M.Dizi("seviyeler").Where(s => DzPy.Esit(s["uid"], op["seviye"])).ToList();
                        if (ss.Count == 0) throw new DzHata("DZ-SEVIYE-YOK", DzPy.PyStr(op["seviye"]));
                        eh["yerlesik"] = true;
                        eh["seviye"] = DzPy.K(op["seviye"]);
                        var no = DzPy.A(op["nokta"]);
                        // x and y come from the operation's point and z from the level's "kot",
                        // each passed through Y1.
                        eh["konum"] = DzPy.Dizi(new JsonNode[] { DzPy.Y1(DzPy.D(no[0])), DzPy.Y1(DzPy.D(no[1])), DzPy.Y1(DzPy.D(ss[0]["kot"])) });
                        break;

                    case "ODA_KALDIR":
                        if (!DzPy.T(eh["yerlesik"])) throw new DzHata("DZ-ODA-YERLESIK", hu);
                        eh["yerlesik"] = false;
                        // Clearing konum to null is what the ODA_KALDIR inverse depends on reading
                        // beforehand.
                        eh["konum"] = null;
                        break;

                    case "BOYUTLA":
                        if (DzPy.T(eh["grupta"])) throw new DzHata("DZ-GRUP", hu);
                        if (!DzPy.T(DzPy.G(eh, "parametrik"))) throw new DzHata("DZ-PARAM-SALTOKUNUR", hu + " parametrik olmayan boşluk");
                        var bp = DzPy.O(eh["p"]);
                        // ÖN-DENETİM: yeni dalındaki Genişlik/Yükseklik yazımından ÖNCE
                        foreach (string ak in new[] { "Genislik", "Yukseklik" })
                            if (!bp.ContainsKey(ak)) throw new DzHata("DZ-PARAM-YOK", hu + " " + ak);
                        var ok = DzPy.O(op["yeni"]);
                        bp["Genislik"] = DzPy.K(ok["Genislik"]);
                        bp["Yukseklik"] = DzPy.K(ok["Yukseklik"]);
                        eh["duzlemKutu"] = DzPy.K(ok["duzlemKutu"]);
                        break;

                    case "SEVIYE_ATA":
                        if (DzPy.T(eh["grupta"])) throw new DzHata("DZ-GRUP", hu);
                        var sKot = new Dictionary<string, double>();
                        // Level elevations are keyed by Anahtar, and the current and new levels
                        // are both looked up in this map.
                        foreach (var s in M.Dizi("seviyeler")) sKot[DzPy.Anahtar(s["uid"])] = DzPy.D(s["kot"]);
                        string yeniSev = DzPy.Anahtar(op["yeniSeviye"]), eskiSev = DzPy.Anahtar(eh["seviye"]);
                        if (!sKot.ContainsKey(yeniSev) || DzPy.Bos(eh["seviye"]) || !sKot.ContainsKey(eskiSev))
                            throw new DzHata("DZ-SEVIYE-YOK", DzPy.PyStr(op["yeniSeviye"]));
                        var sp = DzPy.O(eh["p"]);
                        if (sp.ContainsKey("Ofset") && !DzPy.Bos(sp["Ofset"]))
                            sp["Ofset"] = DzPy.Y1(DzPy.D(sp["Ofset"]) + sKot[eskiSev] - sKot[yeniSev]);
                        eh["seviye"] = DzPy.K(op["yeniSeviye"]);
                        break;

                    case "SIL":
                        if (DzPy.T(eh["pinned"])) throw new DzHata("DZ-PIN", hu);
                        if (DzPy.T(eh["grupta"])) throw new DzHata("DZ-GRUP", hu);
                        ctx.Silinen.AddRange(SilBagimli(M, hu));
                        // The method returns instead of breaking, so a deletion never produces a
                        // per-type warning.
                        return;

                    default:
                        throw new DzHata("DZ-ISLEM-TURU", tur);
                }

                // After any successful non-deleting change, including a swallowed parameter write,
                // the element's "uyariUret" entry for this type becomes a Warning that names the
                // target.
                if (DzPy.O(eh["uyariUret"]).ContainsKey(tur))
                    ctx.Uyarilar.Add(new JsonObject
                    {
                        ["siddet"] = "Warning",
                        ["metin"] = DzPy.K(eh["uyariUret"][tur]),
                        ["elemanlar"] = DzPy.Dizi(new JsonNode[] { hu }),
                    });
                break;
        }
    }

    // ---------- ters plan üretimi ----------

    /// <returns>(ters işlem ya da null, geri döndürülebilir mi, temel nedeni)</returns>
    public static (JsonObject? ters, bool geriAlinabilir, string? neden) TersUret(
        DzModel M, JsonObject op, IReadOnlyList<string> olusturulan)
    {
        string tur = DzPy.Sz(op["tur"]);
        string hu = DzPy.S(DzPy.G(op, "hedef"));

        switch (tur)
        {
            // The inverse swaps the values: its "yeni" is the parameter's current model value and
            // its "eski" is the value being applied.
            case "PARAM_ATA":
                var pa = DzPy.Sz(op["param"]);
                var eski = DzPy.K(DzPy.G(M.El(hu)["p"], pa));
                return (new JsonObject
                {
                    ["tur"] = "PARAM_ATA",
                    ["hedef"] = hu,
                    ["param"] = DzPy.K(op["param"]),
                    ["yeni"] = eski,
                    ["eski"] = DzPy.K(op["yeni"]),
                }, true, null);

            case "TIP_DEGISTIR":
                return (new JsonObject
                {
                    ["tur"] = "TIP_DEGISTIR",
                    ["hedef"] = hu,
                    ["yeniTip"] = DzPy.K(M.El(hu)["tip"]),
                    ["eskiTip"] = DzPy.K(op["yeniTip"]),
                }, true, null);

            // Each vector component is negated, so applying the move and then its inverse returns
            // konum, kutu and eksen to their starting values.
            case "TASI":
                var tv = DzPy.A(op["vektor"]).Select(x => DzPy.Eksi(x));
                return (new JsonObject { ["tur"] = "TASI", ["hedef"] = hu, ["vektor"] = DzPy.Dizi(tv) }, true, null);

            case "KAPAK_KOY":
            case "OLUSTUR":
            case "ETIKET_EKLE":
                // Every creating type is undone by deleting exactly the uids it produced, relying
                // on SIL_KENDI skipping uids that are already gone.
                return (new JsonObject { ["tur"] = "SIL_KENDI", ["hedefler"] = DzPy.Dizi(olusturulan) }, true, null);

            case "SISTEM_TIPI_ATA":
                {
                    var oncekiSistem = M.El(hu)["sistem"];
                    // With no prior system recorded there is nothing to assign back, so the change
                    // is reported as irreversible along with its reason.
                    if (DzPy.Bos(oncekiSistem))
                        return (null, false, "sistem atamasini kaldiran dogrudan Revit yontemi yok [CIKARIM]");
                    return (new JsonObject
                    {
                        ["tur"] = "SISTEM_TIPI_ATA",
                        ["hedef"] = hu,
                        ["yeniSistem"] = DzPy.K(oncekiSistem),
                    }, true, null);
                }

            case "ODA_YERLESTIR":
                // ters: ODA_KALDIR
                return (new JsonObject { ["tur"] = "ODA_KALDIR", ["hedef"] = hu }, true, null);

            case "ODA_KALDIR":
                // ters: ODA_YERLESTIR (önceki seviye ve nokta(x,y) bilgisinden)
                var odaE = M.El(hu);
                // Placement is rebuilt from the room's current level and the x and y of its
                // position. This needs the room to still be placed, because ODA_KALDIR sets konum
                // to null.
                return (new JsonObject
                {
                    ["tur"] = "ODA_YERLESTIR",
                    ["hedef"] = hu,
                    ["seviye"] = DzPy.K(odaE["seviye"]),
                    ["nokta"] = DzPy.Dizi(DzPy.A(odaE["konum"]).Take(2).Select(DzPy.K)),
                }, true, null);

            case "BOYUTLA":
                var be = M.El(hu);
                // The current width, height and plane box become the inverse's "yeni", and the
                // operation's "iliski" is carried over unchanged.
                return (new JsonObject
                {
                    ["tur"] = "BOYUTLA",
                    ["hedef"] = hu,
                    ["iliski"] = DzPy.K(DzPy.G(op, "iliski")),
                    ["yeni"] = new JsonObject
                    {
                        ["Genislik"] = DzPy.K(DzPy.G(be["p"], "Genislik")),
                        ["Yukseklik"] = DzPy.K(DzPy.G(be["p"], "Yukseklik")),
                        ["duzlemKutu"] = DzPy.K(DzPy.G(be, "duzlemKutu")),
                    },
                }, true, null);

            case "SEVIYE_ATA":
                return (new JsonObject
                {
                    ["tur"] = "SEVIYE_ATA",
                    ["hedef"] = hu,
                    ["yeniSeviye"] = DzPy.K(M.El(hu)["seviye"]),
                }, true, null);

            case "SIL_KENDI":
            case "SIL":
                // Deletions never get an inverse.
                return (null, false, "silinen eleman geri getirilemez");

            default:
                throw new DzHata("DZ-ISLEM-TURU", tur);
        }
    }

    /// <summary>SIL ve SIL_KENDI ⇒ geri alınamaz</summary>
    public static bool? IslemGeriAlinabilir(JsonObject op)
    {
        // The result is three-valued: false and true are decided from the type alone, while null
        // defers to TersUret, which must inspect the model. Unknown types count as reversible
        // here.
        switch (DzPy.S(op["tur"]))
        {
            case "SIL":
            case "SIL_KENDI":
                return false;
            case "SISTEM_TIPI_ATA":
                return null;    // TersUret kararına bırak
            default:
                return true;
        }
    }
}
