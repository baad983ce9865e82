using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ExternalEventsWPF
{
    /// <summary>
    /// The selections and settings RevitExternalApp keeps between the window's clicks. The "curr"
    /// lists hold the current selection; the others what has been saved from it.
    /// </summary>
    public class WorkData
    {
        public List<ElementId> MainElementsId = new List<ElementId>();
        public List<ElementId> MainElementsIdcurr = new List<ElementId>();
        public List<Element> MainElements = new List<Element>();
        public List<Element> MainElementscurr = new List<Element>();
        /// <summary>
        /// Ids that a ray hit must carry to count: host element ids and linked element ids.
        /// </summary>
        public List<ElementId> Mainelids = new List<ElementId>();
        public List<ElementId> SecondElementsId = new List<ElementId>();
        public int Hostel;
        public int Linkel;
        public string Mainlinkn;
        public int offset;
        public int Angle;
        public bool topDir, bottomDir, LeftDir, RightDir, directDir, angleDir;
        public bool Markcopy, ClearSel, Okpressed;
        /// <summary>
        /// "mm" or "in": the unit of offset.
        /// </summary>
        public string Units;

        /// <summary>
        /// Adds the current selection to the main host elements.
        /// </summary>
        public void FixSelection()
        {
            MainElementsId.AddRange(MainElementsIdcurr);
            Mainelids.AddRange(MainElementsIdcurr);
            MainElements.AddRange(MainElementscurr);
            Hostel += MainElementsIdcurr.Count;
        }

        /// <summary>
        /// Takes the current selection as the clashed runs.
        /// </summary>
        public void FixSelectionClashed()
        {
            SecondElementsId = new List<ElementId>(MainElementsIdcurr);
        }

        public void ClearSelMn()
        {
            MainElementsId.Clear();
            MainElements.Clear();
            Mainelids.Clear();
            Hostel = 0;
            Linkel = 0;
        }
    }
}
