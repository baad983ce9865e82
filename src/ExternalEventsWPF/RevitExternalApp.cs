/*
 * Adds a ribbon button and holds the state and geometry logic behind a modeless WPF window that
 * reroutes MEP runs around the elements they clash with. Selection-change handlers push live
 * counts to the window. SaveSelMain, RunSeceltionLink, SaveSelClashed and GetFromForm fill the
 * shared WorkData instance with main elements, clashed elements and bypass settings. FixClash then
 * opens one transaction per clashed element and calls FixPipe. FixPipe ray-casts from both ends of
 * that element to find the main element's faces, scans across the main element to find its extent,
 * and replaces the element with a five-segment bypass joined by elbows. ShowModelessWinForm must
 * run before the other methods, because it sets the UIApplication and the window they dereference.
 */
#region Namespaces
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.Windows.Media.Imaging;
using System.IO;
using System.Windows.Interop;
using SysWin = System.Windows;
using SysWinMedia = System.Windows.Media;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Electrical;
#endregion

namespace ExternalEventsWPF
{
    /// <summary>
    /// Registered as the add-in application. OnStartup stores the running instance in thisApp so
    /// that code outside the class can reach the shared state.
    /// </summary>
    public class RevitExternalApp : IExternalApplication
    {
        //Global variables for data access
        private ModelessWPF m_ModelessWPFForm;
        /// <summary>
        /// Set on each ShowModelessWinForm call. The picking and clash-fixing methods read the
        /// active document from it, so it must be set before they run.
        /// </summary>
        public UIApplication m_revit;
        /// <summary>
        /// Shared store for selections and settings. The selection handlers, the save methods,
        /// GetFromForm and FixPipe all read or write it.
        /// </summary>
        public WorkData m_WorkData = new WorkData();
        
        private List<Element> mainElements = new List<Element>();
        public List<ElementId> mainElementsId = new List<ElementId>();
        /// <summary>
        /// Static handle to the instance created for OnStartup.
        /// </summary>
        public static RevitExternalApp thisApp = null;
        /// <summary>
        /// Host version number as a string. It is compared against a fixed list to choose how
        /// selection changes are observed.
        /// </summary>
        private string RevitVersion = "";
        /// <summary>
        /// Created only for versions outside the list. Its SelectionChanged event drives
        /// OnSelectionChanged.
        /// </summary>
        private SelectionChangedWatcher _selectionChangedWatcher;
        IList<Reference> mainelementid = null;
        int linkn = 0;
        bool Linkdoc = false;
        /// <summary>
        /// Loop flag for RunSeceltionLink, set when a pick throws.
        /// </summary>
        bool m_breakselection = false;
        /// <summary>
        /// Last picked reference. It is cleared at the top of each pick pass, so a cancelled pick
        /// leaves it null.
        /// </summary>
        Reference r;

        /// <summary>
        /// Location of this assembly, given to the ribbon button as the file that contains the
        /// command class.
        /// </summary>
        private static string ExecutingAssemblyPath = Assembly.GetExecutingAssembly().Location;
        /// <summary>
        /// Closes the window if it is still visible, then removes the SelectionChanged handler
        /// added in OnStartup for the listed versions. A delegate built for the same instance and
        /// method compares equal to the one added, so RemoveEventHandler can find it.
        /// </summary>
        public Result OnShutdown(UIControlledApplication application)
        {
            if (m_ModelessWPFForm != null)
            {
                if (m_ModelessWPFForm.Visibility == SysWin.Visibility.Visible)
                {
                    m_ModelessWPFForm.Close();
                }
            }
            RevitVersion = application.ControlledApplication.VersionNumber;
            // The same version list as in OnStartup, so only a handler that was actually added is
            // removed.
            if (RevitVersion == "2023" || RevitVersion == "2024" || RevitVersion == "2025" || RevitVersion == "2026")
            {
                var eventInfo = application.GetType().GetEvent("SelectionChanged");
                if (eventInfo != null)
                {
                    var handler = Delegate.CreateDelegate(eventInfo.EventHandlerType, this, "Application_SelectionChanged");
                    eventInfo.RemoveEventHandler(application, handler);
                }
            }
            return Result.Succeeded;
        }
        /// <summary>
        /// Finds or creates the panel, adds the button, and picks one of two ways to observe
        /// selection changes depending on the host version.
        /// </summary>
        public Result OnStartup(UIControlledApplication application)
        {
            m_ModelessWPFForm = null;
            thisApp = this;

            string tabName = "BN MEP tools";
            RibbonPanel ribbonPanel = null;
            // Reuses a panel already named tabName instead of creating a second panel with the
            // same name.
            foreach (RibbonPanel tmpRibbonPanel in application.GetRibbonPanels())
            {
                if (tmpRibbonPanel.Name == tabName)
                {
                    ribbonPanel = tmpRibbonPanel;
                    break;
                }
            }

            if (ribbonPanel == null)
            {
                ribbonPanel = application.CreateRibbonPanel(tabName);
            }

            // The button runs the command class by its full type name from this assembly.
            PushButtonData button1 = new PushButtonData(
                "Button1", "Fix Clash",
                ExecutingAssemblyPath, "ExternalEventsWPF.RevitExternalCommand");
            PushButton pushButton1 = ribbonPanel.AddItem(button1) as PushButton;
            // GetEmbeddedImage returns null on any failure, which leaves the button without that
            // icon.
            pushButton1.LargeImage = GetEmbeddedImage("ExternalEventsWPF.Resources.pipe32x32.png");
            pushButton1.Image = GetEmbeddedImage("ExternalEventsWPF.Resources.pipe16x16.png");
            pushButton1.ToolTip = "Resolve clashes of MEP systems with any elements.";
            pushButton1.LongDescription = "Select main elements in host or linked model (or in both models) and clashed MEP items in host model, go through user interface settings to set up all parameters to fix clashes.";
            ContextualHelp contextHelp = new ContextualHelp(ContextualHelpType.Url, "https://apps.autodesk.com/RVT/en/Detail/HelpDoc?appId=YOUR_APP_ID&appLang=en&os=Win64");
            pushButton1.SetContextualHelp(contextHelp);


            RevitVersion = application.ControlledApplication.VersionNumber;
            // For these versions the event is looked up and bound by name through reflection, so
            // the code holds no compile-time reference to it. Application_SelectionChanged is
            // private, hence the NonPublic flag.
            if (RevitVersion == "2023" || RevitVersion == "2024" || RevitVersion == "2025" || RevitVersion == "2026")
            {
                var eventInfo = application.GetType().GetEvent("SelectionChanged");
                MethodInfo miAppSelectionChanged = this.GetType().GetMethod("Application_SelectionChanged", BindingFlags.Instance | BindingFlags.NonPublic);
                var handler = System.Delegate.CreateDelegate(eventInfo.EventHandlerType, this, miAppSelectionChanged);
                eventInfo.AddEventHandler(application, handler);
            }
            else
            {
                // Subscribe to the SelectionChanged event using SelectionChangedWatcher
                _selectionChangedWatcher = new SelectionChangedWatcher(application);
                // Other versions use the watcher. Its handler reads the selection from the watcher
                // itself rather than from event arguments.
                _selectionChangedWatcher.SelectionChanged += OnSelectionChanged;
            }
            return Result.Succeeded;
        }
        /// <summary>
        /// Handler for the watcher path. While no main elements are saved, the selection count goes
        /// to the main counter; once some are saved, it goes to the clash counter instead. Gray
        /// marks a live, unsaved count, which the save methods later turn black. Only ids are
        /// stored here.
        /// </summary>
        private void OnSelectionChanged(object sender, EventArgs e)
        {

            ICollection<ElementId> selection = _selectionChangedWatcher.Selection;

            if (m_ModelessWPFForm != null && m_WorkData.MainElementsId.Count == 0)
            {
                m_ModelessWPFForm.fixedchangeSelMnum(selection.Count);
                m_ModelessWPFForm.fixedchangeSelMnumColor(new SysWinMedia.SolidColorBrush(SysWinMedia.Colors.Gray));
            }
            if (m_ModelessWPFForm != null && m_WorkData.MainElementsId.Count != 0)
            {
                m_ModelessWPFForm.fixedchangeSelClashnum(selection.Count);
                m_ModelessWPFForm.fixedchangeSelClashnumColor(new SysWinMedia.SolidColorBrush(SysWinMedia.Colors.Gray));

            }
            // The ids are copied into a new list, so MainElementsIdcurr does not share the
            // watcher's collection.
            List<ElementId> Ids = new List<ElementId>();

            foreach (ElementId l in selection)
            {
                Ids.Add(l);
            }
            m_WorkData.MainElementsIdcurr = Ids;
        }

        /// <summary>
        /// Handler for the event path. It follows the same counter rules as OnSelectionChanged, and
        /// it also resolves each id in the event's document, storing the elements in
        /// MainElementscurr in the same order as the ids.
        /// </summary>
        private void Application_SelectionChanged(object sender, Autodesk.Revit.UI.Events.SelectionChangedEventArgs e)
        {
            // Get the active document
            Document document = e.GetDocument();

            // Get the IDs of the selected elements
            ISet<ElementId> selection = e.GetSelectedElements();

            // Do something with the selected elements
            if (m_ModelessWPFForm != null && m_WorkData.MainElementsId.Count == 0)
            {
                m_ModelessWPFForm.fixedchangeSelMnum(selection.Count);
                m_ModelessWPFForm.fixedchangeSelMnumColor(new SysWinMedia.SolidColorBrush(SysWinMedia.Colors.Gray));
            }
            if (m_ModelessWPFForm != null && m_WorkData.MainElementsId.Count != 0)
            {
                m_ModelessWPFForm.fixedchangeSelClashnum(selection.Count);
                m_ModelessWPFForm.fixedchangeSelClashnumColor(new SysWinMedia.SolidColorBrush(SysWinMedia.Colors.Gray));
                
            }
                List<ElementId> Ids = new List<ElementId>();
                List<Element> Els = new List<Element>();


            foreach (ElementId l in selection)
            {
                Ids.Add(l);
                // Elements are resolved in the event's own document, which can differ from the
                // document behind m_revit.
                Element el = document.GetElement(l);
                Els.Add(el);
            }
            m_WorkData.MainElementsIdcurr = Ids;
            m_WorkData.MainElementscurr = Els;
        }



        /// <summary>
        /// Loads an image embedded in this assembly by its manifest resource name. Any failure,
        /// including a missing resource (a null stream makes Create throw), returns null.
        /// </summary>
        static BitmapSource GetEmbeddedImage(String name)
        {
            try
            {

                Assembly a = Assembly.GetExecutingAssembly();
                Stream s = a.GetManifestResourceStream(name);
                return BitmapFrame.Create(s);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Resets the main selection through ClearSelMn and redisplays the host and link counts
        /// WorkData then holds, in gray. The window must already exist.
        /// </summary>
        internal void ClearSelMain()
        {
            m_WorkData.ClearSelMn();
                m_ModelessWPFForm.fixedchangeSelMnum(m_WorkData.Hostel);
                m_ModelessWPFForm.fixedchangeSelLinknum(m_WorkData.Linkel.ToString());
                m_ModelessWPFForm.fixedchangeSelMnumColor(new SysWinMedia.SolidColorBrush(SysWinMedia.Colors.Gray));
        }

        /// <summary>
        /// Commits the current selection through FixSelection and shows how many main ids resulted.
        /// With at least one id, the status prompts for clashed elements and the count turns black;
        /// with none, a message box reports it and the color is left unchanged.
        /// </summary>
        internal void SaveSelMain()
        {
            m_WorkData.FixSelection();
            m_ModelessWPFForm.fixedchangeSelMnum(m_WorkData.MainElementsId.Count);
            if (m_WorkData.MainElementsId.Count > 0)
            {
                m_ModelessWPFForm.setStatus("Select the clashed elements and click the button \"Fix clashes\"");
                m_ModelessWPFForm.fixedchangeSelMnumColor(new SysWinMedia.SolidColorBrush(SysWinMedia.Colors.Black));
            }
            else
            {
                System.Windows.MessageBox.Show("No elements selected");
                }
        }
        /// <summary>
        /// Same pattern as SaveSelMain for the clashed elements, using FixSelectionClashed and
        /// SecondElementsId.
        /// </summary>
        internal void SaveSelClashed()
        {
            m_WorkData.FixSelectionClashed();
            m_ModelessWPFForm.fixedchangeSelClashnum(m_WorkData.SecondElementsId.Count);
            if (m_WorkData.SecondElementsId.Count == 0)
            {
                System.Windows.MessageBox.Show("No elements selected");
            }
            else
            {

                m_ModelessWPFForm.fixedchangeSelClashnumColor(new SysWinMedia.SolidColorBrush(SysWinMedia.Colors.Black));
            }
        }
        /// <summary>
        /// Reads the bypass settings from the window into WorkData, copies them into
        /// Settings1.Default and calls Save. Invalid entries fall back to defaults with an error
        /// dialog, so WorkData always receives an integer offset and an angle from 1 to 90.
        /// </summary>
        internal void GetFromForm()
        {
            int offset = 100;

            // TryParse writes 0 on failure, so the default has to be restored explicitly. Example:
            // "12.5" fails to parse and 100 is used. Any integer that parses is accepted,
            // including zero or negative values.
            bool result = Int32.TryParse(m_ModelessWPFForm.offsetscomboBox.Text, out offset);
            if (!result)
            {
                offset = 100;
                TaskDialog.Show("Error", "The offset value must be an integer, 100 mm applied");
            }

            //angle should not be less 1 degrees and no more 90 degrees.
            int angle = 45;

            bool result2 = Int32.TryParse(m_ModelessWPFForm.anglecomboBox.Text, out angle);
            // Example: "0" and "120" parse but fall outside the range, and "abc" fails to parse;
            // all three give 45.
            if (!(result2 && angle >= 1 && angle <= 90))
            {
                angle = 45;
                TaskDialog.Show("Error", "The angle value must be an integer from 1 to 90 degrees, applied 45 degrees");
            }
            m_WorkData.offset = offset;
            m_WorkData.Angle = angle;

            // .Value throws if a control is in the null state, so these reads expect two-state
            // controls.
            m_WorkData.topDir = m_ModelessWPFForm.topradioButton.IsChecked.Value;
            m_WorkData.bottomDir = m_ModelessWPFForm.bottomradioButton.IsChecked.Value;
            m_WorkData.LeftDir = m_ModelessWPFForm.leftradioButton.IsChecked.Value;
            m_WorkData.RightDir = m_ModelessWPFForm.rightradioButton.IsChecked.Value;
            m_WorkData.Markcopy = m_ModelessWPFForm.markcheckBox.IsChecked.Value;
            m_WorkData.ClearSel = m_ModelessWPFForm.clearcheckBox.IsChecked.Value;
            m_WorkData.Okpressed = true;
            // This text selects the unit conversion in FixPipe. Only "mm" and "in" are converted;
            // any other text leaves the offset at zero there.
            m_WorkData.Units = m_ModelessWPFForm.UnitscomboBox.Text;
            // The same values are copied into Settings1.Default and saved, in the units typed.
            Settings1.Default.Offset = offset.ToString();
            Settings1.Default.Angle = angle.ToString();
            Settings1.Default.isLeft = m_WorkData.LeftDir;
            Settings1.Default.isRight = m_WorkData.RightDir;
            Settings1.Default.isTop = m_WorkData.topDir;
            Settings1.Default.isBot = m_WorkData.bottomDir;
            Settings1.Default.isMarkCopy = m_WorkData.Markcopy;
            Settings1.Default.isClearSel = m_WorkData.ClearSel;
            Settings1.Default.Unit = m_WorkData.Units;
            Settings1.Default.Save(); // Don't forget to save.

        }
        /// <summary>
        /// Stores uiapp and shows the window. A new window, with its own ExternalEvent and handler,
        /// is created when none exists or the previous one has been closed; an open window is left
        /// as it is.
        /// </summary>
        public void ShowModelessWinForm(UIApplication uiapp)
        {
            m_revit = uiapp;

            // PresentationSource.FromVisual returns null for a window that has been closed, which
            // is how a closed window is detected here.
            if ((m_ModelessWPFForm == null) || (System.Windows.PresentationSource.FromVisual(m_ModelessWPFForm) == null))
            {
                // This is the project's own EventHandler class, constructed with no arguments, not
                // the System delegate. It goes into the external event and into the window.
                EventHandler handler = new EventHandler();
                ExternalEvent exEvent = ExternalEvent.Create(handler);
                m_ModelessWPFForm = new ModelessWPF(exEvent, handler);
                m_ModelessWPFForm.Show();
            }

        }
        /// <summary>
        /// Repeatedly asks the user to pick elements in linked models until a pick throws, as it
        /// does when the user presses ESC. Each new pick appends to three parallel WorkData lists:
        /// the element, the link instance id and the linked element id. MainElementsId therefore
        /// gets the instance id once per picked element, while Mainelids holds the ids that later
        /// ray hits are matched against.
        /// </summary>
        internal void RunSeceltionLink()
        {
 
            // Counts only the additions made by this call. Mainlinkn is set from it, while Linkel
            // accumulates across calls.
            int lkn = 0;

            m_breakselection = false;
            while (!m_breakselection)
            {
                r = null;
                Document mdoc = null;
                mainelementid = null;
                try
                {
                    m_ModelessWPFForm.setStatus("Select main elements in linked model and press ESC");
                    // The picker accepts elements inside linked models only.
                    r = m_revit.ActiveUIDocument.Selection.PickObject(Autodesk.Revit.UI.Selection.ObjectType.LinkedElement, "Select main elements in linked model and press ESC");
                }
                catch 
                {
                    // Any exception ends the loop. r stays null, so this last pass adds nothing.
                    m_breakselection = true;
                }
              
                    if (r != null)
                    {
                        // The reference's ElementId is the link instance in the host;
                        // LinkedElementId addresses the element inside that link's document.
                        RevitLinkInstance e = m_revit.ActiveUIDocument.Document.GetElement(r.ElementId) as RevitLinkInstance;
                        mdoc = e.GetLinkDocument();
                        Element  el = mdoc.GetElement(r.LinkedElementId);  
                        // Duplicates by UniqueId are skipped, so picking the same element twice
                        // adds it once. Mainlinkn is still refreshed.
                        if (!CheckDubl(m_WorkData.MainElements, el))
                        {
                            m_WorkData.MainElements.Add(el);
                            m_WorkData.MainElementsId.Add(e.Id);
                            m_WorkData.Mainelids.Add(r.LinkedElementId);
                            m_WorkData.Linkel += 1;
                            lkn++;
                        }
                        m_WorkData.Mainlinkn = lkn.ToString();

                    }
                    // Runs on every pass, including the final cancelled one, so the counter shows
                    // the total once the loop ends.
                    m_revit.ActiveUIDocument.RefreshActiveView();
                    Linkdoc = false;
                    m_ModelessWPFForm.fixedchangeSelLinknum(m_WorkData.Linkel.ToString());
            }
            // The status reflects all main ids, including host ones saved earlier, not only those
            // from this call.
            if (m_WorkData.MainElementsId.Count > 0)
            {
                m_ModelessWPFForm.setStatus("Select the clashed elements and click the button \"Fix clashes\"");
            }
            else
            {
                m_ModelessWPFForm.setStatus("Select the main elements and click the button \"Save selection\", or run a selection of linked elements.");
            }
            // A missing license replaces whichever status was just set.
            if (m_ModelessWPFForm.licValid == false)
            {
                m_ModelessWPFForm.setStatus("No active license. Request a trial or activate a key.");
            }
        }

        /// <summary>
        /// Returns true if any element in els has the same UniqueId as el. It scans the whole list,
        /// and an empty list gives false.
        /// </summary>
        private bool CheckDubl(List<Element> els, Element el)
        {
            bool result = false;
            foreach (Element e1 in els)
            {
                if (e1.UniqueId == el.UniqueId)
                    result=true;
            }
            return result;
        }

        /// <summary>
        /// Each clashed run gets its own transaction. When FixPipe throws, the transaction is rolled
        /// back, dropping whatever was created before the exception, and the dialog is shown.
        /// </summary>
        internal void FixClash()
        {
            // Every clashed element is handled independently, so one failure does not stop the
            // rest. An id whose element no longer exists gives a null SecondElement, which throws
            // inside FixPipe and is rolled back.
            foreach (ElementId el in m_WorkData.SecondElementsId)
            {
                using (Transaction ts = new Transaction(m_revit.ActiveUIDocument.Document))
                {
                    ts.Start("Fix MEP elements");
                    try
                    {
                        Element SecondElement = m_revit.ActiveUIDocument.Document.GetElement(el);
                        FixPipe(m_revit.ActiveUIDocument.Document, m_WorkData.MainElementsId,
                            m_WorkData.MainElements, SecondElement,
                            m_WorkData.offset, m_WorkData.topDir, m_WorkData.bottomDir, m_WorkData.directDir,
                            m_WorkData.angleDir, m_WorkData.LeftDir, m_WorkData.RightDir, m_WorkData.Angle,
                            m_WorkData.Mainelids);
                        // FixPipe can also show its own dialog and return without throwing. The
                        // transaction then commits, and on those paths nothing has been created
                        // yet.
                        ts.Commit();
                    }
                    catch
                    {
                        ts.RollBack();
                        TaskDialog.Show("Error", "Something goes wrong");
                    }
                }
            }
            // After all runs, the clash counter is reset to zero and gray whatever the outcome;
            // with ClearSel set, the main selection is cleared too.
            m_ModelessWPFForm.fixedchangeSelClashnum(0);
            m_ModelessWPFForm.fixedchangeSelClashnumColor(new SysWinMedia.SolidColorBrush(SysWinMedia.Colors.Gray));

            if (m_WorkData.ClearSel)
            {
                ClearSelMain();
            }
        }
        /// <summary>
        /// Replaces one straight MEP curve that passes through a main element with a bypass made of
        /// five segments: a stub from start to ssmain, a riser from ssmain to ssn, a run from ssn
        /// to een, a riser back from een to eemain, and a stub from eemain to end, with elbows at
        /// the four corners. Pipes, ducts, cable trays and conduits are rebuilt; any other type
        /// gets an error dialog after the geometry has been computed. The original is deleted last.
        /// </summary>
        public void FixPipe(Document doc, List<ElementId> mainElementsId, List<Element> mainElements, Element secondElem, int offset, bool top, bool bottom, bool direct, bool angle
            , bool left, bool right, int anglev, List<ElementId> mainelids)
        {
            // The incoming angle flag is replaced: 90 degrees means straight risers, and any other
            // value tilts them to anglev from the axis.
            if (anglev == 90)
                angle = false;
            else angle = true;

            FilteredElementCollector collector1 = new FilteredElementCollector(doc); 
            // Ray casting needs a 3D view. A non-3D active view is replaced by the first
            // non-template 3D view, and First throws if there is none.
            View3D view = doc.ActiveView as View3D;
            if (view == null)
            {
                view = collector1.OfClass(typeof(View3D)).Cast<View3D>().First(v3 => !v3.IsTemplate);
            }

            double unitoffset = 0;
           

            if (m_WorkData.Units == "mm")
            {
                // The offset is typed in the unit chosen on the form and converted to internal
                // feet. Example: 100 with "mm" becomes about 0.328 ft.
                unitoffset = UnitUtils.ConvertToInternalUnits(Convert.ToDouble(offset),  UnitTypeId.Millimeters);
            }

            if (m_WorkData.Units == "in")
            {
                unitoffset = UnitUtils.ConvertToInternalUnits(Convert.ToDouble(offset),  UnitTypeId.Inches);
            }
            
            double height = 0;
            double width = 0;
            // Types are matched exactly. height and width hold half the outer size, so they
            // measure from the axis to the surface; types not listed keep 0.
            if (secondElem.GetType().Equals(typeof(Pipe)))
            {
                height = secondElem.get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER).AsDouble()/2  ;
                width = height;
            }
            else if (secondElem.GetType().Equals(typeof(Duct)))
            {
                // Rectangular ducts have height and width. For a round duct, get_Parameter returns
                // null, the call throws, and the diameter is used for both.
                try
                {
                    height = secondElem.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM).AsDouble()/2;
                    width = secondElem.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM).AsDouble() / 2;
                }
                catch
                {
                    height = secondElem.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM).AsDouble() / 2;
                    width = height;
                }

            }
            else if (secondElem.GetType().Equals(typeof(CableTray)))
            {
                height = secondElem.get_Parameter(BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM).AsDouble()/2;
                width = secondElem.get_Parameter(BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM).AsDouble() / 2;
            }
            else if (secondElem.GetType().Equals(typeof(Conduit)))
            {
                height = secondElem.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM).AsDouble()/2;
                width = height;
            }
            //Coords of borders of second element
            LocationCurve lc = (LocationCurve)secondElem.Location;
            // The cast throws for elements without a straight location line, which sends the run
            // into FixClash's rollback.
            Line line1 = (Line)lc.Curve;

            XYZ start = line1.GetEndPoint(0);
            XYZ end = line1.GetEndPoint(1);


            // Unit direction from start to end. Rays toward the main element are cast along it
            // from start and against it from end.
            XYZ rayd = (end - start).Normalize();
            // Rays report only the main element ids. With FindReferencesInRevitLinks set, hits
            // inside linked models are returned too, and getLinkRef then filters them by
            // mainelids.
            ReferenceIntersector refI = new ReferenceIntersector(mainElementsId, FindReferenceTarget.Element, view);
            refI.FindReferencesInRevitLinks = true;
            Boolean zdirection = true; 
            // A left or right bypass switches GetIntersectPoint's last-resort search from vertical
            // to sideways.
            if (left | right) { zdirection = false; }
            XYZ startmain = GetIntersectPoint(refI, start, rayd, height, width, mainelids, unitoffset,zdirection);
            XYZ endmain = GetIntersectPoint(refI, end, -rayd, height, width, mainelids, unitoffset,zdirection);

            // Both faces are needed. If either end finds no hit, nothing is created.
            if (startmain == null | endmain == null)
            {
                TaskDialog.Show("Error", "No clashes found");
            }
            else
            {
                // Distances along the axis from each end to the nearest face of the main element.
                double ds = start.DistanceTo(startmain);
                double ed = end.DistanceTo(endmain);

                double vertoffset = 0;
                double offsets = 0;
                double offsete = 0;

                XYZ ssmain = null;
                XYZ eemain = null;

                XYZ ssn = null;
                XYZ een = null;

                double vs = 0;
                XYZ vor= null;

                #region Top and bottom
                // This branch reads the WorkData flags rather than the top and bottom arguments;
                // FixClash passes the same values for both.
                if (m_WorkData.topDir | m_WorkData.bottomDir)
                {
                    //Find up vector
                    XYZ basisz = XYZ.BasisZ;
                    // side is horizontal and perpendicular to the axis, and up is perpendicular to
                    // both, flipped to point upward. Example: axis (1,0,0) gives side (0,1,0) and
                    // up (0,0,1).
                    XYZ side = -rayd.CrossProduct(basisz);
                    XYZ up = rayd.CrossProduct(side);
                    
                    if (up.Z < 0)
                    {
                        up = -up;
                    }
                    vor = up.Normalize();

                    // Find max and min
                    //Main point up
                    XYZ pointmain;
                    // First probe: does the ray from start itself hit the main element?
                    ReferenceWithContext up1 = getLinkRef(mainelids, refI, start, rayd);

                    if (up1 == null)
                    {
                        // If not, offsets along up are probed with alternating sign in 5 mm steps:
                        // -5, +10, -10, +15 mm and so on. The search gives up beyond 5000 mm.
                        double searchstep = UnitUtils.ConvertToInternalUnits(5, UnitTypeId.Millimeters);
                        vertoffset = searchstep;
                        while (up1 == null)
                        {
                            if (vertoffset > 0) { vertoffset = -vertoffset; }
                            else
                            { vertoffset = Math.Abs(vertoffset) + searchstep; }
                            if (vertoffset > UnitUtils.ConvertToInternalUnits(5000, UnitTypeId.Millimeters))
                            {
                                TaskDialog.Show("Error", "No clashes found. If you have used plan or section view, please try to do it in 3D view");
                                return;
                            }
                            XYZ vector = up.Normalize() * vertoffset;
                            Transform translation = Transform.CreateTranslation(vector);
                            pointmain = translation.OfPoint(start);

                            up1 = getLinkRef(mainelids, refI, pointmain, rayd);
                        }
                    }
                    // up1min keeps the hit so that the downward scan starts from the same offset
                    // as the upward one.
                    ReferenceWithContext up1min = up1;

                    offsets = vertoffset;
                    offsete = vertoffset;

                    // Both scans step 5 mm from the found offset until the ray misses. offsets
                    // ends as the first offset above the main element and offsete as the first
                    // below, measured at start. Each scan stops after 10000 steps, 50 m, with a
                    // dialog.
                    double rozn = UnitUtils.ConvertToInternalUnits(5, UnitTypeId.Millimeters);
                    //Max up
                    int upmax = 0;
                    while (up1 != null)
                    {
                        offsets = offsets + rozn;
                        XYZ vector = up.Normalize() * offsets;
                        Transform translation = Transform.CreateTranslation(vector);
                        pointmain = translation.OfPoint(start);
                      
                        up1 = getLinkRef(mainelids, refI, pointmain, rayd);
                        upmax++;
                        if (upmax > 10000)
                        {
                            TaskDialog.Show("Error", "Main element very high, top end not found");
                            break;
                        }
                    }

                    //Max down
                    int downmax = 0;
                    while (up1min != null)
                    {
                        offsete = offsete - rozn;
                        XYZ vector = up.Normalize() * offsete;
                        Transform translation = Transform.CreateTranslation(vector);
                        pointmain = translation.OfPoint(start);
                        up1min = getLinkRef(mainelids, refI, pointmain, rayd);
                        downmax++;
                        if (downmax > 10000)
                        {
                            TaskDialog.Show("Error", "Main element very dept, bottom end not found");
                            break;
                        }
                    }

                    // Height of the run above the axis, clearing the top by the half height plus
                    // the user offset. Example: top found at 305 mm, half height 50 mm and offset
                    // 100 mm give vs = 455 mm; for bottom, offsete = -205 mm gives vs = -355 mm.
                    vs = offsets + height + unitoffset;

                    if (bottom)
                    {
                        vs = offsete - height - unitoffset;
                    }

                    double offsetdiffs = unitoffset + height;
                    //пересчет разности точек
                    double wordpersents = (ds - offsetdiffs) / ds;
                    double wordpersente = (ed - offsetdiffs) / ed;

                    // ssmain and eemain stop offsetdiffs short of each face, along the axis.
                    // Example: ds = 2000 mm and offsetdiffs = 150 mm give 0.925, so ssmain lies
                    // 1850 mm from start. If ds is smaller than offsetdiffs, the fraction is
                    // negative and the point lies beyond start.
                    ssmain = MiddlePoint(start, startmain, wordpersents);
                    eemain = MiddlePoint(end, endmain, wordpersente);

                    XYZ vectors = up.Normalize() * vs;
                    Transform translations = Transform.CreateTranslation(vectors);

                    // ssn and een are the corners of the displaced run, vs away from ssmain and
                    // eemain along up.
                    ssn = translations.OfPoint(ssmain);
                    een = translations.OfPoint(eemain);

                    // For tilted risers, ssmain and eemain are pulled back toward the ends by a =
                    // vs / tan(anglev) while ssn and een stay put, so each riser meets the axis at
                    // anglev. Example: vs = 455 mm gives a pull-back of 455 mm at 45 degrees and
                    // about 788 mm at 30 degrees.
                    if (angle)
                    {
                          
                        double a = vs / Math.Tan( (anglev * Math.PI / 180.0));

                        vectors = up.Normalize() * vs;
                        translations = Transform.CreateTranslation(vectors);

                         double ss = start.DistanceTo(ssmain);
                         double ee = end.DistanceTo(eemain);
                         double prs = (ss- Math.Abs(a)) / ss;
                         double pre = (ee-Math.Abs(a)) / ee;
                          ssmain = MiddlePoint(start, ssmain, prs);
                          eemain = MiddlePoint(end, eemain, pre);

                    }
                }

                #endregion

                #region Left and right
                // This branch uses the arguments. When both this branch and the top/bottom branch
                // run, these results replace the earlier ones.
                if (left | right)
                {
 
                    XYZ leftright=null;
                    ReferenceWithContext sleftend = getLinkRef(mainelids, refI, start, rayd);
                    double rozn1 = UnitUtils.ConvertToInternalUnits(1, UnitTypeId.Millimeters);
                    XYZ vectordir = (end - start);
                    XYZ vectordirnorm = vectordir.Normalize();
                    XYZ basisz = XYZ.BasisZ;
                    // product is horizontal and perpendicular to the axis; for axis (1,0,0) it is
                    // (0,-1,0). left builds on its positive side and right on its negative side.
                    XYZ product = vectordirnorm.CrossProduct(basisz);
                    if (sleftend == null)
                    {
                        XYZ vector = product;
                        // Side probes step 50 mm and alternate: +50, -50, +100, -100 mm and so on,
                        // up to 5000 mm.
                        double rozn = UnitUtils.ConvertToInternalUnits(50, UnitTypeId.Millimeters);
                        vertoffset = 0;
                        while (sleftend == null)
                        {
                            if (vertoffset > 0) { vertoffset = -vertoffset; }
                            else
                            { vertoffset = Math.Abs(vertoffset) + rozn; }
                            if (vertoffset > UnitUtils.ConvertToInternalUnits(5000, UnitTypeId.Millimeters))
                            {
                                TaskDialog.Show("Error", "No clashes found");
                                return;
                            }
                            vector = product.Normalize() * vertoffset;
                            Transform translation = Transform.CreateTranslation(vector);
                            leftright = translation.OfPoint(start);

                            sleftend = getLinkRef(mainelids, refI, leftright, rayd);
                        }
                    }

                    // Extent scans start from the offset where the hit was found, 0 if the direct
                    // ray hit, and step 1 mm each way. Each stops after 10000 steps, 10 m.
                    offsets = vertoffset;
                    offsete = vertoffset;

                    ReferenceWithContext sleftstart = sleftend;

                    //Max left
                    int upmax = 0;
                    while (sleftend != null)
                    {
                        offsets = offsets + rozn1;
                        XYZ vector = product.Normalize() * offsets;
                        Transform translation = Transform.CreateTranslation(vector);
                        leftright = translation.OfPoint(start);

                        sleftend = getLinkRef(mainelids, refI, leftright, rayd);
                        upmax++;
                        if (upmax > 10000)
                        {
                            TaskDialog.Show("Error", "Main element very long, one of ends not found");
                            break;
                        }
                    }

                    //Max right
                    int downmax = 0;
                    while (sleftstart != null)
                    {
                        offsete = offsete - rozn1;
                        XYZ vector = product.Normalize() * offsete;
                        Transform translation = Transform.CreateTranslation(vector);
                        leftright = translation.OfPoint(start);
                        sleftstart = getLinkRef(mainelids, refI, leftright, rayd);
                        downmax++;
                        if (downmax > 10000)
                        {
                            TaskDialog.Show("Error", "Main element very long, one of ends not found");
                            break;
                        }
                    }

                    // Same clearance rule as top/bottom but with half width. Example: far side at
                    // 401 mm, half width 100 mm and offset 50 mm give vs = 551 mm.
                    vs = offsets + unitoffset + width;
                    double offsetdiffs = unitoffset + width;
                    //пересчет разности точек
                    double wordpersents = (ds - offsetdiffs) / ds;
                    double wordpersente = (ed - offsetdiffs) / ed;

                    ssmain = MiddlePoint(start, startmain, wordpersents);                    
                    eemain = MiddlePoint(end, endmain, wordpersente);

                    if (right)
                    {
                        vs = offsete - unitoffset - width;
                    }

                    XYZ vectors = product.Normalize() * vs;
                    Transform translations = Transform.CreateTranslation(vectors);

                    ssn = translations.OfPoint(ssmain);
                    een = translations.OfPoint(eemain);

                    // ssmain and eemain are pulled back exactly as in the top/bottom branch, by vs
                    // / tan(anglev).
                    if (angle)
                    {
                        XYZ leftm;
                        if (left)
                        {
                          leftm =  product.Normalize() * (offsets + unitoffset + width);
                        }
                        else
                        {
                            leftm = product.Normalize() * (offsete - unitoffset - width);
                        }
                        double a = (vs) / Math.Tan((anglev * Math.PI / 180.0));

                        translations = Transform.CreateTranslation(leftm);

                        double ss = start.DistanceTo(ssmain);
                        double ee = end.DistanceTo(eemain);
                        double prs = (ss - Math.Abs(a)) / ss;
                        double pre = (ee - Math.Abs(a)) / ee;
                        ssmain = MiddlePoint(start, ssmain, prs);
                        eemain = MiddlePoint(end, eemain, pre);

                    }

                }
                #endregion

                // Collects each created segment and elbow so that insulation or lining can be
                // added to every one.
                List<ElementId> added = new List<ElementId>();

                if (secondElem.GetType().Equals(typeof(Pipe)))
                {
                    Pipe secondpipe = secondElem as Pipe;
                    // The system type comes from the pipe's MEP system and is used for point-based
                    // creation.
                    ElementId pipemap = (secondpipe).MEPSystem.GetTypeId();
                    ElementId pipetype = (secondpipe).PipeType.Id;
                    ElementId piperlevel = secondpipe.get_Parameter(BuiltInParameter.RBS_START_LEVEL_PARAM).AsElementId();


                    // Neighbour connectors at each end. When one exists, the stub is created from
                    // that connector so it attaches to the neighbour; otherwise it is created from
                    // the end point.
                    Connector con1 = FindConnectedTo(secondpipe, line1.GetEndPoint(0));
                    Connector con2 = FindConnectedTo(secondpipe, line1.GetEndPoint(1));
                    
                    Pipe ssc1= null;
                    if (con1 != null)
                    {
                        ssc1 = Pipe.Create(doc, pipetype, piperlevel, con1, ssmain);
                    }
                    else
                    {
                        ssc1 = Pipe.Create(doc, pipemap, pipetype, piperlevel, start, ssmain);
                    }
                    CopyParameters(secondElem, ssc1, m_WorkData.Markcopy);
                    Pipe eec1 = null;
                    if (con2 != null)
                    {
                        eec1 = Pipe.Create(doc, pipetype, piperlevel, con2, eemain);
                    }
                    else
                    {
                        eec1 = Pipe.Create(doc, pipemap, pipetype, piperlevel, eemain, end);
                    }
                    CopyParameters(secondElem, eec1, m_WorkData.Markcopy);
                    // Consecutive segments share their corner points, so FindConnector can later
                    // match connectors by position.
                    Pipe s2s = Pipe.Create(doc, pipemap, pipetype, piperlevel, ssmain, ssn);
                    Pipe s2e = Pipe.Create(doc, pipemap, pipetype, piperlevel, ssn, een);
                    Pipe e2e = Pipe.Create(doc, pipemap, pipetype, piperlevel, een, eemain);
                    CopyParameters(secondElem, s2s, m_WorkData.Markcopy);
                    CopyParameters(secondElem, s2e, m_WorkData.Markcopy);
                    CopyParameters(secondElem, e2e, m_WorkData.Markcopy);

                    added.Add(ssc1.Id);
                    added.Add(eec1.Id);
                    added.Add(s2s.Id);
                    added.Add(s2e.Id);
                    added.Add(e2e.Id);

                    // Elbows are matched by connector position. Any failure, such as a null
                    // connector or an unsupported angle, leaves the remaining joints open and the
                    // segments unjoined, and the user is told so.
                    try
                    {

     
                    Connector ssc1c = FindConnector(ssc1, ssmain);
                    Connector s2sc = FindConnector(s2s, ssmain);

                    // Each elbow joins the two connectors meeting at one corner, in the order
                    // ssmain, ssn, een, eemain.
                    FamilyInstance fi = doc.Create.NewElbowFitting(ssc1c, s2sc);
                    added.Add(fi.Id);

                    ssc1c = FindConnector(s2s, ssn);
                    Connector s2ec = FindConnector(s2e, ssn);
                     fi = doc.Create.NewElbowFitting(ssc1c, s2ec);
                    added.Add(fi.Id);

                    ssc1c = FindConnector(s2e, een);
                    Connector e2ec = FindConnector(e2e, een);
                    fi = doc.Create.NewElbowFitting(ssc1c, e2ec);
                    added.Add(fi.Id);

                    ssc1c = FindConnector(e2e, eemain);
                    Connector eec1c = FindConnector(eec1, eemain);
                    fi = doc.Create.NewElbowFitting(ssc1c, eec1c);
                    added.Add(fi.Id);
                    }catch{ TaskDialog.Show("Error", "Elbows could not be created, the bypass is not connected"); }
                    // When the original is insulated, its insulation type and thickness are
                    // applied to every id in added, elbows included.
                    if (secondpipe.get_Parameter(BuiltInParameter.RBS_REFERENCE_INSULATION_TYPE).HasValue)
                    {                       

                        PipeInsulation ins = GetPipeInslationFromPipe(secondpipe);
                        ElementId insid = ins.GetTypeId();
                        double th = secondpipe.get_Parameter(BuiltInParameter.RBS_REFERENCE_INSULATION_THICKNESS).AsDouble();
                        
                         foreach (ElementId id in added)
                        {                        
                            PipeInsulation ins2 = PipeInsulation.Create(doc, id, insid, th);
                         }
                        
                    }
                    // Deletion comes last, so the original's connectors and parameters were still
                    // available above.
                    ICollection<ElementId> dl = doc.Delete(secondElem.Id);
                       



                }
                else if (secondElem.GetType().Equals(typeof(Duct)))
                {
                    Duct secondduct = secondElem as Duct;
                    // Same flow as the pipe case, using the duct system and duct type.
                    ElementId pipemap = (secondduct).MEPSystem.GetTypeId();
                    ElementId pipetype = (secondduct).DuctType.Id;
                    ElementId piperlevel = secondduct.get_Parameter(BuiltInParameter.RBS_START_LEVEL_PARAM).AsElementId();

                    Connector con1 = DuctFindConnectedTo(secondduct, line1.GetEndPoint(0));
                    Connector con2 = DuctFindConnectedTo(secondduct, line1.GetEndPoint(1));

                    Duct ssc1 = null;
                    if (con1 != null)
                    {
                        ssc1 = Duct.Create(doc, pipetype, piperlevel, con1, ssmain);
                    }
                    else
                    {
                        ssc1 = Duct.Create(doc, pipemap, pipetype, piperlevel, start, ssmain);
                    }
                    CopyParameters(secondElem, ssc1, m_WorkData.Markcopy);
                    Duct eec1 = null;
                    if (con2 != null)
                    {
                        eec1 = Duct.Create(doc, pipetype, piperlevel, con2, eemain);
                    }
                    else
                    {
                        eec1 = Duct.Create(doc, pipemap, pipetype, piperlevel, eemain, end);
                    }
                    CopyParameters(secondElem, eec1, m_WorkData.Markcopy);

                    Duct s2s = Duct.Create(doc, pipemap, pipetype, piperlevel, ssmain, ssn);
                    //angle direction

                    if (direct && (top|bottom) && vor.Z == 1)
                    {
                        double ang = rayd.AngleOnPlaneTo(new XYZ(0, 1, 0), new XYZ(0, 0, 1));
                        if (top) ang = -ang;
                        Line axis = Line.CreateBound(ssmain, ssn);
                        s2s.Location.Rotate(axis, ang);
                    }

                    Duct s2e = Duct.Create(doc, pipemap, pipetype, piperlevel, ssn, een);
                    // e2e runs from eemain to een, the reverse of the pipe case. Connectors are
                    // matched by position, so the elbows are unaffected.
                    Duct e2e = Duct.Create(doc, pipemap, pipetype, piperlevel, eemain, een);
                    if (direct && (top|bottom) && vor.Z == 1)
                    {
                        double ang = rayd.AngleOnPlaneTo(new XYZ(0, 1, 0), new XYZ(0, 0, 1));
                        if (top) ang = -ang;
                        Line axis = Line.CreateBound(eemain, een);
                        e2e.Location.Rotate(axis, ang);
                    }
                    added.Add(ssc1.Id);
                    added.Add(eec1.Id);
                    added.Add(s2s.Id);
                    added.Add(s2e.Id);
                    added.Add(e2e.Id);

                    CopyParameters(secondElem, s2s, m_WorkData.Markcopy);
                    CopyParameters(secondElem, s2e, m_WorkData.Markcopy);
                    CopyParameters(secondElem, e2e, m_WorkData.Markcopy);
                    try
                    {

                        Connector ssc1c = DuctFindConnector(ssc1, ssmain);
                        Connector s2sc = DuctFindConnector(s2s, ssmain);

                        FamilyInstance fi = doc.Create.NewElbowFitting(ssc1c, s2sc);
                        added.Add(fi.Id);

                        ssc1c = DuctFindConnector(s2s, ssn);
                        Connector s2ec = DuctFindConnector(s2e, ssn);
                        fi = doc.Create.NewElbowFitting(ssc1c, s2ec);
                        added.Add(fi.Id);

                        ssc1c = DuctFindConnector(s2e, een);
                        Connector e2ec = DuctFindConnector(e2e, een);
                        fi = doc.Create.NewElbowFitting(ssc1c, e2ec);
                        added.Add(fi.Id);

                        ssc1c = DuctFindConnector(e2e, eemain);
                        Connector eec1c = DuctFindConnector(eec1, eemain);
                        fi = doc.Create.NewElbowFitting(ssc1c, eec1c);
                        added.Add(fi.Id);
                    }
                    catch { TaskDialog.Show("Error", "Elbows could not be created, the bypass is not connected"); }

                    // Insulation and lining are copied separately, each onto every id in added.
                    if (secondduct.get_Parameter(BuiltInParameter.RBS_REFERENCE_INSULATION_TYPE).HasValue)
                    {
                        DuctInsulation ins = GetDuctInslationFromDuct(secondduct);
                        ElementId insid = ins.GetTypeId();
                        double th = secondduct.get_Parameter(BuiltInParameter.RBS_REFERENCE_INSULATION_THICKNESS).AsDouble();

                        foreach (ElementId id in added)
                        {
                            DuctInsulation ins2 = DuctInsulation.Create(doc, id, insid, th);
                        }

                    }
                    if (secondduct.get_Parameter(BuiltInParameter.RBS_REFERENCE_LINING_TYPE).HasValue)
                    {
                        DuctLining ins = GetDuctLiningFromDuct(secondduct);
                        ElementId insid = ins.GetTypeId();
                        double th = secondduct.get_Parameter(BuiltInParameter.RBS_REFERENCE_LINING_THICKNESS).AsDouble();

                        foreach (ElementId id in added)
                        {
                            DuctLining ins2 = DuctLining.Create(doc, id, insid, th);
                        }

                    }
                    ICollection<ElementId> dl = doc.Delete(secondElem.Id);
                }
                else if (secondElem.GetType().Equals(typeof(CableTray)))
                {
                    CableTray secondpipe = secondElem as CableTray;
                    // The tray's own type id is used for creation; there is no system type.
                    ElementId pipemap = (secondpipe).GetTypeId();
                    ElementId piperlevel = secondpipe.get_Parameter(BuiltInParameter.RBS_START_LEVEL_PARAM).AsElementId();

                    // Trays are always created from points. Neighbours found here are joined
                    // afterwards to the new stubs at the old end points.
                    Connector con1 = TrayFindConnectedTo(secondpipe, line1.GetEndPoint(0));
                    Connector con2 = TrayFindConnectedTo(secondpipe, line1.GetEndPoint(1));

                    CableTray ssc1 = null;
                    // Both stubs are created from points. Tray elbows are not collected in added,
                    // and trays get no insulation.
                    ssc1 = CableTray.Create(doc, pipemap, start, ssmain, piperlevel);
                    CopyParameters(secondElem, ssc1, m_WorkData.Markcopy);
                    CableTray eec1 = null;
                    eec1 = CableTray.Create(doc, pipemap, eemain, end, piperlevel);
                    CopyParameters(secondElem, eec1, m_WorkData.Markcopy);

                    CableTray s2s = CableTray.Create(doc, pipemap, ssmain, ssn, piperlevel);
                    //angle direction
                    CableTray s2e, e2e;
                    if (direct && (top|bottom) && vor.Z == 1)
                    {
                        double ang = rayd.AngleOnPlaneTo(new XYZ(0, 1, 0), new XYZ(0, 0, 1));
                        if (top) ang = -ang;
                        Line axis = Line.CreateBound(ssmain, ssn);
                        s2s.Location.Rotate(axis, ang);
                    }
                    s2e = CableTray.Create(doc, pipemap, ssn, een, piperlevel);
                    e2e = CableTray.Create(doc, pipemap, eemain, een, piperlevel);
                    if (direct && (top|bottom) && vor.Z == 1)
                    {
                        double ang = rayd.AngleOnPlaneTo(new XYZ(0, 1, 0), new XYZ(0, 0, 1));
                        if (top) ang = -ang;
                        Line axis = Line.CreateBound(eemain, een);
                        e2e.Location.Rotate(axis, ang);
                    }

                    CopyParameters(secondElem, s2s, m_WorkData.Markcopy);
                    CopyParameters(secondElem, s2e, m_WorkData.Markcopy);
                    CopyParameters(secondElem, e2e, m_WorkData.Markcopy);

                    Connector ssc1c = TrayFindConnector(ssc1, ssmain);
                    Connector s2sc = TrayFindConnector(s2s, ssmain);
                    try
                   {
                    FamilyInstance fi = doc.Create.NewElbowFitting(ssc1c, s2sc);


                    ssc1c = TrayFindConnector(s2s, ssn);
                    s2sc = TrayFindConnector(s2e, ssn);
                    fi = doc.Create.NewElbowFitting(ssc1c, s2sc);


                    ssc1c = TrayFindConnector(s2e, een);
                    s2sc = TrayFindConnector(e2e, een);
                    fi = doc.Create.NewElbowFitting(ssc1c, s2sc);


                    ssc1c = TrayFindConnector(e2e, eemain);
                    s2sc = TrayFindConnector(eec1, eemain);
                    fi = doc.Create.NewElbowFitting(ssc1c, s2sc);

                    // The neighbour joins sit inside the same try as the elbows, so an elbow
                    // failure also leaves the ends unjoined.
                    if (con1 != null)
                    {
                        s2sc = TrayFindConnector(ssc1, start);
                        con1.ConnectTo(s2sc);
                    }

                    if (con2 != null)
                    {
                        ssc1c = TrayFindConnector(eec1, end);
                        ssc1c.ConnectTo(con2);
                    }
                    }catch{ TaskDialog.Show("Error", "Elbows could not be created, the bypass is not connected"); }

                    ICollection<ElementId> dl = doc.Delete(secondElem.Id);
                }
                else if (secondElem.GetType().Equals(typeof(Conduit)))
                {
                    Conduit secondpipe = secondElem as Conduit;
                    ElementId pipemap = (secondpipe).GetTypeId();

                    ElementId piperlevel = secondpipe.get_Parameter(BuiltInParameter.RBS_START_LEVEL_PARAM).AsElementId();


                    // Neighbouring connectors are looked up. Both branches below create the stubs
                    // from points, and a stub whose end has a neighbour is joined to it.
                    Connector con1 = CondFindConnectedTo(secondpipe, line1.GetEndPoint(0));
                    Connector con2 = CondFindConnectedTo(secondpipe, line1.GetEndPoint(1));

                    Conduit ssc1 = null;
                    if (con1 != null)
                    {
                        // After creation from points, the stub's connector at start is joined to
                        // the neighbour.
                        ssc1 = Conduit.Create(doc, pipemap, start, ssmain, piperlevel);
                        CondFindConnector(ssc1, start).ConnectTo(con1);
                    }
                    else
                    {
                        ssc1 = Conduit.Create(doc, pipemap,start, ssmain, piperlevel);
                    }
                    CopyParameters(secondElem, ssc1, m_WorkData.Markcopy);
                    Conduit eec1 = null;
                    if (con2 != null)
                    {
                        // eec1 runs from end to eemain, the reverse of the pipe stub; its
                        // connector at end is joined to the neighbour.
                        eec1 = Conduit.Create(doc, pipemap, end, eemain, piperlevel);
                        CondFindConnector(eec1, end).ConnectTo(con2);
                    }
                    else
                    {
                        eec1 = Conduit.Create(doc, pipemap, end, eemain, piperlevel);
                    }
                    CopyParameters(secondElem, eec1, m_WorkData.Markcopy);
                    Conduit s2s = Conduit.Create(doc, pipemap, ssmain, ssn, piperlevel);
                    Conduit s2e = Conduit.Create(doc, pipemap, ssn, een, piperlevel);
                    Conduit e2e = Conduit.Create(doc, pipemap, een, eemain, piperlevel);
                    CopyParameters(secondElem, s2s, m_WorkData.Markcopy);
                    CopyParameters(secondElem, s2e, m_WorkData.Markcopy);
                    CopyParameters(secondElem, e2e, m_WorkData.Markcopy);

                    added.Add(ssc1.Id);
                    added.Add(eec1.Id);
                    added.Add(s2s.Id);
                    added.Add(s2e.Id);
                    added.Add(e2e.Id);
                    try
                    {

                        Connector ssc1c = CondFindConnector(ssc1, ssmain);
                        Connector s2sc = CondFindConnector(s2s, ssmain);

                        FamilyInstance fi = doc.Create.NewElbowFitting(ssc1c, s2sc);
                        added.Add(fi.Id);

                        ssc1c = CondFindConnector(s2s, ssn);
                        Connector s2ec = CondFindConnector(s2e, ssn);
                        fi = doc.Create.NewElbowFitting(ssc1c, s2ec);
                        added.Add(fi.Id);

                        ssc1c = CondFindConnector(s2e, een);
                        Connector e2ec = CondFindConnector(e2e, een);
                        fi = doc.Create.NewElbowFitting(ssc1c, e2ec);
                        added.Add(fi.Id);

                        ssc1c = CondFindConnector(e2e, eemain);
                        Connector eec1c = CondFindConnector(eec1, eemain);
                        fi = doc.Create.NewElbowFitting(ssc1c, eec1c);
                        added.Add(fi.Id);
                    }
                    catch { TaskDialog.Show("Error", "Elbows could not be created, the bypass is not connected"); }

                    ICollection<ElementId> dl = doc.Delete(secondElem.Id);
                }
                else
                {
                    // Reached for types other than the four handled; nothing is created or
                    // deleted.
                    TaskDialog.Show("Error", "Selected element can't be changed");
                }

            }
        }

        /// <summary>
        /// Linear interpolation start + (end - start) * persent on each coordinate. Example: 0.5
        /// gives the midpoint, and values outside 0..1 extrapolate past either point.
        /// </summary>
        private XYZ MiddlePoint(XYZ start, XYZ end, double persent)
        {
            double pers = persent;
            double sm; double em; double wm;
             sm = (end.X - start.X) * pers + start.X;
            em = (end.Y - start.Y) * pers + start.Y;
            wm = (end.Z - start.Z) * pers + start.Z;
            XYZ s = new XYZ(sm, em, wm);
            return s;
        }
        /// <summary>
        /// Copies writable parameters outside the constraints group from source to target by name,
        /// for double, integer and string storage; ElementId parameters are not copied. Target
        /// parameters are found by definition name, so the first parameter with that name on the
        /// target receives the value.
        /// </summary>
        private void CopyParameters(Element source, Element target, bool mark)
        {
            ParameterSet parameterset = source.Parameters;
            int parm = 0;
            foreach (Parameter p in parameterset)
            {
                if (!p.IsReadOnly && p.Definition.ParameterGroup != BuiltInParameterGroup.PG_CONSTRAINTS)
                {
                    BuiltInParameter BIP1 = (BuiltInParameter)(-1141029);
                    BuiltInParameter BIP2 = (BuiltInParameter)(-1141026);
                    string d = p.Definition.Name;
                    string b1 = p.Id.ToString();
                    string b2 = p.Id.ToString();
                    if (b1 != "-1141029" && b2 != "-1141026") //Exclude Insulation thickness, will be copied manualy
                    {
                        if (p.StorageType == StorageType.Double)
                        {
                            target.LookupParameter(d).Set(source.LookupParameter(d).AsDouble());
                        }
                        if (p.StorageType == StorageType.Integer)
                        {
                            target.LookupParameter(d).Set(source.LookupParameter(d).AsInteger());
                        }
                        if (p.StorageType == StorageType.String)
                        {
                            target.LookupParameter(d).Set(source.LookupParameter(d).AsString());
                        }
                    parm++;
                    }
                }
                // Runs inside the loop after each parameter. When mark is false, the comments
                // therefore end up blank even if they were copied during the same loop.
                if (!mark)
                {
                    target.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).Set("");
                }
            }
        }

        /// <summary>
        /// Finds where the clashed element's cross-section first meets the main element along rayd,
        /// as a point on the axis. Nine parallel rays are cast: from start, from start shifted up
        /// and down by half height and by half height plus offset, and from start shifted sideways
        /// by half width and by half width plus offset. The nearest hit wins and is shifted back by
        /// its own shift vector. If nothing hits, a widening vertical or sideways search follows;
        /// null means nothing was found.
        /// </summary>
        private XYZ GetIntersectPoint(ReferenceIntersector refI, XYZ start, XYZ rayd ,double heightelem, double widthelem,
            List<ElementId> mainElementsId, double unitoffset, bool zdirection)
        {
            XYZ startmain = null; //Second element first point
            XYZ endpointl = null;

            ReferenceWithContext rwc3 = getLinkRef(mainElementsId, refI, start, rayd);
            XYZ rayvector = rayd.Normalize();
            bool isfindp = false;
            XYZ central = start;
            XYZ center = start;
            XYZ left = start;
            XYZ right = start;
            XYZ leftup = start;
            XYZ rightup = start;
            XYZ leftdown = start;
            XYZ rightdown = start;

            //Find up vector
            XYZ basisz = XYZ.BasisZ;
            XYZ rght = -rayd.CrossProduct(basisz);
            XYZ up = rayd.CrossProduct(rght);
            // zn is horizontal and perpendicular to the axis and is used for the sideways shifts;
            // for axis (1,0,0) it is (0,-1,0).
            XYZ zn = rayvector.CrossProduct(basisz);
            if (up.Z < 0)
            {
                up = -up;
            }
            // up is scaled to the half height, so a zero height makes these rays coincide with the
            // centre ray.
            up = up.Normalize()* heightelem;
            Transform translationup = Transform.CreateTranslation(up);
            central = translationup.OfPoint(start);
            ReferenceWithContext rwc1 = getLinkRef(mainElementsId, refI, central, rayd);

            Transform translationdown = Transform.CreateTranslation(-up);
            center = translationdown.OfPoint(start);
            ReferenceWithContext rwc2 = getLinkRef(mainElementsId, refI, center, rayd);


            // Find max and min
            //width
            XYZ znwidth = zn.Normalize() * widthelem;

            Transform translationl = Transform.CreateTranslation(znwidth);
            left = translationl.OfPoint(start);
            ReferenceWithContext rwc1l = getLinkRef(mainElementsId, refI, left, rayd);
            Transform translationr = Transform.CreateTranslation(-znwidth);
            right = translationr.OfPoint(start);
            ReferenceWithContext rwc2r = getLinkRef(mainElementsId, refI, right, rayd);


            XYZ upoffsetted = up.Normalize() * (heightelem + unitoffset);
            Transform translationc = Transform.CreateTranslation(upoffsetted);
            leftup = translationc.OfPoint(start);
            ReferenceWithContext rwc3l = getLinkRef(mainElementsId, refI, leftup, rayd);

            Transform translationd = Transform.CreateTranslation(-upoffsetted);
            rightup = translationd.OfPoint(start);
            ReferenceWithContext rwc4r = getLinkRef(mainElementsId, refI, rightup, rayd);

            XYZ znoffsetted = zn.Normalize() * (widthelem + unitoffset);

            translationc = Transform.CreateTranslation(znoffsetted);
            leftdown = translationc.OfPoint(start);
            ReferenceWithContext rwc5l = getLinkRef(mainElementsId, refI, leftdown, rayd);

            translationd = Transform.CreateTranslation(-znoffsetted);
            rightdown = translationd.OfPoint(start);
            ReferenceWithContext rwc6r = getLinkRef(mainElementsId, refI, rightdown, rayd);

            Autodesk.Revit.DB.Reference ro = null;

            double nl = 0; double cen = 0; double cent = 0; double leftl = 0; double rightl = 0; double leftup1 = 0; double rightup1 = 0; double leftdown1 = 0; double rightdown1 = 0;
            bool main = false;
            // nl holds the best distance so far, with 0 meaning none yet, so the first hit is
            // always taken. Example: the centre ray hits at 1.2 m and the ray raised by half
            // height hits at 0.9 m; the raised hit wins and is lowered by that half height onto
            // the axis.
            if (rwc3 != null)
            {
                ro = rwc3.GetReference();
                endpointl = ro.GlobalPoint;
                nl = start.DistanceTo(endpointl);
                startmain = endpointl;
                main = true;
            }
            if (rwc1 != null)
            {
                ro = rwc1.GetReference();
                endpointl = ro.GlobalPoint;
                cen = central.DistanceTo(endpointl);
                if (cen < nl | nl == 0)
                {
                    Transform translattr = Transform.CreateTranslation(-up);
                    endpointl = translattr.OfPoint(endpointl);
                    startmain = endpointl;
                    nl = cen;
                }
                main = true;
            }
            if (rwc2 != null)
            {
                ro = rwc2.GetReference();
                endpointl = ro.GlobalPoint;
                cent = center.DistanceTo(endpointl);
                if (cent < nl | nl == 0)
                {
                    Transform translattr = Transform.CreateTranslation(up);
                    endpointl = translattr.OfPoint(endpointl);
                    startmain = endpointl;
                    nl = cent;
                }
                main = true;
            }
            if (rwc1l != null)
            {
                ro = rwc1l.GetReference();
                endpointl = ro.GlobalPoint;
                leftl = left.DistanceTo(endpointl);
                if (leftl < nl | nl == 0)
                {
                    Transform translattr = Transform.CreateTranslation(-znwidth);
                    endpointl = translattr.OfPoint(endpointl);
                    startmain = endpointl;
                    nl = leftl;
                }
                main = true;
            }
            if (rwc2r != null)
            {
                ro = rwc2r.GetReference();
                endpointl = ro.GlobalPoint;
                rightl = right.DistanceTo(endpointl);
                if (rightl < nl | nl == 0)
                {
                    Transform translattr = Transform.CreateTranslation(znwidth);
                    endpointl = translattr.OfPoint(endpointl);
                    startmain = endpointl;
                    nl = rightl;
                }
                main = true;
            }
            if (rwc3l != null)
            {
                ro = rwc3l.GetReference();
                endpointl = ro.GlobalPoint;
                leftup1 = leftup.DistanceTo(endpointl);
                if (leftup1 < nl | nl == 0)
                {
                    Transform translattr = Transform.CreateTranslation(-upoffsetted);
                    endpointl = translattr.OfPoint(endpointl);
                    startmain = endpointl;
                    nl = leftup1;
                }
                main = true;
            }
            if (rwc4r != null)
            {
                ro = rwc4r.GetReference();
                endpointl = ro.GlobalPoint;
                rightup1 = rightup.DistanceTo(endpointl);
                if (rightup1 < nl | nl == 0)
                {
                    Transform translattr = Transform.CreateTranslation(upoffsetted);
                    endpointl = translattr.OfPoint(endpointl);
                    startmain = endpointl;
                    nl = rightup1;
                }
                main = true;
            }

            if (rwc5l != null)
            {
                ro = rwc5l.GetReference();
                endpointl = ro.GlobalPoint;
                leftdown1 = leftdown.DistanceTo(endpointl);
                if (leftdown1 < nl | nl == 0)
                {
                    Transform translattr = Transform.CreateTranslation(-znoffsetted);
                    endpointl = translattr.OfPoint(endpointl);
                    startmain = endpointl;
                    nl = leftdown1;
                }
                main = true;
            }
            if (rwc6r != null)
            {
                ro = rwc6r.GetReference();
                endpointl = ro.GlobalPoint;
                rightdown1 = rightdown.DistanceTo(endpointl);
                if (rightdown1 < nl | nl == 0)
                {
                    Transform translattr = Transform.CreateTranslation(znoffsetted);
                    endpointl = translattr.OfPoint(endpointl);
                    startmain = endpointl;
                    nl = rightdown1;
                }
                main = true;
            }
            // Vertical fallback in world Z, tried only when no ray hit. It tries +50, -50, +100,
            // -100 mm and so on until rwc1 hits or the next offset passes 5000 mm.
            if (!main && zdirection)
            {
                double rozn1 = UnitUtils.ConvertToInternalUnits(50, UnitTypeId.Millimeters);
                double vertoffset1 = rozn1;
                while (rwc1 == null)
                {
                    central = new XYZ(start.X, start.Y, start.Z + vertoffset1);

 
                    rwc1 = getLinkRef(mainElementsId, refI, central, rayd);
                    if (vertoffset1 > 0) { vertoffset1 = -vertoffset1; }
                    else
                    { vertoffset1 = Math.Abs(vertoffset1) + rozn1; }
                    if (vertoffset1 > UnitUtils.ConvertToInternalUnits(5000, UnitTypeId.Millimeters))
                    {
                        isfindp = false;
                        break;
                    }
                    else { isfindp = true; }
                }
             }

            if (isfindp && zdirection)
            {

                ro = rwc1.GetReference();
                XYZ endpoint = ro.GlobalPoint;
                // The hit is moved down by the Z offset that produced it, which puts startmain at
                // the axis height.
                startmain = new XYZ(endpoint.X, endpoint.Y, endpoint.Z - (central.Z - start.Z));
            }
            //Find left vector perpendicular direction start

                XYZ vectorpd = zn.Normalize();


            // Sideways fallback along zn. vectorpd is renormalised from its previous signed value
            // on each pass, so the offsets tried run +50, -50, -100, +100, +150, -150 mm and so
            // on. Both sides are still covered at each distance, up to 5000 mm.
            if (!main && !zdirection)
            {

                double rozn1 = UnitUtils.ConvertToInternalUnits(50, UnitTypeId.Millimeters);
                double vertoffset1 = 0;
                XYZ conv = start;

                while (rwc1 == null)
                {
                    if (vertoffset1 > 0) { vertoffset1 = -vertoffset1; }
                    else
                    { vertoffset1 = Math.Abs(vertoffset1) + rozn1; }
                    if (vertoffset1 > UnitUtils.ConvertToInternalUnits(5000, UnitTypeId.Millimeters))
                    {
                        isfindp =false;
                        break;
                    }
                    vectorpd = vectorpd.Normalize() * vertoffset1;
                    Transform translationv = Transform.CreateTranslation(vectorpd);
                    conv = translationv.OfPoint(start);


                    rwc1 = getLinkRef(mainElementsId, refI, conv, rayd);
                    isfindp = true;
                }
                
            }
            //Find left vector perpendicular direction end
            if (isfindp && !zdirection)
            {
                ro = rwc1.GetReference();
                XYZ endpoint = ro.GlobalPoint;
                Transform translationv = Transform.CreateTranslation(-vectorpd);
                // Shifting by -vectorpd, the last offset tried, brings the hit back onto the axis
                // line.
                startmain = translationv.OfPoint(endpoint);
            }


            // Null when no ray and no fallback found the main element. FixPipe treats that as no
            // clash.
            return startmain;
        }
        /// <summary>
        /// Returns the first connector whose origin is almost equal to conXYZ, or null. The three
        /// methods below repeat this search for ducts, trays and conduits.
        /// </summary>
        private Autodesk.Revit.DB.Connector FindConnector(Pipe pipe, XYZ conXYZ)
        {
            ConnectorSet connectors = pipe.ConnectorManager.Connectors;

            foreach (Connector con in connectors)
            {
                if (con.Origin.IsAlmostEqualTo(conXYZ))
                {
                    return con;
                }
            }
            return null;
        }
        private Autodesk.Revit.DB.Connector DuctFindConnector(Duct pipe, XYZ conXYZ)
        {
            ConnectorSet connectors = pipe.ConnectorManager.Connectors;

            foreach (Connector con in connectors)
            {
                if (con.Origin.IsAlmostEqualTo(conXYZ))
                {
                    return con;
                }
            }
            return null;
        }
        private Autodesk.Revit.DB.Connector TrayFindConnector(CableTray pipe, XYZ conXYZ)
        {
            ConnectorSet connectors = pipe.ConnectorManager.Connectors;

            foreach (Connector con in connectors)
            {
                if (con.Origin.IsAlmostEqualTo(conXYZ))
                {
                    return con;
                }
            }
            return null;
        }
        private Autodesk.Revit.DB.Connector CondFindConnector(Conduit pipe, XYZ conXYZ)
        {
            ConnectorSet connectors = pipe.ConnectorManager.Connectors;

            foreach (Connector con in connectors)
            {
                if (con.Origin.IsAlmostEqualTo(conXYZ))
                {
                    return con;
                }
            }
            return null;
        }
        /// <summary>
        /// Finds what the pipe end at conXYZ is attached to: the first End-type connector in
        /// AllRefs owned by another element, or null when the end is free. conXYZ must be one of
        /// the pipe's connector origins; otherwise the lookup gives null and AllRefs throws.
        /// </summary>
        private Autodesk.Revit.DB.Connector FindConnectedTo(Pipe pipe, XYZ conXYZ)
        {
            Connector conn = FindConnector(pipe, conXYZ);

            ConnectorSet refs = conn.AllRefs;

            foreach (Connector refconn in refs)
            {
                if (refconn.Owner.Id.IntegerValue != pipe.Id.IntegerValue && refconn.ConnectorType == ConnectorType.End)
                {
                    return refconn;
                }
            }
            return null;
        }
        /// <summary>
        /// Duct counterpart of FindConnectedTo, with the same precondition on conXYZ.
        /// </summary>
        private Autodesk.Revit.DB.Connector DuctFindConnectedTo(Duct pipe, XYZ conXYZ)
        {
            Connector conn = DuctFindConnector(pipe, conXYZ);

            ConnectorSet refs = conn.AllRefs;

            foreach (Connector refconn in refs)
            {
                if (refconn.Owner.Id.IntegerValue != pipe.Id.IntegerValue && refconn.ConnectorType == ConnectorType.End)
                {
                    return refconn;
                }
            }
            return null;
        }
        /// <summary>
        /// Cable tray counterpart of FindConnectedTo, with the same precondition on conXYZ.
        /// </summary>
        private Autodesk.Revit.DB.Connector TrayFindConnectedTo(CableTray pipe, XYZ conXYZ)
        {
            Connector conn = TrayFindConnector(pipe, conXYZ);

            ConnectorSet refs = conn.AllRefs;

            foreach (Connector refconn in refs)
            {
                if (refconn.Owner.Id.IntegerValue != pipe.Id.IntegerValue && refconn.ConnectorType == ConnectorType.End)
                {
                    return refconn;
                }
            }
            return null;
        }

        /// <summary>
        /// Conduit counterpart of FindConnectedTo, with the same precondition on conXYZ.
        /// </summary>
        private Autodesk.Revit.DB.Connector CondFindConnectedTo(Conduit pipe, XYZ conXYZ)
        {
            Connector conn = CondFindConnector(pipe, conXYZ);

            ConnectorSet refs = conn.AllRefs;

            foreach (Connector refconn in refs)
            {
                if (refconn.Owner.Id.IntegerValue != pipe.Id.IntegerValue && refconn.ConnectorType == ConnectorType.End)
                {
                    return refconn;
                }
            }
            return null;
        }
        /// <summary>
        /// Scans all pipe insulation in the pipe's document and returns the first element hosted by
        /// the pipe, or null. A null pipe throws.
        /// </summary>
        private PipeInsulation GetPipeInslationFromPipe(Pipe pipe)
        {
            if (pipe == null)
            {
                throw new ArgumentNullException("pipe");
            }

            Document document = pipe.Document;

            // create a collector to find all pipe insulation elements in the document
            FilteredElementCollector collector = new FilteredElementCollector(document).OfClass(typeof(PipeInsulation));

            // iterate through the collector and find the pipe insulation element that is hosted by the given pipe
            PipeInsulation pipeInsulation = null;
            foreach (PipeInsulation insulation in collector)
            {
                if (insulation.HostElementId == pipe.Id)
                {
                    pipeInsulation = insulation;
                    break;
                }
            }

            // return the pipe insulation element, or null if not found
            return pipeInsulation;
        }
        /// <summary>
        /// Duct insulation counterpart of the pipe lookup. It returns the first match or null, and
        /// throws on a null duct.
        /// </summary>
        private DuctInsulation GetDuctInslationFromDuct(Duct pipe)
        {
            if (pipe == null)
            {
                throw new ArgumentNullException("pipe");
            }

            Document document = pipe.Document;

            // create a collector to find all duct insulation elements in the document
            FilteredElementCollector collector = new FilteredElementCollector(document).OfClass(typeof(DuctInsulation));

            // iterate through the collector and find the duct insulation element that is hosted by the given duct
            DuctInsulation pipeInsulation = null;
            foreach (DuctInsulation insulation in collector)
            {
                if (insulation.HostElementId == pipe.Id)
                {
                    pipeInsulation = insulation;
                    break;
                }
            }

            // return the duct insulation element, or null if not found
            return pipeInsulation;
        }
        /// <summary>
        /// Same scan for duct lining, returning the first lining hosted by the duct or null.
        /// </summary>
        private DuctLining GetDuctLiningFromDuct(Duct pipe)
        {
            if (pipe == null)
            {
                throw new ArgumentNullException("pipe");
            }

            Document document = pipe.Document;

            // create a collector to find all duct lining elements in the document
            FilteredElementCollector collector = new FilteredElementCollector(document).OfClass(typeof(DuctLining));

            // iterate through the collector and find the duct lining element that is hosted by the given duct
            DuctLining pipeInsulation = null;
            foreach (DuctLining insulation in collector)
            {
                if (insulation.HostElementId == pipe.Id)
                {
                    pipeInsulation = insulation;
                    break;
                }
            }

            // return the duct lining element, or null if not found
            return pipeInsulation;
        }

        /// <summary>
        /// Casts one ray from start along rayd and returns the nearest hit whose linked element id
        /// or own element id is listed in mainelids, or null. Either match is enough, so hits on
        /// host elements and on elements inside links are both accepted. Example: listed hits at
        /// 3.2 ft and 1.5 ft return the one at 1.5 ft.
        /// </summary>
        private ReferenceWithContext getLinkRef(List<ElementId> mainelids, ReferenceIntersector refI, XYZ start, XYZ rayd)
        {
            ReferenceWithContext r = null;
            IList<ReferenceWithContext> refs = refI.Find(start, rayd);
            double nl = 0;
            foreach (ReferenceWithContext rwc2 in refs)
            {
                Reference rf = rwc2.GetReference();
                ElementId id = rf.LinkedElementId;
                ElementId lid = rf.ElementId;
                if (mainelids.Contains(id) | mainelids.Contains(lid))
                {
                    XYZ endpoint = rwc2.GetReference().GlobalPoint;
                    double diff = start.DistanceTo(endpoint);
                    // nl equal to 0 stands for no hit yet, so the first listed hit is taken and
                    // later ones replace it only when closer.
                    if (nl == 0)
                    {
                        nl = diff;
                        r = rwc2;
                    }
                    if (diff < nl)
                    {
                        nl = diff;
                        r = rwc2;
                    }
                }
            }

            return r;
        }

    }
}
