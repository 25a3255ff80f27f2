/*
 * A read-only sheet source whose only member returns a PaftaDokumu.
 */
namespace Renretec.Core.Pafta;

public interface IPaftaKaynagi
{
    PaftaDokumu Dokum();
}
