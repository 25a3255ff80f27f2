/*
 * Immutable records holding plain values with record value equality and no behaviour; a
 * PaftaKutusu corner pair is nested optionally in PaftaKaydi and always in YerlesimKaydi.
 */
using System.Collections.Generic;

namespace Renretec.Core.Pafta;

/// <summary>
/// Nothing orders or checks the corners, so X0 may exceed X1.
/// </summary>
public sealed record PaftaKutusu(double X0, double Y0, double X1, double Y1);

/// <summary>
/// Record equality compares the dictionary and list through their own Equals, which for standard
/// collections means by reference, not by content.
/// </summary>
public sealed record PaftaKaydi(
    long Id,
    string No,
    string Ad,
    string Antet,
    long? AntetTipId,
    PaftaKutusu? AntetKutusu,
    IReadOnlyDictionary<string, string> AntetParametreleri,
    IReadOnlyList<string> RevizyonUidleri);

public sealed record YerlesimKaydi(
    long Id,
    long PaftaId,
    string Pafta,
    long GorunusId,
    string Uid,
    string Ad,
    string Tur,
    long Olcek,
    PaftaKutusu Kutu,
    string Seviye,
    string Disiplin);

/// <summary>
/// Tarih stays an unparsed string.
/// </summary>
public sealed record RevizyonKaydi(
    string Uid,
    long Sira,
    string No,
    string Tarih,
    string Aciklama,
    bool Yayinlandi);
