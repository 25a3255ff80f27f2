using System.Text.Json.Nodes;
using Renretec.Core.Sunucu;

namespace Renretec.Core.Sorgu;

/// <summary>
/// Sayfalama: azami/atla ve yanitta kaydedilen en uzun liste. Denetle, atla'nin listelerin
/// sonunu gecmedigini dogrular.
/// </summary>
public sealed class Sayfa
{
    public int Azami { get; }
    public int Atla { get; }

    /// <summary>Kaydedilen en uzun listenin toplami; hic liste yoksa -1.</summary>
    public int EnUzunToplam { get; private set; } = -1;

    public Sayfa(int azami, int atla)
    {
        Azami = azami;
        Atla = atla;
    }

    /// <summary>
    /// Skip before Take: with Atla 100 and Azami 50, items 100 to 149 are returned.
    /// </summary>
    public IEnumerable<T> Al<T>(IEnumerable<T> ogeler) => ogeler.Skip(Atla).Take(Azami);

    public void Kaydet(int toplam)
    {
        // Only the largest total is kept, so one tool can build several lists and 'atla' is
        // checked against the longest.
        if (toplam > EnUzunToplam) EnUzunToplam = toplam;
    }

    public void Denetle()
    {
        // Zero skip is always valid, even with no list or an empty one.
        if (Atla == 0) return;
        if (EnUzunToplam < 0)
            throw new AracHatasi(-32602, "Bu aracin yanitinda liste yok; atla kullanilmaz.", null);
        // Atla must point at an existing item: with a longest list of 120, values 0 to 119 pass
        // and 120 is rejected.
        if (Atla >= EnUzunToplam)
            throw new AracHatasi(-32602,
                EnUzunToplam == 0
                    ? $"atla {Atla}: listeler bos, atla 0 olmali."
                    : $"atla {Atla}: en uzun liste {EnUzunToplam} oge; atla 0-{EnUzunToplam - 1} arasinda olmali (son sayfa gecildi).",
                new JsonObject { ["enUzunToplam"] = EnUzunToplam });
    }
}
