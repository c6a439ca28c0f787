using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;
using static Schaltschrank.Tests.Host;

namespace Schaltschrank.Tests
{
    // one test for each job the add-in does
    public class JobTests
    {
        const string WallBox = "Wall box2XQ$n5SLP5MBLyL442paFx";
        static readonly string AddInDir = Path.GetDirectoryName(typeof(Command).Assembly.Location);

        // Revit's start: the application class named by the manifest, created from the add-in's assembly
        static PushButton Start(UIControlledApplication uiApp)
        {
            XElement addIn = XDocument.Load(Path.Combine(AddInDir, "Schaltschrank.addin")).Root.Element("AddIn");
            Assert.Equal(Path.GetFileName(typeof(Command).Assembly.Location), (string)addIn.Element("Assembly"));
            IExternalApplication app = (IExternalApplication)typeof(Command).Assembly.CreateInstance((string)addIn.Element("FullClassName"));
            Assert.Equal(Result.Succeeded, app.OnStartup(uiApp));
            RibbonPanel panel = Assert.Single(uiApp.GetRibbonPanels("Siemens"));
            Assert.Equal("SIMARIS Project", panel.Name);
            return Assert.IsType<PushButton>(Assert.Single(panel.GetItems()));
        }

        [Fact]
        public void Start_AddsTabPanelAndImportButton()
        {
            PushButton button = Start(new UIControlledApplication(new Application()));

            Assert.Equal("SIMARIS\nImport", button.ItemText);
            Assert.Equal("Import Electric Distribution Boards", button.ToolTip);
            Assert.Equal(typeof(Command).Assembly.Location, button.AssemblyName);
            Assert.Equal(typeof(Command).FullName, button.ClassName);
            Assert.IsAssignableFrom<IExternalCommandAvailability>(typeof(Command).Assembly.CreateInstance(button.AvailabilityClassName));
            string image = Assert.IsType<BitmapImage>(button.LargeImage).UriSource.LocalPath;
            Assert.Equal(Path.Combine(AddInDir, "IfcImport_32x32.png"), image);
            Assert.True(File.Exists(image));
        }

        [Fact]
        public void Start_ReusesAnExistingSiemensTab()
        {
            UIControlledApplication uiApp = new UIControlledApplication(new Application());
            uiApp.CreateRibbonTab("Siemens");

            Start(uiApp);

            Assert.Single(Autodesk.Windows.ComponentManager.Ribbon.Tabs, t => t.Id == "Siemens");
        }

        [Fact]
        public void ApplicationInitialized_HidesTheButtonText()
        {
            UIControlledApplication uiApp = new UIControlledApplication(new Application());
            Start(uiApp);
            Autodesk.Windows.RibbonItem item = Autodesk.Windows.ComponentManager.Ribbon.Tabs.Single().Panels.Single().Source.Items.Single();
            Assert.True(item.ShowText);

            uiApp.ControlledApplication.RaiseApplicationInitialized();

            Assert.False(item.ShowText);
        }

        [Theory]
        [InlineData("none", false)]
        [InlineData("family", false)]
        [InlineData("project", true)]
        public void CommandAvailability_OnlyWhileAProjectIsActive(string document, bool available)
        {
            PushButton button = Start(new UIControlledApplication(new Application()));
            IExternalCommandAvailability availability =
                (IExternalCommandAvailability)Assembly.LoadFrom(button.AssemblyName).CreateInstance(button.AvailabilityClassName);
            Application app = new Application();
            UIApplication uiApp = new UIApplication(app);
            if (document != "none")
                uiApp.ActiveUIDocument = new UIDocument(document == "family"
                    ? app.NewFamilyDocument(Path.Combine(AddInDir, "DistributionBoard.rft")) : app.NewProjectDocument("P"));

            Assert.Equal(available, availability.IsCommandAvailable(uiApp, new CategorySet()));
        }

        [Fact]
        public void Board_BecomesAPlacedFamilyWithFieldsLabelsBusbarConnectorVoidAndParameters()
        {
            Document project = ImportNew(Data("board.ifc"));

            Assert.Equal("Electrical Equipment", Family(project, "UV-1").FamilyCategory.Name);
            Transform placement = Instance(project, "UV-1").GetTransform();
            Equal(Feet(5000, 3000, 0), placement.Origin);
            Equal(XYZ.BasisY, placement.BasisX);

            // fields: nested shared families, drawn relative to the board, labelled with their names
            Document board = Edit(project, "UV-1");
            Assert.Equal(new[] { "UV-1 Feld 1", "UV-1 Feld 2" }, Families(board));
            Assert.Equal(1, Family(board, "UV-1 Feld 1").get_Parameter(BuiltInParameter.FAMILY_SHARED).AsInteger());
            Document field1 = Edit(board, "UV-1 Feld 1"), field2 = Edit(board, "UV-1 Feld 2");
            Assert.Equal("(600,0,0)-(1400,600,2200)", Mm(All<Extrusion>(field2).First()));
            ModelText label = Assert.Single(All<ModelText>(field1));
            Assert.Equal("Feld 1", label.Text);
            BoundingBoxXYZ box = label.get_BoundingBox(null);
            Assert.Equal(300, System.Math.Round((box.Min.X + box.Max.X) / 2 * Ft));
            Assert.Equal(2200, System.Math.Round(box.Min.Z * Ft));

            // the busbar port lies in field 2: a duct connector on its top; the port in field 1 is no busbar
            ConnectorElement duct = Assert.Single(All<ConnectorElement>(field2));
            Assert.Equal(Domain.DomainHvac, duct.Domain);
            Equal(Feet(1000, 300, 2200), duct.CoordinateSystem.Origin);
            Assert.Empty(All<ConnectorElement>(field1));
            Assert.Single(All<Extrusion>(field1), e => e.Subcategory.Name == "Connector");

            // the provision for void, relative to the board
            Assert.Equal("(800,150,-100)-(1200,450,0)", Mm(Assert.Single(All<Extrusion>(board))));

            // properties: manufacturer and product as they are, board properties with " (IFC)" but the order number
            Assert.Equal("Siemens", Value(board, "Manufacturer"));
            Assert.Equal("SIVACON S8", Value(board, "Model"));
            Assert.Equal("Schaltanlage", Value(board, "Product"));
            Assert.Equal("1600", Value(board, "Rated current (IFC)"));
            Assert.Equal("8PQ9400-0BA11", Value(board, "Order number Busbar head connection"));
            Assert.Null(Value(board, "Order number Busbar head connection (IFC)"));
            Assert.Equal("Incoming feeder", Value(field1, "Field type (IFC)"));
        }

        [Fact]
        public void GroupBoard_BecomesAGroupWithSharedParametersOfItsType()
        {
            Document project = ImportNew(Data("group.ifc"));

            Group group = Assert.Single(All<Group>(project));
            Assert.Equal("Anlage G", group.GroupType.Name);
            FamilyInstance member = (FamilyInstance)project.GetElement(Assert.Single(group.GetMemberIds()));
            Assert.Equal("Anlage G UV-A", member.Symbol.Family.Name);
            Equal(Feet(500, 0, 0), member.GetTransform().Origin);
            // the nested board's family: its own plinth and label, its field a nested family above it
            Document board = Edit(project, "Anlage G UV-A");
            Assert.Equal(new[] { "Anlage G UV-A Feld A1" }, Families(board));
            Assert.Equal("(-300,-250,0)-(300,250,300)", Mm(Assert.Single(All<Extrusion>(board))));
            Assert.Equal(300, Math.Round(Assert.Single(All<ModelText>(board)).get_BoundingBox(null).Min.Z * Ft));
            Assert.Equal("(-250,-150,300)-(250,150,2000)", Mm(Assert.Single(All<Extrusion>(Edit(board, "Anlage G UV-A Feld A1")))));
            Assert.DoesNotContain("Anlage G", Families(project));

            // Siemens_Import_Preference is left out
            Assert.Equal(new Dictionary<string, string> { ["Manufacturer (IFC)"] = "Siemens", ["Product name (IFC)"] = "SIVACON S8", ["Rated current (IFC)"] = "630" },
                group.GroupType.Parameters.ToDictionary(p => p.Definition.Name, p => p.AsString()));
            Assert.All(group.GroupType.Parameters, p => Assert.IsType<ExternalDefinition>(p.Definition));
            Assert.Equal("", project.Application.SharedParametersFilename);
        }

        [Fact]
        public void Transformer_BecomesAFamilyWithPartElectricalConnectorAndPropertySets()
        {
            Document project = ImportNew(Data("board.ifc"));

            Equal(Feet(10000, 3000, 0), Instance(project, "T1").GetTransform().Origin);
            Document trafo = Edit(project, "T1");
            Assert.Equal("T1", Assert.Single(All<ModelText>(trafo)).Text);
            Assert.Equal("(-750,-450,0)-(750,450,1800)", Mm(All<Extrusion>(trafo).First()));

            // the part: a nested family placed in the transformer's, drawn relative to the transformer
            Assert.Equal(new[] { "T1 Fan" }, Families(trafo));
            Equal(XYZ.Zero, Instance(trafo, "T1 Fan").GetTransform().Origin);
            Assert.Equal("(750,-300,0)-(950,300,400)", Mm(Assert.Single(All<Extrusion>(Edit(trafo, "T1 Fan")))));

            ConnectorElement connector = Assert.Single(All<ConnectorElement>(trafo));
            Assert.Equal(Domain.DomainElectrical, connector.Domain);
            Equal(Feet(400, 0, 1800), connector.CoordinateSystem.Origin);
            Assert.Equal("LV terminal", connector.get_Parameter(BuiltInParameter.RBS_CONNECTOR_DESCRIPTION).AsString());
            const double internalUnits = 10.763910416709722; // V and VA in Revit's units
            Assert.Equal(400 * internalUnits, connector.get_Parameter(BuiltInParameter.RBS_ELEC_VOLTAGE).AsDouble(), 6);
            Assert.Equal(400 * 1443 * internalUnits, connector.get_Parameter(BuiltInParameter.RBE_ELEC_APPARENT_LOAD).AsDouble(), 3);

            Assert.Equal("Siemens", Value(trafo, "Manufacturer"));
            Assert.Equal("20000", Value(trafo, "PrimaryVoltage"));
            Assert.Equal("1000000", Value(trafo, "Rated power (IFC)"));

            // a body without a horizontal extrusion: the label stands on top of the middle of its box
            Document labels = ImportNew(Ifc(Base + @"#11=IFCTRANSFORMER('b',$,'B',$,$,$,#17,$,$);
#17=IFCPRODUCTDEFINITIONSHAPE($,$,(#18));
#18=IFCSHAPEREPRESENTATION($,'Body','Tessellation',(#19));
#19=IFCPOLYGONALFACESET(#20,.T.,(#21,#22,#23,#24),$);
#20=IFCCARTESIANPOINTLIST3D(((200.,200.,0.),(300.,200.,0.),(200.,300.,0.),(200.,200.,100.)));
#21=IFCINDEXEDPOLYGONALFACE((1,3,2));
#22=IFCINDEXEDPOLYGONALFACE((1,2,4));
#23=IFCINDEXEDPOLYGONALFACE((2,3,4));
#24=IFCINDEXEDPOLYGONALFACE((3,1,4));"));
            Equal(Feet(250, 250, 100), ((LocationPoint)Assert.Single(All<ModelText>(Edit(labels, "B"))).Location).Point);
        }

        [Fact]
        public void WallBox_BecomesAFamilyInstanceAtItsPlacement()
        {
            Document project = ImportNew(Data("geometry.ifc"));

            Assert.Equal("Electrical Equipment", Family(project, WallBox).FamilyCategory.Name);
            Equal(Feet(1000, 2000, 0), Instance(project, WallBox).GetTransform().Origin);
            Document box = Edit(project, WallBox);
            Assert.Equal("Wall box", Assert.Single(All<ModelText>(box)).Text);
            Assert.Equal("Siemens", Value(box, "Manufacturer"));
        }

        [Fact]
        public void Geometry_EveryProfileRevolutionFaceSetMappedItemAndColour()
        {
            Document box = Edit(ImportNew(Data("geometry.ifc")), WallBox);

            List<Extrusion> extrusions = All<Extrusion>(box);
            Assert.Equal(new[]
            {
                "(-200,-150,0)-(200,150,800)",     // rectangle
                "(-100,-50,800)-(100,50,850)",     // hollow rectangle
                "(-50,-50,800)-(50,50,820)",       // circle
                "(-60,-60,800)-(60,60,830)",       // hollow circle
                "(0,0,800)-(100,50,810)",          // polyline
                "(0,0,800)-(150,100,810)",         // indexed poly curve with an arc
                "(-100,-100,800)-(100,100,805)",   // polyline with a void
                "(-80,-80,800)-(80,80,805)",       // circle with a void
                "(-200,-150,800)-(200,150,805)",   // composite: rectangle
                "(-50,-50,800)-(50,50,805)",       //   and circle
                "(-200,60,800)-(-50,140,805)",     // composite curve: a trimmed circle off the origin, with a void
                "(-300,-250,0)-(300,250,1200)",    // clearance
            }, extrusions.Select(Mm));
            // planar faces: two caps and one for each straight edge, voids included
            Assert.Equal(new[] { 6, 10, 2, 2, 6, 5, 10, 6, 6, 2, 9, 6 },
                extrusions.Select(e => ((Solid)e.get_Geometry(new Options()).Single()).Faces.Size));

            // the hollow rectangle's wall: 10 mm all round
            Assert.Equal(new[] { -100.0, -90, 90, 100 }, ((Solid)extrusions[1].get_Geometry(new Options()).Single()).Faces
                .Cast<PlanarFace>().Where(f => f.FaceNormal.Z == 0 && f.FaceNormal.Y == 0).Select(f => Math.Round(f.Origin.X * 304.8, 3)).OrderBy(x => x));
            Assert.Equal("(-110,-20,690)-(110,20,800)", Mm(Assert.Single(All<Revolution>(box))));
            Assert.Equal("(0,0,900)-(100,100,1000)", Mm(Assert.Single(All<DirectShape>(box))));
            // a mapped item whose map gives no body (an I-shape profile) is left out
            Assert.Equal(new[] { "S_MappedRep_73" }, Families(box));
            Equal(Feet(0, 0, 1100), Instance(box, "S_MappedRep_73").GetTransform().Origin);
            Assert.Equal("(-15,-15,0)-(15,15,30)", Mm(Assert.Single(All<Extrusion>(Edit(box, "S_MappedRep_73")))));

            // colours: a styled item gets its own subcategory and material, black counts as unstyled
            CategoryNameMap subcategories = box.OwnerFamily.FamilyCategory.SubCategories;
            Assert.Equal(new[] { "Body (128, 128, 128)", "Body (255, 0, 0)", "Clearance", "FieldNames" }, subcategories.Select(c => c.Name).OrderBy(n => n));
            Assert.Equal(new[] { "Body (255, 0, 0)", "Body (128, 128, 128)" }, extrusions.Take(2).Select(e => e.Subcategory.Name));
            Material red = subcategories["Body (255, 0, 0)"].Material;
            Assert.Equal(new[] { 255, 0, 0, 0 }, new[] { red.Color.Red, red.Color.Green, red.Color.Blue, red.Transparency });
            Assert.Equal("Clearance", extrusions.Last().Subcategory.Name);
            Assert.Equal(80, subcategories["Clearance"].Material.Transparency);
        }
    }
}
