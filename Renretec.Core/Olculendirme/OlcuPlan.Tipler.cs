/*
 * Holds the shared helpers and small data types behind OlcuPlan. The helpers build the input-error
 * result, test whether a node is hidden, and turn numbers into integer text. Fixed tables set the
 * side order and the group ranks. Records and classes carry rules, outer-shell results, nodes,
 * offset edges and pieces. SiraliSozluk keeps values in first-insertion order so that reads come
 * out in a stable order.
 */
using System.Numerics;
using System.Text.Json.Nodes;

namespace Renretec.Core.Olculendirme;

public static partial class OlcuPlan
{
    /// <summary>
    /// Sets only Cikti, with the status "GIRDI_HATA" and the error list.
    /// </summary>
    static PlanSonucu Hata(List<string> h) => new()
    {
        Cikti = new JsonObject { ["durum"] = "GIRDI_HATA", ["hatalar"] = OlcuPy.Dizi(h) },
    };

    /// <summary>
    /// Hidden only when OlcuPy.Var reports the key and its value is the JSON false literal; true,
    /// null, the string "false" or an object all count as visible.
    /// </summary>
    internal static bool GizliMi(JsonObject o) => OlcuPy.Var(o, "gorunur") && o["gorunur"] is JsonValue v
        && v.GetValueKind() == System.Text.Json.JsonValueKind.False;

    /// <summary>
    /// Truncates toward zero first, so -2.7 gives "-2". BigInteger avoids the overflow of long, but
    /// NaN or infinity makes its constructor throw.
    /// </summary>
    static string TamMetin(JsonNode? n) => new BigInteger(Math.Truncate(OlcuPy.F(n)))
        .ToString(System.Globalization.CultureInfo.InvariantCulture);

    static readonly string[] TarafSira = { "G", "B", "K", "D" };
    static readonly string[] YerelHacim = { "saft", "asansor" };

    /// <summary>İÇERİK tipi grup sırası: dış/H/YR/I/L/AV/IA/KK/KE/MG/ON.</summary>
    static readonly Dictionary<string, int> Grup = new()
    {
        ["dis"] = 0, ["H"] = 1, ["YR"] = 2, ["I"] = 3, ["L"] = 4,
        ["AV"] = 5, ["IA"] = 6, ["KK"] = 7, ["KE"] = 8, ["MG"] = 9, ["ON"] = 10,
    };

    /// <summary>
    /// Equal values keep their order; (5, 2) gives (2, 5).
    /// </summary>
    internal static (double, double) SiraliCift(double a, double b) => b < a ? (b, a) : (a, b);

    public sealed record Kural(List<int> Dis, string Ic, bool IcAciklik, string Kot, string Evre)
    {
        /// <summary>
        /// Kabul tablosu: duvar kimliğine göre. Evre tablosu (Tablo) doldurmaz; yalnız "U" tarafı
        /// okur, TarafSira'da "U" olmadığından boş kalır.
        /// </summary>
        public Dictionary<string, string> Kabulde { get; } = new(StringComparer.Ordinal);

        /// <summary>
        /// Kabulde is not written.
        /// </summary>
        public JsonObject Json() => new()
        {
            ["dis"] = new JsonArray(Dis.Select(x => (JsonNode?)JsonValue.Create(x)).ToArray()),
            ["ic"] = Ic,
            ["icAciklik"] = IcAciklik,
            ["kot"] = Kot,
            ["evre"] = Evre,
        };
    }

    private sealed record DisKabukSonuc(List<Kenar> Kenarlar, List<string> Hata, List<List<Kenar>> Avlular);

    private sealed class Dugum { public N2 P = default!; public List<(Duvar W, char Durum)> L = new(); }

    private sealed class OfsetliKenar
    {
        public Duvar Duvar = default!;
        public double Ofset;
        public N2 Yon = default!;
        public N2 Nokta = default!;
        public N2 Bas = default!;
        public N2 Son = default!;
        public (N2, double)? Yay;
        public string Ek = "";
    }

    private sealed record Parca(double A0, double A1, double V, Kenar K, bool Eg);

    /// <summary>İlk ekleme sırasındaki anahtar sırası korunur: üzerine yazmada
    /// POZİSYON DEĞİŞMEZ. Tüm okumalar bu sırayla.</summary>
    private sealed class SiraliSozluk<TK, TV> where TK : notnull
    {
        public readonly List<TK> Anahtarlar = new();
        public readonly Dictionary<TK, TV> D = new();

        public void Koy(TK k, TV v)
        {
            // Only a new key is appended, so an overwrite keeps its old position. Nothing is ever
            // removed from the key list.
            if (!D.ContainsKey(k)) Anahtarlar.Add(k);
            D[k] = v;
        }

        public IEnumerable<(TK K, TV V)> Ogeler() => Anahtarlar.Select(k => (k, D[k]));
    }
}
