/*
 * Holds a run's results: a flag, a JSON output object, and lists of chains, findings, openings,
 * axes and walls, each starting empty.
 */
namespace Renretec.Core.Olculendirme;

/// <summary>olculendirme_kesin.py'nin sonuç sınıfı subset'i.</summary>
public sealed class PlanSonucu
{
    public bool Plan;
    public System.Text.Json.Nodes.JsonObject Cikti = new();
    public List<Zincir> Zincirler = new();
    public List<string> Bulgular = new();
    public List<Acik> Acikliklar = new();
    public List<Aks> Akslar = new();
    public List<Duvar> Duvarlar = new();
}
