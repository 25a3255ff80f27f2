using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Renretec.Core.Sorgu.BuyukModel;
using Renretec.Core.Sunucu;

namespace Renretec.Core.Pafta;

// Pafta çekirdeğinin dış yüzü: seçilen denetimi çalıştırır, girdiyi denetler, yanıtı
// BÜTÇELER (her liste için yanıtın tamamını yeniden kurup 62500 bayta sığıp sığmadığını
// ölçer) ve hatayı KARAKTERİZE eder.

public static class PaftaArac
{
    public static readonly string[] Kodlar =
        ["P09", "P10", "P11", "P12", "P13", "P14", "P15", "P16", "P17", "P18", "P19", "P20", "P21"];

    // Profil ve aşama sözlüğü (OP, ÖP'nün ASCII takma adıdır).
    public static readonly string[] Profiller = ["TR", "SERBEST"];
    public static readonly string[] Asamalar = ["FP", "ÖP", "KP", "UP", "SD", "ID"];
    public const string VarsayilanProfil = "TR";
    public const string VarsayilanAsama = "UP";

    /// <summary>
    /// -32602 is the JSON-RPC "invalid params" code; every validation failure here uses it.
    /// </summary>
    public static AracHatasi Hata(string mesaj, JsonNode? veri = null)
        => new(-32602, mesaj, veri);

    // JsonValue olmayan bir değer (ör. profil: []) yutulmaz.
    public static string? MetinParam(JsonObject p, string ad)
        => p[ad] is null ? null :
           p[ad] is JsonValue v && v.TryGetValue<string>(out var s) ? s :
           throw Hata($"{ad} metin olmali.");

    public static JsonObject? NesneParam(JsonObject p, string ad)
        => p[ad] is null ? null :
           p[ad] as JsonObject ?? throw Hata($"{ad} nesne olmali.");

    public static JsonArray? DiziParam(JsonObject p, string ad)
        => p[ad] is null ? null :
           p[ad] as JsonArray ?? throw Hata($"{ad} dizi olmali.");

    public static bool? MantikParam(JsonObject p, string ad)
        => p[ad] is null ? null :
           p[ad] is JsonValue v && v.TryGetValue<bool>(out var b) ? b :
           throw Hata($"{ad} true ya da false olmali.");

    public static string Profil(JsonObject p)
    {
        var s = MetinParam(p, "profil") ?? VarsayilanProfil;
        return Profiller.Contains(s, StringComparer.Ordinal)
            ? s
            : throw Hata("profil 'TR' (Mimarlar Odasi numaralamasi, P21) ya da 'SERBEST' " +
                         "(A101 bicimi, P13) olmali.");
    }

    public static string Asama(JsonObject p)
    {
        // The alias is mapped before validation, so "OP" becomes "ÖP" and passes the ordinal check
        // against Asamalar.
        var s = PaftaDenetim.AsamaEsi(MetinParam(p, "asama") ?? VarsayilanAsama);
        AsamaDenetle(s, "asama");
        return s;
    }

    public static void AsamaDenetle(string s, string ad)
    {
        if (!Asamalar.Contains(s, StringComparer.Ordinal))
            throw Hata($"{ad} '{s}' gecersiz; MO Md. 9 asamalari: {string.Join(", ", Asamalar)}" +
                       " (OP = ÖP).");
    }

    // Sayı olmalı ve sonlu olmalı.
    public static bool SayiMi(JsonNode? n, out double d)
        => BmJson.SayiMi(n, out d) && double.IsFinite(d);

    // Çekirdeğin girdiyi işlerken fırlattığı istisna karakterize hata olarak çevrilir:
    // çağıranın elinde istisna değil veri olur. AracHatasi ve iptal bundan muaf.
    public static JsonNode Koru(string yer, Func<JsonNode> f)
    {
        try { return f(); }
        catch (AracHatasi) { throw; }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            throw Hata($"{yer}: girdi cekirdek tarafindan islenemedi ({e.GetType().Name}: " +
                       $"{e.Message}). Alan adlari ve turleri arac aciklamasindaki bicimde olmali.",
                       new JsonObject { ["yer"] = yer, ["istisna"] = e.GetType().Name });
        }
    }

    // ---- Denetim sırtı (P09–P21) ----

    public static JsonObject Denetim(string kod, JsonObject g) => kod switch
    {
        "P09" => PaftaDenetim.P09(g),
        "P10" => PaftaDenetim.P10(g),
        "P11" => PaftaDenetim.P11(g),
        "P12" => PaftaDenetim.P12(g),
        "P13" => ((Func<JsonObject>)(() =>
        {
            // P13 returns two results, so they are wrapped under "ana" and "ek"; Bulgulari reads
            // findings from "ana" for this reason.
            var (ana, ek) = PaftaDenetim.P13(g);
            return new JsonObject { ["ana"] = ana, ["ek"] = ek };
        }))(),
        "P14" => PaftaDenetim.P14(g),
        "P15" => PaftaDenetim.P15(g),
        "P16" => PaftaDenetim.P16(g),
        "P17" => PaftaDenetim.P17(g),
        "P18" => PaftaDenetim.P18(g),
        "P19" => PaftaDenetim.P19(g),
        "P20" => PaftaDenetim.P20(g),
        "P21" => PaftaDenetim.P21(g),
        _ => throw Hata($"bilinmeyen denetim kodu {kod}"),
    };

    // P13 bulguları "ana" altındadır.
    public static IEnumerable<JsonNode> Bulgulari(string kod, JsonObject cikti)
        => kod == "P13"
            ? PaftaPy.Gez(cikti["ana"]?["bulgular"])
            : (cikti["bulgular"] as JsonArray) ?? Enumerable.Empty<JsonNode>();

    private static string Yer(string kod, string alan) => $"girdi.{kod}.{alan}";

    // P12: revizyon tarihi verildiyse metin olmalı. P11: olcekSayimi anahtarları
    // 'onek|GorunusTuru' biçiminde olmalı.
    public static void DenetimGirdisiDenetle(string kod, JsonObject g)
    {
        if (kod == "P12")
        {
            // Only object entries with a truthy tarih are checked, so "", null or a missing tarih
            // pass here and are left for P12 to report.
            if (g["revizyonlar"] is JsonArray rv)
                for (var i = 0; i < rv.Count; i++)
                    if (rv[i] is JsonObject ro &&
                        PaftaPy.Dogru(ro["tarih"]) && !PaftaPy.MetinMi(ro["tarih"], out _))
                        throw Hata(Yer(kod, $"revizyonlar[{i}].tarih") + " metin olmali (sayi ya " +
                                   "da dizi olamaz; tarih yoksa \"\" ya da null verin, P12 'tarih " +
                                   "gecerli bicimde degil' bulgusu verir).");
        }
        else if (kod == "P11" && g["olcekSayimi"] is JsonObject sg)
            foreach (var (anah, _) in sg)
                if (!anah.Contains('|'))
                    throw Hata(Yer(kod, "olcekSayimi") + " anahtari 'onek|GorunusTuru' bi" +
                               $"ciminde olmali: '{anah}'.");
    }

    private static void PaydaDenetle(JsonNode? n, string yer)
    {
        if (!SayiMi(n, out var v) || v <= 0)
            throw Hata($"{yer} pozitif sayi (olcek paydasi) olmali.");
    }

    // Öneri (numarala / olcek / yerlestir) girdilerinin BİÇİM denetimi: numara biçimi
    // {sira:n} içermeli, ölçek paydaları pozitif sayı olmalı; aksi halde çağıran açık hata alır.
    public static void OneriGirdisiDenetle(string islem, JsonObject g)
    {
        if (islem == "numarala")
        {
            var istekler = g["istekler"] as JsonArray;
            var bicimli = istekler is not null && istekler.All(q => q is JsonObject o && o.ContainsKey("bicim"));
            // When every request carries its own bicim, the top-level bicim must still be a string
            // but need not contain {sira:n}; those per-request formats are checked in the next
            // loop.
            if (g["bicim"] is not JsonValue bv || !bv.TryGetValue<string>(out var bi) ||
                (!bicimli && !SiraIceriyor(g["bicim"])))
                throw Hata("girdi.bicim '{sira:n}' (n tek rakam, orn. {sira:2}) iceren metin olmali; " +
                           "ornek TR '{asama}-{sira:2}', SERBEST '{onek}{grup}{sira:2}'.");
            if (istekler is not null)
                for (var i = 0; i < istekler.Count; i++)
                    if (istekler[i] is JsonObject ik && ik.ContainsKey("bicim") && !SiraIceriyor(ik["bicim"]))
                        throw Hata($"girdi.istekler[{i}].bicim '{{sira:n}}' icermeli.");
        }
        else if (islem == "olcek")
        {
            PaydaDenetle(g["tercih"], "girdi.tercih");
            if (g["dizi"] is JsonArray dz)
                for (var i = 0; i < dz.Count; i++)
                    PaydaDenetle(dz[i], $"girdi.dizi[{i}]");
            // Any node that is present, including a non-number, is checked, so ustSinir: "x" is
            // rejected instead of being ignored.
            if (g["ustSinir"] is { } u)
                PaydaDenetle(u, "girdi.ustSinir");
        }
        else if (islem == "yerlestir")
        {
            // yuk is checked only when baslik is an object; a baslik of some other type passes
            // this check without error.
            if (g["baslik"] is JsonObject bl && !SayiMi(bl["yuk"], out _))
                throw Hata("girdi.baslik.yuk (gorunus basligi bandi yuksekligi, mm) sayi olmali " +
                           "(pafta.md §2.1 varsayilani 12).");
            if (g["gorunusler"] is JsonArray gs)
                for (var i = 0; i < gs.Count; i++)
                    if (gs[i] is JsonObject go && go.ContainsKey("payda"))
                        PaydaDenetle(go["payda"], $"girdi.gorunusler[{i}].payda");
            if (g["dizi"] is JsonArray zz)
                for (var i = 0; i < zz.Count; i++)
                    PaydaDenetle(zz[i], $"girdi.dizi[{i}]");
        }
    }

    // Pafta listesi için uyarı notları: MO grup harfi listesinde olmayan harfli numaralar ve
    // ASCII dışı harfle başlayan numaralar.
    public static JsonArray ListeNotlari(JsonObject g)
    {
        var notlar = new JsonArray();
        var tr = new Regex(@"\A(?:[A-Z]+-)?(?:FP|ÖP|OP|KP|UP|SD|ID)-([^\-])-\d+\z", RegexOptions.CultureInvariant);
        if (g["paftalar"] is not JsonArray pl) return notlar;
        var harfli = new List<string>();
        var disi = new List<string>();
        foreach (var item in pl)
        {
            if (!PaftaPy.MetinMi(item, out var no)) continue;
            // The number is upper-cased and reduced to ASCII before matching, so OP and ÖP forms
            // both match; the group letter check then runs on that reduced letter.
            var m = tr.Match(PaftaPy.NdAscii(PaftaPy.Buyuk(no)));
            // A letter outside this list, after ASCII reduction, is reported as sorting after
            // group Z.
            if (m.Success && !"ABCÇDEFGHIİJKLMNOÖPRSTUÜVYZ".Contains(m.Groups[1].Value, StringComparison.Ordinal))
                harfli.Add(no); // (MO grup harfi listesi: Ğ ve Ş yok)
            else if (!m.Success && no.Length > 0 && char.IsLetter(no[0]) && !char.IsAsciiLetter(no[0]))
                disi.Add(no);
        }
        if (harfli.Count > 0)
            notlar.Add($"MO Md. 8 grup harfi listesinde (Ğ ve Ş yok) olmayan harfli " +
                       $"{harfli.Count} numara Z grubundan sonra dizildi: " +
                       $"{string.Join(", ", harfli.Take(10))}. Numarayi MO harfleriyle " +
                       "yazmayi dusunun.");
        if (disi.Count > 0)
            notlar.Add($"Onegi ASCII disi harfle baslayan {disi.Count} numaranin onegi bos " +
                       $"sayildi (disiplin sirasina girmedi): {string.Join(", ", disi.Take(10))}.");
        return notlar;
    }

    // Liste bütçeleyici: yanıt sınırı aşarsa her liste için yanıtın TAMAMI yeniden kurulup
    // BOYUTLANIR, sığan en büyük dizi uzunluğu ikili aramayla bulunur, sonra O sınır
    // uygulanır; kesilen öğeye "kesildi" eklenir, yanıta "butce" uyarısı yazılır.
    public static void Butcele(JsonObject yanit, string liste, Func<JsonObject, JsonArray?> dizi)
    {
        const long sinir = 62500;
        if (YanitButcesi.Olc(yanit) <= sinir) return;
        var seviye = yanit[liste] as JsonArray ?? new JsonArray();
        var diziler = seviye.OfType<JsonObject>()
                        .Select(o => (o, d: dizi(o)))
                        .Where(x => x.d is not null)
                        .ToList();
        // DefaultIfEmpty yields a default tuple whose d is null, so with no nested arrays enUzun is 0
        // and the search settles on 0 at once.
        var enUzun = diziler.DefaultIfEmpty().Max(x => x.d?.Count ?? 0);
        JsonObject Kisalt(int n)
        {
            // Each trial works on a deep clone, so a failed length leaves yanit untouched; the
            // cost is one full rebuild and measurement per probe, about log2(enUzun) of them.
            var t = (JsonObject)yanit.DeepClone();
            var tl = t[liste] as JsonArray ?? new JsonArray();
            foreach (var o in tl.OfType<JsonObject>())
            {
                var d = dizi(o);
                if (d is not null && d.Count > n)
                {
                    var toplam = d.Count;
                    while (d.Count > n) d.RemoveAt(d.Count - 1);
                    o["kesildi"] = new JsonObject { ["toplam"] = toplam, ["gosterilen"] = n };
                }
            }
            return t;
        }
        // The margin reserves room for the "butce" note and for the "kesildi" objects, which are
        // written after the size is measured.
        const int pay = 400; // boyutlama payı
        // The search keeps the largest per-list length whose rebuilt response fits within the
        // limit minus the margin; lo starts at 0, so if even Kisalt(0) is too large the response is
        // still cut to empty lists and sent over the limit.
        int lo = 0, hi = enUzun; // Kisalt(0) bile sığmayabilir
        while (lo < hi)
        {
            // Rounding the midpoint up keeps the loop finite when lo = hi - 1: with lo=3, hi=4 it
            // tests 4, and the lo = orta branch cannot stall on 3.
            var orta = (lo + hi + 1) / 2;
            if (YanitButcesi.Olc(Kisalt(orta)) <= sinir - pay) lo = orta;
            else hi = orta - 1;
        }
        var kisaltilmis = Kisalt(lo);
        // Nodes still attached to kisaltilmis cannot be given a new parent, so each one is detached from kisaltilmis
        // before it is written into yanit; the ToList snapshot lets kisaltilmis be modified during the
        // loop.
        yanit.Clear();
        foreach (var (anah, deger) in kisaltilmis.ToList())
        {
            kisaltilmis.Remove(anah);
            yanit[anah] = deger;
        }
        yanit["butce"] = $"Yanit {sinir} bayti asiyordu; her listedeki " +
                         $"bulgular ilk {lo} ile sinirlandi (seviyeSayimi tam).";
    }

    /// <summary>
    /// Exactly one digit is required: {sira:2} matches, while {sira:10} and {sira:} do not.
    /// </summary>
    internal static bool SiraIceriyor(JsonNode? n)
        => n is JsonValue v && v.TryGetValue<string>(out var s) && Regex.IsMatch(s, @"\{sira:\d\}");
}
