using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace ExternalEventsWPF
{
    /// <summary>
    /// Fallback for Revit versions without a native SelectionChanged event: on each Idling it
    /// reads the active document's selection and raises SelectionChanged when it differs from the
    /// last one seen.
    /// </summary>
    public class SelectionChangedWatcher
    {
        public SelectionChangedWatcher(UIControlledApplication application)
        {
            application.Idling += OnIdling;
        }

        public ICollection<ElementId> Selection { get; private set; } = new List<ElementId>();

        public event System.EventHandler SelectionChanged;

        private void OnIdling(object sender, IdlingEventArgs e)
        {
            UIDocument uidoc = (sender as UIApplication)?.ActiveUIDocument;
            if (uidoc == null) return;
            ICollection<ElementId> current = uidoc.Selection.GetElementIds();
            if (new HashSet<ElementId>(current).SetEquals(Selection)) return;
            Selection = current;
            SelectionChanged?.Invoke(this, System.EventArgs.Empty);
        }
    }
}
