/*
 * Holds the "kapi" settings section, read by System.Text.Json into properties that each carry a
 * default, so a settings file lists only the values it changes. Call Dogrula after deserializing.
 * It throws ArgumentException on the first value out of range. EtkinKategoriler and
 * EtkinDogalCiftler then return the configured lists, or the KapiKategorileri defaults when a list
 * is null. EtkinDogalCiftler reads c[0] and c[1] without checking, so it depends on Dogrula having
 * run first.
 */
using System.Text.Json.Serialization;

namespace Renretec.Core.Kapi;

/// <summary>
/// ayarlar.json'daki "kapi" bolumu. Tamami ic tarafinda varsayilan
/// degerlerle gelir; ayarlar.json'da yalniz farklilastirilacak alanlar
/// belirtilir.
/// </summary>
public sealed class KapiAyarlari
{
    /// <summary>
    /// Dogrula accepts 1 to 10000 inclusive; the default 150 lies in that range.
    /// </summary>
    [JsonPropertyName("enCokEleman")]
    public int EnCokEleman { get; set; } = 150;

    [JsonPropertyName("markDenetimi")]
    public bool MarkDenetimi { get; set; } = true;

    [JsonPropertyName("etiketDenetimi")]
    public bool EtiketDenetimi { get; set; } = true;

    [JsonPropertyName("kesisimDenetimi")]
    public bool KesisimDenetimi { get; set; } = true;

    [JsonPropertyName("kisaParcaDenetimi")]
    public bool KisaParcaDenetimi { get; set; } = true;

    [JsonPropertyName("paralelAralikDenetimi")]
    public bool ParalelAralikDenetimi { get; set; } = true;

    /// <summary>
    /// The default 25 is the same value as KapiKurallari.ParalelBoslukMm.
    /// </summary>
    [JsonPropertyName("paralelBoslukMm")]
    public double ParalelBoslukMm { get; set; } = 25d;

    /// <summary>
    /// Only the exact, case-sensitive strings "kutu_tip" and "revit" pass Dogrula.
    /// </summary>
    [JsonPropertyName("degisenOlcutu")]
    public string DegisenOlcutu { get; set; } = "kutu_tip";

    /// <summary>"kategoriler": null ise KapiKategorileri.V2 kullanilir.</summary>
    [JsonPropertyName("kategoriler")]
    public List<string>? KategoriListesi { get; set; }

    /// <summary>"dogalCiftler": null ise KapiKategorileri.DogalCiftlerV2 kullanilir.</summary>
    [JsonPropertyName("dogalCiftler")]
    public List<List<string>>? DogalCiftler { get; set; }

    /// <summary>Girdiyi dogrular; bozuksa ArgumentException firlatir.</summary>
    public void Dogrula()
    {
        if (EnCokEleman is < 1 or > 10000)
            throw new ArgumentException("kapi.enCokEleman 1-10000 araliginda olmali");
        // The NaN test is needed because every comparison with NaN is false, so NaN would match
        // neither "< 0" nor "> 1000" and would slip past the range pattern.
        if (ParalelBoslukMm is < 0 or > 1000 || double.IsNaN(ParalelBoslukMm))
            throw new ArgumentException("kapi.paralelBoslukMm 0-1000 mm araliginda olmali");
        // Each pair must be non-null and hold exactly two non-blank names, which is what lets
        // EtkinDogalCiftler index [0] and [1].
        if (DogalCiftler is not null)
            foreach (var cift in DogalCiftler)
                if (cift is null || cift.Count != 2 || cift.Any(string.IsNullOrWhiteSpace))
                    throw new ArgumentException("kapi.dogalCiftler ogeleri iki kategori adi olmali");
        // Null selects the defaults, but an explicit empty list is refused. The prefix check is
        // ordinal, so "ost_Walls" fails. The null test runs before StartsWith.
        if (KategoriListesi is not null
            && (KategoriListesi.Count == 0
                || KategoriListesi.Any(k => k == null || !k.StartsWith("OST_", StringComparison.Ordinal))))
            throw new ArgumentException("kapi.kategoriler bos olmayan, 'OST_' ile baslayan BuiltInCategory adlarindan olusmali");
        // A null value also fails this pattern and throws.
        if (DegisenOlcutu is not ("kutu_tip" or "revit"))
            throw new ArgumentException("kapi.degisenOlcutu 'kutu_tip' ya da 'revit' olmali");
    }

    /// <summary>Dogrulanmis kategori listesi (KategoriListesi null ise V2).</summary>
    public IReadOnlyList<string> EtkinKategoriler() => KategoriListesi ?? KapiKategorileri.V2;

    /// <summary>Dogrulanmis dogal ciftler (DogalCiftler null ise V2).</summary>
    public IReadOnlyList<(string A, string B)> EtkinDogalCiftler() =>
        DogalCiftler is null
            ? KapiKategorileri.DogalCiftlerV2.ToList()
            : DogalCiftler.Select(c => (c[0], c[1])).ToList();
}
