// ModelDosyasi.cs — stand-in for the Autodesk Revit API, written for this project (not Autodesk code).
// The host's part of it: loading a model file into the in-memory Document, the UIControlledApplication /
// UIApplication of the running "Revit", the external-event loop and the dialog / failure hooks.
//
// ============================================ HOST-FACING API ============================================
// namespace RevitStandIn
//   Document ModelDosyasi.Yukle(string yol)       reads the JSON model file below into a new Document.
//   new RevitOturumu(Document belge)              one running Revit with that document open:
//     .Belge                                        the Document
//     .Kontrollu   (UIControlledApplication)        give to IExternalApplication.OnStartup / OnShutdown;
//                                                   ControlledApplication.VersionNumber "2025", SubVersionNumber "2025.0"
//     .Uygulama    (UIApplication)                  ActiveUIDocument.Document = belge, .ActiveView = "activeView"
//     .Pompa()  -> int                              runs, on the calling thread, Execute(Uygulama) of every
//                                                   ExternalEvent raised so far (once each, in Raise order);
//                                                   returns how many ran. This is Revit's idle loop, one turn.
//     .Calistir(CancellationToken dur)              the loop: waits for a Raise (or dur), then Pompa(); returns
//                                                   when dur is cancelled. Call it on the host's "main" thread.
//     .DiyalogGoster(string diyalogId, string? mesaj = null) -> int
//                                                   raises UIControlledApplication.DialogBoxShowing
//                                                   (TaskDialogShowingEventArgs when mesaj is given) and returns
//                                                   the code a handler passed to OverrideResult (0 = none).
//   Hatalar.Bildir(Document, string aciklama, FailureSeverity onem, params ElementId[] elemanlar)
//                                                   posts a failure into the running Transaction (the
//                                                   IFailuresPreprocessor sees it on Commit). The stand-in
//                                                   itself posts a Warning when Parameter.Set gives an element
//                                                   a Mark (ALL_MODEL_MARK) that another element of the same
//                                                   category already has.
// ExternalEvent.Raise() returns Accepted (Pending when that event is already waiting to run).
// Document.DocumentChanged: ControlledApplication.DocumentChanged is raised after every committed Transaction.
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
//   "category": "OST_Walls"  BuiltInCategory name; Category.Name is the part after "OST_" unless
//                            "categoryName" is given. No category -> Element.Category is null.
//   "name": "…"              Element.Name (a FamilyInstance without a name shows its type's name)
//   "typeId", "levelId", "hostId", "groupId", "ownerViewId" (makes it view-specific), "pinned": true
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
// class-specific keys:
//   Level         "elevation" (mm), "projectElevation" (mm, default = elevation)
//   Wall          "width" (mm; default: sum of the type's layers), "orientation": [x,y,z] (exterior side; default:
//                 the curve direction turned clockwise, (dy, -dx, 0)), "joins": [[ids at end 0], [ids at end 1]],
//                 "joined": [ids]  (JoinGeometryUtils.AreElementsJoined)
//   WallType      "kind": "Basic" | "Curtain" | "Stacked", "function": "Interior" | "Exterior" | … (absent -> reading
//                 WallType.Function throws the Revit ApplicationException), "layers": [mm, …], "coreFirst", "coreLast"
//   FamilyInstance "hand": [x,y,z] (default [1,0,0]), "facing": [x,y,z] (default [0,1,0]), "superComponentId",
//                 "roomId", "structuralMaterial": "Concrete" | "Steel" | …, "fitting": true (MEPModel is a
//                 MechanicalFitting), "connectors": [ connector ] (on MEPModel.ConnectorManager), "joined": [ids].
//                 GetTransform(): origin = location point, BasisX = hand, BasisY = facing.
//                 GetReferences(Left/Right/Front/Back/CenterLeftRight...) are planes through the box edges
//                 along hand / facing and through the location point.
//   Room          "boundary": [[[x,y,z], …], …]  loops of polygon corners (first loop = outer), "area" (m²; default:
//                 the polygon area), "height" (mm, default 3000: vertical extent from the level for GetRoomAtPoint)
//   Stairs        "riserHeight", "treadDepth" (mm), "risers" (int), "runs": [StairsRun ids]; an absent value
//                 makes the property throw the Revit InvalidOperationException
//   StairsRun     "runWidth" (mm), "risers" (int)
//   Railing       "hostId" -> HasHost/HostId
//   RailingType   "topRailHeight" (mm)
//   Grid          "location": { "curve": … } or { "arc": … } -> Grid.Curve / IsCurved
//   MEPCurve/Duct/CableTray  "diameter", "width", "height" (mm; an absent one throws the Revit
//                 InvalidOperationException), "systemId", "referenceLevelId" (default levelId), "connectors"
//     connector   { "id": 0, "origin": [x,y,z], "type": "End", "domain": "DomainPiping", "systemId": 40,
//                   "connectedTo": [[ownerElementId, connectorId], …] }  (AllRefs; IsConnected = non-empty)
//   IndependentTag "ownerViewId", "tagged": [ids]
//   Dimension     "ownerViewId", "location"/"curve" as a line, "value" (mm), "segments": [{ "value": mm,
//                 "origin": [x,y,z] }], "origin", "references": [element ids]
//   View / ViewPlan / View3D / ViewSheet
//                 "viewType": "FloorPlan" | … | "DrawingSheet" (ViewSheet default), "template": false, "scale": 100,
//                 "right": [1,0,0], "up": [0,1,0], "direction": [0,0,1] (defaults), "genLevelId",
//                 "cropBoxActive", "cropBox": [[min],[max]], "outline": [[umin,vmin],[umax,vmax]] (mm; absent ->
//                 View.Outline throws the Revit ApplicationException), "discipline": "Architectural" (absent ->
//                 HasViewDiscipline() false), "showLevelElements": true (every non-view-specific element whose
//                 levelId is genLevelId is visible in the view), View3D: "locked", "perspective"
//                 ViewSheet: "sheetNumber", "placeholder", "revisions": [Revision ids]
//                 Visible in a view V (collector (doc, V)): elements owned by V ("ownerViewId"), elements listing V
//                 in "views", and with "showLevelElements" the elements on V's level. Title blocks on a sheet are
//                 FamilyInstances (OST_TitleBlocks) with "ownerViewId" = the sheet.
//   Viewport      "sheetId" (its owner view), "viewId", "boxOutline": [[min],[max]] (mm)
//   Revision      "sequence", "number", "date", "description", "issued"
namespace RevitStandIn;

using Autodesk.Revit.DB;

/// <summary>Reads the JSON model file (format above) into a new stand-in Document.</summary>
public static class ModelDosyasi
{
    public static Document Yukle(string yol) => throw new NotImplementedException("model loader: in progress");
}

/// <summary>One running Revit with one open document (signatures fixed; bodies in progress).</summary>
public sealed class RevitOturumu
{
    public RevitOturumu(Document belge) => Belge = belge;
    public Document Belge { get; }
    public Autodesk.Revit.UI.UIControlledApplication Kontrollu => throw new NotImplementedException();
    public Autodesk.Revit.UI.UIApplication Uygulama => throw new NotImplementedException();
    public int Pompa() => throw new NotImplementedException();
    public void Calistir(CancellationToken dur) => throw new NotImplementedException();
    public int DiyalogGoster(string diyalogId, string? mesaj = null) => throw new NotImplementedException();
}

/// <summary>Posts failures into the running transaction.</summary>
public static class Hatalar
{
    public static void Bildir(Document belge, string aciklama, FailureSeverity onem, params ElementId[] elemanlar) => throw new NotImplementedException();
}
