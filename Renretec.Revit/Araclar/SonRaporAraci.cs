/*
 * Returns a read-only status report that needs no document and no licence. It holds the gate's
 * most recent operation report, the dialogs the DiyalogKoruyucu recorded as closed, and, when a
 * report file path was supplied, the last few entries of that file. The work is synchronous, and
 * the result is wrapped in an already completed task.
 */
using System.Text.Json.Nodes;
using Renretec.Core;
using Renretec.Core.Sunucu;

namespace Renretec.Revit.Araclar;

/// <summary>
/// Son Revit değişikliğinin kalite-kapısı raporu (uyarılar/hatalar/sonuç) ve
/// araçlar çalışırken kapatılan (otomatik dismiss edilen) pencereler. Salt
/// okunur ve lisans gerektirmez.
/// </summary>
public sealed class SonRaporAraci : IArac
{
    private readonly IslemKapisi _kapi;
    private readonly DiyalogKoruyucu _diyalog;
    private readonly string? _raporDosyasi;

    public SonRaporAraci(IslemKapisi kapi, DiyalogKoruyucu d, string? raporDosyasi = null)
    {
        _kapi = kapi;
        _diyalog = d;
        _raporDosyasi = raporDosyasi;
    }

    public string Ad => "renretec_son_rapor";
    /// <summary>
    /// BelgesizOkuma marks this as a read that needs no open document, which matches the licence
    /// and read-only flags below.
    /// </summary>
    public AracSozlesmesi Sozlesme => AracSozlesmesi.BelgesizOkuma();
    public string Aciklama =>
        "Son model degisikliginin raporu (uyarilar, hatalar, sonuc) ve araclar " +
        "calisirken kapatilan pencereler.";
    public bool SaltOkunur => true;
    public bool LisansGerekir => false;

    public Task<JsonNode> CalistirAsync(JsonObject p, CancellationToken iptal)
    {
        // Each string returned by _diyalog.Al() becomes one JSON array element, in the same order.
        var pencereler = new JsonArray(_diyalog.Al().Select(s => (JsonNode)s).ToArray());
        var sonuc = new JsonObject
        {
            ["sonIslem"] = _kapi.SonRapor,
            ["kapatilanPencereler"] = pencereler,
        };
        // Son kapı raporları: dosya yolu verilmiş ve okunabilirse eklenir (ek alan).
        if (_raporDosyasi is not null)
        {
            // Only IO and access-denied errors are caught here. On either one, the message goes
            // into sonKapiRaporlariHata and the rest of the report is still returned. Any other
            // exception propagates to the caller.
            try
            {
                // Asks KapiRaporDosyasi.Son for at most 5 entries from the file.
                var satirlar = Renretec.Core.Kapi.KapiRaporDosyasi.Son(_raporDosyasi, 5);
                sonuc["sonKapiRaporlari"] =
                    new JsonArray(satirlar.Select(r => (JsonNode)r).ToArray());
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                sonuc["sonKapiRaporlariHata"] = ex.Message;
            }
        }
        return Task.FromResult<JsonNode>(sonuc);
    }
}
