// Temel.cs — stand-in for the Autodesk Revit API, written for this project (not Autodesk code): Revit
// exceptions, ElementId, units and the enums Renretec.Revit names. Enum member names are Revit's; numbers
// matter only where Renretec.Revit or Core relies on them (WallFunction, WallLocationLine, and BuiltInCategory through
// Category.Id.Value == (long)category, kept negative so category ids never meet element ids).
namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.Exception { internal ApplicationException(string message) : base(message) { } }
    public class ArgumentException : ApplicationException { internal ArgumentException(string message) : base(message) { } }
    public class InvalidOperationException : ApplicationException { internal InvalidOperationException(string message) : base(message) { } }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralMaterialType { Undefined = 0, Steel = 1, Concrete = 2, PrecastConcrete = 3, Wood = 4, Other = 5, Aluminum = 6, Generic = 7 }
}

namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>
    {
        public ElementId(long id) => Value = id;
        public ElementId(BuiltInCategory id) => Value = (long)id;
        public long Value { get; }
        public static ElementId InvalidElementId { get; } = new(-1);
        public static bool operator ==(ElementId? a, ElementId? b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId? a, ElementId? b) => !(a == b);
        public bool Equals(ElementId? other) => other is not null && other.Value == Value;
        public override bool Equals(object? obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public class ForgeTypeId
    {
        /// <summary>
        /// The constructor and TypeId are internal here, so only the stub can create type ids.
        /// Revit's ForgeTypeId has a public constructor taking a type-id string, and its TypeId is
        /// public.
        /// </summary>
        internal ForgeTypeId(string typeId) => TypeId = typeId;
        internal string TypeId { get; }
        public static bool operator ==(ForgeTypeId? a, ForgeTypeId? b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId? a, ForgeTypeId? b) => !(a == b);
        public override bool Equals(object? obj) => obj is ForgeTypeId f && f.TypeId == TypeId;
        public override int GetHashCode() => TypeId.GetHashCode();
        public override string ToString() => TypeId;
    }
    public static class UnitTypeId { public static ForgeTypeId Millimeters { get; } = new("autodesk.unit.unit:millimeters"); }
    public static class SpecTypeId
    {
        public static ForgeTypeId Area { get; } = new("autodesk.spec.aec:area");
        /// <summary>
        /// Length, Number and Text are internal in this stub, unlike Revit, where they are public
        /// SpecTypeId members; only the stub's own Parameter and Definition code can reach them.
        /// </summary>
        internal static ForgeTypeId Length { get; } = new("autodesk.spec.aec:length");
        internal static ForgeTypeId Number { get; } = new("autodesk.spec:number");
        internal static ForgeTypeId Text { get; } = new("autodesk.spec:string");
    }
    public static class UnitUtils
    {
        internal const double FeetMm = 304.8;
        /// <summary>
        /// Only millimetres are converted, as internal feet times 304.8, so 1.0 gives 304.8. Any
        /// other unit throws ArgumentException, unlike Revit, which converts every unit it defines.
        /// </summary>
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) =>
            unitTypeId == UnitTypeId.Millimeters ? value * FeetMm
            : throw new Autodesk.Revit.Exceptions.ArgumentException("unit not supported by the stand-in: " + unitTypeId);
        /// <summary>
        /// The inverse divides by 304.8, so 3048 mm gives 10.0. Other units throw here too, where
        /// Revit would convert them.
        /// </summary>
        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) =>
            unitTypeId == UnitTypeId.Millimeters ? value / FeetMm
            : throw new Autodesk.Revit.Exceptions.ArgumentException("unit not supported by the stand-in: " + unitTypeId);
    }

    public enum StorageType { None = 0, Integer = 1, Double = 2, String = 3, ElementId = 4 }
    public enum WallKind { Unknown = -1, Basic = 0, Curtain = 1, Stacked = 2 }
    public enum WallFunction { Interior = 0, Exterior = 1, Foundation = 2, Retaining = 3, Soffit = 4, CoreShaft = 5 }
    public enum WallLocationLine { WallCenterline = 0, CoreCenterline = 1, FinishFaceExterior = 2, FinishFaceInterior = 3, CoreExterior = 4, CoreInterior = 5 }
    public enum ShellLayerType { Interior = 0, Exterior = 1 }
    public enum FamilyInstanceReferenceType { Left = 0, CenterLeftRight = 1, Right = 2, Front = 3, CenterFrontBack = 4, Back = 5, Bottom = 6, CenterElevation = 7, Top = 8, NotAReference = 9, StrongReference = 10, WeakReference = 11 }
    public enum SpatialElementBoundaryLocation { Finish = 0, Center = 1, CoreBoundary = 2, CoreCenter = 3 }
    public enum TagMode { TM_ADDBY_CATEGORY = 0, TM_ADDBY_MULTICATEGORY = 1, TM_ADDBY_MATERIAL = 2 }
    public enum TagOrientation { Horizontal = 0, Vertical = 1, AnyModelDirection = 2 }
    public enum DimensionShape { Linear = 0, Radial = 1, Angular = 2, ArcLength = 3, Diameter = 4, SpotElevation = 5, SpotCoordinate = 6, SpotSlope = 7 }
    public enum ViewType { Undefined = 0, FloorPlan = 1, CeilingPlan = 2, Elevation = 3, ThreeD = 4, Schedule = 5, DrawingSheet = 6, ProjectBrowser = 7, Report = 8, DraftingView = 10, Legend = 11, SystemBrowser = 12, EngineeringPlan = 115, AreaPlan = 116, Section = 117, Detail = 118, Rendering = 120, Walkthrough = 121, ColumnSchedule = 122, PanelSchedule = 123, CostReport = 124, LoadsReport = 125, PresureLossReport = 126, SystemsAnalysisReport = 127, Internal = 214 }
    public enum ViewDiscipline { Architectural = 1, Structural = 2, Mechanical = 4, Electrical = 8, Plumbing = 16, Coordination = 4095 }
    public enum ViewDetailLevel { Undefined = 0, Coarse = 1, Medium = 2, Fine = 3 }
    public enum CheckoutStatus { OwnedByCurrentUser = 0, OwnedByOtherUser = 1, NotOwned = 2 }
    public enum ModelUpdatesStatus { CurrentWithCentral = 0, NotYetInCentral = 1, DeletedInCentral = 2, UpdatedInCentral = 3 }
    public enum ConnectorType { Invalid = 0, End = 1, Curve = 2, Surface = 16, Physical = 19, Reference = 64, Logical = 128 }
    public enum Domain { DomainUndefined = 0, DomainHvac = 1, DomainElectrical = 2, DomainPiping = 3, DomainCableTrayConduit = 4 }
    public enum TransactionStatus { Uninitialized = 0, Started = 1, RolledBack = 2, Committed = 3, Pending = 4, Error = 5, Proceed = 6 }
    public enum FailureProcessingResult { Continue = 0, ProceedWithRollBack = 1, ProceedWithCommit = 2, WaitForUserInput = 3 }
    public enum FailureSeverity { None = 0, Warning = 1, Error = 2, DocumentCorruption = 3 }

    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_CableTray = -2001000, OST_CableTrayFitting, OST_Casework, OST_Ceilings, OST_Columns, OST_Conduit, OST_DataDevices,
        OST_Doors, OST_DuctCurves, OST_ElectricalCircuit, OST_ElectricalFixtures, OST_FabricationDuctwork,
        OST_FabricationHangerElement, OST_FabricationHangers, OST_FabricationPipework, OST_FabricationPipeworkCut,
        OST_FabricationPipeworkEnd, OST_FabricationPipeworkLining, OST_FlexPipeCurves, OST_Floors, OST_Furniture,
        OST_FurnitureSystems, OST_GenericModel, OST_LightingDevices, OST_LightingFixtures, OST_MechanicalEquipment,
        OST_MechanicalEquipmentSet, OST_Parking, OST_PipeAccessory, OST_PipeCurves, OST_PipeFitting, OST_PipeInsulations,
        OST_PipeSegments, OST_PlumbingFixtures, OST_Railings, OST_Ramps, OST_Rooms, OST_SpecialityEquipment,
        OST_Sprinklers, OST_Stairs, OST_StairsLandings, OST_StairsRuns, OST_StructuralColumns, OST_StructuralFraming,
        OST_TitleBlocks, OST_Walls, OST_Windows,
        // Parsed from Core strings (Enum.TryParse in RevitKapiToplayici / RevitModelOkuyucu / RevitDuzeltmeKaynagi).
        OST_CommunicationDevices, OST_ConduitFitting, OST_Cornices, OST_DuctAccessory, OST_DuctFitting,
        OST_DuctTerminal, OST_ElectricalEquipment, OST_FireAlarmDevices, OST_Roofs, OST_Sheets,
        OST_StairsRailing, OST_StructuralFoundation,
        // Tag categories, found by name from the tagged category (RevitDuzeltmeKaynagi.EtiketKategorisi).
        OST_DoorTags, OST_WindowTags, OST_RoomTags, OST_WallTags, OST_PipeTags, OST_StructuralColumnTags,
        OST_MechanicalEquipmentTags, OST_ElectricalEquipmentTags, OST_PlumbingFixtureTags, OST_LightingFixtureTags,
        OST_ElectricalFixtureTags, OST_LightingDeviceTags, OST_DataDeviceTags, OST_DuctTerminalTags,
        // Categories the stand-in gives levels, grids, views, viewports and dimensions, as Revit does.
        OST_Levels, OST_Grids, OST_Views, OST_Viewports, OST_Dimensions,
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        ALL_MODEL_INSTANCE_COMMENTS = -1001000, ALL_MODEL_MARK, DOOR_HEIGHT, DOOR_WIDTH, ELEM_FAMILY_AND_TYPE_PARAM, ELEM_OFFSET_PARAM,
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
        // Read by RevitModelOkuyucu.OlcuOku (length, area, pipe diameter, stair riser/tread, wall type width).
        CURVE_ELEM_LENGTH, HOST_AREA_COMPUTED, RBS_PIPE_DIAMETER_PARAM, STAIRS_ACTUAL_RISER_HEIGHT, STAIRS_ACTUAL_TREAD_DEPTH,
        WALL_ATTR_WIDTH_PARAM,
    }
}
