// ModelDosyasi.cs — stand-in for the Autodesk Revit API, written for this project (not Autodesk code).
// The host's part of it: loading a model file into the in-memory Document, the UIControlledApplication /
// UIApplication of the running "Revit" and the external-event loop.
//
// ============================================ HOST-FACING API ============================================
// namespace RevitStandIn
//   Document ModelDosyasi.Yukle(string yol)       reads the JSON model file below into a new Document.
//   new RevitOturumu(Document belge)              one running Revit with that document open:
//     .Belge                                        the Document
//     .Kontrollu   (UIControlledApplication)        give to IExternalApplication.OnStartup / OnShutdown;
//                                                   ControlledApplication.VersionNumber "2025", SubVersionNumber "2025.0"
//     .Calistir(CancellationToken dur)              Revit's idle loop: waits for a Raise (or dur), then runs, on
//                                                   the calling thread, Execute of every ExternalEvent raised so
//                                                   far (once each, in Raise order) with the UIApplication whose
//                                                   ActiveUIDocument.Document is belge (.ActiveView = "activeView");
//                                                   returns when dur is cancelled. Call it on the host's "main" thread.
// The stand-in shows no dialogs (UIControlledApplication.DialogBoxShowing keeps no handlers). Parameter.Set posts
// a Warning into the running Transaction (the IFailuresPreprocessor sees it on Commit) when it gives an element a
// Mark (ALL_MODEL_MARK) that another element of the same category already has.
// ExternalEvent.Raise() returns Accepted (Pending when that event is already waiting to run).
// ControlledApplication.DocumentChanged is raised after every committed Transaction and after a TransactionGroup
// rollback that undid committed transactions.
// Transactions: Transaction.Start snapshots the element table (every element's state and parameters);
// RollBack / Dispose of a started one / a Commit the failures preprocessor answers with ProceedWithRollBack (or an
// unresolved error) restore it. TransactionGroup works the same over its transactions (Assimilate keeps them).
// Each commit makes a new DocumentVersion.VersionGUID; GetChangedElements(guid) reports the created / modified
// ids since that version (deleted ids only for workshared documents, as in Revit). Model changes outside a
// Transaction throw the Revit InvalidOperationException. Document.IsModifiable is true while a Transaction is open.
//
// =========================================== MODEL FILE FORMAT ===========================================
// JSON (UTF-8; // comments and trailing commas are allowed). Lengths and coordinates are MILLIMETRES in the
// file and are stored in feet (÷ 304.8), areas are m² in the file and stored in ft². Points are [x, y, z].
// {
//   "title": "Ornek Proje",            Document.Title (default: file name without extension)
//   "path": "C:\\Projeler\\Ornek.rvt",  Document.PathName (default "")
//   "creationGuid": "…",               Document.CreationGUID (default: a GUID derived from title + path)
//   "workshared": false, "readOnly": false, "familyDocument": false, "modified": false, "numberOfSaves": 0
//   "activeView": 300,                 id of the view UIDocument.ActiveView returns (default: first FloorPlan)
//   "projectInfo": { "id": 2, "parameters": { … } }       Document.ProjectInformation
//   "levels":   [ element, … ]          elements whose class defaults to "Level"
//   "types":    [ element, … ]          element types (class WallType, FloorType, FamilySymbol, RailingType, ElementType)
//   "elements": [ element, … ]          everything else: instances, rooms, views, sheets, viewports, tags, …
//   "warnings": [ { "description": "…", "severity": "Warning" | "Error",
//                   "failure": "GeneralFailures.DuplicateValue" (optional, a BuiltInFailures name),
//                   "elements": [ ids ] } ]                Document.GetWarnings()
// }
// element (all keys optional except id):
//   "id": 101                positive, unique in the file. New elements get ids above the largest one.
//   "uniqueId": "…"          default "stand-in-" + id
//   "class": "Wall"          Revit class to create: Element, ElementType, FamilySymbol, WallType, FloorType,
//                            RailingType, Level, Wall, Floor, FamilyInstance, Room, Stairs, StairsRun, Railing,
//                            Grid, MEPCurve (alias Pipe), Duct, CableTray, MEPSystem, IndependentTag, Dimension,
//                            View, ViewPlan, View3D, ViewSheet, Viewport, Revision, RevitLinkInstance.
//                            Default "Element" (in "types": "ElementType").
//   "category": "OST_Walls"  BuiltInCategory name; Category.Name is the words after "OST_" ("Plumbing Fixtures").
//                            Default by class: Level OST_Levels, Grid OST_Grids, View* OST_Views, ViewSheet OST_Sheets,
//                            Viewport OST_Viewports, Dimension OST_Dimensions, Wall(Type) OST_Walls, Floor(Type)
//                            OST_Floors, Room OST_Rooms, Stairs OST_Stairs, StairsRun OST_StairsRuns, MEPCurve/Pipe
//                            OST_PipeCurves, Duct OST_DuctCurves, CableTray OST_CableTray; other classes have no
//                            category unless given (Element.Category null). Model elements with a box should have one.
//   "name": "…"              Element.Name (a FamilyInstance without a name shows its type's name)
//   "typeId", "levelId", "hostId", "groupId", "ownerViewId" (makes it view-specific), "pinned": true
//                            Renretec.Revit reads FamilyInstance.Symbol and Wall.WallType without null checks: give every
//                            FamilyInstance a FamilySymbol "typeId" and every Wall a WallType one.
//   "joins": [[ids at end 0], [ids at end 1]]   LocationCurve.get_ElementsAtJoin (walls, framing)
//   "joined": [ids]          JoinGeometryUtils.AreElementsJoined (also true for "joins"; both need solids)
//   "familyName": "…"        ElementType.FamilyName (types)
//   "defaultType": true      types: Document.GetDefaultFamilyTypeId(category) returns this type
//   "location": { "point": [x,y,z] }                          LocationPoint
//             | { "curve": [[x,y,z],[x,y,z]] }                LocationCurve with a Line
//             | { "arc": [[start],[middle],[end]] }           LocationCurve with an Arc through 3 points
//   "box": [[minx,miny,minz],[maxx,maxy,maxz]]   get_BoundingBox (any view); default: the extent of the location
//                            (a point gives a zero-size box). get_Geometry gives one box Solid (6 PlanarFaces,
//                            12 Edges) for elements with a box of non-zero volume, an empty GeometryElement
//                            otherwise (never null); "solid": false gives the empty one.
//   "views": [ viewIds ]     the views (and sheets) the element is visible in; see also "showLevelElements"
//   "parameters": { KEY: VALUE, … }
//        KEY is a BuiltInParameter name ("ALL_MODEL_MARK", "WINDOW_WIDTH", …) -> get_Parameter, or any other
//        text -> a named parameter for LookupParameter. A few built-ins are also found by their display name:
//        Mark, Comments, Width (WINDOW_WIDTH, DOOR_WIDTH, FAMILY_WIDTH_PARAM), Height (DOOR_HEIGHT);
//        "name" (below) gives any parameter a display name.
//        VALUE:  "text" -> String | number -> Double, a length in mm | true/false -> Integer 1/0 |
//                null -> String without value (HasValue false) |
//                { "mm": 900 } | { "m2": 12.5 } (area, data type SpecTypeId.Area) | { "raw": 0.5 } (Double, no
//                conversion) | { "int": 2 } | { "id": 12 } (ElementId) | { "text": "…" } | { "value": <plain form> }
//                plus, inside an object, optional "name": "Display Name", "readOnly": true,
//                "display": "text AsValueString returns".
//   Parameters of a type are read through the type element (FamilyInstance.Symbol, Document.GetElement(GetTypeId())).
//   As in Revit, FamilyInstance, Wall, Floor, MEPCurve, Stairs and Railing always have ALL_MODEL_MARK (empty unless
//   given) and a Room has ROOM_NAME (default its name) and ROOM_NUMBER (default "").
// class-specific keys:
//   Level         "elevation" (mm), "projectElevation" (mm, default = elevation)
//   Wall          "width" (mm; default: sum of the type's layers), "orientation": [x,y,z] (exterior side; default:
//                 the curve direction turned clockwise, (dy, -dx, 0)). Its solid is a box along the curve's chord,
//                 "width" thick, placed by the location line (WALL_KEY_REF_PARAM {"int": 0..5}, default 0 = centre)
//                 and the type's layers; height from "box" (Z range) or WALL_USER_HEIGHT_PARAM (default 3000 mm);
//                 the default box is that solid's. Side faces (HostObjectUtils.GetSideFaces) are its ±orientation faces.
//   WallType      "kind": "Basic" | "Curtain" | "Stacked", "function": "Interior" | "Exterior" | … (absent -> reading
//                 WallType.Function throws the Revit InvalidOperationException), "layers": [mm, …] from the exterior
//                 side in, "coreFirst", "coreLast" (layer indexes, default all)
//   FamilyInstance "hand": [x,y,z] (default [1,0,0]), "facing": [x,y,z] (default [0,1,0]), "superComponentId",
//                 "roomId", "structuralMaterial": "Concrete" | "Steel" | …, "fitting": true (MEPModel is a
//                 MechanicalFitting), "connectors": [ connector ] (on MEPModel.ConnectorManager; MEPModel is null
//                 without connectors and "fitting"). Room: "roomId", else the room at its location point.
//                 Its geometry is a GeometryInstance: instance geometry = the box solid, symbol geometry = the box
//                 in the instance frame.
//                 GetTransform(): origin = location point, BasisX = hand, BasisY = facing.
//                 GetReferences(Left/Right/Front/Back/CenterLeftRight...) are planes through the box edges
//                 along hand / facing and through the location point.
//   Room          "boundary": [[[x,y,z], …], …]  loops of polygon corners (first loop = outer), "area" (m²; default:
//                 the polygon area), "height" (mm, default 3000: the default box runs from the level's elevation up
//                 by it); GetRoomAtPoint: inside the outer loop, outside the others, Z within the box. A room is
//                 placed when it has a "location" point (Renretec.Revit reads Location != null as placed).
//   Stairs        "riserHeight", "treadDepth" (mm), "risers" (int), "runs": [StairsRun ids]; an absent value
//                 makes the property throw the Revit InvalidOperationException
//   StairsRun     "runWidth" (mm), "risers" (int)
//   Railing       "hostId" -> HasHost/HostId
//   RailingType   "topRailHeight" (mm)
//   Grid          "location": { "curve": … } or { "arc": … } -> Grid.Curve / IsCurved
//   MEPCurve/Duct/CableTray  "diameter", "width", "height" (mm; an absent one throws the Revit
//                 InvalidOperationException), "systemId", "referenceLevelId" (default levelId), "connectors".
//                 A straight one's solid (and default box) is a box along its curve, section diameter² or width × height.
//     connector   { "id": 0, "origin": [x,y,z], "type": "End", "domain": "DomainPiping", "systemId": 40,
//                   "connectedTo": [[ownerElementId, connectorId], …] }  (AllRefs; IsConnected = non-empty)
//   IndependentTag "ownerViewId", "tagged": [ids]
//   Dimension     "ownerViewId", "location": { "curve": … } (Dimension.Curve), "references": [element ids],
//                 "value" (mm, with two references), "segments": [{ "value": mm, "origin": [x,y,z] }] (three or more),
//                 "origin" (default: the measured middle, else the line's middle). Without "value" and "segments" the
//                 dimension is measured over its references as NewDimension does.
//   View / ViewPlan / View3D / ViewSheet
//                 "viewType": "FloorPlan" | … | "DrawingSheet" (ViewSheet default), "template": false, "scale": 100,
//                 "right": [1,0,0], "up": [0,1,0], "direction": [0,0,1] (defaults), "genLevelId",
//                 "cropBoxActive", "cropBox": [[min],[max]] (absent -> CropBox throws), "outline": [[umin,vmin],[umax,vmax]]
//                 (mm; absent -> View.Outline throws the Revit InvalidOperationException), "discipline": "Architectural" (absent ->
//                 HasViewDiscipline() false), "showLevelElements": true (every non-view-specific element whose
//                 levelId is genLevelId is visible in the view), View3D: "locked", "perspective"
//                 ViewSheet: "sheetNumber", "placeholder", "revisions": [Revision ids]
//                 Visible in a view V (collector (doc, V)): elements owned by V ("ownerViewId"), elements listing V
//                 in "views", and with "showLevelElements" the elements on V's level. Title blocks on a sheet are
//                 FamilyInstances (OST_TitleBlocks) with "ownerViewId" = the sheet.
//   Viewport      "sheetId" (its owner view), "viewId", "boxOutline": [[min],[max]] (mm)
//                 ViewSheet.Create adds a title block FamilyInstance of the type (box SHEET_WIDTH × SHEET_HEIGHT);
//                 Viewport.Create centres the view's "outline" (100 mm square without one) on the point.
//   Revision      "sequence", "number", "date", "description", "issued"
namespace RevitStandIn;

using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;

/// <summary>Reads the JSON model file (format above) into a new stand-in Document.</summary>
public static class ModelDosyasi
{
    const double Mm = UnitUtils.FeetMm;
    const double M2 = 0.09290304;

    public static Document Yukle(string yol)
    {
        var kok = JsonNode.Parse(File.ReadAllText(yol), documentOptions: new JsonDocumentOptions
        { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }) as JsonObject
            ?? throw new InvalidDataException(yol + ": the model file must hold a JSON object");
        var d = new Document
        {
            Baslik = (string?)kok["title"] ?? Path.GetFileNameWithoutExtension(yol),
            Yol = (string?)kok["path"] ?? "",
            Paylasimli = (bool?)kok["workshared"] ?? false,
            SaltOkunur = (bool?)kok["readOnly"] ?? false,
            AileBelgesi = (bool?)kok["familyDocument"] ?? false,
            Degisti = (bool?)kok["modified"] ?? false,
            KayitSayisi = (int?)kok["numberOfSaves"] ?? 0,
        };
        d.OlusturmaGuid = (string?)kok["creationGuid"] is { } g ? Guid.Parse(g)
            : new Guid(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(d.Baslik + "|" + d.Yol)));

        var elemanlar = new List<(JsonObject J, Element E)>();
        void Oku(string anahtar, string varsayilan)
        {
            foreach (var j in kok[anahtar]?.AsArray() ?? new JsonArray())
            {
                var o = j as JsonObject ?? throw new InvalidDataException($"{anahtar}: every entry must be an object");
                var e = Eleman(o, varsayilan);
                if (e.IdNo <= 0) throw new InvalidDataException($"{anahtar}: every element needs a positive \"id\"");
                d.Yukle(e);
                elemanlar.Add((o, e));
            }
        }
        Oku("levels", "Level");
        Oku("types", "ElementType");
        Oku("elements", "Element");
        if (kok["projectInfo"] is JsonObject pb)
        {
            var e = Eleman(pb, "ProjectInfo");
            if (e is not ProjectInfo) throw new InvalidDataException("projectInfo must be of class ProjectInfo");
            if (e.IdNo <= 0) e.IdNo = d.SonId + 1;
            d.Yukle(e);
            d.ProjeBilgisiId = e.IdNo;
        }

        foreach (var (j, e) in elemanlar) Tamamla(d, j, e);
        Baglantilari2Yonlu(d);

        d.AktifGorunusId = (long?)kok["activeView"]
            ?? d.Tablo.Values.OfType<View>().FirstOrDefault(v => v.Tur == ViewType.FloorPlan && !v.Sablon)?.IdNo ?? -1;
        foreach (var u in kok["warnings"]?.AsArray() ?? new JsonArray())
            d.Uyarilar.Add(new FailureMessage(Tanim((string?)u!["failure"]), (string?)u["description"] ?? "",
                Enum.Parse<FailureSeverity>((string?)u["severity"] ?? "Warning"),
                (u["elements"]?.AsArray() ?? new JsonArray()).Select(i => new ElementId((long)i!))));
        return d;
    }

    static FailureDefinitionId? Tanim(string? ad)
    {
        if (ad is null) return null;
        var p = ad.Split('.');
        return typeof(BuiltInFailures).GetNestedTypes().FirstOrDefault(t => t.Name == p[0])?.GetProperty(p.Length > 1 ? p[1] : "")
            ?.GetValue(null) as FailureDefinitionId ?? throw new InvalidDataException("unknown failure " + ad);
    }

    static Element Yeni(string sinif) => sinif switch
    {
        "Element" => new Element(),
        "ElementType" => new ElementType(),
        "FamilySymbol" => new FamilySymbol(),
        "WallType" => new WallType(),
        "FloorType" => new FloorType(),
        "RailingType" => new RailingType(),
        "Level" => new Level(),
        "Wall" => new Wall(),
        "Floor" => new Floor(),
        "FamilyInstance" => new FamilyInstance(),
        "Room" => new Room(),
        "Stairs" => new Stairs(),
        "StairsRun" => new StairsRun(),
        "Railing" => new Railing(),
        "Grid" => new Grid(),
        "MEPCurve" or "Pipe" => new MEPCurve(),
        "Duct" => new Autodesk.Revit.DB.Mechanical.Duct(),
        "CableTray" => new Autodesk.Revit.DB.Electrical.CableTray(),
        "MEPSystem" => new MEPSystem(),
        "IndependentTag" => new IndependentTag(),
        "Dimension" => new Dimension(),
        "View" => new View(),
        "ViewPlan" => new ViewPlan(),
        "View3D" => new View3D { Tur = ViewType.ThreeD },
        "ViewSheet" => new ViewSheet { Tur = ViewType.DrawingSheet },
        "Viewport" => new Viewport(),
        "Revision" => new Revision(),
        "RevitLinkInstance" => new RevitLinkInstance(),
        "ProjectInfo" => new ProjectInfo(),
        _ => throw new InvalidDataException("unknown element class " + sinif),
    };

    static BuiltInCategory? VarsayilanKategori(Element e) => e switch
    {
        Level => BuiltInCategory.OST_Levels,
        Grid => BuiltInCategory.OST_Grids,
        ViewSheet => BuiltInCategory.OST_Sheets,
        View => BuiltInCategory.OST_Views,
        Viewport => BuiltInCategory.OST_Viewports,
        Dimension => BuiltInCategory.OST_Dimensions,
        Wall or WallType => BuiltInCategory.OST_Walls,
        Floor or FloorType => BuiltInCategory.OST_Floors,
        Room => BuiltInCategory.OST_Rooms,
        Stairs => BuiltInCategory.OST_Stairs,
        StairsRun => BuiltInCategory.OST_StairsRuns,
        Autodesk.Revit.DB.Mechanical.Duct => BuiltInCategory.OST_DuctCurves,
        Autodesk.Revit.DB.Electrical.CableTray => BuiltInCategory.OST_CableTray,
        MEPCurve => BuiltInCategory.OST_PipeCurves,
        _ => null,
    };

    static double Uz(JsonNode? n) => (double)n! / Mm;
    static double? UzV(JsonNode? n) => n is null ? null : Uz(n);
    static XYZ Nokta(JsonNode? n)
    {
        var a = n?.AsArray() ?? throw new InvalidDataException("a point [x, y, z] is missing");
        return new XYZ((double)a[0]! / Mm, (double)a[1]! / Mm, a.Count > 2 ? (double)a[2]! / Mm : 0);
    }
    static XYZ Yon(JsonNode? n, XYZ varsayilan)
    {
        if (n is not JsonArray a) return varsayilan;
        return new XYZ((double)a[0]!, (double)a[1]!, a.Count > 2 ? (double)a[2]! : 0).Normalize();
    }
    static List<long> Idler(JsonNode? n) => (n?.AsArray() ?? new JsonArray()).Select(i => (long)i!).ToList();
    static long Id(JsonNode? n) => n is null ? -1 : (long)n;
    static T Sayilan<T>(JsonNode? n, T varsayilan) where T : struct, Enum =>
        (string?)n is { } s ? Enum.Parse<T>(s) : varsayilan;

    static Element Eleman(JsonObject j, string varsayilan)
    {
        var e = Yeni((string?)j["class"] ?? varsayilan);
        e.IdNo = (long?)j["id"] ?? 0;
        e.Uid = (string?)j["uniqueId"] ?? "";
        if ((string?)j["category"] is { } k)
            e.Kat = Enum.TryParse(k, out BuiltInCategory b) && k.StartsWith("OST_") ? b : throw new InvalidDataException("unknown category " + k);
        else e.Kat = VarsayilanKategori(e);
        e.D.Ad = (string?)j["name"];
        e.D.TipId = Id(j["typeId"]);
        e.D.SeviyeId = Id(j["levelId"]);
        e.HostNo = Id(j["hostId"]);
        e.GrupId = Id(j["groupId"]);
        e.SahipGorunus = Id(j["ownerViewId"]);
        e.Sabit = (bool?)j["pinned"] ?? false;
        e.KatiYok = (bool?)j["solid"] == false;
        e.Birlesik = Idler(j["joined"]);
        if (j["joins"] is JsonArray uc)
            for (int i = 0; i < Math.Min(2, uc.Count); i++) e.Uclar[i] = Idler(uc[i]);
        e.D.Gorunusler = new HashSet<long>(Idler(j["views"]));
        if (j["location"] is JsonObject konum)
        {
            if (konum["point"] is { } p) e.D.Konum = new LocationPoint(Nokta(p));
            else if (Egri(konum) is { } c) e.D.Konum = new LocationCurve(e, c);
        }
        if (j["box"] is JsonArray kutu) e.D.Kutu = Kutu(kutu);
        if (j["parameters"] is JsonObject ps)
            foreach (var (ad, deger) in ps)
            {
                var p = Parametre(ad, deger);
                e.D.Parametreler[p.Bip is { } bip ? "B:" + bip : "N:" + ad] = p;
            }

        switch (e)
        {
            case Level l:
                l.Kot = UzV(j["elevation"]) ?? 0;
                l.ProjeKot = UzV(j["projectElevation"]) ?? l.Kot;
                break;
            case ElementType t:
                t.Aile = (string?)j["familyName"] ?? "";
                t.VarsayilanTip = (bool?)j["defaultType"] ?? false;
                if (t is HostObjAttributes h)
                {
                    h.Katmanlar = (j["layers"]?.AsArray() ?? new JsonArray()).Select(Uz).ToList();
                    h.CekirdekIlk = (int?)j["coreFirst"] ?? 0;
                    h.CekirdekSon = (int?)j["coreLast"] ?? -1;
                }
                if (t is WallType wt)
                {
                    wt.Tur = Sayilan(j["kind"], WallKind.Basic);
                    wt.Islev = (string?)j["function"] is { } f ? Enum.Parse<WallFunction>(f) : null;
                }
                if (t is RailingType rt) rt.UstKupeste = UzV(j["topRailHeight"]) ?? 0;
                break;
            case Wall w:
                w.Kalinlik = UzV(j["width"]) ?? -1;
                w.Yon = j["orientation"] is JsonArray ? Yon(j["orientation"], XYZ.BasisY) : null;
                break;
            case FamilyInstance fi:
                fi.El = Yon(j["hand"], XYZ.BasisX);
                fi.Yuz = Yon(j["facing"], XYZ.BasisY);
                fi.UstBilesen = Id(j["superComponentId"]);
                fi.OdaNo = Id(j["roomId"]);
                fi.Malzeme = Sayilan(j["structuralMaterial"], Autodesk.Revit.DB.Structure.StructuralMaterialType.Undefined);
                fi.Baglanti = (bool?)j["fitting"] ?? false;
                fi.Baglantilar = Baglantilar(j["connectors"]);
                break;
            case SpatialElement s:
                s.Sinir = (j["boundary"]?.AsArray() ?? new JsonArray()).Select(d => d!.AsArray().Select(Nokta).ToList()).ToList();
                s.Alan = j["area"] is { } a ? (double)a / M2 : null;
                break;
            case Stairs st:
                st.Riht = UzV(j["riserHeight"]);
                st.Basis = UzV(j["treadDepth"]);
                st.RihtSayisi = (int?)j["risers"];
                st.Kollar = Idler(j["runs"]);
                break;
            case StairsRun sr:
                sr.KolGenisligi = UzV(j["runWidth"]) ?? 0;
                sr.RihtSayisi = (int?)j["risers"] ?? 0;
                break;
            case MEPCurve m:
                m.Cap = UzV(j["diameter"]);
                m.En = UzV(j["width"]);
                m.Boy = UzV(j["height"]);
                m.SistemNo = Id(j["systemId"]);
                m.ReferansSeviye = Id(j["referenceLevelId"]);
                m.Baglantilar = Baglantilar(j["connectors"]);
                break;
            case IndependentTag it:
                it.Etiketlenen = Idler(j["tagged"]);
                break;
            case Dimension dm:
                dm.Cizgi = (e.D.Konum as LocationCurve)?.Curve as Line;
                e.D.Konum = null;
                dm.Deger = UzV(j["value"]);
                dm.Orijin = j["origin"] is { } o ? Nokta(o) : null;
                dm.Parcalar = (j["segments"]?.AsArray() ?? new JsonArray())
                    .Select(s => new DimensionSegment(UzV(s!["value"]), s["origin"] is { } so ? Nokta(so) : null)).ToList();
                break;
            case View v:
                v.Tur = Sayilan(j["viewType"], v.Tur);
                v.Sablon = (bool?)j["template"] ?? false;
                v.Olcek = (int?)j["scale"] ?? v.Olcek;
                v.Sag = Yon(j["right"], XYZ.BasisX);
                v.Yukari = Yon(j["up"], XYZ.BasisY);
                v.Bakis = Yon(j["direction"], XYZ.BasisZ);
                v.UretimSeviyesi = Id(j["genLevelId"]);
                v.KirpmaEtkin = (bool?)j["cropBoxActive"] ?? false;
                v.Kirpma = j["cropBox"] is JsonArray kb ? Kutu(kb) : null;
                if (j["outline"] is JsonArray ol)
                    v.Cerceve = new BoundingBoxUV(new UV((double)ol[0]![0]! / Mm, (double)ol[0]![1]! / Mm), new UV((double)ol[1]![0]! / Mm, (double)ol[1]![1]! / Mm));
                v.Disiplin = (string?)j["discipline"] is { } ds ? Enum.Parse<ViewDiscipline>(ds) : null;
                v.SeviyeGoster = (bool?)j["showLevelElements"] ?? false;
                if (v is View3D v3) { v3.Kilitli = (bool?)j["locked"] ?? false; v3.Perspektif = (bool?)j["perspective"] ?? false; }
                if (v is ViewSheet vs)
                {
                    vs.D.PaftaNo = (string?)j["sheetNumber"];
                    vs.YerTutucu = (bool?)j["placeholder"] ?? false;
                    vs.Revizyonlar = Idler(j["revisions"]);
                }
                break;
            case Viewport vp:
                if (j["sheetId"] is { } sid) vp.SahipGorunus = (long)sid;
                vp.GorunusNo = Id(j["viewId"]);
                if (j["boxOutline"] is JsonArray bo) { var vk = Kutu(bo); vp.Kutu = new Outline(vk.Min, vk.Max); }
                break;
            case Revision r:
                r.Sira = (int?)j["sequence"] ?? 0;
                r.No = (string?)j["number"];
                r.Tarih = (string?)j["date"];
                r.Aciklama = (string?)j["description"];
                r.Yayinlandi = (bool?)j["issued"] ?? false;
                break;
        }
        return e;
    }

    static Curve? Egri(JsonObject konum)
    {
        if (konum["curve"] is JsonArray c) return new Line(Nokta(c[0]), Nokta(c[1]));
        if (konum["arc"] is JsonArray a) return new Arc(Nokta(a[0]), Nokta(a[1]), Nokta(a[2]));
        return null;
    }

    static BoundingBoxXYZ Kutu(JsonArray k)
    {
        XYZ a = Nokta(k[0]), b = Nokta(k[1]);
        return new BoundingBoxXYZ(XYZ.EnKucuk(a, b), XYZ.EnBuyuk(a, b));
    }

    static ParamDeger Parametre(string anahtar, JsonNode? deger)
    {
        var p = new ParamDeger();
        // A BuiltInParameter name is upper case with underscores; anything else is a display name.
        if (anahtar.Length > 0 && char.IsLetter(anahtar[0]) && anahtar.All(c => char.IsAsciiLetterUpper(c) || char.IsDigit(c) || c == '_')
            && Enum.TryParse(anahtar, out BuiltInParameter b) && b != BuiltInParameter.INVALID)
            p.Bip = b;
        else p.Ad = anahtar;
        if (deger is JsonObject o)
        {
            if (p.Bip != null) p.Ad = (string?)o["name"];
            p.SaltOkunur = (bool?)o["readOnly"] ?? false;
            p.Gosterim = (string?)o["display"];
            if (o["mm"] is { } mm) { p.Tur = StorageType.Double; p.Deger = Uz(mm); p.VeriTuru = SpecTypeId.Length; }
            else if (o["m2"] is { } m2) { p.Tur = StorageType.Double; p.Deger = (double)m2 / M2; p.VeriTuru = SpecTypeId.Area; }
            else if (o["raw"] is { } raw) { p.Tur = StorageType.Double; p.Deger = (double)raw; p.VeriTuru = SpecTypeId.Number; }
            else if (o["int"] is { } i) { p.Tur = StorageType.Integer; p.Deger = (int)i; }
            else if (o["id"] is { } id) { p.Tur = StorageType.ElementId; p.Deger = (long)id; }
            else if (o.ContainsKey("text")) { p.Tur = StorageType.String; p.Deger = (string?)o["text"]; }
            else Duz(p, o["value"]);
        }
        else Duz(p, deger);
        return p;
    }

    static void Duz(ParamDeger p, JsonNode? deger)
    {
        switch (deger?.GetValueKind())
        {
            case null or JsonValueKind.Null: p.Tur = StorageType.String; p.Deger = null; break;
            case JsonValueKind.String: p.Tur = StorageType.String; p.Deger = (string?)deger; break;
            case JsonValueKind.Number: p.Tur = StorageType.Double; p.Deger = Uz(deger); p.VeriTuru = SpecTypeId.Length; break;
            case JsonValueKind.True or JsonValueKind.False: p.Tur = StorageType.Integer; p.Deger = (bool)deger ? 1 : 0; break;
            default: throw new InvalidDataException("parameter value not understood: " + deger.ToJsonString());
        }
    }

    static List<BaglantiTanimi> Baglantilar(JsonNode? n) =>
        (n?.AsArray() ?? new JsonArray()).Select((c, i) => new BaglantiTanimi
        {
            No = (int?)c!["id"] ?? i,
            Konum = c["origin"] is { } o ? Nokta(o) : XYZ.Zero,
            Tur = Sayilan(c["type"], ConnectorType.End),
            Alan = Sayilan(c["domain"], Domain.DomainUndefined),
            SistemNo = Id(c["systemId"]),
            Bagli = (c["connectedTo"]?.AsArray() ?? new JsonArray()).Select(b => ((long)b![0]!, (int)b[1]!)).ToList(),
        }).ToList();

    /// <summary>Connections listed on one side hold on both.</summary>
    static void Baglantilari2Yonlu(Document d)
    {
        foreach (var e in d.Tablo.Values)
            foreach (var t in Autodesk.Revit.DB.Baglantilar.Al(e))
                foreach (var (diger, no) in t.Bagli.ToList())
                    if (d.Tablo.TryGetValue(diger, out var de)
                        && Autodesk.Revit.DB.Baglantilar.Al(de).FirstOrDefault(x => x.No == no) is { } k && !k.Bagli.Contains((e.IdNo, t.No)))
                        k.Bagli.Add((e.IdNo, t.No));
    }

    /// <summary>Values that depend on other elements: wall width and height, room and default boxes.</summary>
    static void Tamamla(Document d, JsonObject j, Element e)
    {
        void Varsa(BuiltInParameter b, string? deger)
        {
            if (!e.D.Parametreler.ContainsKey("B:" + b))
                e.D.Parametreler["B:" + b] = new ParamDeger { Bip = b, Tur = StorageType.String, Deger = deger };
        }
        if (e is FamilyInstance or Wall or Floor or MEPCurve or Stairs or Railing) Varsa(BuiltInParameter.ALL_MODEL_MARK, null);
        if (e is Room)
        {
            Varsa(BuiltInParameter.ROOM_NAME, e.D.Ad);
            Varsa(BuiltInParameter.ROOM_NUMBER, "");
        }
        if (e is Wall w && w.Location is LocationCurve lc)
        {
            if (w.Kalinlik < 0) w.Kalinlik = (w.WallType?.Genislik) ?? 0;
            double z = lc.Curve.GetEndPoint(0).Z;
            if (w.D.Kutu is { } wk) { w.AltOfs = wk.Min.Z - z; w.UstOfs = wk.Max.Z - z; }
            else
            {
                w.AltOfs = 0;
                w.UstOfs = w.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble() is > 0 and var h ? h : 3000 / Mm;
                w.D.Kutu = w.Kati()?.DunyaKutusu();
            }
        }
        if (e is Wall { Kalinlik: < 0 } w2) w2.Kalinlik = 0;
        if (e is MEPCurve m && m.D.Kutu is null) m.D.Kutu = m.Kati()?.DunyaKutusu();
        if (e is Dimension dm)
        {
            dm.Referanslar = Idler(j["references"]).Select(i => d.GetElement(new ElementId(i))).OfType<Element>().Select(x => new Reference(x)).ToList();
            // Without "value" / "segments" the dimension is measured over its references.
            if (dm.Cizgi != null && dm.Deger == null && dm.Parcalar.Count == 0 && dm.Referanslar.Count >= 2)
            {
                var (kutu, orijin) = (dm.D.Kutu, dm.Orijin);
                try { dm.Olc(); } catch (Autodesk.Revit.Exceptions.ArgumentException) { }
                dm.D.Kutu = kutu ?? dm.D.Kutu;
                dm.Orijin = orijin ?? dm.Orijin;
            }
            if (dm.Cizgi is { } dc)
            {
                XYZ a = dc.GetEndPoint(0), b = dc.GetEndPoint(1);
                dm.Orijin ??= (a + b) / 2;
                dm.D.Kutu ??= new BoundingBoxXYZ(XYZ.EnKucuk(a, b), XYZ.EnBuyuk(a, b));
            }
        }
        if (e is SpatialElement s && s.D.Kutu is null && s.Sinir.Count > 0)
        {
            var noktalar = s.Sinir[0];
            double z0 = s.Level?.Elevation ?? noktalar.Min(p => p.Z);
            double h = UzV(j["height"]) ?? 3000 / Mm;
            s.D.Kutu = new BoundingBoxXYZ(new XYZ(noktalar.Min(p => p.X), noktalar.Min(p => p.Y), z0), new XYZ(noktalar.Max(p => p.X), noktalar.Max(p => p.Y), z0 + h));
        }
        if (e.D.Kutu is null && e.D.Konum is { } konum)
        {
            var ps = konum switch
            {
                LocationPoint p => new List<XYZ> { p.Point },
                LocationCurve c => c.Curve.Tessellate().ToList(),
                _ => new List<XYZ>(),
            };
            if (ps.Count > 0) e.D.Kutu = new BoundingBoxXYZ(ps.Aggregate(XYZ.EnKucuk), ps.Aggregate(XYZ.EnBuyuk));
        }
    }
}

/// <summary>One running Revit with one open document: the add-in's applications and the external-event loop.</summary>
public sealed class RevitOturumu
{
    public RevitOturumu(Document belge)
    {
        Belge = belge;
        var uygulama = new ControlledApplication();
        belge.Uygulama = uygulama;
        Kontrollu = new UIControlledApplication(uygulama);
        _uygulama = new UIApplication { Aktif = new UIDocument(belge) };
    }

    readonly UIApplication _uygulama;
    public Document Belge { get; }
    public UIControlledApplication Kontrollu { get; }

    /// <summary>One turn of Revit's idle loop: runs every external event raised so far, in Raise order.</summary>
    void Pompa()
    {
        for (int kalan = ExternalEvent.Kuyruk.Count; kalan > 0 && ExternalEvent.Kuyruk.TryDequeue(out var olay); kalan--)
        {
            olay.Calistirildi();
            try { olay.Isleyici.Execute(_uygulama); }
            catch (Exception ex) { Console.Error.WriteLine($"external event '{olay.Isleyici.GetName()}' failed: {ex}"); }
        }
        if (!ExternalEvent.Kuyruk.IsEmpty) ExternalEvent.Sinyal.Set();
    }

    /// <summary>Waits for raised events and runs them on the calling thread until <paramref name="dur"/> is cancelled.</summary>
    public void Calistir(CancellationToken dur)
    {
        var beklenen = new[] { ExternalEvent.Sinyal, dur.WaitHandle };
        while (!dur.IsCancellationRequested)
        {
            WaitHandle.WaitAny(beklenen);
            if (!dur.IsCancellationRequested) Pompa();
        }
    }
}
