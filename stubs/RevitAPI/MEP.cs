// Stand-in for the Revit API's MEP runs (pipes, ducts, cable trays, conduits) and their
// insulation and lining: see DB.cs. The sizes are parameters of the run; a round duct has a
// diameter and no height or width.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Plumbing
{
    public class PipeType : ElementType
    {
        public PipeType(Document document) : base(document) { }
    }

    public class Pipe : MEPCurve
    {
        private Pipe(Document document, ElementId pipeTypeId, ElementId levelId, Line line) : base(document, pipeTypeId, levelId, line)
        {
            AddSize(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER, "Outside Diameter");
            AddCovering(BuiltInParameter.RBS_REFERENCE_INSULATION_TYPE, "Insulation Type", BuiltInParameter.RBS_REFERENCE_INSULATION_THICKNESS, "Insulation Thickness");
        }

        public PipeType PipeType => Document.GetElement(GetTypeId()) as PipeType;

        public static Pipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
            => new Pipe(document, pipeTypeId, levelId, Line.CreateBound(startPoint, endPoint)).InSystem<Pipe>(systemTypeId);

        public static Pipe Create(Document document, ElementId pipeTypeId, ElementId levelId, Connector startConnector, XYZ endPoint)
            => new Pipe(document, pipeTypeId, levelId, Line.CreateBound(startConnector.Origin, endPoint)).JoinedTo<Pipe>(startConnector);
    }

    public class PipeInsulation : InsulationLiningBase
    {
        private PipeInsulation(Document document, ElementId hostId, ElementId typeId, double thickness)
            : base(document, hostId, typeId, thickness, BuiltInParameter.RBS_REFERENCE_INSULATION_TYPE, BuiltInParameter.RBS_REFERENCE_INSULATION_THICKNESS) { }

        public static PipeInsulation Create(Document document, ElementId pipeOrContentElementId, ElementId pipeInsulationTypeId, double thickness)
            => new PipeInsulation(document, pipeOrContentElementId, pipeInsulationTypeId, thickness);
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public class DuctType : ElementType
    {
        public DuctType(Document document) : base(document) { }

        /// <summary>Host side: round or rectangular.</summary>
        public ConnectorProfileType Shape { get; set; }
    }

    public class Duct : MEPCurve
    {
        private Duct(Document document, ElementId ductTypeId, ElementId levelId, Line line) : base(document, ductTypeId, levelId, line)
        {
            // A type id that is not a DuctType gives a rectangular duct here, whereas Revit's
            // Duct.Create rejects an id that is not a duct type.
            if ((document.GetElement(ductTypeId) as DuctType)?.Shape == ConnectorProfileType.Round)
            {
                AddSize(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM, "Diameter");
            }
            else
            {
                AddSize(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM, "Height");
                AddSize(BuiltInParameter.RBS_CURVE_WIDTH_PARAM, "Width");
            }
            AddCovering(BuiltInParameter.RBS_REFERENCE_INSULATION_TYPE, "Insulation Type", BuiltInParameter.RBS_REFERENCE_INSULATION_THICKNESS, "Insulation Thickness");
            AddCovering(BuiltInParameter.RBS_REFERENCE_LINING_TYPE, "Lining Type", BuiltInParameter.RBS_REFERENCE_LINING_THICKNESS, "Lining Thickness");
        }

        public DuctType DuctType => Document.GetElement(GetTypeId()) as DuctType;

        public static Duct Create(Document document, ElementId systemTypeId, ElementId ductTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
            => new Duct(document, ductTypeId, levelId, Line.CreateBound(startPoint, endPoint)).InSystem<Duct>(systemTypeId);

        public static Duct Create(Document document, ElementId ductTypeId, ElementId levelId, Connector startConnector, XYZ endPoint)
            => new Duct(document, ductTypeId, levelId, Line.CreateBound(startConnector.Origin, endPoint)).JoinedTo<Duct>(startConnector);
    }

    public class DuctInsulation : InsulationLiningBase
    {
        private DuctInsulation(Document document, ElementId hostId, ElementId typeId, double thickness)
            : base(document, hostId, typeId, thickness, BuiltInParameter.RBS_REFERENCE_INSULATION_TYPE, BuiltInParameter.RBS_REFERENCE_INSULATION_THICKNESS) { }

        public static DuctInsulation Create(Document document, ElementId ductOrContentElementId, ElementId ductInsulationTypeId, double thickness)
            => new DuctInsulation(document, ductOrContentElementId, ductInsulationTypeId, thickness);
    }

    public class DuctLining : InsulationLiningBase
    {
        private DuctLining(Document document, ElementId hostId, ElementId typeId, double thickness)
            : base(document, hostId, typeId, thickness, BuiltInParameter.RBS_REFERENCE_LINING_TYPE, BuiltInParameter.RBS_REFERENCE_LINING_THICKNESS) { }

        public static DuctLining Create(Document document, ElementId ductOrContentElementId, ElementId ductLiningTypeId, double thickness)
            => new DuctLining(document, ductOrContentElementId, ductLiningTypeId, thickness);
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    public class CableTray : MEPCurve
    {
        private CableTray(Document document, ElementId typeId, ElementId levelId, Line line) : base(document, typeId, levelId, line)
        {
            AddSize(BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM, "Height");
            AddSize(BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM, "Width");
        }

        public static CableTray Create(Document document, ElementId cableTrayType, XYZ startPoint, XYZ endPoint, ElementId levelId)
            => new CableTray(document, cableTrayType, levelId, Line.CreateBound(startPoint, endPoint));
    }

    public class Conduit : MEPCurve
    {
        private Conduit(Document document, ElementId typeId, ElementId levelId, Line line) : base(document, typeId, levelId, line)
        {
            AddSize(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM, "Diameter(Trade Size)");
        }

        public static Conduit Create(Document document, ElementId conduitType, XYZ startPoint, XYZ endPoint, ElementId levelId)
            => new Conduit(document, conduitType, levelId, Line.CreateBound(startPoint, endPoint));
    }
}
