/*
 * A delegate that runs a synchronous job over an IRuhsatHamKaynagi under a cancellation token and
 * returns its JsonNode as a task.
 */
using System.Text.Json.Nodes;

namespace Renretec.Core.Ruhsat;

public delegate Task<JsonNode> RuhsatCalistirici(Func<IRuhsatHamKaynagi, JsonNode> is_, CancellationToken iptal);
