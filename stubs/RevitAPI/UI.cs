// Stand-in for the Revit UI API, the host program's side of an add-in: see DB.cs. There is no
// ribbon or dialog on screen: the ribbon keeps what is added to it, TaskDialog writes to the
// console, and the host raises the events and picks through the members marked "host side".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public enum Result { Succeeded, Failed, Cancelled }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public class ExternalCommandData
    {
        public UIApplication Application { get; set; }
    }

    public static class TaskDialog
    {
        /// <summary>
        /// Revit's TaskDialog.Show opens a modal dialog and returns a TaskDialogResult. This one
        /// returns nothing and only writes "title: instruction" to the console.
        /// </summary>
        public static void Show(string title, string mainInstruction) => Console.WriteLine(title + ": " + mainInstruction);
    }

    public class UIApplication
    {
        public UIDocument ActiveUIDocument { get; set; }
    }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; }

        public Document Document { get; }
        public Selection.Selection Selection { get; } = new Selection.Selection();

        /// <summary>
        /// The body is empty, so nothing is redrawn; in Revit this refreshes the active view.
        /// </summary>
        public void RefreshActiveView() { }
    }

    /// <summary>
    /// Revit's ExternalEventRequest also has TimedOut, which is missing here.
    /// </summary>
    public enum ExternalEventRequest { Accepted, Pending, Denied }

    /// <summary>A raised event's handler runs with the UIApplication when the host next goes idle.</summary>
    public class ExternalEvent : IDisposable
    {
        private static readonly List<ExternalEvent> raised = new List<ExternalEvent>();
        private readonly IExternalEventHandler handler;
        private bool disposed;

        private ExternalEvent(IExternalEventHandler handler) { this.handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        public ExternalEventRequest Raise()
        {
            if (disposed) return ExternalEventRequest.Denied;
            if (raised.Contains(this)) return ExternalEventRequest.Pending;
            raised.Add(this);
            return ExternalEventRequest.Accepted;
        }

        public void Dispose()
        {
            disposed = true;
            raised.Remove(this);
        }

        internal static void RunRaised(UIApplication app)
        {
            ExternalEvent[] due = raised.ToArray();
            raised.Clear();
            foreach (ExternalEvent e in due) e.handler.Execute(app);
        }
    }

    public class UIControlledApplication
    {
        private readonly List<RibbonPanel> panels = new List<RibbonPanel>();

        /// <summary>Host side: the application an add-in's OnStartup gets.</summary>
        public UIControlledApplication(string versionNumber)
        {
            ControlledApplication = new ControlledApplication(versionNumber);
        }

        public ControlledApplication ControlledApplication { get; }

        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;
        public event EventHandler<IdlingEventArgs> Idling;

        public List<RibbonPanel> GetRibbonPanels() => panels.ToList();

        public RibbonPanel CreateRibbonPanel(string panelName)
        {
            if (panels.Any(p => p.Name == panelName)) throw new ArgumentException("A ribbon panel named " + panelName + " already exists.");
            var panel = new RibbonPanel(panelName);
            panels.Add(panel);
            return panel;
        }

        /// <summary>Host side: the user changed the selection.</summary>
        public void RaiseSelectionChanged(UIApplication app, Document document, ICollection<ElementId> selected)
            => SelectionChanged?.Invoke(app, new SelectionChangedEventArgs(document, selected));

        /// <summary>Host side: the host went idle; Idling is raised, then the raised external events run.</summary>
        public void RaiseIdling(UIApplication app)
        {
            Idling?.Invoke(app, new IdlingEventArgs());
            ExternalEvent.RunRaised(app);
        }
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> items = new List<RibbonItem>();

        internal RibbonPanel(string name) { Name = name; }

        public string Name { get; }

        public IList<RibbonItem> GetItems() => items.ToList();

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            RibbonItem item = itemData is PushButtonData data ? new PushButton(data) : new RibbonItem(itemData);
            items.Add(item);
            return item;
        }
    }

    public class RibbonItemData
    {
        public RibbonItemData(string name) { Name = name; }

        public string Name { get; }
    }

    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name)
        {
            Text = text;
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string Text { get; }
        public string AssemblyName { get; }
        public string ClassName { get; }
    }

    public class RibbonItem
    {
        private ContextualHelp contextualHelp;

        internal RibbonItem(RibbonItemData data) { Name = data.Name; }

        public string Name { get; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }

        public void SetContextualHelp(ContextualHelp contextualHelp) { this.contextualHelp = contextualHelp; }
        public ContextualHelp GetContextualHelp() => contextualHelp;
    }

    public class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData data) : base(data)
        {
            ItemText = data.Text;
            AssemblyName = data.AssemblyName;
            ClassName = data.ClassName;
        }

        public string ItemText { get; }
        public string AssemblyName { get; }
        public string ClassName { get; }
        public ImageSource LargeImage { get; set; }
        public ImageSource Image { get; set; }
    }

    /// <summary>
    /// Only Url is offered here. Revit's ContextualHelpType also covers other kinds of help, such
    /// as a CHM file or a context id.
    /// </summary>
    public enum ContextualHelpType { Url }

    public class ContextualHelp
    {
        public ContextualHelp(ContextualHelpType helpType, string helpPath)
        {
            HelpType = helpType;
            HelpPath = helpPath;
        }

        public ContextualHelpType HelpType { get; }
        public string HelpPath { get; }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class SelectionChangedEventArgs : EventArgs
    {
        private readonly Document document;
        private readonly ICollection<ElementId> selected;

        internal SelectionChangedEventArgs(Document document, ICollection<ElementId> selected)
        {
            this.document = document;
            this.selected = selected;
        }

        public Document GetDocument() => document;
        public ISet<ElementId> GetSelectedElements() => new HashSet<ElementId>(selected);
    }

    public class IdlingEventArgs : EventArgs { }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Element, LinkedElement }

    public class Selection
    {
        private List<ElementId> ids = new List<ElementId>();

        /// <summary>Host side: the picks the user makes, in order; when they run out the user presses ESC.</summary>
        public Queue<Reference> Picks { get; } = new Queue<Reference>();

        public ICollection<ElementId> GetElementIds() => ids.ToList();
        public void SetElementIds(ICollection<ElementId> elementIds) { ids = elementIds.ToList(); }

        /// <summary>
        /// objectType and statusPrompt are ignored. No prompt is shown and the next queued
        /// Reference comes back unfiltered, whereas Revit lets the user pick on screen.
        /// </summary>
        public Reference PickObject(ObjectType objectType, string statusPrompt)
        {
            if (Picks.Count == 0) throw new OperationCanceledException("The user aborted the pick operation.");
            return Picks.Dequeue();
        }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public class ControlledApplication
    {
        internal ControlledApplication(string versionNumber) { VersionNumber = versionNumber; }

        public string VersionNumber { get; }
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }

        public TransactionMode Mode { get; }
    }
}
