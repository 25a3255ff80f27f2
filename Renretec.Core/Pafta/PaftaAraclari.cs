using Renretec.Core.Sunucu;

namespace Renretec.Core.Pafta;

public static class PaftaAraclari
{
    // Denetim ve öneri araçları okuyucuyla, oluşturma aracı yazıcıyla çalışır.
    public static IReadOnlyList<IArac> Hepsi(PaftaCalistirici okuyucu, PaftaYaziciCalistirici yazici)
        => new IArac[] { new PaftaDenetimAraci(okuyucu), new PaftaOnerAraci(okuyucu), new PaftaOlusturAraci(yazici) };
}
