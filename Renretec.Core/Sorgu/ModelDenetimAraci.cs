/*
 * Runs a chosen set of audit tools one after another with one shared set of paging and floor
 * arguments, and merges their answers into a single response. CalistirAsync validates the input
 * and builds an argument object for each rule. It looks the tool up by name in the list given to
 * the constructor, then records for each rule its result with a `listeler` summary, a `hata`
 * object or a `bitti` flag. Topla walks each result recursively to find paged lists and the
 * largest next offset, which becomes the shared `sonrakiAtla`. YanitButcesiUygula then fits the
 * merged rules to the response budget and recomputes those summaries from the fitted copy.
 */
using System.Text.Json.Nodes;
using Renretec.Core.Sunucu;
using Renretec.Core.Sorgu.BuyukModel;

namespace Renretec.Core.Sorgu;

/// <summary>
/// Denetim araçlarını (`Kurallar`) tek bir çağrıda sırasıyla çalıştırıp
/// birleştirilmiş bir yanıt oluşturur.
/// Her kural için toplam ve ilk N bulgu `azami` (varsayılan 20, en çok 100)
/// ve `atla` (varsayılan 0) ile sayfalanır. `kat` yalnızca `KatAlanlar`
/// içindeki kurallara, `katAdedi`/`insaatAlaniM2` yalnızca `renretec_gaz_cihazi`
/// kuralına iletilir.
/// Hata veren bir alt denetim tüm çağrıyı durdurmaz; `hata` alanı altında
/// kod ve ileti verilerek devam edilir. Yanıt bütçeyi aşarsa
/// <see cref="YanitButcesi"/> ile sığdırılır.
/// </summary>
public sealed class ModelDenetimAraci : IArac
{
    /// <summary>
    /// The default and the upper bound for azami are also interpolated into Aciklama, the schema
    /// text and the error message, so changing them updates every user-facing range.
    /// </summary>
    public const int VarsayilanAzami = 20;
    public const int EnCokAzami = 100;

    public string Ad => "renretec_model_denetim";
    public string Aciklama
        => "Modelin toplu denetimi: uyari ozeti, etiketsiz, Mark, sistemsiz, acik uc, duvara/dosemeye giren, kapi/pencere onu, sayac kotu, gaz cihazi, Imar kapi/pencere esigi/merdiven/korkuluk, TBDY kolon kesiti (suneklik bilinmediginden karar verilmeden listelenir). " +
           $"Kural basina toplam ve ilk N bulgu (azami, en cok {EnCokAzami}); sonraki sayfa 'atla' (yanittaki sonrakiAtla). " +
           $"Bir kural hata verirse (orn. kat adedi yok) digerleri yine calisir. Salt okunur.";
    public bool SaltOkunur => true;
    public bool LisansGerekir => true;

    /// <summary>
    /// Toplu çağrılabilen denetimler (çalıştırma sırasıyla).
    /// </summary>
    public static readonly IReadOnlyList<string> Kurallar =
    [
        "renretec_uyari_ozeti",
        "renretec_etiketsiz",
        "renretec_mark_denetimi",
        "renretec_sistemsiz",
        "renretec_acik_uc",
        "renretec_duvara_giren",
        "renretec_kapi_onu",
        "renretec_pencere_onu",
        "renretec_doseme_armatur",
        "renretec_sayac_kotu",
        "renretec_gaz_cihazi",
        "renretec_kapi_olcu",
        "renretec_pencere_esigi",
        "renretec_merdiven_olcu",
        "renretec_kolon_kesit",
        "renretec_korkuluk_yuksekligi",
    ];

    // `kat=` alan kurallar (diğerleri tüm modeli tarar)
    private static readonly HashSet<string> KatAlanlar =
        new(["renretec_duvara_giren", "renretec_kapi_onu", "renretec_pencere_onu",
              "renretec_doseme_armatur", "renretec_kapi_olcu", "renretec_pencere_esigi",
              "renretec_merdiven_olcu", "renretec_kolon_kesit", "renretec_korkuluk_yuksekligi"],
            StringComparer.Ordinal);

    /// <summary>
    /// This is searched by Ad for each selected rule. A rule name with no matching tool fails only
    /// when that rule is selected, and it throws outside the per-rule try, so the whole call is
    /// aborted.
    /// </summary>
    private readonly IReadOnlyList<IArac> _hedefler;

    public ModelDenetimAraci(IReadOnlyList<IArac> hedefler) => _hedefler = hedefler;

    public JsonObject GirdiSemasi
    {
        get
        {
            var s = Sema.Nesne(
                ("azami", "number", $"Kural basina listelenecek en fazla bulgu (varsayilan {VarsayilanAzami}, en cok {EnCokAzami}). Sayilar her zaman tam.", false),
                ("atla", "number", "Her kuralda bastan atlanacak bulgu sayisi; sonraki sayfa icin yanittaki sonrakiAtla.", false),
                ("kat", "string", "Kat adi: kat girdisi alan kurallar yalniz bu katta calisir (digerleri tum model).", false),
                // `renretec_gaz_cihazi`'nin bina bilgileri: verilmezse kural Proje Bilgisi'nden okur.
                ("katAdedi", "number", "renretec_gaz_cihazi icin bina kat adedi (bos: Proje Bilgisi).", false),
                ("insaatAlaniM2", "number", "renretec_gaz_cihazi icin yapi insaat alani m2 (bos: Proje Bilgisi).", false));
            // The rule filter is an array of strings, so it is added to the properties object
            // directly rather than through the tuple list.
            s["properties"]!.AsObject()["kurallar"] = new JsonObject
            {
                ["type"] = "array",
                ["items"] = new JsonObject { ["type"] = "string" },
                ["description"] = "Yalniz bu araclar (orn. [\"renretec_etiketsiz\",\"renretec_acik_uc\"]). Bos: hepsi.",
            };
            return s;
        }
    }

    public async Task<JsonNode?> CalistirAsync(JsonObject p, CancellationToken iptal)
    {
        int azami = VarsayilanAzami;
        int atla = 0;
        if (p["azami"] is not null)
        {
            // Numbers are read as double so that 5.0 is accepted, while the Math.Floor check
            // rejects 5.5. The values 0 and 101 fail the range check.
            if (p["azami"] is not JsonValue v || !v.TryGetValue<double>(out var d) || d < 1 || d > EnCokAzami || d != Math.Floor(d))
                throw new AracHatasi(-32602, $"azami 1-{EnCokAzami} arasinda tam sayi olmali.");
            azami = (int)d;
        }
        if (p["atla"] is not null)
        {
            // The upper limit of 10,000,000 keeps the cast to int in range.
            if (p["atla"] is not JsonValue v2 || !v2.TryGetValue<double>(out var d) || d < 0 || d > 10_000_000 || d != Math.Floor(d))
                throw new AracHatasi(-32602, $"atla 0-{10_000_000} arasinda tam sayi olmali.");
            atla = (int)d;
        }
        string? kat = null;
        if (p["kat"] is not null)
        {
            // A non-string or whitespace-only value is rejected, and kat stays null when the field
            // is absent.
            if (p["kat"] is not JsonValue kv || !kv.TryGetValue<string>(out kat) || string.IsNullOrWhiteSpace(kat))
                throw new AracHatasi(-32602, "kat dolu bir dize olmali.");
        }
        // Without a filter, every rule runs in Kurallar order.
        var secilen = Kurallar.ToList();
        if (p["kurallar"] is not null)
        {
            // An explicit empty array is an error; to run all rules, the field must be omitted.
            if (p["kurallar"] is not JsonArray dizi || dizi.Count == 0)
                throw new AracHatasi(-32602, "kurallar bos olmayan dize dizisi olmali.");
            secilen = new List<string>();
            foreach (var n in dizi)
            {
                // Each entry must be a name in Kurallar, and the error data lists the valid names.
                // Duplicates are dropped and the request order is kept, so
                // ["renretec_acik_uc","renretec_etiketsiz","renretec_acik_uc"] runs acik_uc and
                // then etiketsiz.
                if (n is not JsonValue v || !v.TryGetValue<string>(out string? ad)
                    || !Kurallar.Contains(ad))
                    throw new AracHatasi(-32602, "Bilinmeyen kural: " + n?.ToJsonString(),
                        new JsonObject { ["kurallar"] = new JsonArray(Kurallar.Select(k => (JsonNode?)JsonValue.Create(k)!).ToArray()) });
                if (!secilen.Contains(ad!)) secilen.Add(ad!);
            }
        }
        var sonuclar = new JsonArray();
        int? genelSonraki = null;
        int hataSayisi = 0;
        int bitti = 0;
        foreach (string ad in secilen)
        {
            // Cancellation is checked between rules, and each tool also receives the token.
            iptal.ThrowIfCancellationRequested();
            var alt = _hedefler.FirstOrDefault(a => a.Ad == ad)
                ?? throw new AracHatasi(-32603, "Kayitli degil: " + ad);

            // azami is always forwarded. atla is forwarded only when it is positive, and kat only
            // to rules in KatAlanlar, so the other rules scan the whole model.
            var aa = new JsonObject { ["azami"] = (double)azami };
            if (atla > 0) aa["atla"] = (double)atla;
            if (kat is not null && KatAlanlar.Contains(ad)) aa["kat"] = kat;
            if (ad == "renretec_gaz_cihazi")
            {
                // Bina bilgisi verilirse Proje Bilgisi'nden okumak yerine kullanilir.
                foreach (string brm in new[] { "katAdedi", "insaatAlaniM2" })
                    if (p[brm] is JsonNode bn) aa[brm] = bn.DeepClone();
            }
            var satir = new JsonObject { ["arac"] = ad };
            try
            {
                JsonNode? r = await alt.CalistirAsync(aa, iptal).ConfigureAwait(false);
                var listeler = new JsonObject();
                int? araSonraki = null;
                // The walk starts at the empty path, which Topla stores as "/".
                Topla(r, "", listeler, ref araSonraki);
                satir["listeler"] = listeler;
                satir["sonuc"] = r;
                // The overall next offset is the largest across rules. For example, if one rule
                // reports 20 and another 40, the result is 40, and rules on their last page add
                // nothing.
                if (araSonraki is int s && (genelSonraki is null || s > genelSonraki)) genelSonraki = s;
            }
            catch (AracHatasi e) when (atla > 0 && e.Kod == -32602 && e.Message.StartsWith("atla", StringComparison.Ordinal))
            {
                satir["bitti"] = true;
                bitti++;
            }
            catch (AracHatasi e)
            {
                // Any other tool error is recorded and counted, and the loop goes on with the next
                // rule.
                satir["hata"] = new JsonObject { ["kod"] = e.Kod, ["ileti"] = e.Message };
                hataSayisi++;
            }
            sonuclar.Add(satir);
        }
        // If every rule either finished or failed and at least one finished, the page lies past
        // the end for all of them. For example, with three rules where two finished and one
        // failed, the call throws. If all three failed, bitti is 0 and a normal response with
        // hataliKural 3 is returned.
        if (atla > 0 && bitti > 0 && bitti + hataSayisi == secilen.Count)
            throw new AracHatasi(-32602, $"atla {atla}: hicbir kuralda bu kadar bulgu yok (son sayfa gecildi; hata veren kural {hataSayisi}).");
        // Fitting runs after all rules so that genelSonraki can be recomputed from the trimmed
        // results.
        var yanitButcesi = YanitButcesiUygula(sonuclar, p, ref genelSonraki);
        var yanit = new JsonObject
        {
            ["kuralSayisi"] = secilen.Count,
            ["hataliKural"] = hataSayisi,
            ["azami"] = azami,
            ["atla"] = atla,
            ["sonrakiAtla"] = genelSonraki,
            ["kat"] = kat,
            ["kurallar"] = sonuclar,
        };
        // The field is present only when fitting was actually needed.
        if (yanitButcesi is not null) yanit["yanitButcesi"] = yanitButcesi;
        return yanit;
    }

    /// <summary>
    /// Birleştirilmiş yanıt bütçeyi aşarsa kuralların bir kopyasını
    /// <see cref="YanitButcesi.Sigdir"/> ile sığdırır, her kuralın `listeler`
    /// haritasını ve genel `sonrakiAtla` değerini sığdırılmış sonuçlardan yeniden
    /// hesaplar ve sığdırılmış kuralları asıl diziye aktarır. Sığdırma gerekmediyse null.
    /// </summary>
    private static JsonObject? YanitButcesiUygula(JsonArray sonuclar, JsonObject p, ref int? genelSonraki)
    {
        // Sigdir works on a deep copy wrapped under "kurallar", so sonuclar stays untouched when
        // nothing has to be fitted.
        var temp = new JsonObject { ["kurallar"] = sonuclar.DeepClone() };
        var butce = YanitButcesi.Butce(p);
        int? sigan = YanitButcesi.Sigdir(temp, butce);
        if (sigan is null) return null;

        var redakte = temp["kurallar"]!.AsArray();
        // The fitted lists may be shorter, so the offsets are rebuilt from scratch out of the
        // fitted `sonuc` values.
        genelSonraki = null;
        for (int i = 0; i < sonuclar.Count; i++)
        {
            // Hata veren ya da sayfası biten kuralda `sonuc` yoktur.
            var sonuc = redakte[i]!["sonuc"];
            if (sonuc is null) continue;
            var listeler = new JsonObject();
            int? araSonraki = null;
            Topla(sonuc, "", listeler, ref araSonraki);
            redakte[i]!["listeler"] = listeler;
            if (araSonraki is int s && (genelSonraki is null || s > genelSonraki)) genelSonraki = s;
        }
        // Each node is removed from redakte before being added to sonuclar because a node can have
        // only one parent. ToList takes a snapshot so that the removals do not disturb the
        // enumeration.
        sonuclar.Clear();
        foreach (var n in redakte.ToList())
        {
            redakte.Remove(n);
            sonuclar.Add(n);
        }
        // The budget object is cloned so that the returned node is not parented to temp.
        return (JsonObject?)temp["yanitButcesi"]!.DeepClone();
    }

    /// <summary>
    /// Bir alt kural sonucundaki sayfalanmış listeleri yollarıyla birlikte
    /// `listeler` haritasına toplar ve en büyük `sonrakiAtla` değerini izler.
    /// </summary>
    private static void Topla(JsonNode? n, string yol, JsonObject listeler, ref int? sonraki)
    {
        switch (n)
        {
            // This is a paged list. toplam and listelenen must be present or the null-forgiving
            // reads throw, and a null sonrakiAtla means the last page. Its contents are not walked
            // any further.
            case JsonObject o when o.ContainsKey("liste") && o.ContainsKey("sonrakiAtla"):
            {
                int toplam = o["toplam"]!.GetValue<int>();
                int? lSonraki = o["sonrakiAtla"]?.GetValue<int>();
                listeler[yol == "" ? "/" : yol] = new JsonObject
                {
                    ["toplam"] = toplam,
                    ["listelenen"] = o["listelenen"]!.GetValue<int>(),
                    ["sonrakiAtla"] = lSonraki,
                };
                if (lSonraki is int ls && (sonraki is null || ls > sonraki))
                    sonraki = ls;
                break;
            }
            // listelenen here is counted from the gruplar array itself, and the return skips the
            // recursive walk of the summary.
            case JsonObject o when o.ContainsKey("uyariSayisi") && o.ContainsKey("gruplar"):
            {
                // Uyarı özeti: gruplar sayfalanır.
                int? lSonraki = o["sonrakiAtla"]?.GetValue<int>();
                listeler["/gruplar"] = new JsonObject
                {
                    ["toplam"] = o["grupSayisi"]!.GetValue<int>(),
                    ["listelenen"] = o["gruplar"]!.AsArray().Count,
                    ["sonrakiAtla"] = lSonraki,
                    ["uyariSayisi"] = o["uyariSayisi"]!.GetValue<int>(),
                };
                if (lSonraki is int ls && (sonraki is null || ls > sonraki))
                    sonraki = ls;
                return;
            }
        }
        // Any other node is walked. For example,
        // {"duvarlar":{"liste":[],"toplam":5,"listelenen":5,"sonrakiAtla":null}} yields the key
        // "/duvarlar".
        switch (n)
        {
            case JsonObject o:
                foreach (var kv in o)
                    if (kv.Key != "liste") Topla(kv.Value, yol + "/" + kv.Key, listeler, ref sonraki);
                break;
            case JsonArray d:
                // Array elements get index paths such as "/gruplar[2]".
                for (int i = 0; i < d.Count; i++) Topla(d[i], yol + "[" + i + "]", listeler, ref sonraki);
                break;
        }
    }
}
