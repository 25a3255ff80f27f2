/*
 * Declares three delegate types that each take a synchronous job over a fix source, fix writer or
 * model writer, plus a cancellation token, and return the job's JsonNode result as a task.
 */
using System.Text.Json.Nodes;
using Renretec.Core.Sunucu;

namespace Renretec.Core.Duzeltme;

public delegate Task<JsonNode> DuzeltmeKaynakCalistirici(Func<IDuzeltmeKaynagi, JsonNode> is_, CancellationToken iptal);
public delegate Task<JsonNode> DuzeltmeYaziciCalistirici(Func<IDuzeltmeYazici, JsonNode> is_, CancellationToken iptal);
public delegate Task<JsonNode> YaziciCalistirici(Func<IModelYazici, JsonNode> is_, CancellationToken iptal);
