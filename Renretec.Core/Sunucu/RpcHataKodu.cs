/*
 * The values -32700 to -32603 are the reserved JSON-RPC 2.0 codes for parse error, invalid
 * request, method not found, invalid params and internal error.
 */
namespace Renretec.Core.Sunucu;

/// <summary>JSON-RPC hata kodları.</summary>
public static class RpcHataKodu
{
    public const int AyristirmaHatasi = -32700;
    public const int GecersizIstek = -32600;
    public const int YontemYok = -32601;
    public const int GecersizParametre = -32602;
    public const int IcHata = -32603;
    /// <summary>
    /// From here on the codes run consecutively from -32001 to -32009. They fall inside the -32000
    /// to -32099 range that JSON-RPC 2.0 leaves for server-defined errors.
    /// </summary>
    public const int LisansGecersiz = -32001;
    public const int ZamanAsimi = -32002;
    public const int RevitHazirDegil = -32003;
    public const int KapiReddetti = -32004;
    public const int YanitCokBuyuk = -32005;
    public const int BelgeUyusmuyor = -32006;
    public const int AnlikDegisti = -32007;
    public const int ImlecGecersiz = -32008;
    public const int DosyaCiktisiKapali = -32009;
}
