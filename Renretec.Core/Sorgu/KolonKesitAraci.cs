/*
 * Checks column cross-sections against a minimum size. A positive diameter is compared with 350
 * mm; otherwise the smaller of two positive side lengths is compared with 300 mm. Sorgula first
 * validates the ductility flag and the parameter-name lists, then passes them with the resolved
 * floor id to the model reader. It walks the columns in id order and routes each one to exception,
 * non-concrete, unmeasurable, rule-off, pass or finding. Findings go to the violation list when
 * the flag is true and to the ductility-dependent list when the flag is absent. Both lists are
 * paged and returned with per-category counters and the inputs that were actually used.
 */
using System.Text.Json.Nodes;
using Renretec.Core.Sunucu;

namespace Renretec.Core.Sorgu;

/// <summary>
/// Taşıyıcı kolonun boyutu (TBDY 2018 madde 7.3.1.1): süneklik düzeyi yüksek
/// dikdörtgen kolonda en küçük enkesit boyutu ≥ 300 mm (TBDY-7.3.1.1-a),
/// dairesel kolonda çapı ≥ 350 mm (TBDY-7.3.1.1-b). Süneklik düzeyi modelden
/// bilinmez: <c>sunekligiYuksek: true</c> verilirse sınırın altındakiler
/// <c>seviye: hata</c> ile bildirilir; <c>false</c> ise kural uygulanmaz;
/// verilmezse sınırın altındakiler <c>sunekligeBagli</c> listesine, seviye
/// verilmeden konur. Kesit, <c>capParametreleri</c> (dairesel) ya da
/// <c>boyutParametreleri</c> (dikdörtgen) ile okunur.
///
/// Kesiti okunamayan kolon <c>olculemeyen</c>; çelik, ahşap, prekast,
/// alüminyum kolonlar <c>betonarmeDisi</c> olarak sayılır; beton olmayan
/// diğer malzemeler kurala girer, <c>malzemeBelirsiz</c> ile işaretlenir.
/// </summary>
public sealed class KolonKesitAraci : OnBolgeAraciTemeli
{
    /// <summary>Dikdörtgen kolonda en küçük boyut sınırı (TBDY-7.3.1.1-a), mm.</summary>
    public const double DikdortgenEnAzMm = 300.0;

    /// <summary>Dairesel kolonda çap sınırı (TBDY-7.3.1.1-b), mm.</summary>
    public const double DaireselEnAzMm = 350.0;

    /// <summary>
    /// The same rule text is placed in both rule entries of the response, one for the rectangular
    /// case and one for the circular case.
    /// </summary>
    public const string Tbdy7311Metin =
        "Dikdörtgen kesitli kolonların en küçük enkesit boyutu 300 mm’den ve " +
        "dairesel kolonların çapı 350 mm’den küçük olmayacaktır.";

    /// <summary>Kuralın uygulanma koşulu.</summary>
    public const string Tbdy7311Kosul =
        "süneklik düzeyi yüksek kolon (Bölüm 7.3)";

    public KolonKesitAraci(OkuyucuCalistirici c) : base(c) { }

    public override string Ad => "renretec_kolon_kesit";

    public override string Aciklama =>
        "Tasiyici kolon kesiti, TBDY 2018 madde 7.3.1.1: suneklik duzeyi " +
        "yuksek dikdortgen kolonda en kucuk enkesit boyutu >= 300 mm " +
        "(TBDY-7.3.1.1-a), dairesel kolonda cap >= 350 mm (TBDY-7.3.1.1-b). " +
        "Suneklik duzeyi modelden bilinmez: 'sunekligiYuksek' verilmezse " +
        "sinirin altindakiler karar verilmeden 'sunekligeBagli' listelenir. " +
        "Kesit = 'capParametreleri' (varsayilan Cap) ya da 'boyutParametreleri' " +
        "(varsayilan Width/Depth, b/h), ornek sonra tip. Celik, ahsap, prekast, " +
        "aluminyum kolonlar denetlenmez. Salt okunur.";

    /// <summary>
    /// Extends the base schema with the three inputs that Sorgula reads. Their types here must
    /// match the checks Sorgula makes on each value.
    /// </summary>
    protected override JsonObject TemelSema
    {
        get
        {
            var s = base.TemelSema;
            var props = s["properties"]!.AsObject();
            props["sunekligiYuksek"] = new JsonObject
            {
                ["type"] = "boolean",
                ["description"] =
                    "Kolonlar suneklik duzeyi yuksek mi (TBDY Bolum 7.3). true: " +
                    "sinirin altindakiler ihlal; false: kural uygulanmaz; verilmezse " +
                    "karar verilmeden 'sunekligeBagli' listelenir."
            };
            // An empty diameter list turns off the circular branch. Sorgula accepts that only if
            // the pair list is still non-empty.
            props["capParametreleri"] = new JsonObject
            {
                ["type"] = "array",
                ["items"] = new JsonObject { ["type"] = "string" },
                ["description"] =
                    "Dairesel kolon capini tasiyan parametre adlari, sirayla " +
                    "(varsayilan [\"Cap\"]). Bos dizi: dairesel arama yok."
            };
            props["boyutParametreleri"] = new JsonObject
            {
                ["type"] = "array",
                ["items"] = new JsonObject
                {
                    ["type"] = "array",
                    ["items"] = new JsonObject { ["type"] = "string" }
                },
                ["description"] =
                    "Dikdortgen kesit boyut adi ciftleri, sirayla (varsayilan " +
                    "[[\"Width\",\"Depth\"],[\"b\",\"h\"]])."
            };
            return s;
        }
    }

    /// <summary>Ad listesini okur ve biçimini denetler.</summary>
    internal static List<string> AdListesi(JsonObject p, string ad,
        IReadOnlyList<string> varsayilan)
    {
        // A missing key and an explicit JSON null both read as null here, so both fall back to a
        // copy of the defaults. Any other non-array value is rejected.
        if (p[ad] is not JsonArray a)
        {
            if (p[ad] is not null)
                throw new AracHatasi(RpcHataKodu.GecersizParametre,
                    ad + " en cok 10 parametre adindan olusan dizi olmali.");
            return varsayilan.ToList();
        }
        // Ten names at most. An empty array is accepted and returns an empty list, which turns
        // that lookup off.
        if (a.Count > 10)
            throw new AracHatasi(RpcHataKodu.GecersizParametre,
                ad + " en cok 10 parametre adindan olusan dizi olmali.");
        // Every element goes through AdOku, so a single bad element rejects the whole list.
        return a.Select(x => AdOku(x, ad)).ToList();
    }

    private static string AdOku(JsonNode? x, string ad)
    {
        // Names are rejected, not trimmed. For example " Cap" fails because it differs from its
        // trimmed form, and a number or a 101-character string fails too.
        if (x is not JsonValue v ||
            !v.TryGetValue(out string? s) ||
            string.IsNullOrWhiteSpace(s) ||
            s.Length > 100 ||
            s != s.Trim())
            throw new AracHatasi(RpcHataKodu.GecersizParametre,
                ad + " ogeleri bos olmayan, basi/sonu bosluksuz, en cok " +
                "100 karakterlik parametre adi olmali.");
        return s;
    }

    protected override JsonNode Sorgula(IModelOkuyucu o, JsonObject p, Sayfa sayfa,
        IReadOnlyList<string> kategoriler)
    {
        // Exception ids are checked before anything else, so an excepted column counts only as
        // kabul, whatever its material or size.
        var istisna = DuvaraGirenAraci.IstisnaOku(p);
        bool? kolonSunekligiYuksek = null;
        // Only a JSON boolean is accepted, so "true" as a string or 1 is rejected. An absent or
        // null value leaves the flag null, which is the third, undecided state.
        if (p["sunekligiYuksek"] is { } syNode)
        {
            if (syNode is not JsonValue syV || !syV.TryGetValue(out bool sy))
                throw new AracHatasi(RpcHataKodu.GecersizParametre,
                    "sunekligiYuksek true ya da false olmali.");
            kolonSunekligiYuksek = sy;
        }
        var capAdlari = AdListesi(p, "capParametreleri", VarsayilanCapAdlari);
        List<(string Genislik, string Derinlik)> boyutAdlari;
        // Missing and explicit null both give the default pairs, the same treatment AdListesi
        // uses.
        if (p["boyutParametreleri"] is null)
        {
            boyutAdlari = VarsayilanBoyutAdlari.ToList();
        }
        else
        {
            if (p["boyutParametreleri"] is not JsonArray ba || ba.Count > 10)
                throw new AracHatasi(RpcHataKodu.GecersizParametre,
                    "boyutParametreleri en cok 10 ciftten olusan dizi olmali.");
            var liste = new List<(string Genislik, string Derinlik)>();
            foreach (var x in ba)
            {
                // Each entry must be exactly two names, width first and depth second, for example
                // ["b","h"].
                if (x is not JsonArray cift || cift.Count != 2)
                    throw new AracHatasi(RpcHataKodu.GecersizParametre,
                        "boyutParametreleri ogeleri iki adli dizi olmali, orn. [\"b\",\"h\"].");
                liste.Add((AdOku(cift[0], "boyutParametreleri"),
                    AdOku(cift[1], "boyutParametreleri")));
            }
            boyutAdlari = liste;
        }
        // At least one way of reading a section must remain, or no column could ever be measured.
        if (capAdlari.Count == 0 && boyutAdlari.Count == 0)
            throw new AracHatasi(RpcHataKodu.GecersizParametre,
                "capParametreleri ve boyutParametreleri birlikte bos olamaz.");

        var katlar = SorguAraci.KatSozlugu(o);
        var katId = SorguAraci.KatCoz(p, katlar);
        var hepsi = o.Kolonlar(katId, capAdlari, boyutAdlari);

        var ihlal = new List<JsonNode?>();
        var bagli = new List<JsonNode?>();
        int kabul = 0, olculemeyen = 0, betonarmeDisi = 0, malzemeBelirsiz = 0;
        int daireselSayisi = 0, dikdörtgenSayisi = 0, kuralYok = 0;

        // Ordering by id keeps the finding order, and therefore the pages, stable between calls.
        foreach (var k in hepsi.OrderBy(x => x.Id))
        {
            if (istisna.Contains(k.Id)) { kabul++; continue; }
            // The material must equal one of the listed strings exactly. This test runs before the
            // shape test, so such columns never count as olculemeyen.
            if (BetonarmeDisi.Contains(k.Malzeme)) { betonarmeDisi++; continue; }
            // Any other material than "beton" is counted here, before the shape test, so
            // malzemeBelirsiz also includes columns that later turn out unmeasurable.
            bool malzemeBetonDegil = k.Malzeme != "beton";
            if (malzemeBetonDegil) malzemeBelirsiz++;
            // çap varsa daireseldir.
            string olcu, kural;
            double olcumm, sinirMm;
            // A positive diameter wins even when b and h are also present. A zero or negative
            // diameter falls through to the rectangular branch.
            if (k.CapMm is double cap && cap > 0)
            {
                daireselSayisi++;
                kural = "TBDY-7.3.1.1-b";
                olcumm = cap;
                sinirMm = DaireselEnAzMm;
                olcu = "cap (dairesel)";
            }
            else if (k.BMm is double b && b > 0 && k.HMm is double h && h > 0)
            {
                dikdörtgenSayisi++;
                kural = "TBDY-7.3.1.1-a";
                // For example, a 250 × 600 section is judged by 250 against the 300 limit.
                olcumm = Math.Min(b, h);
                sinirMm = DikdortgenEnAzMm;
                olcu = "en kucuk enkesit boyutu min(b, h) (dikdortgen)";
            }
            else
            {
                // Unmeasurable columns are counted before the flag is looked at, so with a false
                // flag kuralYok holds only the measurable ones.
                olculemeyen++;
                continue;
            }
            // With the flag false, measured columns are only counted and never listed.
            if (kolonSunekligiYuksek == false) { kuralYok++; continue; }
            // There is a 0.5 mm tolerance. A rectangular side of 299.5 passes while 299.4 is
            // listed; the circular threshold is 349.5.
            if (olcumm >= sinirMm - 0.5) continue;

            // kat is null when the column has no floor id or that id is not in the floor
            // dictionary.
            var satir = new JsonObject
            {
                ["kolon"] = k.Mark + "#" + k.Id,
                ["kolonId"] = k.Id,
                ["tip"] = k.Tip,
                ["kat"] = k.KatId is { } kid && katlar.TryGetValue(kid, out var ka) ? ka.Ad : null,
                ["kural"] = kural,
                ["olcu"] = olcu,
                ["olcuMm"] = Math.Round(olcumm, 1),
                ["sinirMm"] = sinirMm,
                ["kaynak"] = k.OlcuKaynagi
            };
            if (malzemeBetonDegil) satir["malzemeBelirsiz"] = true;
            // A true flag makes the row a violation at level hata. A null flag puts it in
            // sunekligeBagli with no level.
            if (kolonSunekligiYuksek == true)
            {
                satir["seviye"] = "hata";
                ihlal.Add(satir);
            }
            else
            {
                bagli.Add(satir);
            }
        }

        // The violation list and the ductility-dependent list are each paged with the same page
        // object, and each total is its own list size.
        var yanit = SorguAraci.Liste(ihlal, ihlal.Count, sayfa);
        yanit["kurallar"] = new JsonArray(
            new JsonObject
            {
                ["id"] = "TBDY-7.3.1.1-a", ["kaynak"] = "TBDY 2018 madde 7.3.1.1",
                ["metin"] = Tbdy7311Metin,
                ["kosul"] = "süneklik düzeyi yüksek kolon (Bölüm 7.3); dikdortgen kesit: " +
                    "min(b, h) >= 300 mm", ["seviye"] = "hata"
            },
            new JsonObject
            {
                ["id"] = "TBDY-7.3.1.1-b", ["kaynak"] = "TBDY 2018 madde 7.3.1.1",
                ["metin"] = Tbdy7311Metin,
                ["kosul"] = "süneklik düzeyi yüksek kolon (Bölüm 7.3); dairesel kesit: " +
                    "cap >= 350 mm", ["seviye"] = "hata"
            });
        // The flag is echoed as given, so the response shows null when the caller left it out.
        yanit["sunekligiYuksek"] = kolonSunekligiYuksek;
        yanit["sunekligeBagli"] = SorguAraci.Liste(bagli, bagli.Count, sayfa);
        // kolonSayisi counts every column read, including exceptions, non-concrete and
        // unmeasurable ones.
        yanit["kolonSayisi"] = hepsi.Count;
        yanit["dairesel"] = daireselSayisi;
        yanit["dikdortgen"] = dikdörtgenSayisi;
        yanit["kuralYok"] = kuralYok;
        yanit["olculemeyen"] = olculemeyen;
        yanit["betonarmeDisi"] = betonarmeDisi;
        yanit["malzemeBelirsiz"] = malzemeBelirsiz;
        yanit["kabul"] = kabul;
        // The effective lists are echoed, defaults included, so the caller can see which parameter
        // names were used.
        yanit["capParametreleri"] = new JsonArray(
            capAdlari.Select(x => (JsonNode?)x).ToArray());
        yanit["boyutParametreleri"] = new JsonArray(
            boyutAdlari.Select(x => (JsonNode?)new JsonArray(x.Genislik, x.Derinlik)).ToArray());
        // The floor name is null when no floor was resolved.
        yanit["kat"] = katId is { } ki ? katlar[ki].Ad : null;
        yanit["not"] = "Kesit ailenin parametresinden okunur (once ornek, " +
            "sonra tip); cap parametresinin yaricap degil cap oldugu varsayilir. " +
            "Celik, ahsap, prekast ve aluminyum kolonlar (Revit yapisal " +
            "malzeme turu) sayilir, denetlenmez; malzeme turu tanimsiz olanlar " +
            "denetlenir ve 'malzemeBelirsiz' ile isaretlenir.";
        return yanit;
    }

    /// <summary>Çap parametresi varsayılanı.</summary>
    public static readonly IReadOnlyList<string> VarsayilanCapAdlari = new[] { "Cap" };

    /// <summary>Dikdörtgen boyut parametresi varsayılanları (en, derinlik).</summary>
    public static readonly IReadOnlyList<(string Genislik, string Derinlik)>
        VarsayilanBoyutAdlari = new[] { ("Width", "Depth"), ("b", "h") };

    /// <summary>Betonarme olmayan kolon malzemeleri: bunlar denetlenmez;
    /// beton olmayan diğer malzemeler kurala girer ama
    /// <c>malzemeBelirsiz</c> ile işaretlenir.</summary>
    public static readonly IReadOnlyList<string> BetonarmeDisi =
        new[] { "prekast", "celik", "ahsap", "aluminyum" };
}
