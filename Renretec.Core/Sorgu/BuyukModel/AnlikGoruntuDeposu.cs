// Renretec.Sorgu.BuyukModel.AnlikGoruntu'nun çekirdek karşılığı
using System.Text.Json.Nodes;

namespace Renretec.Core.Sorgu.BuyukModel;

/// <summary>
/// Holds snapshots of id lists under increasing numbers, all guarded by one lock. Entries that
/// expire, are evicted or are invalidated by a document event are moved to a short tombstone list,
/// so a later cursor lookup can report why its entry is gone.
/// </summary>
public sealed class AnlikGoruntuDeposu
{
    /// <summary>
    /// One snapshot: its document, query fingerprint and id array, plus creation and last-access
    /// times in the same units as the t that callers pass.
    /// </summary>
    private sealed class Kayit
    {
        public required string Belge;
        public required string Parmak;
        public required long[] Idler;
        public double Olusturma;
        public double SonErisim;
    }

    /// <summary>
    /// Last number issued. Olustur masks it to 32 bits, so after 0xFFFFFFFF the next number is 0.
    /// </summary>
    private long _sayac;
    /// <summary>
    /// Keyed by number, so CanliNumaralar returns the numbers in ascending order.
    /// </summary>
    private readonly SortedDictionary<long, Kayit> _ag = new();
    /// <summary>
    /// Tombstones as (number, reason) pairs, capped at 64.
    /// </summary>
    private readonly List<(long, string)> _mezar = new();
    /// <summary>
    /// Budget for the total count of ids across all live snapshots.
    /// </summary>
    private readonly long _kapasiteKimlik;
    private readonly object _kilit = new();

    public AnlikGoruntuDeposu(uint baslangic = 0, long kapasiteKimlik = 2_000_000)
    {
        _sayac = baslangic;
        _kapasiteKimlik = kapasiteKimlik;
    }

    public IReadOnlyList<long> CanliNumaralar()
    {
        lock (_kilit)
        {
            return _ag.Keys.ToList();
        }
    }

    /// <summary>
    /// The 65th tombstone pushes out the oldest one, so the reasons for old numbers are eventually
    /// forgotten.
    /// </summary>
    private void Gom(long no, string sebep)
    {
        _ag.Remove(no);
        _mezar.Add((no, sebep));
        if (_mezar.Count > 64)
        {
            _mezar.RemoveAt(0);
        }
    }

    private string? MezarSebebi(long no)
    {
        // Scans from newest to oldest, so if a number was buried twice after the counter wraps,
        // the latest reason wins.
        for (int i = _mezar.Count - 1; i >= 0; i--)
        {
            if (_mezar[i].Item1 == no)
            {
                return _mezar[i].Item2;
            }
        }
        return null;
    }

    public void SureTemizle(double t)
    {
        lock (_kilit)
        {
            // The keys are copied first because Gom removes from _ag during the loop.
            foreach (var no in _ag.Keys.ToList())
            {
                var k = _ag[no];
                if (t - k.SonErisim > 600d || t - k.Olusturma > 3600d)
                {
                    Gom(no, "suresi_doldu");
                }
            }
        }
    }

    /// <summary>Belge değiştiğinde veya belge temizliğinde o belgenin
    /// tüm göstergeleri toptan geçersiz kılınır.</summary>
    public void BelgeOlayi(string belge, string sebep)
    {
        lock (_kilit)
        {
            foreach (var no in _ag.Keys.ToList())
            {
                if (_ag[no].Belge == belge)
                {
                    Gom(no, sebep);
                }
            }
        }
    }

    public long? Olustur(string belge, string parmak, IReadOnlyList<long> idler, double t)
    {
        lock (_kilit)
        {
            // A single list larger than the whole budget gets no snapshot, and the caller receives
            // null.
            if (idler.Count > _kapasiteKimlik)
            {
                return null; // bütçe aşılırsa gösterge hiç açılmaz
            }
            // Evicts until fewer than 8 entries remain and the new list fits the budget. The order
            // is least recent access first, then older creation, then lower number. Example:
            // budget 2,000,000 with 1,500,000 live ids and 600,000 new ids gives 2,100,000, so one
            // entry is evicted and the check repeats.
            while (_ag.Count > 0 && (_ag.Count >= 8 || _ag.Values.Sum(k => (long)k.Idler.Length) + idler.Count > _kapasiteKimlik))
            {
                var eski = _ag.OrderBy(kv => kv.Value.SonErisim).ThenBy(kv => kv.Value.Olusturma).ThenBy(kv => kv.Key).First();
                Gom(eski.Key, "tahliye");
            }
            // The 32-bit mask keeps the number within the eight hex digits that the cursor pattern
            // accepts.
            _sayac = (_sayac + 1) & 0xFFFFFFFF;
            _ag[_sayac] = new Kayit
            {
                Belge = belge,
                Parmak = parmak,
                Idler = idler.ToArray(),
                Olusturma = t,
                SonErisim = t,
            };
            return _sayac;
        }
    }

    internal (long[] Idler, long Konum) ImlecDogrula(ImlecParca c, string belge, string parmak, double t)
    {
        lock (_kilit)
        {
            // The checks run in order: the entry is live, the document matches, the fingerprint
            // matches both the stored one and the cursor's, and the position is inside the list.
            // Only a full pass refreshes SonErisim, which restarts the idle timer.
            if (!_ag.TryGetValue(c.AgNo, out var k))
            {
                throw BmHata.Yeni(-32008, MezarSebebi(c.AgNo) ?? "bilinmiyor");
            }
            if (k.Belge != belge)
            {
                throw BmHata.Yeni(-32006, "belge_farkli");
            }
            if (k.Parmak != parmak || c.Parmak != parmak)
            {
                throw BmHata.Parametre("sorgu_farkli");
            }
            if (c.Konum >= k.Idler.Length)
            {
                throw BmHata.Parametre("son_sayfa_gecildi");
            }
            k.SonErisim = t;
            return (k.Idler, c.Konum);
        }
    }
}

/// <summary>ImlecliListe.Cagir'ın döndürdüğü sayfa.</summary>
public sealed record ImlecliSayfa(
    long Toplam,
    IReadOnlyList<long> Liste,
    string? SonrakiImlec,
    long? SonrakiAtla,
    string Kararlilik)
{
    /// <summary>
    /// A null SonrakiAtla is written as JSON null.
    /// </summary>
    public JsonObject Json()
    {
        return new JsonObject
        {
            ["toplam"] = Toplam,
            ["liste"] = new JsonArray(Liste.Select(x => (JsonNode)x!).ToArray()),
            ["sonrakiImlec"] = SonrakiImlec,
            ["sonrakiAtla"] = SonrakiAtla == null ? null : SonrakiAtla.Value,
            ["kararlilik"] = Kararlilik,
        };
    }
}

public static class ImlecliListe
{
    /// <summary>İstemci atla:0'ı (veya null) yollayabilir.</summary>
    private static bool SifirYaDaYok(JsonNode? x)
    {
        // Treats a missing skip and a skip equal to 0 alike.
        return x == null || BmJson.PyEsit(x, JsonValue.Create(0)!);
    }

    /// <param name="sorgu">Geçerli, karar-tam sıralı numara listesini
    /// hesaplayan tembel geri çağırım; yalnız imlec yokken çağrılır —
    /// sürdürme yolu belge/sorgu özgü hiçbir işi tetiklemez.</param>
    public static ImlecliSayfa Cagir(
        AnlikGoruntuDeposu depo,
        string arac,
        string belge,
        JsonObject girdi,
        double t,
        Func<IReadOnlyList<long>> sorgu)
    {
        // Expiry runs first, so an outdated cursor fails in ImlecDogrula.
        depo.SureTemizle(t);
        long azami = BmJson.TamSayi(BmJson.Al(girdi, "azami"), "azami", 1, 500, 100);
        // The fingerprint leaves out paging keys, so later pages with a different azami or imlec
        // still match the first query.
        var (_, parmak) = Imlec.ParmakIzi(arac, girdi);
        var imlecNodu = BmJson.Al(girdi, "imlec");
        var atlaNodu = BmJson.Al(girdi, "atla");
        if (imlecNodu != null && !SifirYaDaYok(atlaNodu))
        {
            throw BmHata.Parametre("atla_imlec_birlikte");
        }

        IReadOnlyList<long> idler;
        long konum;
        long? agNo;

        // Follow-up pages read ids from the stored snapshot and never call sorgu.
        if (imlecNodu != null)
        {
            var coz = Imlec.Coz(imlecNodu);
            if (coz.Tur != 's')
            {
                throw BmHata.Parametre("tur_uyumsuz");
            }
            agNo = coz.AgNo;
            var dogrulama = depo.ImlecDogrula(coz, belge, parmak, t);
            idler = dogrulama.Idler;
            konum = dogrulama.Konum;
        }
        else
        {
            idler = sorgu();
            konum = 0;
            agNo = null;
        }

        // A skip applies only without a cursor. Skipping to or past the end is an error.
        if (imlecNodu == null && !SifirYaDaYok(atlaNodu))
        {
            konum = BmJson.TamSayi(atlaNodu, "atla", 0, 10_000_000, 0);
            if (konum >= idler.Count)
            {
                throw BmHata.Parametre(idler.Count > 0 ? "son_sayfa_gecildi" : "liste_bos");
            }
        }

        // Example: 250 ids, konum 0 and azami 100 give n=100, so ids 0 to 99 are returned and
        // sonrakiAtla is 100.
        long n = Math.Min(idler.Count, konum + azami);
        var liste = new List<long>();
        for (long i = konum; i < n; i++)
        {
            liste.Add(idler[(int)i]);
        }

        string? sonrakiImlec = null;
        long? sonrakiAtla = null;
        string kararlilik = "tek_sayfa";
        if (n < idler.Count)
        {
            sonrakiAtla = n;
            // A snapshot is made only for a fresh query that starts at 0. A request that skips
            // ahead without a cursor never gets one.
            if (agNo == null && konum == 0)
            {
                agNo = depo.Olustur(belge, parmak, idler, t);
            }
            if (agNo != null)
            {
                // The next cursor stores n as its position, with list 0.
                sonrakiImlec = Imlec.Olustur(agNo.Value, 's', 0, n, parmak);
                kararlilik = "anlik";
            }
            else
            {
                // Reached when Olustur returned null because the list was over budget, so only a
                // plain skip is offered.
                kararlilik = "yok";
            }
        }
        else if (agNo != null)
        {
            kararlilik = "anlik";
        }
        else if (konum > 0)
        {
            // The last page of a skip-based walk has no snapshot behind it.
            kararlilik = "yok";
        }
        return new ImlecliSayfa(idler.Count, liste, sonrakiImlec, sonrakiAtla, kararlilik);
    }
}
