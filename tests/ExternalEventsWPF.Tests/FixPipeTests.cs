/*
 * Runs RevitExternalApp.FixPipe end to end and checks what replaces the clashed run. Each test
 * draws a run, joining feeds or a linked model where it needs them, and saves the selection into
 * the app's WorkData through Select. It then sets the options and calls FixPipe through Fix, which
 * loops only over the clashed ids Select saved, so Select must come first. Results are read back
 * from the Document with All and P. AssertClears reduces the clearance check to the beam face plus
 * the run's half size plus the offset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using ExternalEventsWPF;
using Xunit;

namespace ExternalEventsWPF.Tests
{
    /// <summary>
    /// Clash avoidance on the Revit stand-in. A run along X from (0,0,0) to (10,0,0) ft crosses a
    /// beam whose box is x 4..6, y -5..5, z -1..1; the selection and settings reach FixPipe as the
    /// window hands them on, and FixPipe is called as FixClash calls it.
    /// </summary>
    public class FixPipeTests
    {
        /// <summary>
        /// Millimetres to feet at 304.8 mm per foot: 100 mm is about 0.328 ft, the clearance
        /// expected from Fix's default offset of 100 in mm.
        /// </summary>
        private const double Offset100mm = 100 / 304.8;
        private static readonly XYZ Start = new XYZ(0, 0, 0), End = new XYZ(10, 0, 0);
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with its own Document,
        /// app and WorkData.
        /// </summary>
        private readonly Document doc = new Document();
        private readonly RevitExternalApp app = new RevitExternalApp();
        private readonly ElementId level;

        public FixPipeTests()
        {
            doc.ActiveView = new View3D(doc);
            level = new Level(doc).Id;
        }

        private static Element Box(Document document, XYZ min, XYZ max) =>
            new Element(document) { BoundingBox = new BoundingBoxXYZ { Min = min, Max = max } };

        private Element Beam() => Box(doc, new XYZ(4, -5, -1), new XYZ(6, 5, 1));

        private Pipe NewPipe()
        {
            Pipe pipe = Pipe.Create(doc, new ElementType(doc).Id, new PipeType(doc).Id, level, Start, End);
            // A 0.2 ft outside diameter gives the 0.1 half size passed to AssertClears. The
            // comment shows whether Markcopy carries it onto the new pieces.
            pipe.get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER).Set(0.2);
            pipe.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).Set("rerouted");
            return pipe;
        }

        /// <summary>A run of the same kind and type as like, drawn from a to b.</summary>
        private MEPCurve Run(Element like, XYZ a, XYZ b)
        {
            // Only called with ducts, cable trays and conduits; any other element is drawn as a
            // Conduit.
            if (like is Duct) return Duct.Create(doc, new ElementType(doc).Id, like.GetTypeId(), level, a, b);
            if (like is CableTray) return CableTray.Create(doc, like.GetTypeId(), a, b, level);
            return Conduit.Create(doc, like.GetTypeId(), a, b, level);
        }

        private static XYZ P(Element run, int end) => ((LocationCurve)run.Location).Curve.GetEndPoint(end);

        private List<T> All<T>() => new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>().ToList();

        /// <summary>Saves the main host elements and the clashed run as the window does.</summary>
        private void Select(Element run, params Element[] main)
        {
            // FixSelection must run first, because it saves from MainElementsIdcurr and
            // MainElementscurr. The next line overwrites MainElementsIdcurr with the clashed run
            // for FixSelectionClashed.
            WorkData data = app.m_WorkData;
            data.MainElementsIdcurr = main.Select(e => e.Id).ToList();
            data.MainElementscurr = main.ToList();
            data.FixSelection();
            data.MainElementsIdcurr = new List<ElementId> { run.Id };
            data.FixSelectionClashed();
        }

        /// <summary>GetFromForm's settings, then FixPipe for each clashed run inside a transaction.</summary>
        private void Fix(string direction = "top", int angle = 45, int offset = 100, string units = "mm", bool markCopy = false)
        {
            WorkData data = app.m_WorkData;
            // Exactly one of the four direction flags ends up true; directDir and angleDir keep
            // whatever WorkData already holds.
            data.offset = offset;
            data.Angle = angle;
            data.topDir = direction == "top";
            data.bottomDir = direction == "bottom";
            data.LeftDir = direction == "left";
            data.RightDir = direction == "right";
            data.Markcopy = markCopy;
            // Units lives only on WorkData, since FixPipe's arguments carry the bare offset
            // number. The inch test expects 4 with "in" to clear by 4/12 ft.
            data.Units = units;
            foreach (ElementId id in data.SecondElementsId)
            {
                using (var t = new Transaction(doc))
                {
                    t.Start("Fix MEP elements");
                    app.FixPipe(doc, data.MainElementsId, data.MainElements, doc.GetElement(id), data.offset, data.topDir, data.bottomDir,
                        data.directDir, data.angleDir, data.LeftDir, data.RightDir, data.Angle, data.Mainelids);
                    t.Commit();
                }
            }
        }

        /// <summary>The run farthest from the old axis: the bypass.</summary>
        private static T Bypass<T>(IEnumerable<T> runs) where T : Element =>
            runs.OrderBy(r => Math.Abs(P(r, 0).Y) + Math.Abs(P(r, 0).Z) + Math.Abs(P(r, 1).Y) + Math.Abs(P(r, 1).Z)).Last();

        private static void AssertClears(Element bypass, double half, double clearance, int axis = 2, int side = 1)
        {
            // Axis 1 reads Y and axis 2 reads Z. Side -1 flips the sign so a bypass below or
            // toward -Y is measured like one above, and face is the beam's box face on that side,
            // y 5 or z 1.
            Func<XYZ, double> at = p => side * (axis == 1 ? p.Y : p.Z);
            double face = axis == 1 ? 5 : 1;
            // The cross product with End, which lies on the X axis, is zero only when the bypass
            // is parallel to X. Both ends then share Y and Z, so checking end 0 alone is enough.
            Assert.Equal(0, (P(bypass, 1) - P(bypass, 0)).CrossProduct(End).GetLength(), 9);
            // Example, default pipe going over: Z must be at least 1 + 0.1 + 0.328 = 1.428 ft.
            Assert.True(at(P(bypass, 0)) - half - clearance >= face, "the bypass lies at " + P(bypass, 0));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AvoidClashes_ReplacesThePipeWithABypassOverTheBeam(bool markCopy)
        {
            // The feed ends at Start and is joined to the pipe's start connector, so the new first
            // piece can be checked for taking over that joint.
            Pipe feed = Pipe.Create(doc, new ElementType(doc).Id, new PipeType(doc).Id, level, new XYZ(-5, 0, 0), Start);
            Pipe pipe = NewPipe();
            feed.ConnectorManager.Connectors[1].ConnectTo(pipe.ConnectorManager.Connectors[0]);
            Select(pipe, Beam());

            Fix(markCopy: markCopy);

            Assert.Null(doc.GetElement(pipe.Id));
            List<Pipe> pipes = All<Pipe>().Where(p => p.Id != feed.Id).ToList();
            // Five pipes and four FamilyInstances replace the one pipe: a first and a last piece,
            // two sloped legs and the bypass.
            Assert.Equal(5, pipes.Count);
            Assert.Equal(4, All<FamilyInstance>().Count);
            Pipe first = pipes.Single(p => P(p, 0).IsAlmostEqualTo(Start));
            Assert.Single(pipes, p => P(p, 1).IsAlmostEqualTo(End));
            // The feed's connector must hold exactly one reference, to the new first pipe, so the
            // old joint was moved rather than added to.
            Assert.Contains(first.ConnectorManager.Connectors[0], feed.ConnectorManager.Connectors[1].AllRefs);
            Assert.Single(feed.ConnectorManager.Connectors[1].AllRefs);
            Assert.NotNull(first.MEPSystem);
            Pipe bypass = Bypass(pipes);
            AssertClears(bypass, 0.1, Offset100mm);
            // At the default 45 degrees, each sloped leg rises exactly as far as it runs along X.
            foreach (Pipe leg in pipes.Where(p => P(p, 0).Z != P(p, 1).Z))
                Assert.Equal(Math.Abs(P(leg, 1).X - P(leg, 0).X), Math.Abs(P(leg, 1).Z - P(leg, 0).Z), 9);
            Assert.Equal(2, pipes.Count(p => P(p, 0).Z != P(p, 1).Z));
            Assert.All(pipes, p => Assert.Equal(0.2, p.get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER).AsDouble()));
            Assert.All(pipes, p => Assert.Equal(markCopy ? "rerouted" : "", p.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).AsString()));
        }

        [Theory]
        [InlineData("bottom", 2, -1)]
        [InlineData("left", 1, -1)]
        [InlineData("right", 1, 1)]
        public void AvoidClashes_GoesBelowOrBesideTheBeam(string direction, int axis, int side)
        {
            Pipe pipe = NewPipe();
            Select(pipe, Beam());

            Fix(direction);

            // Bottom must clear z -1 from below, left the face at y -5 and right the face at y 5.
            // No feed is drawn here, so All<Pipe> holds only the five new pipes.
            List<Pipe> pipes = All<Pipe>();
            Assert.Equal(5, pipes.Count);
            AssertClears(Bypass(pipes), 0.1, Offset100mm, axis, side);
        }

        [Fact]
        public void AvoidClashes_At90DegreesInInches_BuildsSquareLegsWithTheOffsetInInches()
        {
            Pipe pipe = NewPipe();
            Select(pipe, Beam());

            Fix(angle: 90, offset: 4, units: "in");

            List<Pipe> pipes = All<Pipe>();
            List<Pipe> legs = pipes.Where(p => P(p, 0).Z != P(p, 1).Z).ToList();
            Assert.Equal(2, legs.Count);
            // At 90 degrees the legs are vertical, with the same X at both ends. Four inches is 4
            // / 12, about 0.333 ft of clearance.
            Assert.All(legs, leg => Assert.Equal(P(leg, 0).X, P(leg, 1).X, 9));
            AssertClears(Bypass(pipes), 0.1, 4 / 12.0);
        }

        [Theory]
        [InlineData("rectangular duct")]
        [InlineData("round duct")]
        [InlineData("cable tray")]
        [InlineData("conduit")]
        public void AvoidClashes_ReroutesEachKindOfRun(string kind)
        {
            var system = new ElementType(doc).Id;
            Element run;
            // half is the run's half size across Z, the side facing the beam when going over. A 2
            // ft round duct gives 1 and a rectangular height of 1 gives 0.5, with the width of 3
            // not counting. A tray height of 0.5 gives 0.25 and a 0.1 conduit gives 0.05.
            double half;
            if (kind.EndsWith("duct"))
            {
                bool round = kind == "round duct";
                var type = new DuctType(doc) { Shape = round ? ConnectorProfileType.Round : ConnectorProfileType.Rectangular };
                Duct duct = Duct.Create(doc, system, type.Id, level, Start, End);
                if (round)
                {
                    duct.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM).Set(2.0);
                    half = 1;
                }
                else
                {
                    duct.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM).Set(1.0);
                    duct.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM).Set(3.0);
                    DuctInsulation.Create(doc, duct.Id, new ElementType(doc).Id, 0.1);
                    DuctLining.Create(doc, duct.Id, new ElementType(doc).Id, 0.05);
                    half = 0.5;
                }
                run = duct;
            }
            else if (kind == "cable tray")
            {
                run = CableTray.Create(doc, new ElementType(doc).Id, Start, End, level);
                run.get_Parameter(BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM).Set(0.5);
                run.get_Parameter(BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM).Set(2.0);
                half = 0.25;
            }
            else
            {
                run = Conduit.Create(doc, new ElementType(doc).Id, Start, End, level);
                run.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM).Set(0.1);
                half = 0.05;
            }
            // Feeds at both ends check that each new end piece takes over the joint of the run it
            // replaces.
            MEPCurve[] feeds = { Run(run, new XYZ(-5, 0, 0), Start), Run(run, End, new XYZ(15, 0, 0)) };
            feeds[0].ConnectorManager.Connectors[1].ConnectTo(((MEPCurve)run).ConnectorManager.Connectors[0]);
            feeds[1].ConnectorManager.Connectors[0].ConnectTo(((MEPCurve)run).ConnectorManager.Connectors[1]);
            Select(run, Beam());

            Fix();

            Assert.Null(doc.GetElement(run.Id));
            // All<MEPCurve> finds ducts, trays and conduits alike. Removing the feeds leaves the
            // five new runs, each of the deleted run's class.
            List<MEPCurve> runs = All<MEPCurve>().Except(feeds).ToList();
            Assert.Equal(5, runs.Count);
            Assert.All(runs, r => Assert.Equal(run.GetType(), r.GetType()));
            Assert.Equal(4, All<FamilyInstance>().Count);
            AssertClears(Bypass(runs), half, Offset100mm);
            foreach (Connector joint in new[] { feeds[0].ConnectorManager.Connectors[1], feeds[1].ConnectorManager.Connectors[0] })
                Assert.Contains(Assert.Single(joint.AllRefs).Owner, runs.Cast<Element>());
            if (kind == "rectangular duct")
            {
                foreach (Element added in runs.Cast<Element>().Concat(All<FamilyInstance>()))
                {
                    Assert.Single(All<DuctInsulation>(), i => i.HostElementId == added.Id);
                    Assert.Single(All<DuctLining>(), l => l.HostElementId == added.Id);
                }
                // Five runs plus four fittings make 9, so no insulation of the deleted duct may
                // remain.
                Assert.Equal(9, All<DuctInsulation>().Count);
            }
        }

        [Fact]
        public void AvoidClashes_AroundAMainElementPickedInALinkedModel()
        {
            var linkDocument = new Document();
            Element linkedBeam = Box(linkDocument, new XYZ(4, -5, -1), new XYZ(6, 5, 1));
            var link = new RevitLinkInstance(doc, linkDocument);
            Pipe pipe = NewPipe();
            WorkData data = app.m_WorkData;
            // The linked beam is stored as three entries. MainElements holds the beam itself and
            // MainElementsId the link instance's id. Mainelids holds the beam's own id, which
            // belongs to linkDocument; Linkel counts one linked element.
            data.MainElements.Add(linkedBeam);
            data.MainElementsId.Add(link.Id);
            data.Mainelids.Add(linkedBeam.Id);
            data.Linkel += 1;
            // No main element is passed to Select here, yet the bypass must still clear the linked
            // beam, which sits where Beam() would.
            Select(pipe);

            Fix();

            List<Pipe> pipes = All<Pipe>();
            Assert.Equal(5, pipes.Count);
            AssertClears(Bypass(pipes), 0.1, Offset100mm);
        }

        [Fact]
        public void AvoidClashes_LeavesARunThatMissesEveryMainElement()
        {
            Pipe pipe = NewPipe();
            // The box lies at y 100..110, far from a run on the X axis, so nothing clashes.
            Select(pipe, Box(doc, new XYZ(4, 100, -1), new XYZ(6, 110, 1)));
            var console = new StringWriter();
            TextWriter previous = Console.Out;
            // Console output is captured for the message and restored in finally, so a throwing
            // Fix cannot leave Console.Out redirected.
            Console.SetOut(console);
            try
            {
                Fix();
            }
            finally
            {
                Console.SetOut(previous);
            }

            Assert.Contains("No clashes found", console.ToString());
            // The very same pipe object must remain as the only pipe, with no fittings added.
            Assert.Same(pipe, Assert.Single(All<Pipe>()));
            Assert.Empty(All<FamilyInstance>());
        }
    }
}
