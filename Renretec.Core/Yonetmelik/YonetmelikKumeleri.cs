using System.Text.Json.Nodes;
using Renretec.Core.Soru;

namespace Renretec.Core.Yonetmelik;

/// <summary>Bir mevzuat kümesinin kaydı: kod, ad, kural kaynağı ve seçilebilir olup olmadığı.</summary>
public sealed record KumeBilgisi(string Kod, string Ad, string? Kaynak, bool Secilebilir);

/// <summary>
/// Registry of regulation sets; only sets marked selectable can be chosen, and only TR has a
/// verified rule source the profile code accepts.
/// </summary>
public static class YonetmelikKumeleri
{
    /// <summary>TR: Türk yönetmeliği (kurallar_dogrulanmis.json, 1.099 kural).</summary>
    public const string TR = "TR";

    /// <summary>Yönetmelik bağımsız: yönetmelik denetimleri (YonetmelikDenetimleri) bu kümede çalışmaz;
    /// hiçbir yönetmelik bulgusu/engeli üretilmez.</summary>
    public const string SERBEST = "SERBEST";

    /// <summary>
    /// UK and US are listed but not selectable and have no rule source, so a profile pointing at
    /// them fails in KaynakVar.
    /// </summary>
    public static readonly IReadOnlyList<KumeBilgisi> Hepsi = new[]
    {
        new KumeBilgisi(TR, "Türk yönetmeliği",
            "kurallar_dogrulanmis.json (DOGRULANMIS_KURALLAR.md, 1.099 kural)", true),
        new KumeBilgisi(SERBEST, "Yönetmelik bağımsız (yalnız model kalitesi denetimleri; yönetmelik bulgusu/engeli yok)",
            null, true),
        new KumeBilgisi("UK", "Birleşik Krallık", null, false),
        new KumeBilgisi("US", "ABD", null, false),
    };

    /// <summary>Yönetmelik denetimleri: yönetmelik bağımsız kümede (SERBEST) çalıştırılmazlar.</summary>
    public static readonly IReadOnlySet<string> YonetmelikDenetimleri = new HashSet<string>(StringComparer.Ordinal)
    {
        "D07", "D11", "D12",
        "D17", "D18", "D19", "D20", "D21", "D22", "D23", "D24", "D25", "D26", "D27", "D28", "D29", "D30",
    };

    /// <summary>Koda göre küme kaydını bulur; bulunamazsa null.</summary>
    public static KumeBilgisi? Bul(string? kod)
        => Hepsi.FirstOrDefault(k => TurkceMetin.Esit(k.Kod, kod?.Trim()));

    /// <summary>Denetim bu kümede çalışır mı? Yönetmelik bağımsız kümede yönetmelik denetimleri çalışmaz.</summary>
    public static bool DenetimKosarMi(string kume, string denetimKodu)
        => kume != SERBEST || !YonetmelikDenetimleri.Contains(denetimKodu);

    /// <summary>Bina bilgisi alanları: asansör, kat adedi, inşaat alanı, kullanım türü/sınıfı,
    /// yağmurlama, yüksek bina.</summary>
    public static readonly IReadOnlyList<string> BinaAlanlari =
        ["asansor", "katAdedi", "insaatAlani", "kullanim", "kullanimSinifi", "yagmurlama", "yuksekBina"];
}
