namespace Renretec.Core.Olculendirme;

public static partial class OlcuPlan
{
    /// <summary>olculendirme_kesin.py plan üretiminin ortak durumu: tolerans, zincirler ve ekleme sayacı.</summary>
    private sealed class PlanDurum
    {
        public double tol;
        public List<Zincir> zincirler = new();
        public int sayac;

        /// <summary>
        /// Zinciri türünün grubuyla (<see cref="Grup"/>) ve sırasıyla kaydeder; sıra verilmezse ekleme
        /// sırası kullanılır, böylece aynı gruptaki zincirler eklendikleri sırada kalır.
        /// </summary>
        public Zincir Ekle(Zincir z, string tur, (int, int)? sira = null)
        {
            z.G = Grup[tur];
            z.Sira = sira ?? (sayac, 0);
            sayac++;
            zincirler.Add(z);
            return z;
        }

        /// <summary>Karşı cephedeki iki referans aynı koordinatta mı (tol içinde); referans adına bakılmaz.</summary>
        public bool KarsiEsit(((double, string) First, (double, string) Second) p) =>
            Math.Abs(p.First.Item1 - p.Second.Item1) <= tol;

        /// <summary>Kenar ne yatay ne düşey mi: iki eksende de tol'dan fazla uzanır.</summary>
        public bool AciliKenar((N2, N2) kenar) =>
            Math.Abs(kenar.Item1.X - kenar.Item2.X) > tol && Math.Abs(kenar.Item1.Y - kenar.Item2.Y) > tol;
    }
}
