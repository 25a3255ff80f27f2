/*
 * Runs scripted correction scenarios and dispatches single named operations, each read from a JSON
 * request and answered as JSON. Senaryo keeps one model and a plan-state map (planId to state)
 * across its steps, and threads the latest preview result, the applied-operation list and the last
 * undo-preview code from step to step. So the order of the steps matters. Kos routes each "islev"
 * name to one analysis, recipe, transition, inverse or formatting routine. Unknown names raise
 * DZ-VAKA. The remaining types and patterns hold geometry results and the regexes and sort keys
 * those routines use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Text.RegularExpressions;
namespace Renretec.Core.Duzeltme.Plan;

public sealed partial class DuzeltmePlani
{
    /// <summary>
    /// Steps run in input order against shared locals: planlar (current plans), onay (last
    /// preview), deger (plan states), atls (shared by uygula and geri_al) and geri (last
    /// undo-preview code). Each step appends exactly one entry to the output list, so output index
    /// i answers input step i. A step that reads onay["onayKodu"] depends on an earlier onizle
    /// step, because onay starts out null.
    /// </summary>
    public JsonObject Senaryo(JsonObject g)
    {
        DzModel model = ModelKur(DzPy.O(g["model"]));
        JsonObject ayar = DzPy.G(g, "ayar") as JsonObject ?? new JsonObject();
        JsonArray planlar = DzPy.G(g, "planlar") as JsonArray ?? new JsonArray();
        JsonObject onay = null;
        JsonObject deger = new JsonObject();
        JsonArray atls = new JsonArray();
        string geri = null;
        JsonArray adims = new JsonArray();
        foreach (JsonNode ad1 in DzPy.A(g["adimlar"]))
        {
            JsonObject ad = DzPy.O(ad1);
            string tur = DzPy.Sz(ad["adim"]);
            // A step-level "ayar" is merged with the scenario-level one through Ayar, so a step
            // can override settings for that call only.
            JsonObject aay = DzPy.G(ad, "ayar") as JsonObject;
            switch (tur)
            {
                case "recete":
                    {
                        JsonObject sonu = Recete(model, DzPy.A(ad["bulgular"]), Ayar(ayar, aay));
                        // A new recipe replaces the plan list outright, and every returned plan is
                        // marked ONERILDI, overwriting any earlier state for a reused planId.
                        planlar = DzPy.A(sonu["planlar"]);
                        foreach (JsonNode p in planlar) deger[DzPy.Sz(p["planId"])] = "ONERILDI";
                        adims.Add(new JsonObject { ["planlar"] = DzPy.K(sonu["planlar"]), ["atlanan"] = DzPy.K(sonu["atlanan"]) });
                        break;
                    }
                case "onizle":
                    {
                        foreach (JsonNode p in planlar)
                        {
                            string pid = DzPy.Sz(p["planId"]);
                            // Plans supplied directly in the input, without a recete step, get the
                            // ONERILDI default here, so the transition below always has a starting
                            // state.
                            if (!deger.ContainsKey(pid)) deger[pid] = "ONERILDI";
                        }
                        onay = Onizle(model, planlar, Ayar(ayar, aay));
                        foreach (JsonNode o in DzPy.A(onay["planlar"]))
                        {
                            string pid = DzPy.Sz(o["planId"]);
                            string d = DzPy.S(DzPy.G(deger, pid)) ?? "ONERILDI";
                            if (DzPy.S(o["durum"]) == "ONIZLENDI")
                            {
                                // Only plans the preview reports as ONIZLENDI advance with the
                                // ONIZLE event. If the transition table returns no "yeni" key, the
                                // state stays as it was.
                                JsonObject gecis = DzSabit.Gecis(d, "ONIZLE");
                                if (gecis.ContainsKey("yeni")) deger[pid] = DzPy.K(gecis["yeni"]);
                            }
                        }
                        adims.Add(new JsonObject
                        {
                            ["onayKodu"] = DzPy.K(onay["onayKodu"]),
                            ["planlar"] = DzPy.K(onay["planlar"]),
                            ["durumlar"] = DzPy.K(deger)
                        });
                        break;
                    }
                case "ozet":
                    // "atla" defaults to integer 0 when absent, while "azami" is passed through as
                    // given, possibly null.
                    adims.Add(OnayOzeti(model, onay, DzPy.G(ad, "azami"), ad.ContainsKey("atla") ? ad["atla"] : DzPy.I(0), ayar));
                    break;
                case "onayla":
                    {
                        JsonObject istek = (JsonObject)ad["istek"].DeepClone();
                        // The "$KOD" placeholder lets a script refer to the approval code of the
                        // most recent preview, which it cannot know in advance.
                        if (DzPy.S(DzPy.G(istek, "onayKodu")) == "$KOD") istek["onayKodu"] = DzPy.K(onay["onayKodu"]);
                        JsonObject snc = Onayla(onay, deger, istek);
                        // Plan states are replaced only on acceptance. A rejected approval leaves
                        // deger untouched but still records the rejection as a step result.
                        if (DzPy.T(snc["kabul"])) deger = (JsonObject)snc["durumlar"].DeepClone();
                        adims.Add(snc);
                        break;
                    }
                case "model_degistir":
                    {
                        foreach (JsonNode dn in DzPy.A(ad["degisiklikler"]))
                        {
                            JsonObject d = DzPy.O(dn);
                            // Each change entry is handled by the first matching key in this
                            // order: belge (merge document fields), ekle (add or overwrite by
                            // uid), sil, and then field edits.
                            if (d.ContainsKey("belge"))
                            {
                                foreach (var kv in DzPy.O(d["belge"])) model.Belge[kv.Key] = DzPy.K(kv.Value);
                                continue;
                            }
                            if (d.ContainsKey("ekle"))
                            {
                                JsonObject e = ElemanKur(DzPy.O(d["ekle"]));
                                model.E[DzPy.Sz(e["uid"])] = e;
                                continue;
                            }
                            string uid = DzPy.Sz(d["uid"]);
                            // The element is looked up before the sil check, so both deletion and
                            // field edits need the uid to resolve in the model.
                            JsonObject nesne = model.El(uid);
                            if (d.ContainsKey("sil"))
                            {
                                SilBagimli(model, uid);
                                continue;
                            }
                            JsonObject al = DzPy.G(d, "alanlar") as JsonObject ?? new JsonObject();
                            foreach (var kv in al)
                            {
                                // A "p:" prefix targets the element's nested "p" object, so
                                // "p:Yukseklik" writes p["Yukseklik"]. Any other key is set on the
                                // element itself.
                                if (kv.Key.StartsWith("p:", StringComparison.Ordinal)) DzPy.O(nesne["p"])[kv.Key[2..]] = DzPy.K(kv.Value);
                                else nesne[kv.Key] = DzPy.K(kv.Value);
                            }
                        }
                        adims.Add(new JsonObject { ["tamam"] = true });
                        break;
                    }
                case "uygula":
                    {
                        // atls is passed by reference and is the same array later given to GeriAl,
                        // which is how undo sees what was applied. After the call, plan states are
                        // always taken from the result, and the model snapshot is attached after
                        // the operation.
                        JsonObject o = Uygula(model, onay, planlar, deger, DzPy.G(ad, "istek") as JsonObject ?? new JsonObject(), ayar, atls);
                        deger = (JsonObject)o["durumlar"].DeepClone();
                        o["modelSonra"] = ModelDisa(model);
                        adims.Add(o);
                        break;
                    }
                case "geri_al":
                    {
                        JsonObject istek = (JsonObject)ad["istek"].DeepClone();
                        // The undo code comes from the most recent geri_al call whose result was
                        // ONIZLEME. Before any such call, geri is null and the placeholder becomes
                        // null.
                        if (DzPy.S(DzPy.G(istek, "geriAlmaKodu")) == "$KOD") istek["geriAlmaKodu"] = geri;
                        JsonObject snc = GeriAl(model, atls, deger, istek, ayar);
                        if (DzPy.S(snc["sonuc"]) == "ONIZLEME") geri = DzPy.S(snc["geriAlmaKodu"]);
                        deger = (JsonObject)snc["durumlar"].DeepClone();
                        snc["modelSonra"] = ModelDisa(model);
                        adims.Add(snc);
                        break;
                    }
                default: throw new DzHata("DZ-VAKA", "bilinmeyen adim " + tur);
            }
        }
        return new JsonObject { ["adimlar"] = adims };
    }

    private static JsonObject AnalizCikti(Analiz an)
    {
        return an.Cikti();
    }

    public JsonNode Kos(JsonObject g)
    {
        // Every dispatched operation runs inside ReferansOnekiyle, and its result is returned
        // unchanged.
        return ReferansOnekiyle<JsonNode>(() => KosIc(g));
    }

    private JsonNode KosIc(JsonObject g)
    {
        string islev = DzPy.Sz(g["islev"]);
        switch (islev)
        {
            case "d09_esik":
                {
                    GirmeEsigi esik = new GirmeEsigi();
                    // A missing tolerance means 0.0. Each entry of "girmeler" is mapped through
                    // the same threshold object, keeping the input order.
                    esik.Tolerans = g.ContainsKey("tolerans") ? DzPy.D(g["tolerans"]) : 0.0;
                    return new JsonObject { ["sonuc"] = DzPy.Dizi(DzPy.A(g["girmeler"]).Select(new Func<JsonNode, JsonNode>(esik.Giriyor))) };
                }
            case "d09_sinif":
                {
                    JsonObject ayar = DzSabit.Birlestir(DzPy.G(g, "ayar") as JsonObject);
                    // Builds a one-element model around the given element, with "tipler"
                    // defaulting to an empty object, so classification sees only that element.
                    DzModel model = ModelKur(new JsonObject { ["elemanlar"] = DzPy.Dizi(new[] { DzPy.K(g["eleman"]) }), ["tipler"] = DzPy.K(DzPy.G(g, "tipler")) ?? new JsonObject() });
                    JsonObject h = model.El(DzPy.Sz(g["eleman"]["uid"]));
                    JsonNode hk = DzPy.G(g, "hostKalinlik");
                    (string, string) s = D09Sinif(model, h, DzPy.S(DzPy.G(g, "hostKategori")), DzPy.D(g["girme"]), ayar, DzPy.Bos(hk) ? default(double?) : DzPy.D(hk));
                    return new JsonObject { ["sinif"] = s.Item1, ["neden"] = s.Item2 };
                }
            case "gecis_geometri":
            case "bosluk_boyut":
                {
                    JsonObject ayar = DzSabit.Birlestir(DzPy.G(g, "ayar") as JsonObject);
                    DzModel model = ModelKur(DzPy.O(g["model"]));
                    JsonObject gi = model.El(DzPy.Sz(g["eleman"])), ho = model.El(DzPy.Sz(g["host"]));
                    Analiz an = GecisAnaliz(gi, ho);
                    JsonObject cikt = AnalizCikti(an);
                    // bosluk_boyut falls back to the bare analysis output unless the geometry
                    // intersects fully or partly (TAM or KISMI). Sizing an opening needs an
                    // intersection.
                    if (islev == "gecis_geometri" || (an.Durum != "TAM" && an.Durum != "KISMI")) return cikt;
                    JsonObject o = BoslukBoyut(model, gi, ho, an, ayar);
                    o["analiz"] = cikt;
                    return o;
                }
            case "bosluk_birlestir":
                {
                    DzModel model = ModelKur(DzPy.O(g["model"]));
                    var pl = Recete(model, DzPy.A(g["bulgular"]), DzPy.G(g, "ayar") as JsonObject ?? new JsonObject());
                    return new JsonObject
                    {
                        ["planlar"] = DzPy.Dizi(DzPy.A(pl["planlar"]).Select(p =>
                        {
                            var x = new JsonObject();
                            x["planId"] = DzPy.K(p["planId"]);
                            // Plans produced by merging carry "bulguIdler". Others are normalised
                            // to a one-item array built from their single finding's bulguId.
                            x["bulguIdler"] = DzPy.Var(p, "bulguIdler") ? DzPy.K(p["bulguIdler"]) : DzPy.Dizi(new[] { DzPy.K(p["bulgu"]["bulguId"]) });
                            x["adaylar"] = DzPy.K(p["adaylar"]);
                            return (JsonNode)x;
                        })),
                        ["atlanan"] = DzPy.K(pl["atlanan"])
                    };
                }
            case "gecis":
                {
                    var durum = g["durum"];
                    var olay = g["olay"];
                    return DzSabit.Gecis(DzPy.S(durum), DzPy.S(olay));
                }
            case "gecis_tablosu":
                // Each pair is read as [state, event] and answered by the same transition table as
                // "gecis".
                return new JsonObject { ["sonuclar"] = DzPy.Dizi(DzPy.A(g["ciftler"]).Select(c => (JsonNode)DzSabit.Gecis(DzPy.S(c[0]), DzPy.S(c[1])))) };
            case "kanonik":
                return new JsonObject { ["metin"] = DzPy.Kanonik(g["deger"]), ["ozet"] = DzPy.Ozet(g["deger"]) };
            case "ters":
                {
                    DzModel model = ModelKur(DzPy.O(g["model"]));
                    // The model is copied before the operation, because the inverse and the risk
                    // are computed against the pre-operation state.
                    DzModel once = model.Kopya();
                    JsonObject o = DzPy.O(g["islem"]);
                    Baglam bf = Baglam.Yeni();
                    UygulaIslem(model, o, bf);
                    string tg = DzPy.S(DzPy.G(o, "gecici"));
                    // Element ids created by the operation are found under its "gecici" key in the
                    // context. If there is no key or no entry, the list is empty.
                    List<string> urt = tg != null ? (bf.Olusturulan.TryGetValue(tg, out var l) ? l : new List<string>()) : new List<string>();
                    var (ters, geri, neden) = TersUret(once, o, urt);
                    var ct = new JsonObject { ["ters"] = ters, ["geriAlinabilir"] = geri, ["neden"] = neden, ["risk"] = OpRiski(once, o) };
                    if (ters != null)
                    {
                        UygulaIslem(model, (JsonObject)ters.DeepClone(), Baglam.Yeni());
                        // Applies the inverse to the mutated model and compares exported
                        // snapshots. donus is true only when the round trip restores the original
                        // model exactly.
                        ct["donus"] = DzPy.Esit(ModelDisa(model), ModelDisa(once));
                    }
                    return ct;
                }
            case "islem_hatasi":
                {
                    DzModel model = ModelKur(DzPy.O(g["model"]));
                    var bg = Baglam.Yeni();
                    try
                    {
                        UygulaIslem(model, DzPy.O(g["islem"]), bg);
                        return new JsonObject { ["hata"] = null, ["silinen"] = DzPy.Dizi(bg.Silinen), ["uyarilar"] = DzPy.Dizi(bg.Uyarilar.Select(u => (JsonNode)DzPy.K(u))) };
                    }
                    catch (DzHata e) { return new JsonObject { ["hata"] = e.Kod }; }
                }
            case "uyari_isle":
                return UyariIsle(DzPy.A(g["failures"]), DzPy.G(g, "ayar") as JsonObject);
            case "sahiplik":
                return SahiplikKarar(DzPy.A(g["durumlar"]).Select(x => DzPy.O(x)), DzPy.T(DzPy.G(g, "sahiplikAl")), DzPy.G(g, "checkoutSonucu"));
            case "islem_adi":
                {
                    (long, long)? parca = DzPy.T(DzPy.G(g, "parca")) ? ((long)DzPy.D(g["parca"][0]), (long)DzPy.D(g["parca"][1])) : default((long, long)?);
                    return new JsonObject
                    {
                        ["ad"] = IslemAdi(DzPy.A(g["kodlar"]).Select(DzPy.Sz), (int)DzPy.D(g["n"]), DzPy.S(DzPy.G(g, "tur")) ?? "Duzelt", parca),
                    };
                }
            case "parcala":
                {
                    JsonObject sinir = DzSabit.Birlestir(DzPy.G(g, "sinir") as JsonObject);
                    return Parcala(DzPy.A(g["sayilar"]).Select(s => new Sayim(DzPy.Sz(s["planId"]), DzPy.D(s["islem"]), DzPy.D(s["yeniEleman"]), DzPy.D(s["etiket"]))).ToList(), sinir);
                }
            case "recete":
                {
                    DzModel model = ModelKur(DzPy.O(g["model"]));
                    return Recete(model, DzPy.A(g["bulgular"]), DzPy.G(g, "ayar") as JsonObject ?? new JsonObject());
                }
            case "senaryo":
                return Senaryo(g);
            case "kural":
                {
                    // Each check is a pair [rule name, numeric value].
                    return new JsonObject { ["sonuclar"] = DzPy.Dizi(DzPy.A(g["denetimler"]).Select(d => (JsonNode)KuralSaglar(DzPy.Sz(d[0]), DzPy.D(d[1])))) };
                }
            default:
                throw new DzHata("DZ-VAKA", "bilinmeyen islev " + islev);
        }
    }

    public sealed partial class Duzlem
    {
        public required string Tur;
        public required double[] O, N, E1, E2, Sinir;
        public required double T;
        public double UstKot;
    }

    /// <summary>
    /// Result of intersecting a penetrating element with a host plane. Durum decides which of the
    /// other fields carry meaning.
    /// </summary>
    public sealed class Analiz
    {
        public required string Durum;
        public string Neden;
        public bool? Icinde;
        public double? Aci;
        public double[] Kesisim, DuzlemNokta, AyakIzi, Iz, U;
        public double YolBoyu, IcDerinlik;
        public required Duzlem D;

        /// <summary>
        /// The keys written depend on Durum. PARALEL writes icinde and aci, YOK writes neden and
        /// writes aci only when known, and any other state writes the full geometry. A null
        /// nullable in the PARALEL branch is still written as a key with a JSON null.
        /// </summary>
        public JsonObject Cikti()
        {
            var o = new JsonObject { ["durum"] = Durum };
            if (Durum == "PARALEL")
            {
                o["icinde"] = Icinde;
                o["aci"] = Aci;
                return o;
            }
            if (Durum == "YOK")
            {
                o["neden"] = Neden;
                if (Aci.HasValue) o["aci"] = Aci.Value;
                return o;
            }
            o["kesisim"] = DzPy.Dizi(Kesisim);
            o["duzlemNokta"] = DzPy.Dizi(DuzlemNokta);
            o["aci"] = Aci;
            o["yolBoyu"] = YolBoyu;
            o["icDerinlik"] = IcDerinlik;
            o["ayakIzi"] = DzPy.Dizi(AyakIzi);
            return o;
        }
    }

    private sealed class Oge
    {
        public required JsonObject B, E, H;
        public required Analiz An;
        public required Duzlem D;
        public required JsonObject Tek, G;
        public required string Host, HostTur, Grup;
        public required double[] Payli;
        public required bool Birlesebilir;
    }

    /// <summary>
    /// Matches a whole "digits-digits" range, for example "3-7" with groups "3" and "7". Leading
    /// zeros are kept as text.
    /// </summary>
    private static readonly Regex AralikRe = new(@"^(\d+)-(\d+)$", RegexOptions.CultureInvariant);

    public static readonly HashSet<string> OnayNedenleri = new()
    {
        "DZ-BULGU-KAPANMADI", "DZ-ETIKET-CAKISMA", "DZ-SORU", "DZ-ONAY-KAPI", "DZ-ORTUSME",
        "DZ-WS-DENEME-YOK", "DZ-BAYAT", "DZ-WS-BASKASINDA", "DZ-WS-GUNCEL-DEGIL", "DZ-WS-BILINMEYEN",
    };

    /// <summary>
    /// Unanchored, so it matches "gaz" or "gas" anywhere in the text, in any ASCII letter case. The
    /// long s (ſ) is also accepted as the final letter.
    /// </summary>
    private static readonly Regex GazRe = new(@"[gG][aA][zZ]|[gG][aA][sSſ]", RegexOptions.CultureInvariant);

    /// <summary>
    /// Ascending sort key: 0 for a non-report-only row with a non-empty risk, and 1 otherwise, so
    /// risky rows sort first.
    /// </summary>
    internal static int RiskliOnceSira(JsonObject r)
    {
        return (DzPy.S(r["tur"]) != "YALNIZ_RAPOR" && !DzPy.Bos(r["risk"])) ? 0 : 1;
    }

    internal static int RiskAgirlikSira(JsonObject r)
    {
        string risk = DzPy.S(r["risk"]);
        // An unknown or null risk gets weight 0. Negating the weight makes an ascending sort put
        // heavier risks first.
        int sira = risk != null && DzSabit.RiskSira.TryGetValue(risk, out int agirlik) ? agirlik : 0;
        return -sira;
    }

    /// <summary>
    /// "&gt;=" and "&lt;=" are listed before "&gt;" and "&lt;" so the two-character operators are
    /// captured whole. For example, "&gt;= 2,5 mm" gives "&gt;=", "2,5" and "mm". Separators may be
    /// whitespace or control characters 0x1C to 0x1F, and the decimal mark may be a dot or a comma.
    /// </summary>
    private static readonly Regex KosulRe = new(@"^(>=|<=|>|<|=)[\s\x1c-\x1f]*([0-9]+(?:[.,][0-9]+)?)[\s\x1c-\x1f]*(\S+)?", RegexOptions.CultureInvariant);
    private static readonly string[] DuzAlanlari = { "kategori", "tip", "seviye", "konum", "pinned", "grupta", "sistem", "yerlesik" };

    internal static List<string> TemelAlanlarla(params string[] ek)
    {
        // The base fields always come first, in a fixed order. TemelAlanlarla("seviye") gives var,
        // kategori, tip, seviye.
        return new[] { "var", "kategori", "tip" }.Concat(ek).ToList();
    }

    /// <summary>
    /// AsyncLocal keeps a separate value per asynchronous flow, so concurrent calls do not see each
    /// other's setting.
    /// </summary>
    private static readonly AsyncLocal<string> _onekOrtusu = new();
    /// <summary>
    /// Finds "{sira:N}" tokens anywhere in a string and captures N, for example "12" from
    /// "{sira:12}".
    /// </summary>
    private static readonly Regex SiraRe = new(@"\{sira:(\d+)\}", RegexOptions.CultureInvariant);

    /// <summary>
    /// Requires upper-case letters, then one digit, then at least one more digit. "AB123" splits
    /// into "AB", "1" and "23".
    /// </summary>
    private static readonly Regex PaftaNoRe = new(@"^([A-Z]+)(\d)(\d+)$", RegexOptions.CultureInvariant);
    private static readonly Regex PaftaNorm = new(@"[-\s\x1c-\x1f.]", RegexOptions.CultureInvariant); // -, bosluk, .
    /// <summary>
    /// A null or missing input becomes an empty string. The text is upper-cased through DzPy.Upper,
    /// and hyphens, dots, whitespace and control characters 0x1C to 0x1F are removed, so "ab-1.23"
    /// becomes "AB123".
    /// </summary>
    internal static string PaftaNoNormallestir(JsonNode s) => PaftaNorm.Replace(DzPy.Upper(DzPy.S(DzPy.Or(s, DzPy.Str(""))) ?? ""), "");
}
