/*
 * Two tools share one YonetmelikOturumu. The selection tool checks 'kume', 'profil' and 'bina'
 * from the request, passes them to the session's Sec, and returns the session's Durum. The status
 * tool only returns Durum. Parameter problems, including an ArgumentException thrown by Sec, reach
 * the caller as AracHatasi with code -32602.
 */
using System.Text.Json.Nodes;
using Renretec.Core.Sunucu;

namespace Renretec.Core.Yonetmelik;

/// <summary>
/// Çalışma yönetmeliği seçimi — <c>renretec_yonetmelik_sec</c> aracı.
/// </summary>
/// <remarks>
/// Seçim modele yazılmaz; eklentinin kendi ayar dosyasına yazılır
/// (<c>%APPDATA%\Renretec\yonetmelik_secimi.json</c>).
/// </remarks>
public sealed class YonetmelikSecAraci : IArac
{
    /// <summary>
    /// The session is injected, so both tools see the same selection state.
    /// </summary>
    private readonly YonetmelikOturumu _oturum;

    public YonetmelikSecAraci(YonetmelikOturumu oturum) => _oturum = oturum;
    public string Ad => "renretec_yonetmelik_sec";

    /// <summary>
    /// A new contract object is built on each read.
    /// </summary>
    public AracSozlesmesi Sozlesme => new("ayar-dosyasi", "ayar", false, AracSozlesmesi.TumYillar, new[] { "Secim modele degil %APPDATA%\\Renretec\\yonetmelik_secimi.json'a yazilir.", "Revit icinde hic calistirilmadi; yalniz Revit'siz testler var." }, []);

    public string Aciklama => "Calisma yonetmeligi kumesini secer: 'TR' (Turk yonetmeligi; istege bagli 'profil' orn. TR-mimari ve 'bina' bilgisi) ya da 'SERBEST' (yalniz model kalitesi denetimleri; yonetmelik denetimleri kosmaz, HATA verilmez). UK/US secilemez (dogrulanmis kaynak yok). Secim modele yazilmaz, eklentinin ayar dosyasina yazilir. Secim yoksa varsayilan TR.";

    public bool SaltOkunur => true;

    /// <summary>
    /// Selecting needs a license, while the status tool below does not.
    /// </summary>
    public bool LisansGerekir => true;

    /// <summary>
    /// Only 'kume' is marked required; the descriptions list the profile fields that the
    /// precondition patterns read.
    /// </summary>
    public JsonObject GirdiSemasi => Sema.Nesne(
        ("kume", "string", "TR ya da SERBEST.", true),
        ("profil", "string", "TR profili (orn. TR-tum, TR-tasiyici, TR-mimari, TR-elektrik, TR-mekanik). Verilmezse TR-tum.", false),
        ("bina", "object", "Bina bilgisi (yalniz TR): asansor, katAdedi, insaatAlani, kullanim, kullanimSinifi, yagmurlama, yuksekBina. Bilinmeyen alan reddedilir.", false));

    public Task<JsonNode> CalistirAsync(JsonObject p, System.Threading.CancellationToken iptal)
    {
        // A missing, non-string, empty or whitespace-only 'kume' is rejected before the session is
        // touched.
        var kume = p["kume"] is JsonValue v && v.TryGetValue<string>(out var x) ? x : null;
        if (string.IsNullOrWhiteSpace(kume))
        {
            throw new AracHatasi(-32602, "'kume' zorunlu: TR ya da SERBEST.");
        }
        string? profil = null;
        // An explicit JSON null reads as a null node here, so it is treated the same as leaving
        // 'profil' out.
        if (p["profil"] != null)
        {
            // A non-string value, or a string longer than 100 characters, is rejected.
            if (p["profil"] is not JsonValue pv || !pv.TryGetValue<string>(out profil) || profil == null || profil.Length > 100)
            {
                throw new AracHatasi(-32602, "'profil' en cok 100 karakterlik bir dize olmali.");
            }
        }
        JsonObject? bina = null;
        if (p["bina"] != null)
        {
            // Only a JSON object is accepted; an array or a plain value throws.
            bina = p["bina"] as JsonObject
                   ?? throw new AracHatasi(-32602, "'bina' bir nesne olmali.");
        }

        try
        {
            // Sec receives the raw 'kume' text; any checking of its value and of the 'bina' fields
            // is left to the session.
            _oturum.Sec(kume!, profil, bina);
        }
        catch (ArgumentException hata)
        {
            // The message from Sec is passed through unchanged, with the same code as the local
            // parameter checks.
            throw new AracHatasi(-32602, hata.Message);
        }

        // The reply is the session state after selection, the same shape the status tool returns.
        return Task.FromResult<JsonNode>(_oturum.Durum());
    }
}

/// <summary>Salt okunur: yönetmelik durumu (secilen kume, profil, bina ve kural sayıları).</summary>
public sealed class YonetmelikDurumAraci : IArac
{
    private readonly YonetmelikOturumu _oturum;

    public YonetmelikDurumAraci(YonetmelikOturumu oturum) => _oturum = oturum;
    public string Ad => "renretec_yonetmelik_durum";

    public AracSozlesmesi Sozlesme => AracSozlesmesi.BelgesizOkuma();

    public string Aciklama => "Etkin calisma yonetmeligi kumesi (TR/SERBEST), profil, bina bilgisi ve kural sayilari (HATA/UYARI/bina disi). Secim yoksa varsayilan TR oldugunu soyler. Salt okunur, lisanssiz calisir.";

    public bool SaltOkunur => true;

    /// <summary>
    /// Reading the status needs no license, unlike changing the selection.
    /// </summary>
    public bool LisansGerekir => false;

    public Task<JsonNode> CalistirAsync(JsonObject p, System.Threading.CancellationToken iptal)
    {
        // Parameters are ignored; the session state is returned as is.
        return Task.FromResult<JsonNode>(_oturum.Durum());
    }
}
