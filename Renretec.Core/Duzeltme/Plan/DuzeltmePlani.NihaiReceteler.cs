/*
 * Turns one finding object into an ordered list of fix candidates for the plan. The finding's
 * code, and for some codes its subtype, picks a branch. A branch returns either action candidates
 * built with Aday, each carrying an array of operations, or report-only entries built with Rapor.
 * Some codes are handed to ReceteEtiket, ReceteD09, ReceteD14 and ReceteSev. The model M is only
 * read here, while the shared Ayrilan object is written to, so marks handed out for one finding
 * stay reserved for later findings in the same plan.
 */
using System.Text.Json.Nodes;
using Renretec.Core.Duzeltme;

namespace Renretec.Core.Duzeltme.Plan;

/// <summary>Bulgu koduna göre tek bulgunun düzeltme adayları.</summary>
public sealed partial class DuzeltmePlani
{
    // =====================================================================
    // Tek bulgu reçetesi — kod/altTur'a göre aday listesi.
    // =====================================================================
    public List<JsonObject> ReceteTek(DzModel M, JsonObject b, JsonObject ayar, Ayrilan ayrilan)
    {
        string kod = DzPy.Sz(b["kod"]);
        string altTur = DzPy.S(DzPy.G(b, "altTur"));
        // A missing measurement block becomes an empty object, so the olcu lookups below read
        // against an object rather than null.
        var olcu = DzPy.Or(DzPy.G(b, "olcu"), new JsonObject());
        string buid = DzPy.S(DzPy.G(b, "uid"));

        // D03 — Mark tekrarı: en küçük kimlik (ya da değiştirilemeyen eleman) korunur.
        if (kod == "D03" && altTur == "MARK_TEKRAR")
        {
            // Sorting by the numeric element id puts the smallest id first, and that element is
            // the default one to keep.
            var uidler = DzPy.A(b["uidler"]).Select(x => DzPy.Sz(x)).OrderBy(u => DzPy.D(M.El(u)["id"])).ToList();
            string kategori = DzPy.Sz(M.El(uidler[0])["kategori"]);
            string mark = MarkMetni(M.El(uidler[0]));
            // An element counts as unchangeable when its precondition check reports errors or when
            // Mark is in its read-only parameter list.
            var degismez = uidler.Where(u => OnKosulHatalari(M, u, false).Count > 0 || DzPy.Icinde("Mark", M.El(u)["saltOkunurP"])).ToList();
            // If two or more elements are unchangeable, no single mark can be kept, so only a
            // report is returned.
            if (degismez.Count > 1)
                return new List<JsonObject> { Rapor(1, "Mark tekrarı '" + mark + "' (" + uidler.Count + " eleman)", "birden çok eleman değiştirilemiyor (grup üyesi ya da salt okunur)") };
            // The one unchangeable element is kept if there is one; otherwise the element with the
            // smallest id keeps the mark.
            string korunan = degismez.Count > 0 ? degismez[0] : uidler[0];
            var kullanilan = MarkKullanilan(M, kategori);
            // Marks reserved by earlier findings in this category are added to the marks already
            // in the model, so two findings in one plan never get the same new mark.
            kullanilan.UnionWith(ayrilan.MarkAl(kategori));
            var islemler = new JsonArray();
            var yeniler = new List<string>();
            // The counter is shared across the loop and starts at 2. For mark "K" with three
            // elements where "K-2" is taken, the renamed elements get "K-3" and "K-4".
            long sayac = 2;
            foreach (string uid in uidler)
            {
                if (uid == korunan) continue;
                string yeni;
                do
                {
                    yeni = mark + "-" + sayac;
                    sayac++;
                } while (kullanilan.Contains(yeni));
                kullanilan.Add(yeni);
                // The new mark is also written into the shared reservation so later calls see it.
                ayrilan.MarkAl(kategori).Add(yeni);
                islemler.Add(new JsonObject { ["tur"] = "PARAM_ATA", ["hedef"] = uid, ["param"] = "Mark", ["yeni"] = yeni, ["eski"] = DzPy.K(DzPy.G(M.El(uid)["p"], "Mark")) });
                yeniler.Add("'" + yeni + "'");
            }
            return new List<JsonObject> { Aday(1, "OTOMATIK", "Mark tekrarı '" + mark + "' (" + uidler.Count + " eleman): " + string.Join(", ", yeniler), islemler,
                degismez.Count == 0 ? "en küçük kimlik korunur" : "değiştirilemeyen eleman korunur", null) };
        }
        // Untagged elements under D03 have their own recipe.
        if (kod == "D03" && altTur == "ETIKETSIZ")
            return ReceteEtiket(M, b, ayar, ayrilan);

        // D01/D16 — açık uç.
        if (kod == "D01" || kod == "D16")
        {
            var el = M.El(buid);
            // An end flagged as outside is only reported, because such an end may be left open on
            // purpose.
            if (DzPy.T(DzPy.G(b, "dis")))
                return new List<JsonObject> { Rapor(1, "Dış bağlantı noktası", "bina dışı/zemin altı uç bilerek açık olabilir (şebeke, baca, havalık)") };
            // Only categories in DzSabit.Kapakli get a cap candidate. Connecting to the nearest
            // part is always listed second as a report.
            if (DzSabit.Kapakli.Contains(DzPy.Sz(el["kategori"])))
                return new List<JsonObject>
                {
                    Aday(1, "ONERILI", "Açık uca kapak koy",
                        DzPy.Dizi(new JsonObject { ["tur"] = "KAPAK_KOY", ["gecici"] = "yeni:1", ["hedef"] = buid }),
                        "uç ileride bağlanacaksa kapak yanlış olur; karar kullanıcının", null),
                    Rapor(2, "En yakın parça ya da cihaza bağla", "bağlanacak hedef modelden bilinmez"),
                };
            string kat = DzPy.Sz(el["kategori"]);
            return new List<JsonObject> { Rapor(1, "Açık uç (" + DzSabit.KategoriAd.GetValueOrDefault(kat, kat) + ")", "bu kategori için kapak yöntemi yok; bağlantı kullanıcı kararı") };
        }

        // D02 — sisteme atanmamış: bağlı elemanların tek sistemi varsa ona ata.
        if (kod == "D02")
        {
            // Gathers the distinct systems of connected elements that exist in the model and have
            // a system set, sorted through DzPy.Sirali.
            var sistemler = DzPy.Sirali(DzPy.Ad(M.El(buid)["bagliOlanlar"]).Select(x => DzPy.Sz(x))
                .Where(u => M.Has(u) && DzPy.T(M.El(u)["sistem"]))
                .Select(u => DzPy.Sz(M.El(u)["sistem"]))
                .Distinct());
            // A system is assigned only when exactly one is found. None, or more than one, gives a
            // report that lists them.
            if (sistemler.Count == 1)
                return new List<JsonObject> { Aday(1, "ONERILI", "Sistem: (yok) → " + sistemler[0],
                    DzPy.Dizi(new JsonObject { ["tur"] = "SISTEM_TIPI_ATA", ["hedef"] = buid, ["yeniSistem"] = sistemler[0] }),
                    "bağlı elemanların tek sistemi", null) };
            return new List<JsonObject> { Rapor(1, "Sisteme atanmamış", sistemler.Count == 0 ? "bağlı elemanlarda sistem yok" : "bağlı elemanlarda birden çok sistem: " + string.Join(", ", sistemler)) };
        }

        // D04 — kapı önü: normal doğrultusunda bölge dışına taşı.
        if (kod == "D04")
        {
            var el = M.El(buid);
            // Curved MEP categories and elements with any connections are not moved, because
            // moving them would change connected routes.
            if (DzSabit.MepEgri.Contains(DzPy.Sz(el["kategori"])) || DzPy.T(el["bagliOlanlar"]))
                return new List<JsonObject> { Rapor(1, "Kapı önünde bağlı tesisat", "bağlı tesisatın güzergâhı tasarım kararı") };
            // Move distance is depth minus current distance plus a margin, 50 mm by default. With
            // depth 900 and distance 300, that gives 650 mm.
            double mesafe = DzPy.D(olcu["derinlik"]) - DzPy.D(olcu["mesafe"]) + (ayar.ContainsKey("tasimaPayiMm") ? DzPy.D(ayar["tasimaPayiMm"]) : 50d);
            double[] normal = DzPy.Vek(olcu["normal"]);
            // The move follows the zone normal in the plan only. With normal (0, -1) and 650 mm,
            // the vector is (0, -650, 0) after DzPy.Y1 rounding.
            double[] vektor = { DzPy.Y1(normal[0] * mesafe), DzPy.Y1(normal[1] * mesafe), 0d };
            return new List<JsonObject> { Aday(1, "ONERILI", "Taşı: (" + string.Join(", ", vektor.Select(x => DzPy.TrSayi(x))) + ") mm",
                DzPy.Dizi(new JsonObject { ["tur"] = "TASI", ["hedef"] = buid, ["vektor"] = DzPy.Dizi(vektor) }),
                "kapı önü bölgesinin dışına (pay dahil)", null) };
        }

        // D05 — yerleşmemiş oda: yerleştir ya da sil.
        if (kod == "D05" && altTur == "YERLESMEMIS")
        {
            var el = M.El(buid);
            // Other placed rooms with the same Number parameter, which would make deleting this
            // unplaced room the likelier fix.
            var esNumarali = DzPy.Sirali(M.E
                .Where(kv => kv.Key != buid && DzPy.S(kv.Value["kategori"]) == "OST_Rooms" && DzPy.T(kv.Value["yerlesik"])
                             && DzPy.Esit(DzPy.G(kv.Value["p"], "Number"), DzPy.G(el["p"], "Number")))
                .Select(kv => kv.Key));
            // A placement point can be supplied in the settings under odaNoktalari, keyed by the
            // finding's uid.
            var odaNokta = DzPy.G(DzPy.Or(DzPy.G(ayar, "odaNoktalari"), new JsonObject()), buid);
            bool noktaVar = DzPy.T(odaNokta);
            // Without a point, the place candidate has no operations and carries a question for
            // the user instead.
            var yerlestir = Aday(0, "ONERILI",
                "Odayı yerleştir" + (noktaVar ? ": " + DzPy.Sz(odaNokta["seviye"]) + " (" + DzPy.TrSayi(odaNokta["nokta"][0]) + ", " + DzPy.TrSayi(odaNokta["nokta"][1]) + ")" : ""),
                noktaVar ? DzPy.Dizi(new JsonObject { ["tur"] = "ODA_YERLESTIR", ["hedef"] = buid, ["seviye"] = DzPy.K(odaNokta["seviye"]), ["nokta"] = DzPy.K(odaNokta["nokta"]) }) : new JsonArray(),
                "yer kullanıcıdan", noktaVar ? null : "Oda hangi seviyede ve hangi noktaya yerleştirilsin?");
            var sil = Aday(0, "ONERILI", "Yerleşmemiş odayı sil",
                DzPy.Dizi(new JsonObject { ["tur"] = "SIL", ["hedef"] = buid }),
                esNumarali.Count > 0 ? "aynı numaralı yerleşik oda var: " + string.Join(", ", esNumarali) : "artık oda olabilir", null);
            // When a same-numbered placed room exists, delete comes first; otherwise place comes
            // first.
            var adaylar = esNumarali.Count > 0 ? new List<JsonObject> { sil, yerlestir } : new List<JsonObject> { yerlestir, sil };
            // Both candidates were built with number 0, so numbers 1 and 2 are assigned here in
            // the final order.
            for (int i = 0; i < adaylar.Count; i++)
                adaylar[i]["adayNo"] = i + 1;
            return adaylar;
        }
        // Other D05 subtypes are only reported.
        if (kod == "D05")
            return new List<JsonObject> { Rapor(1, altTur == "KAPALI_DEGIL" ? "Oda kapalı değil" : "Oda bilgisi", "sınır çizgisi/duvar ekleme tasarım kararı") };

        // D06/D13 — geçiş boşluğu: dış ölçü + pay.
        if (kod == "D06" || kod == "D13")
        {
            var disOlcu = DzPy.A(olcu["disOlcuMm"]);
            // The margin defaults to 25 mm and is kept as a JSON node so DzPy.Topla can add it to
            // the outer-size nodes.
            var pay = ayar.ContainsKey("boslukPayiMm") ? ayar["boslukPayiMm"] : DzPy.I(25L);
            // The margin is added once to each side length. A 400 × 300 outer size gives a 425 ×
            // 325 opening.
            var genislik = DzPy.Topla(disOlcu[0], pay);
            var yukseklik = DzPy.Topla(disOlcu[1], pay);
            return new List<JsonObject> { Aday(1, "ONERILI", "Boşluk aç: " + DzPy.TrSayi(genislik) + " × " + DzPy.TrSayi(yukseklik) + " mm",
                DzPy.Dizi(new JsonObject
                {
                    ["tur"] = "OLUSTUR", ["gecici"] = "yeni:1", ["kategori"] = "BOSLUK",
                    ["p"] = new JsonObject { ["Genislik"] = genislik, ["Yukseklik"] = yukseklik },
                    ["iliski"] = new JsonObject { ["host"] = DzPy.K(olcu["host"]), ["gecen"] = buid },
                }),
                "komut " + (kod == "D06" ? "gecis_boslugu_ac.cs" : "armatur_doseme_boslugu_ac.cs"), null) };
        }

        // D07 — TBDY kiriş kesiti: kuralları sağlayan en küçük yüklü tip.
        if (kod == "D07")
        {
            var el = M.El(buid);
            // A thickness t of 0 means none is known, and rule b-02 on h/t is then skipped.
            double t = DzPy.Var(olcu, "t") ? DzPy.D(olcu["t"]) : 0d;
            var tipler = M.Nesne("tipler");
            var tip = DzPy.O(tipler[DzPy.Sz(el["tip"])]);
            var uygunlar = new List<(double Alan, double Genislik, string Ad)>();
            foreach (var kv in tipler)
            {
                var aday = kv.Value;
                // Only types with the same category as the element and the same family as its
                // current type are considered.
                if (DzPy.Esit(DzPy.G(aday, "kategori"), el["kategori"]) && DzPy.Esit(DzPy.G(aday, "aile"), DzPy.G(tip, "aile")))
                {
                    double bw = DzPy.D(aday["p"]["b"]);
                    double h = DzPy.D(aday["p"]["h"]);
                    // Width bw, height h and the ratio h/bw must each pass their rule.
                    bool saglar = KuralSaglar("TBDY-7.4.1.1-a-01", bw) && KuralSaglar("TBDY-7.4.1.1-b-01", h) && KuralSaglar("TBDY-7.4.1.1-b-03", h / bw);
                    if (t > 0d)
                        saglar = saglar && KuralSaglar("TBDY-7.4.1.1-b-02", h / t);
                    if (saglar)
                        uygunlar.Add((bw * h, bw, kv.Key));
                }
            }
            var hatalar = OnKosulHatalari(M, buid, true);
            // A report replaces the change when no loaded type fits or the element fails its
            // preconditions; only the first error is shown.
            if (uygunlar.Count == 0 || hatalar.Count > 0)
                return new List<JsonObject> { Rapor(1, "TBDY kiriş kesiti", uygunlar.Count == 0 ? "yüklü tiplerde uygun kesit yok; yeni tip statik proje kararı" : "eleman değiştirilemez (" + hatalar[0] + ")") };
            // Smallest section area wins, then narrower width, then name order. Between 250×500
            // (125000) and 300×400 (120000), the 300×400 type is chosen.
            string yeniTip = uygunlar.OrderBy(x => x.Alan).ThenBy(x => x.Genislik).ThenBy(x => x.Ad, DzPy.Sira).First().Ad;
            return new List<JsonObject>
            {
                Aday(1, "ONERILI", "Tip: " + DzPy.Sz(el["tip"]) + " → " + yeniTip,
                    DzPy.Dizi(new JsonObject { ["tur"] = "TIP_DEGISTIR", ["hedef"] = buid, ["yeniTip"] = yeniTip }),
                    "TBDY-7.4.1.1 a-01/b-01/b-02/b-03 sağlanan en küçük kesit; taşıyıcı sistem kararı", null),
                Rapor(2, "Taşıyıcı sistem tasarımcısına bildir", "kesit değişikliği statik hesap gerektirir"),
            };
        }

        // D08 — kullanılmayan aile: kendi kütüphanemizdense sil.
        if (kod == "D08")
        {
            // Only families whose Ad starts with "RC_" get a delete candidate. A missing name is
            // read as empty and leads to the report.
            if ((DzPy.S(DzPy.Or(DzPy.G(M.El(buid)["p"], "Ad"), DzPy.Str(""))) ?? "").StartsWith("RC_", StringComparison.Ordinal))
                return new List<JsonObject> { Aday(1, "ONERILI", "Kullanılmayan aileyi sil",
                    DzPy.Dizi(new JsonObject { ["tur"] = "SIL", ["hedef"] = buid }),
                    "kendi kütüphane ailemiz; kütüphaneden yeniden yüklenebilir", null) };
            return new List<JsonObject> { Rapor(1, "Kullanılmayan şablon ailesi", "temizlik (Purge Unused) kullanıcı işi") };
        }
        if (kod == "D09")
            return ReceteD09(M, b, ayar);
        if (kod == "D10")
            return new List<JsonObject> { Rapor(1, "Pencere önünde eleman", "yerleşim tasarım kararı; kabul edilecekse istisna (selin kararıyla)") };

        // D11/D30 — montaj kotu: kural sınırına düşey taşı.
        if (kod == "D11" || kod == "D30")
        {
            string kuralId = DzPy.Sz(b["kuralId"]);
            var kural = KuralAl(kuralId);
            double altKenar = DzPy.D(olcu["altKenarMm"]);
            // If the lower edge already satisfies the rule, nothing is moved.
            if (KuralSaglar(kuralId, altKenar))
                return new List<JsonObject> { Rapor(1, "Montaj kotu", "kural zaten sağlanıyor") };
            // The vertical move is rule value minus current lower edge. A value of 1200 with an
            // edge at 1050 gives +150 mm.
            double dz = DzPy.Y1(kural.Deger.Value - altKenar);
            return new List<JsonObject> { Aday(1, "ONERILI", "Taşı: (0, 0, " + DzPy.TrSayi(dz) + ") mm",
                DzPy.Dizi(new JsonObject { ["tur"] = "TASI", ["hedef"] = buid, ["vektor"] = DzPy.Dizi(0d, 0d, dz) }),
                "[" + kuralId + "] sınırına", null) };
        }
        if (kod == "D14")
            return ReceteD14(M, b, ayar);
        if (kod == "SEV")
            return ReceteSev(M, b, ayar);

        // D22 — pencere eşiği: Sill Height kural değerine.
        if (kod == "D22")
        {
            string kuralId = DzPy.Sz(b["kuralId"]);
            var kural = KuralAl(kuralId);
            // The sill height is set straight to the rule value, and adding a railing is offered
            // as a second, report-only option.
            return new List<JsonObject>
            {
                Aday(1, "ONERILI", "Sill Height: " + DzPy.TrSayi(olcu["esik"]) + " → " + DzPy.TrSayi(kural.Deger.Value) + " mm",
                    DzPy.Dizi(new JsonObject
                    {
                        ["tur"] = "PARAM_ATA", ["hedef"] = buid, ["param"] = "Sill Height",
                        ["yeni"] = kural.Deger.Value,
                        ["eski"] = DzPy.K(DzPy.G(M.El(buid)["p"], "Sill Height")),
                    }),
                    "[" + kuralId + "]; cephe tasarım kararı", null),
                Rapor(2, "Pencere önüne korkuluk ekle", "korkuluk tipi/yüksekliği tasarım kararı"),
            };
        }

        // P10 — pafta numarası tekrarı: en küçük kimlik korunur, diğerleri yeni sıra alır.
        if (kod == "P10")
        {
            var uidler = DzPy.A(b["uidler"]).Select(x => DzPy.Sz(x)).OrderBy(u => DzPy.D(M.El(u)["id"])).ToList();
            // Every sheet number in the model counts as used, including those of the duplicated
            // sheets.
            var kullanilan = new HashSet<string>(M.E
                .Where(kv => DzPy.S(kv.Value["kategori"]) == "OST_Sheets")
                .Select(kv => PaftaNoMetni(DzPy.G(kv.Value["p"], "Sheet Number"))));
            var islemler = new JsonArray();
            var yeniler = new List<string>();
            // The first sheet, which has the smallest id, keeps its number.
            foreach (string uid in uidler.Skip(1))
            {
                var eslesme = PaftaNoRe.Match(PaftaNoMetni(M.El(uid)["p"]["Sheet Number"]));
                // If any one number cannot be parsed, the whole finding becomes a report and the
                // operations already built are dropped.
                if (!eslesme.Success)
                    return new List<JsonObject> { Rapor(1, "Pafta numarası tekrarı", "numara biçimi çözümlenemedi") };
                long sira = 1;
                string yeni;
                do
                {
                    // The sequence restarts at 1 for each sheet and is padded to two digits. With
                    // groups "A-" and "1" and "A-101" taken, the result is "A-102".
                    yeni = eslesme.Groups[1].Value + eslesme.Groups[2].Value + sira.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(2, '0');
                    sira++;
                } while (kullanilan.Contains(yeni));
                kullanilan.Add(yeni);
                islemler.Add(new JsonObject { ["tur"] = "PARAM_ATA", ["hedef"] = uid, ["param"] = "Sheet Number", ["yeni"] = yeni, ["eski"] = DzPy.K(M.El(uid)["p"]["Sheet Number"]) });
                yeniler.Add(yeni);
            }
            return new List<JsonObject> { Aday(1, "ONERILI", "Pafta no: " + string.Join(", ", yeniler), islemler, "en küçük kimlik korunur; numara biçimi {onek}{grup}{sira:2}", null) };
        }
        // Codes with no branch above fall through to a single report-only entry.
        return new List<JsonObject> { Rapor(1, "Yalnız rapor", "bu bulgu türü için düzeltme reçetesi yok (tasarım/taşıyıcı karar)") };
    }
}
