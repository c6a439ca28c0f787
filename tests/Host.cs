/*
 * Test helper that runs the add-in's IFC import the way the Revit command does and then inspects
 * the result. Import starts a transaction group, reads the file, imports the distribution boards
 * and cleans up, all on a worker thread that the test waits on. Ifc writes small STEP files into a
 * tmp folder beside the test assembly, and the query helpers read back families, instances,
 * parameters and boxes in whole millimetres. Test parallelization is turned off for the assembly,
 * so tests run one at a time and the static file counter is never incremented by two tests at
 * once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Schaltschrank.Tests
{
    // does Revit's part as examples/RevitHost does, below the file dialog
    static class Host
    {
        /// <summary>
        /// Millimetres per foot. Revit lengths are in feet, so Feet divides by this and Mm
        /// multiplies: 600 mm becomes 600 / 304.8 ≈ 1.9685 ft, and that value rounds back to 600.
        /// </summary>
        public const double Ft = 304.8;
        static readonly string Dir = Path.GetDirectoryName(typeof(Host).Assembly.Location);
        /// <summary>
        /// Counter for temporary file names. Files are numbered 1.ifc, 2.ifc and so on within a
        /// run, so files left from an earlier run are overwritten.
        /// </summary>
        static int s_files;

        public static string Data(string name) => Path.Combine(Dir, "data", name);

        public static Document NewProject() => new Application().NewProjectDocument("P");

        // the context as Command.Execute sets it up
        public static ImportParameters Context(Document project) => new ImportParameters
        {
            UiApp = new UIApplication(project.Application) { ActiveUIDocument = new UIDocument(project) },
            App = project.Application,
            Doc = project
        };

        // Command.Execute: read and import in one transaction group, kept on success. On a thread of its own:
        // an import that ends in the warning about existing families waits on its message box, and fails here.
        public static bool Import(Document project, string fileName)
        {
            bool success = false;
            Exception error = null;
            // Both the result and any exception are captured inside the lambda because an
            // exception on another thread would not reach the test. The thread is a background
            // thread, so one still blocked after the timeout does not keep the test process alive.
            Thread thread = new Thread(() => { try { success = import(project, fileName); } catch (Exception e) { error = e; } }) { IsBackground = true };
            thread.Start();
            // A false Join means the import was still running after 30 seconds. The assertion
            // fails, and the blocked thread is left behind.
            Assert.True(thread.Join(TimeSpan.FromSeconds(30)), "the import waits on a message box");
            // Rethrows on the test thread and keeps the worker's original stack trace.
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
            return success;
        }

        static bool import(Document project, string fileName)
        {
            using (TransactionGroup group = new TransactionGroup(project))
            {
                group.Start("Rentera Import");
                ImportIfc importIfc = new ImportIfc(Context(project), project);
                bool success;
                try
                {
                    // The && means the boards are imported only if reading the file succeeded.
                    success = importIfc.readIfcFile(fileName) && importIfc.importElectricalDistributionBoards();
                }
                finally
                {
                    // Runs even when reading or importing throws. The exception then leaves the
                    // using block without Assimilate or RollBack being called.
                    importIfc.cleanup();
                }
                // Assimilate merges the group's transactions into one undo step. RollBack undoes
                // them all, so a failed import leaves the project unchanged.
                if (success) group.Assimilate(); else group.RollBack();
                return success;
            }
        }

        public static Document ImportNew(string fileName)
        {
            Document project = NewProject();
            Assert.True(Import(project, fileName));
            return project;
        }

        // a small IFC file of the given DATA lines
        public static string Ifc(string data, string schema = "IFC4")
        {
            // The counter is incremented before use, so the first file is 1.ifc.
            string fileName = Path.Combine(Dir, "tmp", ++s_files + ".ifc");
            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            File.WriteAllText(fileName, "ISO-10303-21;\nHEADER;\nFILE_DESCRIPTION((''),'2;1');\nFILE_NAME('t.ifc','',(''),(''),'','','');\n"
                + $"FILE_SCHEMA(('{schema}'));\nENDSEC;\nDATA;\n{data}\nENDSEC;\nEND-ISO-10303-21;\n");
            // Instances #1 to #9 are defined in Base, so DATA added after it has to use higher
            // numbers.
            return fileName;
        }

        // origin (#1), z axis (#2), placement (#3) and a 100 x 100 x 100 mm body (#9) for the DATA of small files
        public const string Base = @"#1=IFCCARTESIANPOINT((0.,0.,0.));
#2=IFCDIRECTION((0.,0.,1.));
#3=IFCAXIS2PLACEMENT3D(#1,$,$);
#4=IFCAXIS2PLACEMENT2D(#5,$);
#5=IFCCARTESIANPOINT((0.,0.));
#6=IFCRECTANGLEPROFILEDEF(.AREA.,$,#4,100.,100.);
#7=IFCEXTRUDEDAREASOLID(#6,#3,#2,100.);
#8=IFCSHAPEREPRESENTATION($,'Body','SweptSolid',(#7));
#9=IFCPRODUCTDEFINITIONSHAPE($,$,(#8));
";

        public static List<T> All<T>(Document doc) where T : Element =>
            new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>().ToList();

        public static Family Family(Document doc, string name) => All<Family>(doc).Single(f => f.Name == name);

        public static Document Edit(Document doc, string family) => doc.EditFamily(Family(doc, family));

        // the families loaded into doc (a family document holds its own family too)
        public static IEnumerable<string> Families(Document doc) =>
            All<Family>(doc).Where(f => f != doc.OwnerFamily).Select(f => f.Name).OrderBy(n => n);

        public static FamilyInstance Instance(Document doc, string family) => All<FamilyInstance>(doc).Single(i => i.Symbol.Family.Name == family);

        public static string Value(Document familyDoc, string parameter)
        {
            FamilyManager manager = familyDoc.FamilyManager;
            FamilyParameter p = manager.get_Parameter(parameter);
            // Gives null when the family has no parameter of that name. Otherwise it gives the
            // current type's value as a string.
            return p == null ? null : manager.CurrentType.AsString(p);
        }

        // a point or box in whole millimetres, e.g. "(600,0,0)-(1400,600,2200)"
        public static string Mm(XYZ p) => $"({Math.Round(p.X * Ft)},{Math.Round(p.Y * Ft)},{Math.Round(p.Z * Ft)})";
        /// <summary>
        /// A box is written as "min-max", e.g. a box from (1.9685, 0, 0) ft to (4.5932, 1.9685,
        /// 7.2178) ft gives "(600,0,0)-(1400,600,2200)".
        /// </summary>
        public static string Mm(BoundingBoxXYZ b) => Mm(b.Min) + "-" + Mm(b.Max);
        /// <summary>
        /// A null view asks for the element's model bounding box rather than one for a particular
        /// view.
        /// </summary>
        public static string Mm(Element e) => Mm(e.get_BoundingBox(null));

        /// <summary>
        /// The tolerance is in feet, so points must match to about 3e-7 mm.
        /// </summary>
        public static void Equal(XYZ expected, XYZ actual) => Assert.True(expected.IsAlmostEqualTo(actual, 1e-9), $"expected {expected}, got {actual}");
        public static XYZ Feet(double x, double y, double z) => new XYZ(x / Ft, y / Ft, z / Ft);
    }
}
