/*
 * Runs the sheet checks P09–P21 and returns each check's output with counts of findings by level,
 * per code and overall. CalistirAsync picks one of two paths: if a girdi object is given, GirdiIle
 * runs the checks on those caller-supplied inputs straight away. Otherwise the settings are built
 * from the parameters, and ModelIle runs through _c on the dump returned by k.Dokum(). Both paths
 * validate each input with PaftaArac.DenetimGirdisiDenetle, run PaftaArac.Denetim, tally the
 * findings with Topla and finish with PaftaArac.Butcele. Only the model path catches a failing
 * check, records it under "calismayan" and continues with the next code.
 */
using System.Text.Json.Nodes;
using Renretec.Core.Sunucu;

namespace Renretec.Core.Pafta;

/// <summary>
/// <c>renretec_pafta_denetim</c>: pafta denetimlerini (P09–P21) model uzerinde kosar.
/// Pafta denetimleri HATA uretmez (en cok UYARI).
/// </summary>
public sealed partial class PaftaDenetimAraci : IArac
{
    /// <summary>
    /// Parameters that only apply to the model path. CalistirAsync rejects each of them when girdi
    /// is given, because each girdi entry carries its own fields.
    /// </summary>
    private static readonly string[] ModelParametreleri =
        ["denetimler", "profil", "asama", "desenler", "bloklar", "benzerKatlar"];

    /// <summary>
    /// Runner that executes the model-reading delegate; it is used only when no girdi is supplied.
    /// </summary>
    private readonly PaftaCalistirici _c;
    public PaftaDenetimAraci(PaftaCalistirici c) => _c = c;

    public string Ad => "renretec_pafta_denetim";
    public string Aciklama =>
        "Pafta denetimi P09-P21 (salt okunur): ayni gorunus birden cok paftada (P09), " +
        "tekrar eden pafta numarasi (P10), set ici karisik olcek (P11), revizyon " +
        "tutarliligi (P12), mimari set icerigi (P13 SERBEST / P21 TR, MO 14.3-14.5), " +
        "viewport antet disina tasma ve cakisma (P14), vaziyet olcegi (P15), plani " +
        "olmayan kat (P16), elektrik olcegi (P17), antet A4 kati (P18), ayni paftada " +
        "karisik olcek (P19, UYARI), evre-olcek uyumu (P20, MO Md. 9). Bulgular + " +
        "seviye sayimi doner; hicbiri HATA degil (en cok UYARI). Model yerine 'girdi' " +
        "verilirse ({\"P09\": {...}, ...}) Revit'e gitmeden o girdiyle kosar.";
    public bool SaltOkunur => true;
    public bool LisansGerekir => true;

    public AracSozlesmesi Sozlesme => new(
        YanEtki: "yok",
        Izin: "okuma",
        BelgeKullanir: true,
        RevitYillari: AracSozlesmesi.TumYillar,
        BilinenSinirlar: new[]
        {
            "Revit tarafi (PaftaDokucu) Revit icinde hic calistirilmadi; esleme ref " +
            "sonda dosyasiyla sinandi.",
            "girdi verilirse Revit'e gitmez (belge denetlenmez).",
            "P13/P21 vaziyet ve cati plani ad desenine dayanir (pafta.md §7).",
            "Revit icinde hic calistirilmadi; yalniz Revit'siz testler var.",
        },
        Testler: new[] { "renretec_pafta_denetim" });

    /// <summary>
    /// The schema lists no required properties, so which parameters may be combined is enforced in
    /// CalistirAsync, not here.
    /// </summary>
    public JsonObject GirdiSemasi => new()
    {
        ["type"] = "object",
        ["properties"] = new JsonObject
        {
            ["girdi"] = new JsonObject
            {
                ["type"] = "object",
                ["description"] = "Istege bagli. Denetim koduna gore cekirdek girdisi " +
                    "({\"P10\": {\"paftalar\": [\"A101\", \"A-101\"]}}); verilirse model " +
                    "okunmaz ve ciktilar referans bicimindedir. Diger parametrelerle " +
                    "birlikte verilmez.",
            },
            ["denetimler"] = new JsonObject
            {
                ["type"] = "array",
                ["items"] = new JsonObject { ["type"] = "string" },
                ["description"] = "Kosulacak kodlar (P09-P21). Varsayilan: hepsi; TR " +
                    "profilinde P13 yerine P21, SERBEST'te P21 yerine P13.",
            },
            ["profil"] = new JsonObject
            {
                ["type"] = "string",
                ["enum"] = new JsonArray("TR", "SERBEST"),
                ["description"] = "Varsayilan TR (Mimarlar Odasi numaralamasi).",
            },
            ["asama"] = new JsonObject
            {
                ["type"] = "string",
                ["enum"] = new JsonArray(PaftaArac.Asamalar.Select(a => (JsonNode)a).ToArray()),
                ["description"] = "P20/P21 asamasi, varsayilan UP.",
            },
            ["desenler"] = new JsonObject
            {
                ["type"] = "object",
                ["description"] = "P13/P21 ad desenleri {vaziyet, cati, catiDislama} " +
                    "(kucuk harf duzenli ifade).",
            },
            ["bloklar"] = new JsonObject
            {
                ["type"] = "array",
                ["description"] = "P21 blok adlari (UP'de blok basina 2 kesit).",
            },
            ["benzerKatlar"] = new JsonObject
            {
                ["type"] = "array",
                ["description"] = "P16 benzer kat gruplari [[seviye adi, ...], ...].",
            },
        },
    };

    public Task<JsonNode> CalistirAsync(JsonObject p, CancellationToken iptal)
    {
        // A girdi key holding JSON null reads as null here, so {"girdi": null} falls through to
        // the model path.
        if (p["girdi"] is not null)
        {
            // Reports the first conflicting parameter in ModelParametreleri order: with both
            // profil and asama present, the error names profil.
            var fazla = ModelParametreleri.FirstOrDefault(p.ContainsKey);
            if (fazla is not null)
                throw PaftaArac.Hata($"girdi verildiginde '{fazla}' verilmez " +
                    "(her denetimin girdisi kendi alanlarini tasir).");
            // A non-object girdi, such as an array, throws. The result is wrapped in an already
            // completed task because this path never touches the model.
            return Task.FromResult<JsonNode>(GirdiIle(p["girdi"] as JsonObject
                ?? throw PaftaArac.Hata("girdi nesne olmali: {\"P10\": {...}}.")));
        }
        // Settings are resolved from p before the delegate is handed to _c, so the lambda only
        // captures the finished settings.
        var ayar = Ayar(p);
        return _c.Invoke(k => ModelIle(k.Dokum(), ayar), iptal);
    }

    /// <summary>girdi ile: Revit'e gitmeden denetim ciktilari.</summary>
    public static JsonObject GirdiIle(JsonObject girdi)
    {
        // An empty object is rejected; otherwise the result would contain no checks at all.
        if (girdi.Count == 0)
            throw PaftaArac.Hata("girdi bos; en az bir denetim kodu verin (P09-P21).");
        var denetimler = new JsonArray();
        var sayim = new JsonObject();
        var toplam = new JsonObject();
        // Entries run in the object's key order, so the output order follows the order of the
        // caller's keys.
        foreach (var (kod, dugum) in girdi)
        {
            // The comparison is ordinal, so a lowercase key such as "p10" is rejected.
            if (!PaftaArac.Kodlar.Contains(kod, StringComparer.Ordinal))
                throw PaftaArac.Hata($"girdi anahtari '{kod}' gecersiz; P09-P21 olmali.");
            var g = dugum as JsonObject
                ?? throw PaftaArac.Hata($"girdi.{kod} nesne olmali.");
            PaftaArac.DenetimGirdisiDenetle(kod, g);
            // Denetim receives a deep clone, so whatever it does with the node leaves the caller's
            // girdi tree untouched. The cast and the ! assume that Koru hands back the JsonObject
            // produced by Denetim.
            var cekirdek = (JsonObject)PaftaArac.Koru($"girdi.{kod}",
                () => PaftaArac.Denetim(kod, (JsonObject)g.DeepClone()))!;
            denetimler.Add(new JsonObject { ["kod"] = kod, ["cikti"] = cekirdek });
            Topla(sayim, toplam, kod, PaftaArac.Bulgulari(kod, cekirdek));
        }
        var c = new JsonObject
        {
            ["kaynak"] = "girdi",
            ["denetimler"] = denetimler,
            ["seviyeSayimi"] = sayim,
            ["toplam"] = toplam,
            ["not"] = "Pafta denetimleri HATA uretmez (dogrulanmis kural tablosunda pafta " +
                "satiri yok); en cok UYARI.",
        };
        // Butcele is given the findings array of each entry, or null when an entry's cikti has no
        // bulgular array.
        PaftaArac.Butcele(c, "denetimler",
            o => o["cikti"]?["bulgular"] as JsonArray);
        return c;
    }

    /// <summary>Modelle: her kod ayri kosulur; calismayanlar denetimi durdurmaz.</summary>
    public static JsonObject ModelIle(PaftaDokumu d, PaftaDenetimAyari a)
    {
        var denetimler = new JsonArray();
        var sayim = new JsonObject();
        var toplam = new JsonObject();
        // calismayan and notlar exist only in model output; the girdi path has neither field.
        var calismayan = new JsonArray();
        var notlar = new JsonArray();
        // Codes run in the order of a.Kodlar. A code that matches no case below is skipped without
        // any trace in the output.
        foreach (var kod in a.Kodlar)
        {
            switch (kod)
            {
                case "P09":
                    Calistir(kod, () => PaftaModeli.P09(d)); break;
                case "P10":
                    Calistir(kod, () => PaftaModeli.P10(d)); break;
                case "P11":
                    Calistir(kod, () => PaftaModeli.P11(d)); break;
                case "P12":
                    Calistir(kod, () => PaftaModeli.P12(d)); break;
                case "P13":
                    Calistir(kod, () => PaftaModeli.P13(d, a)); break;
                case "P14":
                    // P14 is evaluated per sheet. Sheets without a title block are collected into
                    // atlanan instead of being checked.
                    var atlanan = new List<string>();
                    var paftaGirdileri = PaftaModeli.P14(d, atlanan);
                    // Creating the entry up front makes P14 appear in seviyeSayimi even when no
                    // sheet is checked or none has findings, because Topla is only reached through
                    // Calistir.
                    if (!sayim.ContainsKey(kod))
                        sayim[kod] = new JsonObject();
                    foreach (var (pafta, cikti) in paftaGirdileri)
                        Calistir(kod, () => cikti, pafta);
                    // The count covers every skipped sheet, but at most 20 names are listed: with
                    // 25 skipped sheets the note says 25 and names 20.
                    if (atlanan.Count > 0)
                        notlar.Add($"P14: antet (title block) olmayan {atlanan.Count} " +
                            $"pafta denetlenmedi: {string.Join(", ", atlanan.Take(20))}.");
                    break;
                case "P15":
                    Calistir(kod, () => PaftaModeli.P15(d)); break;
                case "P16":
                    Calistir(kod, () => PaftaModeli.P16(d, a)); break;
                case "P17":
                    Calistir(kod, () => PaftaModeli.P17(d)); break;
                case "P18":
                    Calistir(kod, () => PaftaModeli.P18(d)); break;
                case "P19":
                    Calistir(kod, () => PaftaModeli.P19(d)); break;
                case "P20":
                    Calistir(kod, () => PaftaModeli.P20(d, a)); break;
                case "P21":
                    Calistir(kod, () => PaftaModeli.P21(d, a)); break;
            }
        }
        var c = new JsonObject
        {
            ["kaynak"] = "model",
            ["model"] = d.Baslik,
            ["profil"] = a.Profil,
            ["asama"] = a.Asama,
            ["paftaSayisi"] = d.Paftalar.Count,
            ["viewportSayisi"] = d.Yerlesimler.Count,
            ["denetimler"] = denetimler,
            ["seviyeSayimi"] = sayim,
            ["toplam"] = toplam,
            ["calismayan"] = calismayan,
            ["notlar"] = notlar,
            ["not"] = "Pafta denetimleri HATA uretmez (dogrulanmis kural tablosunda pafta " +
                "satiri yok); en cok UYARI. P14 yalniz bulgusu olan paftalar icin " +
                "listelenir; vaziyet/cati plani ad desenine gore taninir.",
        };
        // Same trimming step as the girdi path, applied after all counts are final, so the counts
        // reflect every finding.
        PaftaArac.Butcele(c, "denetimler", o => o["cikti"]?["bulgular"] as JsonArray);
        return c;

        // Local helper that shares denetimler, sayim, toplam and calismayan with the loop. pafta
        // is set only for P14 per-sheet runs.
        void Calistir(string kod, Func<JsonObject> girdi, string? pafta = null)
        {
            JsonObject cikti;
            try
            {
                var g = girdi();
                PaftaArac.DenetimGirdisiDenetle(kod, g);
                cikti = PaftaArac.Denetim(kod, g);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                calismayan.Add(new JsonObject { ["kod"] = kod, ["pafta"] = pafta, ["neden"] = e.Message });
                return;
            }
            var bulgular = PaftaArac.Bulgulari(kod, cikti).ToList();
            Topla(sayim, toplam, kod, bulgular);
            // Whole-model checks are always listed. Per-sheet results are listed only when they
            // have findings, yet they were already counted above either way.
            if (pafta is null)
                denetimler.Add(new JsonObject { ["kod"] = kod, ["cikti"] = cikti });
            else if (bulgular.Count > 0)
                denetimler.Add(new JsonObject { ["kod"] = kod, ["pafta"] = pafta, ["cikti"] = cikti });
        }
    }

    /// <summary>
    /// Adds one to the per-code bucket and one to the overall bucket for each finding, keyed by the
    /// finding's seviye text. For example, three UYARI findings for P10 give sayim.P10.UYARI = 3
    /// and raise toplam.UYARI by 3.
    /// </summary>
    private static void Topla(JsonObject sayim, JsonObject toplam, string kod,
        IEnumerable<JsonNode> bulgular)
    {
        if (!sayim.ContainsKey(kod))
            sayim[kod] = new JsonObject();
        var k = (JsonObject)sayim[kod]!;
        foreach (var b in bulgular)
        {
            var s = PaftaPy.Metin(PaftaPy.Al(b, "seviye"));
            // Reading the value back as long works because this method is the only writer of these
            // counters and always stores long values.
            k[s] = (k.TryGetPropertyValue(s, out var e) ? e!.GetValue<long>() : 0L) + 1L;
            toplam[s] = (toplam.TryGetPropertyValue(s, out var t) ? t!.GetValue<long>() : 0L) + 1L;
        }
    }
}
