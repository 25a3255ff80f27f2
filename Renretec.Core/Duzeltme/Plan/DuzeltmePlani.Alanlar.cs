/*
 * Computes per-element field values the correction planner reads and compares, works out which
 * fields each operation type reads and writes, and provides helpers that allocate new uids and
 * delete elements together with their dependants. AlanDegeri is the single field reader: Duz,
 * Anlik and the "gorunur:", "geo" and "p:" field names all pass through it or share its branches.
 * OkunanAlanlar and YazilanAlanlar map an operation's "tur" to uid/field lists. AlanBirlestir
 * merges those lists, and Anlik turns them into a snapshot of the current values. YeniUid and
 * SilBagimli change the model in place.
 */
using System.Text.Json.Nodes;

namespace Renretec.Core.Duzeltme.Plan;

public sealed partial class DuzeltmePlani
{
    // ==================================================================================
    // düz görünüm (kendi alanları + iliski:: türetilmişleri)
    // ==================================================================================

    /// <summary>
    /// Python: acik_uclar(M, uid). Elemanın açık uçlarından, başka bir elemanın kapağıyla
    /// kapatılmamış olanlar.
    /// </summary>
    public static JsonArray AcikUclar(DzModel M, string uid)
    {
        // Gathers every "uc" that some element's "kapak" closes on this uid, comparing by the
        // DzPy.Anahtar key. An end listed in acikUclar is returned only if no such cap covers it,
        // and the original order is kept.
        var b = M.El(uid);
        var kapali = new HashSet<string>();
        foreach (var en in M.E)
        {
            var k = en.Value["kapak"];
            if (DzPy.T(k) && DzPy.S(k["hedef"]) == uid)
            {
                kapali.Add(DzPy.Anahtar(k["uc"]));
            }
        }

        return DzPy.Dizi(
            DzPy.Ad(b["acikUclar"]).Where(u => !kapali.Contains(DzPy.Anahtar(u))).Select(DzPy.K));
    }

    /// <summary>Python: gorunus(M, vuid) (None olursa null).</summary>
    public static JsonObject? Gorunus(DzModel M, string vuid)
    {
        foreach (var v in M.Dizi("gorunusler"))
        {
            // The uid comparison runs before the null check, so a null vuid only matches if an
            // entry's uid also reads as null, and the check then rejects it.
            if (DzPy.S(v["uid"]) == vuid && vuid is not null)
            {
                return (JsonObject)v!;
            }
        }

        return null;
    }

    /// <summary>Python: duzgorunum(a). Eleman düz görünümü + "etiketli" + iliski:: açılımı.</summary>
    public static JsonObject Duz(DzModel M, string uid)
    {
        var a = M.El(uid);
        var r = new JsonObject();
        // Builds the flat view in three steps: the fixed DuzAlanlari fields, then the derived
        // "etiketli" and uncapped "acikUclar", then each parameter under a "p:" prefix. A
        // parameter "Genislik" therefore appears as "p:Genislik", which is the same name
        // AlanDegeri accepts.
        foreach (var f in DuzAlanlari)
        {
            r[f] = DzPy.K(a[f]);
        }

        r["etiketli"] = Etiketli(M, uid);
        r["acikUclar"] = AcikUclar(M, uid);
        foreach (var kv in DzPy.O(a["p"]))
        {
            r["p:" + kv.Key] = DzPy.K(kv.Value);
        }

        return r;
    }

    /// <summary>
    /// Python: alan_degeri(M, uid, alan) — planlayıcının gördüğü ve r_bekle'nin doğruladığı
    /// görünüm. uid silinmiş/kalkmışsa null.
    /// </summary>
    public static JsonNode? AlanDegeri(DzModel M, string uid, string alan)
    {
        // "var" is handled before the existence check, so it reports presence for a deleted uid
        // instead of returning null like every other field.
        if (alan == "var")
        {
            return M.Has(uid);
        }

        if (!M.Has(uid))
        {
            return null;
        }

        var a = M.El(uid);
        if (alan.StartsWith("gorunur:", StringComparison.Ordinal))
        {
            // Strips the 8-character "gorunur:" prefix, so "gorunur:V1" asks whether "V1" is in
            // the element's gorunusler.
            var g = alan[8..];
            return DzPy.Icinde(g, a["gorunusler"]);
        }

        if (alan == "bagliOlanlar")
        {
            // Sorted so that two reads of the same set compare equal regardless of list order.
            return DzPy.Dizi(DzPy.Sirali(DzPy.Ad(a["bagliOlanlar"]).Select(DzPy.Sz)));
        }

        if (alan == "geo")
        {
            // Geometry is reduced to one DzPy.Ozet value over these eight keys, so any change in
            // any of them changes "geo" as a whole.
            var o = new JsonObject();
            foreach (var f in new[] { "eksen", "kesit", "yalitim", "duvar", "doseme", "kutu", "duzlemKutu", "daire" })
            {
                o[f] = DzPy.K(DzPy.G(a, f));
            }

            return DzPy.Ozet(o);
        }

        // This check comes after the special names, so "var", "bagliOlanlar" and "geo" never reach
        // the DuzAlanlari lookup.
        if (DuzAlanlari.Contains(alan))
        {
            return DzPy.K(a[alan]);
        }

        if (alan == "etiketli")
        {
            return Etiketli(M, uid);
        }

        if (alan == "acikUclar")
        {
            return AcikUclar(M, uid);
        }

        if (alan.StartsWith("p:", StringComparison.Ordinal))
        {
            var param = alan[2..];
            return DzPy.K(DzPy.G(a["p"], param));
        }

        // An unrecognised field name yields null, which is the same result as a missing uid.
        return null;
    }

    // ==================================================================================
    // op risk + okunan/yazılan alanlar
    // ==================================================================================

    /// <summary>Python: param_turu(M, ad). Tanınmayan ad → "metin" (eski kayıt).</summary>
    public static string ParamTuru(DzModel M, string ad) =>
        DzPy.S(DzPy.G(M.Nesne("parametreTurleri"), ad)) ?? "metin";

    /// <summary>
    /// Python: op_risk(M, op). PARAM_ATA'nın riski parametre türüne bağlıdır. OP_RISK'ta
    /// anahtarı olmayan bir token <see cref="KeyNotFoundException"/> fırlatır.
    /// </summary>
    public static string OpRiski(DzModel M, JsonObject op)
    {
        // PARAM_ATA is checked before the table lookup, so its risk comes from the parameter's
        // registered type. A parameter whose type is in GeometriParamTurleri is "GEOMETRI"; any
        // other, including an unregistered one that falls back to "metin", is "VERI".
        var t = DzPy.Sz(op["tur"]);
        if (t == "PARAM_ATA")
        {
            return DzSabit.GeometriParamTurleri.Contains(ParamTuru(M, DzPy.Sz(op["param"]))) ? "GEOMETRI" : "VERI";
        }

        if (!DzSabit.OpRisk.TryGetValue(t, out var r))
        {
            throw new KeyNotFoundException(t);
        }

        return r;
    }

    /// <summary>Python: okunan_alanlar(M, op). Düzeltme_Engine.md §Bağımlılık haritası.</summary>
    public static AlanHaritasi OkunanAlanlar(DzModel M, JsonObject op)
    {
        var t = DzPy.Sz(op["tur"]);
        var r = new AlanHaritasi();
        // hedef may be null; branches that key on related uids or on "hedefler" do not use it.
        var hedef = DzPy.S(op["hedef"]);

        if (t == "PARAM_ATA")
        {
            r.Koy(hedef, TemelAlanlarla(new[] { "p:" + DzPy.Sz(op["param"]), "grupta" }));
        }
        else if (t == "TIP_DEGISTIR")
        {
            r.Koy(hedef, TemelAlanlarla(new[] { "grupta", "pinned" }));
        }
        else if (t == "TASI")
        {
            r.Koy(hedef, TemelAlanlarla(new[] { "konum", "pinned", "grupta" }));
        }
        else if (t == "ETIKET_EKLE")
        {
            var alanlar = TemelAlanlarla(new[] { "etiketli", "gorunur:" + DzPy.Sz(op["gorunus"]) });
            // The label position is only read when the operation carries a truthy "nokta".
            if (DzPy.T(DzPy.G(op, "nokta")))
            {
                alanlar.Add("konum");
            }

            r.Koy(hedef, alanlar);
        }
        else if (t == "KAPAK_KOY")
        {
            r.Koy(hedef, TemelAlanlarla(new[] { "acikUclar" }));
        }
        else if (t == "SISTEM_TIPI_ATA")
        {
            r.Koy(hedef, TemelAlanlarla(new[] { "sistem" }));
        }
        else if (t == "ODA_YERLESTIR" || t == "ODA_KALDIR")
        {
            r.Koy(hedef, TemelAlanlarla(new[] { "yerlesik", "konum" }));
        }
        else if (t == "SIL")
        {
            // Parameter fields are added only when the target still exists; they are sorted and
            // prefixed, so parameters B and A become "p:A", "p:B".
            var eski = M.ElVeyaNull(hedef);
            var alanlar = TemelAlanlarla(new[] { "konum", "pinned", "grupta", "etiketli", "bagliOlanlar", "seviye", "sistem" });
            if (eski is not null)
            {
                alanlar.AddRange(DzPy.Sirali(DzPy.O(eski["p"]).Select(kv => kv.Key)).Select(k => "p:" + k));
            }

            r.Koy(hedef, alanlar);
        }
        else if (t == "OLUSTUR")
        {
            // Key presence decides this, so a "duzlemKutu" key holding null still adds "geo" to
            // each related uid.
            var duzlemKutu = op.ContainsKey("duzlemKutu");
            foreach (var u in IliskiUidler(DzPy.G(op, "iliski")))
            {
                r.Koy(u, duzlemKutu
                    ? new List<string> { "var", "tip", "konum", "geo" }
                    : new List<string> { "var", "tip", "konum" });
            }
        }
        else if (t == "BOYUTLA")
        {
            foreach (var u in IliskiUidler(DzPy.G(op, "iliski")))
            {
                r.Koy(u, new List<string> { "var", "tip", "konum", "geo" });
            }

            // Unlike the other branches, the target's list is written out in full here rather than
            // built with TemelAlanlarla.
            r.Koy(hedef, new List<string> { "var", "kategori", "p:Genislik", "p:Yukseklik", "geo" });
        }
        else if (t == "SEVIYE_ATA")
        {
            r.Koy(hedef, TemelAlanlarla(new[] { "seviye", "konum", "p:Ofset", "grupta" }));
        }
        else if (t == "SIL_KENDI")
        {
            foreach (var u in DzPy.A(op["hedefler"]))
            {
                r.Koy(DzPy.Sz(u), new List<string> { "var", "kategori" });
            }
        }
        else
        {
            // An unknown operation type fails here rather than reading nothing.
            throw new DzHata("DZ-ISLEM-TURU", t);
        }

        return r;
    }

    /// <summary>Python: yazilan_alanlar(op).</summary>
    public static List<string> YazilanAlanlar(JsonObject op)
    {
        // Every type writes "var"; a type not listed here, such as SIL or OLUSTUR, writes only
        // "var".
        var t = DzPy.Sz(op["tur"]);
        return t switch
        {
            "PARAM_ATA" => ["var", "p:" + DzPy.Sz(op["param"])],
            "TIP_DEGISTIR" => ["var", "tip"],
            "TASI" => ["var", "konum"],
            "SISTEM_TIPI_ATA" => ["var", "sistem"],
            "ODA_YERLESTIR" or "ODA_KALDIR" => ["var", "yerlesik", "konum"],
            "BOYUTLA" => ["var", "p:Genislik", "p:Yukseklik"],
            "SEVIYE_ATA" => ["var", "seviye", "p:Ofset", "konum"],
            _ => ["var"],
        };
    }

    // ==================================================================================
    // op-özel okuma yardımcıları
    // ==================================================================================

    /// <summary>Python: iliski_uidler.</summary>
    public static List<string> IliskiUidler(JsonNode? il)
    {
        // A set removes uids repeated across relation keys. For example
        // {"host":"A","ic":["B","A"]} gives ["A","B"] after sorting.
        var ss = new HashSet<string>();
        if (il is JsonObject io)
        {
            foreach (var kv in io)
            {
                if (kv.Value is JsonArray ja)
                {
                    foreach (var x in ja)
                    {
                        ss.Add(DzPy.Sz(x));
                    }
                }
                else if (DzPy.T(kv.Value))
                {
                    ss.Add(DzPy.Sz(kv.Value));
                }
            }
        }

        return DzPy.Sirali(ss);
    }

    // ==================================================================================
    // anlık durum (göz zinciri)
    // ==================================================================================

    /// <summary>Python: anlik(M, alanmap).</summary>
    public static JsonObject Anlik(DzModel M, AlanHaritasi alanmap)
    {
        var r = new JsonObject();
        // Iterates uids in sorted order so the snapshot's key order does not depend on insertion
        // order.
        foreach (var uid in DzPy.Sirali(alanmap.Sira))
        {
            var sinif = new JsonObject();
            foreach (var f in alanmap.Harita[uid])
            {
                sinif[f] = AlanDegeri(M, uid, f);
            }

            r[uid] = new JsonObject
            {
                ["alanlar"] = sinif,
                ["ozet"] = DzPy.Ozet(sinif),
            };
        }

        return r;
    }

    /// <summary>
    /// Bir AlanHaritasının alanlarını başka bir AlanHaritasına, aynı varlığın aynı alanını
    /// iki kez eklemeden birleştirir.
    /// </summary>
    public static void AlanBirlestir(AlanHaritasi hedef, AlanHaritasi ek)
    {
        foreach (var u in ek.Sira)
        {
            // New fields are appended to the list that hedef.Al returns for u, keeping the
            // existing order. A field is only skipped if it is already present for that same uid.
            var l = hedef.Al(u);
            foreach (var f in ek.Harita[u])
            {
                if (!l.Contains(f))
                {
                    l.Add(f);
                }
            }
        }
    }

    // ==================================================================================
    // uygulayıcıların ortak yardımcıları
    // ==================================================================================

    /// <summary>
    /// Python: yeni_uid(M) — modelin sayacını artırıp yeni bir "Y-" uid'si döndürür.
    /// </summary>
    public static string YeniUid(DzModel M)
    {
        // The counter is written back before returning, so each call yields the next number: a
        // stored 41 becomes 42 and gives "Y-42".
        var n = (long)DzPy.D(M.Kok["_sayac"]) + 1;
        M.Kok["_sayac"] = n;
        return "Y-" + n;
    }

    /// <summary>
    /// Python: sil_bagimli(M, uid). uid'yi ve ona etiket, kapak ya da host olarak bağlı
    /// elemanları siler; kalan elemanların bagliOlanlar listelerinden silinenleri çıkarır.
    /// Döner: [uid] + bağımlı uid'ler (sıralı).
    /// </summary>
    public static List<string> SilBagimli(DzModel M, string uid)
    {
        var bag = new List<string>();
        // Only direct dependants are found, meaning elements labelling, capping or hosted on uid;
        // elements that depend on those dependants are not collected.
        foreach (var kv in M.E)
        {
            if (kv.Key == uid)
            {
                continue;
            }

            var e = kv.Value;
            if (DzPy.S(e["etiketHedef"]) == uid
                || (DzPy.T(e["kapak"]) && DzPy.S(e["kapak"]!["hedef"]) == uid)
                || DzPy.S(DzPy.G(e["iliski"], "host")) == uid)
            {
                bag.Add(kv.Key);
            }
        }

        bag = DzPy.Sirali(bag);
        var sil = new HashSet<string>(bag) { uid };
        // Removal runs in its own loop after the scan over M.E has finished.
        foreach (var silinecek in new[] { uid }.Concat(bag))
        {
            M.E.Remove(silinecek);
        }

        foreach (var kv in M.E)
        {
            var e = (JsonObject)kv.Value;
            // Drops every deleted uid from each surviving element's bagliOlanlar; entries that do
            // not read as a string are kept.
            e["bagliOlanlar"] = DzPy.Dizi(DzPy.Ad(e["bagliOlanlar"]).Where(x =>
            {
                var s = DzPy.S(x);
                return s is null || !sil.Contains(s);
            }).Select(DzPy.K));
        }

        // The deleted uid always comes first, followed by its dependants in sorted order.
        var ret = new List<string> { uid };
        ret.AddRange(bag);
        return ret;
    }
}
