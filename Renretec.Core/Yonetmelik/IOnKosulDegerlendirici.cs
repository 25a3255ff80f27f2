/*
 * Evaluates a precondition string against a building JsonObject. It returns one of three
 * OnKosulSonucu values together with a list named Eksikler. Hazir exposes a readiness flag.
 */
using System.Text.Json.Nodes;

namespace Renretec.Core.Yonetmelik;

public interface IOnKosulDegerlendirici
{
    (OnKosulSonucu Sonuc, IReadOnlyList<string> Eksikler) Degerlendir(string onKosul, JsonObject bina);
    bool Hazir { get; }
}

public enum OnKosulSonucu
{
    Kalir,
    Uygulanmaz,
    Bilinmiyor
}
