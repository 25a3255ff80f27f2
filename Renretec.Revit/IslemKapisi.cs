/*
 * Runs one document-changing body inside a Revit transaction group and keeps it only if the
 * quality gate passes. Calistir checks the name and the document, then opens a group and a
 * transaction. It runs the body, commits, and reads the elements changed since the version
 * captured before the transaction. It gives those to KaliteKapisi, then either assimilates the
 * group or rolls it back. Every outcome, including the exception paths, passes through Kaydet, so
 * SonRapor and the optional report file record failed runs too. UyariYakalayici is the failure
 * preprocessor for that transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Renretec.Core;
using Renretec.Core.Kapi;
using Renretec.Core.Sunucu;

namespace Renretec.Revit
{
    /// <summary>
    /// Her belge degistiren aracin tek gidisi: Islem Grubu -> Transaction -> degisen elemanlari oku ->
    /// kalite kapisi -> gecerse Assimilate, gecmezse RollBack. Onizleme ayni yoldan gecer ama her
    /// durumda geri alinir. Uyarilar silinip kaydedilir, hatalar islemi geri aldirir.
    /// Kismi ilerleme yoktur.
    /// </summary>
    public sealed class IslemKapisi
    {
        /// <summary>
        /// Names must start with "Renretec " and hold 1 to 80 further characters on one line, which
        /// keeps undo history entries recognisable.
        /// </summary>
        private static readonly Regex AdKurali = new Regex(@"^Renretec [^\r\n]{1,80}$", RegexOptions.CultureInvariant);
        private readonly Yapilandirma _ayar;
        private readonly string _raporDosyasi;   // kalici rapor dosyasi (null = kapali)
        /// <summary>
        /// The report from the most recent run, whatever its outcome; it is guarded by _kilit
        /// because SonRapor may be read from another thread.
        /// </summary>
        private JsonObject _sonRapor;
        private readonly object _kilit = new object();

        public IslemKapisi(Yapilandirma ayar, string raporDosyasi = null)
        {
            _ayar = ayar;
            _raporDosyasi = raporDosyasi;
        }

        /// <summary>
        /// Returns a deep copy taken under the lock, so callers can neither mutate the stored
        /// report nor observe it half-replaced.
        /// </summary>
        public JsonObject SonRapor { get { lock (_kilit) return (JsonObject)_sonRapor?.DeepClone(); } }

        public JsonObject Calistir(Document belge, string islemAdi, System.Action<Document> govde,
            bool onizle = false, IReadOnlyCollection<(string Ay, string Aile)> izinliCiftler = null,
            IReadOnlyCollection<long> markKonusu = null)
        {
            if (!AdKurali.IsMatch(islemAdi)) throw new AracHatasi(-32004, "Islem adi 'Renretec ' ile baslamali ve tek satir olmali: " + islemAdi);
            if (belge.IsReadOnly) throw new AracHatasi(-32004, "Belge salt okunur.");
            if (_ayar.KorumaliMi(belge.PathName)) throw new AracHatasi(-32004, "Bu belge korumali (ayarlar.json korumaliYollar). Yalniz salt okunur araclar calisir.");
            // IsModifiable is true while a transaction is already open, and opening a nested group
            // here would tie this run to that outer one.
            if (belge.IsModifiable) throw new AracHatasi(-32004, "Belgede zaten acik bir islem var; ic ice islem acilmaz.");

            var uyari = new UyariYakalayici();
            var rapor = new JsonObject
            {
                ["islem"] = islemAdi,
                ["belge"] = belge.Title,
                ["onizleme"] = onizle,
                ["baslangicUtc"] = System.DateTime.UtcNow.ToString("O"),
            };
            if (izinliCiftler != null && izinliCiftler.Count > 0)
            {
                rapor["kapiIzin"] = new JsonArray(izinliCiftler.Select(c => (JsonNode)new JsonArray(c.Ay, c.Aile)).ToArray());
            }
            // The snapshot must be taken before any change, and only the "kutu_tip" criterion uses
            // it to drop modified elements whose box type is unchanged.
            var onceki = _ayar.Kapi.DegisenOlcutu == "kutu_tip"
                ? RevitKapiToplayici.AnlikGoruntu(belge, _ayar.Kapi)
                : null;

            using var grup = new TransactionGroup(belge, islemAdi);
            if (grup.Start() != TransactionStatus.Started)
            {
                throw new AracHatasi(-32004, "Islem grubu baslatilamadi.");
            }
            // Captured before the transaction starts, so GetChangedElements(temel) later lists
            // exactly what the body and Revit's regeneration changed.
            var temel = Document.GetDocumentVersion(belge).VersionGUID;

            TransactionStatus tsonuc;
            using (var tr = new Transaction(belge, islemAdi))
            {
                var opt = tr.GetFailureHandlingOptions();
                // Routes warnings and errors from the commit to UyariYakalayici, which deletes
                // warnings and turns any error into a rollback.
                opt.SetFailuresPreprocessor(uyari);
                opt.SetClearAfterRollback(true);
                tr.SetFailureHandlingOptions(opt);
                if (tr.Start() != TransactionStatus.Started)
                {
                    grup.RollBack();
                    throw new AracHatasi(-32004, "Islem baslatilamadi.");
                }
                try
                {
                    govde(belge);
                }
                catch (Exception istisna)
                {
                    // The body may already have ended the transaction itself, so RollBack is only
                    // called while it is still Started; the group is always rolled back.
                    if (tr.GetStatus() == TransactionStatus.Started) tr.RollBack();
                    grup.RollBack();
                    rapor["sonuc"] = "geri_alindi_istisna";
                    rapor["istisna"] = istisna.Message;
                    Kaydet(rapor, uyari);
                    throw new AracHatasi(-32603, "Islem geri alindi: " + istisna.Message, (JsonObject)rapor.DeepClone());
                }
                // When the preprocessor requests ProceedWithRollBack, Commit reports a status
                // other than Committed, which is handled just below.
                tsonuc = tr.Commit();
            }
            // From here the transaction is committed, but only inside the still-open group, so
            // grup.RollBack can still undo all of it.
            if (tsonuc != TransactionStatus.Committed)
            {
                grup.RollBack();
                rapor["sonuc"] = "geri_alindi_" + tsonuc;
                Kaydet(rapor, uyari);
                throw new AracHatasi(-32004, "Islem Revit tarafindan geri alindi (hata).", (JsonObject)rapor.DeepClone());
            }

            KapiSonucu denetim;
            try
            {
                var degisim = belge.GetChangedElements(temel);
                var olusan = degisim.GetCreatedElementIds().ToList();
                var degisen = degisim.GetModifiedElementIds().ToList();
                rapor["olusan"] = olusan.Count;
                rapor["degisen"] = degisen.Count;
                rapor["silinen"] = degisim.GetDeletedElementIds().Count;
                if (onceki != null)
                {
                    // A modified id stays in the list if it was not in the snapshot, if its
                    // element can no longer be read or has no box type, or if KapiKurallari says
                    // the box type changed. For example, an id snapshotted with type T whose type
                    // T is judged unchanged is dropped.
                    degisen = degisen.Where(id =>
                    {
                        if (!onceki.TryGetValue(id.Value, out var oncekiTip)) return true;
                        var eleman = belge.GetElement(id);
                        var simdiki = eleman != null ? RevitKapiToplayici.KutuTipi(eleman) : null;
                        return simdiki == null || KapiKurallari.KutuTipDegisti(oncekiTip, simdiki);
                    }).ToList();
                    // This count is reported next to "degisen", which keeps the unfiltered total,
                    // so the two show how many modifications the filter removed.
                    rapor["degisenKutuTip"] = degisen.Count;
                }
                if (markKonusu != null && markKonusu.Count > 0) rapor["markKonusu"] = markKonusu.Count;

                // Created ids are always passed whole; only the modified list depends on the
                // kutu_tip filter, and markKonusu and izinliCiftler widen what is collected and
                // allowed.
                denetim = KaliteKapisi.Denetle(RevitKapiToplayici.Topla(belge, olusan, degisen, _ayar.Kapi, markKonusu), _ayar.Kapi, izinliCiftler);
            }
            catch (Exception istisna) when (istisna is not AracHatasi)
            {
                // Kapi denetlenemezse islem geri alinir ve ayri bir hata firlatilir.
                grup.RollBack();
                rapor["sonuc"] = "geri_alindi_kapi_denetlenemedi";
                rapor["istisna"] = istisna.Message;
                Kaydet(rapor, uyari);
                throw new AracHatasi(-32004, "Kalite kapisi calisamadi, islem geri alindi: " + istisna.Message, (JsonObject)rapor.DeepClone());
            }
            rapor["kapi"] = denetim.Json();
            // A preview is rolled back even when the gate passes, so it reports what would have
            // happened without leaving any change; only a rejected non-preview throws.
            if (onizle || !denetim.Gecti)
            {
                grup.RollBack();
                rapor["sonuc"] = onizle ? "onizleme_geri_alindi" : "geri_alindi_kapi";
                Kaydet(rapor, uyari);
                if (!onizle)
                {
                    // Every gate violation is joined into the message as "rule: description"
                    // separated by " | ", and a copy of the full report travels with the
                    // exception.
                    throw new AracHatasi(-32004, "Kalite kapisi reddetti, islem geri alindi: " +
                        string.Join(" | ", denetim.Ihlaller.Select(i => i.Kural + ": " + i.Aciklama)),
                        (JsonObject)rapor.DeepClone());
                }
                return (JsonObject)rapor.DeepClone();
            }
            // Assimilate merges the group into a single undo entry under the group name; its
            // status decides between "kaydedildi" and a "geri_alindi_grup_" outcome.
            var gsonuc = grup.Assimilate();
            rapor["sonuc"] = gsonuc == TransactionStatus.Committed ? "kaydedildi" : "geri_alindi_grup_" + gsonuc;
            Kaydet(rapor, uyari);
            if (gsonuc != TransactionStatus.Committed)
            {
                throw new AracHatasi(-32004, "Islem grubu birlestirilemedi.", (JsonObject)rapor.DeepClone());
            }
            return (JsonObject)rapor.DeepClone();
        }

        /// <summary>
        /// Adds warnings, errors and the end time to the report, then stores one deep copy as the
        /// latest report and passes another to the report file when one is configured. Because
        /// separate copies are used, later edits to the report here do not reach either of them.
        /// </summary>
        private void Kaydet(JsonObject rapor, UyariYakalayici y)
        {
            rapor["uyarilar"] = new JsonArray(y.Uyarilar.Select(s => (JsonNode)JsonValue.Create(s)).ToArray());
            rapor["hatalar"] = new JsonArray(y.Hatalar.Select(s => (JsonNode)JsonValue.Create(s)).ToArray());
            rapor["bitisUtc"] = System.DateTime.UtcNow.ToString("O");
            lock (_kilit) _sonRapor = (JsonObject)rapor.DeepClone();
            if (_raporDosyasi != null) KapiRaporDosyasi.Ekle(_raporDosyasi, (JsonObject)rapor.DeepClone());
        }
    }

    /// <summary>
    /// Warnings are recorded with the ids of their failing elements and then deleted, so they never
    /// block the commit or appear as a dialog. Any failure that is not a warning is recorded and
    /// makes the whole transaction roll back.
    /// </summary>
    public sealed class UyariYakalayici : IFailuresPreprocessor
    {
        public List<string> Uyarilar { get; } = new List<string>();
        public List<string> Hatalar { get; } = new List<string>();

        public FailureProcessingResult PreprocessFailures(FailuresAccessor erisim)
        {
            bool hataVar = false;
            foreach (var m in erisim.GetFailureMessages())
            {
                var metin = m.GetDescriptionText();
                // Ids are formatted with the invariant culture, so the bracketed list reads the
                // same whatever the machine's locale, for example "[101,102]".
                var id = string.Join(",", m.GetFailingElementIds().Select(i => i.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                if (m.GetSeverity() == FailureSeverity.Warning)
                {
                    Uyarilar.Add(metin + " [" + id + "]");
                    erisim.DeleteWarning(m);
                }
                else
                {
                    Hatalar.Add(m.GetSeverity() + ": " + metin + " [" + id + "]");
                    hataVar = true;
                }
            }
            // With warnings only, Continue lets the commit go ahead once the deleted warnings are
            // gone.
            if (!hataVar) return FailureProcessingResult.Continue;
            var secenek = erisim.GetFailureHandlingOptions();
            secenek.SetClearAfterRollback(true);
            erisim.SetFailureHandlingOptions(secenek);
            return FailureProcessingResult.ProceedWithRollBack;
        }
    }
}
