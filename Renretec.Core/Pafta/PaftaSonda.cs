namespace Renretec.Core.Pafta;

using System.Text;
using System.Text.Json.Nodes;
using System.Security.Cryptography;

/// <summary>
/// Pafta dökümü metnini okuyup bütünlüğünü doğrulayan, satır türlerini sayan ve
/// seçilen pafta denetimlerinin bulgularını seviyeye göre özetleyen yardımcı.
/// </summary>
public static class PaftaSonda
{
    /// <summary>
    /// Verinin uzunluğu ve SHA-256 özeti beklenenle aynıysa doğru döner.
    /// </summary>
    public static bool KimlikTutar(byte[] b, long boyut, string sha256Hex)
        => b.Length == boyut
        && Convert.ToHexString(SHA256.HashData(b)) == PaftaPy.Buyuk(sha256Hex);

    /// <summary>
    /// Veriyi katı UTF-8 olarak çözer; geçersiz bayt dizisinde hata fırlatır.
    /// </summary>
    public static string Coz(byte[] b) => new UTF8Encoding(false, true).GetString(b);

    /// <summary>
    /// Pafta numarasının baştaki ASCII harf önekini büyük harfle döndürür.
    /// </summary>
    public static string Onek(string n)
    {
        // Counts leading ASCII letters only. For example, "ab-12" gives "AB", and a number
        // starting with a digit gives "".
        int a = 0;
        while (a < n.Length && char.IsAsciiLetter(n[a])) a++;
        return n[..a].ToUpperInvariant();
    }

    /// <summary>
    /// Adds kac to the existing long value, treating a missing key as 0.
    /// </summary>
    private static void Say(JsonObject c, string k, long kac = 1)
        => c[k] = (c.TryGetPropertyValue(k, out var a) ? a!.GetValue<long>() : 0) + kac;

    private static JsonNode Ond(string s) => JsonValue.Create(PaftaPy.OndalikCoz(s))!;

    /// <summary>
    /// Satır türlerinin sayımını ve istenen denetim kodlarının seviye sayımlarını döndürür.
    /// </summary>
    public static (JsonObject Sayimlar, JsonObject Gozlemler) Sayim(
        string metin, IReadOnlyCollection<string> kodlar)
    {
        // Blank lines are dropped and every remaining line is split on '|'. A carriage return is
        // not stripped, so it stays in the last field of each line.
        var satir = metin.Split('\n').Where(s => s.Length > 0).Select(s => s.Split('|')).ToList();
        var sayim = new JsonObject();
        // The first field is the record type, and unknown types are counted too.
        foreach (var s in satir) Say(sayim, s[0]);
        var pa = satir.Where(s => s[0] == "PAFTA").ToList();
        var vp = satir.Where(s => s[0] == "VP").ToList();
        var rev = satir.Where(s => s[0] == "REV").ToList();
        var paftaAdlari = new Dictionary<string, string>(StringComparer.Ordinal);
        // If a sheet number appears more than once, the name from the last PAFTA row wins.
        foreach (var p in pa) paftaAdlari[p[1]] = p[2];

        var gozlem = new JsonObject();
        // Check codes match ordinally, so "p09" does not select P09.
        bool Isteniyor(string k) => kodlar.Contains(k, StringComparer.Ordinal);
        void GozlemYaz(string kod, JsonObject sonuc) => gozlem[kod] = PaftaDenetim.SeviyeSayimi(
            PaftaPy.Dizi(sonuc["bulgular"])!);
        // A JsonNode can belong to only one parent. PlanPaftalari therefore builds a fresh array on each
        // call, so P13 and P21 (through pas) each get their own copy.
        JsonArray PlanPaftalari() => PaftaPy.JDizi(pa.Select(p => (JsonNode)new JsonObject
        {
            ["no"] = p[1], ["ad"] = p[2],
            ["floorPlanlar"] = PaftaPy.JMetinler(vp
                .Where(v => v[1] == p[1] && v[4] == "FloorPlan").Select(v => v[3])),
        }));
        JsonObject YerlesimNesnesi(string[] v) => new JsonObject
        {
            ["pafta"] = v[1], ["ad"] = v[3],
            ["paftaAdi"] = paftaAdlari.TryGetValue(v[1], out var adi)
                ? adi : throw new KeyNotFoundException(v[1]),
            ["tur"] = v[4], ["olcek"] = PaftaPy.TamCoz(v[5]),
        };

        if (Isteniyor("P09")) GozlemYaz("P09", PaftaDenetim.P09(new JsonObject
        {
            ["viewportlar"] = PaftaPy.JDizi(vp.Select(v => (JsonNode)new JsonObject
            {
                ["pafta"] = v[1], ["uid"] = v[2], ["tur"] = v[4],
            })),
        }));
        if (Isteniyor("P10")) GozlemYaz("P10", PaftaDenetim.P10(new JsonObject
        {
            ["paftalar"] = PaftaPy.JMetinler(pa.Select(p => p[1])),
        }));
        if (Isteniyor("P11"))
        {
            var olcek = new JsonObject();
            foreach (var v in vp)
            {
                string anahtar = $"{Onek(v[1])}|{v[4]}";
                // Builds a nested count per sheet-number prefix and view type. For example,
                // viewport rows for A101 and A102 of type FloorPlan at scale 100 give
                // "A|FloorPlan": {"100": 2}.
                olcek[anahtar] ??= new JsonObject();
                Say((JsonObject)olcek[anahtar]!, v[5]);
            }
            GozlemYaz("P11", PaftaDenetim.P11(new JsonObject { ["olcekSayimi"] = olcek }));
        }
        if (Isteniyor("P12"))
        {
            var paftaKullanimi = new JsonObject();
            foreach (var alt in pa)
                foreach (var uid in alt[15].Split(';'))
                    if (uid.Length > 0) Say(paftaKullanimi, uid);
            var revizyonlar = PaftaPy.JDizi(rev.Select(r => (JsonNode)new JsonObject
            {
                ["uid"] = r[1], ["sira"] = PaftaPy.TamCoz(r[2]), ["no"] = r[3],
                ["tarih"] = r[4], ["yayinlandi"] = r[6] == "1",
            }));
            GozlemYaz("P12", PaftaDenetim.P12(new JsonObject
                { ["revizyonlar"] = revizyonlar, ["paftaKullanimi"] = paftaKullanimi }));
        }

        var pas = PlanPaftalari();
        int sectionSayisi = vp.Count(v => v[4] == "Section"),
            elevationSayisi = vp.Count(v => v[4] == "Elevation");
        // Only the first element of P13's result is summarised.
        if (Isteniyor("P13")) GozlemYaz("P13", PaftaDenetim.P13(new JsonObject
        {
            ["paftalar"] = PlanPaftalari(), ["sectionSayisi"] = sectionSayisi,
            ["elevationSayisi"] = elevationSayisi, ["desenler"] = new JsonObject(),
            ["enAzKesit"] = 2, ["enAzGorunus"] = 1,
        }).Item1);
        if (Isteniyor("P14"))
        {
            var s = new JsonObject();
            foreach (var p in pa)
            {
                var ant = new JsonObject
                {
                    ["x0"] = Ond(p[4]), ["y0"] = Ond(p[5]),
                    ["x1"] = Ond(p[6]), ["y1"] = Ond(p[7]),
                };
                var pvps = PaftaPy.JDizi(vp.Where(v => v[1] == p[1]).Select(v => (JsonNode)new JsonObject
                {
                    ["ad"] = v[3], ["x0"] = Ond(v[8]), ["y0"] = Ond(v[9]),
                    ["x1"] = Ond(v[10]), ["y1"] = Ond(v[11]),
                }))!;
                var g = new JsonObject
                    { ["antetKutusu"] = ant, ["tolerans"] = 0.5, ["viewportlar"] = pvps };
                // P14 runs once per sheet, so its findings are tallied here across all sheets
                // instead of through GozlemYaz.
                foreach (var b in PaftaPy.Dizi(PaftaDenetim.P14(g)["bulgular"])!)
                    Say(s, PaftaPy.Metin(PaftaPy.Al(b, "seviye"))!);
            }
            gozlem["P14"] = s;
        }
        // This runs only when P19 or P20 is selected. Any VP row whose sheet number has no
        // PAFTA row makes YerlesimNesnesi throw KeyNotFoundException and aborts the whole count.
        var pvpNesneleri = Isteniyor("P19") || Isteniyor("P20") ? vp.Select(YerlesimNesnesi).ToList() : new List<JsonObject>();
        // Cloned for the same reason: the objects in pvpNesneleri are shared with P20 and cannot
        // be attached to two arrays.
        if (Isteniyor("P19")) GozlemYaz("P19", PaftaDenetim.P19(new JsonObject
        {
            ["viewportlar"] = PaftaPy.JDizi(pvpNesneleri.Select(v => v.DeepClone())),
        }));
        // P20 sees only viewports on sheets whose prefix is exactly "A".
        if (Isteniyor("P20")) GozlemYaz("P20", PaftaDenetim.P20(new JsonObject
        {
            ["asama"] = "UP",
            ["viewportlar"] = PaftaPy.JDizi(pvpNesneleri.Where(v =>
                    Onek(PaftaPy.Metin(v["pafta"])!) == "A").Select(v => v.DeepClone())),
        }));
        if (Isteniyor("P21")) GozlemYaz("P21", PaftaDenetim.P21(new JsonObject
        {
            ["asama"] = "UP", ["paftalar"] = pas,
            ["kesitler"] = PaftaPy.JDizi(vp.Where(v => v[4] == "Section")
                .Select(v => (JsonNode)new JsonObject { ["ad"] = v[3] })),
            ["elevationSayisi"] = elevationSayisi,
        }));
        return (sayim, gozlem);
    }
}
