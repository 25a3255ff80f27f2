/*
 * Builds dimension data for walls. For each curved edge it collects arc-length stations from the
 * edge's corners and the wall's openings, then emits a radius entry and an arc-length entry as
 * JSON. For a straight edge it gathers stations from connecting perpendicular edges and openings,
 * and returns the axis, the chain and the offset of its line. Both paths set Olculdu on the
 * openings they measure and pass raw stations through OlcuGeo.Normalize with scale p. YedekKenar
 * gives a fallback outer coordinate for a side, and Istifle moves chain lines in turn away from
 * chains already placed, recording HAT_CAKISMA when no candidate fits.
 */
using System.Text.Json.Nodes;

namespace Renretec.Core.Olculendirme;

public static partial class OlcuPlan
{
    static List<JsonObject> YayOlculer(List<Kenar> kenarlar,
        Dictionary<string, List<Acik>> acikDuvar, double p, OlcuAyar ay,
        OlcuBulgular bul)
    {
        var cikti = new List<JsonObject>();
        foreach (var k in OlcuPy.Sirali(kenarlar.Where(k => k.Yay is not null),
                     (a, b) => OlcuPy.SK(a.Duvar.Id, b.Duvar.Id)))
        {
            var d = k.Duvar; var y = k.Yay!; var m = y.C; double r = y.R;
            // Arc length from the start angle T0 to an angle counterclockwise around the centre;
            // with r = 2, a quarter turn past T0 gives π.
            double SOf(double sud) => r * OlcuGeo.CcwFark(y.T0, sud);
            var ham = new List<(double S,string Ref)>();
            foreach (var kose in new[]{k.P0,k.P1})
            {
                double sud = OlcuGeo.Aci(new N2(kose.X-m.X,kose.Y-m.Y));
                // A corner outside the sweep (beyond Acik, with 1e-9 slack) falls back to station
                // 0.
                ham.Add((OlcuGeo.CcwFark(y.T0,sud)<=y.Acik+1e-9?SOf(sud):0,KoseRef(k,kose)));
            }
            ham = OlcuPy.Sirali(ham, OlcuGeo.TK);
            // The list holds exactly the two corners here; pinning them to 0 and the full length
            // r·Acik keeps angle rounding or an outside corner from leaving the chain short of
            // either end.
            ham[0]=(0,ham[0].Ref);
            ham[^1]=(r*y.Acik,ham[^1].Ref);
            foreach (var a in acikDuvar.GetValueOrDefault(d.Id) ?? [])
            {
                double s0=OlcuGeo.Aci(new N2(a.Merkez.X-m.X,a.Merkez.Y-m.Y));
                // Half the angle the opening's chord subtends: width 2 on radius 2 gives asin(0.5)
                // = π/6; the clamp at 1 keeps Asin defined when the width exceeds the diameter.
                double h=Math.Asin(OlcuPy.Min(1,a.Genislik/(2*d.R)));
                double ue=SOf(s0-h),ve=SOf(s0+h);
                // An opening with an end off the arc, or whose stations come out in reverse order,
                // is reported as YAY_ACIKLIK and left unmarked.
                if (!OlcuGeo.YayIcinde(y,s0-h)||!OlcuGeo.YayIcinde(y,s0+h)
                    ||ue>ve){bul.Ekle("YAY_ACIKLIK",a.Id);continue;}
                a.Olculdu=true;
                // With aciklikRef set to merkez only the opening's centre is measured; any other
                // setting measures both edges.
                if (ay.Esit("aciklikRef","merkez"))
                    ham.Add((SOf(s0),$"{a.Id}:merkez"));
                else{ham.Add((ue,$"{a.Id}:kenar-"));ham.Add((ve,$"{a.Id}:kenar+"));}
            }
            var yol=OlcuGeo.Normalize(ham,p,ay,bul);
            cikti.Add(new JsonObject{
                ["id"]="R-"+d.Id,["tur"]="yaricap",["duvar"]=d.Id,["ref"]=k.Ref,
                ["merkez"]=OlcuPy.Dizi(new[]{OlcuPy.R1(m.X),OlcuPy.R1(m.Y)}),
                ["deger"]=OlcuPy.R1(r)});
            cikti.Add(new JsonObject{
                ["id"]="YU-"+d.Id,["tur"]="yayUzunlugu",["duvar"]=d.Id,
                ["refs"]=OlcuPy.Dizi(yol.Select(x=>x.R)),
                ["koord"]=OlcuPy.Dizi(yol.Select(x=>OlcuPy.R1(x.T))),
                ["segmentler"]=OlcuPy.Dizi(OlcuGeo.Segmentler(yol).Select(OlcuPy.R1)),
                ["yaricap"]=OlcuPy.R1(r)});
        }
        return cikti;
    }

    static (string Eksen, List<(double S, string Ref)> Yol, double Dis) YerelCephe(
        Kenar k, List<Kenar> tumKenar, List<Acik> acikList, double p,
        OlcuAyar ay, OlcuBulgular bul)
    {
        double tol = ay.Tol;
        // Horizontal edges run along X (index 0) with Y fixed; every other edge is treated as
        // running along Y.
        bool yatik = Math.Abs(k.P0.Y-k.P1.Y)<=1e-6;
        int ei=yatik?0:1,te=1-ei;
        double sabit=k.P0[te];
        double t0,t1;
        if (k.P1[ei]<k.P0[ei]){t0=k.P1[ei];t1=k.P0[ei];}
        else{t0=k.P0[ei];t1=k.P1[ei];}
        var ham=new List<(double S,string Ref)>();
        foreach (double u in new[]{t0,t1})
        {
            var cfl=new List<(int Oncelik,string Ref)>();
            foreach (var c in tumKenar)
            {
                // Candidates are straight edges other than k that are constant on k's running axis
                // (perpendicular to k) and sit at u within tol.
                if (c==k||c.Egri||Math.Abs(c.P0[ei]-c.P1[ei])>1e-6) continue;
                if (Math.Abs(c.P0[ei]-u)>tol) continue;
                bool baglanti=OlcuPy.Min(Math.Abs(c.P0[te]-sabit),
                    Math.Abs(c.P1[te]-sabit))<=tol;
                // Edges touching k's line at an end get priority 0 over edges merely at the same
                // coordinate; ties go to the smaller Ref, and an end with no candidate adds no
                // station.
                cfl.Add((baglanti?0:1,c.Ref));
            }
            if (cfl.Count>0)
            {
                cfl=OlcuPy.Sirali(cfl,(a,b)=>{int c=a.Oncelik.CompareTo(b.Oncelik);
                    return c!=0?c:OlcuPy.SK(a.Ref,b.Ref);});
                ham.Add((u,cfl[0].Ref));
            }
        }
        foreach (var a in acikList)
        {
            double c=a.Merkez[ei];
            double ac=c-a.Genislik/2,bc=c+a.Genislik/2;
            // Only openings wholly inside the edge's span, with tol slack, are measured; the rest
            // are skipped without a finding.
            if (ac<t0-tol||bc>t1+tol) continue;
            a.Olculdu=true;
            if (ay.Esit("aciklikRef","merkez"))
                ham.Add((c,$"{a.Id}:merkez"));
            else{ham.Add((ac,$"{a.Id}:kenar-"));ham.Add((bc,$"{a.Id}:kenar+"));}
        }
        var yol=OlcuGeo.Normalize(ham,p,ay,bul);
        // The line is shifted along the edge normal by icMesafeKagit times p: sabit 5, N[te] 1,
        // setting 8, p 0.01 give 5.08.
        double dis=sabit+k.N[te]*ay.S("icMesafeKagit")*p;
        return(yatik?"X":"Y",yol,dis);
    }

    static double? YedekKenar(string S, List<Duvar> duvarlar, List<Aks> akslar)
    {
        var (br,ei,w,yonHam)=Taraf(S);
        var noktalar=new List<double>();
        // Multiplying by w lets one maximum find the extreme on either side; the final multiply
        // restores the sign. With w = -1, wall ends at 0 and 10 and T = 0.2 give 0.1 and -9.9, so
        // the result is -0.1.
        foreach (var dv in duvarlar)
            foreach (var n in new[]{dv.A,dv.B})
                noktalar.Add(n[ei]*w+dv.T/2);
        // Axes are used only when there are no walls, and add no thickness.
        if (noktalar.Count==0)
            foreach (var aks in akslar){noktalar.Add(aks.A[ei]*w);noktalar.Add(aks.B[ei]*w);}
        if (noktalar.Count==0) return null;
        return OlcuPy.Max(noktalar)*w;
    }

    static void Istifle(List<Zincir> zincirler, double p, OlcuAyar ay,
        OlcuBulgular bul, List<Duvar> duvarlar)
    {
        var tol=ay.Tol;
        double esik=ay.S("metinYukKagit")*p;
        var yerlesen=new List<Zincir>();
        foreach (var z in zincirler)
        {
            // Chains skipped here never join the placed list, so they block no later chain.
            if (z.Eksen is not ("X"or"Y")||z.Hat is null) continue;
            if (z.Bant is ({} bu0,{} bu1))
            {
                var (bu,bu2)=( bu0,bu1);
                // Candidates are the current line, then one step each way, with the shifts kept
                // only while inside the band shrunk by esik at both ends.
                double adim=ay.S("aralikKagit")*p,hat0=z.Hat.Value;
                var adaylar=new List<double>{hat0};
                foreach (double x in new[]{hat0+adim,hat0-adim})
                    if (bu+esik-1e-9<=x&&x<=bu2-esik+1e-9) adaylar.Add(x);
                // The first candidate wins if every placed chain is at least one step away or
                // overlaps its band by no more than the text threshold (a chain with no band
                // overlaps none); otherwise HAT_CAKISMA is recorded and the line stays where it was.
                int i=adaylar.FindIndex(x=>yerlesen.All(y=>
                    OlcuPy.Abs(y.Hat-x)>adim-1e-6
                    ||y.Bant is not {} yb
                    ||(OlcuPy.Min(bu2,yb.Hi)-OlcuPy.Max(bu,yb.Lo))<=esik));
                if (i<0) bul.Ekle("HAT_CAKISMA",z.Id);
                else z.Hat=OlcuPy.R1(adaylar[i]);
            }
            else if (z.Ayna is not null)
            {
                double of0=z.Ofset!.Value;
                var adaylar=new List<(double H,double Ofs)>{
                    (z.Hat.Value,of0),
                    (z.Ayna.Value,of0),
                    (z.Hat.Value+z.D!.Value*ay.S("aralikKagit")*p,
                     of0+ay.S("aralikKagit"))};
                // The current position stays first; the other candidates are kept only when their
                // offset exceeds of0 by more than tol.
                adaylar=[adaylar[0],.. adaylar.Skip(1).Where(y=>(y.Ofs-of0)>tol)];
                // A current line that runs over a wall is moved to the end, as the last resort.
                if (Cakisiyor(adaylar[0].H,z))
                    adaylar=[.. adaylar.Skip(1),adaylar[0]];
                int i=adaylar.FindIndex(a=>yerlesen.All(y=>
                    OlcuPy.Abs(y.Hat-a.H)>1e-6||y.Ofset is not {} yo||OlcuPy.Abs(yo-a.Ofs)>1e-6
                    ||(OlcuPy.Min(a.H,y.Hat.Value)-OlcuPy.Max(a.H,y.Hat.Value))>esik));
                if (i<0) bul.Ekle("HAT_CAKISMA",z.Id);
                else{z.Hat=OlcuPy.R1(adaylar[i].H);z.Ofset=OlcuPy.R1(adaylar[i].Ofs);}
            }
            // Chains are added even after HAT_CAKISMA, and chains with neither band nor mirror
            // keep their line yet still count against later ones.
            yerlesen.Add(z);
        }

        // The line at hat runs over a wall when a wall parallel to the chain lies on it, within
        // half its thickness plus tol, and shares more than tol of the chain's span.
        bool Cakisiyor(double hat, Zincir z)
        {
            string yon = z.Eksen == "X" ? "Y" : "D";
            return duvarlar.Any(w => w.Yon == yon && Math.Abs(hat - w.EksenKoord()) <= w.T / 2 + tol
                && OlcuPy.Min(w.Uzanim().Hi, z.Buyuk()) - OlcuPy.Max(w.Uzanim().Lo, z.Kucuk()) > tol);
        }
    }
}
