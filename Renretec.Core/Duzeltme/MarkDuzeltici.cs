namespace Renretec.Core.Duzeltme;

using Renretec.Core.Duzeltme.Plan;

/// <summary>Bir Mark degisimi: kimlik, kategori, eski → yeni. Neden: denetim raporu.</summary>
public sealed record MarkDegisimi(long Id, string Kategori, string EskiMark, string YeniMark, string Neden);

/// <summary>
/// mark_duzeltme.py §7.2-7.3 — deterministik Mark planlayicilari (yalniz onizleme; RAPOR §2): yinelenen
/// grup = en kucuk ElementId korunur, digerleri `<Mark>-2`,... (dolu cakisirsa sonra); bos = kategoride
/// mevcutlarla cakismayan `<ON>n` (on 20 karakterle sinirli). Kategori bazinda; baska kategoriye dokunmaz.
/// Cikti siralama-kararlidir.
/// </summary>
public static class MarkDuzeltici
{
    /// <summary>On ek uzunlugunun ust siniri.</summary>
    public const int EnCokOnEk = 20;

    /// <summary>Yinelenen Mark plani: her (kategori, mark) grubunda en kucuk kimlik korunur.</summary>
    public static IReadOnlyList<MarkDegisimi> TekrarPlani(IEnumerable<(long Id, string Kategori, string Mark)> elemanlar)
    {
        // The input is materialised once so the used-label sets and the grouping both read the
        // same snapshot of the sequence.
        var liste = elemanlar.ToList();
        var kullanilan = Kullanilan(liste);
        var sonuc = new List<MarkDegisimi>();
        // Groups are keyed on the trimmed Mark, so "A1" and " A1 " count as duplicates; ordinal
        // ordering of category then Mark keeps the plan order the same across runs.
        var gruplar = liste
            .Where(e => !string.IsNullOrWhiteSpace(e.Mark))
            .GroupBy(e => (e.Kategori, e.Mark.Trim()))
            .Where(g => g.Count() > 1)
            .OrderBy(g => g.Key.Item1, StringComparer.Ordinal).ThenBy(g => g.Key.Item2, StringComparer.Ordinal);
        foreach (var grup in gruplar)
        {
            // Ordering by Id makes the smallest Id the survivor; the rest are renamed in ascending
            // Id order.
            var siralanmis = grup.OrderBy(e => e.Id).ToList();
            var kullan = kullanilan[grup.Key.Item1];
            // Suffixes start at 2, so the kept element reads as the first of the series: A1, A1-2,
            // A1-3.
            var sira = 2;
            foreach (var eleman in siralanmis.Skip(1))
            {
                string aday;
                // The loop skips any label already in the category, including ones assigned
                // earlier in this plan; with A1-2 taken, the next duplicate of A1 becomes A1-3.
                do { aday = $"{grup.Key.Item2}-{sira++}"; } while (kullan.Contains(aday));
                // Recording the new label here stops a later group or element in the same category
                // from landing on it.
                kullan.Add(aday);
                sonuc.Add(new MarkDegisimi(eleman.Id, eleman.Kategori, eleman.Mark, aday,
                    $"'{grup.Key.Item2}' bu kategoride {siralanmis.Count} kez; en kucuk kimlik ({siralanmis[0].Id}) korunur."));
            }
        }
        return sonuc;
    }

    /// <summary>Bos Mark plani: dolu elemanlarin kullandigi etiketler kategori bazinda ayrilir; bosa
    /// <paramref name="onEk"/>+n atanir (n artar, cakismayana kadar).</summary>
    /// <exception cref="ArgumentException">onEk bos ya da 20 karakterden uzun.</exception>
    public static IReadOnlyList<MarkDegisimi> BosPlani(IEnumerable<(long Id, string Kategori, string Mark)> elemanlar, string onEk)
    {
        // The prefix must have non-whitespace content and at most 20 characters; the check runs
        // before any input is read.
        if (string.IsNullOrWhiteSpace(onEk) || onEk.Length > EnCokOnEk)
        {
            throw new ArgumentException("onEk 1-" + EnCokOnEk + " karakter olmali.", nameof(onEk));
        }
        var liste = elemanlar.ToList();
        var kullanilan = Kullanilan(liste);
        var sonuc = new List<MarkDegisimi>();
        var gruplar = liste
            .Where(e => string.IsNullOrWhiteSpace(e.Mark))
            .GroupBy(e => e.Kategori)
            .OrderBy(g => g.Key, StringComparer.Ordinal);
        foreach (var grup in gruplar)
        {
            // Every category in the input has a set from Kullanilan, so this lookup cannot miss
            // for a category that has blank elements.
            var kullan = kullanilan[grup.Key];
            // Numbering starts at 1 for each category; with prefix "P" and P1 already used, the
            // first blank element gets P2.
            var sira = 1;
            // Blank Marks are filled in ascending Id order, so the same input yields the same
            // assignment.
            foreach (var eleman in grup.OrderBy(e => e.Id))
            {
                string aday;
                do { aday = onEk + sira++; } while (kullan.Contains(aday));
                kullan.Add(aday);
                sonuc.Add(new MarkDegisimi(eleman.Id, eleman.Kategori, eleman.Mark, aday,
                    "Mark bos."));
            }
        }
        return sonuc;
    }

    /// <summary>Her kategoride kullanilan Mark etiketleri (bos olanlar disarida); yeni
    /// atananlar da buraya eklenir ki iki eleman ayni etikete dusmesin.</summary>
    private static Dictionary<string, HashSet<string>> Kullanilan(List<(long Id, string Kategori, string Mark)> liste)
    {
        var sozluk = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        foreach (var eleman in liste)
        {
            // A set is created for every category, even one whose elements all have blank Marks,
            // so later lookups by category always find an entry.
            if (!sozluk.TryGetValue(eleman.Kategori, out var kume))
            {
                sozluk[eleman.Kategori] = kume = new HashSet<string>(StringComparer.Ordinal);
            }
            // Blank or whitespace Marks are not reserved; stored labels are trimmed to match the
            // trimmed grouping key.
            if (!string.IsNullOrWhiteSpace(eleman.Mark))
            {
                kume.Add(eleman.Mark.Trim());
            }
        }
        return sozluk;
    }
}
