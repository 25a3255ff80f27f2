/*
 * Delegates that run a synchronous job over a sheet source or writer under a cancellation token
 * and return its JsonNode as a task.
 */
using System.Text.Json.Nodes;

namespace Renretec.Core.Pafta;

public delegate Task<JsonNode> PaftaCalistirici(Func<IPaftaKaynagi, JsonNode> is_, CancellationToken iptal);
public delegate Task<JsonNode> PaftaYaziciCalistirici(Func<IPaftaYazici, JsonNode> is_, CancellationToken iptal);
