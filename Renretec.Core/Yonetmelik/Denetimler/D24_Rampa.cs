using System.Text.Json.Nodes;

namespace Renretec.Core.Yonetmelik.Denetimler;

/// <summary>
/// D24 — Rampa egimi, kural tablosundan (TASLAK). Egim en buyuk egik yuzden
/// 1:x (yatay / dusey) olarak gelir.
/// </summary>
public static class D24_Rampa
{
    public static IEnumerable<DenetimKurali.KuralIstegi> Kurallar(DenetimKurali.Olcu o, JsonObject bina) =>
        JsDeger.Sayi(o, "egim1x") is double e
            ? new[] { new DenetimKurali.KuralIstegi("IMAR-D24-01", e, "rampa egimi (1:x)") }
            : Array.Empty<DenetimKurali.KuralIstegi>();

    public static readonly Func<string, JsonObject, string> Degerlendir = DenetimKurali.Degerlendirici(
        "D24", "Rampa egimi (kural tablosundan) [TASLAK]", Kurallar, null, null, null);
}
