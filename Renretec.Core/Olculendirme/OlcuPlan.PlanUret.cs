/*
 * Turns one JSON drawing description into a dimensioning plan, or into an error result when input
 * checks or the outer-shell step report problems. Walls, axes, columns, openings and rooms are
 * read first: hidden ones are skipped, the rest are filtered by the optional clip window, and any
 * anomalies go into a shared findings collector. Chains are then produced in a fixed sequence:
 * outer tiers, aligned and arc extras, hidden facades, interior lines, courtyards, interior wall
 * openings, free columns, stairs, column eccentricity and room interiors. Many of these steps run
 * each candidate through OlcuGeo.Kirp against per-axis occupied ranges in taramaBb, so their order
 * decides which chain survives and which is logged in dusen. Opening Olculdu flags and durum are
 * also shared between steps. At the end the chains are sorted, stacked and serialised with text
 * placements, levels and labels.
 */
using System.Text.Json.Nodes;

namespace Renretec.Core.Olculendirme;

/// <summary>Ölçülendirme planı üretimi.</summary>
public static partial class OlcuPlan
{
    /// <summary>Girdiden ölçü zincirlerini, kotları ve etiketleri içeren planı üretir;
    /// girdi hataları istisna olarak değil, hata sonucu olarak döner.</summary>
    public static PlanSonucu PlanUret(JsonObject g)
    {
        // durum is shared by every later step: its tol drives all geometric comparisons, and its
        // zincirler list is what the coverage checks in later sections search.
        var durum = new PlanDurum();
        // Everything after this runs only when validation returned no errors, so the casts and
        // non-null accesses on g below depend on GirdiDenetle having accepted the input.
        var hatalar = GirdiDenetle(g);
        if (hatalar.Count > 0)
        {
            return Hata(hatalar);
        }

        var ayar = OlcuAyar.Al(g);
        // The tolerance is copied into durum before any wall, opening or room test uses it.
        durum.tol = ayar.Tol;
        var gorunus = (JsonObject)g["gorunus"]!;
        var olcek = OlcuPy.F(gorunus["olcek"]);
        // kirpma may be null when the view has no clip entry; the nullable value is passed
        // unchanged to every KirpmaIcinde call below.
        JsonNode? kirpma = OlcuPy.Al(gorunus, "kirpma");

        var bulgular = new OlcuBulgular();
        // The chosen rule set steers the whole run: Dis holds the outer tier numbers (2, 3 and 4
        // are tested here), Ic is compared with "yok", "tek" and "tam", Kot with "yok" and "tam",
        // and IcAciklik enables the interior opening and free column passes.
        Kural kural = KuralSec(gorunus, bulgular);

        // --- duvarlar ---
        var duvarlar = new List<Duvar>();
        // A wall is kept only if the box spanned by its endpoints passes the clip test; taking min
        // and max makes the result independent of which end is A.
        foreach (JsonObject dj in Liste(g, "duvarlar"))
        {
            if (GizliMi(dj))
            {
                continue;
            }
            var w = new Duvar(dj);
            if (KirpmaIcinde(
                    OlcuPy.Min(w.A.X, w.B.X), OlcuPy.Min(w.A.Y, w.B.Y),
                    OlcuPy.Max(w.A.X, w.B.X), OlcuPy.Max(w.A.Y, w.B.Y), kirpma))
            {
                duvarlar.Add(w);
            }
        }

        // Lookup used to attach openings to walls, with ordinal string matching; if two kept walls
        // share an Id, the later one wins.
        var duvarAd = new Dictionary<string, Duvar>(StringComparer.Ordinal);
        foreach (Duvar w in duvarlar)
        {
            duvarAd[w.Id] = w;
        }

        // For a curved wall ("E"), EGRI_DUVAR is recorded unless egriDuvar is "yay" and the wall
        // has both a centre C and Dis set; YAY_TANIMSIZ is added when the mode is "yay" but C is
        // missing. Example: mode "yay" with no centre gives both findings.
        foreach (Duvar w in duvarlar)
        {
            if (w.Yon == "E")
            {
                if (!ayar.Esit("egriDuvar", "yay") || w.C is null || !w.Dis)
                {
                    bulgular.Ekle("EGRI_DUVAR", w.Id);
                }

                if (ayar.Esit("egriDuvar", "yay") && w.C is null)
                {
                    bulgular.Ekle("YAY_TANIMSIZ", w.Id);
                }
            }
            else if (w.Yon == "A")
            {
                bulgular.Ekle("ACILI_DUVAR", w.Id);
            }

            // PERDE_DUVAR is reported for any direction, including curved and angled walls.
            if (w.Perde)
            {
                bulgular.Ekle("PERDE_DUVAR", w.Id);
            }
        }

        // --- akslar ---
        var akslar = new List<Aks>();
        // Axes go through the same hidden and clip checks as walls, using the box around points a
        // and b.
        foreach (JsonObject xj in Liste(g, "akslar"))
        {
            if (GizliMi(xj))
            {
                continue;
            }
            var p = OlcuPy.Nokta(xj["a"]);
            var q = OlcuPy.Nokta(xj["b"]);
            if (!KirpmaIcinde(
                    OlcuPy.Min(p.X, q.X), OlcuPy.Min(p.Y, q.Y),
                    OlcuPy.Max(p.X, q.X), OlcuPy.Max(p.Y, q.Y), kirpma))
            {
                continue;
            }
            var it = new Aks { Id = OlcuPy.Dize(xj["id"]), A = p, B = q };
            // The direction test uses a fixed 0.5 threshold, not tol. Example: a=(100,0) and
            // b=(100.4,500) give "D" (constant X); a=(0,200) and b=(800,200) give "Y"; anything
            // else is "A" and is reported as ACILI_AKS but still kept.
            if (Math.Abs(p.X - q.X) <= 0.5)
            {
                it.Yon = "D";
            }
            else if (Math.Abs(p.Y - q.Y) <= 0.5)
            {
                it.Yon = "Y";
            }
            else
            {
                it.Yon = "A";
                bulgular.Ekle("ACILI_AKS", it.Id);
            }
            akslar.Add(it);
        }

        // TEK_AKS is raised only when tier 3 is requested and exactly one axis exists in that
        // direction; a direction with no axes raises nothing.
        foreach (string yon in new[] { "D", "Y" })
        {
            var ik = akslar.Where(a => a.Yon == yon).ToList();
            if (ik.Count == 1 && kural.Dis.Contains(3))
            {
                bulgular.Ekle("TEK_AKS", ik[0].Id);
            }
        }

        // --- kolonlar ---
        var kolonlar = new List<Kolon>();
        foreach (JsonObject kj in Liste(g, "kolonlar"))
        {
            if (GizliMi(kj))
            {
                continue;
            }
            // Columns are clipped by the rectangle of size En by Boy centred on Merkez.
            var k = new Kolon
            {
                Id = OlcuPy.Dize(kj["id"]),
                Merkez = OlcuPy.Nokta(kj["merkez"]),
                En = OlcuPy.F(kj["en"]),
                Boy = OlcuPy.F(kj["boy"]),
            };
            if (KirpmaIcinde(
                    k.Merkez.X - k.En / 2, k.Merkez.Y - k.Boy / 2,
                    k.Merkez.X + k.En / 2, k.Merkez.Y + k.Boy / 2, kirpma))
            {
                kolonlar.Add(k);
            }
        }
        // Axis support is checked only when at least one column exists, and angled axes are
        // skipped.
        if (kolonlar.Count > 0)
        {
            foreach (Aks a in akslar)
            {
                if (a.Yon == "A")
                {
                    continue;
                }
                int ui = a.Yon == "D" ? 0 : 1;
                // A "D" axis compares X (index 0) against half of each column's En, and a "Y" axis
                // compares Y against half of Boy. Example: axis X=300, column centre X=310, En=30
                // gives 10 ≤ 15, so the axis counts as supported.
                if (!kolonlar.Any(c => Math.Abs(c.Merkez[ui] - a.A[ui]) <= (ui == 0 ? c.En : c.Boy) / 2))
                {
                    bulgular.Ekle("KOLONSUZ_AKS", a.Id);
                }
            }
        }

        // --- açıklıklar: duvar yerleşimi ve duvara göre gruplama ---
        var duvarAcik = new Dictionary<string, List<Acik>>(StringComparer.Ordinal);
        // acSira keeps wall ids in the order their first opening was seen, so the sorting pass
        // below visits each group once, in a repeatable order.
        var acSira = new List<string>();
        var acikliklar = new List<Acik>();
        foreach (JsonObject aj in Liste(g, "acikliklar"))
        {
            if (GizliMi(aj))
            {
                continue;
            }
            // An opening whose wall reference is missing, or points to a wall that was hidden,
            // clipped or never defined, is skipped without any finding.
            string? duvarId = OlcuPy.Dize(OlcuPy.Al(aj, "duvar"));
            if (duvarId is not null && duvarAd.TryGetValue(duvarId, out Duvar? w))
            {
                var ac = new Acik
                {
                    Id = OlcuPy.Dize(aj["id"]),
                    DuvarHam = aj["duvar"]!,
                    Merkez = OlcuPy.Nokta(aj["merkez"]),
                    Genislik = OlcuPy.F(aj["genislik"]),
                };
                // Openings are clipped by their centre point alone, passed as a zero-size box.
                if (KirpmaIcinde(ac.Merkez.X, ac.Merkez.Y, ac.Merkez.X, ac.Merkez.Y, kirpma))
                {
                    string tur = w.Yon;
                    if (tur == "Y" || tur == "D")
                    {
                        // For a "Y" wall, ui=0 is the coordinate along the wall and vi=1 the
                        // coordinate across it; a "D" wall swaps them.
                        int ui = w.Yon == "Y" ? 0 : 1, vi = 1 - ui;
                        var (bas, son) = w.Uzanim();
                        double m = ac.Merkez[ui];
                        // The opening is rejected if its centre lies more than tol off the wall
                        // axis, or if either end leaves the wall span by more than tol. Example:
                        // span 0..500, tol 1, centre 480, width 60 gives an end at 510, which
                        // exceeds 501.
                        if (Math.Abs(ac.Merkez[vi] - w.EksenKoord()) > durum.tol ||
                            m - ac.Genislik / 2 < bas - durum.tol || m + ac.Genislik / 2 > son + durum.tol)
                        {
                            bulgular.Ekle("ACIKLIK_DUVAR_DISI", ac.Id);
                            continue;
                        }
                    }
                    else if (w.Yon == "A")
                    {
                        // For an angled wall the centre is projected onto the unit vector from A
                        // to B: t is the distance along the wall and the cross product is the
                        // perpendicular offset. Example: A=(0,0), B=(300,400), centre (150,200)
                        // gives t=250, offset 0, length 500.
                        var eu = OlcuGeo.Birim(new N2(w.B.X - w.A.X, w.B.Y - w.A.Y));
                        double vx = ac.Merkez.X - w.A.X, vy = ac.Merkez.Y - w.A.Y;
                        double t = vx * eu.X + vy * eu.Y;
                        double uz = OlcuPy.Hypot(w.B.X - w.A.X, w.B.Y - w.A.Y);
                        if (Math.Abs(vx * eu.Y - vy * eu.X) > durum.tol ||
                            t - ac.Genislik / 2 < -durum.tol || t + ac.Genislik / 2 > uz + durum.tol)
                        {
                            bulgular.Ekle("ACIKLIK_DUVAR_DISI", ac.Id);
                            continue;
                        }
                    }
                    else if (w.C is N2 dm)
                    {
                        // Any other wall that has a centre is checked only for distance from the
                        // centre matching R within tol; the opening's extent along the arc is not
                        // tested. A wall with neither a straight or angled direction nor a centre
                        // gets no position check.
                        if (Math.Abs(OlcuPy.Hypot(ac.Merkez.X - dm.X, ac.Merkez.Y - dm.Y) - w.R) > durum.tol)
                        {
                            bulgular.Ekle("ACIKLIK_DUVAR_DISI", ac.Id);
                            continue;
                        }
                    }

                    // A group is created the first time a wall receives an opening, and its id is
                    // recorded in acSira at that moment.
                    if (!duvarAcik.TryGetValue(w.Id, out List<Acik>? liste))
                    {
                        duvarAcik[w.Id] = liste = new List<Acik>();
                        acSira.Add(w.Id);
                    }
                    liste.Add(ac);
                    // acikliklar holds every accepted opening across all walls and is returned in
                    // the result.
                    acikliklar.Add(ac);
                }
            }
        }
        foreach (string j in acSira)
        {
            // Each wall's opening list is replaced by a copy ordered by opening Id, so every later
            // step that reads duvarAcik sees that order.
            duvarAcik[j] = OlcuPy.Sirali(duvarAcik[j], (a, b) => OlcuPy.SK(a.Id, b.Id));
        }

        // The chain list and its counter are reset on durum. dusen collects dropped chain ids with
        // a reason suffix, and taramaBb keeps the ranges already used on each axis for
        // OlcuGeo.Kirp checks.
        durum.zincirler = new List<Zincir>();
        var dusen = new List<string>();
        var ozelOlculer = new List<JsonObject>();
        var taramaBb = new Dictionary<string, List<(double, double)>>
        {
            ["X"] = new List<(double, double)>(),
            ["Y"] = new List<(double, double)>(),
        };
        durum.sayac = 0;
        // disKenar stays null when no outer tier is requested; later sections test for null before
        // using it.
        List<Kenar>? disKenar = null;
        var disAvlular = new List<List<Kenar>>();
        // gizliAciklar is keyed by string and read back in insertion order through Ogeler;
        // TarafAdaylari is the only call here that receives it before it is read.
        var gizliAciklar = new SiraliSozluk<string, (Acik a, Kenar k)>();

        // --- dış kabuk ---
        if (kural.Dis.Count > 0)
        {
            // If the outer-shell step reports errors, they are returned sorted as an error result
            // and no chains are produced.
            DisKabukSonuc ds = DisKabuk(duvarlar, ayar, bulgular);
            if (ds.Hata?.Count > 0)
            {
                return Hata(OlcuPy.Sirali(ds.Hata, OlcuPy.SK));
            }
            disKenar = ds.Kenarlar;
            disAvlular = ds.Avlular;
        }

        // One tier map per side, created in TarafSira order; SortedDictionary keeps tiers in
        // ascending key order.
        Dictionary<string, SortedDictionary<int, List<(double, string)>>> normAdaylar =
            TarafSira.ToDictionary(s => s, _ => new SortedDictionary<int, List<(double, string)>>());
        var yedekler = new Dictionary<string, double?>();

        if (kural.Dis.Count > 0)
        {
            foreach (string taraf in TarafSira)
            {
                Dictionary<int, List<(double, string)>> adaylar;
                // With an outer edge loop, tier candidates and the fallback line come from
                // TarafAdaylari. Without one, only tier 3 can be produced, from the axes, and the
                // fallback line comes from YedekKenar.
                if (disKenar is not null && disKenar.Count > 0)
                {
                    (adaylar, double? yedek) = TarafAdaylari(taraf, disKenar, akslar, duvarAcik,
                        kural, olcek, ayar, bulgular, gizliAciklar);
                    yedekler[taraf] = yedek;
                }
                else
                {
                    adaylar = new Dictionary<int, List<(double, string)>>();
                    if (kural.Dis.Contains(3))
                    {
                        // The first element of Taraf's tuple is passed to AksAdaylari.
                        adaylar[3] = AksAdaylari(akslar, Taraf(taraf).Item1);
                    }
                    yedekler[taraf] = YedekKenar(taraf, duvarlar, akslar);
                }

                var tarafBb = new List<(double, double)>();
                // Tiers are handled from low to high. A tier needs at least two normalized points,
                // and OlcuGeo.Kirp checks it against the ranges of lower tiers on the same side,
                // held in tarafBb and not in taramaBb. A null result records the tier id with
                // ":TEKRAR".
                foreach (int r in adaylar.Keys.OrderBy(x => x))
                {
                    List<(double, string)> nz = OlcuGeo.Normalize(adaylar[r], olcek, ayar, bulgular);
                    if (nz.Count >= 2)
                    {
                        List<(double, string)>? tutulan = OlcuGeo.Kirp(nz, tarafBb, ayar);
                        string rid = taraf + I(r);
                        if (tutulan is null)
                        {
                            dusen.Add(rid + ":TEKRAR");
                        }
                        else
                        {
                            normAdaylar[taraf][r] = tutulan;
                            OlcuGeo.TEkle(tarafBb, tutulan);
                        }
                    }
                }
            }

            // When karsiCepheTekrar is off, the same tier on the side opposite the preferred one
            // is removed if both lists have the same non-zero length and every pair satisfies
            // durum.KarsiEsit. Example: for axis X with preference "G", tier 2 on "K" can be
            // dropped as KARSI_CEPHE. Only tiers 1 to 4 are compared.
            if (!ayar.D("karsiCepheTekrar"))
            {
                var ciftler = new[] { ("X", "G", "K"), ("Y", "B", "D") };
                foreach ((string eksen, string birinci, string ikinci) in ciftler)
                {
                    // A missing preference throws here instead of producing an error result.
                    string tercih = ayar.Tercih(eksen) ?? throw new KeyNotFoundException("tercihTaraf");
                    string karsi = tercih == birinci ? ikinci : birinci;
                    for (int r = 1; r <= 4; r++)
                    {
                        if (normAdaylar[tercih].TryGetValue(r, out List<(double, string)>? sol) &&
                            normAdaylar[karsi].TryGetValue(r, out List<(double, string)>? sag) &&
                            sol.Count > 0 && sag.Count > 0 && sol.Count == sag.Count &&
                            sol.Zip(sag).All(durum.KarsiEsit))
                        {
                            normAdaylar[karsi].Remove(r);
                            dusen.Add(karsi + I(r) + ":KARSI_CEPHE");
                        }
                    }
                }
            }

            foreach (string taraf in TarafSira)
            {
                // yan sets the outward sign of the offset, and yonE is the axis label used for the
                // chain and for taramaBb.
                var (_, _, yan, yonE) = Taraf(taraf);
                // Ranks are placed from the highest down, so the highest rank sits closest to the
                // building. Each further rank moves out by one aralikKagit. For example, with ilk
                // 10 and aralik 8, halkalar [4,3] gives paper offsets 10 and 18.
                List<int> halkalar = normAdaylar[taraf].Keys.OrderByDescending(x => x).ToList();
                for (int sira = 1; sira <= halkalar.Count; sira++)
                {
                    int r = halkalar[sira - 1];
                    List<(double, string)> parcalar = normAdaylar[taraf][r];
                    double ofs = ayar.S("ilkMesafeKagit") + (sira - 1) * ayar.S("aralikKagit");
                    // d0 moves the fallback line outward by the paper offset times the scale; it
                    // stays null when the side has no fallback. Example: yedek 0, yan -1, ofs 10,
                    // olcek 50 gives d0 = -500.
                    double? yedek = yedekler[taraf];
                    double? d0 = yedek is double y0 ? y0 + yan * ofs * olcek : null;
                    durum.Ekle(OlcuGeo.ZincirCikti(taraf + I(r), yonE, parcalar, d0, ofs, r), "dis",
                        (Array.IndexOf(TarafSira, taraf), r));
                }

                // Once a side is placed, all its surviving tiers are added to taramaBb on its
                // axis. Tiers removed as KARSI_CEPHE are not added, so later chains are not
                // checked against them.
                foreach (int k in normAdaylar[taraf].Keys)
                {
                    OlcuGeo.TEkle(taramaBb[yonE], normAdaylar[taraf][k]);
                }
            }
        }

        // Tier 2 extras need a non-empty edge loop. Aligned chains for angled walls are added
        // directly, with direction and normal rounded to six decimals, and they bypass Kirp and
        // taramaBb. Arc dimensions go to ozelOlculer, not to the chain list.
        if (disKenar is not null && disKenar.Count > 0 && kural.Dis.Contains(2))
        {
            if (ayar.Esit("aciliDuvar", "hizali"))
            {
                foreach ((string kimlik, List<(double, string)> parca, N2 yon, N2 nrm, double konum) in
                    HizaliZincirler(disKenar, duvarAcik, olcek, ayar, bulgular))
                {
                    var hz = OlcuGeo.ZincirCikti("H-" + kimlik, "H", parca, konum, ayar.S("ilkMesafeKagit"), 0);
                    hz.Yon = new[] { OlcuPy.Yuvarla(yon.X, 6), OlcuPy.Yuvarla(yon.Y, 6) };
                    hz.Normal = new[] { OlcuPy.Yuvarla(nrm.X, 6), OlcuPy.Yuvarla(nrm.Y, 6) };
                    durum.Ekle(hz, "H");
                }
            }

            if (ayar.Esit("egriDuvar", "yay"))
            {
                ozelOlculer.AddRange(YayOlculer(disKenar, duvarAcik, olcek, ayar, bulgular));
            }
        }

        // --- gizli cepheler ---
        if (disKenar is not null && kural.Dis.Contains(4))
        {
            List<Kenar> tumKenar = disKenar.Concat(disAvlular.SelectMany(x => x)).ToList();
            var cepheler = new List<(Kenar kenar, List<Acik> acikL)>();
            // In "yerel" mode, hidden openings that are not yet measured are grouped by edge
            // object identity, in first-seen order, and each group is ordered by opening Id.
            if (ayar.Esit("gizliCephe", "yerel"))
            {
                var gruplu = new List<(Kenar kenar, List<Acik> acikL)>();
                foreach (var (_, (ac, kn)) in gizliAciklar.Ogeler())
                {
                    if (!ac.Olculdu)
                    {
                        int idx = gruplu.FindIndex(x => ReferenceEquals(x.kenar, kn));
                        if (idx < 0)
                        {
                            gruplu.Add((kn, new List<Acik>()));
                            idx = gruplu.Count - 1;
                        }
                        gruplu[idx].acikL.Add(ac);
                    }
                }
                foreach ((Kenar kn, List<Acik> acL) in gruplu)
                {
                    cepheler.Add((kn, OlcuPy.Sirali(acL, (a, b) => OlcuPy.SK(a.Id, b.Id))));
                }
            }

            // Independently of the mode, every straight courtyard wall that has unmeasured
            // openings becomes a facade as well.
            foreach (List<Kenar> avlu in disAvlular)
            {
                foreach (Kenar kn in avlu)
                {
                    Duvar? kw = kn.Duvar;
                    if (kw is null || kn.Egri || (kw.Yon != "Y" && kw.Yon != "D"))
                    {
                        continue;
                    }
                    var olculmemis = (duvarAcik.GetValueOrDefault(kw.Id) ?? new List<Acik>())
                        .Where(a => !a.Olculdu).ToList();
                    if (olculmemis.Count > 0)
                    {
                        cepheler.Add((kn, olculmemis));
                    }
                }
            }

            // Facades are processed in wall-Id order; kenar.Duvar is dereferenced with the
            // null-forgiving operator. Each YR- chain uses the axis returned by YerelCephe, goes
            // through Kirp against taramaBb, and is placed at the returned position with the
            // interior paper distance.
            foreach ((Kenar kn, List<Acik> acL) in OlcuPy.Sirali(cepheler,
                (a, b) => OlcuPy.SK(a.kenar.Duvar!.Id, b.kenar.Duvar!.Id)))
            {
                (string ex, List<(double, string)> parca, double konum) =
                    YerelCephe(kn, tumKenar, acL, olcek, ayar, bulgular);
                string yid = "YR-" + kn.Duvar!.Id;
                if (parca.Count >= 2)
                {
                    List<(double, string)>? tut = OlcuGeo.Kirp(parca, taramaBb[ex], ayar);
                    if (tut is null)
                    {
                        dusen.Add(yid + ":TEKRAR");
                    }
                    else
                    {
                        OlcuGeo.TEkle(taramaBb[ex], tut);
                        durum.Ekle(OlcuGeo.ZincirCikti(yid, ex, tut, konum, ayar.S("icMesafeKagit"), 0), "YR");
                    }
                }
            }
        }
        // Any hidden opening still not marked as measured is reported as GIZLI_CEPHE under its
        // key. This also runs when tier 4 is off, and it comes before the interior opening pass,
        // which sets Olculdu later.
        foreach (var (anahtar, (ac, _)) in gizliAciklar.Ogeler())
        {
            if (!ac.Olculdu)
            {
                bulgular.Ekle("GIZLI_CEPHE", anahtar);
            }
        }

        // --- odalar ---
        List<Oda> odalar = new();
        foreach (JsonObject oj in Liste(g, "odalar"))
        {
            if (GizliMi(oj))
            {
                continue;
            }
            // A room needs a "sinir" array with at least three [x, y] points. Bb is stored as
            // [minX, minY, maxX, maxY], and Tur falls back to "normal" when the value does not
            // pass OlcuPy.Dogru.
            if (OlcuPy.Al(oj, "sinir") is JsonArray nkArr && nkArr.Count >= 3)
            {
                var pts = nkArr.Select(x => new N2(OlcuPy.F(x![0]), OlcuPy.F(x[1]))).ToList();
                double bx0 = pts.Min(p => p.X), by0 = pts.Min(p => p.Y);
                double bx1 = pts.Max(p => p.X), by1 = pts.Max(p => p.Y);
                if (KirpmaIcinde(bx0, by0, bx1, by1, kirpma))
                {
                    JsonNode? tur2 = OlcuPy.Al(oj, "tur");
                    odalar.Add(new Oda
                    {
                        Id = OlcuPy.Dize(oj["id"]), Pts = pts, Bb = new[] { bx0, by0, bx1, by1 },
                        Kot = OlcuPy.Al(oj, "kot"), Tur = OlcuPy.Dogru(tur2) ? OlcuPy.Dize(tur2) : "normal",
                    });
                }
            }
        }

        // --- iç hatlar ---
        if (kural.Ic != "yok" && odalar.Count > 0)
        {
            // When ozelHacim is "yerel", rooms whose Tur is in YerelHacim are set aside as local
            // rooms. Otherwise every room counts as a main room and yerelOdalar stays empty.
            bool yerelOk = ayar.Esit("ozelHacim", "yerel");
            var anaOdalar = odalar.Where(o => !(yerelOk && YerelHacim.Contains(o.Tur))).ToList();
            var yerelOdalar = odalar.Where(o => yerelOk && YerelHacim.Contains(o.Tur)).ToList();

            foreach (string eks in new[] { "X", "Y" })
            {
                // For X chains vi=1, so each target is a room's Y range. The obstacles are "Y"
                // walls, each expanded by half its thickness around its axis coordinate; for Y
                // chains the roles swap.
                int vi = eks == "X" ? 1 : 0, ui = 1 - vi;
                var hedefler = anaOdalar.Select(o => (o.Bb[vi], o.Bb[vi + 2], o.Id)).ToList();
                var engeller = duvarlar.Where(w => w.Yon == (eks == "X" ? "Y" : "D"))
                    .Select(w => (w.EksenKoord() - w.T / 2, w.EksenKoord() + w.T / 2))
                    .ToList();
                // Batma returns candidate lines, each with the ids of the rooms it serves; no
                // target rooms means no lines.
                List<(double hat, List<string> odaIds)> gruplar = hedefler.Count > 0
                    ? OlcuGeo.Batma(hedefler, durum.tol, engeller)
                    : new List<(double, List<string>)>();
                // With "tek" only the line serving the most rooms is kept, chosen by
                // OlcuPy.EnBuyuk over the group indices. Example: groups of 3, 5 and 2 rooms keep
                // the one with 5.
                if (kural.Ic == "tek" && gruplar.Count > 0)
                {
                    int enb = OlcuPy.EnBuyuk(Enumerable.Range(0, gruplar.Count),
                        (a, b) => gruplar[a].odaIds.Count.CompareTo(gruplar[b].odaIds.Count));
                    gruplar = new List<(double, List<string>)> { gruplar[enb] };
                }

                for (int gi = 1; gi <= gruplar.Count; gi++)
                {
                    double hat = gruplar[gi - 1].hat;
                    string iid = "I" + eks + I(gi);
                    // GecisAdaylari supplies the wall and column points crossed by the line at
                    // coordinate hat. These are normalized, then checked and recorded in taramaBb
                    // on the same axis.
                    var tum = GecisAdaylari(duvarlar, kolonlar, eks, hat, durum.tol);
                    List<(double, string)> nz = OlcuGeo.Normalize(tum, olcek, ayar, bulgular);
                    if (nz.Count >= 2)
                    {
                        List<(double, string)>? tut = OlcuGeo.Kirp(nz, taramaBb[eks], ayar);
                        if (tut is null)
                        {
                            dusen.Add(iid + ":TEKRAR");
                        }
                        else
                        {
                            OlcuGeo.TEkle(taramaBb[eks], tut);
                            durum.Ekle(OlcuGeo.ZincirCikti(iid, eks, tut, hat, null, 0), "I");
                        }
                    }
                }

                // With "tam", local rooms whose range is not crossed by any main line (bounds
                // inclusive) get lines of their own, computed only from those rooms.
                if (kural.Ic == "tam" && yerelOdalar.Count > 0)
                {
                    List<double> hatlar = gruplar.Select(x => x.hat).ToList();
                    var kalan = yerelOdalar
                        .Where(o => !hatlar.Any(x => o.Bb[vi] <= x && x <= o.Bb[vi + 2])).ToList();
                    var yerelGruplar = kalan.Count > 0
                        ? OlcuGeo.Batma(kalan.Select(o => (o.Bb[vi], o.Bb[vi + 2], o.Id)).ToList(), durum.tol, engeller)
                        : new List<(double, List<string>)>();
                    for (int li = 1; li <= yerelGruplar.Count; li++)
                    {
                        (double hat, List<string> odaIds) = yerelGruplar[li - 1];
                        string lid = "L" + eks + I(li);
                        var dilimOdalar = kalan.Where(o => odaIds.Contains(o.Id)).ToList();
                        // Points on a local line are limited to the combined extent of that line's
                        // rooms, widened by tol, so the chain does not run across the whole plan.
                        double uLo = OlcuPy.Min(dilimOdalar.Select(o => o.Bb[ui])) - durum.tol;
                        double uHi = OlcuPy.Max(dilimOdalar.Select(o => o.Bb[ui + 2])) + durum.tol;
                        var tum = GecisAdaylari(duvarlar, kolonlar, eks, hat, durum.tol)
                            .Where(x => uLo <= x.Item1 && x.Item1 <= uHi).ToList();
                        List<(double, string)> nz = OlcuGeo.Normalize(tum, olcek, ayar, bulgular);
                        if (nz.Count >= 2)
                        {
                            List<(double, string)>? tut = OlcuGeo.Kirp(nz, taramaBb[eks], ayar);
                            if (tut is null)
                            {
                                dusen.Add(lid + ":TEKRAR");
                            }
                            else
                            {
                                OlcuGeo.TEkle(taramaBb[eks], tut);
                                durum.Ekle(OlcuGeo.ZincirCikti(lid, eks, tut, hat, null, 0), "L");
                            }
                        }
                    }
                }
            }
        }

        // --- avlu ölçüleri ---
        if (disKenar is not null && kural.Dis.Contains(2))
        {
            // For each courtyard, the X chain runs through the middle of its Y extent and the Y
            // chain through the middle of its X extent. Example: edges spanning Y 200..600 put the
            // X line at 400.
            for (int si = 1; si <= disAvlular.Count; si++)
            {
                List<double> ks = disAvlular[si - 1].SelectMany(x => new[] { x.P0.X, x.P1.X }).ToList();
                List<double> bs = disAvlular[si - 1].SelectMany(x => new[] { x.P0.Y, x.P1.Y }).ToList();
                foreach ((string ex, double ortO) in new[] { ("X", (bs.Min() + bs.Max()) / 2), ("Y", (ks.Min() + ks.Max()) / 2) })
                {
                    string avid = "AV" + I(si) + "-" + ex;
                    List<(double, string)> tum = OlcuGeo.Normalize(
                        GecisAdaylari(duvarlar, kolonlar, ex, ortO, durum.tol), olcek, ayar, bulgular);
                    if (tum.Count >= 2)
                    {
                        List<(double, string)>? tut = OlcuGeo.Kirp(tum, taramaBb[ex], ayar);
                        if (tut is null)
                        {
                            dusen.Add(avid + ":TEKRAR");
                        }
                        else
                        {
                            OlcuGeo.TEkle(taramaBb[ex], tut);
                            durum.Ekle(OlcuGeo.ZincirCikti(avid, ex, tut, ortO, null, 0), "AV");
                        }
                    }
                }
            }
        }

        // --- iç duvar açıklıkları ---
        if (kural.IcAciklik)
        {
            // Interior wall openings are handled in wall-Id order, only for straight walls that
            // are neither Dis nor Perde and that have openings. A "Y" wall yields an X chain.
            foreach (Duvar w in OlcuPy.Sirali(duvarlar, (a, b) => OlcuPy.SK(a.Id, b.Id)))
            {
                if (w.Dis || w.Perde || (w.Yon != "Y" && w.Yon != "D"))
                {
                    continue;
                }
                if (!duvarAcik.TryGetValue(w.Id, out List<Acik>? acL) || acL.Count == 0)
                {
                    continue;
                }
                string ex = w.Yon == "Y" ? "X" : "Y";
                int ui = ex == "X" ? 0 : 1, vi2 = 1 - ui;
                double eks = w.EksenKoord();
                var (dmn, dmx) = w.Uzanim();
                var yuzey = new List<(double, string)>();
                // Faces are taken from perpendicular walls whose axis lies within this wall's span
                // (±tol) and whose span reaches this wall's axis within half its thickness plus
                // tol, meaning walls that touch or cross it.
                foreach (Duvar diger in duvarlar)
                {
                    if (diger.Id == w.Id || diger.Yon != (w.Yon == "Y" ? "D" : "Y"))
                    {
                        continue;
                    }
                    double de = diger.EksenKoord();
                    var (dma, dmb) = diger.Uzanim();
                    if (dmn - durum.tol <= de && de <= dmx + durum.tol &&
                        dma - (w.T / 2 + durum.tol) <= eks && eks <= dmb + (w.T / 2 + durum.tol))
                    {
                        yuzey.AddRange(DuvarYuzleri(diger));
                    }
                }

                var hatlar = new List<(double, string)>();
                foreach (Acik ac in acL)
                {
                    double merk = ac.Merkez[ui];
                    double lo = merk - ac.Genislik / 2, hi = merk + ac.Genislik / 2;
                    // aciklikRef "merkez" adds one point per opening; any other setting adds both
                    // edges.
                    if (ayar.Esit("aciklikRef", "merkez"))
                    {
                        hatlar.Add((merk, ac.Id + ":merkez"));
                    }
                    else
                    {
                        hatlar.Add((lo, ac.Id + ":kenar-"));
                        hatlar.Add((hi, ac.Id + ":kenar+"));
                    }

                    // On each side of the opening, the face chosen is the extreme one by
                    // OlcuGeo.TK among faces not past the opening edge (within tol).
                    var hSol = yuzey.Where(x => x.Item1 <= lo + durum.tol).ToList();
                    var hSag = yuzey.Where(x => x.Item1 >= hi - durum.tol).ToList();
                    if (hSol.Count > 0)
                    {
                        hatlar.Add(OlcuPy.EnBuyuk(hSol, OlcuGeo.TK));
                    }
                    if (hSag.Count > 0)
                    {
                        hatlar.Add(OlcuPy.EnKucuk(hSag, OlcuGeo.TK));
                    }
                    // The opening is marked as measured even if the chain is later dropped by
                    // Kirp; the later facade pass and the GIZLI_CEPHE check do not run again, so
                    // this flag has no effect on them.
                    ac.Olculdu = true;
                }

                List<(double, string)> nz = OlcuGeo.Normalize(hatlar, olcek, ayar, bulgular);
                string rid = "IA-" + w.Id;
                if (nz.Count >= 2)
                {
                    List<(double, string)>? tut = OlcuGeo.Kirp(nz, taramaBb[ex], ayar);
                    if (tut is null)
                    {
                        dusen.Add(rid + ":TEKRAR");
                    }
                    else
                    {
                        OlcuGeo.TEkle(taramaBb[ex], tut);
                        // Placement offset is half the wall thickness plus the interior paper
                        // distance times the scale. Example: T 20, icMesafeKagit 5, olcek 50 gives
                        // ofs 260.
                        double ofs = w.T / 2 + ayar.S("icMesafeKagit") * olcek;
                        var merkRef = acL[0].Merkez;
                        var deneme = new double[2];
                        deneme[ui] = merkRef[ui];
                        deneme[vi2] = eks + ofs;
                        int yanIsareti = 1;
                        // The + side is tried first at the first opening's along-wall position.
                        // The chain moves to the - side only if + lies in no room and - lies in
                        // some room; with no rooms it stays on +. Ayna stores the opposite side
                        // and D the chosen sign.
                        if (odalar.Count > 0 && !odalar.Any(oo => OlcuGeo.IcindeMi(deneme, oo.Pts, durum.tol)))
                        {
                            deneme[vi2] = eks - ofs;
                            if (odalar.Any(oo => OlcuGeo.IcindeMi(deneme, oo.Pts, durum.tol)))
                            {
                                yanIsareti = -1;
                            }
                        }
                        Zincir zia = durum.Ekle(
                            OlcuGeo.ZincirCikti(rid, ex, tut, eks + yanIsareti * ofs, ayar.S("icMesafeKagit"), 0), "IA");
                        zia.Ayna = eks - yanIsareti * ofs;
                        zia.D = yanIsareti;
                    }
                }
            }
        }

        // planMerkez is the centre of the bounding box of all kept wall endpoints, or null when
        // there are no walls. It decides which way column chains are pushed.
        N2? planMerkez = null;
        if (duvarlar.Count > 0)
        {
            var dux = duvarlar.SelectMany(w => new[] { w.A.X, w.B.X }).ToList();
            var duy = duvarlar.SelectMany(w => new[] { w.A.Y, w.B.Y }).ToList();
            planMerkez = new N2((dux.Min() + dux.Max()) / 2, (duy.Min() + duy.Max()) / 2);
        }

        // --- serbest kolonlar ---
        if (kural.IcAciklik && kolonlar.Count > 0)
        {
            // Each straight wall becomes a rectangle: its span along the wall by its thickness
            // across it.
            var duvarBandlari = new List<(double x0, double y0, double x1, double y1)>();
            foreach (Duvar w in duvarlar)
            {
                if (w.Yon != "Y" && w.Yon != "D")
                {
                    continue;
                }
                var (udn, udx) = w.Uzanim();
                double eks = w.EksenKoord();
                duvarBandlari.Add(w.Yon == "Y"
                    ? (udn, eks - w.T / 2, udx, eks + w.T / 2)
                    : (eks - w.T / 2, udn, eks + w.T / 2, udx));
            }

            foreach (Kolon c in OlcuPy.Sirali(kolonlar, (a, b) => OlcuPy.SK(a.Id, b.Id)))
            {
                double cx0 = c.Merkez.X - c.En / 2, cy0 = c.Merkez.Y - c.Boy / 2;
                double cx1 = c.Merkez.X + c.En / 2, cy1 = c.Merkez.Y + c.Boy / 2;
                // Overlap uses strict inequalities, so a column that only touches a wall band is
                // still treated as free.
                if (duvarBandlari.Any(b => b.x0 < cx1 && cx0 < b.x1 && b.y0 < cy1 && cy0 < b.y1))
                {
                    continue;
                }
                foreach (string ex in new[] { "X", "Y" })
                {
                    int ui = ex == "X" ? 0 : 1, vi = 1 - ui;
                    double yar = (ex == "X" ? c.En : c.Boy) / 2;
                    double dikYari = (ex == "X" ? c.Boy : c.En) / 2;
                    // An axis is skipped when an existing chain on that axis passes the OlcuPy.Te
                    // checks against the column's extent.
                    if (durum.zincirler.Any(z => z.Eksen == ex &&
                            OlcuPy.Te(z.Kucuk(), ex == "X" ? cx0 : cy0) && OlcuPy.Te(ex == "X" ? cx1 : cy1, z.Buyuk())))
                    {
                        continue;
                    }

                    double lo = c.Merkez[ui] - yar, hi = c.Merkez[ui] + yar;
                    // Crossing points come from walls only (the column list is empty), so the
                    // column itself and other columns do not add points; the nearest wall face on
                    // each side is then picked the same way as for openings.
                    List<(double, string)> gecis = GecisAdaylari(duvarlar, new List<Kolon>(), ex, c.Merkez[vi], durum.tol);
                    var noktalar = new List<(double, string)>
                    {
                        (lo, c.Id + ":yuz-"),
                        (hi, c.Id + ":yuz+"),
                    };
                    var solYuz = gecis.Where(x => x.Item1 <= lo + durum.tol).ToList();
                    var sagYuz = gecis.Where(x => x.Item1 >= hi - durum.tol).ToList();
                    if (solYuz.Count > 0)
                    {
                        noktalar.Add(OlcuPy.EnBuyuk(solYuz, OlcuGeo.TK));
                    }
                    if (sagYuz.Count > 0)
                    {
                        noktalar.Add(OlcuPy.EnKucuk(sagYuz, OlcuGeo.TK));
                    }

                    List<(double, string)> nz = OlcuGeo.Normalize(noktalar, olcek, ayar, bulgular);
                    string kid = "KK-" + c.Id + "-" + ex;
                    if (nz.Count >= 2)
                    {
                        List<(double, string)>? tut = OlcuGeo.Kirp(nz, taramaBb[ex], ayar);
                        if (tut is null)
                        {
                            dusen.Add(kid + ":TEKRAR");
                        }
                        else
                        {
                            OlcuGeo.TEkle(taramaBb[ex], tut);
                            // surY is +1 when the plan centre lies beyond the column centre by
                            // more than tol in the cross coordinate, and -1 otherwise, including
                            // when there is no plan centre. Example: centre Y 500, Boy 40,
                            // icMesafeKagit 5, olcek 50 gives 500 ± 270.
                            int surY = planMerkez is N2 pm && pm[vi] > c.Merkez[vi] + durum.tol ? 1 : -1;
                            Zincir zkk = durum.Ekle(OlcuGeo.ZincirCikti(kid, ex, tut,
                                c.Merkez[vi] + surY * (dikYari + ayar.S("icMesafeKagit") * olcek),
                                ayar.S("icMesafeKagit"), 0), "KK");
                            zkk.Ayna = c.Merkez[vi] - surY * (dikYari + ayar.S("icMesafeKagit") * olcek);
                            zkk.D = surY;
                        }
                    }
                }
            }
        }

        // --- merdivenler ---
        var merdivenler = Liste(g, "merdivenler").Where(m => !GizliMi(m)).ToList();
        var merdivenEtiketleri = new List<JsonObject>();
        var merdivenKotlari = new List<JsonObject>();
        foreach (JsonObject mj in OlcuPy.Sirali(merdivenler,
            (a, b) => OlcuPy.SK(OlcuPy.Dize(a["id"]), OlcuPy.Dize(b["id"]))))
        {
            string mid = OlcuPy.Dize(mj["id"]);
            // "kollar" is accessed with the null-forgiving operator and each entry is cast to
            // JsonObject.
            var kollar = mj["kollar"]!.AsArray().Select(x => (JsonObject)x!).ToList();
            if (kural.Ic == "tam")
            {
                // The label uses the narrowest flight width.
                double enDarGenislik = kollar.Min(k => OlcuPy.F(k["genislik"]));
                merdivenEtiketleri.Add(new JsonObject
                {
                    ["merdiven"] = mid,
                    ["metin"] = mid + ": " + TamMetin(mj["basamak"])
                        + " basamak, genislik " + OlcuPy.CmMetin(enDarGenislik) + ", riht " + OlcuPy.CmMetin(OlcuPy.F(mj["riht"])),
                });
                var kolRefleri = new Dictionary<string, List<(double, string)>>
                {
                    ["X"] = new List<(double, string)>(),
                    ["Y"] = new List<(double, string)>(),
                };
                var kolUclari = new Dictionary<string, List<double>>
                {
                    ["X"] = new List<double>(),
                    ["Y"] = new List<double>(),
                };
                for (int kolNo = 1; kolNo <= kollar.Count; kolNo++)
                {
                    JsonObject kj = kollar[kolNo - 1];
                    N2 p = OlcuPy.Nokta(kj["a"]), q = OlcuPy.Nokta(kj["b"]);
                    double dx = q.X - p.X, dy = q.Y - p.Y;
                    // A flight with both deltas above 0.5 is reported as MERDIVEN_ACILI and left
                    // out of the chains.
                    if (Math.Abs(dx) > 0.5 && Math.Abs(dy) > 0.5)
                    {
                        bulgular.Ekle("MERDIVEN_ACILI", mid);
                        continue;
                    }

                    // A flight running along Y (dx ≤ 0.5) is measured across its width in X,
                    // centred on the X of point a. Example: a.X 200, width 120 gives 140 and 260.
                    string ex = Math.Abs(dx) <= 0.5 ? "X" : "Y";
                    int ui = ex == "X" ? 0 : 1, vi = 1 - ui;
                    double on = p[ui];
                    double gen = OlcuPy.F(kj["genislik"]);
                    kolRefleri[ex].Add((on - gen / 2, mid + ":kol" + I(kolNo) + "-"));
                    kolRefleri[ex].Add((on + gen / 2, mid + ":kol" + I(kolNo) + "+"));
                    // The flight ends in the running direction are collected so the chain can be
                    // placed past the lowest one.
                    kolUclari[ex].Add(Math.Min(p[vi], q[vi]));
                    kolUclari[ex].Add(Math.Max(p[vi], q[vi]));
                }

                foreach (string ex in new[] { "X", "Y" })
                {
                    // Axes with no flights, or with fewer than two normalized points, produce no
                    // chain and no dusen entry.
                    if (kolRefleri[ex].Count == 0)
                    {
                        continue;
                    }

                    string mgid = "MG-" + mid + "-" + ex;
                    List<(double, string)> nz = OlcuGeo.Normalize(kolRefleri[ex], olcek, ayar, bulgular);
                    if (nz.Count < 2)
                    {
                        continue;
                    }

                    List<(double, string)>? tut = OlcuGeo.Kirp(nz, taramaBb[ex], ayar);
                    if (tut is null)
                    {
                        dusen.Add(mgid + ":TEKRAR");
                        continue;
                    }

                    OlcuGeo.TEkle(taramaBb[ex], tut);
                    // The chain is placed below the smallest flight end by the interior paper
                    // distance times the scale, Ayna goes above the largest end, and D is fixed at
                    // -1.
                    Zincir mz = durum.Ekle(
                        OlcuGeo.ZincirCikti(mgid, ex, tut, kolUclari[ex].Min() - ayar.S("icMesafeKagit") * olcek,
                            ayar.S("icMesafeKagit"), 0),
                        "MG");
                    mz.Ayna = kolUclari[ex].Max() + ayar.S("icMesafeKagit") * olcek;
                    mz.D = -1;
                }
            }

            // Stair levels are skipped when levels are off or when the stair has no "kotlar"
            // object; labels and chains above are produced in either case.
            if (kural.Kot == "yok")
            {
                continue;
            }

            if (OlcuPy.Al(mj, "kotlar") is not JsonObject kotlar)
            {
                continue;
            }

            var kotHedef = new List<(string konum, JsonNode? kot, N2 nokta)>();
            // The start level sits at the first flight's point a, the landing at its own "nokta",
            // and the end at the last flight's point b.
            if (OlcuPy.SayiMi(OlcuPy.Al(kotlar, "baslangic")))
            {
                kotHedef.Add(("baslangic", kotlar["baslangic"], OlcuPy.Nokta(kollar[0]["a"])));
            }

            if (OlcuPy.Al(kotlar, "sahanlik") is JsonObject sk && OlcuPy.NoktaMi(OlcuPy.Al(sk, "nokta")))
            {
                kotHedef.Add(("sahanlik", sk["kot"], OlcuPy.Nokta(sk["nokta"])));
            }

            if (OlcuPy.SayiMi(OlcuPy.Al(kotlar, "bitis")))
            {
                kotHedef.Add(("bitis", kotlar["bitis"], OlcuPy.Nokta(kollar[kollar.Count - 1]["b"])));
            }

            foreach ((string konum, JsonNode? kot, N2 pt) in kotHedef)
            {
                merdivenKotlari.Add(new JsonObject
                {
                    ["merdiven"] = mid,
                    ["konum"] = konum,
                    ["kot"] = kot?.DeepClone(),
                    ["metin"] = OlcuPy.KotMetin(OlcuPy.F(kot)),
                    ["nokta"] = OlcuPy.Dizi(new[] { OlcuPy.R1(pt.X), OlcuPy.R1(pt.Y) }),
                });
            }
        }

        // --- kolon etiketleri ve kolon eksantrisite ölçüleri ---
        var kolonEtiketleri = new List<JsonObject>();
        if (kural.Ic == "tam")
        {
            // A pattern key made of the axis, axis id, rounded eccentricity and rounded half-size
            // suppresses repeats: a later column with the same key is logged as DESEN instead of
            // getting a chain.
            var gorulenDesenler = new HashSet<(string, string, double, double)>();
            foreach (Kolon c in OlcuPy.Sirali(kolonlar, (a, b) => OlcuPy.SK(a.Id, b.Id)))
            {
                kolonEtiketleri.Add(new JsonObject
                {
                    ["kolon"] = c.Id, ["metin"] = c.Id + " " + OlcuPy.CmMetin(c.En) + "/" + OlcuPy.CmMetin(c.Boy),
                });
                foreach (string eks in new[] { "X", "Y" })
                {
                    int ui = eks == "X" ? 0 : 1;
                    double yar = (eks == "X" ? c.En : c.Boy) / 2;
                    // X eccentricity is measured against "D" axes (constant X) and Y eccentricity
                    // against "Y" axes. With no axes of that kind, nothing is reported.
                    var aday = akslar.Where(a => a.Yon == (eks == "X" ? "D" : "Y")).ToList();
                    if (aday.Count == 0)
                    {
                        continue;
                    }
                    // An axis qualifies if it lies within the column's half-size plus tol. If none
                    // qualify, AKSSIZ_KOLON is reported.
                    var uygun = aday.Where(a => Math.Abs(a.A[ui] - c.Merkez[ui]) <= yar + durum.tol).ToList();
                    if (uygun.Count == 0)
                    {
                        bulgular.Ekle("AKSSIZ_KOLON", c.Id);
                        continue;
                    }
                    // The closest qualifying axis wins; equal distances are settled by OlcuPy.DK
                    // on the axis coordinates.
                    Aks ak = OlcuPy.EnKucuk(uygun, (a, b) =>
                    {
                        int r = Math.Abs(a.A[ui] - c.Merkez[ui]).CompareTo(Math.Abs(b.A[ui] - c.Merkez[ui]));
                        return r != 0 ? r : OlcuPy.DK(a.A[ui], b.A[ui]);
                    });
                    // Example: centre X 310, En 40, axis X 300 gives eccentricity 10, so the chain
                    // points are 290, 300 and 330. These chains do not go through Kirp or
                    // taramaBb.
                    double eksantrisite = c.Merkez[ui] - ak.A[ui];
                    if (Math.Abs(eksantrisite) <= durum.tol)
                    {
                        continue;
                    }
                    string kid = "KE-" + c.Id + "-" + eks;
                    var desen = (eks, ak.Id, OlcuPy.R1(eksantrisite), OlcuPy.R1(yar));
                    if (gorulenDesenler.Contains(desen))
                    {
                        dusen.Add(kid + ":DESEN");
                        continue;
                    }
                    gorulenDesenler.Add(desen);
                    var nz = OlcuGeo.Normalize(new List<(double, string)>
                    {
                        (c.Merkez[ui] - yar, c.Id + ":yuz-"),
                        (ak.A[ui], ak.Id + ":aks"),
                        (c.Merkez[ui] + yar, c.Id + ":yuz+"),
                    }, olcek, ayar, bulgular);
                    if (nz.Count < 2)
                    {
                        continue;
                    }
                    int uiB = 1 - ui;
                    double dikYari = eks == "X" ? c.Boy / 2 : c.En / 2;
                    // The chain is pushed toward the plan centre in the perpendicular coordinate,
                    // as for free columns, with Ayna on the opposite side.
                    int surY = planMerkez is N2 mrk && mrk[uiB] > c.Merkez[uiB] + durum.tol ? 1 : -1;
                    Zincir zke = durum.Ekle(OlcuGeo.ZincirCikti(kid, eks, nz,
                        c.Merkez[uiB] + surY * (dikYari + ayar.S("icMesafeKagit") * olcek),
                        ayar.S("icMesafeKagit"), 0), "KE");
                    zke.Ayna = c.Merkez[uiB] - surY * (dikYari + ayar.S("icMesafeKagit") * olcek);
                    zke.D = surY;
                }
            }
        }

        // --- oda içi ölçüler ---
        if (kural.Ic == "tam" && ayar.Esit("lKol", "yerel"))
        {
            foreach (Oda od in OlcuPy.Sirali(odalar, (a, b) => OlcuPy.SK(a.Id, b.Id)))
            {
                // Local rooms are excluded under "yerel" special volumes, and any room with an
                // edge that durum.AciliKenar flags is skipped entirely.
                if (ayar.Esit("ozelHacim", "yerel") && YerelHacim.Contains(od.Tur))
                {
                    continue;
                }
                List<N2> pts = od.Pts;
                int nPts = pts.Count;
                // The modulo adds the closing edge from the last point back to the first.
                List<(N2, N2)> kenarlar = Enumerable.Range(0, nPts).Select(i => (pts[i], pts[(i + 1) % nPts])).ToList();
                if (kenarlar.Any(durum.AciliKenar))
                {
                    continue;
                }
                foreach (string eks in new[] { "X", "Y" })
                {
                    int ui = eks == "X" ? 0 : 1, vi = 1 - ui;
                    var degerler = new List<double>();
                    foreach (N2 p in pts)
                    {
                        // Distinct cross coordinates are gathered after rounding to six decimals.
                        // A plain rectangle has only two and is skipped; an L shape has three or
                        // more.
                        double r = OlcuPy.Yuvarla(p[vi], 6);
                        if (!degerler.Any(x => x == r))
                        {
                            degerler.Add(r);
                        }
                    }
                    List<double> bantlar = OlcuPy.Sirali(degerler, OlcuPy.DK);
                    if (bantlar.Count <= 2)
                    {
                        continue;
                    }
                    int sayi = 0;
                    for (int bi = 0; bi + 1 < bantlar.Count; bi++)
                    {
                        double b0 = bantlar[bi], b1 = bantlar[bi + 1];
                        // Bands narrower than lKolMinMm (less tol) get no line. Example: Y values
                        // 0, 300 and 600 give lines at 150 and 450 when the minimum is at most
                        // 300.
                        if (b1 - b0 < ayar.S("lKolMinMm") - durum.tol)
                        {
                            continue;
                        }
                        double hat = (b0 + b1) / 2;
                        // Only edges strictly straddling the line count, and the first endpoint's
                        // coordinate is used. That coordinate is the crossing point because angled
                        // rooms were skipped above, so crossing edges are perpendicular.
                        List<double> kesim = OlcuPy.Sirali(
                            kenarlar.Where(e => Math.Min(e.Item1[vi], e.Item2[vi]) < hat && hat < Math.Max(e.Item1[vi], e.Item2[vi]))
                                .Select(e => e.Item1[ui]),
                            OlcuPy.DK);
                        // Sorted crossings are paired in order as inside intervals (even-odd
                        // rule); an odd leftover crossing is ignored.
                        for (int ki = 0; ki + 1 < kesim.Count; ki += 2)
                        {
                            double lo = kesim[ki], hi = kesim[ki + 1];
                            // An interval already covered by an existing chain on this axis is
                            // skipped without increasing sayi, so numbering stays contiguous.
                            if (durum.zincirler.Any(z => z.Eksen == eks && OlcuPy.Te(z.Kucuk(), lo) && OlcuPy.Te(hi, z.Buyuk())))
                            {
                                continue;
                            }
                            sayi++;
                            string oid = "ON-" + od.Id + "-" + eks + I(sayi);
                            var tum = GecisAdaylari(duvarlar, kolonlar, eks, hat, durum.tol)
                                .Where(x => lo - durum.tol <= x.Item1 && x.Item1 <= hi + durum.tol).ToList();
                            List<(double, string)> nz = OlcuGeo.Normalize(tum, olcek, ayar, bulgular);
                            if (nz.Count >= 2)
                            {
                                List<(double, string)>? tut = OlcuGeo.Kirp(nz, taramaBb[eks], ayar);
                                if (tut is null)
                                {
                                    dusen.Add(oid + ":TEKRAR");
                                }
                                else
                                {
                                    OlcuGeo.TEkle(taramaBb[eks], tut);
                                    // The band pair that produced the line is stored on the chain.
                                    durum.Ekle(OlcuGeo.ZincirCikti(oid, eks, tut, hat, null, 0), "ON").Bant = (b0, b1);
                                }
                            }
                        }
                    }
                }
            }
        }

        // Every room, local rooms included, is checked on both axes against all chains produced so
        // far. ODA_NET_EKSIK is reported when none passes the OlcuPy.Te checks over the room's
        // extent.
        if (kural.Ic == "tam")
        {
            foreach (Oda od in OlcuPy.Sirali(odalar, (a, b) => OlcuPy.SK(a.Id, b.Id)))
            {
                foreach (string ex in new[] { "X", "Y" })
                {
                    int ui = ex == "X" ? 0 : 1;
                    double lo = od.Bb[ui], hi = od.Bb[ui + 2];
                    if (!durum.zincirler.Any(z => z.Eksen == ex && OlcuPy.Te(z.Kucuk(), lo) && OlcuPy.Te(hi, z.Buyuk())))
                    {
                        bulgular.Ekle("ODA_NET_EKSIK", $"{od.Id}:{ex}");
                    }
                }
            }
        }

        // --- oda kotları ---
        var kotListesi = new List<JsonObject>();
        {
            // Only rooms whose level passes OlcuPy.SayiMi take part.
            var kotOlanOdalar = odalar.Where(o => OlcuPy.SayiMi(o.Kot)).ToList();
            if (kural.Kot != "yok" && kotOlanOdalar.Count > 0)
            {
                var sayimK = new List<JsonNode?>();
                var sayimN = new List<int>();
                foreach (Oda o in kotOlanOdalar)
                {
                    // Levels are grouped by their value after OlcuPy.F, so two nodes that give the
                    // same value count together.
                    int i = sayimK.FindIndex(x => OlcuPy.F(x) == OlcuPy.F(o.Kot));
                    if (i < 0)
                    {
                        sayimK.Add(o.Kot);
                        sayimN.Add(1);
                    }
                    else
                    {
                        sayimN[i]++;
                    }
                }

                // en sık kot; eşitlikte mutlak değeri küçük, sonra değeri küçük olan
                var sira = Enumerable.Range(0, sayimK.Count).OrderBy(a => a, Comparer<int>.Create((a, b) =>
                {
                    int k1 = (-sayimN[a]).CompareTo(-sayimN[b]);
                    if (k1 != 0)
                    {
                        return k1;
                    }
                    int k2 = OlcuPy.DK(Math.Abs(OlcuPy.F(sayimK[a])), Math.Abs(OlcuPy.F(sayimK[b])));
                    return k2 != 0 ? k2 : OlcuPy.DK(OlcuPy.F(sayimK[a]), OlcuPy.F(sayimK[b]));
                })).ToList();
                double ana = OlcuPy.F(sayimK[sira[0]]);
                // Among rooms at the main level, the one with the largest polygon area is chosen,
                // with Id as the tie-break. Example: levels 0, 0 and -15 give ana 0, and the
                // larger of the two 0 rooms is labelled.
                Oda anaOda = OlcuPy.Sirali(
                    kotOlanOdalar.Where(o => OlcuPy.F(o.Kot) == ana).ToList(),
                    (a, b) =>
                    {
                        int k = OlcuPy.DK(-OlcuGeo.PoligonAlanMerkez(a.Pts).Item1, -OlcuGeo.PoligonAlanMerkez(b.Pts).Item1);
                        return k != 0 ? k : OlcuPy.SK(a.Id, b.Id);
                    })[0];
                var kotHedef = new List<Oda> { anaOda };
                // Other rooms at the main level are never labelled. With "tam", every room at a
                // different level is added in Id order.
                if (kural.Kot == "tam")
                {
                    kotHedef.AddRange(
                        OlcuPy.Sirali(
                            kotOlanOdalar.Where(o => OlcuPy.F(o.Kot) != ana).ToList(),
                            (a, b) => OlcuPy.SK(a.Id, b.Id)));
                }
                foreach (Oda o in kotHedef)
                {
                    // The label point is the second item returned by PoligonAlanMerkez, rounded
                    // with OlcuPy.R1.
                    N2 mrk = OlcuGeo.PoligonAlanMerkez(o.Pts).Item2;
                    kotListesi.Add(new JsonObject
                    {
                        ["oda"] = o.Id, ["kot"] = o.Kot!.DeepClone(),
                        ["metin"] = OlcuPy.KotMetin(OlcuPy.F(o.Kot)),
                        ["nokta"] = OlcuPy.Dizi(new[] { OlcuPy.R1(mrk.X), OlcuPy.R1(mrk.Y) }),
                    });
                }
            }
        }

        // Stair levels always follow room levels; the list is empty when levels are off, because
        // the stair loop skipped them.
        kotListesi.AddRange(merdivenKotlari);

        // --- istifleme ---
        durum.zincirler = OlcuPy.Sirali(durum.zincirler, (a, b) =>
        {
            // Stacking receives chains ordered by G and then Sira, and text placement below runs
            // only after Istifle.
            int k = a.G.CompareTo(b.G);
            return k != 0 ? k : a.Sira.CompareTo(b.Sira);
        });
        Istifle(durum.zincirler, olcek, ayar, bulgular, duvarlar);

        // --- plan çıktısı ---
        var metinler = new JsonObject();
        foreach (Zincir z in durum.zincirler)
        {
            metinler[z.Id] = OlcuPy.Dizi(OlcuGeo.MetinYerlesim(z.Segmentler, olcek, ayar, z.Id, bulgular));
        }

        // The findings list is built once and shared by the JSON output and the typed result.
        var bulguListesi = bulgular.Liste();
        // dusen is sorted before output, so its order does not follow the order of the steps
        // above.
        var cikti = new JsonObject
        {
            ["durum"] = "PLAN",
            ["kural"] = kural.Json(),
            ["zincirler"] = new JsonArray(durum.zincirler.Select(z => (JsonNode)z.Json()).ToArray()),
            ["dusen"] = OlcuPy.Dizi(OlcuPy.Sirali(dusen, OlcuPy.SK)),
            ["bulgular"] = OlcuPy.Dizi(bulguListesi),
            ["bulguDetay"] = bulgular.Detay(),
            ["kotlar"] = new JsonArray(kotListesi.Select(x => (JsonNode)x).ToArray()),
            ["metin"] = metinler,
            ["ozelOlculer"] = new JsonArray(ozelOlculer.Select(x => (JsonNode)x).ToArray()),
            ["kolonEtiketleri"] = new JsonArray(kolonEtiketleri.Select(x => (JsonNode)x).ToArray()),
            ["merdivenEtiketleri"] = new JsonArray(merdivenEtiketleri.Select(x => (JsonNode)x).ToArray()),
        };
        // Besides the JSON, the result carries the typed chains, findings, openings, axes and
        // walls for further use.
        return new PlanSonucu
        {
            Cikti = cikti,
            Plan = true,
            Zincirler = durum.zincirler,
            Bulgular = bulguListesi,
            Acikliklar = acikliklar,
            Akslar = akslar,
            Duvarlar = duvarlar,
        };
    }
}
