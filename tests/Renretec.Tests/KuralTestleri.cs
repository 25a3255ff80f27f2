using Renretec.Core.Bulgu;
using Renretec.Core.Ruhsat;
using Xunit;

namespace Renretec.Tests;

public class KuralTestleri
{
    [Fact]
    public void KuralTablosuOkunur()
    {
        var t = BulguKuralTablosu.Oku(RuhsatVerisi.TabloMetni);
        var r = t.Al("IMAR-39-01-01")!;
        // Rule IMAR-39-01-01 reads as >= 2100 mm under article 39/1-a; the row count and version
        // must match the permit data.
        Assert.Equal((">=", 2100d, "mm", "39/1-a"), (r.Islem, r.Deger, r.Birim, r.Madde));
        Assert.Equal(RuhsatVerisi.Ruhsat.KuralSayisi, t.Kurallar.Count);
        Assert.Equal(t.Surum, RuhsatVerisi.TabloSurumu);
    }
}
