namespace ExternalEventsWPF
{
  using Autodesk.Revit.UI;
  using Autodesk.Revit.DB;
  using System;
  using System.Linq;

    /// <summary>
    /// Command factory
    /// </summary>
    class Commands
    {
      /// <summary>
      /// The uiapp parameter is not used; each command runs on the static RevitExternalApp.thisApp
      /// instance, which must be set before any request is raised.
      /// </summary>
      public static void SaveSelection(UIApplication uiapp)
      {
        RevitExternalApp.thisApp.SaveSelMain();
      }
      public static void FixClash(UIApplication uiapp)
      {
        RevitExternalApp.thisApp.FixClash();
      }
      public static void RunSeceltionLink(UIApplication uiapp)
      {
        RevitExternalApp.thisApp.RunSeceltionLink();
      }
    }

    /// <summary>
    /// Sample Handler for External Event
    /// using a C# contract
    /// </summary>
    public class EventHandler : IExternalEventHandler
    {
        /// <summary>
        /// A public property to access the current RevitRequest
        /// if request is not none the sample will perform some predefined action depending on the request that came in
        /// </summary>
        public RevitRequest RevitRequest
        {
            get { return m_request; }
        }

        /// <summary>
        /// The top method of the sample, this is a method that can be called by an external event
        /// </summary>
        /// <param name="uiapp"></param>
        public void Execute(UIApplication uiapp)
        {
            // Take() reads the pending request and is expected to reset it, so each raised event
            // runs the requested command at most once.
            switch (this.RevitRequest.Take())
            {
                // Raising the event with nothing pending is harmless because None returns before
                // any command runs.
                case RevitRequestId.None:
                    return; // no request at this time -> we can leave immediately
                case RevitRequestId.SaveSelection:
                    Commands.SaveSelection(uiapp);
                    break;
                case RevitRequestId.FixClash:
                    Commands.FixClash(uiapp);
                    break;
                // SelectMLink maps to RunSeceltionLink; the request name and the method name
                // differ, so keep this mapping when renaming either.
                case RevitRequestId.SelectMLink:
                    Commands.RunSeceltionLink(uiapp);
                    break;

            }
        }

        /// <summary>
        /// A method to provide an external resource with a well known name
        /// </summary>
        /// <returns>the name of this external event handler</returns>
        public String GetName()
        {
            return "Basic External EventHandler";
        }

        /// <summary>
        /// One request object lives per handler, so the window and this handler must share this
        /// instance for requests to arrive.
        /// </summary>
        private RevitRequest m_request = new RevitRequest();
    }
}
