using System.Text.Json.Nodes;

namespace Renretec.Core.Olculendirme;

/// <summary>Ölçü dökümü ve denetimi için ortak yardımcılar.</summary>
public static class OlcuDokumYardimci
{
    /// <summary>Duvar konum çizgisinin duvar ortasına göre kayması; hesaplanamazsa null.</summary>
    /// <param name="katmanlar">(kalınlık, ölçülecek-mi) gövdedeki katmanlar; konum 1/4/5 için gerekir.</param>
    public static double? KonumKaymasi(int konum, double kalinlik,
        IReadOnlyList<(double Kalinlik, bool Varmi)>? katmanlar)
    {
        // Positions 0, 2 and 3 need only the total thickness; 1, 4 and 5 need the layer list, and
        // any other value gives null.
        double t2 = kalinlik / 2;
        switch (konum)
        {
            case 0: return 0;
            case 2: return t2;
            case 3: return -t2;
        }
        if ((konum == 1 || konum == 4 || konum == 5)
            && katmanlar != null && katmanlar.Any(k => k.Varmi))
        {
            // Ölçülecek (Varmi) katmanların aralığı [x1,x2]; konum 4 aralığın başı, 5 sonu, 1 ortası.
            int x1 = katmanlar.Select((k, i) => (k, i)).First(t => t.k.Varmi).i;
            int x2 = katmanlar.Select((k, i) => (k, i)).Last(t => t.k.Varmi).i;
            double pre = katmanlar.Take(x1).Sum(k => k.Kalinlik);
            double span = katmanlar.Skip(x1).Take(x2 - x1 + 1).Sum(k => k.Kalinlik);
            // Example: thickness 300, layers (50,no),(200,yes),(50,no): t2=150, pre=50, span=200,
            // so 4 gives 100, 5 gives -100 and 1 gives 0.
            double konumMm = konum switch { 4 => t2 - pre, 5 => t2 - pre - span, _ => t2 - pre - span / 2 };
            return konumMm;
        }
        return null;
    }

    /// <summary>AB doğrusunun birim normali; (ox, oy) ile aynı yöne bakacak şekilde çevrilir.
    /// AB sıfır uzunluktaysa (ox, oy) döner.</summary>
    public static (double Nx, double Ny) KirisNormali(double ax, double ay, double bx, double by,
        double ox, double oy)
    {
        double dx = bx - ax, dy = by - ay;
        double len = Math.Sqrt(dx * dx + dy * dy);
        // A zero-length chord has no normal, so the reference direction is returned as it stands.
        if (len <= 0) return (ox, oy);
        double tx = dy / len, ty = -dx / len;
        // A zero dot product counts as facing the reference, so the unflipped normal wins a
        // perpendicular reference.
        return (tx * ox + ty * oy >= 0) ? (tx, ty) : (-tx, -ty);
    }

    /// <summary>Küçük harfe çevrilmiş oda adından tür (Türkçe büyük harf takılmasın diye TurkceMetin).</summary>
    public static string OdaTuru(string ad)
    {
        // Folding first lets the ordinal Contains checks match mixed or Turkish upper case; null
        // is treated as an empty name.
        string k = TurkceMetin.Katla(ad ?? "");
        // Order matters: a name matching several words takes the first type tested, stairs before
        // elevator before shaft.
        if (k.Contains("merdiven", StringComparison.Ordinal) || k.Contains("stair", StringComparison.Ordinal))
            return "merdiven";
        if (k.Contains("asansör", StringComparison.Ordinal) || k.Contains("asansor", StringComparison.Ordinal)
            || k.Contains("elevator", StringComparison.Ordinal)) return "asansor";
        if (k.Contains("şaft", StringComparison.Ordinal) || k.Contains("saft", StringComparison.Ordinal)
            || k.Contains("shaft", StringComparison.Ordinal)) return "saft";
        return "normal";
    }

    /// <summary>3 haneye yuvarlar; eksi sıfırı sıfıra çevirir.</summary>
    public static double R3(double x)
    {
        double y = Math.Round(x, 3, MidpointRounding.AwayFromZero);
        // Rounding can give -0, which would serialize as "-0"; comparing with 0 maps it to plain
        // zero.
        return y == 0 ? 0 : y;
    }

    public static JsonArray Nokta(double x, double y) => new(JsonValue.Create(R3(x)), JsonValue.Create(R3(y)));
}
