/*
 * Tests two core pieces. Loading a configuration file falls back to defaults and reports why when
 * the file's port is invalid. The JSON frame reader splits a byte chunk into complete messages and
 * keeps a trailing partial message.
 */
using System.Text;
using Renretec.Core;
using Renretec.Core.Sunucu;
using Xunit;

namespace Renretec.Tests;

public class TemelTestleri
{
    [Fact]
    public void Yapilandirma_GecersizPortta_VarsayilanaDonerVeNedeniSoyler()
    {
        var yol = Path.GetTempFileName();
        try
        {
            // Port 80 is rejected, and the file's timeout of 30 is not kept either: both come back
            // as the defaults 8181 and 120.
            File.WriteAllText(yol, """{"port": 80, "aracZamanAsimiSn": 30}""");
            var y = Yapilandirma.Oku(yol, out var hata);
            Assert.Equal(8181, y.Port);
            Assert.Equal(120, y.AracZamanAsimiSn);
            Assert.NotNull(hata);
        }
        finally { File.Delete(yol); }
    }

    [Fact]
    public void JsonCerceve_BirParcadanIkiMesajAyirir_YarimKalaniSaklar()
    {
        var c = new JsonCerceveOkuyucu();
        // The brace and escaped quote inside the first string must not end that message. The
        // second message ends with no newline, so messages are split by bracket depth. The
        // trailing {"c": stays buffered.
        var p = c.Besle(Encoding.UTF8.GetBytes("{\"a\":\"}\\\"\"}\n{\"b\":[1,{}]}{\"c\":"));
        Assert.Equal(["{\"a\":\"}\\\"\"}", "{\"b\":[1,{}]}"], p.Select(Encoding.UTF8.GetString));
        Assert.True(c.YarimMesajVar);
    }
}
