using System.Text.Json.Nodes;

namespace Renretec.Core.Duzeltme.Plan;

/// <summary>Reçetelerin ortak küçük yardımcıları: kot/seviye, not tekilliği, kopya ağırlıkları.</summary>
public sealed partial class DuzeltmePlani
{
    /// <summary>Aday numarasının dayanağı: yerleşim projeksiyondan mı, model geometrisinden mi.</summary>
    static class Dayanak
    {
        public const int PROJEKSIYON = 1;
        public const int MODEL = 2;
    }

    public sealed partial class Duzlem
    {
        /// <summary>
        /// Taban kotu: duvarda alt kot, döşeme/tavanda üst kot − kalınlık.
        /// </summary>
        public double TabanK => Tur == "DUVAR" ? Sinir[1] : UstKot - T;
    }

    /// <summary>d09_esik: tolerans üstündeki girme giriş sayılır.</summary>
    sealed class GirmeEsigi
    {
        public double Tolerans;
        public JsonNode Giriyor(JsonNode girme) => DzPy.D(girme) > Tolerans;
    }

    /// <summary>Birleşim-bul: ata dizisi, kök → grup üyeleri.</summary>
    sealed class BirlesimBul
    {
        public int[] Ata;
        public Dictionary<int, List<int>> Gruplar;
        public int KokBul(int i) => Ata[i] == i ? i : Ata[i] = KokBul(Ata[i]);
        public List<int> GrupUyeleri(int kok) => Gruplar[kok];
    }

    /// <summary>Şaft açıkları aşağıdan yukarı (taban kotu), eşitlikte host uid'i.</summary>
    static (double, string) AcikSirasi(DzModel M, Acik a) => (AltKot(M, a), a.Host);

    static bool YeniNot(JsonArray notlar, JsonNode not) => !notlar.Any(n => DzPy.Esit(n, not));

    static bool YeniGecen(List<string> gecenler, string uid) => !gecenler.Contains(uid);

    static double AltKot(DzModel M, Acik a) => a.D.TabanK;

    static double UstKot(DzModel M, Acik a) => a.D.Tur == "DUVAR" ? a.D.Sinir[3] : a.D.UstKot;

    /// <summary>Kotu verilen kotta ya da altında kalan en üst seviye (sıralı listede); yoksa null.</summary>
    static JsonObject? SeviyeBul(List<JsonObject> seviyeler, double kot)
        => seviyeler.LastOrDefault(s => DzPy.D(s["kot"]) <= kot + 1e-9);

    /// <summary>Alt seviyenin üstünde ve şaft üstüne erişen seviye.</summary>
    static bool UstSeviyeAdayi(JsonObject s, JsonObject altS, double ustK)
        => DzPy.D(s["kot"]) > DzPy.D(altS["kot"]) && DzPy.D(s["kot"]) >= ustK - 1e-9;

    static bool Tasiyici(DzModel M, string host) => DzPy.T(DzPy.G(M.ElVeyaNull(host), "tasiyici"));

    static JsonNode KoseNoktasi((double X, double Y) p) => DzPy.Dizi(p.X, p.Y);

    /// <summary>Yanlış yerleşen elemanı normal boyunca girme kadar yüze taşıyan bileşen.</summary>
    static double TasimaBileseni(double[] normal, double girme, int i) => DzPy.Y1(normal[i] * girme);

    /// <summary>Taşı'nın yanında seçenek olarak sunulan boşluk.</summary>
    static JsonObject BoslukSecenegi(JsonObject bos)
    {
        bos["gerekce"] = "seçenek: eleman doğası gereği giriyorsa taşımak yerine boşluk açılır; seçim kullanıcının";
        return bos;
    }

    /// <summary>Elemanı hedefleyen etiketler (sıralı).</summary>
    static List<string> UygulananEtiketler(DzModel M, string uid)
        => DzPy.Sirali(M.E.Where(kv => DzPy.S(kv.Value["etiketHedef"]) == uid).Select(kv => kv.Key));

    /// <summary>Elemanın barındırdığı (host'u olduğu) elemanlar (sıralı).</summary>
    static List<string> BarindirilanElemanlar(DzModel M, string uid)
        => DzPy.Sirali(M.E.Where(kv => DzPy.S(DzPy.G(kv.Value["iliski"], "host")) == uid).Select(kv => kv.Key));

    /// <summary>Dolu (boş ya da boş dize olmayan) parametre sayısı.</summary>
    static int DolDegerSayisi(DzModel M, string uid) => DzPy.O(M.El(uid)["p"]).Count(kv => !DzPy.BosVeyaBosDize(kv.Value));

    /// <summary>Dolu (Python-doğru) eleman alanı sayısı.</summary>
    static int ParamDanismaniAgirligi(JsonNode? eleman) => eleman is JsonObject o ? o.Count(kv => DzPy.T(kv.Value)) : 0;

    static string PaftaNoMetni(JsonNode? s) => PaftaNoNormallestir(s);
}
