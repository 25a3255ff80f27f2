/*
 * Checks gas-fired heating devices in a model against two rules: buildings with more than 10
 * floors need room-sealed (hermetic) appliances, and buildings of 250 m2 or more need condensing
 * boilers and combis. Sorgula first resolves the floor count and construction area through Sayi.
 * It then keeps mechanical equipment and plumbing fixtures whose normalized family and type name
 * reveals a device kind, and fetches their type parameters in one batch. HermetikBul and
 * YogusmaliBul classify each device, trying the parameter before the name. The local Kural helper
 * splits each rule's devices into violating, uncertain and compliant ones.
 */
using System.Text.Json.Nodes;
using Renretec.Core.Sunucu;

namespace Renretec.Core.Sorgu;

/// <summary>
/// Gaz yakıt kullanan cihazlar: hermetik/yoğuşmalı uygun mu (IMAR madde 33/10 + BEP madde 13/4).
/// </summary>
public sealed class GazCihaziAraci : SorguAraci
{
  public GazCihaziAraci(OkuyucuCalistirici c) : base(c)
  {
  }

  public override string Ad => "renretec_gaz_cihazi";

  public override string Aciklama => "Kombi, kazan, sofben ve sobalar icin iki kural: 10 kattan yuksek binada hermetik cihaz (IMAR-33-07-02) ve 250 m2 ve ustu bireysel gaz isitmada yogusmali cihaz (BEP-13-04-01). katAdedi ve insaatAlaniM2 verilmezse Proje Bilgisi 'Kat Adedi' / 'Yapi Insaat Alani' okunur; ikisi de yoksa hata (tahmin edilmez). Cihaz ozellikleri tip parametresinden (Hermetik, Yogusmali, Cihaz Turu, Gaz Kategorisi), yoksa aile/tip adindan. Salt okunur.";

  protected override JsonObject TemelSema => Sunucu.Sema.Nesne(
    ("katAdedi", "number", "Binanin kat adedi (yonetmelikteki sayim; bodrumlarin dahil olup olmadigi kullaniciya sorulmali). Bos: Proje Bilgisi 'Kat Adedi'.", false),
    ("insaatAlaniM2", "number", "Yapi insaat alani, m2. Bos: Proje Bilgisi 'Yapi Insaat Alani'.", false),
    ("azami", "number", "Listelenecek en fazla eleman (varsayilan 100, en cok 500).", false));

  public enum Tur { Kombi, Kazan, Sofben, Soba }

  /// <summary>Aile + tip adından cihaz türü; normalize edilmiş metin aranır.</summary>
  public static Tur? TurBul(string ad)
  {
    // Order decides ties because the matching is ordinal and case-sensitive on already normalized
    // text. A name holding both "kombi" and "kazan" is Kombi, and "sofben kazan" is Sofben. Names
    // matching none return null, and Sorgula then drops the element.
    if (ad.Contains("kombi", StringComparison.Ordinal) || ad.Contains("combi", StringComparison.Ordinal))
      return Tur.Kombi;
    if (ad.Contains("sofben", StringComparison.Ordinal) || ad.Contains("water heater", StringComparison.Ordinal))
      return Tur.Sofben;
    if (ad.Contains("kazan", StringComparison.Ordinal) || ad.Contains("boiler", StringComparison.Ordinal))
      return Tur.Kazan;
    if (ad.Contains("soba", StringComparison.Ordinal))
      return Tur.Soba;
    return null;
  }

  /// <summary>true=hermetik, false=bacali (atmosferik), null=ad bilgisi yok.</summary>
  public static bool? Hermetik(string ad)
  {
    // Positive markers are tested first, so "denge bacali", which also contains "bacali", yields
    // true.
    if (ad.Contains("hermetik", StringComparison.Ordinal) ||
        ad.Contains("denge baca", StringComparison.Ordinal) ||
        ad.Contains("room sealed", StringComparison.Ordinal))
      return true;
    if (ad.Contains("bacali", StringComparison.Ordinal) ||
        ad.Contains("atmosferik", StringComparison.Ordinal) ||
        ad.Contains("open flue", StringComparison.Ordinal))
      return false;
    return null;
  }

  /// <summary>true=yoğuşmalı, false=konvansiyonel (atmosferik), null=bilgi yok.</summary>
  public static bool? Yogusmali(string ad)
  {
    // "atmosferik" counts as non-condensing here and as non-hermetic in Hermetik, so one word can
    // settle both properties.
    if (ad.Contains("yogusmali", StringComparison.Ordinal) ||
        ad.Contains("condensing", StringComparison.Ordinal) ||
        ad.Contains("ekonomizer", StringComparison.Ordinal))
      return true;
    if (ad.Contains("konvansiyonel", StringComparison.Ordinal) ||
        ad.Contains("conventional", StringComparison.Ordinal) ||
        ad.Contains("atmosferik", StringComparison.Ordinal))
      return false;
    return null;
  }

  /// <summary>
  /// These are the exact keys requested in step 3 and read back by HermetikBul and YogusmaliBul;
  /// renaming one here alone makes that lookup fall back to the name.
  /// </summary>
  public static readonly IReadOnlyList<string> ParametreAdlari = new[]
    { "Hermetik", "Yogusmali", "Cihaz Turu", "Gaz Kategorisi" };

  protected override JsonNode Sorgula(IModelOkuyucu o, JsonObject p, Sayfa sayfa,
    IReadOnlyList<string> kategoriler)
  {
    // 1) Girdiler.
    var (kat, katErisim) = Sayi(p, "katAdedi", "Kat Adedi", 1, 300, o);
    // Takes a value that is already range-checked to 1–300, so 12.5 is rejected while 12.0 passes.
    if (kat != Math.Floor(kat))
      throw new AracHatasi(-32602, "katAdedi tam sayi olmali.");
    var (insaat, insaatErisim) = Sayi(p, "insaatAlaniM2", "Yapi Insaat Alani", 1, 10_000_000, o);

    var katlar = KatSozlugu(o);

    // 2) Cihazlar: aile + tip adından tür bulunamayan elemanlar sayılmaz.
    var cihazlar = new List<(ElemanBilgisi E, Tur Tur, string Ad)>();
    // Sorting by Id keeps the device order, and therefore the paged lists, stable between calls.
    foreach (var e in o.Elemanlar(["OST_MechanicalEquipment", "OST_PlumbingFixtures"]).OrderBy(e => e.Id))
    {
      var ad = Kategoriler.Normallestir(e.Aile + " " + e.Tip);
      if (TurBul(ad) is { } tur)
        cihazlar.Add((e, tur, ad));
    }

    // 3) Tip parametreleri (toplu).
    var pr = cihazlar.Count == 0
      ? new Dictionary<long, IReadOnlyDictionary<string, string>>()
      : o.TipParametreleri(cihazlar.Select(a => a.E.Id).ToList(), ParametreAdlari);

    // 4) Sınıflandırma: parametre > isim.
    var siniflar = new List<(ElemanBilgisi E, Tur Tur, bool? Hermetik, bool? Yogusmali, string HKaynak, string YKaynak)>();
    foreach (var (e, tur, ad) in cihazlar)
    {
      // Devices without returned parameters get a null prm; Evet treats a null dictionary as "no
      // parameter" and the name is used instead.
      pr.TryGetValue(e.Id, out var prm);
      var (herm, hermKaynak) = HermetikBul(prm, ad);
      var (yogu, yoguKaynak) = YogusmaliBul(prm, ad);
      siniflar.Add((e, tur, herm, yogu, hermKaynak, yoguKaynak));
    }

    JsonObject CihazJson((ElemanBilgisi E, Tur Tur, bool? Hermetik, bool? Yogusmali, string HKaynak, string YKaynak) c)
    {
      var e = SorguAraci.Eleman(c.E, katlar);
      e["tur"] = c.Tur.ToString().ToLowerInvariant();
      e["hermetik"] = c.Hermetik;
      e["hermetikKaynak"] = c.HKaynak;
      e["yogusmali"] = c.Yogusmali;
      e["yogusmaliKaynak"] = c.YKaynak;
      return e;
    }

    JsonObject Kural(string id, string kaynak, string metin, bool uygulanir, string kosul,
      Func<(ElemanBilgisi E, Tur Tur, bool? Hermetik, bool? Yogusmali, string HKaynak, string YKaynak), bool> kapsam,
      Func<(ElemanBilgisi E, Tur Tur, bool? Hermetik, bool? Yogusmali, string HKaynak, string YKaynak), bool?> uyar)
    {
      // When the rule does not apply, the devices in scope are still counted, but the violation
      // and uncertain lists stay empty and uygun is reported as 0. A device whose check returns
      // null is uncertain, not a violation. Example: 5 in scope, 1 false, 2 null gives uygun 5 - 1
      // - 2 = 2.
      var ilgili = siniflar.Where(kapsam).ToList();
      var ihlal = uygulanir ? ilgili.Where(c => uyar(c) == false).ToList() : new();
      var belirsiz = uygulanir ? ilgili.Where(c => uyar(c) == null).ToList() : new();
      return new()
      {
        ["id"] = id,
        ["kaynak"] = kaynak,
        ["metin"] = metin,
        ["seviye"] = "hata",
        ["kosul"] = kosul,
        ["uygulanir"] = uygulanir,
        ["kapsamdakiCihaz"] = ilgili.Count,
        ["ihlal"] = SorguAraci.Liste(ihlal.Select(c => (JsonNode)CihazJson(c)), ihlal.Count, sayfa),
        ["belirsiz"] = SorguAraci.Liste(belirsiz.Select(c => (JsonNode)CihazJson(c)), belirsiz.Count, sayfa),
        ["uygun"] = uygulanir ? ilgili.Count - ihlal.Count - belirsiz.Count : 0
      };
    }

    // 5) Kurallar. IMAR-33-07-02: "10 katın üzerindeki binalarda … hermetik cihaz".
    var imarUygulanir = kat > 10;
    // The two thresholds differ in strictness: 10 floors does not trigger the IMAR rule but 11
    // does, while exactly 250 m2 already triggers BEP.
    var bepUygulanir = insaat >= 250;
    // The IMAR rule covers every classified device, including water heaters and stoves, and judges
    // them by the hermetic value.
    var imar = Kural("IMAR-33-07-02", "Planli Alanlar Imar Yonetmeligi madde 33/10",
      "10 katın üzerindeki binalarda aynı baca sistemi yapılmakla birlikte hermetik cihaz " +
      "kullanılır.", imarUygulanir, "kat adedi > 10", _ => true, c => c.Hermetik);
    // BEP is limited to combis and boilers and judges them by the condensing value.
    var bep = Kural("BEP-13-04-01", "Binalarda Enerji Performansi Yonetmeligi madde 13/4",
      "Yapı inşaat alanı 250 m2 ve üstünde olan bireysel ısıtma sistemine sahip gaz yakıt " +
      "kullanılan binalarda … yoğuşmalı tip ısıtıcı cihazlar veya entegre ekonomizerli cihazlar " +
      "kullanılır.", bepUygulanir, "insaat alani >= 250 m2; bireysel gaz isitma",
      c => c.Tur is Tur.Kombi or Tur.Kazan, c => c.Yogusmali);

    return new JsonObject
    {
      // Girdiler ve nereden geldikleri.
      ["katAdedi"] = kat,
      ["katAdediKaynak"] = katErisim,
      ["insaatAlaniM2"] = insaat,
      ["insaatAlaniKaynak"] = insaatErisim,
      ["cihazSayisi"] = siniflar.Count,
      ["kurallar"] = new JsonArray(imar, bep),
      ["tureGore"] = new JsonObject(siniflar.GroupBy(c => c.Tur)
        .OrderBy(g => g.Key)
        .Select(g => KeyValuePair.Create(g.Key.ToString().ToLowerInvariant(), (JsonNode)JsonValue.Create(g.Count())))),
      ["varsayimlar"] = new JsonArray(
        (JsonNode)"Hermetiklik ve yogusmalilik once tip parametresinden (Hermetik, Yogusmali evet/hayir; Cihaz Turu'nda 'ekonomizer' -> uygun; Gaz Kategorisi bos -> belirsiz), yoksa aile/tip adindan (hermetik/denge bacali; bacali/atmosferik; yogusmali/ekonomizer; konvansiyonel) okunur. Ikisinde de bilgi yoksa 'belirsiz'. Cihaz turu (kombi/kazan/sofben/soba) aile/tip adindan.",
        (JsonNode)"BEP-13-04-01 yalniz kombi ve kazana uygulanir (sofben ve soba isitma cihazi sayilmadi); bireysel gaz isitma kombi/kazan varligindan varsayilir.",
        (JsonNode)"Kat adedi ve insaat alani kullanicidan, verilmezse Proje Bilgisi parametresinden alinir (kaynak yanitta); yonetmelik bodrumlarin kat sayimina girip girmedigini yazmiyor.")
    };
  }

  /// <summary>Sayısal giriş: araç verisi > Proje Bilgisi > hata (modelden tahmin yok).</summary>
  private static (double Deger, string Kaynak) Sayi(JsonObject p, string ad, string projeAdi,
    double enAz, double enCok, IModelOkuyucu o)
  {
    double d;
    // An explicitly supplied value always wins and never falls back to project info. If it is
    // present but not a number within range, the call fails even when the project parameter holds
    // a valid value.
    if (p[ad] is { } arac)
    {
      if (arac is JsonValue v && v.TryGetValue(out d) && d >= enAz && d <= enCok)
        return (d, "girdi");
      throw new AracHatasi(-32602, $"{ad} {enAz}-{enCok} arasinda sayi olmali.");
    }
    // A project value outside the range also fails rather than being clamped, and the message asks
    // for the input to be supplied instead.
    if (o.ProjeBilgisiSayi(projeAdi) is { } proje)
    {
      if (proje >= enAz && proje <= enCok)
        return (proje, "proje bilgisi");
      throw new AracHatasi(-32602, $"Proje Bilgisi '{projeAdi}' = {proje}; {enAz}-{enCok} disinda. {ad} girdisini verin.");
    }
    throw new AracHatasi(-32602, $"{ad} verilmedi ve Proje Bilgisi '{projeAdi}' yok ya da bos (modelden tahmin edilmez).");
  }

  /// <summary>
  /// Only the trimmed text "0" means false. Any other non-null text, such as "1" or "evet", means
  /// true; a missing key or null value gives null.
  /// </summary>
  private static bool? Evet(IReadOnlyDictionary<string, string> pr, string ad)
  {
    if (pr != null && pr.TryGetValue(ad, out var v) && v != null)
      return v.Trim() != "0";
    return null;
  }

  /// <summary>Hermetik bilgisi: önce parametre, yoksa aile/tip adı.</summary>
  public static (bool? Deger, string Kaynak) HermetikBul(IReadOnlyDictionary<string, string> pr, string ad)
  {
    // A parameter value, true or false, overrides any marker in the name, and the source string
    // records which one was used.
    if (Evet(pr, "Hermetik") is { } p)
      return (p, "parametre");
    return Hermetik(ad) is { } a ? (a, "ad") : (null, null);
  }

  /// <summary>Yoğuşmalılık: önce parametre ('ekonomizer' yazması uygun sayılır), yoksa ad.</summary>
  public static (bool? Deger, string Kaynak) YogusmaliBul(IReadOnlyDictionary<string, string> pr, string ad)
  {
    // The side checks run only when a Yogusmali parameter exists. A false value is upgraded to
    // true if the normalized Cihaz Turu contains "konomizer". It becomes uncertain if a Gaz
    // Kategorisi key exists but is blank. Otherwise it stays false. Without the Yogusmali
    // parameter, Cihaz Turu is ignored and the name decides.
    if (Evet(pr, "Yogusmali") is { } p)
    {
      if (p) return (true, "parametre");
      if (pr.TryGetValue("Cihaz Turu", out var t) && t != null && Kategoriler.Normallestir(t).Contains("konomizer", StringComparison.Ordinal))
        return (true, "parametre");
      if (pr.TryGetValue("Gaz Kategorisi", out var gk) && string.IsNullOrWhiteSpace(gk))
        return (null, "parametre (gaz kategorisi bos)");
      return (false, "parametre");
    }
    return Yogusmali(ad) is { } a ? (a, "ad") : (null, null);
  }
}
