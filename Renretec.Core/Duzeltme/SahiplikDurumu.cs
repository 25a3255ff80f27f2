/*
 * Sorts worksharing ownership states into rejections and elements whose ownership could be taken,
 * then turns the decision into a JSON report. Ver checks each state against the two fixed value
 * lists before any other rule, so a value outside them is rejected, never interpreted.
 */
namespace Renretec.Core.Duzeltme;

/// <summary>
/// Bir elemanin Worksharing paylasimli modele gore SAHIPLIK durumu. Degerler elle teyitli
/// listelerle sinirli; Revit yeni bir deger dondururse BILINMEYEN → ret (fail-closed).
/// </summary>
public sealed record SahiplikDurumu(long Id, string Checkout, string Guncellik, string Sahip);

public static class SahiplikKarari
{
    public static readonly IReadOnlyList<string> CheckoutDegerleri = new[]
    {
        "NotOwned",
        "OwnedByCurrentUser",
        "OwnedByOtherUser"
    };

    public static readonly IReadOnlyList<string> GuncellikDegerleri = new[]
    {
        "CurrentWithCentral",
        "UpdatedInCentral",
        "DeletedInCentral",
        "NotYetInCentral"
    };

    /// <summary>Karar ve rapor alanlari: <c>ErkenRet</c> = reddedilen elemanlar ve nedenleri,
    /// <c>Alinacak</c> = sahipligi alinabilecek (kimseye ait olmayan) elemanlar.</summary>
    public sealed record Sonuc(
        bool Izin,
        IReadOnlyList<(long Id, string Neden)> ErkenRet,
        IReadOnlyList<long> Alinacak);

    /// <param name="sahiplikAl">true → sahipligi alinacak eleman olsa da izin verilir.</param>
    public static Sonuc Ver(IEnumerable<SahiplikDurumu> durumlar, bool sahiplikAl)
    {
        var erkenRet = new List<(long Id, string Neden)>();
        var alinacak = new List<long>();
        // Id'ye gore sirali → deterministik rapor.
        foreach (var d in durumlar.OrderBy(x => x.Id))
        {
            // This check comes first, so an unlisted Checkout or Guncellik is rejected even if the
            // other value would trigger a later rule.
            if (!CheckoutDegerleri.Contains(d.Checkout) || !GuncellikDegerleri.Contains(d.Guncellik))
            {
                erkenRet.Add((d.Id, $"bilinmeyen sahiplik durumu ({d.Checkout}/{d.Guncellik})"));
                continue;
            }
            // Rejected whatever its Guncellik is, so the central-state reason below never applies
            // to such elements.
            if (d.Checkout == "OwnedByOtherUser")
            {
                erkenRet.Add((d.Id, "baskasinda: " + (string.IsNullOrEmpty(d.Sahip)
                    ? "(sahip adi yok)"
                    : d.Sahip)));
                continue;
            }
            // This applies even to NotOwned or OwnedByCurrentUser elements.
            if (d.Guncellik == "UpdatedInCentral" || d.Guncellik == "DeletedInCentral")
            {
                erkenRet.Add((d.Id, d.Guncellik == "UpdatedInCentral"
                    ? "merkezde guncellenmis: once merkezden yeniden yukleyin (Reload Latest)"
                    : "merkezde silinmis"));
                continue;
            }
            else if (d.Checkout == "NotOwned")
            {
                // Only NotOwned elements with CurrentWithCentral or NotYetInCentral get here;
                // OwnedByCurrentUser elements with those states pass without being listed.
                alinacak.Add(d.Id);
            }
        }

        // Example: no rejections and two NotOwned ids give Izin false unless sahiplikAl is true;
        // empty input gives Izin true.
        return new Sonuc(erkenRet.Count == 0 && (alinacak.Count == 0 || sahiplikAl), erkenRet, alinacak);
    }

    /// <summary>
    /// Both lists are cut to their first 100 entries, but the count fields report the full sizes.
    /// </summary>
    public static System.Text.Json.Nodes.JsonObject Rapor(Sonuc s) => new()
    {
        ["izin"] = s.Izin,
        ["erkenRet"] = new System.Text.Json.Nodes.JsonArray(
            s.ErkenRet.Take(100)
                .Select(x => (System.Text.Json.Nodes.JsonNode)new System.Text.Json.Nodes.JsonObject { ["id"] = x.Id, ["neden"] = x.Neden })
                .ToArray()),
        ["erkenRetSayisi"] = s.ErkenRet.Count,
        ["alinacak"] = YazanArac.Dizi(s.Alinacak.Take(100)),
        ["alinacakSayisi"] = s.Alinacak.Count,
        ["not"] = "Revit'in yerel onbellek degeri (merkeze gidilmedi); kesin degil. "
            + "Paylasimli modelde yazma su an kapali; sahiplik alma acilmadi."
    };
}
