// Stand-in for the Revit API (Autodesk.Revit.DB), the API of the host CAD program that loads this
// add-in; no package registry serves it. It holds the members the add-in calls plus what a host
// needs to set up a model, and computes its answers from that model: an element store, ray casts
// against the boxes the host gives elements, and parameters.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum BuiltInParameter
    {
        RBS_PIPE_OUTER_DIAMETER,
        RBS_CURVE_HEIGHT_PARAM,
        RBS_CURVE_WIDTH_PARAM,
        RBS_CURVE_DIAMETER_PARAM,
        RBS_CABLETRAY_HEIGHT_PARAM,
        RBS_CABLETRAY_WIDTH_PARAM,
        RBS_CONDUIT_DIAMETER_PARAM,
        RBS_START_LEVEL_PARAM,
        ALL_MODEL_INSTANCE_COMMENTS,
        RBS_REFERENCE_INSULATION_TYPE,
        RBS_REFERENCE_INSULATION_THICKNESS,
        RBS_REFERENCE_LINING_TYPE,
        RBS_REFERENCE_LINING_THICKNESS,
    }

    public enum BuiltInParameterGroup { PG_CONSTRAINTS, PG_GEOMETRY, PG_IDENTITY_DATA, PG_INSULATION }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public enum DisplayUnit { METRIC, IMPERIAL }

    public enum FindReferenceTarget { Element, Face }

    public enum ConnectorType { End }

    public enum ConnectorProfileType { Rectangular, Round }

    public class ElementId : IEquatable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1);

        public ElementId(int id) { IntegerValue = id; }

        public int IntegerValue { get; }

        public bool Equals(ElementId other) => !(other is null) && other.IntegerValue == IntegerValue;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => IntegerValue;
        public override string ToString() => IntegerValue.ToString();
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    /// <summary>A point or vector; lengths are in feet, the internal unit.</summary>
    public class XYZ
    {
        public static readonly XYZ BasisZ = new XYZ(0, 0, 1);

        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public double GetLength() => Math.Sqrt(DotProduct(this));
        public double DotProduct(XYZ source) => X * source.X + Y * source.Y + Z * source.Z;
        public XYZ CrossProduct(XYZ source) => new XYZ(Y * source.Z - Z * source.Y, Z * source.X - X * source.Z, X * source.Y - Y * source.X);
        public XYZ Normalize() => this * (1 / GetLength());
        public double DistanceTo(XYZ source) => (this - source).GetLength();
        public bool IsAlmostEqualTo(XYZ source) => DistanceTo(source) < 1e-9;

        /// <summary>The angle from this vector to right, counterclockwise about normal, in [0, 2π).</summary>
        public double AngleOnPlaneTo(XYZ right, XYZ normal)
        {
            XYZ n = normal.Normalize();
            XYZ a = this - n * DotProduct(n), b = right - n * right.DotProduct(n);
            double angle = Math.Atan2(n.DotProduct(a.CrossProduct(b)), a.DotProduct(b));
            return angle < 0 ? angle + 2 * Math.PI : angle;
        }

        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => new XYZ(-a.X, -a.Y, -a.Z);
        public static XYZ operator *(XYZ a, double value) => new XYZ(a.X * value, a.Y * value, a.Z * value);
        public override string ToString() => "(" + X + ", " + Y + ", " + Z + ")";
    }

    /// <summary>A translation; the only kind of transform the add-in makes.</summary>
    public class Transform
    {
        private Transform(XYZ origin) { Origin = origin; }

        public XYZ Origin { get; }

        public static Transform CreateTranslation(XYZ vector) => new Transform(vector);
        public XYZ OfPoint(XYZ point) => point + Origin;
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
    }

    public abstract class Curve
    {
        public abstract XYZ GetEndPoint(int index);
    }

    public class Line : Curve
    {
        private readonly XYZ[] ends;

        private Line(XYZ start, XYZ end) { ends = new[] { start, end }; }

        public XYZ Direction => (ends[1] - ends[0]).Normalize();

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            if (endpoint1.IsAlmostEqualTo(endpoint2)) throw new ArgumentException("Curve length is too small.");
            return new Line(endpoint1, endpoint2);
        }

        public override XYZ GetEndPoint(int index) => ends[index];
    }

    public class Location
    {
        public virtual bool Rotate(Line axis, double angle) => false;
    }

    public class LocationCurve : Location
    {
        public LocationCurve(Curve curve) { Curve = curve; }

        public Curve Curve { get; set; }

        /// <summary>Turns the line about the axis by angle (radians, right hand about its direction).</summary>
        public override bool Rotate(Line axis, double angle)
        {
            XYZ p = axis.GetEndPoint(0), k = axis.Direction;
            Func<XYZ, XYZ> turn = point =>
            {
                XYZ r = point - p;
                return p + r * Math.Cos(angle) + k.CrossProduct(r) * Math.Sin(angle) + k * (k.DotProduct(r) * (1 - Math.Cos(angle)));
            };
            Curve = Line.CreateBound(turn(Curve.GetEndPoint(0)), turn(Curve.GetEndPoint(1)));
            return true;
        }
    }

    public class Definition
    {
        internal Definition(string name, BuiltInParameterGroup group) { Name = name; ParameterGroup = group; }

        public string Name { get; }
        public BuiltInParameterGroup ParameterGroup { get; }
    }

    public class Parameter
    {
        private object value;

        internal Parameter(BuiltInParameter builtIn, string name, StorageType storageType, BuiltInParameterGroup group, bool isReadOnly)
        {
            BuiltIn = builtIn;
            Definition = new Definition(name, group);
            StorageType = storageType;
            IsReadOnly = isReadOnly;
        }

        internal BuiltInParameter BuiltIn { get; }
        public ElementId Id => new ElementId((int)BuiltIn);
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; }
        public bool HasValue => value != null;

        public double AsDouble() => value is double d ? d : 0;
        public int AsInteger() => value is int i ? i : 0;
        public string AsString() => value as string;
        public ElementId AsElementId() => value as ElementId ?? ElementId.InvalidElementId;

        public bool Set(double value) => Store(value, StorageType.Double);
        public bool Set(int value) => Store(value, StorageType.Integer);
        public bool Set(string value) => Store(value, StorageType.String);

        private bool Store(object newValue, StorageType type)
        {
            if (IsReadOnly) throw new InvalidOperationException("The parameter " + Definition.Name + " is read-only.");
            if (type != StorageType) return false;
            value = newValue;
            return true;
        }

        /// <summary>The host's own write, also of read-only values.</summary>
        internal void SetValue(object newValue) { value = newValue; }
    }

    public class ParameterSet : List<Parameter> { }

    public class ElementSet : List<Element> { }

    public class Element
    {
        private readonly List<Parameter> parameters = new List<Parameter>();

        /// <summary>Host side: creates the element in the document (none for a null document).</summary>
        public Element(Document document)
        {
            Document = document;
            Id = document == null ? ElementId.InvalidElementId : document.Add(this);
        }

        public Document Document { get; }
        public ElementId Id { get; }
        public string UniqueId { get; } = Guid.NewGuid().ToString();
        public Location Location { get; set; }

        /// <summary>Host side: the box that ReferenceIntersector casts its rays against.</summary>
        public BoundingBoxXYZ BoundingBox { get; set; }

        /// <summary>Host side: the element's type.</summary>
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;

        public ElementId GetTypeId() => TypeId;

        public ParameterSet Parameters
        {
            get { var set = new ParameterSet(); set.AddRange(parameters); return set; }
        }

        public Parameter get_Parameter(BuiltInParameter parameterId) => parameters.FirstOrDefault(p => p.BuiltIn == parameterId);
        public Parameter LookupParameter(string name) => parameters.FirstOrDefault(p => p.Definition.Name == name);

        internal Parameter AddParameter(BuiltInParameter builtIn, string name, StorageType storageType, BuiltInParameterGroup group, bool isReadOnly = false)
        {
            var parameter = new Parameter(builtIn, name, storageType, group, isReadOnly);
            parameters.Add(parameter);
            return parameter;
        }

        internal virtual IEnumerable<Connector> OwnConnectors => Enumerable.Empty<Connector>();
    }

    public class ElementType : Element
    {
        public ElementType(Document document) : base(document) { }
    }

    public class Level : Element
    {
        public Level(Document document) : base(document) { }
    }

    public class View : Element
    {
        public View(Document document) : base(document) { }

        public bool IsTemplate { get; set; }
    }

    public class View3D : View
    {
        public View3D(Document document) : base(document) { }
    }

    public class RevitLinkInstance : Element
    {
        private readonly Document linkDocument;

        /// <summary>Host side: places the linked document, unmoved, in the document.</summary>
        public RevitLinkInstance(Document document, Document linkDocument) : base(document)
        {
            this.linkDocument = linkDocument;
        }

        public Document GetLinkDocument() => linkDocument;
    }

    public class Document
    {
        private readonly Dictionary<int, Element> elements = new Dictionary<int, Element>();
        private int lastId;

        /// <summary>Host side: an empty document.</summary>
        public Document() { Create = new DocumentCreation(this); }

        public DocumentCreation Create { get; }
        public View ActiveView { get; set; }
        public DisplayUnit DisplayUnitSystem { get; set; }

        internal IEnumerable<Element> Elements => elements.Values;

        /// <summary>While a transaction runs: how to undo each change made since it started, oldest first.</summary>
        internal List<Action> Undo { get; set; }

        internal void Record(Action undo) => Undo?.Add(undo);

        internal ElementId Add(Element element)
        {
            var id = new ElementId(++lastId);
            elements[id.IntegerValue] = element;
            Record(() => elements.Remove(id.IntegerValue));
            return id;
        }

        public Element GetElement(ElementId id) => !(id is null) && elements.TryGetValue(id.IntegerValue, out Element element) ? element : null;

        /// <summary>Removes the element and what it hosts, unjoins its connectors and returns the deleted ids.</summary>
        public ICollection<ElementId> Delete(ElementId elementId)
        {
            Element element = GetElement(elementId) ?? throw new ArgumentException("The element is not in this document.");
            elements.Remove(elementId.IntegerValue);
            Record(() => elements[elementId.IntegerValue] = element);
            foreach (Connector connector in element.OwnConnectors)
            {
                ConnectorSet joined = connector.AllRefs;
                Record(() => joined.ForEach(connector.ConnectTo));
                connector.DisconnectAll();
            }
            var deleted = new List<ElementId> { elementId };
            foreach (var hosted in elements.Values.OfType<InsulationLiningBase>().Where(h => h.HostElementId == elementId).ToList())
                deleted.AddRange(Delete(hosted.Id));
            return deleted;
        }
    }

    /// <summary>The document's factory for fittings (Document.Create).</summary>
    public class DocumentCreation
    {
        private readonly Document document;

        internal DocumentCreation(Document document) { this.document = document; }

        /// <summary>An elbow joined to both connectors.</summary>
        public FamilyInstance NewElbowFitting(Connector connector1, Connector connector2)
        {
            if (connector1 == null) throw new ArgumentNullException(nameof(connector1));
            if (connector2 == null) throw new ArgumentNullException(nameof(connector2));
            return new FamilyInstance(document, connector1, connector2);
        }
    }

    public class FamilyInstance : Element
    {
        private readonly List<Connector> connectors = new List<Connector>();

        internal FamilyInstance(Document document, params Connector[] joined) : base(document)
        {
            foreach (Connector other in joined)
            {
                XYZ origin = other.Origin;
                var own = new Connector(this, () => origin);
                own.ConnectTo(other);
                connectors.Add(own);
            }
        }

        internal override IEnumerable<Connector> OwnConnectors => connectors;
    }

    public class Connector
    {
        private readonly Func<XYZ> origin;
        private readonly List<Connector> joined = new List<Connector>();

        internal Connector(Element owner, Func<XYZ> origin)
        {
            Owner = owner;
            this.origin = origin;
        }

        public Element Owner { get; }
        public XYZ Origin => origin();
        public ConnectorType ConnectorType => ConnectorType.End;

        /// <summary>The connectors of other elements joined to this one.</summary>
        public ConnectorSet AllRefs
        {
            get { var set = new ConnectorSet(); set.AddRange(joined); return set; }
        }

        public void ConnectTo(Connector connector)
        {
            if (joined.Contains(connector)) return;
            joined.Add(connector);
            connector.joined.Add(this);
            Owner.Document?.Record(() => { joined.Remove(connector); connector.joined.Remove(this); });
        }

        internal void DisconnectAll()
        {
            foreach (Connector other in joined) other.joined.Remove(this);
            joined.Clear();
        }
    }

    public class ConnectorSet : List<Connector> { }

    public class ConnectorManager
    {
        internal ConnectorManager(IEnumerable<Connector> connectors)
        {
            Connectors = new ConnectorSet();
            Connectors.AddRange(connectors);
        }

        public ConnectorSet Connectors { get; }
    }

    public class MEPSystem : Element
    {
        internal MEPSystem(ElementId typeId) : base(null) { TypeId = typeId; }
    }

    /// <summary>A straight run (pipe, duct, cable tray, conduit) with an End connector at each end.</summary>
    public class MEPCurve : Element
    {
        private readonly Connector[] ends;

        internal MEPCurve(Document document, ElementId typeId, ElementId levelId, Line line) : base(document)
        {
            TypeId = typeId;
            Location = new LocationCurve(line);
            ends = new[] { 0, 1 }.Select(i => new Connector(this, () => ((LocationCurve)Location).Curve.GetEndPoint(i))).ToArray();
            ConnectorManager = new ConnectorManager(ends);
            AddParameter(BuiltInParameter.RBS_START_LEVEL_PARAM, "Reference Level", StorageType.ElementId, BuiltInParameterGroup.PG_CONSTRAINTS).SetValue(levelId);
            AddParameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, "Comments", StorageType.String, BuiltInParameterGroup.PG_IDENTITY_DATA);
        }

        public ConnectorManager ConnectorManager { get; }
        public MEPSystem MEPSystem { get; private set; }

        internal override IEnumerable<Connector> OwnConnectors => ends;

        /// <summary>A run drawn from points joins the system of the given system type.</summary>
        internal T InSystem<T>(ElementId systemTypeId) where T : MEPCurve
        {
            MEPSystem = new MEPSystem(systemTypeId);
            return (T)this;
        }

        /// <summary>A run drawn from a connector is joined to it and takes its system.</summary>
        internal T JoinedTo<T>(Connector connector) where T : MEPCurve
        {
            ends[0].ConnectTo(connector);
            MEPSystem = (connector.Owner as MEPCurve)?.MEPSystem;
            return (T)this;
        }

        internal void AddSize(BuiltInParameter builtIn, string name) => AddParameter(builtIn, name, StorageType.Double, BuiltInParameterGroup.PG_GEOMETRY);

        internal void AddCovering(BuiltInParameter type, string typeName, BuiltInParameter thickness, string thicknessName)
        {
            AddParameter(type, typeName, StorageType.ElementId, BuiltInParameterGroup.PG_INSULATION, true);
            AddParameter(thickness, thicknessName, StorageType.Double, BuiltInParameterGroup.PG_INSULATION, true);
        }
    }

    /// <summary>Insulation or lining hosted by a run or a fitting; it sets the host's covering parameters.</summary>
    public class InsulationLiningBase : Element
    {
        internal InsulationLiningBase(Document document, ElementId hostId, ElementId typeId, double thickness, BuiltInParameter typeParameter, BuiltInParameter thicknessParameter)
            : base(document)
        {
            HostElementId = hostId;
            TypeId = typeId;
            Element host = document.GetElement(hostId);
            host.get_Parameter(typeParameter)?.SetValue(typeId);
            host.get_Parameter(thicknessParameter)?.SetValue(thickness);
        }

        public ElementId HostElementId { get; }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> elements;

        public FilteredElementCollector(Document document) { elements = document.Elements; }

        public FilteredElementCollector OfClass(Type type)
        {
            elements = elements.Where(type.IsInstanceOfType);
            return this;
        }

        public IEnumerator<Element> GetEnumerator() => elements.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>RollBack undoes the elements added and deleted and the connector joins made since
    /// Start; parameter values and locations are not restored.</summary>
    public class Transaction : IDisposable
    {
        private readonly Document document;

        public Transaction(Document document) { this.document = document; }

        public TransactionStatus Start(string name)
        {
            document.Undo = new List<Action>();
            return TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            document.Undo = null;
            return TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            List<Action> undo = document.Undo;
            document.Undo = null;
            for (int i = undo.Count - 1; i >= 0; i--) undo[i]();
            return TransactionStatus.RolledBack;
        }

        public void Dispose() { }
    }

    public enum TransactionStatus { Started, Committed, RolledBack }

    public class Reference
    {
        /// <summary>Host side: a reference to a host element, or to a linked element through its link instance.</summary>
        public Reference(ElementId elementId, ElementId linkedElementId, XYZ globalPoint)
        {
            ElementId = elementId;
            LinkedElementId = linkedElementId;
            GlobalPoint = globalPoint;
        }

        public ElementId ElementId { get; }
        public ElementId LinkedElementId { get; }
        public XYZ GlobalPoint { get; }
    }

    public class ReferenceWithContext
    {
        private readonly Reference reference;

        internal ReferenceWithContext(Reference reference) { this.reference = reference; }

        public Reference GetReference() => reference;
    }

    /// <summary>Casts rays against the boxes of the target elements, and of the elements inside
    /// targeted links when FindReferencesInRevitLinks is set.</summary>
    public class ReferenceIntersector
    {
        private readonly ICollection<ElementId> targets;
        private readonly View3D view;

        public ReferenceIntersector(ICollection<ElementId> elementIds, FindReferenceTarget targetType, View3D view3d)
        {
            targets = elementIds;
            view = view3d;
        }

        public bool FindReferencesInRevitLinks { get; set; }

        /// <summary>One hit per element whose box the ray enters ahead of the origin; the entry point is its GlobalPoint.</summary>
        public IList<ReferenceWithContext> Find(XYZ origin, XYZ direction)
        {
            var hits = new List<ReferenceWithContext>();
            foreach (ElementId id in targets.Distinct())
            {
                Element target = view.Document.GetElement(id);
                if (target is RevitLinkInstance link)
                {
                    if (!FindReferencesInRevitLinks) continue;
                    foreach (Element linked in link.GetLinkDocument().Elements)
                        AddHit(hits, linked.BoundingBox, origin, direction, id, linked.Id);
                }
                else if (target != null)
                {
                    AddHit(hits, target.BoundingBox, origin, direction, id, ElementId.InvalidElementId);
                }
            }
            return hits;
        }

        private static void AddHit(List<ReferenceWithContext> hits, BoundingBoxXYZ box, XYZ origin, XYZ direction, ElementId id, ElementId linkedId)
        {
            if (box == null) return;
            double near = double.NegativeInfinity, far = double.PositiveInfinity;
            double[] min = { box.Min.X, box.Min.Y, box.Min.Z }, max = { box.Max.X, box.Max.Y, box.Max.Z };
            double[] o = { origin.X, origin.Y, origin.Z }, d = { direction.X, direction.Y, direction.Z };
            for (int i = 0; i < 3; i++)
            {
                if (d[i] == 0)
                {
                    if (o[i] < min[i] || o[i] > max[i]) return;
                    continue;
                }
                double t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }
            if (near < 0 || near > far) return;
            hits.Add(new ReferenceWithContext(new Reference(id, linkedId, origin + direction * near)));
        }
    }

    public class ForgeTypeId
    {
        internal ForgeTypeId(string typeId, double perFoot)
        {
            TypeId = typeId;
            PerFoot = perFoot;
        }

        public string TypeId { get; }
        internal double PerFoot { get; }
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Millimeters { get; } = new ForgeTypeId("millimeters", 304.8);
        public static ForgeTypeId Inches { get; } = new ForgeTypeId("inches", 12);
    }

    public static class UnitUtils
    {
        /// <summary>The internal unit of length is the foot.</summary>
        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value / unitTypeId.PerFoot;
    }
}
