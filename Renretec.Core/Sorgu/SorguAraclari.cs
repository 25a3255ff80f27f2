/*
 * Builds the list of query tools. The fixed tools each get the shared reader runner, and the two
 * composite tools are appended after them, each receiving an array of the fixed tools.
 */
using System.Text.Json.Nodes;

namespace Renretec.Core.Sorgu;

public static class SorguAraclari
{
    public static IReadOnlyList<Sunucu.IArac> Hepsi(OkuyucuCalistirici c)
    {
        var liste = Sabitler(c).ToList();
        // The array is copied before the composite tools are added, so neither composite tool sees
        // itself or the other.
        var sabitAraclar = liste.ToArray();
        liste.Add(new ModelDenetimAraci(sabitAraclar));
        liste.Add(new Soru.SoruAraci(c, sabitAraclar));
        return liste;
    }

    /// <summary>
    /// The order of these entries is the order in which the tools are returned.
    /// </summary>
    private static IReadOnlyList<Sunucu.IArac> Sabitler(OkuyucuCalistirici c) => new Sunucu.IArac[]
    {
    new KatListesiAraci(c),
    new ElemanSayAraci(c),
    new EtiketsizAraci(c),
    new MarkDenetimiAraci(c),
    new SistemsizAraci(c),
    new AcikUcAraci(c),
    new UyariOzetiAraci(c),
    new SayacKotuAraci(c),
    new DuvaraGirenAraci(c),
    new GazCihaziAraci(c),
    new KapiOnuAraci(c),
    new PencereOnuAraci(c),
    new DosemeArmaturAraci(c),
    new KapiOlcuAraci(c),
    new PencereEsikAraci(c),
    new MerdivenOlcuAraci(c),
    new KolonKesitAraci(c),
    new KorkulukYuksekligiAraci(c),
    new Soru.OlcuSorguAraci(c),
    new Duzeltme.DuzeltmeOneriAraci(c),
    new Soru.KuralSorAraci(),
    };
}
