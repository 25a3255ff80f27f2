/*
 * Maps a question to a fixed tool name and JSON parameters through an ordered rule table in which
 * the first matching rule wins. The question is normalized and split into words for category
 * detection, and OlcuSorgusu.Coz parses it once as a measurement question. Several rules check
 * that result, so conditional measurement questions fall through to the measurement tool. A floor
 * mentioned in the text is resolved to a floor name, and the floor-aware rules attach it. Anything
 * unmatched yields a Yonlendirme with a null tool and a text to ask back, and the caller treats
 * that as "not understood".
 */
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;
using Renretec.Core.Sorgu;

namespace Renretec.Core.Soru;

/// <summary>Yönlendirme sonucu: ya bir araç + parametreleri, ya da sorulacak.</summary>
public sealed record Yonlendirme(string? Arac, JsonObject Parametreler,
                                 string Gerekce, string? SoruMetni);

/// <summary>
/// Türkçe soruyu uygun SABİT araca eşleyen KURAL tablosu.
/// Tahmin ETMEZ: eşlenemeyen soru dürüstçe "eslenemedi" ve sorulacak
/// metinle döner.
/// </summary>
public static class SoruYonlendirici
{
    /// <summary>
    /// Pads the text with a space on each side, so a pattern with a leading or trailing space acts
    /// as a word boundary even at the ends. For example, " kac " matches "kapi kac" because the
    /// text becomes " kapi kac ". Matching is ordinal substring search, so " mark" also matches
    /// inside longer words that start with it.
    /// </summary>
    private static bool Var(string n, params string[] parcalar) =>
        parcalar.Any(p => (" " + n + " ").Contains(p, StringComparison.Ordinal));

    /// <param name="katlar">Kat bağlamı (kat adı ve kotu).</param>
    public static Yonlendirme Yonlendir(string soru, IReadOnlyList<KatBilgisi> katlar)
    {
        if (string.IsNullOrWhiteSpace(soru)) return Sor("Soru bos.");

        // Curly and back-tick apostrophes become straight ones before normalization, and every
        // pattern below is matched against this normalized string, not the raw question.
        string n = Kategoriler.Normallestir(soru.Replace('’', '\'').Replace('`', '\''));
        var kelimeler = Regex.Matches(n, "[a-z0-9²]+").Select(m => m.Value).ToList();
        static Yonlendirme Git(string arac, JsonObject prm, string gerekce) =>
            new(arac, prm, gerekce, null);
        static Yonlendirme Sor(string metin) =>
            new(null, new JsonObject(), "eslenemedi", metin);

        // Categories come from the word list, not the raw text. Rules 4–8 require a particular
        // category, and the helpers below copy the list into parameters.
        var kategoriler = OlcuSorgusu.KategorileriBul(kelimeler);
        string? katAdi = null;
        // Adds "kat" only when a floor was resolved; without a floor, the floor-aware tools get no
        // kat key at all.
        JsonObject KatEkle(JsonObject g)
        {
            if (katAdi != null) g["kat"] = katAdi;
            return g;
        }
        // One category is written as a plain string and several as an array; with none, the key is
        // omitted.
        JsonObject KategoriEkle(JsonObject l)
        {
            if (kategoriler.Count == 1)
                l["kategori"] = Kategoriler.AdiniVer(kategoriler[0]);
            else if (kategoriler.Count > 1)
                l["kategori"] = new JsonArray(kategoriler.Select(
                    o => (JsonNode?)JsonValue.Create(Kategoriler.AdiniVer(o))).ToArray());
            return l;
        }

        // Floor-exclusion phrasing is refused outright, before any rule can route the question to
        // a tool that would ignore the exclusion.
        if (OlcuSorgusu.KatDislar(n))
            return Sor("Kat dislama (\"... katta olmayan\", \"... disindaki\") desteklenmiyor; istenen kati yazin.");

        // Parsed once from the raw question. Its Tur keeps conditional questions away from
        // compliance rules, selects the measurement route, and supplies the ask-back text at the
        // end.
        var olcu = OlcuSorgusu.Coz(soru, katlar);

        // kat bağlamı: "1. katta/katındaki" / "zemin kat kapıları"
        if (Regex.Match(n, @"(?<n>\d+)\s*\.?\s*kat").Success ||
            Var(n, " zemin", " bodrum"))
        {
            // Resolves the floor by feeding OlcuSorgusu.Coz a fixed door-width question plus only
            // the floor fragment. For example, "1. katta kac kapi var" is turned into "kapilarin
            // genisligi nedir 1. kat", and only the floor name from that result is used. If that
            // parse itself needs clarification, the question is sent back.
            var kat = OlcuSorgusu.Coz("kapilarin genisligi nedir " + KatParcasi(n), katlar);
            if (kat.Tur == OlcuSoruTuru.Soru)
                return Sor(kat.SoruMetni!);
            katAdi = kat.KatAdi;
        }

        // 1) kural kimliği varsa → yönetmelik kuralı
        var kimlik = Regex.Match(soru, @"(?<![\p{L}\d])[A-Za-zİıŞşĞğÜüÖöÇç]{2,}-\d[0-9A-Za-z.\-]*");
        // The identifier is searched in the raw question, where capitals and Turkish letters are
        // intact. It needs two or more letters, a hyphen and a digit, with no letter or digit just
        // before it. Trailing dots and hyphens are trimmed, so "IMAR-38-01-02." becomes
        // "IMAR-38-01-02". Because this check comes first, any question containing such an
        // identifier goes to the rule lookup, whatever else it asks.
        if (kimlik.Success)
            return Git("renretec_kural_sor", new JsonObject { ["kural"] = kimlik.Value.TrimEnd('.', '-') },
                "yonetmelik kurali kimligi (dogrulanmis kural dosyasindan aynen)");

        // 2) gaz cihazı ve sayaç kotu
        if (Var(n, " kombi", " sofben", " kazan", "gaz cihaz") &&
            Var(n, "hermetik", "yogusmali", "baca", "gaz", "yonetmelik", "uygun"))
            return Git("renretec_gaz_cihazi", new JsonObject(),
                "gaz cihazi kurallari (IMAR-33-07-02, BEP-13-04-01); kat adedi/insaat alani verilmezse Proje Bilgisi okunur");
        // Both groups must match: a meter word plus a height or compliance word. "sayac" alone
        // falls through to later rules.
        if (Var(n, " sayac") &&
            Var(n, "yukseklig", "yerden", "kot", "1.80", "1,80", "180", "alt kenar", "yonetmelik", "uygun"))
            return Git("renretec_sayac_kotu", new JsonObject(),
                "elektrik sayaci alt kenari <= 1800 mm (ELEK-51-05-01)");

        // 3) duvara/döşemeye giren, kapı/pencere önü engeller
        if (Var(n, "duvara giren", "duvarin icine giren", "duvar icine giren",
               "duvarla cakisan", "duvara gomulu", "duvari kesen"))
            return Git("renretec_duvara_giren", KatEkle(new JsonObject()),
                "duvara giren armatur/ekipman (D09)");
        if (Var(n, "dosemeye giren", "dosemeyle cakisan", "dosemeye gomulu",
               "dosemeyi kesen", "dosemede bosluk"))
            return Git("renretec_doseme_armatur", KatEkle(new JsonObject()),
                "dosemeye giren sihhi armatur (D13)");
        // The door-front and window-front checks come before the compliance rules, so "kapi onunde
        // engel" routes here even if it also asks whether the door is compliant.
        if (Var(n, "kapi onu", "kapinin onu", "kapi onunde", "kapinin onunde",
               "kapi onundeki", "kapinin onundeki"))
            return Git("renretec_kapi_onu", KatEkle(new JsonObject()),
                "kapi onu engel (D04, uyari)");
        if (Var(n, "pencere onu", "pencerenin onu", "pencere onunde",
               "pencerenin onunde", "pencere onundeki", "pencerenin onundeki"))
            return Git("renretec_pencere_onu", KatEkle(new JsonObject()),
                "pencere onu engel (D10, uyari)");

        // Shared gate for rules 4–8. Each of those also needs its category, and rules 5–8 skip
        // conditional measurement questions, so for example "90 cm'den dar kapilar" reaches rule
        // 14 instead.
        bool kural = Var(n, "yonetmelik", "imar", "kurala uygun", "kurallara uygun",
                         "uygun mu", "uyuyor mu", "ihlal");

        // 4) pencere eşiği / korkuluk
        if (kategoriler.Contains("OST_Windows") &&
            Var(n, "esig", "esik", "denizlik", "parapet") && (kural || Var(n, "korkuluk")))
            return Git("renretec_pencere_esigi", KatEkle(new JsonObject()),
                "pencere esigi < 900 mm ve korkuluk (IMAR-38-01-02)");

        // 5) merdiven ölçüsü
        if (kategoriler.Contains("OST_Stairs") &&
            (kural || Var(n, "2a+b", "2a b", "basamak olcu")) &&
            olcu.Tur != OlcuSoruTuru.Kosul)
            return Git("renretec_merdiven_olcu", KatEkle(new JsonObject()),
                "merdiven riht/basis (IMAR-31-02, 31-03)");

        // 6) kapı ölçüsü (genel)
        if (kategoriler.Contains("OST_Doors") && kural && olcu.Tur != OlcuSoruTuru.Kosul)
            return Git("renretec_kapi_olcu", KatEkle(new JsonObject()),
                "kapi yuksekligi >= 2100, net genislik >= 900/1000 (IMAR-39)");

        // 7) kolon kesiti
        if (kategoriler.Contains("OST_StructuralColumns") && (kural || Var(n, "tbdy", "deprem yonetmel")) &&
            olcu.Tur != OlcuSoruTuru.Kosul)
        {
            var prm = KatEkle(new JsonObject());
            // Only this phrase switches the column check to the high-ductility limit; otherwise
            // the parameters carry at most the floor.
            if (Var(n, "suneklik duzeyi yuksek", "sunekligi yuksek"))
                prm["sunekligiYuksek"] = true;
            return Git("renretec_kolon_kesit", prm, "kolon en kucuk enkesit >= 300 / cap >= 350 mm (TBDY-7.3.1.1)");
        }

        // 8) korkuluk yüksekliği
        if (kategoriler.Contains("OST_Railings") && !kategoriler.Contains("OST_Windows") &&
            (kural || Var(n, "yuksekligi yeterli", "1.10", "1,10", "110 cm", "alcak korkuluk")) &&
            olcu.Tur != OlcuSoruTuru.Kosul)
            return Git("renretec_korkuluk_yuksekligi", KatEkle(new JsonObject()),
                "korkuluk yuksekligi >= 1100 mm (IMAR-38-01-01)");

        // 9) etiketsiz
        if (Var(n, "etiketsiz", "etiketi olmayan", "etiketi yok", "etiketlenmemis",
               "etiket konmamis", "etiketi eksik"))
            return Git("renretec_etiketsiz", KategoriEkle(new JsonObject()),
                "hicbir gorunuste etiketi olmayan elemanlar");
        // 10) Mark denetimi
        if (Var(n, " mark", "numarasi bos", "numarasiz", "isaret") &&
            Var(n, "bos", "tekrar", "ayni", "cift", "mukerrer", "eksik", "numarasiz", "denetim", "kontrol"))
            return Git("renretec_mark_denetimi", KategoriEkle(new JsonObject()),
                "Mark bos ve tekrar");
        // 11) sistemsiz
        if (Var(n, "sistemsiz", "sisteme bagli olmayan", "sistemi olmayan", "sistemi yok",
               "sisteme baglanmamis", "sistemde olmayan"))
            return Git("renretec_sistemsiz", KategoriEkle(new JsonObject()),
                "tesisat sistemine bagli olmayan elemanlar");
        // 12) açık uçlar
        if (Var(n, "acik uc", "bosta uc", "ucu acik", "ucu bosta", "baglanmamis uc",
               "acik kalan uc", "bos uc", "uclari acik"))
            return Git("renretec_acik_uc", KategoriEkle(new JsonObject()),
                "ucu bosta kalan boru/kanal/tava");
        // 13) uyarılar
        if (Var(n, "kopya", "ust uste", "cift eleman", "ayni yerde", "uyari", "warning"))
        {
            var prm = new JsonObject();
            // "kopya" wins over "ust uste"; "ust uste" alone, without "duvar", sends no tur
            // filter.
            if (Var(n, "kopya", "cift eleman", "ayni yerde")) prm["tur"] = "kopya";
            else if (Var(n, "ust uste") && Var(n, "duvar")) prm["tur"] = "ust uste duvar";
            return Git("renretec_uyari_ozeti", prm, "Revit uyarilari (Turkce ozet)");
        }

        // 14) ölçü sorgusu ("90 cm'den dar kapılar", "genişliği en az 90 cm olan kapılar ...")
        if (olcu.Tur != OlcuSoruTuru.Soru)
            return Git("renretec_olcu_sorgu", new JsonObject { ["soru"] = soru },
                "olcu sorusu (" + (olcu.Tur == OlcuSoruTuru.Kosul ? "kosul" : "deger") + ")");

        // Checked before the counting rule, so "kac kat var" lists floors instead of trying to
        // count elements, which would also need a category.
        if (Var(n, " katlar", " kotlar", " seviyeler", "kat listesi", "kac kat",
               "hangi katlar", "katlari listele", "kotlari listele"))
            return Git("renretec_kat_listesi", new JsonObject(), "kat (kot) listesi");
        // 15) genel sayım ("X'ler kaç tane")
        if (Var(n, " kac ", " kac?", "kac tane", "sayisi", "adet", "sayar misin",
               " say ", "toplam kac", "ne kadar") && kategoriler.Count > 0)
            return Git("renretec_eleman_say", KatEkle(KategoriEkle(new JsonObject())),
                "kategori ve kata gore sayim");

        // hiçbir kural eşleşmedi: sorulacak metin
        if (olcu.Duzeltmeler.Count == 0 && Regex.IsMatch(n, @"\d") && kategoriler.Count > 0)
            return Sor(olcu.SoruMetni ?? "Soru anlasilmadi.");
        // Used when no rule matched and the question does not look like a measurement attempt,
        // meaning it has no digit, no category, or parsing recorded corrections. The sample
        // questions show users the phrasings the table understands.
        return Sor("Soru bir araca eslenemedi. Ornekler: \"zemin katta kac kapi var\", " +
                   "\"etiketsiz pencereler\", \"90 cm'den dar kapilar\", \"Mark tekrari var mi\", " +
                   "\"acik uclu borular\".");
    }

    /// <summary>
    /// Extracts the floor fragment for the synthetic question. A numbered floor such as "2 kat" or
    /// "2. kat" takes precedence. After that comes "zemin" and then "bodrum", returned as "zemin
    /// kat" or "bodrum kat".
    /// </summary>
    private static string KatParcasi(string n)
    {
        var m = Regex.Match(n, @"\d+\s*\.?\s*kat");
        if (m.Success) return m.Value;
        foreach (var x in new[] { "zemin", "bodrum" })
            if (n.Contains(x, StringComparison.Ordinal)) return x + " kat";
        return "";
    }
}
