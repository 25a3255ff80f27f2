using System.Text.Json.Nodes;

namespace Renretec.Core.Pafta;

public sealed partial class PaftaDenetimAraci
{
    /// <summary>
    /// Model yolu ayarı. Without denetimler every code runs, except that TR runs P21 in place of
    /// P13 and SERBEST runs P13 in place of P21. Given codes are kept in their order; an unknown
    /// code is not rejected here, ModelIle skips it.
    /// </summary>
    public static PaftaDenetimAyari Ayar(JsonObject p)
    {
        var profil = PaftaArac.Profil(p);
        var asama = PaftaArac.Asama(p);
        var kodlar = PaftaArac.DiziParam(p, "denetimler") is { } dz
            ? dz.Select(x => x is JsonValue v && v.TryGetValue<string>(out var s) ? s
                  : throw PaftaArac.Hata("denetimler metin dizisi olmali (P09-P21).")).Distinct().ToList()
            : PaftaArac.Kodlar.Where(k => k != (profil == "TR" ? "P13" : "P21")).ToList();
        return new PaftaDenetimAyari(profil, asama, kodlar,
            PaftaArac.NesneParam(p, "desenler") ?? new JsonObject(),
            PaftaArac.DiziParam(p, "bloklar"), PaftaArac.DiziParam(p, "benzerKatlar"));
    }
}
