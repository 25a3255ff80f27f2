/*
 * Answers licence questions for the interface by wrapping a KeygenLisansYoneticisi. Durum computes
 * a LisansSonucu through Hesapla and caches it under a lock; Hesapla checks the manager's licence
 * file state and hands real file results to the pure Esle mapping. Renewal and activation go
 * through the manager one at a time behind a one-slot semaphore, and each of them clears the cache
 * when it finishes, so the next Durum call rereads whatever file they wrote.
 */
using Renretec.Core.Sunucu;

namespace Renretec.Core.Lisans.Keygen;

/// Keygen lisanslamasini arayuze baglayan sarmal. Durum kisa sure onbellekte
/// tutulur; yenileme ve etkinlestirme istekleri teker teker yapilir.
public sealed class KeygenLisansKaynagi : ILisansKaynagi
{
    private readonly KeygenLisansYoneticisi _y;
    private readonly IGunluk _gunluk;
    private readonly Func<DateTimeOffset> _saat;
    private readonly string _makineAdi;

    /// <summary>
    /// _kilit guards only the cache fields; network calls use the separate _ag semaphore because a
    /// lock cannot be held across an await.
    /// </summary>
    private readonly object _kilit = new();
    private readonly SemaphoreSlim _ag = new(1, 1);
    private LisansSonucu? _onbellek;
    /// <summary>
    /// Holds Environment.TickCount64 in milliseconds, so cache expiry follows elapsed time and is
    /// not affected by the injected or system wall clock.
    /// </summary>
    private long _onbellekZamani;

    /// <param name="kayitSayfasi">Anahtarsiz kullanicinin alabilecegi
    /// ucretsiz anahtarin adresi; bossa null.</param>
    public KeygenLisansKaynagi(
        KeygenLisansYoneticisi yonetici, IGunluk gunluk, string? kayitSayfasi,
        Func<DateTimeOffset>? saat = null, string? makineAdi = null)
    {
        _y = yonetici;
        _gunluk = gunluk;
        KayitSayfasi = string.IsNullOrWhiteSpace(kayitSayfasi) ? null : kayitSayfasi;
        // _saat is used only for licence date comparisons; cache age uses the tick counter
        // instead.
        _saat = saat ?? (() => DateTimeOffset.UtcNow);
        _makineAdi = makineAdi ?? Environment.MachineName;
    }

    public string Kaynak => "keygen";
    /// Anahtarsiz kullaniciya verilecek ucretsiz anahtar sayfasi (opsiyonel).
    public string? KayitSayfasi { get; }
    public string MakineOzeti => _y.ParmakIzi;
    public DateTimeOffset? SonYenileme => Durum().Veri?.Verilis;
    public string Ipucu =>
        "Renretec Lisans aracini acip anahtarinizi yapistirin ya da renretec_lisans_etkinlestir aracini kullanin"
        + (KayitSayfasi != null ? "; ucretsiz anahtar: " + KayitSayfasi : ".");

    /// <summary>
    /// Clearing only the result is enough, because Durum checks for null before it looks at the
    /// timestamp.
    /// </summary>
    public void Gecersizle()
    {
        lock (_kilit)
        {
            _onbellek = null;
        }
    }

    /// Sonuc 60 saniye boyunca onbellekten yanitlanir.
    public LisansSonucu Durum()
    {
        lock (_kilit)
        {
            // Stored at tick 1,000,000, a call at 1,059,999 returns the cached result; a call at
            // 1,060,000 recomputes.
            if (_onbellek != null && Environment.TickCount64 - _onbellekZamani < 60_000)
                return _onbellek;
            // The previous result is passed in so that a file read failure can keep reporting it.
            _onbellek = Hesapla(_onbellek);
            _onbellekZamani = Environment.TickCount64;
            return _onbellek;
        }
    }

    private LisansSonucu Hesapla(LisansSonucu? onceki)
    {
        try
        {
            // With no file, the manager's rejected flag separates a machine that never activated
            // from one whose licence the server refused.
            if (!_y.DosyaVar)
            {
                // Reddedildi durumu dosya silinince kendi kendine eski haline donmesin.
                if (!_y.Reddedildi)
                    return new LisansSonucu(LisansDurumu.Yok, "Bu bilgisayarda lisans yok. " + Ipucu);

                // ReddedilenDurum may be null, in which case the generic rejection message is
                // used.
                var m = _y.ReddedilenDurum();
                if (m != null && DenemeBittiMi(m, _saat()) is { } bitis)
                    return new LisansSonucu(LisansDurumu.DenemeBitti,
                        LisansPolitikasi.DenemeBittiMetni(bitis));
                return new LisansSonucu(LisansDurumu.SunucuReddetti,
                    "Lisans sunucusu bu lisansi reddetti (askiya alindi, suresi bitti ya da "
                    + "bu bilgisayar lisanstan cikarildi). " + Ipucu);
            }
            return Esle(_y.Durum(), _saat(), _y.ParmakIzi, Ipucu);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _gunluk.Yaz("uyari", "Keygen lisans dosyasi okunamadi: " + ex.Message);
            // The last known result is kept rather than downgraded; Bicimsiz appears only when
            // nothing was cached yet. Because Durum still stamps the time, the read is retried
            // after 60 seconds.
            return onceki ?? new LisansSonucu(LisansDurumu.Bicimsiz,
                "Lisans dosyasi okunamadi: " + ex.Message);
        }
    }

    /// Lisansin suresi dolmus ya da lisans gecersiz sayilmissa ve lisans bitisi
    /// gecmisse deneme bitmis sayilir; yasaklanmis ya da askiya alinmis lisanslar
    /// buna girmez.
    public static DateTimeOffset? DenemeBittiMi(MakineDosyasiSonucu m, DateTimeOffset simdi)
    {
        // Example: Durum SuresiDoldu, LisansBitis 1 March, now 2 March and LisansDurumu "ACTIVE"
        // gives 1 March. With "SUSPENDED" or a null LisansBitis the result is null.
        var deneme = (m.Durum is MakineDosyasiDurumu.SuresiDoldu
                       or MakineDosyasiDurumu.LisansGecersiz
                      && m.LisansBitis is DateTimeOffset b
                      && simdi >= b)
                     && !(m.LisansDurumu == "BANNED" || m.LisansDurumu == "SUSPENDED");
        return deneme ? m.LisansBitis : null;
    }

    /// Saf esleme: arayuzun ne diledigi duruma (Lisans.Durum kodu) cevrilir.
    public static LisansSonucu Esle(MakineDosyasiSonucu m, DateTimeOffset simdi, string parmakIzi, string ipucu)
    {
        // Data is built only when both issue time and validity end are known; otherwise results
        // carry no data.
        LisansVerisi? veri = null;
        // The effective end is the earlier of the two dates: a file valid to 10 June on a licence
        // ending 1 June yields 1 June.
        if (m.Verilis is DateTimeOffset verilis && m.GecerlilikSonu is DateTimeOffset gecerlilik)
            veri = new LisansVerisi
            {
                LisansNo = m.LisansId ?? "",
                Musteri = "",
                Urun = "Renretec",
                Makine = parmakIzi,
                Verilis = verilis,
                GecerlilikSonu = m.LisansBitis is { } b && b < gecerlilik ? b : gecerlilik,
                // Abonelik bitisi lisansin bitisidir; bitis yoksa suresizdir.
                AboneSonu = m.LisansBitis is { } bs ? bs : DateTimeOffset.MaxValue,
            };

        // The trial-ended check runs first, so it wins over every other state, including an
        // invalid status record.
        if (DenemeBittiMi(m, simdi) is { } denemeSonu)
            return new LisansSonucu(LisansDurumu.DenemeBitti,
                LisansPolitikasi.DenemeBittiMetni(denemeSonu), veri);

        if (m.Durum == MakineDosyasiDurumu.DurumKaydiGecersiz)
            return new LisansSonucu(LisansDurumu.DurumKaydiGecersiz, m.Aciklama, veri);

        // The hint is appended only when the file is not valid, telling the user how to enter a
        // key.
        var ek = m.Gecerli ? "" : " " + ipucu;
        var kod = m.Durum switch
        {
            MakineDosyasiDurumu.Gecerli => LisansDurumu.Gecerli,
            MakineDosyasiDurumu.BicimHatali => LisansDurumu.Bicimsiz,
            MakineDosyasiDurumu.AlgoritmaKabulEdilmez => LisansDurumu.BilinmeyenSurum,
            MakineDosyasiDurumu.ImzaGecersiz => LisansDurumu.ImzaGecersiz,
            MakineDosyasiDurumu.BaskaMakine => LisansDurumu.MakineUyusmuyor,
            MakineDosyasiDurumu.HenuzGecerliDegil => LisansDurumu.HenuzGecerliDegil,
            MakineDosyasiDurumu.SuresiDoldu => LisansDurumu.SuresiDoldu,
            MakineDosyasiDurumu.LisansGecersiz => LisansDurumu.SunucuReddetti,
            MakineDosyasiDurumu.SaatGeriAlinmis => LisansDurumu.SaatGeriAlinmis,
            _ => LisansDurumu.Bicimsiz,
        };

        // A valid file without dates returns plain Gecerli with no remaining time, skipping the
        // renewal check.
        if (kod != LisansDurumu.Gecerli || veri == null)
            return new LisansSonucu(kod, m.Aciklama + ek, veri);

        var kalan = veri.GecerlilikSonu - simdi;
        // Renewal is advised once the issue is at least YenilemeAraligi old, or when less than
        // YenilemePenceresi remains before the effective end.
        var yenilensin = simdi - veri.Verilis >= LisansPolitikasi.YenilemeAraligi
                         || kalan < LisansPolitikasi.YenilemePenceresi;
        return yenilensin
            ? new LisansSonucu(LisansDurumu.GecerliYenilenmeli,
                $"Gecerli; {veri.GecerlilikSonu:u} tarihinden once yenilenmeli (internete baglanin).",
                veri, kalan)
            : new LisansSonucu(LisansDurumu.Gecerli,
                $"Gecerli; internetsiz {veri.GecerlilikSonu:u} tarihine kadar.", veri, kalan);
    }

    public async Task YenileGerekirseAsync(CancellationToken iptal)
    {
        // If cancellation fires while waiting, the exception is raised before try, so the finally
        // block never releases a slot it did not take.
        await _ag.WaitAsync(iptal).ConfigureAwait(false);
        try
        {
            // This early return still passes through finally, so the cache is cleared and the
            // semaphore released.
            if (_y.KayitliAnahtar() == null) return; // anahtar yoksa sunucuya gidilmez
            var s = await _y.GerekirseYenileAsync(false, iptal).ConfigureAwait(false);
            // The GEREKMEDI code is left out of the log.
            if (s.Kod != "GEREKMEDI")
                _gunluk.Yaz(s.Basarili ? "bilgi" : "uyari", "Keygen yenileme: " + s.Kod + " - " + s.Aciklama);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _gunluk.Yaz("uyari", "Keygen yenileme dosya hatasi: " + ex.Message);
        }
        finally
        {
            // Clearing in finally makes Durum reread the file after every attempt, whether it
            // succeeded or failed.
            Gecersizle();
            _ag.Release();
        }
    }

    public async Task<EtkinlestirmeSonucu> EtkinlestirAsync(string anahtar, CancellationToken iptal)
    {
        await _ag.WaitAsync(iptal).ConfigureAwait(false);
        try
        {
            var s = await _y.EtkinlestirAsync(anahtar, _makineAdi, iptal).ConfigureAwait(false);
            _gunluk.Yaz(s.Basarili ? "bilgi" : "uyari", "Keygen etkinlestirme: " + s.Kod + " - " + s.Aciklama);
            // A validity end is reported only for a successful activation.
            return new EtkinlestirmeSonucu(s.Basarili, s.Kod, s.Aciklama,
                s.Basarili ? s.Dosya?.GecerlilikSonu : null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _gunluk.Yaz("uyari", "Keygen etkinlestirme dosya hatasi: " + ex.Message);
            // File write failures are returned as a failed result with the code DOSYA instead of
            // being thrown.
            return new EtkinlestirmeSonucu(false, "DOSYA", "Lisans dosyasi yazilamadi: " + ex.Message, null);
        }
        finally
        {
            Gecersizle();
            _ag.Release();
        }
    }
}
