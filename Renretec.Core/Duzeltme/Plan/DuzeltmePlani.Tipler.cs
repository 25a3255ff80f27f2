/*
 * Declares the nested helper types that the partial DuzeltmePlani class uses to carry working
 * state and results. The keyed collections either pair a dictionary with a separate order list or
 * create entries on first access, so callers can append without existence checks and later
 * enumerate keys in first-insertion order. Baglam collects side effects such as created items,
 * warnings and removed ids, and receives uid generation as a delegate.
 */
using System.Text.Json.Nodes;
namespace Renretec.Core.Duzeltme.Plan;
public sealed partial class DuzeltmePlani
{
    private sealed class Acik
    {
        /// <summary>
        /// The required members must all be set in the object initializer; only Rapor is optional
        /// and may stay null.
        /// </summary>
        public required List<int> Gl; public required List<Oge> Oge; public required Duzlem D;
        public required JsonObject H; public required JsonObject B; public required string Host;
        public required JsonArray Notlar;
        public required bool Muh, Yng, Kisim;
        public string? Rapor;
    }

    public sealed record Kural(string Id, string Kosul, string Seviye, string Madde, string Islem, double? Deger, string Birim);

    // ----------------------------------------------------- ALAN HARİTASI
    /// <summary>uid → o uid'e ait alanlar.</summary>
    public sealed class AlanHaritasi
    {
        public readonly List<string> Sira = new();
        public readonly Dictionary<string, List<string>> Harita = new();
        public List<string> Al(string uid)
        {
            // An unknown uid gets an empty list that is stored and recorded in Sira once, so later
            // calls return that same list for in-place appends.
            if (!Harita.TryGetValue(uid, out var l)) { l = new(); Harita[uid] = l; Sira.Add(uid); }
            return l;
        }
        /// <summary>
        /// Replacing keeps the first position: Koy("a",x), Koy("b",y), Koy("a",z) leaves Sira as
        /// [a,b] with Harita["a"] = z.
        /// </summary>
        public void Koy(string uid, List<string> l) { if (!Harita.ContainsKey(uid)) Sira.Add(uid); Harita[uid] = l; }
    }

    /// <summary>Yan etkilerin taşındığı bağlam. Core'a sadece uid üreten bir
    /// işlev verilir.</summary>
    public sealed class Baglam
    {
        public required Func<DzModel, string, int, string> UidVer;
        public readonly List<string> OlusturulanSira = new();
        public readonly Dictionary<string, List<string>> Olusturulan = new();
        public readonly List<JsonObject> Uyarilar = new();
        public readonly List<string> Silinen = new();
        /// <summary>
        /// Same first-seen ordering rule as AlanHaritasi.Koy.
        /// </summary>
        public void Olustu(string gecici, List<string> l) { if (!Olusturulan.ContainsKey(gecici)) OlusturulanSira.Add(gecici); Olusturulan[gecici] = l; }
        /// <summary>
        /// Lazy: the lists are flattened only when enumerated, in first-creation order of their
        /// temporary keys.
        /// </summary>
        public IEnumerable<string> TumOlusan() => OlusturulanSira.SelectMany(g => Olusturulan[g]);
        /// <summary>
        /// The default generator ignores the string and int arguments and passes only the model to
        /// YeniUid.
        /// </summary>
        public static Baglam Yeni() => new() { UidVer = (Mx, g, i) => YeniUid(Mx) };
    }

    public sealed record Sayim(string PlanId, double Islem, double YeniEleman, double Etiket);

    public sealed class Ayrilan
    {
        public readonly Dictionary<string, HashSet<string>> Mark = new();
        /// <summary>'bosluk uid' → merkez etiketinden [cx,cy,cz,sy,sz]</summary>
        public readonly Dictionary<string, List<double[]>> Etiket = new();
        /// <summary>
        /// Both accessors create and store an empty collection on a missing key before returning
        /// it.
        /// </summary>
        public HashSet<string> MarkAl(string kat) { if (!Mark.TryGetValue(kat, out var s)) Mark[kat] = s = new(); return s; }
        public List<double[]> EtiketAl(string v) { if (!Etiket.TryGetValue(v, out var l)) Etiket[v] = l = new(); return l; }
    }
}
