/*
 * Moves work from background threads onto Revit's main thread through a single ExternalEvent.
 * CalistirAsync queues an item and raises the event, and Execute drains the whole queue on the
 * main thread, completing each item's task. A three-state Durum field decides whether cancellation
 * or Execute gets each item. The same class also counts DocumentChanged events per document and
 * builds the identity that Execute uses to check, and afterwards record, which document a job runs
 * against.
 */
using System;
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Renretec.Core;
using Renretec.Core.Sunucu;

namespace Renretec.Revit
{
    /// <summary>
    /// Arka plan is parcaciginin gonderdigi isler external event ile Revit ana is
    /// parcaciginda sirayla çalışır; sonuç görev üzerinden arayana döner.
    /// </summary>
    public sealed class RevitCagirici : IExternalEventHandler
    {
        private readonly DiyalogKoruyucu _diyalog;
        private ExternalEvent _olay;
        private readonly ConcurrentQueue<IsKalemi> _kuyruk = new ConcurrentQueue<IsKalemi>();
        /// <summary>
        /// Change counts per document, keyed by Tanitici; the counter is only increased by
        /// DegisiklikSay and is read by Kimlik.
        /// </summary>
        private readonly ConcurrentDictionary<string, long> _degisiklik =
            new ConcurrentDictionary<string, long>(StringComparer.Ordinal);

        public RevitCagirici(DiyalogKoruyucu diyalog) { _diyalog = diyalog; }

        /// <summary>
        /// Must run before CalistirAsync, which otherwise throws because _olay is still null.
        /// </summary>
        public void Kur() => _olay = ExternalEvent.Create(this);

        public string GetName() => "Renretec";

        public Task<JsonNode> CalistirAsync(Func<UIApplication, JsonNode> isFonk, CancellationToken iptal)
        {
            if (_olay == null) throw new AracHatasi(-32003, "Revit baglantisi kurulmadi.");
            // The caller's BelgeBaglami.Iz is captured now, at enqueue time, because Execute runs
            // later on another thread.
            var kalem = new IsKalemi { Is = isFonk, Iz = BelgeBaglami.Iz };
            // If the token fires after Execute has claimed the item, the exchange fails and the
            // item's result comes from the work itself.
            iptal.Register(() =>
            {
                // İş henüz başlamadıysa iptal edilir ve zaman aşımı hatası döner;
                // başladıysa cevabı Execute verir.
                if (Interlocked.CompareExchange(ref kalem.Durum, IsKalemi.IptalEdildi, IsKalemi.Bekliyor) == IsKalemi.Bekliyor)
                {
                    kalem.Tamam.TrySetException(new AracHatasi(-32002,
                        "Revit isi baslatmadan zaman asimi doldu (Revit mesgul ya da bir pencere acik). Is CALISTIRILMADI."));
                }
            });
            _kuyruk.Enqueue(kalem);
            var istek = _olay.Raise();
            // A refused or timed-out Raise fails the task only if the item is still pending;
            // otherwise it is already running or cancelled and its task is settled elsewhere.
            if ((istek == ExternalEventRequest.Denied || istek == ExternalEventRequest.TimedOut)
                && Interlocked.CompareExchange(ref kalem.Durum, IsKalemi.IptalEdildi, IsKalemi.Bekliyor) == IsKalemi.Bekliyor)
            {
                kalem.Tamam.TrySetException(new AracHatasi(-32003, "Revit istegi kabul etmedi: " + istek));
            }
            return kalem.Tamam.Task;
        }

        public void DegisiklikSay(Document belge)
        {
            try
            {
                // The first change for a document stores 1, and each later one adds one.
                _degisiklik.AddOrUpdate(Tanitici(belge), 1L, (_, n) => n + 1);
            }
            catch (Exception)
            {
                // DocumentChanged içinde fırlatılan istisna Revit'i bozar; sessizce yutulur.
            }
        }

        private static string Tanitici(Document d)
        {
            return BelgeBaglami.TaniticiHesapla(d.CreationGUID.ToString(), d.PathName, d.Title);
        }

        /// <summary>
        /// A document with no recorded changes gets counter 0; a missing version gives 0 saves and
        /// a null version GUID.
        /// </summary>
        public BelgeKimligi Kimlik(Document d)
        {
            var kimlik = Tanitici(d);
            var surum = Document.GetDocumentVersion(d);
            _degisiklik.TryGetValue(kimlik, out var sayac);
            return BelgeBaglami.Olustur(d.CreationGUID.ToString(), d.PathName, d.Title,
                surum?.NumberOfSaves ?? 0, surum?.VersionGUID.ToString(), sayac, d.IsWorkshared);
        }

        public void Execute(UIApplication app)
        {
            // A single Raise may serve several queued items, so the loop empties the whole queue
            // rather than taking one.
            while (_kuyruk.TryDequeue(out var kalem))
            {
                // Items already claimed by cancellation or a refused Raise are skipped without
                // running.
                if (Interlocked.CompareExchange(ref kalem.Durum, IsKalemi.Calisiyor, IsKalemi.Bekliyor) != IsKalemi.Bekliyor) continue;
                // Dialogs are cancelled only while a queued job runs; finally clears the flag even
                // when the job throws.
                _diyalog.Etkin = true;
                try
                {
                    // Belge bağlamı doğrulaması: istemcinin beklediği belge açık değilse iş
                    // çalışmaz ve arayana hata döner.
                    var beklenen = kalem.Iz?.Beklenen;
                    if (beklenen != null)
                    {
                        // A document mismatch or a missing document throws before kalem.Is runs,
                        // and the catch below passes that error back to the caller.
                        var an = (app.ActiveUIDocument?.Document) ?? throw new AracHatasi(-32003, "Acik belge yok; istenen belge denetlenemedi. Is CALISTIRILMADI.");
                        BelgeBaglami.Denetle(beklenen, Kimlik(an));
                    }
                    var cevap = kalem.Is(app);
                    if (kalem.Iz != null)
                    {
                        var sonraki = app.ActiveUIDocument?.Document;
                        // Records the identity of whatever document is active after the job, which
                        // may differ from the one checked before it.
                        if (sonraki != null) kalem.Iz.Son = Kimlik(sonraki);
                    }
                    kalem.Tamam.TrySetResult(cevap);
                }
                catch (Exception istisna)
                {
                    kalem.Tamam.TrySetException(istisna);
                }
                finally { _diyalog.Etkin = false; }
            }
        }

        private sealed class IsKalemi
        {
            // Yarış kapatıcı: Bekliyor=0, Calisiyor=1, IptalEdildi=2. Execute ve iptal yolu
            // yalnız Bekliyor→{Calisiyor,IptalEdildi} geçişine KİM ÖNCE davranırsa onun sözü
            // geçerli olur — böylece Revit içinde çalışan iş ASLA sahte "çalışmadı" cevabı
            // alamaz, iptal başlamamış işi gerçekten durdurur.
            public const int Bekliyor = 0, Calisiyor = 1, IptalEdildi = 2;
            /// <summary>
            /// A public field rather than a property, because Interlocked.CompareExchange needs a
            /// ref to it.
            /// </summary>
            public int Durum;
            public required Func<UIApplication, JsonNode> Is { get; init; }
            public BelgeIzi Iz { get; init; }
            /// <summary>
            /// RunContinuationsAsynchronously keeps the caller's awaiting code from running inline
            /// on Revit's thread inside TrySetResult or TrySetException.
            /// </summary>
            public TaskCompletionSource<JsonNode> Tamam { get; } = new TaskCompletionSource<JsonNode>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }
}
