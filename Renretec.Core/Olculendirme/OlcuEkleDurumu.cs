/*
 * Three outcomes of adding a dimension. Eklendi is member 0, so it is also the default value.
 */
namespace Renretec.Core.Olculendirme;

public enum OlcuEkleDurumu
{
    Eklendi,
    ReferansYok,
    Olusturulamadi
}
