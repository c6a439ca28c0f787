// Example host: does Revit's part for the SIMARIS Import add-in, through the Revit stand-in (stubs/Revit).
// It loads the add-in from its manifest, starts it, opens a project, presses the button and prints
// what the project then holds.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitHost
{
    /// <summary>
    /// Plays Revit's part for one add-in, in a fixed order of calls. It reads the AddIn element of
    /// Schaltschrank.addin beside the host, loads the named assembly and creates the named
    /// application class. It then runs OnStartup and raises ApplicationInitialized, opens an empty
    /// project and takes the first push button found in the ribbon. If the button's availability
    /// class allows it, the host runs the button's command and prints the families, instances and
    /// groups the project then holds. Main returns 0 once the command has run and 1 when there is
    /// no button or it is unavailable.
    /// </summary>
    static class Program
    {
        [STAThread]
        static int Main()
        {
            // load the add-in as Revit does: manifest, assembly, class by name
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Only the first AddIn element is read; Path.Combine keeps an absolute Assembly path
            // as it is and resolves a relative one against the host's directory.
            XElement addIn = XDocument.Load(Path.Combine(dir, "Schaltschrank.addin")).Root.Element("AddIn");
            Assembly addInAssembly = Assembly.LoadFrom(Path.Combine(dir, (string)addIn.Element("Assembly")));
            IExternalApplication addInApp = (IExternalApplication)addInAssembly.CreateInstance((string)addIn.Element("FullClassName"));

            Application app = new Application();
            // This constructor also installs a fresh ribbon as ComponentManager.Ribbon, so it must
            // come before OnStartup, which adds the tabs the loop below walks.
            UIControlledApplication uiControlledApp = new UIControlledApplication(app);
            Console.WriteLine("OnStartup: " + addInApp.OnStartup(uiControlledApp));
            // This is raised after OnStartup, so handlers the add-in registers during startup
            // receive it.
            uiControlledApp.ControlledApplication.RaiseApplicationInitialized();

            Document project = app.NewProjectDocument("Project1");
            UIApplication uiApp = new UIApplication(app);
            // The command and the availability check reach the project only through this active UI
            // document.
            uiApp.ActiveUIDocument = new UIDocument(project);

            // Every ribbon item of every tab is printed, but only the first push button found, by
            // tab and panel order, is pressed.
            PushButton button = null;
            foreach (Autodesk.Windows.RibbonTab tab in Autodesk.Windows.ComponentManager.Ribbon.Tabs)
            {
                foreach (Autodesk.Windows.RibbonPanel panel in tab.Panels)
                {
                    foreach (Autodesk.Windows.RibbonItem item in panel.Source.Items)
                    {
                        Console.WriteLine($"Ribbon: tab '{tab.Id}', panel '{panel.Source.Id}', button '{item.Id}', text shown: {item.ShowText}");
                    }
                }
                foreach (RibbonPanel panel in uiControlledApp.GetRibbonPanels(tab.Id))
                {
                    // The ?? keeps the first button, so buttons in later panels or tabs never
                    // replace it.
                    button = button ?? panel.GetItems().OfType<PushButton>().FirstOrDefault();
                }
            }
            if (button == null)
            {
                Console.WriteLine("No button");
                return 1;
            }

            // press the button: availability and command are created by name from the button's assembly
            Assembly buttonAssembly = Assembly.LoadFrom(button.AssemblyName);
            // An empty CategorySet stands for an empty selection when availability is asked.
            IExternalCommandAvailability availability = (IExternalCommandAvailability)buttonAssembly.CreateInstance(button.AvailabilityClassName);
            if (!availability.IsCommandAvailable(uiApp, new CategorySet()))
            {
                Console.WriteLine("Button not available");
                return 1;
            }
            IExternalCommand command = (IExternalCommand)buttonAssembly.CreateInstance(button.ClassName);
            string message = "";
            // The message the command may set through ref is not printed; only the Result is.
            Result result = command.Execute(new ExternalCommandData(uiApp), ref message, new ElementSet());
            Console.WriteLine("Result: " + result);

            printProject(project);
            return 0;
        }

        /// <summary>
        /// Families come first, each opened through its family document, then placed instances with
        /// their location point, then groups with their type's parameters and members.
        /// </summary>
        static void printProject(Document project)
        {
            Console.WriteLine("Project holds:");
            foreach (Family family in new FilteredElementCollector(project).OfClass(typeof(Family)))
            {
                printFamily(project, family, "  ");
            }
            foreach (FamilyInstance instance in new FilteredElementCollector(project).OfClass(typeof(FamilyInstance)))
            {
                // An instance without a point location gives null from the as cast, and null
                // prints as empty text.
                Console.WriteLine($"  instance of '{instance.Symbol.Family.Name}' at {(instance.Location as LocationPoint).Point}");
            }
            foreach (Group group in new FilteredElementCollector(project).OfClass(typeof(Group)))
            {
                Console.WriteLine($"  group '{group.GroupType.Name}' with {group.GetMemberIds().Count} members");
                printParameters(group.GroupType, "    ");
                foreach (ElementId id in group.GetMemberIds())
                {
                    FamilyInstance member = project.GetElement(id) as FamilyInstance;
                    // Members that are not family instances print their element name instead of a
                    // family name.
                    Console.WriteLine($"    member '{(member != null ? member.Symbol.Family.Name : project.GetElement(id).Name)}'");
                }
            }
        }

        /// <summary>
        /// EditFamily throws while a transaction is open in doc, so this must run outside one.
        /// Nested families are printed recursively, each level indented two more spaces.
        /// </summary>
        static void printFamily(Document doc, Family family, string indent)
        {
            Document familyDoc = doc.EditFamily(family);
            Console.WriteLine($"{indent}family '{family.Name}' ({family.FamilyCategory.Name}): "
                + $"{count<Extrusion>(familyDoc)} extrusions, {count<Revolution>(familyDoc)} revolutions, "
                + $"{count<DirectShape>(familyDoc)} direct shapes, {count<ModelText>(familyDoc)} model texts, "
                + $"{count<ConnectorElement>(familyDoc)} connectors");
            foreach (ModelText text in new FilteredElementCollector(familyDoc).OfClass(typeof(ModelText)))
            {
                Console.WriteLine($"{indent}  label '{text.Text}'");
            }
            foreach (ConnectorElement connector in new FilteredElementCollector(familyDoc).OfClass(typeof(ConnectorElement)))
            {
                Console.WriteLine($"{indent}  {connector.Domain} connector");
                printParameters(connector, indent + "    ");
            }
            FamilyManager familyManager = familyDoc.FamilyManager;
            foreach (FamilyParameter parameter in familyManager.Parameters)
            {
                // Without a current type no value is printed, and parameters whose value is null
                // are skipped.
                string value = familyManager.CurrentType != null ? familyManager.CurrentType.AsString(parameter) : null;
                if (value != null)
                {
                    Console.WriteLine($"{indent}  parameter '{parameter.Definition.Name}' = '{value}'");
                }
            }
            foreach (Family nested in new FilteredElementCollector(familyDoc).OfClass(typeof(Family)))
            {
                // A family document also holds its own OwnerFamily as a Family element; skipping
                // it keeps the recursion from printing the family inside itself again.
                if (nested.Id != familyDoc.OwnerFamily.Id)
                {
                    printFamily(familyDoc, nested, indent + "  ");
                }
            }
        }

        /// <summary>
        /// Strings print as they are, doubles through ToString in the current culture, and every
        /// other storage type through AsInteger.
        /// </summary>
        static void printParameters(Element element, string indent)
        {
            foreach (Parameter parameter in element.Parameters)
            {
                string value = parameter.StorageType == StorageType.String ? parameter.AsString()
                    : parameter.StorageType == StorageType.Double ? parameter.AsDouble().ToString() : parameter.AsInteger().ToString();
                Console.WriteLine($"{indent}parameter '{parameter.Definition.Name}' = '{value}'");
            }
        }

        static int count<T>(Document doc)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(T)).Count();
        }
    }
}
