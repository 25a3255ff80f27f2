/*
 * Cancels each Revit dialog box raised while Etkin is set, answering it with IdCancel and logging
 * its id, event type and any task dialog message. Al hands over the log and empties it, and both
 * share one lock.
 */
using System.Collections.Generic;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace Renretec.Revit
{
    public sealed class DiyalogKoruyucu
    {
        public const int IdCancel = 2;
        private readonly object _kilit = new object();
        private readonly List<string> _kayit = new List<string>();
        public volatile bool Etkin;

        public void Olay(object gonderen, DialogBoxShowingEventArgs e)
        {
            if (!Etkin) return;
            string mesaj = e is TaskDialogShowingEventArgs td ? td.Message : "";
            string kayit = System.DateTime.UtcNow.ToString("O") + " diyalog id='" + e.DialogId +
                "' tur=" + e.GetType().Name + " mesaj='" + mesaj + "' -> IDCANCEL";
            // The log holds at most 200 entries; adding the 201st drops the oldest.
            lock (_kilit) { _kayit.Add(kayit); if (_kayit.Count > 200) _kayit.RemoveAt(0); }
            e.OverrideResult(IdCancel);
        }

        public List<string> Al()
        {
            lock (_kilit) { var kopya = new List<string>(_kayit); _kayit.Clear(); return kopya; }
        }
    }
}
