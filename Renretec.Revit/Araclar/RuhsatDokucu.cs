using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Renretec.Core.Ruhsat;
using Renretec.Core.Sunucu;


namespace Renretec.Revit.Araclar;


/// <summary>
/// Aktif belgenin ruhsatini cikaran arac. Revit API cagrisi RevitCagirici uzerinden yapilir;
/// acik belge yoksa AracHatasi firlatilir.
/// </summary>
public static class RuhsatDokucu
{
    public static RuhsatCalistirici Calistirici(RevitCagirici cagirici)
    {
        return new RuhsatCalistirici((is_, iptal) =>
            cagirici.CalistirAsync(app =>
            {
                // The null-conditional covers having no open UI document; the throw then reports
                // error code -32003 instead of passing a null document on.
                Document belge = app.ActiveUIDocument?.Document
                                 ?? throw new AracHatasi(-32003, "Acik belge yok.", null);
                // Runs inside the delegate given to CalistirAsync.
                return is_(new RevitRuhsatHamKaynagi(belge));
            }, iptal));
    }
}
