/*
 * Wraps one open Revit document for write tools. Reads go through a fresh reader, view and
 * worksharing queries go to the document directly, and every change goes through the shared
 * transaction gate. Uygulama.YaziciIsi builds one per request on the main queue, so the document,
 * gate and cancellation token it holds belong to that single call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using Autodesk.Revit.DB;
using Renretec.Core.Duzeltme;
using Renretec.Core.Sorgu;

namespace Renretec.Revit.Araclar;

/// <summary>
/// IModelYazici'nin Revit gercegi: okuyucu acik belgeden taze uretilir, tum yazim islem kapisindan gecer.
/// </summary>
public sealed class RevitModelYazici : IModelYazici
{
    private readonly Document _belge;
    private readonly IslemKapisi _kapi;
    private readonly CancellationToken _iptal;

    public RevitModelYazici(Document belge, IslemKapisi kapi, CancellationToken iptal)
    {
        _belge = belge;
        _kapi = kapi;
        _iptal = iptal;
    }

    /// <summary>
    /// Each call makes a new reader over the same document and token, so no reader state is carried
    /// between calls.
    /// </summary>
    public IModelOkuyucu Okuyucu() => new RevitModelOkuyucu(_belge, _iptal);

    public bool Paylasimli => _belge.IsWorkshared;

    public GorunusBilgisi? Gorunus(long id)
    {
        // An id that resolves to no element, or to an element that is not a view, yields null
        // rather than an exception.
        if (_belge.GetElement(new ElementId(id)) is not Autodesk.Revit.DB.View gorunum) return null;
        // The locked and perspective flags can only be true for 3D views; every other view type
        // reports false for both.
        var kitlidir = gorunum is View3D g && g.IsLocked;
        var perspektif = gorunum is View3D p && p.IsPerspective;
        return new GorunusBilgisi(id, gorunum.Name, gorunum.ViewType.ToString(), gorunum.IsTemplate, kitlidir, perspektif);
    }

    public IReadOnlySet<long> GorunusteGorunenler(long gorunusId, IReadOnlyCollection<long> kimlikler)
    {
        // Empty input returns early with an empty set instead of building an id-set filter from an
        // empty list.
        if (kimlikler.Count == 0) return new HashSet<long>();
        var aday = kimlikler.Select(i => new ElementId(i)).ToList();
        // Collecting against the view id limits results to elements in that view, with element
        // types excluded. Intersecting with the candidate ids returns the subset of the input that
        // appears there.
        return new FilteredElementCollector(_belge, new ElementId(gorunusId))
            .WhereElementIsNotElementType()
            .WherePasses(new ElementIdSetFilter(aday))
            .ToElementIds()
            .Select(i => i.Value)
            .ToHashSet();
    }

    public JsonObject KapidanGecir(string islemAdi, Action<IModelDegistirici> govde, bool onizle, IReadOnlyCollection<long> markKonusu)
        => _kapi.Calistir(_belge, islemAdi, doc => govde(new RevitModelDegistirici(doc)), onizle, null, markKonusu);

    public IReadOnlyList<SahiplikDurumu> SahiplikDurumlari(IReadOnlyCollection<long> kimlikler)
    {
        var sonuc = new List<SahiplikDurumu>();
        foreach (var kimlik in kimlikler)
        {
            var id = new ElementId(kimlik);
            var checkout = WorksharingUtils.GetCheckoutStatus(_belge, id, out var sahip);
            var guncelleme = WorksharingUtils.GetModelUpdatesStatus(_belge, id);
            // Produces one entry per input id, in input order and with duplicates kept; an empty
            // owner name becomes null.
            sonuc.Add(new SahiplikDurumu(kimlik, checkout.ToString(), guncelleme.ToString(), string.IsNullOrEmpty(sahip) ? null : sahip));
        }
        return sonuc;
    }
}
