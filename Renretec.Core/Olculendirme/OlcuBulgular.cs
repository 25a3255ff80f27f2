/*
 * Holds the data types for dimensioning a plan. Findings go into a set of (code, element) pairs,
 * so a repeated pair is stored once, and both the text list and the JSON detail come from sorting
 * that set with OlcuPy.SK. A wall is read from a JSON object, which gives its orientation, the
 * circle of a curved wall and a unit outward normal. The remaining classes hold edges, openings,
 * axes, columns, rooms and dimension chains as mutable fields, and a chain can be written back to
 * JSON.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Renretec.Core.Olculendirme;

/// <summary>
/// Bulgu listesi — <c>KOD:eleman</c> KÜMESİ; liste/detay her zaman kümeden.
/// </summary>
public sealed class OlcuBulgular
{
    /// <summary>Kalıcı bulgu seviyesi (<c>_BULGU_SEVIYE</c>).</summary>
    public static readonly Dictionary<string, string> Seviye = new()
    {
        ["DIS_KABUK_ACIK"] = "UYARI", ["COK_BLOK"] = "UYARI", ["EGRI_DUVAR"] = "UYARI",
        ["ACIKLIK_DUVAR_DISI"] = "UYARI", ["KATMAN_TOPLAM"] = "UYARI", ["METIN_CAKISMA"] = "UYARI",
        ["ACILI_DUVAR"] = "BILGI", ["ACILI_AKS"] = "BILGI", ["PERDE_DUVAR"] = "BILGI",
        ["KOLONSUZ_AKS"] = "BILGI", ["TEK_AKS"] = "BILGI", ["GIZLI_CEPHE"] = "BILGI",
        ["DERIN_GIRINTI"] = "BILGI", ["YAKIN_REF"] = "BILGI", ["REFSIZ_KIRILMA"] = "BILGI",
        ["FIKIR_EVRESI"] = "BILGI", ["OLCEK_EVRE"] = "BILGI", ["YAY_TANIMSIZ"] = "UYARI",
        ["BLOK_SAYISI"] = "BILGI", ["AKSSIZ_KOLON"] = "BILGI", ["ODA_NET_EKSIK"] = "BILGI",
        ["MERDIVEN_ACILI"] = "BILGI", ["YAY_ACIKLIK"] = "BILGI", ["HAT_CAKISMA"] = "UYARI",
        ["O01"] = "UYARI", ["O02"] = "BILGI", ["O03"] = "BILGI", ["O04"] = "BILGI",
        ["O05"] = "UYARI", ["O06"] = "UYARI", ["O07"] = "UYARI", ["O08"] = "UYARI",
        ["O09"] = "UYARI", ["TOPLAM_UYUSMAZ"] = "BILGI", ["SUTUN_YOK"] = "BILGI",
    };

    /// <summary>
    /// This set is the only store for findings. Adding the same code and element twice leaves one
    /// entry, so Liste and Detay never repeat a finding.
    /// </summary>
    public readonly HashSet<(string Kod, string Eleman)> S = new();

    /// <summary>(<c>_Bulgular.ekle</c>)</summary>
    public void Ekle(string kod, string eleman) => S.Add((kod, eleman));

    /// <summary>Kalıcı bulgu listesi — KOD:eleman, sıralı.</summary>
    public List<string> Liste() => OlcuPy.Sirali(S.Select(x => x.Kod + ":" + x.Eleman), OlcuPy.SK);

    /// <summary>Kod ve elemana göre sıralı kalıcı bulgular (<c>formul.bulgular_detay</c>).</summary>
    public JsonArray Detay() => new(OlcuPy.Sirali(S,
            (a, b) => { int c = OlcuPy.SK(a.Kod, b.Kod); return c != 0 ? c : OlcuPy.SK(a.Eleman, b.Eleman); })
        .Select(x => (JsonNode)new JsonObject
        {
            // A code that is not in Seviye is reported with the level BILGI.
            ["kod"] = x.Kod,
            ["seviye"] = Seviye.GetValueOrDefault(x.Kod, "BILGI"),
            ["eleman"] = x.Eleman,
        }).ToArray());
}

public sealed class Duvar
{
    public readonly string Id;
    public readonly N2 A, B;
    public readonly double T;
    public readonly bool Dis, Perde, Egri;
    public readonly JsonArray? Katmanlar;
    private readonly bool katmanVar;
    public readonly N2? YayOrta;
    public readonly N2? C;
    public readonly double R;
    /// <summary><c>Y</c> yatay, <c>D</c> düşey, <c>E</c> yay, <c>A</c> açı.</summary>
    public readonly string Yon;
    /// <summary>Birim normal (<c>disYon</c> ya da varsayılan).</summary>
    public readonly N2 N;

    public Duvar(JsonObject w)
    {
        // When OlcuPy.Dize gives null, the id is built with OlcuPy.PyStr instead.
        Id = OlcuPy.Dize(w["id"]) ?? OlcuPy.PyStr(w["id"]);
        A = OlcuPy.Nokta(w["a"]);
        B = OlcuPy.Nokta(w["b"]);
        T = OlcuPy.F(w["kalinlik"]);
        Dis = OlcuPy.Dogru(OlcuPy.Al(w, "dis"));
        Perde = OlcuPy.DizeEsit(OlcuPy.Al(w, "tur"), "perde");
        Egri = OlcuPy.Dogru(OlcuPy.Al(w, "egri"));
        Katmanlar = OlcuPy.Al(w, "katmanlar") as JsonArray;
        // The presence of layers is judged with OlcuPy.Dogru, separately from the JsonArray cast
        // above, so KatmanVar is not taken from whether Katmanlar is null.
        katmanVar = OlcuPy.Dogru(OlcuPy.Al(w, "katmanlar"));
        // The centre and radius are computed only for a curved wall that has yayOrta. Otherwise
        // YayOrta and C stay null and R stays 0.
        if (Egri && OlcuPy.Al(w, "yayOrta") != null)
        {
            YayOrta = OlcuPy.Nokta(w["yayOrta"]);
            C = OlcuGeo.CemberMerkez(A, B, YayOrta.Value);
            R = OlcuPy.Hypot(A.X - C.Value.X, A.Y - C.Value.Y);
        }

        // A curved wall is always E. Otherwise a wall counts as horizontal or vertical within 0.5,
        // and the Y test runs first. For example, A=(0,10) and B=(400,10.3) give |ΔY|=0.3, so the
        // wall is Y.
        if (Egri) Yon = "E";
        else if (Math.Abs(A.Y - B.Y) <= 0.5) Yon = "Y";
        else if (Math.Abs(A.X - B.X) <= 0.5) Yon = "D";
        else Yon = "A";

        JsonNode? dYon = OlcuPy.Al(w, "disYon");
        N2 n;
        // With no disYon, a horizontal wall gets (0,1) and a vertical wall gets (1,0). Any other
        // wall, curved ones included, gets the chord direction turned a quarter turn, (u.Y, -u.X).
        // For example, A=(0,0) and B=(3,4) give u=(0.6,0.8) and n=(0.8,-0.6).
        if (dYon == null)
        {
            N2 u = OlcuGeo.Birim(new N2(B.X - A.X, B.Y - A.Y));
            n = Yon == "Y" ? new N2(0, 1) : Yon == "D" ? new N2(1, 0) : new N2(u.Y, -u.X);
        }
        else n = OlcuPy.Nokta(dYon);
        // A disYon given at any length is scaled to unit length here, so N is a unit vector in
        // every case.
        N = OlcuGeo.Birim(n);
    }

    public bool KatmanVar => katmanVar;

    /// <summary>Duvarın eksene dik koordinatı (<c>sınıf._eks</c>).</summary>
    public double EksenKoord() => Yon == "Y" ? A.Y : A.X;

    /// <summary>Eksen boyunca uzanım aralığı (<c>sınıf._uzanim</c>).</summary>
    public (double Lo, double Hi) Uzanim()
        => Yon == "Y" ? (OlcuPy.Min(A.X, B.X), OlcuPy.Max(A.X, B.X))
                      : (OlcuPy.Min(A.Y, B.Y), OlcuPy.Max(A.Y, B.Y));
}

public sealed class Yay
{
    public N2 C;
    public double R, T0, Acik;
}

public sealed class Kenar
{
    public N2 P0, P1;
    public Duvar Duvar;
    public string Ref = "";
    public bool Egri;
    public (N2 C, double R)? YayHam;
    public N2 N;
    public Yay Yay;
    public int Blok;
}

public sealed class Acik
{
    public string Id = "";
    public JsonNode DuvarHam;
    public N2 Merkez;
    public double Genislik;
    public bool Olculdu;
}

public sealed class Aks
{
    public string Id = "", Yon = "";
    public N2 A, B;
}

public sealed class Kolon
{
    public string Id = "";
    public N2 Merkez;
    public double En, Boy;
}

public sealed class Oda
{
    public string Id = "";
    public List<N2> Pts = new();
    public double[] Bb = new double[4];
    public string Tur = "normal";
    public JsonNode? Kot;
}

/// <summary>Ölçü zinciri (<c>ebat.zincirler</c> şeması).</summary>
public sealed class Zincir
{
    public string Id = "", Eksen = "";
    public List<string> Refs = new();
    public List<double> Koord = new();
    public List<double> Segmentler = new();
    public double? Hat, Ofset;
    public double[]? Yon, Normal;
    public int G;
    public (int O, int E) Sira;
    public int Sv;
    public double? Ayna;
    public double? D;
    public (double Lo, double Hi)? Bant;

    /// <summary>Zincirin en küçük koordinatı (Python <c>min(z.koord)</c>).</summary>
    public double Kucuk() => OlcuPy.Min(Koord);

    /// <summary>Zincirin en büyük koordinatı (Python <c>max(z.koord)</c>).</summary>
    public double Buyuk() => OlcuPy.Max(Koord);

    /// <summary><c>ebat.zincirler</c> şeması.</summary>
    public JsonObject Json()
    {
        // The keys hat and ofsetKagit are always written, with the nullable values passed through
        // OlcuPy.Sayi.
        var r = new JsonObject
        {
            ["id"] = Id,
            ["eksen"] = Eksen,
            ["refs"] = OlcuPy.Dizi(Refs),
            ["koord"] = OlcuPy.Dizi(Koord),
            ["segmentler"] = OlcuPy.Dizi(Segmentler),
            ["hat"] = OlcuPy.Sayi(Hat),
            ["ofsetKagit"] = OlcuPy.Sayi(Ofset),
        };
        // The keys yon and normal appear only when their arrays are set, so a reader must handle
        // their absence.
        if (Yon != null) r["yon"] = OlcuPy.Dizi(Yon);
        if (Normal != null) r["normal"] = OlcuPy.Dizi(Normal);
        return r;
    }
}
