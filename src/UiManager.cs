/*
 * Builds a custom Revit ribbon tab with one panel and a single push button that runs Command, and
 * later hides that button's caption. createUserInterface creates the controls, and
 * OnApplicationInitialized then finds the button again by rebuilding its ribbon ids from the same
 * three static strings, so editing one of them affects both steps.
 */
using System;
using System.Reflection;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Events;

using Schaltschrank;

namespace Schaltschrank
{
    public partial class UiManager
    {
        public static string s_tabId = "Siemens";
        public static string s_panelId = "SIMARIS Project";
        /// <summary>
        /// The newline splits the button caption over two lines, and this exact string is also part
        /// of the item id matched later.
        /// </summary>
        public static string s_commandId = "SIMARIS\nImport";

        internal class CommandAvailability : IExternalCommandAvailability
        {
            public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
            {
                // Only an open project document enables the button; no document or a family
                // document disables it.
                if (applicationData.ActiveUIDocument == null || applicationData.ActiveUIDocument.Document.IsFamilyDocument == true)
                {
                    return false;
                }

                return true;
            }
        }

        public static void createUserInterface(UIControlledApplication application)
        {
            addRibbonTab(application, UiManager.s_tabId);
            RibbonPanel board_panel = application.CreateRibbonPanel(UiManager.s_tabId, UiManager.s_panelId);
            addPushbutton<Command>(UiManager.s_commandId, "Import Electric Distribution Boards", board_panel, "IfcImport_32x32.png");
        }

        public static void addPushbutton<T>(string text, string tooltip, RibbonPanel panel, string imageName)
        {
            string assemblyPath = typeof(T).Assembly.Location;
            // Revit loads the command from the assembly path and the type's full name, and the
            // text serves as both the internal name and the caption.
            PushButtonData buttonData = new PushButtonData(text, text, assemblyPath, typeof(T).FullName);
            buttonData.ToolTip = tooltip;
            buttonData.AvailabilityClassName = typeof(CommandAvailability).FullName;
            // The image file must sit in the same folder as the assembly.
            buttonData.LargeImage = new System.Windows.Media.Imaging.BitmapImage(new Uri(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(assemblyPath), imageName)));
            panel.AddItem(buttonData);
        }

        public static void addRibbonTab(UIControlledApplication application, string tabName)
        {
            try
            {
                // Creating a tab name that already exists throws, and the catch lets repeated
                // calls share the tab.
                application.CreateRibbonTab(tabName);
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
                // there is not really an easy way to determine if the tab already exists
            }
        }

        public static void OnApplicationInitialized(object sender, ApplicationInitializedEventArgs e)
        {
            // Remove the Text of the buttons
            Autodesk.Windows.RibbonControl ribbon = Autodesk.Windows.ComponentManager.Ribbon;
            Autodesk.Windows.RibbonItem rb_itemwithnewtitle = null;
            foreach (Autodesk.Windows.RibbonTab tab in ribbon.Tabs)
            {
                if (tab.Id == s_tabId)
                {
                    foreach (Autodesk.Windows.RibbonPanel panel in tab.Panels)
                    {
                        // Panel ids join the tab and panel names with '%' after a "CustomCtrl_"
                        // prefix, and item ids repeat that prefix.
                        if (panel.Source.Id == $"CustomCtrl_%{s_tabId}%{s_panelId}")
                        {
                            foreach (Autodesk.Windows.RibbonItem item in panel.Source.Items)
                            {
                                if (item.Id == $"CustomCtrl_%CustomCtrl_%{s_tabId}%{s_panelId}%{s_commandId}")
                                {
                                    rb_itemwithnewtitle = item;
                                }
                            }
                        }
                    }
                }
            }
            // If nothing matched, the caption stays visible and no error is raised; if several
            // items matched, only the last one is changed.
            if (rb_itemwithnewtitle != null)
            {
                rb_itemwithnewtitle.ShowText = false;
            }
        }
    }
}
