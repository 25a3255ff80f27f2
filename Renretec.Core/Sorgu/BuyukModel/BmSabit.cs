namespace Renretec.Core.Sorgu.BuyukModel;

/// <summary>
/// Büyük model yolunun sayıları ve çıktı alt klasörü.
/// </summary>
public static class BmSabit
{
    /// <summary>Eski yolun varsayılan azami satır sayısı.</summary>
    public const int VarsayilanAzamiEski = 100;

    /// <summary>En çok azami satır.</summary>
    public const int EnCokAzami = 500;

    /// <summary>Atlanacak satır üst sınırı.</summary>
    public const long EnCokAtla = 10_000_000L;

    /// <summary>Yanıt baytı → jeton oranı (pay; 2,5 bayt/jeton).</summary>
    public const int BaytPerJetonPay = 5;

    /// <summary>Yanıt baytı → jeton oranı (payda; 2,5 bayt/jeton).</summary>
    public const int BaytPerJetonPayda = 2;

    /// <summary>Gövde jeton hedefi.</summary>
    public const int JetonHedef = 6_000;

    /// <summary>Gövde jeton tavanı.</summary>
    public const int JetonTavan = 25_000;

    /// <summary>Gövde bayt hedefi.</summary>
    public const long ButceHedef = 15_000L;

    /// <summary>Gövde bayt tavanı.</summary>
    public const long ButceTavan = 62_500L;

    public const int OrnekSatir = 50;

    /// <summary>Gövde özeti eşiği.</summary>
    public const int OzetEsik = 50;

    /// <summary>Özetin ilk N satırı.</summary>
    public const int OzetIlkN = 20;

    /// <summary>Özetin ortadan eşit aralıklı K satırı.</summary>
    public const int OzetK = 10;

    public const int OzetSayfalaEsigi = 5;

    /// <summary>Sayısal özet için varsayılan tepe sayısı.</summary>
    public const int ToplaKVarsayilan = 20;

    /// <summary>Tepe en çok üye.</summary>
    public const int ToplaKEnCok = 200;

    /// <summary>Gruplamada en çok sütun.</summary>
    public const int ToplaGruplaEnCok = 3;

    public const int OrnekId = 3;

    /// <summary>Kayan ömür (saniye).</summary>
    public const double OmurKayanSn = 600.0;

    /// <summary>Mutlak ömür (saniye).</summary>
    public const double OmurMutlakSn = 3600.0;

    /// <summary>Saklama sınırı.</summary>
    public const int Kapasite = 8;

    public const int Mezarlik = 64;

    public const long KapasiteKimlik = 2_000_000L;

    /// <summary>Yumuşak tavan (saniye).</summary>
    public const int YumusakSnUst = 45;

    /// <summary>Yumuşak payı (saniye).</summary>
    public const int YumusakPaySn = 15;

    public const int DenetimAraligi = 256;

    /// <summary>En uzun yol uzunluğu.</summary>
    public const int YolEnUzun = 259;

    /// <summary>Ürünün çıktı alt klasörü.</summary>
    public const string UrunCiktiAltKlasor = "_renretec_cikti";

    /// <summary>Referans çalışmanın çıktı alt klasörü.</summary>
    public const string ReferansCiktiAltKlasor = "_rc_cikti";

    /// <summary>Geçerli çıktı alt klasörü (örtü yoksa ürünün klasörü).</summary>
    public static string CiktiAltKlasor => _altKlasorOrtusu.Value ?? UrunCiktiAltKlasor;

    /// <summary>Verilen işi referans çıktı alt klasörüyle çalıştırır, sonra
    /// önceki klasörü geri koyar.</summary>
    public static T ReferansAdiyla<T>(Func<T> f)
    {
        // The previous value is saved so nested calls restore the outer override rather than
        // clearing it.
        var onceki = _altKlasorOrtusu.Value;
        _altKlasorOrtusu.Value = ReferansCiktiAltKlasor;
        try
        {
            return f();
        }
        finally
        {
            // Restored in finally so the reference folder does not leak into later work on this
            // flow when f throws.
            _altKlasorOrtusu.Value = onceki;
        }
    }

    /// <summary>
    /// AsyncLocal scopes the override to the current async flow, so concurrent requests keep seeing
    /// the product folder.
    /// </summary>
    private static readonly AsyncLocal<string?> _altKlasorOrtusu = new();
}
