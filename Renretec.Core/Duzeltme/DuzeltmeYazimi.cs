/*
 * Checks, writes and undoes correction plans on a document through an IDuzeltmeDegistirici.
 * AdayEngelleri screens a candidate plan before anything is written: it checks the operation
 * types, the writable parameters and whether type ids resolve. Yaz then applies a record's
 * operations in order, reads each PARAM_ATA value back through DegerEsit, and fills a map from
 * temporary to real ids for created tags; Esle uses that map to rewrite a deep copy of the record.
 * For undo, TersListesi picks confirmed operations in reverse, TersEngelleri screens their
 * inverses and TersYaz applies them. Any failure throws AracHatasi and stops the loop, so Yenile
 * is reached only after every operation succeeds.
 */
using System.Text.Json.Nodes;
using Renretec.Core.Duzeltme.Plan;
using Renretec.Core.Sunucu;

namespace Renretec.Core.Duzeltme;

/// <summary>
/// Düzeltme yazımı: yazılabilen ve tersi üretilebilen işlem türleri, aday engelleri,
/// geri-okuma toleransı, tip/etiket-tipi kimlik çözümü, yazım, kimlik eşleme ve tersine çevirme.
/// </summary>
public static class DuzeltmeYazimi
{
    /// <summary>Yazılmayan işlem türü engelinin sebebi.</summary>
    public const string HenuzYazilmiyor = "bu işlem türü üründe henüz yazılmıyor";
    /// <summary>DZ-GERI-OKUMA uzunluk toleransı: 0.01 mm.</summary>
    public const double GeriOkumaToleransiMm = 0.01;

    /// <summary>Dokümana yazılabilen işlem türleri.</summary>
    public static readonly IReadOnlyList<string> YazilanTurler = new[]
    {
        "PARAM_ATA", "ETIKET_EKLE", "TASI", "TIP_DEGISTIR", "SEVIYE_ATA",
    };
    /// <summary>Tersi yazılabilen işlem türleri.</summary>
    public static readonly IReadOnlyList<string> TersTurler = new[]
    {
        "PARAM_ATA", "TASI", "TIP_DEGISTIR", "SEVIYE_ATA", "SIL_KENDI",
    };
    /// <summary>Yazılan PARAM_ATA parametreleri ve değer türleri.</summary>
    public static readonly IReadOnlyDictionary<string, string> YazilanParametreler =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Mark"] = "metin", ["Comments"] = "metin", ["Number"] = "metin",
            ["Sheet Number"] = "metin", ["Sill Height"] = "uzunluk",
        };

    /// <summary>
    /// Builds one obstacle record; the "ayrinti" key is present only when a detail is given, so
    /// readers must treat it as optional.
    /// </summary>
    static JsonObject Engel(string planId, string tur, string neden, string? ek = null)
    {
        var o = new JsonObject { ["planId"] = planId, ["tur"] = tur, ["neden"] = neden };
        if (ek != null) o["ayrinti"] = ek;
        return o;
    }

    /// <summary>Adaydaki yazılamayan işlemler için engel listesi; aday yoksa boş liste.</summary>
    public static List<JsonObject> AdayEngelleri(DzModel M, string planId, JsonObject? aday)
    {
        var engel = new List<JsonObject>();
        // A null candidate yields an empty list, meaning no obstacles, rather than an error.
        if (aday == null) return engel;
        foreach (var iN in DzPy.Ad(aday["islemler"]))
        {
            var i = DzPy.O(iN);
            var tur = DzPy.S(i["tur"]) ?? "?";
            // Types outside YazilanTurler get the generic reason and skip all further checks; a
            // type that reads as null is reported as "?".
            if (!YazilanTurler.Contains(tur)) { engel.Add(Engel(planId, tur, HenuzYazilmiyor)); continue; }
            switch (tur)
            {
                case "PARAM_ATA":
                {
                    // A missing parameter name becomes "", which is not a key in
                    // YazilanParametreler, so it lands in the not-written obstacle with an empty
                    // detail.
                    var p = DzPy.S(i["param"]) ?? "";
                    if (!YazilanParametreler.TryGetValue(p, out var tip))
                    { engel.Add(Engel(planId, tur, "bu parametre üründe henüz yazılmıyor", p)); continue; }
                    var y = i["yeni"];
                    // Length parameters need a numeric value, for example "Sill Height" with 900.
                    // Text parameters accept an empty value or anything that reads as a string.
                    bool ok = tip == "uzunluk" ? DzPy.SayiMi(y) : DzPy.Bos(y) || DzPy.S(y) != null;
                    if (!ok) engel.Add(Engel(planId, tur, "değer türü parametreye uymuyor (" + tip + ")", p));
                    break;
                }
                case "ETIKET_EKLE":
                {
                    // An unknown target is always reported. An unresolved tag-type id is reported
                    // only when the second condition on the etiketTipi field also holds.
                    if (!M.Has(DzPy.S(i["hedef"]))
                        || (EtiketTipiKimligi(M, DzPy.Sz(i["hedef"]), DzPy.S(DzPy.G(i, "etiketTipi"))) == null
                            && DzPy.T(DzPy.G(i, "etiketTipi"))))
                        engel.Add(Engel(planId, tur, "etiket tipinin Revit kimliği dökümde yok", DzPy.S(DzPy.G(i, "etiketTipi"))));
                    break;
                }
                case "TIP_DEGISTIR":
                {
                    var yt = DzPy.S(i["yeniTip"]);
                    // A null or unknown new type name also blocks, because TipKimligi returns null
                    // for both.
                    if (TipKimligi(M, yt) == null) engel.Add(Engel(planId, tur, "yeni tipin Revit kimliği dökümde yok", yt));
                    break;
                }
            }
        }
        return engel;
    }

    /// <summary>Tip adının dökümdeki kimliği; çözülmezse null.</summary>
    public static long? TipKimligi(DzModel M, string? tipAdi)
    {
        if (tipAdi == null) return null;
        // Only positive ids count; an id of zero or below is treated the same as a missing entry
        // under "tipler".
        return DzPy.TamMi(DzPy.G(DzPy.G(M.Nesne("tipler"), tipAdi), "id"), out var v) && v > 0 ? v : (long?)null;
    }

    /// <summary>Hedefin kategorisine göre dökümdeki etiket-tipi kimliği; çözülmezse null.</summary>
    public static long? EtiketTipiKimligi(DzModel M, string? hedef, string? etiketTipi)
    {
        if (!M.Has(hedef)) return null;
        // The tag type is looked up by the target's category, one entry per category. A null
        // etiketTipi accepts whatever entry that category has.
        var item = DzPy.G(DzPy.G(M.Kok, "etiketTipleri"), DzPy.Sz(M.El(hedef)["kategori"]));
        // A named etiketTipi must equal the entry's "tip", otherwise the lookup fails even if the
        // category has an id.
        if (item == null || (etiketTipi != null && DzPy.S(DzPy.G(item, "tip")) != etiketTipi)) return null;
        return DzPy.TamMi(DzPy.G(item, "id"), out var v) && v > 0 ? v : (long?)null;
    }

    /// <summary>Geri-okuma karşılaştırması: sayılar ±<see cref="GeriOkumaToleransiMm"/>, metin tam.</summary>
    public static bool DegerEsit(JsonNode? okunan, JsonNode? beklenen)
    {
        // When the expected value is numeric, the read value must also be numeric and within 0.01.
        // For example, an expected 900 matches a read 900.004 but not 900.02.
        if (DzPy.SayiMi(beklenen)) return DzPy.SayiMi(okunan) && Math.Abs(DzPy.D(okunan) - DzPy.D(beklenen)) <= GeriOkumaToleransiMm;
        var a = DzPy.S(okunan); var b = DzPy.S(beklenen);
        // Text is compared with null treated as "". Each side must be empty or readable as text,
        // so two non-text values do not match even though both come out as null.
        return (a ?? "") == (b ?? "") && (DzPy.Bos(okunan) || a != null) && (DzPy.Bos(beklenen) || b != null);
    }

    /// <summary>Kayıttaki planların dokümana yazımı. PARAM_ATA değeri yazımdan sonra geri okunur;
    /// ETIKET_EKLE ile oluşan etiketin kimliği <c>eslesme</c>'ye kaydolur.</summary>
    public static void Yaz(IDuzeltmeDegistirici d, DzModel M, JsonObject kayit, Dictionary<string, string> eslesme)
    {
        // Walks plans in record order and then their operations in order; each entry holds the
        // operation under "islem" next to its "sonrasi" and "olusturulan".
        foreach (var pkN in DzPy.A(kayit["planlar"]))
        foreach (var iN in DzPy.A(pkN!["islemler"]))
        {
            var i = DzPy.O(iN!["islem"]);
            var tur = DzPy.Sz(i["tur"]);
            var hedef = DzPy.Sz(i["hedef"]);
            switch (tur)
            {
                case "PARAM_ATA":
                {
                    var p = DzPy.Sz(i["param"]);
                    d.ParamAta(hedef, p, DzPy.K(i["yeni"]));
                    // The value is read back immediately after writing; a mismatch throws and the
                    // remaining operations are not sent.
                    if (!DegerEsit(d.ParamOku(hedef, p), i["yeni"]))
                        throw new AracHatasi(-32004, "DZ-GERI-OKUMA: " + hedef + " " + p + " yazilan deger geri okunamadi (islem geri alinir).");
                    break;
                }
                case "TASI":
                    d.Tasi(hedef, DzPy.Vek(i["vektor"]));
                    break;
                case "TIP_DEGISTIR":
                    // The type id is resolved from the model at write time; an unresolved name
                    // throws before anything is sent for this operation.
                    d.TipDegistir(hedef, TipKimligi(M, DzPy.S(i["yeniTip"])) is { } ty ? ty : throw new AracHatasi(-32602, "tip kimligi yok: " + DzPy.PyStr(i["yeniTip"])));
                    break;
                case "SEVIYE_ATA":
                    d.SeviyeAta(hedef, DzPy.Sz(i["yeniSeviye"]),
                        DzPy.G(iN["sonrasi"], "p:Ofset") is var of && DzPy.SayiMi(of) ? DzPy.D(of) : (double?)null);
                    break;
                case "ETIKET_EKLE":
                {
                    var nokta = DzPy.T(DzPy.G(i, "nokta")) ? DzPy.Vek(i["nokta"]) : null;
                    // The tag-type id may be null when it cannot be resolved, and it is passed on
                    // as is.
                    var id = d.EtiketEkle(hedef, DzPy.Sz(i["gorunus"]),
                        EtiketTipiKimligi(M, hedef, DzPy.S(DzPy.G(i, "etiketTipi"))), nokta, DzPy.T(DzPy.G(i, "lider")));
                    var olusan = DzPy.A(iN["olusturulan"]);
                    // The entry must list exactly one created element: the temporary id that is
                    // mapped to the new real id. A repeated temporary id overwrites the earlier
                    // mapping.
                    if (olusan.Count != 1) throw new AracHatasi(-32603, "ETIKET_EKLE tek eleman olusturmali");
                    eslesme[DzPy.Sz(olusan[0])] = id;
                    break;
                }
                default:
                    // Types without a case here, including any that AdayEngelleri would have
                    // blocked, stop the write.
                    throw new AracHatasi(-32602, "bu işlem türü üründe henüz yazılmıyor: " + tur);
            }
        }
        // Runs once after all operations and is skipped if any of them throws.
        d.Yenile();
    }

    /// <summary>Kayıttaki geçici kimlikleri eşleşme haritasındaki gerçek kimliklerle değiştirir.
    /// Derin kopya döner; çağıranın kaydı değişmez.</summary>
    public static JsonObject Esle(JsonObject kayit, IReadOnlyDictionary<string, string> es)
    {
        // Ids without a mapping are kept unchanged.
        string Cev(string u) => es.TryGetValue(u, out var g) ? g : u;
        JsonArray Dizi(JsonNode? a) => DzPy.Dizi(DzPy.Ad(a).Select(x => Cev(DzPy.Sz(x)!)));
        // Works on a deep clone, so every rewrite below leaves the caller's record as it was.
        var post = (JsonObject)kayit.DeepClone();
        foreach (var pkN in DzPy.A(post["planlar"]))
        foreach (var iN in DzPy.A(pkN!["islemler"]))
        {
            var i = DzPy.O(iN!);
            i["olusturulan"] = Dizi(i["olusturulan"]);
            if (i["ters"] is JsonObject ters && ters.ContainsKey("hedefler")) ters["hedefler"] = Dizi(ters["hedefler"]);
            // For these creating types, the keys of "onceki" and "sonrasi" are ids and are
            // remapped. A missing or non-object field becomes an empty object.
            if (DzPy.S(i["tur"]) is "ETIKET_EKLE" or "OLUSTUR" or "KAPAK_KOY")
            {
                JsonObject Coz(JsonNode? n) { var o = new JsonObject(); var s = n as JsonObject ?? new JsonObject();
                    foreach (var p in s) o[Cev(p.Key)] = DzPy.K(p.Value); return o; }
                i["onceki"] = Coz(i["onceki"]);
                i["sonrasi"] = Coz(i["sonrasi"]);
            }
        }
        var olu = new JsonObject();
        // The top-level "olusturulan" map has each of its id lists remapped too.
        foreach (var kv in DzPy.O(post["olusturulan"])) olu[kv.Key] = Dizi(kv.Value);
        post["olusturulan"] = olu;
        return post;
    }

    /// <summary>Ters-listesi: hatasız kararlı planlarda TAMAM kararlı işlemler, sondan başa,
    /// her biri kendi ters işlemiyle.</summary>
    public static List<(JsonObject I, JsonObject Ters)> TersListesi(JsonObject kayit, JsonObject kararlar)
    {
        // A plan qualifies only when a decision exists for its planId and that decision's "hata"
        // is empty.
        bool Ok(JsonObject pk) => kararlar.ContainsKey(DzPy.Sz(pk["planId"])!) && DzPy.Bos(kararlar[DzPy.Sz(pk["planId"])!]!["hata"]);
        var ters = new List<(JsonObject, JsonObject)>();
        // The list is materialised before Reverse so the last plan is undone first.
        foreach (var pk in DzPy.A(kayit["planlar"]).Select(DzPy.O).Where(Ok).ToList().AsEnumerable().Reverse())
        {
            // Holds the numbers of the operations whose decision is TAMAM; the others in the plan
            // are left out.
            var hedefler = new HashSet<string>(DzPy.A(kararlar[DzPy.Sz(pk["planId"])!]!["islemler"]).Where(x => DzPy.S(x!["karar"]) == "TAMAM").Select(x => DzPy.Anahtar(x!["no"])!));
            // Operations are reversed within each plan as well. For example, plans P1 (ops 1, 2)
            // and P2 (op 1) give P2#1, P1#2, P1#1.
            foreach (var i in DzPy.A(pk["islemler"]).AsEnumerable().Reverse().Select(DzPy.O).Where(o => hedefler.Contains(DzPy.Anahtar(o["no"])!)))
                ters.Add((i, DzPy.O(i["ters"])));
        }
        return ters;
    }

    /// <summary>Tersi yazılamayan işlemler için engeller; yazımdan önce toplanır.</summary>
    public static List<JsonObject> TersEngelleri(IEnumerable<(JsonObject I, JsonObject Ters)> l, DzModel M) =>
        l.Where(x => !TersTurler.Contains(DzPy.S(x.Ters["tur"]) ?? "")
                     || (DzPy.S(x.Ters["tur"]) == "PARAM_ATA" && !YazilanParametreler.ContainsKey(DzPy.S(x.Ters["param"]) ?? ""))
                     || (DzPy.S(x.Ters["tur"]) == "TIP_DEGISTIR" && TipKimligi(M, DzPy.S(x.Ters["yeniTip"])) == null))
            .Select(x => Engel("?", DzPy.S(x.Ters["tur"]) ?? "?", HenuzYazilmiyor)).ToList();

    /// <summary>Ters işlemlerin dokümana yazımı: <c>SIL_KENDI</c> yalnız kayıtta ETIKET_EKLE ile
    /// oluşturulmuş etiketleri silebilir.</summary>
    public static void TersYaz(IDuzeltmeDegistirici d, DzModel M, JsonObject kayit, IEnumerable<(JsonObject I, JsonObject Ters)> l)
    {
        // Collects every id created by ETIKET_EKLE anywhere in the record, compared ordinally;
        // SIL_KENDI may delete only these.
        var silinecekler = new HashSet<string>(DzPy.A(kayit["planlar"])
            .SelectMany(pk => DzPy.A(pk!["islemler"]))
            .Where(i => DzPy.S(i!["tur"]) == "ETIKET_EKLE")
            .SelectMany(i => DzPy.A(i!["olusturulan"]).Select(DzPy.Sz))!, StringComparer.Ordinal);
        foreach (var (i, ters) in l)
        {
            var tur = DzPy.Sz(ters["tur"]);
            switch (tur)
            {
                case "PARAM_ATA":
                {
                    var h = DzPy.Sz(ters["hedef"]); var p = DzPy.Sz(ters["param"]);
                    d.ParamAta(h, p, DzPy.K(ters["yeni"]));
                    // The same write-then-read-back check as in Yaz, here with the inverse's
                    // "yeni" value.
                    if (!DegerEsit(d.ParamOku(h, p), ters["yeni"]))
                        throw new AracHatasi(-32004, "DZ-GERI-OKUMA: " + h + " " + p + " eski deger geri yazilamadi (islem geri alinir).");
                    break;
                }
                case "TASI":
                    d.Tasi(DzPy.Sz(ters["hedef"]), DzPy.Vek(ters["vektor"]));
                    break;
                case "TIP_DEGISTIR":
                    d.TipDegistir(DzPy.Sz(ters["hedef"]), TipKimligi(M, DzPy.S(ters["yeniTip"])) is { } ty ? ty : throw new AracHatasi(-32602, "tip kimligi yok: " + DzPy.PyStr(ters["yeniTip"])));
                    break;
                case "SEVIYE_ATA":
                    d.SeviyeAta(DzPy.Sz(ters["hedef"]), DzPy.Sz(ters["yeniSeviye"]),
                        DzPy.G(i["onceki"], "p:Ofset") is var of && DzPy.SayiMi(of) ? DzPy.D(of) : (double?)null);
                    break;
                case "SIL_KENDI":
                    foreach (var hedef in DzPy.A(ters["hedefler"]).Select(DzPy.Sz)!)
                    {
                        // An id outside the created set throws and stops the undo.
                        if (!silinecekler.Contains(hedef))
                            throw new AracHatasi(-32004, "Yalniz bu aracin ekledigi etiket silinir: " + hedef);
                        // Ids that are already gone from the model are skipped without error.
                        if (M.Has(hedef)) d.EtiketSil(hedef);
                    }
                    break;
                default:
                    throw new AracHatasi(-32602, "bu işlem türü üründe henüz yazılmıyor: " + tur);
            }
        }
        // Refreshes once after all inverses and is not reached on a throw.
        d.Yenile();
    }

    /// <summary>Mark yazan PARAM_ATA işlemlerinin hedefleri, tekrarsız.</summary>
    public static List<string> MarkKonusu(IEnumerable<JsonObject> islemler) =>
        islemler.Where(o => DzPy.S(o["tur"]) == "PARAM_ATA" && DzPy.S(o["param"]) == "Mark")
                .Select(o => DzPy.Sz(o["hedef"])).Distinct().ToList();
}
