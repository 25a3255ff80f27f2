// Belge.cs — stand-in for the Autodesk Revit API, written for this project (not Autodesk code): the in-memory
// Document (element table, versions, changed elements), transactions and transaction groups with rollback by
// snapshot, failures and the failures preprocessor.
namespace Autodesk.Revit.DB
{
    using Autodesk.Revit.DB.Architecture;
    using RevitHata = Autodesk.Revit.Exceptions;

    public class Document
    {
        internal readonly SortedDictionary<long, Element> Tablo = new();
        internal readonly Dictionary<string, Element> UidTablo = new(StringComparer.Ordinal);
        internal long SonId;
        internal string Baslik = "", Yol = "";
        internal bool SaltOkunur, Paylasimli, AileBelgesi, Degisti;
        internal Guid OlusturmaGuid;
        internal int KayitSayisi;
        internal long ProjeBilgisiId = -1, AktifGorunusId = -1;
        internal readonly List<FailureMessage> Uyarilar = new();
        internal Autodesk.Revit.ApplicationServices.ControlledApplication? Uygulama;

        // Versions: Gecmis[0] is the loaded state; each committed transaction appends one entry.
        internal Guid Surum = Guid.NewGuid();
        internal readonly List<SurumKaydi> Gecmis = new();
        // The running transaction and what it changed so far.
        internal Transaction? AcikIslem;
        internal HashSet<long> Olusan = new(), Degisen = new(), Silinen = new();
        internal List<FailureMessageAccessor> Bildirilen = new();

        internal Document() => Gecmis.Add(new SurumKaydi(Surum, new(), new(), new()));

        public string Title => Baslik;
        public string PathName => Yol;
        public bool IsReadOnly => SaltOkunur;
        /// <summary>True while a Transaction is open (a group alone does not make the document modifiable).</summary>
        public bool IsModifiable => AcikIslem != null;
        public bool IsModified => Degisti;
        public bool IsFamilyDocument => AileBelgesi;
        public bool IsWorkshared => Paylasimli;
        public Guid CreationGUID => OlusturmaGuid;
        public ProjectInfo? ProjectInformation => GetElement(new ElementId(ProjeBilgisiId)) as ProjectInfo;
        public Autodesk.Revit.Creation.Document Create => new(this);

        public Element? GetElement(ElementId id) => id is not null && Tablo.TryGetValue(id.Value, out var e) ? e : null;
        public Element? GetElement(string uniqueId) => uniqueId is not null && UidTablo.TryGetValue(uniqueId, out var e) ? e : null;

        public static DocumentVersion GetDocumentVersion(Document doc) => new(doc.Surum, doc.KayitSayisi);

        /// <summary>
        /// Elements created / modified since the given version, over the committed transactions after it. Like
        /// Revit, deleted ids are reported only for workshared documents.
        /// </summary>
        public DocumentDifference GetChangedElements(Guid startingVersion)
        {
            int i = Gecmis.FindIndex(s => s.Surum == startingVersion);
            if (i < 0) throw new RevitHata.ArgumentException("startingVersion is not a version of this document.");
            HashSet<long> olusan = new(), degisen = new(), silinen = new();
            foreach (var s in Gecmis.Skip(i + 1))
            {
                olusan.UnionWith(s.Olusan);
                degisen.UnionWith(s.Degisen.Where(x => !olusan.Contains(x)));
                foreach (var x in s.Silinen)
                {
                    degisen.Remove(x);
                    if (!olusan.Remove(x)) silinen.Add(x);
                }
            }
            return new DocumentDifference(olusan, degisen, Paylasimli ? silinen : new HashSet<long>());
        }

        public IList<FailureMessage> GetWarnings() => Uyarilar.ToList();

        /// <summary>The stand-in keeps derived data current on every change, so there is nothing to regenerate.</summary>
        public void Regenerate() { }

        /// <summary>Deletes the element and what depends on it (hosted elements, tags of it, viewports of a deleted view).</summary>
        public ICollection<ElementId> Delete(ElementId elementId)
        {
            var e = GetElement(elementId) ?? throw new RevitHata.ArgumentException("The element does not exist in the document.");
            DegisiklikIzni();
            var silinecek = new List<long>();
            void Topla(Element x)
            {
                if (silinecek.Contains(x.IdNo)) return;
                silinecek.Add(x.IdNo);
                foreach (var b in Tablo.Values.Where(b => b.Bagimli(x.IdNo)).ToList()) Topla(b);
            }
            Topla(e);
            foreach (var id in silinecek)
            {
                var x = Tablo[id];
                Tablo.Remove(id);
                UidTablo.Remove(x.UniqueId);
                if (!Olusan.Remove(id)) Silinen.Add(id);
                Degisen.Remove(id);
            }
            return silinecek.Select(i => new ElementId(i)).ToList();
        }

        public ElementId GetDefaultFamilyTypeId(ElementId familyCategoryId) =>
            Tablo.Values.OfType<ElementType>().FirstOrDefault(t => t.VarsayilanTip && t.Kat is { } k && (long)k == familyCategoryId.Value)?.Id
            ?? ElementId.InvalidElementId;

        /// <summary>The room whose plan outline holds the point and whose height range holds its Z.</summary>
        public Room? GetRoomAtPoint(XYZ point) =>
            Tablo.Values.OfType<Room>().FirstOrDefault(r => r.IcindeMi(point));

        // ---------------- stand-in internals ----------------

        /// <summary>Adds an element loaded from the model file (no transaction needed).</summary>
        internal void Yukle(Element e)
        {
            e.Doc = this;
            if (Tablo.ContainsKey(e.IdNo)) throw new InvalidDataException($"duplicate element id {e.IdNo}");
            if (string.IsNullOrEmpty(e.Uid)) e.Uid = "stand-in-" + e.IdNo;
            if (UidTablo.ContainsKey(e.Uid)) throw new InvalidDataException($"duplicate uniqueId {e.Uid}");
            Tablo[e.IdNo] = e;
            UidTablo[e.Uid] = e;
            SonId = Math.Max(SonId, e.IdNo);
        }

        /// <summary>Adds an element created by an API call inside the running transaction.</summary>
        internal T Ekle<T>(T e) where T : Element
        {
            DegisiklikIzni();
            e.IdNo = ++SonId;
            e.Uid = Guid.NewGuid().ToString() + "-" + e.IdNo.ToString("x8");
            Yukle(e);
            Olusan.Add(e.IdNo);
            return e;
        }

        /// <summary>Revit refuses model changes outside a transaction.</summary>
        internal void DegisiklikIzni()
        {
            if (AcikIslem == null)
                throw new RevitHata.InvalidOperationException("Modification of the document is forbidden outside of a transaction.");
        }

        internal void Degistirildi(Element e)
        {
            DegisiklikIzni();
            if (!Olusan.Contains(e.IdNo)) Degisen.Add(e.IdNo);
        }

        internal Anlik AnlikAl() => new(this);

        internal void Bildir(FailureMessageAccessor hata)
        {
            DegisiklikIzni();
            Bildirilen.Add(hata);
        }

        internal void DegisiklikOlayi() => Uygulama?.DegisiklikBildir(this);
    }

    internal sealed record SurumKaydi(Guid Surum, HashSet<long> Olusan, HashSet<long> Degisen, HashSet<long> Silinen);

    /// <summary>A copy of the whole element table and every element's state, restored by rollback.</summary>
    internal sealed class Anlik
    {
        readonly Document _d;
        readonly List<(Element E, ElemanDurumu D)> _tablo;
        readonly Guid _surum;
        readonly int _gecmis, _uyari;
        readonly long _sonId;
        readonly bool _degisti;
        internal Anlik(Document d)
        {
            _d = d;
            _tablo = d.Tablo.Values.Select(e => (e, e.D.Kopya())).ToList();
            _surum = d.Surum; _gecmis = d.Gecmis.Count; _sonId = d.SonId; _degisti = d.Degisti; _uyari = d.Uyarilar.Count;
        }
        internal bool Farkli => _d.Gecmis.Count != _gecmis;
        internal void GeriYukle()
        {
            _d.Tablo.Clear(); _d.UidTablo.Clear();
            foreach (var (e, durum) in _tablo)
            {
                e.D = durum.Kopya();
                _d.Tablo[e.IdNo] = e;
                _d.UidTablo[e.UniqueId] = e;
            }
            _d.Surum = _surum; _d.SonId = _sonId; _d.Degisti = _degisti;
            _d.Gecmis.RemoveRange(_gecmis, _d.Gecmis.Count - _gecmis);
            _d.Uyarilar.RemoveRange(_uyari, _d.Uyarilar.Count - _uyari);
        }
    }

    public class DocumentVersion
    {
        internal DocumentVersion(Guid surum, int kayit) { VersionGUID = surum; NumberOfSaves = kayit; }
        public int NumberOfSaves { get; }
        public Guid VersionGUID { get; }
    }

    public class DocumentDifference
    {
        readonly HashSet<long> _o, _d, _s;
        internal DocumentDifference(HashSet<long> o, HashSet<long> d, HashSet<long> s) { _o = o; _d = d; _s = s; }
        static ISet<ElementId> Kume(HashSet<long> k) => new HashSet<ElementId>(k.OrderBy(x => x).Select(x => new ElementId(x)));
        public ISet<ElementId> GetCreatedElementIds() => Kume(_o);
        public ISet<ElementId> GetModifiedElementIds() => Kume(_d);
        public ISet<ElementId> GetDeletedElementIds() => Kume(_s);
    }

    // ---------------- transactions ----------------

    public class Transaction : IDisposable
    {
        readonly Document _d;
        TransactionStatus _durum = TransactionStatus.Uninitialized;
        FailureHandlingOptions _secenek = new();
        Anlik? _anlik;

        /// <summary>
        /// This stub ignores the name, whereas Revit shows a transaction's name as its entry in the
        /// undo list.
        /// </summary>
        public Transaction(Document document, string name) => _d = document;

        public TransactionStatus Start()
        {
            if (_durum != TransactionStatus.Uninitialized) throw new RevitHata.InvalidOperationException("The transaction has already been started.");
            if (_d.AcikIslem != null) throw new RevitHata.InvalidOperationException("Another transaction is already open in the document.");
            if (_d.SaltOkunur) throw new RevitHata.InvalidOperationException("The document is read-only.");
            _anlik = _d.AnlikAl();
            _d.AcikIslem = this;
            _d.Olusan = new(); _d.Degisen = new(); _d.Silinen = new(); _d.Bildirilen = new();
            return _durum = TransactionStatus.Started;
        }

        /// <summary>
        /// Runs the failures preprocessor over the failures posted in the transaction (if any); ProceedWithRollBack,
        /// or an error left unresolved, rolls the transaction back. Otherwise the changes become a new document
        /// version and DocumentChanged is raised.
        /// </summary>
        public TransactionStatus Commit()
        {
            if (_durum != TransactionStatus.Started) throw new RevitHata.InvalidOperationException("The transaction has not been started.");
            var hatalar = _d.Bildirilen;
            if (hatalar.Count > 0 && _secenek.Onislemci is { } on)
            {
                var erisim = new FailuresAccessor(hatalar, _secenek);
                var sonuc = on.PreprocessFailures(erisim);
                _secenek = erisim.Secenek;
                if (sonuc == FailureProcessingResult.ProceedWithRollBack) return GeriAl();
            }
            if (hatalar.Any(h => h.GetSeverity() != FailureSeverity.Warning)) return GeriAl();
            // Warnings nobody deleted stay in the document, as in Revit.
            foreach (var h in hatalar)
                _d.Uyarilar.Add(new FailureMessage(h.Tanim, h.GetDescriptionText(), h.GetSeverity(), h.GetFailingElementIds()));

            _d.Surum = Guid.NewGuid();
            _d.Gecmis.Add(new SurumKaydi(_d.Surum, _d.Olusan, _d.Degisen, _d.Silinen));
            _d.Degisti = true;
            Bitir();
            _durum = TransactionStatus.Committed;
            _d.DegisiklikOlayi();
            return _durum;
        }

        public TransactionStatus RollBack()
        {
            if (_durum != TransactionStatus.Started) throw new RevitHata.InvalidOperationException("The transaction has not been started.");
            return GeriAl();
        }

        TransactionStatus GeriAl()
        {
            _anlik!.GeriYukle();
            Bitir();
            return _durum = TransactionStatus.RolledBack;
        }

        void Bitir()
        {
            _d.AcikIslem = null;
            _d.Olusan = new(); _d.Degisen = new(); _d.Silinen = new(); _d.Bildirilen = new();
        }

        public TransactionStatus GetStatus() => _durum;
        public FailureHandlingOptions GetFailureHandlingOptions() => _secenek.Kopya();
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => _secenek = options.Kopya();
        /// <summary>Disposing a transaction that is still running rolls it back.</summary>
        public void Dispose() { if (_durum == TransactionStatus.Started) GeriAl(); }
    }

    public class TransactionGroup : IDisposable
    {
        readonly Document _d;
        TransactionStatus _durum = TransactionStatus.Uninitialized;
        Anlik? _anlik;

        /// <summary>
        /// The name is ignored here, whereas Revit uses a group's name for the single undo entry
        /// that Assimilate leaves.
        /// </summary>
        public TransactionGroup(Document document, string name) => _d = document;

        public TransactionStatus Start()
        {
            if (_durum != TransactionStatus.Uninitialized) throw new RevitHata.InvalidOperationException("The transaction group has already been started.");
            if (_d.AcikIslem != null) throw new RevitHata.InvalidOperationException("A transaction group cannot be started inside a transaction.");
            _anlik = _d.AnlikAl();
            return _durum = TransactionStatus.Started;
        }

        /// <summary>Undoes every transaction committed in the group.</summary>
        public TransactionStatus RollBack()
        {
            Bitmeli();
            if (_d.AcikIslem != null) throw new RevitHata.InvalidOperationException("A transaction is still open in the group.");
            bool geriAlinan = _anlik!.Farkli;
            _anlik.GeriYukle();
            _durum = TransactionStatus.RolledBack;
            if (geriAlinan) _d.DegisiklikOlayi();
            return _durum;
        }

        /// <summary>Keeps the group's transactions as one undo step.</summary>
        public TransactionStatus Assimilate()
        {
            // This stub keeps no undo list, so Assimilate only marks the group committed, and each
            // transaction stays a separate entry in Gecmis. Revit instead merges the group's
            // transactions into one undo step.
            Bitmeli();
            if (_d.AcikIslem != null) throw new RevitHata.InvalidOperationException("A transaction is still open in the group.");
            return _durum = TransactionStatus.Committed;
        }

        void Bitmeli()
        {
            if (_durum != TransactionStatus.Started) throw new RevitHata.InvalidOperationException("The transaction group has not been started.");
        }

        /// <summary>Disposing a group that is still running rolls it back.</summary>
        public void Dispose()
        {
            if (_durum != TransactionStatus.Started) return;
            _d.AcikIslem?.Dispose();
            RollBack();
        }
    }

    // ---------------- failures ----------------

    public class FailureHandlingOptions
    {
        internal IFailuresPreprocessor? Onislemci;
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { Onislemci = preprocessor; return this; }
        /// <summary>
        /// This stub ignores the flag and returns the same options object unchanged. In Revit, the
        /// flag sets whether failures are cleared after a rollback.
        /// </summary>
        public FailureHandlingOptions SetClearAfterRollback(bool clearAfterRollback) => this;
        internal FailureHandlingOptions Kopya() => (FailureHandlingOptions)MemberwiseClone();
    }

    public interface IFailuresPreprocessor { FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor); }

    public class FailuresAccessor
    {
        readonly List<FailureMessageAccessor> _hatalar;
        internal FailureHandlingOptions Secenek;
        internal FailuresAccessor(List<FailureMessageAccessor> hatalar, FailureHandlingOptions secenek) { _hatalar = hatalar; Secenek = secenek; }
        public IList<FailureMessageAccessor> GetFailureMessages() => _hatalar.ToList();
        public void DeleteWarning(FailureMessageAccessor failure)
        {
            if (failure.GetSeverity() != FailureSeverity.Warning) throw new RevitHata.ArgumentException("Only warnings can be deleted.");
            _hatalar.Remove(failure);
        }
        public FailureHandlingOptions GetFailureHandlingOptions() => Secenek.Kopya();
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => Secenek = options.Kopya();
    }

    public class FailureMessageAccessor
    {
        readonly string _metin;
        readonly FailureSeverity _onem;
        readonly List<ElementId> _elemanlar;
        internal FailureMessageAccessor(FailureDefinitionId? tanim, string metin, FailureSeverity onem, IEnumerable<ElementId> elemanlar)
        { Tanim = tanim; _metin = metin; _onem = onem; _elemanlar = elemanlar.ToList(); }
        internal FailureDefinitionId? Tanim { get; }
        public string GetDescriptionText() => _metin;
        public ICollection<ElementId> GetFailingElementIds() => _elemanlar.ToList();
        public FailureSeverity GetSeverity() => _onem;
    }

    /// <summary>A warning stored in the document (Document.GetWarnings).</summary>
    public class FailureMessage
    {
        readonly FailureDefinitionId _tanim;
        readonly string _metin;
        readonly FailureSeverity _onem;
        readonly List<ElementId> _elemanlar;
        internal FailureMessage(FailureDefinitionId? tanim, string metin, FailureSeverity onem, IEnumerable<ElementId> elemanlar)
        { _tanim = tanim ?? new FailureDefinitionId(Guid.Empty); _metin = metin; _onem = onem; _elemanlar = elemanlar.ToList(); }
        public FailureDefinitionId GetFailureDefinitionId() => _tanim;
        public string GetDescriptionText() => _metin;
        public FailureSeverity GetSeverity() => _onem;
        public ICollection<ElementId> GetFailingElements() => _elemanlar.ToList();
    }

    public class FailureDefinitionId
    {
        internal FailureDefinitionId(Guid guid) => Guid = guid;
        public Guid Guid { get; }
    }

    /// <summary>Read by reflection: nested public static classes with public static FailureDefinitionId properties.</summary>
    public static class BuiltInFailures
    {
        public static class GeneralFailures
        {
            public static FailureDefinitionId DuplicateValue { get; } = new(new Guid("6e2d6a3c-55f0-4b63-a2a6-0d4a3f1f0a01"));
        }
    }
}
