/*
 * Delegates that run a synchronous job over a dimensioning source or writer under a cancellation
 * token and return its JsonNode result as a task.
 */
using System.Text.Json.Nodes;

namespace Renretec.Core.Olculendirme;

public delegate Task<JsonNode> OlculendirmeCalistirici(Func<IOlculendirmeKaynagi, JsonNode> is_, CancellationToken iptal);
public delegate Task<JsonNode> OlculendirmeYaziciCalistirici(Func<IOlculendirmeYazici, JsonNode> is_, CancellationToken iptal);
