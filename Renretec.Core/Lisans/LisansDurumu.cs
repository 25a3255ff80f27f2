/*
 * Fifteen members in all. Gecerli is member 0, so an unassigned LisansDurumu has the value
 * Gecerli.
 */
namespace Renretec.Core.Lisans;

/// <summary>Doğrulamanın sonucu.</summary>
public enum LisansDurumu
{
    Gecerli, GecerliYenilenmeli,
    Yok, Bicimsiz, BilinmeyenSurum, BilinmeyenAnahtar, ImzaGecersiz,
    UrunUyusmuyor, MakineUyusmuyor, HenuzGecerliDegil, SuresiDoldu, SaatGeriAlinmis,
    SunucuReddetti, DenemeBitti, DurumKaydiGecersiz
}
