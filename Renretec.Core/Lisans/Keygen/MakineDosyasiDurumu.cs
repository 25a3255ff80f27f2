/*
 * Ten outcomes of checking a machine file. Gecerli is member 0, so it is the default value.
 */
namespace Renretec.Core.Lisans.Keygen;

public enum MakineDosyasiDurumu
{
    Gecerli, BicimHatali, AlgoritmaKabulEdilmez, ImzaGecersiz,
    BaskaMakine, HenuzGecerliDegil, SuresiDoldu, LisansGecersiz, SaatGeriAlinmis, DurumKaydiGecersiz
}
