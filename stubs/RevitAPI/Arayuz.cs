// Arayuz.cs — stand-in for the Autodesk Revit API, written for this project (not Autodesk code): the add-in side
// of Revit — IExternalApplication, external events (queued here, run by the host's loop in RevitStandIn), the
// UI application / document and the DocumentChanged and DialogBoxShowing events.
using System.Collections.Concurrent;

namespace Autodesk.Revit.ApplicationServices
{
    using Autodesk.Revit.DB.Events;

    public class ControlledApplication
    {
        internal ControlledApplication() { }
        public event EventHandler<DocumentChangedEventArgs>? DocumentChanged;
        public string VersionNumber => "2025";
        public string SubVersionNumber => "2025.0";
        internal void DegisiklikBildir(Autodesk.Revit.DB.Document d) => DocumentChanged?.Invoke(this, new DocumentChangedEventArgs(d));
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class DocumentChangedEventArgs : EventArgs
    {
        readonly Document _d;
        internal DocumentChangedEventArgs(Document d) => _d = d;
        public Document GetDocument() => _d;
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class DialogBoxShowingEventArgs : EventArgs
    {
        internal DialogBoxShowingEventArgs(string dialogId) => DialogId = dialogId;
        public string DialogId { get; }
        public bool OverrideResult(int resultCode) => true;
    }
    public class TaskDialogShowingEventArgs : DialogBoxShowingEventArgs
    {
        internal TaskDialogShowingEventArgs(string dialogId, string message) : base(dialogId) => Message = message;
        public string Message { get; }
    }
}

namespace Autodesk.Revit.UI
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.UI.Events;

    public enum Result { Cancelled = 1, Succeeded = 0, Failed = -1 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest { Accepted = 0, Pending = 1, Denied = 2, TimedOut = 3 }

    /// <summary>Raise queues the handler; the host's loop (RevitStandIn.RevitOturumu) runs it on its own thread.</summary>
    public class ExternalEvent
    {
        internal static readonly ConcurrentQueue<ExternalEvent> Kuyruk = new();
        internal static readonly AutoResetEvent Sinyal = new(false);
        internal readonly IExternalEventHandler Isleyici;
        int _bekliyor;
        ExternalEvent(IExternalEventHandler handler) => Isleyici = handler;

        public static ExternalEvent Create(IExternalEventHandler handler) =>
            new(handler ?? throw new Autodesk.Revit.Exceptions.ArgumentException("handler is null"));

        public ExternalEventRequest Raise()
        {
            if (Interlocked.Exchange(ref _bekliyor, 1) == 1) return ExternalEventRequest.Pending;
            Kuyruk.Enqueue(this);
            Sinyal.Set();
            return ExternalEventRequest.Accepted;
        }

        /// <summary>Takes the event off the pending state just before its handler runs.</summary>
        internal void Calistirildi() => Interlocked.Exchange(ref _bekliyor, 0);
    }

    public class UIControlledApplication
    {
        internal UIControlledApplication(Autodesk.Revit.ApplicationServices.ControlledApplication uygulama) => ControlledApplication = uygulama;
        /// <summary>The stand-in shows no dialogs, so it keeps no handlers.</summary>
        public event EventHandler<DialogBoxShowingEventArgs>? DialogBoxShowing { add { } remove { } }
        public Autodesk.Revit.ApplicationServices.ControlledApplication ControlledApplication { get; }
    }

    public class UIApplication
    {
        internal UIDocument? Aktif;
        internal UIApplication() { }
        public UIDocument? ActiveUIDocument => Aktif;
    }

    public class UIDocument
    {
        internal UIDocument(Document belge) => Document = belge;
        public Document Document { get; }
        public View? ActiveView => Document.GetElement(new ElementId(Document.AktifGorunusId)) as View;
    }
}
