using System.Text.Json.Nodes;

namespace Renretec.Core.Yonetmelik.Denetimler;

/// <summary>
/// D23 — Mahal olculeri, kural tablosundan (TASLAK). Her mahalde net ic yukseklik,
/// alan ve dar kenar; "en az bir oda" satiri en buyuk alanli mahalle denetlenir.
/// </summary>
public static class D23_Mahal
{
    public static IEnumerable<DenetimKurali.KuralIstegi> Kurallar(DenetimKurali.Olcu o, JsonObject bina)
    {
        var k = new List<DenetimKurali.KuralIstegi>();
        // Each measure is checked only when it was read; h is absent when nothing lies above the
        // room point.
        if (JsDeger.Sayi(o, "h") is double h)
            k.Add(new("IMAR-D23-01", h, "mahal net ic yuksekligi"));
        if (JsDeger.Sayi(o, "alan") is double alan)
            k.Add(new("IMAR-D23-02", alan, "mahal alani"));
        if (JsDeger.Sayi(o, "dar") is double dar)
            k.Add(new("IMAR-D23-03", dar, "mahal dar kenari"));
        return k;
    }

    /// <summary>En buyuk alanli mahal uzerinden "en az bir oda" satiri.</summary>
    public static IEnumerable<DenetimKurali.KuralIstegi> GrupKurallari(List<DenetimKurali.Olcu> olculer, JsonObject bina)
    {
        var alanli = olculer.Where(o => JsDeger.Sayi(o, "alan") is not null).ToList();
        if (alanli.Count == 0) return Array.Empty<DenetimKurali.KuralIstegi>();
        // On equal areas the earlier room is kept, as in D26.
        var buyuk = alanli.Aggregate((x, y) => JsDeger.Sayi(y, "alan") > JsDeger.Sayi(x, "alan") ? y : x);
        return new[] { new DenetimKurali.KuralIstegi("IMAR-D23-04", JsDeger.Sayi(buyuk, "alan"), "en buyuk mahal alani (en az bir oda)", Eleman: buyuk.Eleman) };
    }

    public static readonly Func<string, JsonObject, string> Degerlendir = DenetimKurali.Degerlendirici(
        "D23", "Mahal olculeri (kural tablosundan) [TASLAK]", Kurallar, null, GrupKurallari, null);
}
