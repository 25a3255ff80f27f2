namespace Renretec.Core.Kapi;

/// <summary>
/// KAPI-v2 yardimcilari icin 3B nokta/vektor tipi.
/// </summary>
public readonly record struct Nokta(double X, double Y, double Z)
{
    public static Nokta operator -(Nokta a, Nokta b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Nokta operator +(Nokta a, Nokta b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Nokta operator *(Nokta a, double k) => new(a.X * k, a.Y * k, a.Z * k);
    public static Nokta operator /(Nokta a, double k) => new(a.X / k, a.Y / k, a.Z / k);
    public double IcCarpim(Nokta b) => X * b.X + Y * b.Y + Z * b.Z;
    public double Uzunluk => Math.Sqrt(X * X + Y * Y + Z * Z);
}

/// <summary>
/// Tip kimligi ve sinir kutusu (min/max) ikilisi.
/// </summary>
public sealed record KutuTip(long TipId, Nokta Min, Nokta Max);

/// <summary>
/// KAPI-v2 yardimci fonksiyonlari: kisa parca esikleri, paralel ihlal
/// kurallari ve kutu_tip sabitlikligi.
/// </summary>
public static class KapiKurallari
{
    /// <summary>
    /// Shared default gap; it also serves as the 25 mm diameter cut-off in KisaParcaSiniriMm, so
    /// changing it moves both.
    /// </summary>
    public const double ParalelBoslukMm = 25.0;

    public const double EtiketBoruMm = 1500.0;

    public const double EtiketYatayDzMm = 40.0;

    /// <summary>
    /// Cap ve malzemeye gore kisa parca siniri (mm). PVC boru icin
    /// (cap &lt;= 50mm) 240/400, metalik boru icin 60/120/200.
    /// </summary>
    public static double KisaParcaSiniriMm(double capMm, bool pvc)
    {
        if (pvc)
            return capMm <= 50 ? 240 : 400;
        // Metal limits: up to 25 mm gives 60, up to 50 mm gives 120, larger gives 200; e.g. 40 mm
        // gives 120.
        return capMm <= ParalelBoslukMm ? 60 : capMm <= 50 ? 120 : 200;
    }

    /// <summary>
    /// Iki paralel borunun eksenler arasi araligi, yaricaplar toplami ile
    /// bosluk esiginin toplamindan (0,5 mm tolerans dusulerek) kucukse
    /// ihlal sayilir.
    /// </summary>
    public static bool ParalelIhlal(double aralikMm, double yariAMm, double yariBMm, double boslukMm = 25.0)
    {
        // Example: radii 20 and 30 with a 25 mm gap need at least 74.5 mm, so 74 mm is a violation
        // and 74.5 is not.
        return aralikMm < yariAMm + yariBMm + boslukMm - 0.5;
    }

    /// <summary>
    /// Iki segment paralelse ve izdusumlari ortusuyorsa eksenler arasi mesafe
    /// (mm) doner; aksi halde null.
    /// </summary>
    public static double? ParalelAralikMm(Nokta a0, Nokta a1, Nokta b0, Nokta b1)
    {
        Nokta da = a1 - a0, dbv = b1 - b0;
        double la = da.Uzunluk, lb = dbv.Uzunluk;
        // Segments shorter than 1e-9 have no direction and are never treated as parallel.
        if (la < 1e-9 || lb < 1e-9)
            return null;
        Nokta ua = da / la;
        // Accepts either direction; the cosine must be within 1e-3 of plus or minus one.
        if (Math.Abs(Math.Abs(ua.IcCarpim(dbv / lb)) - 1.0) > 1e-3)
            return null;
        Nokta d = b0 - a0;
        // Perpendicular distance from b0 to line a, found by removing the component along ua.
        double mesafe = (d - ua * d.IcCarpim(ua)).Uzunluk;
        double t0 = d.IcCarpim(ua);
        double t1 = (b1 - a0).IcCarpim(ua);
        // The overlap of b's projection with [0, la] must exceed 1 unit, so touching or barely
        // overlapping ends return null.
        if (Math.Min(la, Math.Max(t0, t1)) - Math.Max(0, Math.Min(t0, t1)) <= 1.0)
            return null;
        return mesafe;
    }

    /// <summary>
    /// Iki kutu_tip yalnizca TipId esitligiyle boyut kiyasi yapmadan "ayni
    /// tip" kabul edilmemelidir. Tolerans icinde esit min/max varsa ayni tip.
    /// </summary>
    public static bool KutuTipDegisti(KutuTip once, KutuTip sonra, double tolMm = 0.01)
    {
        // Any single coordinate moving more than tolMm, or a different TipId, counts as changed.
        return once.TipId != sonra.TipId
            || Math.Abs(once.Min.X - sonra.Min.X) > tolMm
            || Math.Abs(once.Min.Y - sonra.Min.Y) > tolMm
            || Math.Abs(once.Min.Z - sonra.Min.Z) > tolMm
            || Math.Abs(once.Max.X - sonra.Max.X) > tolMm
            || Math.Abs(once.Max.Y - sonra.Max.Y) > tolMm
            || Math.Abs(once.Max.Z - sonra.Max.Z) > tolMm;
    }
}
