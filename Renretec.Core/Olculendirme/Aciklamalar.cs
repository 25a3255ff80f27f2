using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Renretec.Core.Olculendirme;

/// <summary>Bir ölçü görünüşü.</summary>
public sealed record OlcuGorunusu(long Id, string Ad, string Tur, bool Sablon, int Olcek);

/// <summary>Bir ölçü görünüşünün dökümü: girdi + mevcut dizi + notlar.</summary>
public sealed record OlcuDokumu(OlcuGorunusu Gorunus, JsonObject Girdi, JsonArray Mevcut, IReadOnlyList<string> Notlar);

/// <summary>Bir ölçü referansı: ölçülen eleman, türü ve koordinatı.</summary>
public sealed record OlcuRef(long Eleman, string Tur, double Koord);

/// <summary>
/// Bir ölçünün geometrik çağrısı: zincir, eksen, referanslar, yön, normal, hat, segmentler
/// ve uç noktalar.
/// </summary>
public sealed record OlcuCagrisi(string Zincir, string Eksen, IReadOnlyList<OlcuRef> Refs,
                                double[] Yon, double[] Normal, double Hat, IReadOnlyList<double> Segmentler,
                                double[] P0, double[] P1);

/// <summary>Otomatik eklemenin sonucu: eklendi / referans yok / üretilemedi.</summary>
public sealed record OlcuEkleSonucu(OlcuEkleDurumu Durum, long Id, IReadOnlyList<double> Segmentler, double? Hat,
                                    string? Neden)
{
    /// <summary>
    /// Only this factory carries a real id; the failure factories always use 0 and no Hat, so check
    /// Durum before trusting Id.
    /// </summary>
    public static OlcuEkleSonucu Eklendi(long id, IReadOnlyList<double> segmentler, double? hat) =>
        new(OlcuEkleDurumu.Eklendi, id, segmentler, hat, null);
    /// <summary>
    /// Failure results always get an empty, non-null Segmentler, so callers can iterate it without
    /// a null check.
    /// </summary>
    public static OlcuEkleSonucu RefYok(string neden) =>
        new(OlcuEkleDurumu.ReferansYok, 0, Array.Empty<double>(), null, neden);
    /// <summary>
    /// Same shape as RefYok, told apart only by Durum, which separates "no reference found" from
    /// "could not be created".
    /// </summary>
    public static OlcuEkleSonucu Olmadi(string neden) =>
        new(OlcuEkleDurumu.Olusturulamadi, 0, Array.Empty<double>(), null, neden);
}
