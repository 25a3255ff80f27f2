using System.Reflection;
using System.Text.Json.Nodes;
using Renretec.Core.Duzeltme;
using Renretec.Core.Duzeltme.Plan;
using Renretec.Core.Ruhsat;
using Renretec.Core.Sorgu;
using Renretec.Core.Sunucu;
using Xunit;

namespace Renretec.Tests;

public class DuzeltmeTestleri
{
    /// <summary>
    /// Core arayuzlerinin en kucuk sahtesi (Revit tarafi henuz derlemede yok): cagrilan uye adina
    /// gore verilen yaniti dondurur; verilmeyen uye cagrilirsa test patlar.
    /// </summary>
    public class Sahte : DispatchProxy
    {
        private Dictionary<string, Func<object?[], object?>> _y = new();
        protected override object? Invoke(MethodInfo? m, object?[]? a) => _y[m!.Name](a ?? []);
        public static T Yap<T>(Dictionary<string, Func<object?[], object?>> y)
        {
            var p = Create<T, Sahte>()!;
            ((Sahte)(object)p)._y = y;
            return p;
        }
    }

    private static JsonObject Kos(JsonObject g) => (JsonObject)new DuzeltmePlani("").Kos(g);

    [Fact]
    public void DurumMakinesi_YasalGecisleriYapar_YasakGecisiReddeder()
    {
        (string Durum, string Olay, string? Yeni)[] ciftler =
        [
            ("ONERILDI", "ONIZLE", "ONIZLENDI"), ("ONERILDI", "REDDET", "REDDEDILDI"),
            ("ONIZLENDI", "ONIZLE", "ONIZLENDI"), ("ONIZLENDI", "REDDET", "REDDEDILDI"),
            ("ONAYLANDI", "ONIZLE", "ONIZLENDI"), ("ONAYLANDI", "REDDET", "REDDEDILDI"),
            ("ONAYLANDI", "UYGULA_CAKISMA", "ONERILDI"), ("ONAYLANDI", "UYGULA_HATA", "ONERILDI"),
            ("ONAYLANDI", "UYGULA_TAMAM", "UYGULANDI"), ("UYGULANDI", "GERI_AL_CAKISMA", "UYGULANDI"),
            ("UYGULANDI", "GERI_AL_KISMI", "GERI_ALINDI"), ("UYGULANDI", "GERI_AL_TAMAM", "GERI_ALINDI"),
            ("UYGULANDI", "REDDET", null),
        ];
        var s = Kos(new JsonObject
        {
            ["islev"] = "gecis_tablosu",
            ["ciftler"] = new JsonArray(ciftler.Select(c => (JsonNode)new JsonArray(c.Durum, c.Olay)).ToArray()),
        })["sonuclar"]!.AsArray();
        for (int i = 0; i < ciftler.Length; i++)
        {
            if (ciftler[i].Yeni is { } y) Assert.Equal(y, (string?)s[i]!["yeni"]);
            else Assert.Equal("DZ-GECIS", (string?)s[i]!["hata"]);
        }
    }

    [Fact]
    public void Birlestir_CagiraninDegeriniTutar_VerilmeyeniVarsayilanlaDoldurur()
    {
        // enCokIslem 10 verilir; k01 ve enCokEtiket varsayilandan gelir (yoksa Parcala okuyamaz).
        JsonNode Say(string id, int n) => new JsonObject { ["planId"] = id, ["islem"] = n, ["yeniEleman"] = 1, ["etiket"] = 0 };
        var r = Kos(new JsonObject
        {
            ["islev"] = "parcala", ["sinir"] = new JsonObject { ["enCokIslem"] = 10 },
            ["sayilar"] = new JsonArray(Say("A", 6), Say("B", 5), Say("C", 4)),
        });
        Assert.Equal("[[\"A\"],[\"B\",\"C\"]]", r["parcalar"]!.ToJsonString());
        Assert.Null(r["hata"]);
    }

    [Fact]
    public async Task MarkDuzelt_TekrarlaraBenzersizMarkPlanlar_TekrarUretenPlaniReddeder()
    {
        List<ElemanBilgisi> els =
        [
            new(3, "OST_Doors", "A", "T", null, "K1", false), new(5, "OST_Doors", "A", "T", null, "K1", false),
            new(9, "OST_Doors", "A", "T", null, "K1 ", false), new(7, "OST_Doors", "A", "T", null, "K1-2", false),
        ];
        var ok = Sahte.Yap<IModelOkuyucu>(new()
        {
            ["Katlar"] = _ => new List<KatBilgisi>(),
            ["Elemanlar"] = _ => els,
            ["ElemanlarKimlikle"] = a => els.Where(e => ((IReadOnlyCollection<long>)a[0]!).Contains(e.Id)).ToList(),
        });
        var oneri = await new DuzeltmeOneriAraci((f, _) => Task.FromResult(f(ok)))
            .CalistirAsync(new JsonObject { ["tur"] = "mark_tekrar" }, default);
        var liste = oneri["plan"]!["liste"]!.AsArray();
        Assert.Equal("5:K1-3 9:K1-4", string.Join(" ", liste.Select(x => $"{x!["id"]}:{x["yeniMark"]}")));

        var yazilan = new Dictionary<long, string>();
        bool? onizleGelen = null;
        var degistirici = Sahte.Yap<IModelDegistirici>(new()
        {
            ["MarkYaz"] = a => yazilan[(long)a[0]!] = (string)a[1]!,
            ["MarkOku"] = a => yazilan[(long)a[0]!],
        });
        var yazici = Sahte.Yap<IModelYazici>(new()
        {
            ["Okuyucu"] = _ => ok,
            ["get_Paylasimli"] = _ => false,
            ["KapidanGecir"] = a =>
            {
                onizleGelen = (bool)a[2]!;
                ((Action<IModelDegistirici>)a[1]!)(degistirici);
                return new JsonObject { ["gecti"] = true };
            },
        });
        var mark = new MarkDuzeltAraci((f, _) => Task.FromResult(f(yazici)));
        var r = await mark.CalistirAsync(new JsonObject { ["plan"] = JsonNode.Parse(liste.ToJsonString()) }, default);
        Assert.True((bool)r["onDenetim"]!["gecti"]!);
        Assert.True(onizleGelen);
        Assert.Equal("K1-3", yazilan[5]);
        Assert.Equal("K1-4", yazilan[9]);

        var h = await Assert.ThrowsAsync<AracHatasi>(() => mark.CalistirAsync(
            (JsonObject)JsonNode.Parse("""{"plan":[{"id":5,"yeniMark":"K1-2"}]}""")!, default));
        Assert.Equal(-32004, h.Kod);
    }

    [Fact]
    public async Task Plan_GomuluKuralTablosundan_YanlisOnayKoduVeBilinmeyenKayitReddedilir()
    {
        var girdi = (JsonObject)JsonNode.Parse("""
        {"model":{"belge":{"ad":"M","yol":"/m.rvt"},"elemanlar":[
           {"uid":"D1","id":1,"kategori":"OST_Doors","p":{"Mark":"K1"}},
           {"uid":"D2","id":2,"kategori":"OST_Doors","p":{"Mark":"K1"}},
           {"uid":"W1","id":3,"kategori":"OST_Windows","p":{"Sill Height":600}}]},
         "bulgular":[{"bulguId":"B1","kod":"D03","altTur":"MARK_TEKRAR","uidler":["D1","D2"]},
                     {"bulguId":"B2","kod":"D22","uid":"W1","kuralId":"IMAR-38-01-02","olcu":{"esik":600}}]}
        """)!;
        var dz = new DuzeltmePlani(RuhsatVerisi.TabloMetni);
        var plan = await new DuzeltmePlaniAraci(dz, null!).CalistirAsync((JsonObject)girdi.DeepClone(), default);
        var adaylar = plan["recete"]!["planlar"]!.AsArray().Select(p => p!["adaylar"]![0]!).ToList();
        Assert.Equal("\"K1-2\" 900", string.Join(" ", adaylar.Select(a => a["islemler"]![0]!["yeni"]!.ToJsonString())));

        var uygula = new DuzeltmeUygulaAraci(dz, null!, new DuzeltmeGunlukDeposu());
        JsonObject Istek(string kod) { var g = (JsonObject)girdi.DeepClone(); g["onayKodu"] = kod; g["kapsam"] = "HEPSI"; return g; }
        var h = await Assert.ThrowsAsync<AracHatasi>(() => uygula.CalistirAsync(Istek("0000-0000"), default));
        Assert.Equal("DZ-ONAY-KOD", (string?)h.Veri!["hata"]);
        var onizleme = await uygula.CalistirAsync(Istek((string)plan["onayKodu"]!), default);
        Assert.Equal("UYGULANDI", (string?)onizleme!["uygulama"]!["sonuc"]);

        var yazici = Sahte.Yap<IDuzeltmeYazici>(new() { ["get_Kimlik"] = _ => new BelgeKimligi("b", "b@1", "M", false) });
        var geriAl = new DuzeltmeGeriAlAraci((f, _) => Task.FromResult(f(yazici)), new DuzeltmeGunlukDeposu());
        h = await Assert.ThrowsAsync<AracHatasi>(() => geriAl.CalistirAsync(new JsonObject { ["kayitId"] = "K-9" }, default));
        Assert.Equal("DZ-KAYIT-YOK", (string?)h.Veri!["hata"]);
    }
}
