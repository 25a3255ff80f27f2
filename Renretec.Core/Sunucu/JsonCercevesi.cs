/*
 * Splits a byte stream into complete top-level JSON objects by counting brace and bracket depth
 * while ignoring characters inside strings. Parser state and the partial buffer persist across
 * Besle calls, so an object split over several chunks is emitted once its closing brace arrives.
 * Each returned array holds exactly one object.
 */
namespace Renretec.Core.Sunucu;

/// <summary>
/// Akan baytlardan dengeli parantez sayacıyla JSON gövdesi ayırır (dize içi kaçışlar hariç).
/// </summary>
public sealed class JsonCerceveOkuyucu
{
    /// <summary>
    /// 4 MiB (4 × 1024 × 1024).
    /// </summary>
    public const int VarsayilanAzamiBayt = 4_194_304;

    private readonly List<byte> _tampon = new();
    private readonly int _azamiBayt;
    private int _derinlik;
    private bool _dizgide;
    private bool _kacis;
    private bool _basladi;

    public JsonCerceveOkuyucu(int azamiBayt = VarsayilanAzamiBayt) => _azamiBayt = azamiBayt;

    public List<byte[]> Besle(ReadOnlySpan<byte> veri)
    {
        var cikti = new List<byte[]>();
        foreach (var b in veri)
        {
            // Between messages only whitespace and BOM bytes may appear; anything other than '{'
            // is rejected.
            if (!_basladi)
            {
                // BOM ve gövde öncesi boşluklar atlanır
                if (b is 0x20 or 0x0D or 0x0A or 0x09 or 0xEF or 0xBB or 0xBF) continue;
                if (b != (byte)'{') throw new CerceveHatasi("Mesaj '{' ile baslamali (toplu istek desteklenmez).");
                _basladi = true;
            }

            _tampon.Add(b);
            // The limit counts bytes from the opening '{' of the current message.
            if (_tampon.Count > _azamiBayt) throw new CerceveHatasi($"Mesaj {_azamiBayt} bayt sinirini asti.");

            if (_dizgide)
            {
                // An escape consumes exactly one following byte, so \" does not end the string.
                if (_kacis) _kacis = false;
                else if (b == '\\') _kacis = true;
                else if (b == '"') _dizgide = false;
                continue;
            }

            switch (b)
            {
                case (byte)'"': _dizgide = true; break;
                case (byte)'{' or (byte)'[': _derinlik++; break;
                case (byte)'}' or (byte)']':
                    _derinlik--;
                    if (_derinlik < 0) throw new CerceveHatasi("Dengesiz parantez.");
                    // Depth returning to zero completes the message. The buffer is reset and the
                    // reader waits for the next '{'.
                    if (_derinlik == 0)
                    {
                        cikti.Add(_tampon.ToArray());
                        _tampon.Clear();
                        _basladi = false;
                    }
                    break;
            }
        }
        return cikti;
    }

    /// <summary>
    /// True while a message has started but not yet closed.
    /// </summary>
    public bool YarimMesajVar => _basladi;

    public sealed class CerceveHatasi(string m) : Exception(m);
}

/// <summary>Hiçbir şey yazmayan günlük.</summary>
public sealed class BosGunluk : IGunluk { public void Yaz(string seviye, string mesaj) { } }
