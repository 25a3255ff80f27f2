// Iskelet.cs — stand-in for the Autodesk Revit API written for this project: compile-only outline, being replaced.
//
// Derived from the call sites in 003_RenretecRevit/src; revit.md in this folder lists every member with its
// file:line uses. Revit is the host application and is not rebuilt: this outline is to be turned into the plain
// in-memory Revit stand-in under stubs/, declaring only these members. Every body here is `throw null`. In the
// stand-in, bodies get plain in-memory behaviour where revit.md §3 marks a member R (real logic over the
// in-memory model), return stored per-element data where it marks D, throw the listed Revit exception where it
// marks T, and may stay a constant or no-op where it marks E.
//
// Naming rules (revit.md §2):
// - Types live only in the real Autodesk.Revit.* namespaces; no extra same-named types in sibling namespaces.
// - Enum member NAMES are the real Revit names (they become strings that Core compares, and Core strings are
//   parsed back into enums). Enum NUMERIC values are indicative only, except WallFunction and WallLocationLine
//   (real values required). The BuiltInCategory numbers here are not Revit's; what matters is the contract
//   Category.Id.Value == (long)(int)BuiltInCategory.
// - Autodesk.Revit.Exceptions.ApplicationException derives from System.Exception; the Revit ArgumentException and
//   InvalidOperationException derive from it, not from their System namesakes.
//
// Members 003 never names but that must exist:
// - Autodesk.Revit.DB.Mechanical.Duct: the namespace is imported by 003, so it needs at least one public type.
// - BuiltInFailures.GeneralFailures.DuplicateValue: BuiltInFailures is read by reflection as nested public static
//   classes with public static FailureDefinitionId properties.
// - ControlledApplication.Fire / UIControlledApplication.Fire (internal): only raise DocumentChanged /
//   DialogBoxShowing; the stand-in replaces them with its own way to raise those events.
#nullable disable
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.Exception { public ApplicationException() { } public ApplicationException(string m) : base(m) { } }
    public class ArgumentException : ApplicationException { public ArgumentException() { } public ArgumentException(string m) : base(m) { } }
    public class InvalidOperationException : ApplicationException { public InvalidOperationException() { } public InvalidOperationException(string m) : base(m) { } }
}

namespace Autodesk.Revit.ApplicationServices
{
    public class ControlledApplication
    {
        public event EventHandler<Autodesk.Revit.DB.Events.DocumentChangedEventArgs> DocumentChanged;
        public string VersionNumber => throw null;
        public string SubVersionNumber => throw null;
        internal void Fire() => DocumentChanged?.Invoke(this, null);
    }
}

namespace Autodesk.Revit.Creation
{
    public class Document
    {
        public Autodesk.Revit.DB.Dimension NewDimension(Autodesk.Revit.DB.View view, Autodesk.Revit.DB.Line line, Autodesk.Revit.DB.ReferenceArray references) => throw null;
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class DocumentChangedEventArgs : EventArgs
    {
        public Autodesk.Revit.DB.Document GetDocument() => throw null;
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class DialogBoxShowingEventArgs : EventArgs
    {
        public string DialogId => throw null;
        public bool OverrideResult(int resultCode) => throw null;
    }
    public class TaskDialogShowingEventArgs : DialogBoxShowingEventArgs
    {
        public string Message => throw null;
    }
}

namespace Autodesk.Revit.UI
{
    using Autodesk.Revit.DB;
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
    public class ExternalEvent
    {
        public static ExternalEvent Create(IExternalEventHandler handler) => throw null;
        public ExternalEventRequest Raise() => throw null;
    }
    public class UIControlledApplication
    {
        public event EventHandler<Autodesk.Revit.UI.Events.DialogBoxShowingEventArgs> DialogBoxShowing;
        public Autodesk.Revit.ApplicationServices.ControlledApplication ControlledApplication => throw null;
        internal void Fire() => DialogBoxShowing?.Invoke(this, null);
    }
    public class UIApplication { public UIDocument ActiveUIDocument => throw null; }
    public class UIDocument
    {
        public Document Document => throw null;
        public View ActiveView => throw null;
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralMaterialType { Undefined = 0, Steel = 1, Concrete = 2, PrecastConcrete = 3, Wood = 4, Other = 5, Aluminum = 6, Generic = 7 }
}

namespace Autodesk.Revit.DB.Electrical
{
    public class CableTray : Autodesk.Revit.DB.MEPCurve { }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public class Duct : Autodesk.Revit.DB.MEPCurve { }
}

namespace Autodesk.Revit.DB.Architecture
{
    using Autodesk.Revit.DB;
    public class Room : SpatialElement { }
    public class Stairs : Element
    {
        public double ActualRiserHeight => throw null;
        public double ActualTreadDepth => throw null;
        public int ActualRisersNumber => throw null;
        public ICollection<ElementId> GetStairsRuns() => throw null;
    }
    public class StairsRun : Element
    {
        public double ActualRunWidth => throw null;
        public int ActualRisersNumber => throw null;
    }
    public class Railing : Element
    {
        public bool HasHost => throw null;
        public ElementId HostId => throw null;
    }
    public class RailingType : ElementType { public double TopRailHeight => throw null; }
}

namespace Autodesk.Revit.DB
{
    using Autodesk.Revit.DB.Architecture;

    // ---------------- identity, units ----------------
    public class ElementId : IEquatable<ElementId>
    {
        public ElementId(long id) => throw null;
        public ElementId(BuiltInCategory id) => throw null;
        public long Value => throw null;
        public static ElementId InvalidElementId => throw null;
        public static bool operator ==(ElementId a, ElementId b) => throw null;
        public static bool operator !=(ElementId a, ElementId b) => throw null;
        public bool Equals(ElementId other) => throw null;
        public override bool Equals(object obj) => throw null;
        public override int GetHashCode() => throw null;
    }
    public class ForgeTypeId
    {
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => throw null;
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => throw null;
        public override bool Equals(object obj) => throw null;
        public override int GetHashCode() => throw null;
    }
    public static class UnitTypeId { public static ForgeTypeId Millimeters => throw null; }
    public static class SpecTypeId { public static ForgeTypeId Area => throw null; }
    public static class UnitUtils
    {
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => throw null;
        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => throw null;
    }

    // ---------------- document ----------------
    public class Document
    {
        public string Title => throw null;
        public string PathName => throw null;
        public bool IsReadOnly => throw null;
        public bool IsModifiable => throw null;
        public bool IsModified => throw null;
        public bool IsFamilyDocument => throw null;
        public bool IsWorkshared => throw null;
        public Guid CreationGUID => throw null;
        public ProjectInfo ProjectInformation => throw null;
        public Autodesk.Revit.Creation.Document Create => throw null;
        public Element GetElement(ElementId id) => throw null;
        public Element GetElement(string uniqueId) => throw null;
        public static DocumentVersion GetDocumentVersion(Document doc) => throw null;
        public DocumentDifference GetChangedElements(Guid startingVersion) => throw null;
        public IList<FailureMessage> GetWarnings() => throw null;
        public void Regenerate() => throw null;
        public ICollection<ElementId> Delete(ElementId elementId) => throw null;
        public ElementId GetDefaultFamilyTypeId(ElementId familyCategoryId) => throw null;
        public Room GetRoomAtPoint(XYZ point) => throw null;
    }
    public class DocumentVersion
    {
        public int NumberOfSaves => throw null;
        public Guid VersionGUID => throw null;
    }
    public class DocumentDifference
    {
        public ISet<ElementId> GetCreatedElementIds() => throw null;
        public ISet<ElementId> GetModifiedElementIds() => throw null;
        public ISet<ElementId> GetDeletedElementIds() => throw null;
    }

    // ---------------- transactions / failures ----------------
    public enum TransactionStatus { Uninitialized = 0, Started = 1, RolledBack = 2, Committed = 3, Pending = 4, Error = 5, Proceed = 6 }
    public class Transaction : IDisposable
    {
        public Transaction(Document document, string name) => throw null;
        public TransactionStatus Start() => throw null;
        public TransactionStatus Commit() => throw null;
        public TransactionStatus RollBack() => throw null;
        public TransactionStatus GetStatus() => throw null;
        public FailureHandlingOptions GetFailureHandlingOptions() => throw null;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => throw null;
        public void Dispose() => throw null;
    }
    public class TransactionGroup : IDisposable
    {
        public TransactionGroup(Document document, string name) => throw null;
        public TransactionStatus Start() => throw null;
        public TransactionStatus RollBack() => throw null;
        public TransactionStatus Assimilate() => throw null;
        public void Dispose() => throw null;
    }
    public class FailureHandlingOptions
    {
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) => throw null;
        public FailureHandlingOptions SetClearAfterRollback(bool clearAfterRollback) => throw null;
    }
    public interface IFailuresPreprocessor { FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor); }
    public enum FailureProcessingResult { Continue = 0, ProceedWithRollBack = 1, ProceedWithCommit = 2, WaitForUserInput = 3 }
    public enum FailureSeverity { None = 0, Warning = 1, Error = 2, DocumentCorruption = 3 }
    public class FailuresAccessor
    {
        public IList<FailureMessageAccessor> GetFailureMessages() => throw null;
        public void DeleteWarning(FailureMessageAccessor failure) => throw null;
        public FailureHandlingOptions GetFailureHandlingOptions() => throw null;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => throw null;
    }
    public class FailureMessageAccessor
    {
        public string GetDescriptionText() => throw null;
        public ICollection<ElementId> GetFailingElementIds() => throw null;
        public FailureSeverity GetSeverity() => throw null;
    }
    public class FailureMessage
    {
        public FailureDefinitionId GetFailureDefinitionId() => throw null;
        public string GetDescriptionText() => throw null;
        public FailureSeverity GetSeverity() => throw null;
        public ICollection<ElementId> GetFailingElements() => throw null;
    }
    public class FailureDefinitionId { public Guid Guid => throw null; }
    public static class BuiltInFailures
    {
        public static class GeneralFailures { public static FailureDefinitionId DuplicateValue => throw null; }
    }

    // ---------------- elements ----------------
    public class Category
    {
        public string Name => throw null;
        public ElementId Id => throw null;
        public BuiltInCategory BuiltInCategory => throw null;
    }
    public class Element
    {
        public ElementId Id => throw null;
        public string UniqueId => throw null;
        public string Name { get => throw null; set => throw null; }
        public Category Category => throw null;
        public Location Location => throw null;
        public ElementId LevelId => throw null;
        public bool ViewSpecific => throw null;
        public ElementId OwnerViewId => throw null;
        public bool Pinned => throw null;
        public ElementId GroupId => throw null;
        public ElementId GetTypeId() => throw null;
        public ElementId ChangeTypeId(ElementId typeId) => throw null;
        public Parameter get_Parameter(BuiltInParameter parameterId) => throw null;
        public Parameter LookupParameter(string name) => throw null;
        public BoundingBoxXYZ get_BoundingBox(View view) => throw null;
        public GeometryElement get_Geometry(Options options) => throw null;
        public GeometryObject GetGeometryObjectFromReference(Reference reference) => throw null;
    }
    public class ElementType : Element { public string FamilyName => throw null; }
    public class FamilySymbol : ElementType { }
    public class HostObject : Element { }
    public class HostObjAttributes : ElementType { public CompoundStructure GetCompoundStructure() => throw null; }
    public class ProjectInfo : Element { }
    public class Level : Element
    {
        public double Elevation => throw null;
        public double ProjectElevation => throw null;
        public static Level Create(Document document, double elevation) => throw null;
    }
    public class Wall : HostObject
    {
        public double Width => throw null;
        public WallType WallType => throw null;
        public XYZ Orientation => throw null;
    }
    public class WallType : HostObjAttributes
    {
        public WallKind Kind => throw null;
        public WallFunction Function => throw null;
    }
    public enum WallKind { Unknown = -1, Basic = 0, Curtain = 1, Stacked = 2 }
    public enum WallFunction { Interior = 0, Exterior = 1, Foundation = 2, Retaining = 3, Soffit = 4, CoreShaft = 5 }
    public enum WallLocationLine { WallCenterline = 0, CoreCenterline = 1, FinishFaceExterior = 2, FinishFaceInterior = 3, CoreExterior = 4, CoreInterior = 5 }
    public class CompoundStructure
    {
        public int GetFirstCoreLayerIndex() => throw null;
        public int GetLastCoreLayerIndex() => throw null;
        public IList<CompoundStructureLayer> GetLayers() => throw null;
    }
    public class CompoundStructureLayer { public double Width => throw null; }
    public class Floor : HostObject { public FloorType FloorType => throw null; }
    public class FloorType : HostObjAttributes { }
    public class Grid : Element
    {
        public Curve Curve => throw null;
        public bool IsCurved => throw null;
    }
    public class FamilyInstance : Element
    {
        public FamilySymbol Symbol => throw null;
        public Element Host => throw null;
        public Element SuperComponent => throw null;
        public MEPModel MEPModel => throw null;
        public XYZ HandOrientation => throw null;
        public XYZ FacingOrientation => throw null;
        public Room Room => throw null;
        public Autodesk.Revit.DB.Structure.StructuralMaterialType StructuralMaterialType => throw null;
        public Transform GetTransform() => throw null;
        public IList<Reference> GetReferences(FamilyInstanceReferenceType referenceType) => throw null;
    }
    public enum FamilyInstanceReferenceType { Left = 0, CenterLeftRight = 1, Right = 2, Front = 3, CenterFrontBack = 4, Back = 5, Bottom = 6, CenterElevation = 7, Top = 8, NotAReference = 9, StrongReference = 10, WeakReference = 11 }
    public class SpatialElement : Element
    {
        public double Area => throw null;
        public Level Level => throw null;
        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options) => throw null;
    }
    public class SpatialElementBoundaryOptions
    {
        public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get => throw null; set => throw null; }
    }
    public enum SpatialElementBoundaryLocation { Finish = 0, Center = 1, CoreBoundary = 2, CoreCenter = 3 }
    public class BoundarySegment { public Curve GetCurve() => throw null; }
    public class RevitLinkInstance : Element { }
    public class IndependentTag : Element
    {
        public static IndependentTag Create(Document document, ElementId ownerDBViewId, Reference referenceToTag, bool addLeader, TagMode tagMode, TagOrientation tagOrientation, XYZ pnt) => throw null;
        public static IndependentTag Create(Document document, ElementId symbolId, ElementId ownerDBViewId, Reference referenceToTag, bool addLeader, TagOrientation tagOrientation, XYZ pnt) => throw null;
        public ISet<ElementId> GetTaggedLocalElementIds() => throw null;
    }
    public enum TagMode { TM_ADDBY_CATEGORY = 0, TM_ADDBY_MULTICATEGORY = 1, TM_ADDBY_MATERIAL = 2 }
    public enum TagOrientation { Horizontal = 0, Vertical = 1, AnyModelDirection = 2 }
    public class Dimension : Element
    {
        public int NumberOfSegments => throw null;
        public double? Value => throw null;
        public DimensionSegmentArray Segments => throw null;
        public Curve Curve => throw null;
        public DimensionShape DimensionShape => throw null;
        public XYZ Origin => throw null;
        public ReferenceArray References => throw null;
    }
    public class DimensionSegment
    {
        public double? Value => throw null;
        public XYZ Origin => throw null;
    }
    public class DimensionSegmentArray : IEnumerable { public IEnumerator GetEnumerator() => throw null; }
    public enum DimensionShape { Linear = 0, Radial = 1, Angular = 2, ArcLength = 3, Diameter = 4, SpotElevation = 5, SpotCoordinate = 6, SpotSlope = 7 }

    // ---------------- views / sheets ----------------
    public class View : Element
    {
        public ViewType ViewType => throw null;
        public bool IsTemplate => throw null;
        public int Scale => throw null;
        public XYZ RightDirection => throw null;
        public XYZ UpDirection => throw null;
        public XYZ ViewDirection => throw null;
        public Level GenLevel => throw null;
        public bool CropBoxActive => throw null;
        public BoundingBoxXYZ CropBox => throw null;
        public BoundingBoxUV Outline => throw null;
        public ViewDiscipline Discipline => throw null;
        public bool HasViewDiscipline() => throw null;
    }
    public class View3D : View
    {
        public bool IsLocked => throw null;
        public bool IsPerspective => throw null;
    }
    public class ViewPlan : View { }
    public class ViewSheet : View
    {
        public static ViewSheet Create(Document document, ElementId titleBlockTypeId) => throw null;
        public string SheetNumber { get => throw null; set => throw null; }
        public bool IsPlaceholder => throw null;
        public ISet<ElementId> GetAllViewports() => throw null;
        public IList<ElementId> GetAllRevisionIds() => throw null;
    }
    public class Viewport : Element
    {
        public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId) => throw null;
        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point) => throw null;
        public ElementId ViewId => throw null;
        public Outline GetBoxOutline() => throw null;
    }
    public class Revision : Element
    {
        public static IList<ElementId> GetAllRevisionIds(Document document) => throw null;
        public int SequenceNumber => throw null;
        public string RevisionNumber => throw null;
        public string RevisionDate => throw null;
        public string Description => throw null;
        public bool Issued => throw null;
    }
    public enum ViewType { Undefined = 0, FloorPlan = 1, EngineeringPlan = 115, AreaPlan = 116, CeilingPlan = 2, Elevation = 3, Section = 117, ThreeD = 4, Schedule = 5, DrawingSheet = 6, ProjectBrowser = 7, Report = 8, DraftingView = 10, Legend = 11, SystemBrowser = 12, Internal = 214, Detail = 118, Rendering = 120, Walkthrough = 121, ColumnSchedule = 122, PanelSchedule = 123, CostReport = 124, LoadsReport = 125, PresureLossReport = 126, SystemsAnalysisReport = 127 }
    public enum ViewDiscipline { Architectural = 1, Structural = 2, Mechanical = 4, Electrical = 8, Plumbing = 16, Coordination = 4095 }

    // ---------------- parameters ----------------
    public enum StorageType { None = 0, Integer = 1, Double = 2, String = 3, ElementId = 4 }
    public class Parameter
    {
        public StorageType StorageType => throw null;
        public bool HasValue => throw null;
        public bool IsReadOnly => throw null;
        public Definition Definition => throw null;
        public string AsString() => throw null;
        public double AsDouble() => throw null;
        public int AsInteger() => throw null;
        public ElementId AsElementId() => throw null;
        public string AsValueString() => throw null;
        public bool Set(string value) => throw null;
        public bool Set(double value) => throw null;
        public bool Set(ElementId value) => throw null;
    }
    public abstract class Definition { public ForgeTypeId GetDataType() => throw null; }

    // ---------------- locations / geometry ----------------
    public class Location { }
    public class LocationPoint : Location { public XYZ Point => throw null; }
    public class LocationCurve : Location
    {
        public Curve Curve => throw null;
        public ElementArray get_ElementsAtJoin(int end) => throw null;
    }
    public class ElementArray : IEnumerable { public IEnumerator GetEnumerator() => throw null; }
    public class XYZ
    {
        public XYZ(double x, double y, double z) => throw null;
        public double X => throw null;
        public double Y => throw null;
        public double Z => throw null;
        public static XYZ BasisX => throw null;
        public static XYZ BasisZ => throw null;
        public XYZ Normalize() => throw null;
        public double DotProduct(XYZ source) => throw null;
        public XYZ CrossProduct(XYZ source) => throw null;
        public double DistanceTo(XYZ source) => throw null;
        public static XYZ operator +(XYZ a, XYZ b) => throw null;
        public static XYZ operator -(XYZ a, XYZ b) => throw null;
        public static XYZ operator -(XYZ a) => throw null;
        public static XYZ operator *(XYZ a, double v) => throw null;
        public static XYZ operator /(XYZ a, double v) => throw null;
    }
    public class UV { public double U => throw null; public double V => throw null; }
    public class BoundingBoxXYZ
    {
        public XYZ Min => throw null;
        public XYZ Max => throw null;
        public Transform Transform => throw null;
    }
    public class BoundingBoxUV { public UV Min => throw null; public UV Max => throw null; }
    public class Outline
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint) => throw null;
        public XYZ MinimumPoint => throw null;
        public XYZ MaximumPoint => throw null;
    }
    public class Transform
    {
        public XYZ OfPoint(XYZ point) => throw null;
        public XYZ BasisX => throw null;
        public XYZ BasisY => throw null;
    }
    public class GeometryObject { }
    public abstract class Curve : GeometryObject
    {
        public double Length => throw null;
        public XYZ GetEndPoint(int index) => throw null;
        public XYZ Evaluate(double parameter, bool normalized) => throw null;
        public IList<XYZ> Tessellate() => throw null;
    }
    public class Line : Curve
    {
        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2) => throw null;
        public XYZ Direction => throw null;
        public XYZ Origin => throw null;
    }
    public class Arc : Curve
    {
        public XYZ Center => throw null;
        public double Radius => throw null;
    }
    public class Options
    {
        public bool ComputeReferences { get => throw null; set => throw null; }
        public bool IncludeNonVisibleObjects { get => throw null; set => throw null; }
        public ViewDetailLevel DetailLevel { get => throw null; set => throw null; }
    }
    public enum ViewDetailLevel { Undefined = 0, Coarse = 1, Medium = 2, Fine = 3 }
    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        public BoundingBoxXYZ GetBoundingBox() => throw null;
        public IEnumerator<GeometryObject> GetEnumerator() => throw null;
        IEnumerator IEnumerable.GetEnumerator() => throw null;
    }
    public class GeometryInstance : GeometryObject
    {
        public GeometryElement GetInstanceGeometry() => throw null;
        public GeometryElement GetSymbolGeometry() => throw null;
    }
    public class Solid : GeometryObject
    {
        public double Volume => throw null;
        public FaceArray Faces => throw null;
        public EdgeArray Edges => throw null;
        public BoundingBoxXYZ GetBoundingBox() => throw null;
    }
    public abstract class Face : GeometryObject
    {
        public double Area => throw null;
        public Reference Reference => throw null;
        public EdgeArrayArray EdgeLoops => throw null;
    }
    public class PlanarFace : Face
    {
        public XYZ FaceNormal => throw null;
        public XYZ Origin => throw null;
    }
    public class CylindricalFace : Face { public XYZ Axis => throw null; }
    public class FaceArray : IEnumerable { public IEnumerator GetEnumerator() => throw null; }
    public class Edge : GeometryObject
    {
        public double ApproximateLength => throw null;
        public Curve AsCurve() => throw null;
        public IList<XYZ> Tessellate() => throw null;
    }
    public class EdgeArray : IEnumerable { public IEnumerator GetEnumerator() => throw null; }
    public class EdgeArrayArray : IEnumerable { public IEnumerator GetEnumerator() => throw null; }
    public class Reference
    {
        public Reference(Element element) => throw null;
        public ElementId ElementId => throw null;
    }
    public class ReferenceArray : IEnumerable
    {
        public void Append(Reference reference) => throw null;
        public IEnumerator GetEnumerator() => throw null;
    }
    public enum ShellLayerType { Interior = 0, Exterior = 1 }
    public static class HostObjectUtils
    {
        public static IList<Reference> GetSideFaces(HostObject hostObject, ShellLayerType shellLayerType) => throw null;
    }
    public static class JoinGeometryUtils
    {
        public static bool AreElementsJoined(Document document, Element firstElement, Element secondElement) => throw null;
    }
    public static class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementToMove, XYZ translation) => throw null;
    }
    public enum CheckoutStatus { OwnedByCurrentUser = 0, OwnedByOtherUser = 1, NotOwned = 2 }
    public enum ModelUpdatesStatus { CurrentWithCentral = 0, NotYetInCentral = 1, DeletedInCentral = 2, UpdatedInCentral = 3 }
    public static class WorksharingUtils
    {
        public static CheckoutStatus GetCheckoutStatus(Document document, ElementId elementId, out string owner) => throw null;
        public static ModelUpdatesStatus GetModelUpdatesStatus(Document document, ElementId elementId) => throw null;
    }

    // ---------------- MEP ----------------
    public class MEPCurve : Element
    {
        public double Diameter => throw null;
        public double Width => throw null;
        public double Height => throw null;
        public ConnectorManager ConnectorManager => throw null;
        public Level ReferenceLevel => throw null;
        public MEPSystem MEPSystem => throw null;
    }
    public class MEPModel { public ConnectorManager ConnectorManager => throw null; }
    public class MechanicalFitting : MEPModel { }
    public class MEPSystem : Element { }
    public class ConnectorManager { public ConnectorSet Connectors => throw null; }
    public class ConnectorSet : IEnumerable { public IEnumerator GetEnumerator() => throw null; }
    public class Connector
    {
        public int Id => throw null;
        public XYZ Origin => throw null;
        public ConnectorType ConnectorType => throw null;
        public ConnectorSet AllRefs => throw null;
        public Element Owner => throw null;
        public Domain Domain => throw null;
        public MEPSystem MEPSystem => throw null;
        public bool IsConnected => throw null;
    }
    public enum ConnectorType { Invalid = 0, End = 1, Curve = 2, Physical = 19, Logical = 128, Reference = 64, Surface = 16 }
    public enum Domain { DomainUndefined = 0, DomainHvac = 1, DomainElectrical = 2, DomainPiping = 3, DomainCableTrayConduit = 4 }

    // ---------------- collectors / filters ----------------
    public abstract class ElementFilter { }
    public class ElementMulticategoryFilter : ElementFilter { public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) => throw null; }
    public class BoundingBoxIntersectsFilter : ElementFilter { public BoundingBoxIntersectsFilter(Outline outline) => throw null; }
    public class ElementIntersectsElementFilter : ElementFilter { public ElementIntersectsElementFilter(Element element) => throw null; }
    public class ElementIdSetFilter : ElementFilter { public ElementIdSetFilter(ICollection<ElementId> ids) => throw null; }
    public class FilteredElementCollector : IEnumerable<Element>
    {
        public FilteredElementCollector(Document document) => throw null;
        public FilteredElementCollector(Document document, ElementId viewId) => throw null;
        public FilteredElementCollector OfClass(Type type) => throw null;
        public FilteredElementCollector OfCategory(BuiltInCategory category) => throw null;
        public FilteredElementCollector WhereElementIsNotElementType() => throw null;
        public FilteredElementCollector WhereElementIsElementType() => throw null;
        public FilteredElementCollector WherePasses(ElementFilter filter) => throw null;
        public FilteredElementCollector Excluding(ICollection<ElementId> idsToExclude) => throw null;
        public ICollection<ElementId> ToElementIds() => throw null;
        public IList<Element> ToElements() => throw null;
        public int GetElementCount() => throw null;
        public IEnumerator<Element> GetEnumerator() => throw null;
        IEnumerator IEnumerable.GetEnumerator() => throw null;
    }

    // ---------------- enums ----------------
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_CableTray, OST_CableTrayFitting, OST_Casework, OST_Ceilings, OST_Columns, OST_Conduit, OST_DataDevices,
        OST_Doors, OST_DuctCurves, OST_ElectricalCircuit, OST_ElectricalFixtures, OST_FabricationDuctwork,
        OST_FabricationHangerElement, OST_FabricationHangers, OST_FabricationPipework, OST_FabricationPipeworkCut,
        OST_FabricationPipeworkEnd, OST_FabricationPipeworkLining, OST_FlexPipeCurves, OST_Floors, OST_Furniture,
        OST_FurnitureSystems, OST_GenericModel, OST_LightingDevices, OST_LightingFixtures, OST_MechanicalEquipment,
        OST_MechanicalEquipmentSet, OST_Parking, OST_PipeAccessory, OST_PipeCurves, OST_PipeFitting, OST_PipeInsulations,
        OST_PipeSegments, OST_PlumbingFixtures, OST_Railings, OST_Ramps, OST_Rooms, OST_SpecialityEquipment,
        OST_Sprinklers, OST_Stairs, OST_StairsLandings, OST_StairsRuns, OST_StructuralColumns, OST_StructuralFraming,
        OST_TitleBlocks, OST_Walls, OST_Windows,
        // Not named in 003 but parsed from Core strings via Enum.TryParse (RevitKapiToplayici.cs:40,
        // RevitModelOkuyucu.cs:181/306/489/875): unknown names are silently dropped.
        OST_CommunicationDevices, OST_ConduitFitting, OST_Cornices, OST_DuctAccessory, OST_DuctFitting,
        OST_DuctTerminal, OST_ElectricalEquipment, OST_FireAlarmDevices, OST_Roofs, OST_Sheets,
        OST_StairsRailing, OST_StructuralFoundation,
        // Tag categories are looked up by name in RevitDuzeltmeKaynagi.EtiketKategorisi (:431-451), e.g.
        // OST_DoorTags, OST_WindowTags, OST_RoomTags, OST_PipeTags ... add the ones a test needs.
    }
    public enum BuiltInParameter
    {
        INVALID = -1,
        ALL_MODEL_INSTANCE_COMMENTS, ALL_MODEL_MARK, DOOR_HEIGHT, DOOR_WIDTH, ELEM_FAMILY_AND_TYPE_PARAM, ELEM_OFFSET_PARAM,
        ELEM_TYPE_PARAM, FACEHOST_HOST_LEVEL_OFFSET_PARAM, FACEHOST_HOST_LEVEL_PARAM, FACEHOST_OFFSET_PARAM,
        FAMILY_BASE_LEVEL_PARAM, FAMILY_LEVEL_PARAM, FAMILY_ROUGH_WIDTH_PARAM, FAMILY_WIDTH_PARAM, FIRE_RATING,
        FLOOR_ATTR_THICKNESS_PARAM, FLOOR_PARAM_IS_STRUCTURAL, FUNCTION_PARAM, IFC_EXPORT_ELEMENT_AS, IFC_EXPORT_TYPE_TO,
        IFC_GUID, INSTANCE_ELEVATION_PARAM, INSTANCE_HEAD_HEIGHT_PARAM, INSTANCE_REFERENCE_LEVEL_PARAM,
        INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM, INSTANCE_SILL_HEIGHT_PARAM, LEVEL_IS_BUILDING_STORY, LEVEL_PARAM, PHASE_CREATED,
        RAILING_SYSTEM_HAS_TOP_RAIL, RBS_REFERENCE_INSULATION_THICKNESS, RBS_START_LEVEL_PARAM,
        RBS_SYSTEM_CLASSIFICATION_PARAM, RBS_SYSTEM_NAME_PARAM, ROOM_LOWER_OFFSET, ROOM_NAME, ROOM_NUMBER,
        SCHEDULE_BASE_LEVEL_PARAM, SCHEDULE_LEVEL_PARAM, SHEET_APPROVED_BY, SHEET_CHECKED_BY, SHEET_DESIGNED_BY,
        SHEET_DRAWN_BY, SHEET_HEIGHT, SHEET_ISSUE_DATE, SHEET_WIDTH, STAIRS_BASE_LEVEL_PARAM, STAIRS_RAILING_BASE_LEVEL_PARAM,
        STAIRS_RAILING_HEIGHT_OFFSET, STRUCTURAL, WALL_BASE_CONSTRAINT, WALL_BASE_OFFSET, WALL_KEY_REF_PARAM,
        WALL_RIDGE_HEIGHT, WALL_STRUCTURAL_SIGNIFICANT, WALL_USER_HEIGHT_PARAM, WINDOW_SILL_HEIGHT, WINDOW_WIDTH,
        CURVE_ELEM_LENGTH, HOST_AREA_COMPUTED, RBS_PIPE_DIAMETER_PARAM, STAIRS_ACTUAL_RISER_HEIGHT, STAIRS_ACTUAL_TREAD_DEPTH,
        WALL_ATTR_WIDTH_PARAM,
    }
}
