/*
 * Exception that carries an integer code and optional JSON data alongside its message.
 */
using System.Text.Json.Nodes;

namespace Renretec.Core.Sunucu;

public sealed class AracHatasi(int kod, string mesaj, JsonNode? veri = null) : Exception(mesaj)
{
    public int Kod { get; } = kod;

    public JsonNode? Veri { get; } = veri;
}
