/*
 * Holds the regulation limits in millimetres, the quoted article texts and a builder that turns a
 * rule id, article, text and condition into the JSON rule record that query tools attach to their
 * output, plus two Revit railing category names.
 */
using System.Text.Json.Nodes;

namespace Renretec.Core.Sorgu;

/// <summary>İtiraz gerekçesinde atıf yapılan kuralların kodlaması.</summary>
public static class ImarKurallari
{
    public const string Kaynak = "Planli Alanlar Imar Yonetmeligi";
    public const double KapiYukseklikMm = 2100;     // 39/1-a
    public const double KapiGenislikMm = 900;       // 39/1-c
    public const double GirisKapiGenislikMm = 1000; // 39/1-c (bağımsız bölüm giriş kapısı)
    public const double PencereEsikMm = 900;        // 38/1

    public const string Imar390101Metin = "a) Kapı yükseklikleri 2.10 metreden az olamaz.";
    public const string Imar3903Metin = "c) Kapı net (temiz) genişlikleri bağımsız bölüm giriş kapılarında 1.00 metreden, " +
        "diğer mahallerin kapılarında 0.90 metreden az olamaz.";
    public const string Imar380102Metin = "bulunduğu katın taban döşemesinden itibaren kotu 0.90 metreden az olan pencere boşluklarında,";

    /// <summary>
    /// The source string joins Kaynak, " madde " and the article, so "39/1-a" yields "Planli
    /// Alanlar Imar Yonetmeligi madde 39/1-a". The level is always "hata" for records built here.
    /// </summary>
    public static JsonObject Kural(string id, string madde, string metin, string kosul) => new()
    {
        ["id"] = id,
        ["kaynak"] = Kaynak + " madde " + madde,
        ["metin"] = metin,
        ["kosul"] = kosul,
        ["seviye"] = "hata",
    };

    public static readonly IReadOnlyList<string> KorkulukKategorileri = new[] { "OST_Railings", "OST_StairsRailing" };
}
