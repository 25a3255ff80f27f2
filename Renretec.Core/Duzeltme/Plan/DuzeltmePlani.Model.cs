/*
 * Wraps a JSON root for a correction plan, with access to its "E" map of elements keyed by uid and
 * its "belge" object, whole-tree snapshot and restore, and an exception carrying a code.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Renretec.Core.Duzeltme.Plan;

public sealed partial class DuzeltmePlani
{
}

public sealed class DzModel
{
    public JsonObject Kok { get; private set; }
    public DzModel(JsonObject kok) => Kok = kok;

    public JsonObject E => (JsonObject)Kok["E"]!;
    public JsonObject Belge => (JsonObject)Kok["belge"]!;
    /// <summary>
    /// Deep clone, so edits to the copy leave this tree untouched.
    /// </summary>
    public DzModel Kopya() => new((JsonObject)Kok.DeepClone());
    /// <summary>
    /// Adopts the other model's root by reference, without copying it.
    /// </summary>
    public void Yukle(DzModel once) => Kok = once.Kok;
    public bool Has(string uid) => uid is not null && E.ContainsKey(uid);
    public JsonObject El(string uid) => E[uid] as JsonObject ?? throw new KeyNotFoundException(uid);
    public JsonObject? ElVeyaNull(string? uid) => uid is null || !E.TryGetPropertyValue(uid, out var n) ? null : n as JsonObject;
    /// <summary>
    /// A missing or non-array entry yields a detached new array, so additions to it never reach
    /// Kok.
    /// </summary>
    public JsonArray Dizi(string ad) => Kok[ad] as JsonArray ?? new JsonArray();
    public JsonObject Nesne(string ad) => Kok[ad] as JsonObject ?? new JsonObject();
}

public sealed class DzHata : Exception
{
    public string Kod { get; }
    public string Mesaj { get; }
    public DzHata(string kod, string mesaj = "") : base($"{kod}: {mesaj}") { Kod = kod; Mesaj = mesaj; }
}
