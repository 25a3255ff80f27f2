/*
 * Undoes a recorded application of correction plans against the live model `M` and decides the
 * follow-up states of those plans. `GeriAl` looks up the record in the journal and checks the
 * document. For each requested plan it compares each operation's recorded after-state with the
 * current model to classify it. `GeriAlmaKodu` hashes those decisions into a confirmation code. A
 * preview returns that code, and a second call with the same code applies the inverses. The vector
 * and plane helpers build host planes from wall or slab data and measure the half-extent of a
 * member's cross-section.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;

using Renretec.Core.Duzeltme;

namespace Renretec.Core.Duzeltme.Plan;

public sealed partial class DuzeltmePlani
{
    // =========== GERİ ALMA ===========
    public static JsonObject GeriAl(DzModel M, JsonArray gunluk, JsonObject durumlar,
                                    JsonObject istek, JsonObject ayar)
    {
        // Takes the first journal entry whose `kayitId` matches the request and whose `tur` is
        // `UYGULAMA`; other entry types with the same id are never used.
        var uyg = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.Select(gunluk, k => DzPy.O(k)), k => DzPy.Esit(k["kayitId"], DzPy.G(istek, "kayitId")) && DzPy.S(k["tur"]) == "UYGULAMA");
        // Every rejection before the model is touched passes the caller's `durumlar` and `gunluk`
        // back to `GeriRed` with no extra fields.
        if (uyg is null) return GeriRed("DZ-KAYIT-YOK", durumlar, gunluk, System.Array.Empty<(string, JsonNode?)>());
        var belgeNow = M.Belge;
        // The record is undone only on the same document, matched by both name and path.
        if (!DzPy.Esit(uyg["belge"]!["ad"], belgeNow["ad"]) || !DzPy.Esit(uyg["belge"]!["yol"], belgeNow["yol"]))
            return GeriRed("DZ-BELGE-FARKLI", durumlar, gunluk, System.Array.Empty<(string, JsonNode?)>());
        // When several blocking flags are set, the code reports them in this order: `korumali`,
        // then `saltOkunur`, then `acikIslem`.
        if (DzPy.T(belgeNow["korumali"]) || DzPy.T(belgeNow["saltOkunur"]) || DzPy.T(belgeNow["acikIslem"]))
            return GeriRed(DzPy.T(belgeNow["korumali"]) ? "DZ-BELGE-KORUMALI" : (DzPy.T(belgeNow["saltOkunur"]) ? "DZ-BELGE-SALTOKUNUR" : "DZ-BELGE-ACIKISLEM"),
                           durumlar, gunluk, System.Array.Empty<(string, JsonNode?)>());

        var plans = DzPy.A(uyg["planlar"]).Select(x => DzPy.O(x)!).ToList();
        // A truthy `planlar` in the request narrows the set; otherwise every plan in the record is
        // requested. Requested ids that are not in the record are silently ignored, because the
        // loop walks the record's plans.
        var istendi = DzPy.T(DzPy.G(istek, "planlar"))
            ? DzPy.A(istek["planlar"]).Select(DzPy.Sz).ToList()
            : plans.Select(p => DzPy.Sz(p["planId"])).ToList();
        var kararlar = new JsonObject();
        foreach (var pk in plans)
        {
            var pid = DzPy.Sz(pk["planId"]);
            if (!istendi.Contains(pid)) continue;
            // A plan with no stored state is read as `UYGULANDI`; any other state blocks undo for
            // that plan with `DZ-GECIS`.
            var ds = Durum(durumlar, pid, "UYGULANDI");
            if (ds != "UYGULANDI")
            {
                kararlar[pid] = new JsonObject { ["durum"] = ds, ["hata"] = "DZ-GECIS", ["islemler"] = new JsonArray() };
                continue;
            }
            var karar = new JsonArray();
            // Operations are checked from last to first, so each plan's decision list is in
            // reverse operation order.
            foreach (var i in System.Linq.Enumerable.Reverse(DzPy.A(pk["islemler"])).Select(x => DzPy.O(x)!))
            {
                // An operation without an inverse can never be undone; its recorded reason is
                // carried into the decision.
                if (DzPy.Bos(i["ters"]))
                {
                    karar.Add(new JsonObject { ["no"] = DzPy.K(i["no"]), ["karar"] = "GERI_ALINAMAZ", ["neden"] = DzPy.K(i["neden"]) });
                    continue;
                }
                JsonObject st = new JsonObject();
                var tk = DzPy.S(i["tur"]);
                // For creating operations the snapshot records, per created element id, whether it
                // still exists and its category. This is what `sonrasi` is compared against.
                if (tk == "OLUSTUR" || tk == "ETIKET_EKLE" || tk == "KAPAK_KOY")
                {
                    foreach (var jj in DzPy.A(i["olusturulan"]))
                    {
                        var eid = DzPy.Sz(jj);
                        st[eid] = M.Has(eid)
                            ? new JsonObject { ["var"] = true, ["kategori"] = DzPy.K(M.El(eid)["kategori"]) }
                            : new JsonObject { ["var"] = false };
                    }
                }
                else
                    foreach (var kv in DzPy.O(i["sonrasi"]))
                        st[kv.Key] = AlanDegeri(M, DzPy.S(i["hedef"])!, kv.Key);
                // If the model still matches the after-state, the step is undoable (`TAMAM`). If
                // it already matches the before-state, there is nothing to do (`ZATEN`). Anything
                // else is a conflict, and the decision keeps both the current and the expected
                // values.
                if (DzPy.Esit(st, i["sonrasi"])) karar.Add(new JsonObject { ["no"] = DzPy.K(i["no"]), ["karar"] = "TAMAM" });
                else if (DzPy.Esit(st, i["onceki"])) karar.Add(new JsonObject { ["no"] = DzPy.K(i["no"]), ["karar"] = "ZATEN" });
                else karar.Add(new JsonObject { ["no"] = DzPy.K(i["no"]), ["karar"] = "CAKISMA", ["simdi"] = st, ["beklenen"] = DzPy.K(i["sonrasi"]) });
            }
            var kodlar = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(karar, x => DzPy.Sz(x!["karar"])));
            string? hata;
            // Any conflict blocks the plan. A non-invertible step blocks it unless partial undo is
            // requested and at least one step is `TAMAM` or `ZATEN`. For example, decisions
            // [GERI_ALINAMAZ, ZATEN] pass with `kismiGeriAlma`, but [GERI_ALINAMAZ] alone does
            // not.
            if (kodlar.Contains("CAKISMA")) hata = "DZ-GERI-CAKISMA";
            else if (kodlar.Contains("GERI_ALINAMAZ") && (!DzPy.T(DzPy.G(istek, "kismiGeriAlma")) || !System.Linq.Enumerable.Any(kodlar, x => x is "TAMAM" or "ZATEN")))
                hata = "DZ-GERI-ALINAMAZ";
            else hata = null;
            // `sonDurum` is null for blocked plans. `zaten` is true only when the plan has steps
            // and every step is already reverted.
            kararlar[pid] = new JsonObject
            {
                ["durum"] = ds,
                ["hata"] = hata,
                ["islemler"] = karar,
                ["sonDurum"] = hata != null ? null : (kodlar.Contains("GERI_ALINAMAZ") ? (JsonNode?)"KISMEN_GERI_ALINDI" : "GERI_ALINDI"),
                ["zaten"] = kodlar.Count > 0 && System.Linq.Enumerable.All(kodlar, x => x == "ZATEN"),
            };
        }
        // The code is recomputed from fresh decisions on every call. If the model changes between
        // preview and confirmation, the decisions and the code differ, and the confirmed call
        // fails with `DZ-ONAY-KOD`.
        var kod = GeriAlmaKodu(DzPy.G(istek, "kayitId"), kararlar);
        // Blocked plan ids are sorted, and the first one supplies the top-level `hata` in the
        // rejection and partial results.
        var engellenen = DzPy.Sirali(System.Linq.Enumerable.Select(
            System.Linq.Enumerable.Where(kararlar, kv => !DzPy.Bos(kv.Value!["hata"])), kv => kv.Key));
        var gm = DzPy.S(DzPy.G(istek, "mod")) ?? "HEPSI_YA_DA_HICBIRI";
        // A preview leaves the model, the states and the journal untouched, and hands back the
        // code the caller must echo.
        if (DzPy.T(DzPy.G(istek, "onizle")))
            return new JsonObject
            {
                ["sonuc"] = "ONIZLEME",
                ["kararlar"] = DzPy.K(kararlar),
                ["geriAlmaKodu"] = kod,
                ["engellenen"] = DzPy.Dizi(engellenen),
                ["durumlar"] = DzPy.K(durumlar),
                ["gunluk"] = DzPy.K(gunluk),
            };
        if (!DzPy.Esit(DzPy.G(istek, "geriAlmaKodu"), DzPy.Str(kod)))
            return GeriRed("DZ-ONAY-KOD", durumlar, gunluk, System.Array.Empty<(string, JsonNode?)>());
        // States are changed on a clone, so the failure path below can still return the original
        // `durumlar`.
        var yeniDurumlar = (JsonObject)durumlar.DeepClone();
        // In all-or-nothing mode, one blocked plan stops all undo. Only conflicting plans still
        // move to `GERI_AL_CAKISMA`; plans blocked by `DZ-GECIS` or `DZ-GERI-ALINAMAZ` keep their
        // state.
        if (engellenen.Count > 0 && gm == "HEPSI_YA_DA_HICBIRI")
        {
            foreach (var pid in engellenen)
                if (DzPy.S(kararlar[pid]!["hata"]) == "DZ-GERI-CAKISMA")
                    yeniDurumlar[pid] = DzSabit.GecisYeni(Durum(yeniDurumlar, pid, "UYGULANDI"),
                        "GERI_AL_CAKISMA");
            return new JsonObject
            {
                ["sonuc"] = "REDDEDILDI",
                ["hata"] = DzPy.K(kararlar[engellenen[0]]!["hata"]),
                ["kararlar"] = DzPy.K(kararlar),
                ["engellenen"] = DzPy.Dizi(engellenen),
                ["durumlar"] = yeniDurumlar,
                ["gunluk"] = DzPy.K(gunluk),
            };
        }
        // Plans to undo are those requested and unblocked, kept in record order.
        var geri = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(
            plans, pk => kararlar.ContainsKey(DzPy.Sz(pk["planId"])) && DzPy.Bos(kararlar[DzPy.Sz(pk["planId"])]!["hata"])));
        // The snapshot lets a failure partway through restore the model in full.
        var yedek = M.Kopya();
        var bag = Baglam.Yeni();
        try
        {
            // Plans are undone in reverse record order, and each plan's operations last to first,
            // so inverses run in the opposite order of application.
            foreach (var pk in System.Linq.Enumerable.Reverse(geri))
            {
                // Only `TAMAM` steps get their inverse applied; `ZATEN` steps are already in the
                // before-state.
                var kabul = new System.Collections.Generic.HashSet<string>(
                    System.Linq.Enumerable.Where(DzPy.A(kararlar[DzPy.Sz(pk["planId"])]!["islemler"]), (JsonNode? x) => DzPy.S(x!["karar"]) == "TAMAM")
                        .Select((JsonNode? x) => DzPy.Anahtar(x!["no"]))!);
                foreach (var i in System.Linq.Enumerable.Reverse(DzPy.A(pk["islemler"])).Select(x => DzPy.O(x)!))
                    if (kabul.Contains(DzPy.Anahtar(i["no"])!)) UygulaIslem(M, DzPy.O(i["ters"])!, bag);
            }
        }
        catch (DzHata e)
        {
            // On failure the model is restored, no journal entry is written, and the states
            // returned are the caller's originals.
            M.Yukle(yedek);
            return new JsonObject { ["sonuc"] = "REDDEDILDI", ["hata"] = e.Kod, ["kararlar"] = DzPy.K(kararlar), ["durumlar"] = DzPy.K(durumlar), ["gunluk"] = DzPy.K(gunluk) };
        }
        // Undone plans move to `GERI_AL_KISMI` when some step could not be undone, and to
        // `GERI_AL_TAMAM` otherwise.
        foreach (var pk in geri)
        {
            var pid = DzPy.Sz(pk["planId"]);
            yeniDurumlar[pid] = DzSabit.GecisYeni(Durum(yeniDurumlar, pid, "UYGULANDI"),
                DzPy.S(kararlar[pid]!["sonDurum"]) == "KISMEN_GERI_ALINDI" ? "GERI_AL_KISMI" : "GERI_AL_TAMAM");
        }
        foreach (var pid in engellenen)
            if (DzPy.S(kararlar[pid]!["hata"]) == "DZ-GERI-CAKISMA")
                yeniDurumlar[pid] = DzSabit.GecisYeni(Durum(yeniDurumlar, pid, "UYGULANDI"), "GERI_AL_CAKISMA");
        var revitAdi = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(geri, pk => DzPy.Sz(pk["kod"])));
        // An operation name is produced only if at least one inverse actually ran; when every step
        // was `ZATEN`, `islemAdi` stays null.
        var kismi = System.Linq.Enumerable.Any(geri, pk => System.Linq.Enumerable.Any(DzPy.A(kararlar[DzPy.Sz(pk["planId"])]!["islemler"]), (JsonNode? x) => DzPy.S(x!["karar"]) == "TAMAM"));
        var islemAdi = kismi ? IslemAdi(revitAdi, geri.Count, "Geri al") : null;
        // The new entry is appended to the caller's `gunluk`, and its id follows the list length:
        // with 3 entries it becomes `K-4`.
        if (geri.Count > 0)
            gunluk.Add(new JsonObject
            {
                ["surum"] = 1,
                ["kayitId"] = "K-" + (gunluk.Count + 1),
                ["tur"] = "GERI_ALMA",
                ["referans"] = DzPy.K(uyg["kayitId"]),
                ["belge"] = DzPy.K(uyg["belge"]),
                ["revitIslemAdi"] = islemAdi,
                ["planlar"] = DzPy.Dizi(System.Linq.Enumerable.Select(geri, (JsonNode? pk) => (JsonNode?)new JsonObject
                {
                    ["planId"] = DzPy.K(pk!["planId"]),
                    ["islemler"] = DzPy.K(kararlar[DzPy.Sz(pk["planId"])]!["islemler"]),
                })),
            });
        // `KISMI` means some plans were undone while others stayed blocked under a mode other than
        // all-or-nothing.
        return new JsonObject
        {
            ["sonuc"] = engellenen.Count == 0 ? "GERI_ALINDI" : "KISMI",
            ["hata"] = engellenen.Count == 0 ? null : DzPy.K(kararlar[engellenen[0]]!["hata"]),
            ["kararlar"] = DzPy.K(kararlar),
            ["engellenen"] = DzPy.Dizi(engellenen),
            ["islemAdi"] = islemAdi,
            ["durumlar"] = yeniDurumlar,
            ["gunluk"] = DzPy.K(gunluk),
        };
    }

    // =========== ONAY KODU ===========
    public static string GeriAlmaKodu(JsonNode? kayitId, JsonObject kararlar)
    {
        // Each plan maps to its error and its ordered (no, decision) pairs, so any change in a
        // decision changes the hash.
        var talep = new JsonObject();
        foreach (var kv in kararlar)
            talep[kv.Key] = DzPy.Dizi(
                DzPy.K(kv.Value!["hata"]),
                DzPy.Dizi(System.Linq.Enumerable.Select(DzPy.A(kv.Value["islemler"]), x => DzPy.Dizi(DzPy.K(x!["no"]), DzPy.K(x["karar"])))));
        // The canonical form of [record id, decisions] is hashed with SHA-256, and its first 8 hex
        // digits are upper-cased.
        var hex = DzPy.Sha256Hex(DzPy.Kanonik(DzPy.Dizi(DzPy.K(kayitId), talep)))[..8].ToUpperInvariant();
        // The eight digits are split into two groups of four, as in `1A2B-3C4D`.
        return hex[..4] + "-" + hex[4..];
    }

    // =========== GEOMETRİ YARDIMCILARI ===========
    static double[] VAlt(double[] a, double[] b) { return new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] }; }
    static double[] VTop(double[] a, double[] b) { return new[] { a[0] + b[0], a[1] + b[1], a[2] + b[2] }; }
    static double[] VKat(double[] a, double k) { return new[] { a[0] * k, a[1] * k, a[2] * k }; }
    static double VIc(double[] a, double[] b) { return 0.0 + a[0] * b[0] + a[1] * b[1] + a[2] * b[2]; }
    static double[] VDis(double[] a, double[] b)
    {
        // Cross product a × b, right-handed; for example X × Y gives Z.
        return new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
    }
    static double VBoy(double[] a) { return Math.Sqrt(VIc(a, a)); }
    static double[]? VBirim(double[] a)
    {
        var l = VBoy(a);
        // Lengths up to 1e-12, or NaN, give null instead of dividing by a near-zero length.
        return !(l > 1e-12) ? null : new[] { a[0] / l, a[1] / l, a[2] / l };
    }
    static double Hypot(double x, double y) { return Math.Sqrt(x * x + y * y); }
    public static double AdimYukari(double v, double adim)
    {
        // The quotient is rounded to 9 decimals before the ceiling, so float noise such as
        // 11.000000000000002 counts as 11 steps, not 12.
        return Math.Ceiling(DzPy.PyRound(v / adim, 9)) * adim;
    }

    /// <summary>
    /// Builds the plane of a host member. A wall is checked first, then a slab; anything else gives
    /// null.
    /// </summary>
    public static Duzlem? HostDuzlem(JsonObject h)
    {
        if (DzPy.T(DzPy.G(h, "duvar")))
        {
            var d = DzPy.O(h["duvar"])!;
            var e = DzPy.A(d["eksen"]);
            var p0 = DzPy.A(e[0]);
            var p1 = DzPy.A(e[1]);
            // A wall axis must be two 2D points; an axis of zero length throws as well.
            if (p0.Count != 2 || p1.Count != 2) throw new System.InvalidOperationException("duvar ekseni 2B nokta bekleniyordu");
            var x0 = DzPy.D(p0[0]); var y0 = DzPy.D(p0[1]);
            var x1 = DzPy.D(p1[0]); var y1 = DzPy.D(p1[1]);
            var e1 = VBirim(new[] { x1 - x0, y1 - y0, 0.0 }) ?? throw new System.InvalidOperationException("duvar ekseni sifir");
            // E1 runs along the axis, N is E1 turned +90° in plan, and E2 points up. For an axis
            // from (0,0) to (4,0), N is (0,1,0) and Sinir is [0, altKot, 4, ustKot], spanning the
            // length by the height range.
            return new Duzlem
            {
                Tur = "DUVAR",
                O = new[] { x0, y0, 0.0 },
                N = new[] { -e1[1], e1[0], 0.0 },
                E1 = e1,
                E2 = new[] { 0.0, 0.0, 1.0 },
                T = DzPy.D(d["kalinlik"]),
                Sinir = new[] { 0.0, DzPy.D(d["altKot"]), Hypot(x1 - x0, y1 - y0), DzPy.D(d["ustKot"]) },
            };
        }
        if (DzPy.T(DzPy.G(h, "doseme")))
        {
            var d = DzPy.O(h["doseme"])!;
            var kot = DzPy.D(d["ustKot"]);
            var kal = DzPy.D(d["kalinlik"]);
            // The slab plane sits at mid-thickness. With ustKot 3.0 and thickness 0.2 its origin z
            // is 2.9, and `UstKot` keeps the top level.
            return new Duzlem
            {
                Tur = DzPy.S(h["kategori"]) == "OST_Ceilings" ? "TAVAN" : "DOSEME",
                O = new[] { 0.0, 0.0, kot - kal / 2.0 },
                N = new[] { 0.0, 0.0, 1.0 },
                E1 = new[] { 1.0, 0.0, 0.0 },
                E2 = new[] { 0.0, 1.0, 0.0 },
                T = kal,
                Sinir = DzPy.Vek(d["sinir"])!,
                UstKot = kot,
            };
        }
        return null;
    }

    /// <summary>
    /// Gives in-plane (u, v) coordinates by projecting onto E1 and E2; the offset along N is
    /// dropped. Both builders set E1 and E2 orthonormal.
    /// </summary>
    static double[] DuzlemKoord(Duzlem D, double[] X)
    {
        var v = VAlt(X, D.O!);
        return new[] { VIc(v, D.E1!), VIc(v, D.E2!) };
    }
    /// <summary>
    /// Inverse of `DuzlemKoord`: O + u·E1 + v·E2 + w·N.
    /// </summary>
    static double[] Duzlemden(Duzlem D, double u, double v, double w = 0.0)
    {
        return VTop(VTop(VTop(D.O!, VKat(D.E1!, u)), VKat(D.E2!, v)), VKat(D.N!, w));
    }

    // =========== TEK KESİT ÇÖZÜMLEME ===========
    static (double[] u, double[] v) KesitEksenleri(JsonObject kesit, double[] u)
    {
        // The width axis is Z × u, horizontal, and the second returned axis is u × v. For u =
        // (1,0,0) this gives (0,1,0) and (0,0,1).
        var v = VBirim(VDis(new[] { 0.0, 0.0, 1.0 }, u));
        if (v is null)
        {
            // For a vertical member Z × u vanishes, so `genislikYonu` (or X) is used with its
            // component along u removed.
            var w = DzPy.T(DzPy.G(kesit, "genislikYonu")) ? DzPy.Vek(kesit["genislikYonu"]) : new[] { 1.0, 0.0, 0.0 };
            v = VBirim(VAlt(w!, VKat(u, VIc(w!, u))))!;
        }
        return (v, VDis(u, v));
    }

    /// <summary>
    /// Half-extent along in-plane direction e of the section cut by the plane with normal n, with
    /// the clearance `yal` added on each side.
    /// </summary>
    static double KesitYari(JsonObject kesit, double yal, double[] u, double[] n, double[] e)
    {
        // e is shifted along n until it is perpendicular to u. Its dot product with a section
        // point then equals the e-extent of where that point's line along u meets the plane.
        var ipuca = VAlt(e, VKat(n, VIc(e, u) / VIc(n, u)));
        if (DzPy.S(kesit["bicim"]) == "DAIRE")
            return (DzPy.D(kesit["cap"]) / 2.0 + yal) * VBoy(VAlt(ipuca, VKat(u, VIc(ipuca, u))));
        var g = DzPy.D(kesit["genislik"]) + 2 * yal;
        var y = DzPy.D(kesit["yukseklik"]) + 2 * yal;
        var (a, b) = KesitEksenleri(kesit, u);
        // Support function of the rectangle: half width times |·a| plus half height times |·b|.
        return g / 2.0 * Math.Abs(VIc(ipuca, a)) + y / 2.0 * Math.Abs(VIc(ipuca, b));
    }

    /// <summary>
    /// Half-extent of the section, with clearance, seen along e, without cutting by a plane.
    /// </summary>
    static double KesitYariDogrultu(JsonObject kesit, double yal, double[] u, double[] e)
    {
        if (DzPy.S(kesit["bicim"]) == "DAIRE")
        {
            var c = VIc(e, u);
            // The circle's extent shrinks with the angle between e and u: zero along the axis, the
            // full radius across it.
            return (DzPy.D(kesit["cap"]) / 2.0 + yal) * Math.Sqrt(Math.Max(0.0, 1.0 - c * c));
        }
        var (a, b) = KesitEksenleri(kesit, u);
        return (DzPy.D(kesit["genislik"]) + 2 * yal) / 2.0 * Math.Abs(VIc(e, a))
             + (DzPy.D(kesit["yukseklik"]) + 2 * yal) / 2.0 * Math.Abs(VIc(e, b));
    }

    /// <summary>
    /// Converts radians to degrees; π/2 gives 90.
    /// </summary>
    static double Derece(double r) { return r * (180.0 / Math.PI); }
}
