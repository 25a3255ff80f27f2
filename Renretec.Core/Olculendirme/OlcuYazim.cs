/*
 * Checks and formats the data for writing a dimension plan's linear chains into a Revit view. A
 * two-part confirmation code ties a plan to a view and a model snapshot value. OnayDenetle
 * recomputes the code before anything is written and rejects edited or outdated plans. Cagrilar
 * reads the plan's chains and sorts them into writeable OlcuCagrisi calls and skipped chains with
 * reasons. GeriOkumaFarki compares a written dimension's read-back values with its call, and
 * AyniOlcu looks for an equal dimension that already exists. The rest reads and validates tool
 * request parameters and builds the Turkish summary texts.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Renretec.Core.Sorgu.BuyukModel;
using Renretec.Core.Sunucu;

namespace Renretec.Core.Olculendirme;

/// <summary>
/// Ölçülendirme planını Revit'e yazma aracının yardımcıları: onay kodu üretimi ve denetimi, işlem adı,
/// plan şemasının okunması, yazılabilir zincirlerin ayrılması (yazılamayanlar gerekçesiyle), geri okuma
/// karşılaştırması, aynı ölçünün bulunması ve kullanıcıya gösterilen özet metinleri.
/// </summary>
public static class OlcuYazim
{
    /// <summary>Desteklenmeyen referans türü için kullanıcıya gösterilen gerekçe.</summary>
    public static string DesteklenmeyenNeden(string tur) => tur switch
    {
        "dis-c" or "ic-c" => "çekirdek yüzü referansı (GetSideFaces çekirdek sınırını vermez) bu sürümde yazılmaz",
        "kose-a" or "kose-b" => "açılı duvar köşe referansı (düşey kenar) doğrulanmadı, bu sürümde yazılmaz",
        "teget" => "yay teğet noktasında düzlemsel referans yok, bu sürümde yazılmaz",
        "eksen" => "perde duvar eksen referansı doğrulanmadı, bu sürümde yazılmaz",
        "lento" or "seviye" or "ust" or "denizlik" => "kesit/görünüş referansı bu sürümde yazılmaz",
        _ when tur.StartsWith("kol", StringComparison.Ordinal) => "merdiven kolu referansı doğrulanmadı, bu sürümde yazılmaz",
        _ => $"desteklenmeyen referans türü '{tur}'",
    };
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>Onay kodu biçimi: 'XXXXXX-XXXXXX' (büyük harfli onaltılık).</summary>
    public static readonly Regex OnayBicimi = new(@"^[0-9A-F]{6}-[0-9A-F]{6}$", RegexOptions.CultureInvariant);
    /// <summary>İşlem adı kuralı: 'Renretec ' öneki ve ardından satır sonu içermeyen 1–80 karakter.</summary>
    private static readonly Regex IslemAdiKurali = new(@"^Renretec [^\r\n]{1,80}$", RegexOptions.CultureInvariant);
    /// <summary>Geri okuma toleransı (mm).</summary>
    public const double GeriOkumaTol = 0.5;
    public const double CizgiPayi = 1.0;
    public const int VarsayilanEnCok = 150;
    public const string IslemOneki = "Renretec";

    /// <summary>Yazılabilen referans türleri ve Revit'teki karşılıkları.</summary>
    public static readonly IReadOnlyDictionary<string, string> Desteklenen = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["dis"] = "duvar dis yuzu (HostObjectUtils.GetSideFaces Exterior)",
        ["ic"] = "duvar ic yuzu (HostObjectUtils.GetSideFaces Interior)",
        ["uc"] = "duvar uc yuzu (geometri, ComputeReferences)",
        ["aks"] = "aks (new Reference(grid))",
        ["kenar-"] = "aciklik kenari (FamilyInstance Left/Right)",
        ["kenar+"] = "aciklik kenari (FamilyInstance Left/Right)",
        ["merkez"] = "aciklik ekseni (FamilyInstance CenterLeftRight)",
        ["yuz-"] = "kolon yuzu (FamilyInstance Left/Right/Front/Back)",
        ["yuz+"] = "kolon yuzu (FamilyInstance Left/Right/Front/Back)",
    };
    /// <summary>
    /// The allowed phase names for the 'evre' request parameter. Evre checks input against this
    /// list and lists the names, in this order, in its error message.
    /// </summary>
    public static readonly IReadOnlyList<string> Evreler = new[] { "uygulama", "kesin", "on", "blok", "fikir" };

    /// <summary>Onay kodu: plan parçası + '-' + anlık parçası.</summary>
    public static string OnayKodu(JsonNode plan, long? gorunusId, string? anlik)
    {
        // Both parts are the first 6 hex characters of a SHA-256 digest, upper-cased, so the
        // result always has 13 characters and matches OnayBicimi. The second part hashes the first
        // part, so a different plan also changes the second half.
        var pp = PlanParcasi(plan);
        return pp + "-" + AnlikParcasi(pp, gorunusId, anlik);
    }

    /// <summary>Onay kodunun ilk bölümü: planın kanonik biçiminin özeti.</summary>
    public static string PlanParcasi(JsonNode plan) =>
        BmJson.Sha256Hex("renretec-olcu-plan/1|" + BmJson.Kanonik(plan))[..6].ToUpperInvariant();

    /// <summary>Onay kodunun ikinci bölümü: plan parçası, görünüş kimliği ve anlık değerine bağlı özet.</summary>
    public static string AnlikParcasi(string planParcasi, long? gorunusId, string? anlik) =>
        BmJson.Sha256Hex("renretec-olcu-anlik/1|" + planParcasi + "|" + (gorunusId?.ToString(Inv) ?? "-") + "|" + (anlik ?? "-"))[..6].ToUpperInvariant();

    /// <summary>Onay kodunu plan, görünüş ve anlık değerine göre doğrular.</summary>
    /// <exception cref="AracHatasi">-32602 biçim bozuksa ya da kod bu planla tutmuyorsa; -32007 görünüş farklıysa ya da model değiştiyse.</exception>
    public static void OnayDenetle(string onayKodu, JsonNode plan, long gorunusId, string? anlik)
    {
        // The format check must run first, because the slices [..6] and [7..] below rely on a
        // string of exactly 13 characters.
        if (!OnayBicimi.IsMatch(onayKodu))
            throw new AracHatasi(-32602, "onayKodu 'XXXXXX-XXXXXX' biçiminde olmalı (renretec_olculendirme_plani yanıtındaki onayKodu).");
        var pp = PlanParcasi(plan);
        // A mismatch in the first half means the plan JSON itself differs from the one the code
        // was made for. This is reported as bad input (-32602), not as a stale model.
        if (!string.Equals(pp, onayKodu[..6], StringComparison.Ordinal))
            throw new AracHatasi(-32602, "onayKodu bu planla tutmuyor: plan, renretec_olculendirme_plani'nın verdiği plan değil (değiştirilmiş ya da başka bir plan). Model değişmedi. Planı yeniden çıkarın ve olduğu gibi verin.");
        // This check is reached only when the plan matches. A different view id or a changed
        // snapshot value changes the hash and gives -32007. A null snapshot value is hashed as "-"
        // on both sides, so it matches only a code made with null as well.
        if (!string.Equals(AnlikParcasi(pp, gorunusId, anlik), onayKodu[7..], StringComparison.Ordinal))
            throw new AracHatasi(-32007, "Plan bu görünüş için değil ya da model plan çıkarıldıktan sonra değişti (kaydedildi ya da düzenlendi). Model değişmedi. renretec_olculendirme_plani'nı yeniden çalıştırın.");
    }

    /// <summary>Revit işlem adı: 'Renretec Olcu &lt;görünüş adı&gt;'. Kontrol karakterleri boşluğa çevrilir,
    /// ad boşsa '#kimlik' kullanılır, 80 karakteri aşan kısım '…' ile kırpılır.</summary>
    /// <exception cref="System.InvalidOperationException">üretilen ad kurala uymuyorsa.</exception>
    public static string IslemAdi(string? gorunusAdi, long gorunusId)
    {
        var ad = new StringBuilder();
        // A null name is treated as empty. Each control character, including CR and LF, becomes a
        // space, so the name can never break the no-line-break part of IslemAdiKurali.
        foreach (var c in gorunusAdi ?? "")
            ad.Append(char.IsControl(c) ? ' ' : c);
        // Runs of two or more spaces collapse to one, and the ends are trimmed. For example,
        // "Kat\t\t1 " becomes "Kat  1 " and then "Kat 1".
        var temiz = Regex.Replace(ad.ToString(), @" {2,}", " ").Trim();
        // An empty or all-control name falls back to the id. For example, id 12345 gives "Renretec
        // Olcu #12345".
        if (temiz.Length == 0) temiz = "#" + gorunusId.ToString(Inv);
        // The "Olcu " prefix counts toward the 80-character limit, so at most 75 characters of the
        // view name survive without truncation.
        var tut = "Olcu " + temiz;
        if (tut.Length > 80)
        {
            // Keeping 79 characters and adding '…' gives 80 characters, the most IslemAdiKurali
            // allows after "Renretec ". If index 78 is a high surrogate, the cut moves back one so a
            // surrogate pair is never split, giving 79 characters.
            var kes = 79;
            if (char.IsHighSurrogate(tut[kes - 1])) kes--;
            tut = tut[..kes] + "…";
        }
        var iad = "Renretec " + tut;
        // This is a last check that the finished name fits the rule. A mismatch is treated as a
        // program error, not as bad input.
        if (!IslemAdiKurali.IsMatch(iad))
            throw new InvalidOperationException("islem adi kurala uymuyor: " + iad);
        return iad;
    }

    // ─────────────── plan şeması okuma ───────────────
    private static string? S(JsonNode? n) => n is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;
    /// <summary>
    /// Only a JSON number that BmJson.SayiMi reads as a finite double is accepted. Numeric strings,
    /// NaN or infinity raise -32602 with the field label `ne` in the message.
    /// </summary>
    private static double Sayi(JsonNode? n, string ne) =>
        n is JsonValue v && v.GetValueKind() == JsonValueKind.Number && BmJson.SayiMi(n, out double d) && double.IsFinite(d)
            ? d : throw new AracHatasi(-32602, $"plan: {ne} sayı olmalı.");
    /// <summary>
    /// Every element goes through Sayi, so one bad element rejects the whole plan and not just that
    /// entry.
    /// </summary>
    private static List<double> Sayilar(JsonNode? n, string ne) =>
        n is JsonArray a ? a.Select(x => Sayi(x, ne)).ToList() : throw new AracHatasi(-32602, $"plan: {ne} dizi olmalı.");
    public static JsonArray Zincirler(JsonObject plan)
    {
        // Plans with status GIRDI_HATA or KESIT stop here. Only a PLAN has chains that can be
        // written.
        if (S(plan["durum"]) != "PLAN") throw new AracHatasi(-32602, "plan.durum 'PLAN' olmalı (girdi hatalı planlar ve kesit planları yazılmaz).");
        return plan["zincirler"] as JsonArray ?? throw new AracHatasi(-32602, "plan.zincirler dizi olmalı.");
    }

    // ─────────────── ölçü çağrılarının kurulması ───────────────
    /// <summary>Plan zincirlerini yazılabilir ölçü çağrılarına ve gerekçeli yazılamayanlara ayırır.
    /// Eksen X/Y/H dışındaki zincirler ve desteklenmeyen referans türü ya da geçersiz eleman kimliği
    /// içeren zincirler atlanır.</summary>
    public static Ayrim Cagrilar(JsonObject plan)
    {
        var yazilabilir = new List<OlcuCagrisi>(); var atlanan = new List<(string, string)>();
        // This holds chain ids already seen, so a repeated id fails the whole plan instead of
        // producing two calls.
        var gormus = new HashSet<string>(StringComparer.Ordinal);
        foreach (var node in Zincirler(plan))
        {
            // Structural faults throw and abort the whole plan. An unsupported axis or reference
            // only skips that one chain, with a reason.
            if (node is not JsonObject z) throw new AracHatasi(-32602, "plan.zincirler ögeleri nesne olmalı.");
            var zid = S(z["id"]) ?? throw new AracHatasi(-32602, "plan: zincir id dize olmalı.");
            if (!gormus.Add(zid)) throw new AracHatasi(-32602, "plan: aynı zincir id iki kez: " + zid);
            var eksenA = S(z["eksen"]) ?? throw new AracHatasi(-32602, $"plan: {zid} eksen dize olmalı.");
            var refler = z["refs"] as JsonArray ?? throw new AracHatasi(-32602, $"plan: {zid} refs dizi olmalı.");
            var refs = refler.Select(r => S(r) ?? throw new AracHatasi(-32602, $"plan: {zid} refs dize olmalı.")).ToList();
            var koord = Sayilar(z["koord"], $"{zid} koord");
            var segman = Sayilar(z["segmentler"], $"{zid} segmentler");
            // The shape rules are checked before the axis, so even a Z chain that will be skipped
            // must be well formed. For example, 3 refs need 3 koord values and 2 segment lengths,
            // and a chain needs at least 2 refs.
            if (refs.Count < 2 || koord.Count != refs.Count || segman.Count != koord.Count - 1)
                throw new AracHatasi(-32602, $"plan: {zid} refs/koord/segmentler uzunlukları tutarsız.");
            if (eksenA != "X" && eksenA != "Y" && eksenA != "H")
            {
                // Z is reported as a section chain. Any other axis name is quoted back in the
                // reason.
                atlanan.Add((zid, eksenA == "Z" ? "kesit zinciri (eksen Z) bu sürümde yazılmaz" : "bilinmeyen eksen '" + eksenA + "'"));
                continue;
            }
            // 'hat' is the dimension line's offset along the normal. It is read only for chains
            // that can be written.
            var hat = Sayi(z["hat"], $"{zid} hat");
            double[] yon, normal;
            // For X, points run along x and are offset along y. For Y it is the other way round.
            // For H, the plan must give both vectors as exactly two numbers each.
            if (eksenA == "X") { yon = [1, 0]; normal = [0, 1]; }
            else if (eksenA == "Y") { yon = [0, 1]; normal = [1, 0]; }
            else
            {
                var yonH = Sayilar(z["yon"], $"{zid} yon"); var nrmH = Sayilar(z["normal"], $"{zid} normal");
                if (yonH.Count != 2 || nrmH.Count != 2)
                    throw new AracHatasi(-32602, $"plan: {zid} yon/normal iki sayı olmalı.");
                yon = yonH.ToArray(); normal = nrmH.ToArray();
            }

            string? neden = null;
            var okunacak = new List<OlcuRef>();
            // The loop stops at the first bad reference, and that reference's reason is recorded
            // for the chain.
            for (var i = 0; i < refs.Count && neden == null; i++)
            {
                // A reference is "element:type", split at the first colon. Without a colon the
                // type is "", which is not in Desteklenen and gets the generic "desteklenmeyen
                // referans türü ''" reason.
                var idx = refs[i].IndexOf(':');
                var el = idx < 0 ? refs[i] : refs[i][..idx];
                var tur = idx < 0 ? "" : refs[i][(idx + 1)..];
                // The type is checked before the element id. If both are bad, the type reason is
                // the one reported.
                if (!Desteklenen.ContainsKey(tur)) { neden = refs[i] + ": " + DesteklenmeyenNeden(tur); break; }
                // NumberStyles.None accepts digits only, so "+12", " 12" or "1e3" fail, and eid <
                // 1 rejects "0".
                if (!long.TryParse(el, NumberStyles.None, Inv, out var eid) || eid < 1)
                    { neden = (refs[i] + ": eleman kimliği Revit ElementId değil (plan 'girdi' ile üretilmiş olabilir)"); break; }
                okunacak.Add(new OlcuRef(eid, tur, koord[i]));
            }
            if (neden != null) { atlanan.Add((zid, neden)); continue; }
            // The line's end points lie 1 unit beyond the first and last coordinates. For example,
            // an X chain with koord [0, 3000] and hat 500 gets start (-1, 500) and end (3001, 500)
            // from HatNoktasi.
            yazilabilir.Add(new OlcuCagrisi(zid, eksenA, okunacak, yon, normal, hat, segman, HatNoktasi(koord[0] - 1, yon, normal, hat), HatNoktasi(koord[^1] + 1, yon, normal, hat)));
        }
        return new Ayrim(yazilabilir, atlanan);
    }
    /// <summary>
    /// This computes s·yon + hat·normal, which is a point at position s along the chain and offset
    /// by hat along the normal.
    /// </summary>
    private static double[] HatNoktasi(double s, double[] yon, double[] normal, double hat) =>
        [s * yon[0] + hat * normal[0], s * yon[1] + hat * normal[1]];

    /// <summary>Geri okuma doğrulaması: okunan segmentler planla aynı sırada ya da bütünüyle ters sırada
    /// tolerans içinde eşleşmeli, ölçü hattı konumu da tolerans içinde olmalı. Fark yoksa null döner.</summary>
    public static string? GeriOkumaFarki(OlcuCagrisi c, OlcuEkleSonucu s, double tol = GeriOkumaTol)
    {
        var pl = c.Segmentler; var rl = s.Segmentler;
        // The count check comes first, so both index forms below stay in range.
        if (rl.Count != pl.Count) return $"segment sayısı {rl.Count}, plan {pl.Count}";
        if (rl.Any(q => !double.IsFinite(q))) return "segment değeri okunamadı";
        var ayniSirada = pl.Select((x, i) => Math.Abs(x - rl[i]) <= tol).All(q => q);
        // A dimension whose segments Revit reports in reverse order still matches. For example,
        // plan [1000, 2000] against read-back [2000, 1000] passes through `ters`.
        var ters = pl.Select((x, i) => Math.Abs(x - rl[rl.Count - 1 - i]) <= tol).All(q => q);
        if (!ayniSirada && !ters)
        {
            // Since the same-order test failed, at least one index differs by more than tol, so
            // First always finds one. The message reports in plan order, not reverse order.
            var k = Enumerable.Range(0, pl.Count).First(i => Math.Abs(pl[i] - rl[i]) > tol);
            return $"segment {k}: {Mm(rl[k])} mm, plan {Mm(pl[k])} mm (tolerans ±{Mm(tol)} mm)";
        }
        // A missing or non-finite line position is reported before any comparison is made.
        if (s.Hat is not { } rh || !double.IsFinite(rh)) return "ölçü hattı konumu okunamadı";
        if (Math.Abs(rh - c.Hat) > tol) return $"hat {Mm(rh)} mm, plan {Mm(c.Hat)} mm (tolerans ±{Mm(tol)} mm)";
        return null;
    }
    /// <summary>
    /// Rounds to one decimal with invariant formatting, so 1234.56 becomes "1234.6".
    /// </summary>
    private static string Mm(double x) => Math.Round(x, 1).ToString("0.0", Inv);

    /// <summary>Mevcut ölçüler arasında aynı eksende, aynı elemanlara ve tolerans içinde aynı koordinatlara
    /// bağlı bir ölçü varsa onun kimliğini ('?' kimliksizse) döner; yalnız X/Y eksenleri için bakılır.</summary>
    public static string? AyniOlcu(JsonArray mevcut, OlcuCagrisi c, double tol = GeriOkumaTol)
    {
        // Chains on the H axis are never matched against existing dimensions, so they are always
        // treated as new.
        if (c.Eksen != "X" && c.Eksen != "Y") return null;
        foreach (var m in mevcut)
        {
            if (m is not JsonObject o || S(o["eksen"]) != c.Eksen) continue;
            if (o["refs"] is not JsonArray mr || o["koord"] is not JsonArray mk) continue;
            // Entries with another axis, missing arrays or a different reference count are skipped
            // without any message.
            if (mr.Count != c.Refs.Count || mk.Count != c.Refs.Count) continue;
            var ayni = true;
            for (var i = 0; i < c.Refs.Count && ayni; i++)
            {
                var rs = S(mr[i]) ?? ""; var j = rs.IndexOf(':');
                // Only the element part before the colon is compared, as invariant text, so
                // "12:dis" and "12:ic" both match element 12. Each coordinate must also be a
                // number within tol.
                ayni = (j < 0 ? rs : rs[..j]) == c.Refs[i].Eleman.ToString(Inv)
                    && BmJson.SayiMi(mk[i], out double kd) && Math.Abs(kd - c.Refs[i].Koord) <= tol;
            }
            // The first matching entry wins. An entry with no string id is reported as "?".
            if (ayni) return (S(o["id"]) ?? "?");
        }
        return null;
    }

    // ─────────────── rapor üretimi ───────────────
    private static int Say(JsonNode? n) => n is JsonArray a ? a.Count : 0;
    /// <summary>Bulgu ayrıntılarını seviyeye göre sayar ('uyarı 2, bilgi 1' gibi).</summary>
    private static string Seviyeler(JsonNode? detay)
    {
        var a = detay as JsonArray ?? [];
        // Missing levels count as "?". Groups are ordered by their raw key, so UYARI 2 and BILGI 1
        // come out as "bilgi 1, uyarı 2".
        return string.Join(", ", a.GroupBy(x => S(x?["seviye"]) ?? "?").OrderBy(x => x.Key, StringComparer.Ordinal)
            .Select(x => (x.Key == "UYARI" ? "uyarı" : x.Key == "BILGI" ? "bilgi" : x.Key.ToLowerInvariant()) + " " + x.Count()));
    }
    public static string PlanOzeti(JsonObject c, string gorunusMetni, Ayrim? ayrim)
    {
        var durum = S(c["durum"]) ?? "?";
        // An input-error plan returns early with its error list and no chain statistics.
        if (durum == "GIRDI_HATA")
        {
            var h = (c["hatalar"] as JsonArray ?? []).Select(x => S(x) ?? "?").ToList();
            // At most 10 errors are listed. For example, 12 errors show the first 10 followed by
            // ", …", while the count in brackets is still 12.
            return $"{gorunusMetni}: plan ÜRETİLMEDİ, girdi hatası ({h.Count}): {string.Join(", ", h.Take(10))}{(h.Count > 10 ? ", …" : "")}. Model değişmedi.";
        }
        var zinc = (c["zincirler"] as JsonArray ?? []).OfType<JsonObject>().ToList();
        // Chains are grouped by the kind from ZincirTuru and ordered by name, for example "dış 4,
        // iç/yerel 2".
        var eksenParcasi = string.Join(", ", zinc.GroupBy(z => ZincirTuru(S(z["id"]) ?? "", S(z["eksen"]) ?? ""))
            .OrderBy(g => g.Key, StringComparer.Ordinal).Select(g => g.Key + " " + g.Count()));
        var segman = zinc.Sum(z => Say(z["segmentler"]));
        var sb = new StringBuilder();
        sb.Append($"{gorunusMetni}: ");
        if (durum == "KESIT") sb.Append("kesit/görünüş planı, ");
        if (c["kural"] is JsonObject k && S(k["evre"]) is { } ev) sb.Append($"evre {ev}, ");
        sb.Append($"{zinc.Count} ölçü zinciri, {segman} segment");
        if (eksenParcasi.Length > 0) sb.Append($" ({eksenParcasi})");
        sb.Append($".");
        var dusen = Say(c["dusen"]);
        if (dusen > 0)
        {
            // Each dropped entry's reason is the text after its last colon. TEKRAR and KARSI_CEPHE
            // get readable names, and any other reason is lower-cased.
            var dusmeNedenleri = (c["dusen"] as JsonArray ?? []).Select(x =>
                ((S(x) ?? "").Split(':')).Last()).GroupBy(x => x, StringComparer.Ordinal)
                .OrderBy(x => x.Key, StringComparer.Ordinal)
                .Select(x => (x.Key == "TEKRAR" ? "tekrar" : x.Key == "KARSI_CEPHE" ? "karşı cephe" : x.Key.ToLowerInvariant()) + " " + x.Count());
            sb.Append($" Gereksiz bulunup düşen aday: {dusen} ({string.Join(", ", dusmeNedenleri)}).");
        }
        var bulgu = Say(c["bulgular"]);
        sb.Append($" Bulgu: {bulgu}");
        // The level breakdown is shown only when there are findings and the detail array exists.
        if (bulgu > 0 && c["bulguDetay"] is JsonArray) sb.Append($" ({Seviyeler(c["bulguDetay"])})");
        sb.Append('.');
        var kotSayisi = Say(c["kotlar"]); var ozelOlcuSayisi = Say(c["ozelOlculer"]); var kolonEtiketSayisi = Say(c["kolonEtiketleri"]); var merdivenEtiketSayisi = Say(c["merdivenEtiketleri"]);
        // Items that are not written to the model are mentioned only when at least one exists.
        if (kotSayisi + ozelOlcuSayisi + kolonEtiketSayisi + merdivenEtiketSayisi > 0)
            sb.Append($" Ayrıca önerilen: kot {kotSayisi}, yarıçap/yay ölçüsü {ozelOlcuSayisi}, kolon etiketi {kolonEtiketSayisi}, merdiven etiketi {merdivenEtiketSayisi} (bu sürümde modele yazılmaz).");
        // Without an Ayrim, for example when no writing was attempted, the writeable count is left
        // out.
        if (ayrim != null)
            sb.Append($" Modele yazılabilir zincir: {ayrim.Yazilabilir.Count}/{zinc.Count}{(ayrim.Yazilamaz.Count > 0 ? $" (yazılamayan {ayrim.Yazilamaz.Count}, nedenleri 'yazim.yazilamaz'da)." : ".")}");
        return sb.ToString();
    }
    /// <summary>
    /// Z gives "kesit", an id starting with "H-" gives "hizalı", and an id whose first character is
    /// G, B, K or D followed by a digit gives "dış". So "G1" is "dış", while "A1" and "G" are
    /// "iç/yerel".
    /// </summary>
    private static string ZincirTuru(string id, string eksen) =>
        eksen == "Z" ? "kesit" : id.StartsWith("H-", StringComparison.Ordinal) ? "hizalı" : (id.Length >= 2 && "GBKD".Contains(id[0]) && char.IsDigit(id[1]) ? "dış" : "iç/yerel");

    public static string GorunusMetni(string? ad, JsonNode? olcek)
    {
        // A scale of 100 prints as "1:100" and 50.5 as "1:50.5". A missing or non-numeric scale
        // prints as "ölçek ?".
        var ol = BmJson.SayiMi(olcek, out double d) ? "1:" + d.ToString("0.##", Inv) : "ölçek ?";
        // A null or empty name means the plan came from direct input, not from a view.
        return (ad is { Length: > 0 } ? "Görünüş '" + ad + "'" : "Verilen girdi") + " (" + ol + ")";
    }

    public static string DenetimOzeti(JsonObject c, string gorunusMetni, int olcuSayisi)
    {
        var bul = (c["bulgular"] as JsonArray ?? []).Select(x => S(x) ?? "?").ToList();
        if (bul.Count == 0) return $"{gorunusMetni}: {olcuSayisi} ölçü denetlendi (O01–O09), bulgu yok.";
        // Findings are grouped by the code before the first colon and counted, for example "O03
        // ×2, O07 ×1".
        var grp = string.Join(", ", bul.Select(x => x.Split(':')[0]).GroupBy(x => x, StringComparer.Ordinal)
            .OrderBy(x => x.Key, StringComparer.Ordinal).Select(x => x.Key + " ×" + x.Count()));
        return $"{gorunusMetni}: {olcuSayisi} ölçü denetlendi (O01–O09), {bul.Count} bulgu ({Seviyeler(c["bulguDetay"])}): {grp}.";
    }

    /* ─────────────── emirin gövdesi ───────────────*/
    public static long? GorunusParam(JsonObject p, bool zorunlu)
    {
        // A missing key and an explicit JSON null both count as absent.
        if (p["gorunusId"] == null)
        {
            if (zorunlu) throw new AracHatasi(-32602, "gorunusId zorunlu (renretec_olculendirme_plani yanıtındaki gorunus.id).");
            return null;
        }
        return Kimlik(p["gorunusId"], "gorunusId");
    }
    public static long Kimlik(JsonNode? n, string ad)
    {
        // Only a JSON number that is a whole value between 1 and 2^53−1 passes. 2^53−1 is the
        // largest integer a double holds exactly, so the cast below loses nothing.
        if (!(n is JsonValue v && v.GetValueKind() == JsonValueKind.Number && BmJson.SayiMi(n, out double d) && d == Math.Floor(d) && d >= 1 && d <= 9007199254740991))
            throw new AracHatasi(-32602, ad + " pozitif tam sayı (ElementId değeri) olmalı.");
        return (long)d;
    }

    public static JsonObject? Ayar(JsonObject p)
    {
        if (p["ayar"] == null) return null;
        if (p["ayar"] is not JsonObject raw) throw new AracHatasi(-32602, "ayar nesne olmalı.");
        // The keys of the default settings define which keys are allowed. Any unknown key fails,
        // and the error lists all known keys.
        var bilinen = OlcuAyar.Varsayilan();
        var bilinmeyen = raw.Select(kv => kv.Key).Where(k => !bilinen.ContainsKey(k)).ToList();
        if (bilinmeyen.Count > 0) throw new AracHatasi(-32602,
            "ayar: bilinmeyen anahtar(lar): " + string.Join(", ", bilinmeyen) + ". Bilinenler: " + string.Join(", ", bilinen.Select(kv => kv.Key)) + ".");
        // A deep copy is returned, so later changes do not reach the request object.
        return (JsonObject)raw.DeepClone();
    }
    public static string? Evre(JsonObject p)
    {
        if (p["evre"] == null) return null;
        var e = S(p["evre"]);
        // A non-string or an unlisted value fails, and the error lists all values from Evreler.
        if (e == null || !Evreler.Contains(e))
            throw new AracHatasi(-32602, "evre şunlardan biri olmalı: " + string.Join(", ", Evreler) + " (verilmezse ölçekten türetilir).");
        return e;
    }
    public static bool Bool(JsonObject p, string ad, bool varsayilan)
    {
        if (p[ad] == null) return varsayilan;
        // A missing or null value gives the default. Any other value that cannot be read as a bool
        // throws.
        if (p[ad] is JsonValue v && v.TryGetValue<bool>(out var b)) return b;
        throw new AracHatasi(-32602, ad + " true ya da false olmalı.");
    }
    /// <summary>'girdi' parametresini okur: nesne olmalı, 'birlikteOlmaz' parametreleriyle birlikte verilemez,
    /// 'islem' verilmezse ilk izinli işlem kabul edilir. Kopyasını döner.</summary>
    public static JsonObject? Girdi(JsonObject p, IReadOnlyCollection<string> islemler, params string[] birlikteOlmaz)
    {
        if (p["girdi"] == null) return null;
        if (p["girdi"] is not JsonObject g) throw new AracHatasi(-32602, "girdi nesne olmalı (tasarım §1 girdisi).");
        // Every listed parameter present next to 'girdi' is reported together, not just the first
        // one.
        var cakisan = birlikteOlmaz.Where(k => p[k] != null).ToList();
        if (cakisan.Count > 0) throw new AracHatasi(-32602, "girdi ile birlikte verilmez: " + string.Join(", ", cakisan) +
            " (ayarları girdi.ayar içine koyun).");
        // Without 'islem', the first allowed operation is used, so the collection must not be
        // empty. A non-string 'islem' becomes "" and then fails the check below.
        var islem = g["islem"] != null ? (S(g["islem"]) ?? "") : islemler.First();
        if (!islemler.Contains(islem)) throw new AracHatasi(-32602, "girdi.islem bu araçta şunlardan biri olmalı: " + string.Join(", ", islemler) + " (verilmezse " + islemler.First() + ").");
        return (JsonObject)g.DeepClone();
    }
    public static JsonObject Kos(JsonObject g)
    {
        // The planner gets its own copy. Any failure other than AracHatasi or cancellation becomes
        // a -32602 error that includes the exception type and message, while cancellation passes
        // through unchanged.
        try { return Olculendirme.Kos((JsonObject)g.DeepClone()); }
        catch (Exception e) when (e is not AracHatasi and not OperationCanceledException)
        { throw new AracHatasi(-32602, "Girdi işlenemedi (tasarım §1 biçimine uymuyor): " + e.GetType().Name + ": " + e.Message); }
    }

    /// <summary>
    /// Wraps each string as a JSON value, in input order.
    /// </summary>
    public static JsonArray DiziS(IEnumerable<string> x) => new(x.Select(s => (JsonNode?)JsonValue.Create(s)).ToArray());
    public static JsonArray DiziD(IEnumerable<double> x) => new(x.Select(s => (JsonNode?)JsonValue.Create(s)).ToArray());

    /// <summary>Yanıttaki 'yazim' bölümü: yazılabilir zincirler, gerekçeli yazılamayanlar ve bu sürümde
    /// yazılmayan öneri sayıları.</summary>
    public static JsonObject Yazim(JsonObject plan, Ayrim? a) =>
        new JsonObject
        {
            ["yazilabilir"] = DiziS(a?.Yazilabilir.Select(c => c.Zincir) ?? Array.Empty<string>()),
            ["yazilamaz"] = new JsonArray((a?.Yazilamaz ?? new List<(string Zincir, string Neden)>()).Select(x => (JsonNode?)
                new JsonObject { ["zincir"] = x.Zincir, ["neden"] = x.Neden }).ToArray()),
            ["yazilmayanDiger"] = new JsonObject
            {
                ["kot"] = Say(plan["kotlar"]),
                ["ozelOlcu"] = Say(plan["ozelOlculer"]),
                ["kolonEtiketi"] = Say(plan["kolonEtiketleri"]),
                ["merdivenEtiketi"] = Say(plan["merdivenEtiketleri"]),
                ["not"] = "Kot (NewSpotElevation), yarıçap/yay (RadialDimension/ArcLengthDimension) ve etiketler bu sürümde yazılmaz; yalnız doğrusal zincirler (NewDimension).",
            },
        };

    /// <summary>
    /// Writeable calls and skipped (chain id, reason) pairs, each kept in the plan's chain order.
    /// </summary>
    public sealed record Ayrim(List<OlcuCagrisi> Yazilabilir, List<(string Zincir, string Neden)> Yazilamaz);
}
