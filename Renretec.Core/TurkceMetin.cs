using System.Text;

namespace Renretec.Core;

/// <summary>
/// Turkce karakterli alan (parametre, degisken, kategori, tesisat) adlarini kolon/ad eslemesinde
/// karsilastirir. Ordinal karsilastirma "tesisat" kolonunu "Tesisat" parametresiyle bulamaz
/// (I/İ, ı/i farkli kod noktalari). Burada
/// (a) tek bicim (NFC), (b) noktalı-noktasiz i'nin birlesmesi, (c) TR buyuk-kucuk harfin ayrimi
/// ve ASCII karsiliklarina akmasi saglanir.
/// </summary>
public static class TurkceMetin
{
    /// <summary>Ordinal-benzeri karsilastirici: karsilastirmadan once <see cref="Katla"/> uygulaniyor.</summary>
    public static readonly StringComparer Karsilastirici = new KatlaKarsilastirici();

    /// <summary>Katlanmis bicimde esitlik (ordinal katlamadan sonra).</summary>
    public static bool Esit(string? a, string? b)
        => a is not null && b is not null ? Katla(a) == Katla(b) : a is null && b is null;

    /// <summary>Katlanmis bicimde onekle baslama (<c>level</c> oneki ile <c>Level 1</c> uyusur).</summary>
    public static bool IleBaslar(string metin, string onek)
        => Katla(metin).StartsWith(Katla(onek), StringComparison.Ordinal);

    /// <summary>
    /// Kolon esleme anahtari: NFC + noktalı-noktasiz i birlestirici + TR harflerin ASCII karsiliklari +
    /// diger her karaktere <see cref="char.ToLowerInvariant"/> (Ordinal'la karsilastirma icin sart:
    /// Ordinal buyuk-kucuk harfe duyarli). Lookup/compare icin; gosterilecek metni bozmaz.
    /// </summary>
    public static string Katla(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var nfc = s.Normalize(NormalizationForm.FormC);
        var b = new StringBuilder(nfc.Length);
        foreach (var c in nfc)
        {
            switch (c)
            {
                case '̇':        // combining dot above, NFC'de tek basina kalabilir; dusur
                    break;
                case 'I' or 'İ' or 'ı':
                    b.Append('i');
                    break;
                case 'Ş' or 'ş':
                    b.Append('s');
                    break;
                case 'Ğ' or 'ğ':
                    b.Append('g');
                    break;
                case 'Ü' or 'ü':
                    b.Append('u');
                    break;
                case 'Ö' or 'ö':
                    b.Append('o');
                    break;
                case 'Ç' or 'ç':
                    b.Append('c');
                    break;
                case 'Â' or 'â':
                    b.Append('a');
                    break;
                default:
                    // Invariant lowering keeps the result independent of the current culture.
                    // Ordinal comparison is case-sensitive, so without it "Level" would not match
                    // "level".
                    b.Append(char.ToLowerInvariant(c));
                    break;
            }
        }
        return b.ToString();
    }

    private sealed class KatlaKarsilastirici : StringComparer
    {
        /// <summary>
        /// Null keys stay null, so ordinal comparison puts them before any string, including the
        /// empty string.
        /// </summary>
        public override int Compare(string? x, string? y)
            => string.CompareOrdinal(x is null ? null : Katla(x), y is null ? null : Katla(y));
        public override bool Equals(string? x, string? y) => Esit(x, y);
        /// <summary>
        /// The hash uses the same folded form as Equals. Keys that are equal after folding must
        /// fall into the same hash bucket in dictionaries and sets.
        /// </summary>
        public override int GetHashCode(string obj) => Katla(obj).GetHashCode(StringComparison.Ordinal);
    }
}
