/*
 * Its only member returns a raw string for a given kod.
 */
namespace Renretec.Core.Ruhsat;

public interface IRuhsatHamKaynagi
{
    string Ham(string kod);
}
