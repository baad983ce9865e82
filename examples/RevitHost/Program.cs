// A short host that does Revit's part in starting the add-in, on the Revit stand-in in stubs/:
// it reads the .addin manifest, creates the application it names and calls OnStartup, clicks the
// ribbon button and then runs the WPF dispatcher, raising Idling (and so the raised external
// events) whenever it goes idle, until the window closes.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitHost
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            string version = args.Length > 0 ? args[0] : "2024";
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string configuration = new DirectoryInfo(baseDir).Parent.Name;
            string addinFolder = Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "..", "src", "ExternalEventsWPF", "bin", configuration, "net48"));
            var manifest = new XmlDocument();
            manifest.Load(Path.Combine(addinFolder, "ExternalEventsWPF.addin"));
            XmlNode addIn = manifest.SelectSingleNode("/RevitAddIns/AddIn[@Type='Application']");
            string assemblyPath = Path.Combine(addinFolder, addIn["Assembly"].InnerText);
            string className = addIn["FullClassName"].InnerText;
            Console.WriteLine("Revit " + version + ": loading " + className + " from " + assemblyPath);

            var application = new UIControlledApplication(version);
            var addInApp = (IExternalApplication)Assembly.LoadFrom(assemblyPath).CreateInstance(className);
            Console.WriteLine("OnStartup: " + addInApp.OnStartup(application));

            PushButton button = PrintRibbon(application);

            var document = new Document();
            document.ActiveView = new View3D(document);
            var uiapp = new UIApplication { ActiveUIDocument = new UIDocument(document) };
            RunDispatcher(application, uiapp, button);
            addInApp.OnShutdown(application);
        }

        /// <summary>
        /// Prints the ribbon panels and their buttons, and returns the last button. Kept apart,
        /// since a button holds WPF images.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static PushButton PrintRibbon(UIControlledApplication application)
        {
            PushButton button = null;
            foreach (RibbonPanel panel in application.GetRibbonPanels())
            {
                Console.WriteLine("Ribbon panel: " + panel.Name);
                foreach (RibbonItem item in panel.GetItems())
                {
                    PushButton pushButton = item as PushButton;
                    button = pushButton ?? button;
                    Console.WriteLine("  button " + item.Name + ": " + pushButton?.ItemText + " -> " + pushButton?.ClassName);
                }
            }
            return button;
        }

        /// <summary>
        /// The WPF part, kept apart so that a runtime without WPF stops only here.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RunDispatcher(UIControlledApplication application, UIApplication uiapp, PushButton button)
        {
            var wpf = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnLastWindowClose };
            wpf.Dispatcher.Hooks.DispatcherInactive += (sender, e) => application.RaiseIdling(uiapp);

            Console.WriteLine("Click: " + button.ClassName);
            var command = (IExternalCommand)Assembly.LoadFrom(button.AssemblyName).CreateInstance(button.ClassName);
            string message = "";
            Console.WriteLine("Execute: " + command.Execute(new ExternalCommandData { Application = uiapp }, ref message, new ElementSet()));
            wpf.Run();
        }
    }
}
