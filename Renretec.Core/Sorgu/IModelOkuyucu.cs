/*
 * A read-only query surface over the model. It returns the title, levels, warnings, stairs,
 * columns and railings, and elements filtered by category names or by ids. Other queries cover
 * wall intersections, AltKenarlar values per id, openings, elements inside the box from min to
 * max, ArmaturDosemeKesisimleri, type parameters, numeric project info and Olculer. Many queries
 * take an optional katId. DuvarKesisimleri and Acikliklar also report a DuvarTaramaSayaci or an
 * int through out parameters. OkuyucuCalistirici runs a job over a reader and returns its JsonNode
 * as a task.
 */
using System.Text.Json.Nodes;
using Renretec.Core.Kapi;

namespace Renretec.Core.Sorgu;

public interface IModelOkuyucu
{
    string Baslik { get; }
    IReadOnlyList<KatBilgisi> Katlar();
    IReadOnlyList<ElemanBilgisi> Elemanlar(IReadOnlyCollection<string> kategoriler);
    IReadOnlyList<UyariBilgisi> Uyarilar();
    IReadOnlyList<DuvarKesisimi> DuvarKesisimleri(IReadOnlyCollection<string> kategoriler, long? katId, out DuvarTaramaSayaci sayac);
    IReadOnlyDictionary<long, double> AltKenarlar(IReadOnlyCollection<long> kimlikler);
    IReadOnlyList<ElemanBilgisi> ElemanlarKimlikle(IReadOnlyCollection<long> kimlikler);
    IReadOnlyList<AciklikBilgisi> Acikliklar(string kategori, long? katId, out int atlanan);
    IReadOnlyList<KutuElemani> KutuyaGirenler(IReadOnlyCollection<string> kategoriler, Nokta min, Nokta max);
    IReadOnlyList<DosemeKesisimi> ArmaturDosemeKesisimleri(long? katId);
    /// <summary>
    /// The result maps element ids to dictionaries from parameter name to string value, for the
    /// names passed in adlar.
    /// </summary>
    IReadOnlyDictionary<long, IReadOnlyDictionary<string, string>> TipParametreleri(IReadOnlyCollection<long> kimlikler, IReadOnlyCollection<string> adlar);
    /// <summary>
    /// The return type is nullable, so callers must handle a missing number.
    /// </summary>
    double? ProjeBilgisiSayi(string ad);
    IReadOnlyList<MerdivenBilgisi> Merdivenler(long? katId);
    IReadOnlyList<ElemanOlcusu> Olculer(IReadOnlyCollection<string> kategoriler, long? katId, string olcu);
    IReadOnlyList<KolonBilgisi> Kolonlar(long? katId, IReadOnlyList<string> capAdlari, IReadOnlyList<(string, string)> boyutAdlari);
    IReadOnlyList<KorkulukBilgisi> Korkuluklar(long? katId);
}

public delegate Task<JsonNode> OkuyucuCalistirici(Func<IModelOkuyucu, JsonNode> is_, CancellationToken iptal);
