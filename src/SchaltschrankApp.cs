/*
 * Revit add-in entry point: startup passes the controlled application to
 * UiManager.createUserInterface and subscribes UiManager.OnApplicationInitialized, while shutdown
 * only reports success.
 */
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using System.Text.Json;
using Autodesk.Revit.DB;

namespace Schaltschrank
{
    class SchaltschrankApp : IExternalApplication
    {
        public Result OnStartup(UIControlledApplication a)
        {

            UiManager.createUserInterface(a);
            // The handler runs when Revit finishes initializing, after OnStartup has returned.
            a.ControlledApplication.ApplicationInitialized += UiManager.OnApplicationInitialized;

            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication a)
        {

            return Result.Succeeded;
        }

    }
}
