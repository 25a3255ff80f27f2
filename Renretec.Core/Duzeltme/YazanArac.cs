using System.Text.Json.Nodes;
using Renretec.Core.Sorgu;
using Renretec.Core.Sunucu;

namespace Renretec.Core.Duzeltme;

/// <summary>
/// Plan-tutuculu yazan araclarin ortak omurgasi.
///
/// Sozlesme:
///  - <c>onizle</c> yoksa true; verilirse true ya da false olmali (true=onizleme, false=yaz)
///  - <c>plan</c> zorunlu, bos olmayan ve en cok <c>enCok</c> oge dizi; ogeler nesne; en azindan
///    <c>id</c> zorunlu. <c>islem</c> verilirse aracin islemiyle esit olmali.
///  - kimlik: pozitif tam sayi (ElementId); modelde bulunmayan kimlik varsa hata.
/// </summary>
public static class YazanArac
{
    public const int EnCokPlan = 500;            // cagri basina plan ogesi ust siniri
    public const int EnCokMarkUzunlugu = 100;
    public const string PaylasimliNotu =
        "Paylasimli (workshared) modelde bu arac YALNIZ onizleme calisir; "
        + "eleman sahipligi (checkout) on denetimi henuz yok.";

    /// <summary>onizle bayragini okur: yoksa true (varsayilan = onizleme); deger
    /// bool degilse hata.</summary>
    public static bool Onizle(JsonObject p)
    {
        // An explicit JSON null also counts as absent and means preview.
        if (p["onizle"] == null)
            return true;
        return p["onizle"] is JsonValue jv && jv.TryGetValue<bool>(out var b)
            ? b
            : throw new AracHatasi(-32602, "onizle true ya da false olmali (varsayilan true).");
    }

    /// <summary>Revit eleman kimligi: pozitif tam sayi; 2^53 ustu kabul edilmez.</summary>
    public static long Kimlik(JsonNode? n, string ad)
    {
        // Reading as double accepts 5.0 but rejects 5.5; the cap is 2^53-1, the largest integer a
        // double holds exactly, so the long cast loses nothing.
        if (n is JsonValue jv && jv.TryGetValue<double>(out var d)
            && d == Math.Floor(d) && d >= 1 && d <= 9_007_199_254_740_991)
            return (long)d;
        throw new AracHatasi(-32602, $"{ad} pozitif tam sayi (ElementId degeri) olmali.");
    }

    /// <summary>Plani dogrular: bos olmayan ve en cok
    /// <paramref name="enCok"/> oge nesne dizisi; en azindan id zorunlu; islem verilirse
    /// <paramref name="islem"/> ile esit. id'ler pozitif tam sayi ve plan
    /// icinde tekil.</summary>
    public static List<JsonObject> Plan(JsonObject p, string islem, int enCok)
    {
        if (p["plan"] is not JsonArray arr || arr.Count == 0)
            throw new AracHatasi(-32602, "plan bos olmayan dizi olmali (renretec_duzeltme_oner yanitindaki plan.liste verilebilir).");
        // The size limit is checked before any item is parsed, so an oversized plan fails without
        // per-item errors.
        if (arr.Count > enCok)
            throw new AracHatasi(-32602, $"plan {arr.Count} oge; cagri basina en cok {enCok}. Isi parcalara bolun.",
                new JsonObject { ["enCok"] = enCok, ["gelen"] = arr.Count });

        var liste = new List<JsonObject>();
        var gorulen = new HashSet<long>();
        foreach (var node in arr)
        {
            if (node is not JsonObject o) throw new AracHatasi(-32602, "plan ogeleri nesne olmali.");
            // A missing islem passes; a present one must be a string equal to the tool's
            // operation, so null-typed or numeric values fail.
            if (o["islem"] is { } onIslem
                && !(onIslem is JsonValue ok && ok.TryGetValue<string>(out var onIslemAd) && onIslemAd == islem))
                throw new AracHatasi(-32602, $"plan ogesinin islem'i '{islem}' olmali.");
            var id = Kimlik(o["id"], "plan[].id");
            // Duplicate ids stop the whole plan rather than being merged, so each element is
            // written at most once per call.
            if (!gorulen.Add(id)) throw new AracHatasi(-32602, $"plan'da ayni kimlik iki kez: {id}");
            liste.Add(o);
        }
        return liste;
    }

    /// <summary>Kimliklerin elemanlarini okur: modelde olmayan kimlik varsa hata.</summary>
    public static Dictionary<long, ElemanBilgisi> Hedefler(IModelOkuyucu o, IReadOnlyCollection<long> ids)
    {
        // Duplicate ids in the reader's result are collapsed to the first element so the
        // dictionary build cannot throw.
        var model = o.ElemanlarKimlikle(ids).GroupBy(e => e.Id).ToDictionary(g => g.Key, g => g.First());
        var bulunamayan = ids.Where(i => !model.ContainsKey(i)).ToList();
        // Any missing id fails the whole call; the message lists 20 ids, the data up to 100, and
        // sayi gives the full count.
        if (bulunamayan.Count > 0)
            throw new AracHatasi(-32602,
                "Modelde bulunamayan kimlik(ler) (plan bayat olabilir; renretec_duzeltme_oner'i yeniden calistirin): "
                + string.Join(", ", bulunamayan.Take(20)),
                new JsonObject { ["bulunamayan"] = Dizi(bulunamayan.Take(EnCokMarkUzunlugu)), ["sayi"] = bulunamayan.Count });
        return model;
    }

    public static JsonArray Dizi(IEnumerable<long> l) => new(l.Select(x => (JsonNode)x).ToArray());
}
