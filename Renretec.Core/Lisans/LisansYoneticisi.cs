/*
 * Manages the product license. Durum validates the license file through LisansDogrulayici and
 * caches the result for 60 seconds under a lock. EtkinlestirAsync sends a key to LisansIstemcisi,
 * stores the key on success for later renewal, clears the cache and logs the outcome.
 * YenileGerekirseAsync rereads that stored key and repeats the activation silently.
 */
using System.IO;
using System.Text;
using Renretec.Core.Sunucu;

namespace Renretec.Core.Lisans;

/// <summary>
/// Ürünün lisans mantığı: dosyadakini doğrular (kısa süreli önbellekle), lisans sunucusundan
/// etkinleştirir ve gerekirse saklı anahtarla yeniler.
/// </summary>
public sealed class LisansYoneticisi : ILisansKaynagi
{
    private readonly LisansDogrulayici _dogrulayici;
    private readonly string _lisansYolu;
    private readonly string _anahtarYolu;
    private readonly LisansIstemcisi _istemci;
    private readonly IGunluk _gunluk;
    private readonly object _kilit = new();
    private LisansSonucu _onbellek;
    private DateTime _onbellekZamani = DateTime.MinValue;

    public LisansYoneticisi(
        LisansDogrulayici dogrulayici, string lisansYolu, string anahtarYolu,
        LisansIstemcisi istemci, IGunluk gunluk)
    {
        _dogrulayici = dogrulayici;
        _lisansYolu = lisansYolu;
        _anahtarYolu = anahtarYolu;
        _istemci = istemci;
        _gunluk = gunluk;
    }

    public string Kaynak => "renretec-v1";

    /// <summary>Bu kaynağın kayıt sayfası yok.</summary>
    public string KayitSayfasi => null;

    public string MakineOzeti => _dogrulayici.BuMakineOzeti();

    /// <summary>
    /// Reads through the cache, so it can be up to 60 seconds stale. It is null when the result
    /// carries no Veri.
    /// </summary>
    public DateTimeOffset? SonYenileme => Durum().Veri?.Verilis;

    /// <summary>
    /// Narrows the client result to success, code, description and expiry. A missing license or
    /// missing data gives a null expiry.
    /// </summary>
    async Task<EtkinlestirmeSonucu> ILisansKaynagi.EtkinlestirAsync(string anahtar, CancellationToken iptal)
    {
        var s = await EtkinlestirAsync(anahtar, iptal).ConfigureAwait(false);
        return new EtkinlestirmeSonucu(s.Basarili, s.Kod, s.Aciklama, s.Lisans?.Veri?.GecerlilikSonu);
    }

    /// <summary>Önbellekli doğrulama. Önbellek 60 sn geçerli; etkinleştirme/yenilemede
    /// silinir.</summary>
    public LisansSonucu Durum()
    {
        lock (_kilit)
        {
            // A null cache (first call, or after Gecersizle) forces a reread. Otherwise a result
            // cached 61 seconds ago is refreshed, while one cached 59 seconds ago is returned
            // unchanged.
            if (_onbellek == null || DateTime.UtcNow - _onbellekZamani > TimeSpan.FromSeconds(60))
            {
                _onbellek = _dogrulayici.DosyaDogrula(_lisansYolu);
                _onbellekZamani = DateTime.UtcNow;
            }

            return _onbellek;
        }
    }

    public void Gecersizle()
    {
        lock (_kilit)
        {
            _onbellek = null;
        }
    }

    /// <summary>Anahtarı lisans sunucusunda doğrulatır. Başarıyla tamamlandığında anahtar
    /// dosyası diske yazılır — sonraki yenileme için.</summary>
    public async Task<LisansIstemcisi.Sonuc> EtkinlestirAsync(string anahtar, CancellationToken iptal)
    {
        // Without a client, activation returns a failure result instead of throwing. Nothing is
        // written, logged or invalidated.
        if (_istemci == null)
        {
            return new LisansIstemcisi.Sonuc(
                false, "sunucu_yok", "ayarlar.json'da lisansSunucusu tanimli degil.", null);
        }

        var sonuc = await _istemci.AlAsync(anahtar, iptal).ConfigureAwait(false);

        // Only a successful result persists the key. A failed attempt leaves any previously stored
        // key file untouched.
        if (sonuc.Basarili)
        {
            var klasor = Path.GetDirectoryName(_anahtarYolu);
            if (!string.IsNullOrEmpty(klasor))
            {
                Directory.CreateDirectory(klasor);
            }

            // Anahtar her zaman büyük harfle, BOM'suz UTF-8 olarak saklanır.
            await File.WriteAllTextAsync(_anahtarYolu,
                anahtar.Trim().ToUpperInvariant(),
                new UTF8Encoding(false), iptal).ConfigureAwait(false);
        }

        // Cleared whatever the outcome, so the next Durum reads the license file afresh instead of
        // returning a cached result.
        Gecersizle();
        _gunluk.Yaz(sonuc.Basarili ? "bilgi" : "uyari",
            $"Lisans etkinlestirme/yenileme: {sonuc.Kod} - {sonuc.Aciklama}");
        return sonuc;
    }

    /// <summary>Saklı anahtar varsa lisansı sessizce yenilemeyi dener.</summary>
    public async Task YenileGerekirseAsync(CancellationToken iptal)
    {
        // Returns silently when there is no client or no key has ever been stored.
        if (_istemci == null || !File.Exists(_anahtarYolu))
        {
            return;
        }

        var durum = Durum();

        // Bu durumlarda yenileme yarar sağlamaz.
        if (durum.Durum == LisansDurumu.Yok
            || durum.Durum == LisansDurumu.HenuzGecerliDegil
            || durum.Durum == LisansDurumu.MakineUyusmuyor)
        {
            return;
        }

        // The stored key is trimmed again before reuse, and a successful activation writes it back
        // in upper case.
        var anahtar = (await File.ReadAllTextAsync(_anahtarYolu, iptal).ConfigureAwait(false)).Trim();
        await EtkinlestirAsync(anahtar, iptal).ConfigureAwait(false);
    }
}
