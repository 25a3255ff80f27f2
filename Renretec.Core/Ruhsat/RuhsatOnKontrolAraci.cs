/*
 * Runs a read-only permit pre-check and returns a JSON report. CalistirAsync validates the
 * arguments and stops early when the active selection's Kume is "SERBEST". Otherwise it gets raw
 * dumps, either from the caller's hamlar object or by running a per-code read callback through
 * _calistir, and passes them with the building profile to RuhsatToplayici.Topla. From the result
 * it builds the summary, paged problem rows, passing rules and an optional diff. Satirlar turns
 * findings into those rows. The latest run per document is kept in _onceki under _kilit so that a
 * later call with fark can compare against it.
 */
using System.Text.Json.Nodes;

namespace Renretec.Core.Ruhsat;

/// <summary>Ruhsat on kontrolu. <b>Resmi uygunluk degerlendirmesi DEGILDIR.</b></summary>
public sealed class RuhsatOnKontrolAraci : Sunucu.IArac
{
    /// <summary>
    /// Page size for problem rows when azami is absent; Tam rejects anything above EnCokAzami.
    /// </summary>
    public const int VarsayilanAzami = 40;
    public const int EnCokAzami = 500;

    /// <summary>
    /// Placed at the top of every full response; the early SERBEST reply does not carry it.
    /// </summary>
    public const string Uyari =
        "ON KONTROL - resmi degerlendirme degildir. Belediye / yapi denetim incelemesinin yerini tutmaz; kesin " +
        "hukum icermez. Yalniz modelden olculebilen ve kural degerlendiricisi olan maddeler denetlendi; " +
        "denetlenmeyen kural 'uyuyor' demek degildir.";

    /// <summary>
    /// May be null; then only calls that pass hamlar can run, and any other call throws -32003.
    /// </summary>
    private readonly RuhsatCalistirici? _calistir;
    /// <summary>
    /// Invoked once per call, so each run uses the rule set and building profile current at that
    /// moment.
    /// </summary>
    private readonly Func<Yonetmelik.EtkinSecim> _secim;
    private readonly object _kilit = new();
    /// <summary>
    /// Most-recent-first history of (document key, run), with at most one entry per key and at most
    /// 8 entries; every access goes through _kilit because calls may overlap.
    /// </summary>
    private readonly LinkedList<(string Belge, RuhsatOnKontrol.Kosu Kosu)> _onceki = new();

    public RuhsatOnKontrolAraci(RuhsatCalistirici? calistir, Func<Yonetmelik.EtkinSecim> secim)
    {
        _calistir = calistir;
        _secim = secim;
    }

    public string Ad => "renretec_ruhsat_on_kontrol";

    public string Aciklama =>
        "Ruhsat on kontrolu (Turk yonetmeligi, ON KONTROL; resmi degerlendirme degildir): Revit modelinden " +
        "D17-D30 olculerini SALT OKUNUR toplar, dogrulanmis kural tablosuyla (r5) degerlendirir; alan " +
        "(Imar/Yangin/Otopark/Erisilebilirlik/Diger) x sutun (uymuyor HATA/diger, bilgi gerekli, olculemedi, " +
        "uyuyor, uygulanmaz) ozeti, sorunlu satirlar (once HATA) ve istenirse ayni belgenin onceki kosusuyla " +
        "fark doner. Bina profili renretec_yonetmelik_sec'ten; profil yoksa on kosulu bina bilgisine bagli " +
        "asimlar 'bilgi gerekli' olur. Model DEGISMEZ. Calisma yonetmeligi SERBEST ise calismaz.";

    public bool SaltOkunur => true;
    public bool LisansGerekir => true;

    public Sunucu.AracSozlesmesi Sozlesme => new(
        YanEtki: "yok", Izin: "okuma", BelgeKullanir: true, RevitYillari: Sunucu.AracSozlesmesi.TumYillar,
        BilinenSinirlar:
        [
            "Revit icinde hic calistirilmadi; yalniz Revit'siz testler var.",
            "Ham dokum RC DEV D17-D30 sondalarinin (D25/D26 v2) derlenmis karsiligi; Revit'te hic " +
            "kosmadi. Snowdon ham dokumuyle (2026-10-16, cihazda salt okunur toplanmis) bulutta sinandi.",
        ],
        Testler: ["ruhsat araci"]);

    public JsonObject GirdiSemasi
    {
        get
        {
            // The helper builds the scalar properties; the array and object properties are then
            // added by indexing into its "properties" member, which must therefore exist.
            var s = Sunucu.Sema.Nesne(
                ("azami", "number", $"Listelenecek en fazla sorunlu satir (varsayilan {VarsayilanAzami}, en cok {EnCokAzami}). Sayilar her zaman tam.", false),
                ("atla", "number", "Sorunlu satirlarda bastan atlanacak sayi (varsayilan 0); sonraki sayfa icin yanittaki sorunlu.sonrakiAtla.", false),
                ("fark", "boolean", "true: ayni belgenin bu Revit oturumundaki onceki kosusuyla fark (iyilesti/kotulesti/yeni/kalkti/denetlenmedi...). Varsayilan false.", false));
            s["properties"]!["kodlar"] = new JsonObject
            {
                ["type"] = "array",
                ["items"] = new JsonObject { ["type"] = "string" },
                ["description"] = $"Yalniz bu denetimler (D17-D30 arasindan, orn. [\"D18\",\"D22\"]). Bos: hepsi.",
            };
            s["properties"]!["hamlar"] = new JsonObject
            {
                ["type"] = "object",
                ["description"] = "Gelismis/test: Revit yerine verilen ham dokumler {\"D17\": \"KONTROL|D17|...\\nOLCU|...\", ...}. Verilirse Revit'e dokunulmaz.",
            };
            return s;
        }
    }

    /// <summary>
    /// An absent key or an explicit JSON null returns the default. Anything else must be a JSON
    /// number that is integral and within [enAz, enCok]: 12 and 12.0 give 12, and 1e2 parses to 100
    /// under the invariant culture. Values such as 12.5, "12" or true throw -32602.
    /// </summary>
    private static int Tam(JsonObject p, string ad, int varsayilan, int enAz, int enCok)
    {
        if (p[ad] is not JsonNode n) return varsayilan;
        if (n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.Number &&
            double.TryParse(v.ToJsonString(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var d) && d == Math.Floor(d) &&
            d >= enAz && d <= enCok)
            return (int)d;
        throw new Sunucu.AracHatasi(-32602, $"{ad} {enAz}-{enCok} arasinda tam sayi olmali.");
    }

    /// <summary>
    /// Each entry is trimmed and upper-cased, so " d18 " becomes "D18". Repeats are dropped and
    /// first-seen order is kept. An empty array returns null, the same as an absent key, which
    /// means every code.
    /// </summary>
    private static List<string>? KodListesi(JsonObject p)
    {
        if (p["kodlar"] is not JsonNode n) return null;
        if (n is not JsonArray dizi) throw new Sunucu.AracHatasi(-32602, "kodlar dizi olmali (orn. [\"D18\"]).");
        var liste = new List<string>();
        foreach (var e in dizi)
        {
            var k = e is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String
                ? v.GetValue<string>().Trim().ToUpperInvariant() : null;
            if (k is null || !RuhsatToplayici.Kodlar.Contains(k))
                throw new Sunucu.AracHatasi(-32602,
                    "kodlar yalniz su kodlari icerebilir: " + string.Join(", ", RuhsatToplayici.Kodlar) +
                    $" (gelen: {e?.ToJsonString()})");
            if (!liste.Contains(k)) liste.Add(k);
        }
        return liste.Count == 0 ? null : liste;
    }

    /// <summary>
    /// Keys must match a code exactly, with no trimming or case change, unlike kodlar. An empty
    /// object returns an empty dictionary rather than null, so it still bypasses the model and runs
    /// with no dumps.
    /// </summary>
    private static Dictionary<string, string>? Hamlar(JsonObject p)
    {
        if (p["hamlar"] is not JsonNode n) return null;
        if (n is not JsonObject nesne) throw new Sunucu.AracHatasi(-32602, "hamlar nesne olmali: {\"D17\": \"KONTROL|D17|...\"}.");
        var s = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (k, v) in nesne)
        {
            if (!RuhsatToplayici.Kodlar.Contains(k))
                throw new Sunucu.AracHatasi(-32602, $"hamlar anahtari D17-D30 olmali: {k}");
            if (v is not JsonValue dv || dv.GetValueKind() != System.Text.Json.JsonValueKind.String)
                throw new Sunucu.AracHatasi(-32602, $"hamlar.{k} metin olmali.");
            s[k] = dv.GetValue<string>();
        }
        return s;
    }

    public async Task<JsonNode> CalistirAsync(JsonObject p, CancellationToken iptal)
    {
        var azami = Tam(p, "azami", VarsayilanAzami, 1, EnCokAzami);
        var atla = Tam(p, "atla", 0, 0, 10_000_000);
        // Absent or null means false; any value that is not a JSON boolean throws.
        var fark = p["fark"] is JsonNode fn
            ? fn is JsonValue fv && fv.TryGetValue<bool>(out var fb)
                ? fb
                : throw new Sunucu.AracHatasi(-32602, "fark true ya da false olmali.")
            : false;
        // All arguments are checked before _secim is called or the model is read, so a bad
        // argument never triggers a read.
        var istenen = KodListesi(p);
        var verilenHam = Hamlar(p);

        var secim = _secim();
        if (secim.Kume == "SERBEST")
            return new JsonObject
            {
                ["kosulmadi"] = true,
                ["kume"] = secim.Kume,
                ["neden"] = "Calisma yonetmeligi SERBEST: ruhsat on kontrolu yalniz TR kumesinde calisir " +
                            "(renretec_yonetmelik_sec ile TR secin).",
            };

        var hamlar = new Dictionary<string, string>(StringComparer.Ordinal);
        var okumaHatalari = new List<string>();
        string kaynak, belge;
        RuhsatToplayici.Toplama toplama;
        // With hamlar, every supplied dump is used; the kodlar filter still reaches Topla through
        // istenen.
        if (verilenHam is not null)
        {
            foreach (var (k, v) in verilenHam) hamlar[k] = v;
            // Every hamlar-based run shares the single history key "hamlar".
            kaynak = belge = "hamlar";
        }
        else
        {
            if (_calistir is null) throw new Sunucu.AracHatasi(-32003, "Revit baglantisi yok; hamlar verilmedi.");
            var kodlar = istenen ?? RuhsatToplayici.Kodlar.ToList();
            // Each code is read separately. A failing read becomes an object with hata, so one
            // failure does not stop the others, while cancellation is rethrown and aborts the
            // whole read.
            var okundu = await _calistir(k =>
            {
                var nesne = new JsonObject();
                foreach (var kod in kodlar)
                {
                    iptal.ThrowIfCancellationRequested();
                    try { nesne[kod] = k.Ham(kod); }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception e) { nesne[kod] = new JsonObject { ["hata"] = e.GetType().Name + ": " + e.Message }; }
                }
                return nesne;
            }, iptal).ConfigureAwait(false);
            // Only string entries become dumps. Error objects are turned into notes, and their
            // codes are missing from hamlar when Topla runs.
            foreach (var (k, v) in (JsonObject)okundu)
            {
                if (v is JsonValue jv && jv.TryGetValue<string>(out var sv)) hamlar[k] = sv;
                else okumaHatalari.Add($"{k}: Revit'ten okunamadi ({v?["hata"]?.GetValue<string>() ?? "?"})");
            }
            kaynak = "revit";
            // The history key comes from the document context's last identifier, falling back to
            // "revit" when none is known.
            belge = Sunucu.BelgeBaglami.Iz?.Son?.Tanitici ?? "revit";
        }

        toplama = RuhsatToplayici.Topla(hamlar, secim.Bina, RuhsatVerisi.Bulgu, RuhsatVerisi.Ruhsat,
            RuhsatVerisi.TabloSurumu, istenen);
        var kosu = toplama.Kosu;
        var ozet = RuhsatVerisi.Ruhsat.Ozet(kosu.Bulgular);
        var yanit = new JsonObject
        {
            ["uyari"] = Uyari,
            ["kume"] = secim.Kume,
            ["profil"] = secim.Profil,
            ["bina"] = secim.Bina.DeepClone(),
            ["binaProfiliVar"] = secim.Bina.Count > 0,
            ["kuralTablosu"] = new JsonObject { ["surum"] = RuhsatVerisi.TabloSurumu, ["sha256"] = RuhsatVerisi.TabloSha256 },
            ["kaynak"] = kaynak,
            ["kosulan"] = Dizi(kosu.Kodlar),
            ["kosulmayan"] = Dizi(toplama.Kosulmayan),
            ["notlar"] = Dizi(okumaHatalari.Concat(toplama.Notlar)),
            ["ozet"] = ozet,
        };
        var (satirlar, uyanlar, uygulanmaz) = Satirlar(kosu.Bulgular);
        var toplam = satirlar.Count;
        // atla 0 is always allowed, even when there are no rows. Example: with 95 rows, atla 95
        // throws with the range 0-94.
        if (atla > 0 && atla >= toplam)
            throw new Sunucu.AracHatasi(-32602,
                toplam == 0 ? "Sorunlu satir yok; atla 0 olmali." : $"atla {atla}: sorunlu satir {toplam}; atla 0-{toplam - 1} arasinda olmali.");
        // Example: 95 rows with azami 40. atla 40 lists 40 rows and sonrakiAtla is 80; atla 80
        // lists 15 rows and sonrakiAtla is null.
        var sayfa = satirlar.Skip(atla).Take(azami).ToList();
        yanit["sorunlu"] = new JsonObject
        {
            ["toplam"] = toplam,
            ["atla"] = atla,
            ["listelenen"] = sayfa.Count,
            ["sonrakiAtla"] = atla + sayfa.Count < toplam ? atla + sayfa.Count : (JsonNode?)null,
            ["liste"] = new JsonArray([.. sayfa.Select(x => (JsonNode)x)]),
        };
        yanit["uyan"] = new JsonArray([.. uyanlar.Select(x => (JsonNode)x)]);
        yanit["uygulanmaz"] = uygulanmaz;
        if (fark)
        {
            RuhsatOnKontrol.Kosu? onceki;
            // Read before the current run is stored, so the diff is against the previous run. With
            // no match, FirstOrDefault yields a default tuple whose Kosu is null.
            lock (_kilit)
                onceki = _onceki.FirstOrDefault(j => j.Belge == belge).Kosu;
            if (onceki is null)
                yanit["fark"] = new JsonObject
                {
                    ["onceki"] = false,
                    ["not"] = "Bu belgenin bu Revit oturumunda onceki kosusu yok; fark bir sonraki kosuda.",
                };
            else
            {
                var f = RuhsatOnKontrol.Fark(onceki, kosu);
                // Rows classed "ayni" are dropped; degisenToplam counts every changed row, while
                // the list is capped at azami.
                var degisen = f["satirlar"]!.AsArray().Where(x => x!["sinif"]!.GetValue<string>() != "ayni")
                    .Select(x => x!.DeepClone()).ToList();
                yanit["fark"] = new JsonObject
                {
                    ["onceki"] = true,
                    ["sayi"] = f["sayi"]!.DeepClone(),
                    ["notlar"] = f["notlar"]!.DeepClone(),
                    ["degisenToplam"] = degisen.Count,
                    ["degisen"] = new JsonArray([.. degisen.Take(azami)]),
                };
            }
        }
        // Stored whether or not fark was asked, so a first call without fark still enables a diff
        // later. Any old entry for the key is removed, the new run goes to the front, and entries
        // beyond 8 are dropped from the oldest end.
        lock (_kilit)
        {
            for (var d = _onceki.First; d is not null; d = d.Next)
                if (d.Value.Belge == belge) { _onceki.Remove(d); break; }
            _onceki.AddFirst((belge, kosu));
            while (_onceki.Count > 8) _onceki.RemoveLast();
        }
        return yanit;
    }

    private static JsonArray Dizi(IEnumerable<string> l) => new([.. l.Select(x => (JsonNode)JsonValue.Create(x)!)]);
    /// <summary>
    /// Returns null for any node that is not a JSON string, including numbers and missing members.
    /// </summary>
    private static string? Metin(JsonNode? n)
        => n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String ? v.GetValue<string>() : null;

    /// <summary>Sorunlu satirlar (uymuyor_HATA, uymuyor_diger, bilgi_gerekli, olculemedi)
    /// once HATA, sonra kural ve bulgu sirasiyla; uyan kurallar sayilariyla kurala gore;
    /// uygulanmaz bulgularin sayisi.</summary>
    public static (List<JsonObject> Sorunlu, List<JsonObject> Uyan, int Uygulanmaz) Satirlar(
        IReadOnlyList<JsonObject> bulgular)
    {
        var onKontrol = RuhsatVerisi.Ruhsat;
        // Sira is the column's rank in Sorunlu, and S is the finding's 1-based position, used to
        // keep the original order within ties.
        var liste = new List<(int Sira, string Alan, int S, JsonObject N)>();
        var uyan = new Dictionary<string, (string Alan, int Sayi)>(StringComparer.Ordinal);
        var uygulanmaz = 0;
        var s = 0;
        foreach (var b in bulgular)
        {
            s++;
            var sutun = RuhsatOnKontrol.Sutun(b).Sutun;
            // Findings that map to no column are counted nowhere.
            if (sutun is null) continue;
            var kural = Metin(b["kural"]?["id"]);
            // Rules with no known area are grouped under "Diğer".
            var alan = onKontrol.AlanBul(kural) ?? "Diğer";
            if (sutun == "uyuyor")
                uyan[kural] = (alan, uyan.TryGetValue(kural, out var m) ? m.Sayi + 1 : 1);
            else if (sutun == "uygulanmaz")
                uygulanmaz++;
            else
            {
                var e = b["eleman"] as JsonObject;
                var metin = Metin(b["metin"]) ?? "";
                liste.Add((Array.IndexOf(Sorunlu, sutun), kural!, s,
                    new JsonObject
                    {
                        ["alan"] = alan,
                        ["sutun"] = sutun,
                        ["kod"] = Metin(b["kod"]),
                        ["kural"] = kural,
                        ["madde"] = Metin(b["kural"]?["madde"]),
                        ["eleman"] = e is not null ? (Metin(e["ad"]) ?? e["elemanId"]?.ToJsonString()) : null,
                        ["elemanId"] = e?["elemanId"]?.DeepClone(),
                        ["metin"] = metin.Length > 200 ? metin[..200] + "..." : metin,
                    }));
            }
        }
        // Rows are sorted by column rank, then by rule id (held in the Alan slot) in ordinal
        // order, then by original position. Example: an uymuyor_HATA finding at position 9 comes
        // before a bilgi_gerekli finding at position 1. Passing rules are sorted by id.
        return (
            liste.OrderBy(x => x.Sira).ThenBy(x => x.Alan, StringComparer.Ordinal).ThenBy(x => x.S)
                .Select(x => x.N).ToList(),
            [.. uyan.OrderBy(x => x.Key, StringComparer.Ordinal).Select(x => new JsonObject
            {
                ["kural"] = x.Key, ["alan"] = x.Value.Alan, ["sayi"] = x.Value.Sayi,
            })],
            uygulanmaz);
    }

    /// <summary>
    /// The array order sets the priority of problem rows, from first to last.
    /// </summary>
    private static readonly string[] Sorunlu = ["uymuyor_HATA", "uymuyor_diger", "bilgi_gerekli", "olculemedi"];
}
