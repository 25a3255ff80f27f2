/*
 * Finds windows whose sill is below 900 mm and checks whether any railing element stands in a box
 * in front of each one. Sorgula reads the exception ids, resolves an optional level and fetches
 * the windows. It then skips unreadable or high-sill windows and queries a box built around each
 * remaining one. Windows with no railing are errors; windows with railings go to a separate list.
 * Both lists are paged with the same page, alongside counters.
 */
using System.Text.Json.Nodes;

namespace Renretec.Core.Sorgu;

/*
 * renretec_pencere_esigi — Imar Yonetmeligi 38/1 (IMAR-38-01-02), kismi:
 * 900 mm (9 dm)'den alcak esige sahip pencere boslugunun onunde 1,10 metre
 * (11 dm) yukseklikte korkuluk (balustrad) bulunmasi.
 *
 * Esik "pencerenin bulundugu saha kotu (Level) + INSTANCE_SILL_HEIGHT_PARAM"
 * olarak okunur. Yonetmelik 'katin taban dosemesinden' der; dosemeyle kot
 * arasinda fark varsa sonuc sapar.
 */
public sealed class PencereEsikAraci : OnBolgeAraciTemeli
{
    public PencereEsikAraci(OkuyucuCalistirici c) : base(c) { }

    public override string Ad => "renretec_pencere_esigi";
    public override string Aciklama =>
        "Pencere esigi, Imar Yonetmeligi 38/1 (IMAR-38-01-02): esigi bulundugu " +
        "katin kotundan 900 mm'den alcak pencerenin onunde korkuluk olmali. " +
        "Korkuluk yoksa ihlal; korkuluk varsa yuksekligi denetlenmez " +
        "('korkulukVar' listesi). Esik = INSTANCE_SILL_HEIGHT_PARAM (kat " +
        "kotuna gore). Salt okunur.";

    protected override JsonNode Sorgula(IModelOkuyucu o, JsonObject p, Sayfa sayfa,
        IReadOnlyList<string> kategoriler)
    {
        var istisna = DuvaraGirenAraci.IstisnaOku(p);
        var katlar = SorguAraci.KatSozlugu(o);
        var katId = SorguAraci.KatCoz(p, katlar);
        var pencereler = o.Acikliklar("OST_Windows", katId, out var atlanan);

        var ihlaller = new List<JsonNode>();
        var korkuluklu = new List<JsonNode>();
        int kabul = 0, esikYok = 0, esigiAlcak = 0;

        // Ordering by Id keeps paged output stable between runs.
        foreach (var w in pencereler.OrderBy(x => x.Id))
        {
            // A missing sill, level elevation or width, or a width of zero or less, only
            // increments esikYok; such windows are never checked.
            if (w.EsikMm is not { } esik || w.KatKotMm is not { } kot
                || w.GenislikMm is not { } gen || gen <= 0)
            {
                esikYok++;
                continue;
            }

            // The 899.5 cut means a sill of 899.6 mm counts as 900 and passes, while 899.4 mm is
            // treated as low.
            if (esik >= 899.5)
                continue;
            esigiAlcak++;

            // Excepted windows still count in esigiAlcak, so esigiAlcak equals kabul plus both
            // list sizes.
            if (istisna.Contains(w.Id))
            {
                kabul++;
                continue;
            }

            // Box top is level plus the higher of the head and sill+1100, or sill+1100 when the
            // head is missing or not above the sill: level 3000, sill 600, head 2100 gives
            // 3000+2100=5100.
            double ustKot = kot + (w.BaslikMm is { } b && b > esik
                ? Math.Max(b, esik + 1100)
                : Math.Max(esik, esik + 1100));
            // The half-width equals the window's own; depth is half the wall thickness plus 300
            // mm; the bottom sits 10 mm above level so elements at level are excluded.
            var (min, max) = OnBolge.Kutu(w.Konum, w.DuvarYonu,
                gen / 2, w.DuvarKalinlikMm / 2 + 300,
                zAlt: kot + 10, zUst: ustKot);
            var kork = o.KutuyaGirenler(ImarKurallari.KorkulukKategorileri, min, max)
                .Select(e => e.Id).OrderBy(x => x).ToList();

            var o0 = new JsonObject { ["pencere"] = $"{w.Mark}#{w.Id}", ["pencereId"] = w.Id,
                ["esikMm"] = Math.Round(esik), ["kat"] = w.KatId is { } wk && katlar.TryGetValue(wk, out var kat) ? kat.Ad : null };
            if (kork.Count > 0)
            {
                o0["korkuluklar"] = new JsonArray(kork.Select(x => (JsonNode)JsonValue.Create(x)!).ToArray());
                korkuluklu.Add(o0);
            }
            else
            {
                o0["seviye"] = "hata";
                o0["kural"] = "IMAR-38-01-02";
                ihlaller.Add(o0);
            }
        }

        var n = SorguAraci.Liste(ihlaller, ihlaller.Count, sayfa);
        n["kural"] = ImarKurallari.Kural("IMAR-38-01-02", "38/1",
            "bulunduğu katın taban döşemesinden itibaren kotu 0.90 metreden az olan pencere boşluklarında,",
            "esik < 900 mm ve pencere onunde korkuluk yok (korkuluk >= 1100 mm olmali; yukseklik bu aracta denetlenmez)");
        // Counts every fetched window, including skipped and high-sill ones.
        n["pencereSayisi"] = pencereler.Count;
        n["esigiAlcak"] = esigiAlcak;
        n["korkulukVar"] = SorguAraci.Liste(korkuluklu, korkuluklu.Count, sayfa);
        n["esikOkunamayan"] = esikYok;
        n["atlanan"] = atlanan;
        n["kabul"] = kabul;
        n["kat"] = katId is { } kid ? katlar[kid].Ad : null;
        n["not"] = "Esik kat kotuna (Level) goredir; yonetmelik 'katin taban " +
            "dosemesinden' der: doseme kaplamasi kat kotundan farkliysa sonuc " +
            "kayar. Korkuluk kategorisi OST_Railings ve OST_StairsRailing " +
            "birlikte aranir.";
        return n;
    }
}
