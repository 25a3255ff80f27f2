using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Renretec.Core.Lisans.Keygen;

/// <summary>
/// Keygen tabanli ticari lisans yoneticisi.
///
/// - Acilista YEREL dogrulama: imzali ve suresi gecmemis makine dosyasi
///   gecerliyse arac internet olmadan da acilir.
/// - Yenileme en fazla ayarlardaki aralikta bir yapilir; ag hatasinda mevcut
///   gecerli dosya korunur, sunucu lisansi reddederse dosya kenara tasinir.
/// - Son gorulen zaman kaydi, tarih geri almaya karsi dogrulamada kullanilir.
/// </summary>
public sealed class KeygenLisansYoneticisi
{
    private readonly KeygenIstemcisi _istemci;
    private readonly KeygenAyarlari _a;
    private readonly string _klasor;
    private readonly Func<DateTimeOffset> _saat;
    private readonly string _parmakIzi;

    public KeygenLisansYoneticisi(KeygenIstemcisi istemci, KeygenAyarlari ayarlar,
        string klasor, string parmakIzi, Func<DateTimeOffset>? saat = null)
    {
        _istemci = istemci;
        _a = ayarlar;
        _klasor = klasor;
        _parmakIzi = parmakIzi;
        _saat = saat ?? (() => DateTimeOffset.UtcNow);
    }

    public string AnahtarYolu => Path.Combine(_klasor, "keygen_anahtar.txt");
    public string MakineDosyasiYolu => Path.Combine(_klasor, "keygen_makine.lic");
    public string DurumYolu => Path.Combine(_klasor, "keygen_durum.json");
    public string ParmakIzi => _parmakIzi;

    /// <summary>
    /// Kod -> ekranda gosterilecek Turkce aciklama.
    /// Bilinmeyen kodlar icin kodu ve ham sunucu yanitini iceren genel bir aciklama uretilir.
    /// </summary>
    public static string Turkce(string kod, string ham) => kod switch
    {
        "AG" => "Lisans sunucusuna ulasilamadi. Internet baglantinizi kontrol edin.",

        "NOT_FOUND" or "LICENSE_INVALID" =>
            "Bu lisans anahtari bulunamadi. Anahtari dogru kopyaladiginizdan emin olun.",
        "SUSPENDED" or "LICENSE_SUSPENDED" => "Bu lisans askiya alinmis.",
        "LICENSE_EXPIRED" or "EXPIRED" => "Bu lisansin suresi dolmus.",
        "BANNED" or "LICENSE_BANNED" => "Bu lisansin sahibi engellenmis.",
        "LICENSE_NOT_ALLOWED" =>
            "Sunucu ayari eksik: politikada 'Authentication strategy' LICENSE olmali (yonetici icin).",
        "TOO_MANY_MACHINES" or "MACHINE_LIMIT_EXCEEDED" =>
            "Bu lisans baska bir bilgisayarda etkin. Once orada 'Lisansi birak' deyin.",
        "FINGERPRINT_TAKEN" =>
            "Bu bilgisayar baska bir lisans anahtariyla etkinlestirilmis. Once o anahtarla 'Lisansi birak' deyin.",

        // Bu arac kalp atisi gondermez; sunucu politikasi kalp atisi isterse
        // kullaniciya yoneticiye yonelik bir aciklama gosterilir.
        "HEARTBEAT_NOT_STARTED" =>
            "Lisans sunucusu bu bilgisayardan kalp atisi bekliyor; Renretec kalp atisi gondermez. "
            + "Yonetici icin: lisans politikasinda kalp atisi (heartbeat) kapali olmali.",
        "HEARTBEAT_DEAD" =>
            "Bu bilgisayarin lisans kaydi sunucuda 'kalp atisi durmus' gorunuyor; Renretec "
            + "kalp atisi gondermez. Yonetici icin: lisans politikasinda kalp atisi "
            + "(heartbeat) kapali olmali.",

        _ => $"Lisans islemi basarisiz ({kod}): {ham}",
    };

    // ------------------------------------------------------------------
    // Son gorunme kaydi
    // ------------------------------------------------------------------

    private DateTimeOffset? SonGorulen()
    {
        try
        {
            if (!File.Exists(DurumYolu)) return null;
            using var d = JsonDocument.Parse(File.ReadAllText(DurumYolu));
            // Any read or parse problem is reported as no record, which lets SonGorulenYaz
            // overwrite it.
            return d.RootElement.GetProperty("sonGorulen").GetDateTimeOffset();
        }
        catch (Exception ex) when (ex is IOException or JsonException or KeyNotFoundException
            or FormatException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Son gorulen zamani yalnizca ileri tasir; kayittaki zaman daha yeni ya da
    /// esitse dokunmaz. Yazma hatalari yok sayilir.
    /// </summary>
    private void SonGorulenYaz(DateTimeOffset t)
    {
        // Compares against the stored time so that an earlier clock reading can never move
        // last-seen backwards.
        var mevcut = SonGorulen();
        if (mevcut.HasValue && mevcut.Value >= t) return;

        try { AtomikYaz(DurumYolu, DurumJson(t)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Stored as UTC round-trip text so that the GetDateTimeOffset parse gets back the exact
    /// instant.
    /// </summary>
    private static string DurumJson(DateTimeOffset t) =>
        new JsonObject { ["sonGorulen"] = t.ToUniversalTime().ToString("o") }.ToJsonString();

    // ------------------------------------------------------------------
    // Atomik okuma/yazma ve kilit toleransi. Sadece aracin yazdigi dosyalar:
    // anahtar (etkinlestirmede), lisans (etkinlestir/yenile), durum defteri.
    // ------------------------------------------------------------------

    internal static void AtomikYaz(string yol, string icerik)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(yol)!);
        // A unique temp name in the same folder keeps the Move on one volume, so readers see
        // either the old content or the new content, never a half-written file.
        var gecici = yol + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // Bilincli olarak BOM'suz — imzali icerigin baytlari oldugu gibi dogrulanir.
        File.WriteAllText(gecici, icerik, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        // Retries the replace up to 9 times with growing waits (50, 100, ... 450 ms), for a file
        // briefly locked by another reader. The tenth failure, or any other exception, deletes the
        // temp file and rethrows.
        for (int i = 1; ; i++)
        {
            try { File.Move(gecici, yol, overwrite: true); break; }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && i < 10)
            { Thread.Sleep(50 * i); }
            catch
            {
                try { File.Delete(gecici); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                throw;
            }
        }
    }

    private static string? OkuYenidenDene(string yol)
    {
        // Up to 4 retries with waits of 50–200 ms. The fifth IO or access failure propagates to
        // the caller. A missing file returns null with no retry.
        for (int i = 1; ; i++)
        {
            try { return File.Exists(yol) ? File.ReadAllText(yol) : null; }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && i < 5)
            { Thread.Sleep(50 * i); }
        }
    }

    // ------------------------------------------------------------------
    // Durum sorgulari
    // ------------------------------------------------------------------

    /// <summary>Sunucu lisansi reddettiginde makine dosyasinin tasindigi yol.</summary>
    public string ReddedilenYolu => MakineDosyasiYolu + ".reddedildi";

    /// <summary>Asil dosya yok ama reddedilmis bir kopya var.</summary>
    public bool Reddedildi => !File.Exists(MakineDosyasiYolu) && File.Exists(ReddedilenYolu);

    public bool DosyaVar => File.Exists(MakineDosyasiYolu);

    public string? KayitliAnahtar() => OkuYenidenDene(AnahtarYolu)?.Trim();

    public MakineDosyasiSonucu Durum()
    {
        var metin = OkuYenidenDene(MakineDosyasiYolu);
        if (metin is null)
            return new MakineDosyasiSonucu(MakineDosyasiDurumu.BicimHatali, "Bu bilgisayarda lisans yok.",
                null, null, null, null, null, null);

        var simdi = _saat();
        var (durumKaydi, sonGorulen) = DurumKaydiOku();
        var sonuc = MakineDosyasi.Dogrula(metin, _a.EcdsaAcikAnahtarPem, _parmakIzi, simdi, sonGorulen);

        // Durum kaydi yoksa ya da bozuksa gecerli dosya bile kabul edilmez.
        if (sonuc.Gecerli && durumKaydi is DurumKaydi.Eksik or DurumKaydi.Bozuk)
            return sonuc with { Durum = MakineDosyasiDurumu.DurumKaydiGecersiz,
                Aciklama = LisansPolitikasi.DurumKaydiMetni(durumKaydi == DurumKaydi.Eksik) };

        // Last-seen only moves forward, and only while the record is readable and well formed. A
        // corrupt record is never overwritten here.
        if (sonuc.Gecerli && durumKaydi == DurumKaydi.Var) SonGorulenYaz(simdi);
        return sonuc;
    }

    /// <summary>Durum kaydinin okunusu: var / eksik / bozuk / okunamadi. Bozuk
    /// durum kaydi zaman bilgisi olarak kullanilmaz.</summary>
    public (DurumKaydi Kayit, DateTimeOffset? Zaman) DurumKaydiOku()
    {
        string? metin;
        try { metin = OkuYenidenDene(DurumYolu); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return (DurumKaydi.Okunamadi, null); }
        if (metin is null) return (DurumKaydi.Eksik, null);
        try
        {
            using var d = JsonDocument.Parse(metin);
            if (d.RootElement.ValueKind != JsonValueKind.Object
                || !d.RootElement.TryGetProperty("sonGorulen", out var sg)
                || sg.ValueKind != JsonValueKind.String)
                return (DurumKaydi.Bozuk, null);
            return (DurumKaydi.Var, sg.GetDateTimeOffset());
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException)
        { return (DurumKaydi.Bozuk, null); }
    }

    /// <summary>Reddedilen makine dosyasinin bu bilgisayar icin dogrulama sonucu;
    /// kopya yoksa ya da okunamazsa null.</summary>
    public MakineDosyasiSonucu? ReddedilenDurum()
    {
        string? metin;
        try { metin = OkuYenidenDene(ReddedilenYolu); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        // There is no last-seen time here, so the refused copy is checked for signature, machine
        // and expiry only.
        return metin is null ? null
            : MakineDosyasi.Dogrula(metin, _a.EcdsaAcikAnahtarPem, _parmakIzi, _saat(), null);
    }

    /// <summary>Yerel dogrulama ile aracin acilip acilamayacagi.
    /// <see cref="GerekirseYenileAsync"/> surekliligi uzatir.</summary>
    public bool AracCalisabilirMi() => Durum().Gecerli;

    // ------------------------------------------------------------------
    // Etkinlestir / yenile / birak
    // ------------------------------------------------------------------

    public sealed record Sonuc(bool Basarili, string Kod, string Aciklama, MakineDosyasiSonucu? Dosya = null);

    /// <summary>Anahtari sunucuda dogrular, gerekirse bu makineyi lisansa baglar,
    /// makine dosyasini alir ve ONCE YEREL dogrular. Sadece dogrularsa kaydeder.</summary>
    public async Task<Sonuc> EtkinlestirAsync(string anahtar, string makineAdi, CancellationToken iptal = default)
    {
        anahtar = anahtar.Trim();
        // Rejects keys outside 8–256 characters or containing inner whitespace before any network
        // call is made.
        if (anahtar.Length is < 8 or > 256 || anahtar.Any(char.IsWhiteSpace))
            return new Sonuc(false, "BICIM", "Lisans anahtari bicimi gecersiz.");

        var d = await _istemci.AnahtarDogrulaAsync(anahtar, _parmakIzi, iptal).ConfigureAwait(false);
        if (d.AgHatasi) return new Sonuc(false, "AG", Turkce("AG", d.Aciklama));

        if (d.LisansId is null)
            return new Sonuc(false, d.Kod, Turkce(d.Kod == "" ? "NOT_FOUND" : d.Kod, d.Aciklama));

        if (!d.Gecerli)
        {
            // Lisans bu makineye henuz bagli degil: suresi dolmadiysa makine etkinlestirilir.
            if (d.Kod is "NO_MACHINE" or "NO_MACHINES" or "FINGERPRINT_SCOPE_MISMATCH")
            {
                var yerelKabulSiniri = d.LisansBitis;
                // Server time is preferred over the local clock, so an expired licence cannot be
                // activated by turning the clock back. The check is inclusive: a licence ending
                // exactly now counts as expired.
                if (yerelKabulSiniri is { } sonGecerli
                    && (d.SunucuSaati ?? _saat()) >= sonGecerli)
                {
                    return new Sonuc(false, "EXPIRED", Turkce("EXPIRED", d.Aciklama));
                }

                var et = await _istemci.MakineEtkinlestirAsync(anahtar,
                    d.LisansId, _parmakIzi, makineAdi, "windows", iptal).ConfigureAwait(false);
                // FINGERPRINT_TAKEN with exactly this detail text is treated as success, because
                // the machine is already registered and its file can be fetched. Any other wording
                // of the same code is still returned as an error.
                if (!et.Basarili && !(et.HataKodu == "FINGERPRINT_TAKEN"
                                      && et.HataAciklama == "has already been taken"))
                {
                    return new Sonuc(false, et.HataKodu ?? "", Turkce(et.HataKodu ?? "", et.HataAciklama ?? ""));
                }
            }
            else return new Sonuc(false, d.Kod, Turkce(d.Kod, d.Aciklama));
        }

        return await DosyaAlVeKaydetAsync(anahtar, iptal).ConfigureAwait(false);
    }

    /// <summary>Sunucudan lisans dosyasi alip ONCE YEREL dogrular, sonra kaydeder.</summary>
    private async Task<Sonuc> DosyaAlVeKaydetAsync(string anahtar, CancellationToken iptal)
    {
        var (yanit, metin) = await _istemci.MakineDosyasiAlAsync(anahtar, _parmakIzi, iptal).ConfigureAwait(false);
        if (yanit.AgHatasi) return new Sonuc(false, "AG", Turkce("AG", yanit.HataAciklama ?? ""));
        if (!yanit.Basarili || metin is null)
            return new Sonuc(false, yanit.HataKodu ?? "BICIM", Turkce(yanit.HataKodu ?? "BICIM", yanit.HataAciklama ?? "Yanitta makine dosyasi yok."));

        var simdi = _saat();
        var sonuc = MakineDosyasi.Dogrula(metin, _a.EcdsaAcikAnahtarPem, _parmakIzi, simdi, null);
        // A file rejected only because its licence end is at or before its issue time is reported
        // as EXPIRED rather than as a verification failure. Without an issue time, the local clock
        // is used instead.
        if (!sonuc.Gecerli && sonuc.Durum == MakineDosyasiDurumu.LisansGecersiz
            && sonuc.LisansBitis is { } gecerlilik && gecerlilik <= (sonuc.Verilis ?? simdi))
            return new Sonuc(false, "EXPIRED", Turkce("EXPIRED", ""), sonuc);
        if (!sonuc.Gecerli)
            return new Sonuc(false, "DOGRULAMA", "Sunucudan gelen lisans dogrulanamadi: " + sonuc.Aciklama, sonuc);

        // Nothing is written until local verification has passed. The key goes first and the state
        // record last, so a failure partway never leaves a new machine file without the key that
        // renews it.
        AtomikYaz(AnahtarYolu, anahtar);
        AtomikYaz(MakineDosyasiYolu, metin);
        // The state record starts at the later of the file's issue time and the local clock, so a
        // clock running behind the server does not leave a last-seen time older than the issue
        // time. Verilis is read with ! because a file that passed Dogrula is assumed to carry an
        // issue time.
        AtomikYaz(DurumYolu, DurumJson(sonuc.Verilis!.Value > simdi ? sonuc.Verilis.Value : simdi));

        return new Sonuc(true, "TAMAM",
            $"Lisans etkin. Internetsiz {sonuc.GecerlilikSonu:yyyy-MM-dd HH:mm} UTC'ye kadar calisir.", sonuc);
    }

    /// <summary>Kayitli anahtarla sunucudan yeni imzali dosya alir. Mevcut dosya
    /// gecerliyse ve <see cref="KeygenAyarlari.YenilemeAraligi"/> dolmadiysa
    /// (zorla verilmedikce) yenileme yapilmaz.</summary>
    public async Task<Sonuc> GerekirseYenileAsync(bool zorla = false, CancellationToken iptal = default)
    {
        var anahtar = KayitliAnahtar();
        if (anahtar is null || !File.Exists(MakineDosyasiYolu))
            return new Sonuc(false, "YOK", "Bu bilgisayarda lisans yok; once etkinlestirin.");

        var mevcut = Durum();
        // Renewal is skipped only when the current file is valid and was issued less than
        // YenilemeAraligi ago. For example, with a 24 h interval and an issue time 10 h ago, no
        // request is sent. If the clock has moved backwards, the difference is negative and also
        // counts as fresh.
        if (!zorla && mevcut.Gecerli && mevcut.Verilis is { } son
            && _saat() - son < _a.YenilemeAraligi)
        {
            return new Sonuc(true, "GEREKMEDI", "Yenileme gerekmedi (son yenileme 1 gunden yeni).", mevcut);
        }

        var sonuc = await DosyaAlVeKaydetAsync(anahtar, iptal).ConfigureAwait(false);

        // Basari ya da gecici hata: mevcut dosya korunur.
        if (sonuc.Basarili || sonuc.Kod is "AG" or "DOGRULAMA" or "BICIM")
            return sonuc with { Dosya = sonuc.Dosya ?? mevcut };

        // Sunucu lisansi gercekten reddettiyse makine dosyasi kenara tasinir.
        if (sonuc.Kod is "LICENSE_SUSPENDED" or "LICENSE_EXPIRED" or "LICENSE_BANNED"
            or "LICENSE_INVALID" or "NOT_FOUND")
        {
            // Moving the file instead of deleting it keeps the refused copy readable through
            // ReddedilenDurum. Reddedildi becomes true once the original is gone.
            File.Move(MakineDosyasiYolu, ReddedilenYolu, overwrite: true);
        }

        return sonuc;
    }

    /// <summary>Lisansi bu bilgisayardan birakir. Sunucu basarili ya da 404 donerse
    /// anahtar, makine dosyasi ve reddedilen kopya silinir.</summary>
    public async Task<Sonuc> BirakAsync(CancellationToken iptal = default)
    {
        var anahtar = KayitliAnahtar();
        if (anahtar is null)
            return new Sonuc(false, "YOK", "Bu bilgisayarda lisans yok.");

        var yanit = await _istemci.MakineBirakAsync(anahtar, _parmakIzi, iptal).ConfigureAwait(false);
        if (yanit.AgHatasi)
            return new Sonuc(false, "AG", Turkce("AG", yanit.HataAciklama ?? ""));
        // Sunucu makineyi bulamazsa (404) yerel dosyalar yine de temizlenir.
        if (!yanit.Basarili && yanit.Durum != System.Net.HttpStatusCode.NotFound)
            return new Sonuc(false, yanit.HataKodu ?? "", Turkce(yanit.HataKodu ?? "", yanit.HataAciklama ?? ""));

        foreach (var dosya in new[] { AnahtarYolu, MakineDosyasiYolu, ReddedilenYolu })
            if (File.Exists(dosya)) File.Delete(dosya);

        return new Sonuc(true, "TAMAM", "Lisans bu bilgisayardan birakildi; baska bilgisayarda etkinlestirebilirsiniz.");
    }

    /// <summary>Durum kaydi okunusu: var / eksik / bozuk / okunamadi.</summary>
    public enum DurumKaydi { Var, Eksik, Bozuk, Okunamadi }
}
