/*
 * Keeps, per document key, an in-memory log of applied correction records and, per record id, a
 * state object, all guarded by one lock. Writes store deep clones and reads return deep clones, so
 * no caller ever holds a node that lives inside the store. UygulamaEkle appends one record with
 * its states, while GeriAlmaYaz swaps in a whole new log and overwrites one record's states.
 * Lookups on an unknown document return an empty array or object, null or zero instead of
 * throwing.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Renretec.Core.Duzeltme.Plan;

namespace Renretec.Core.Duzeltme;

/// <summary>
/// Uygulanan düzeltmelerin belge başına bellek içi günlüğü ve kayıt başına öğe durumları.
/// Tüm erişim kilit altında; dışarıya yalnız kopya verilir.
/// </summary>
public sealed class DuzeltmeGunlukDeposu
{
    private readonly object _kilit = new();
    private readonly Dictionary<string, BelgeGunlugu> _belgeler = new(StringComparer.Ordinal);

    public JsonArray GunlukKopya(string belge)
    {
        lock (_kilit)
            return _belgeler.TryGetValue(belge, out var bg) ? (JsonArray)bg.Gunluk.DeepClone() : new JsonArray();
    }

    /// <summary>
    /// Returns a clone of the first log entry whose kayitId matches, or null if the document or the
    /// entry is missing.
    /// </summary>
    public JsonObject? Kayit(string belge, string kayitId)
    {
        lock (_kilit)
            return _belgeler.TryGetValue(belge, out var bg)
                ? bg.Gunluk.OfType<JsonObject>().FirstOrDefault(k => DzPy.S(k["kayitId"]) == kayitId)?.DeepClone() as JsonObject
                : null;
    }

    public JsonObject Durumlar(string belge, string kayitId)
    {
        lock (_kilit)
            return _belgeler.TryGetValue(belge, out var bg) && bg.Durumlar.TryGetValue(kayitId, out var d)
                ? (JsonObject)d.DeepClone() : new JsonObject();
    }

    public int KayitSayisi(string belge)
    {
        lock (_kilit)
            return _belgeler.TryGetValue(belge, out var bg) ? bg.Gunluk.Count : 0;
    }

    public void UygulamaEkle(string belge, JsonObject kayit, JsonObject durumlar)
    {
        lock (_kilit)
        {
            if (!_belgeler.TryGetValue(belge, out var bg))
            {
                bg = new BelgeGunlugu();
                _belgeler[belge] = bg;
            }
            bg.Gunluk.Add(kayit.DeepClone());
            // A repeated kayitId overwrites the earlier states, but the log keeps both entries,
            // and Kayit still finds the first one.
            bg.Durumlar[DzPy.Sz(kayit["kayitId"])] = (JsonObject)durumlar.DeepClone();
        }
    }

    public void GeriAlmaYaz(string belge, JsonArray yeniGunluk, string kayitId, JsonObject durumlar)
    {
        lock (_kilit)
        {
            if (!_belgeler.TryGetValue(belge, out var bg))
            {
                bg = new BelgeGunlugu();
                _belgeler[belge] = bg;
            }
            // States of other records are left as they are, even for records the new log no longer
            // contains.
            bg.Gunluk = (JsonArray)yeniGunluk.DeepClone();
            bg.Durumlar[kayitId] = (JsonObject)durumlar.DeepClone();
        }
    }

    private sealed class BelgeGunlugu
    {
        /// <summary>
        /// Not readonly because GeriAlmaYaz replaces the whole array.
        /// </summary>
        public JsonArray Gunluk = new();
        public readonly Dictionary<string, JsonObject> Durumlar = new(StringComparer.Ordinal);
    }
}
