using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using com.apstex.ifctoolbox.ifc;
using Xunit;
using static Schaltschrank.Tests.Host;

namespace Schaltschrank.Tests
{
    // the rules, branches and error paths the jobs rest on
    public class RuleTests
    {
        // reads the file as the import does; the objects of class T and an IfcUtils on the read context
        static List<T> Read<T>(string fileName, out IfcUtils ifcUtils)
        {
            ImportParameters context = Context(NewProject());
            ImportIfc importIfc = new ImportIfc(context, context.Doc);
            try
            {
                Assert.True(importIfc.readIfcFile(fileName));
                ifcUtils = new IfcUtils(context);
                return context.Model.getCollection((java.lang.Class)typeof(T)).Cast<T>().ToList();
            }
            finally
            {
                importIfc.cleanup();
            }
        }

        // the copy of an IFC4X3 file, read as IFC4
        static bool isIfc4(string fileName)
        {
            try
            {
                return File.ReadAllText(fileName).Contains("FILE_SCHEMA(('IFC4'));");
            }
            catch (Exception)
            {
                return false; // another's temporary file
            }
        }

        [Fact]
        public void SafeNames_AvoidGroupsAndFamiliesOfTheSameName()
        {
            Document project = ImportNew(Data("group.ifc"));

            Assert.True(Import(project, Ifc(Base + @"#10=IFCELECTRICDISTRIBUTIONBOARD('b',$,'Anlage G',$,$,$,$,$,$);
#11=IFCTRANSFORMER('t',$,'Anlage G',$,$,$,#9,$,$);
#12=IFCTRANSFORMER('u',$,'',$,$,$,#9,$,$);")));

            Assert.Equal(new[] { "Anlage G 1", "Anlage G 2", "Anlage G UV-A", "Anlage G UV-A Feld A1", "Trafo" }, Families(project));
        }

        [Fact]
        public void FieldNames_UniqueInTheImportAndTheProject()
        {
            Document project = ImportNew(Ifc("#10=IFCELECTRICDISTRIBUTIONBOARD('a',$,'B F',$,$,$,$,$,$);"));

            Assert.True(Import(project, Ifc(Base + @"#10=IFCELECTRICDISTRIBUTIONBOARD('b',$,'B',$,$,$,$,$,$);
#11=IFCBUILDINGELEMENTPART('f',$,'F',$,$,$,#9,$,$);
#12=IFCBUILDINGELEMENTPART('g',$,'F',$,$,$,#9,$,$);
#13=IFCBUILDINGELEMENTPART('h',$,'G',$,$,$,#9,$,$);
#14=IFCBUILDINGELEMENTPART('i',$,'G',$,$,$,#9,$,$);
#15=IFCBUILDINGELEMENTPART('j',$,'',$,$,$,#9,$,$);
#16=IFCRELAGGREGATES('r',$,$,$,#10,(#11,#12,#13,#14,#15));")));

            // "B F" stands in the project: the fields named F take "B 1" as prefix
            Assert.Equal(new[] { "B 1 F", "B 1 F 1", "B Feld", "B G", "B G 1" }, Families(Edit(project, "B")));
        }

        [Fact]
        public void Ports_GoToTheFieldWhoseBoxHoldsThem_DuctConnectorsOnlyForBusbars()
        {
            // field B at x = 1000; ports above it at 300 (within the box's 1 ft z tolerance) and 500 (beyond it),
            // and one on field A that Pset_DistributionPortCommon marks as no busbar
            Document board = Edit(ImportNew(Ifc(Base + @"#10=IFCELECTRICDISTRIBUTIONBOARD('b',$,'X',$,$,$,$,$,$);
#11=IFCBUILDINGELEMENTPART('f',$,'A',$,$,$,#9,$,$);
#12=IFCBUILDINGELEMENTPART('g',$,'B',$,$,#20,#9,$,$);
#13=IFCDISTRIBUTIONPORT('p',$,'P1',$,$,#21,#9,$,$,$);
#14=IFCDISTRIBUTIONPORT('q',$,'P2',$,$,#22,#9,$,$,$);
#15=IFCDISTRIBUTIONPORT('r',$,'P3',$,$,#23,#9,$,$,$);
#16=IFCRELAGGREGATES('s',$,$,$,#10,(#11,#12,#13,#14,#15));
#20=IFCLOCALPLACEMENT($,#30);
#21=IFCLOCALPLACEMENT($,#31);
#22=IFCLOCALPLACEMENT($,#32);
#23=IFCLOCALPLACEMENT($,#33);
#30=IFCAXIS2PLACEMENT3D(#40,$,$);
#31=IFCAXIS2PLACEMENT3D(#41,$,$);
#32=IFCAXIS2PLACEMENT3D(#42,$,$);
#33=IFCAXIS2PLACEMENT3D(#43,$,$);
#40=IFCCARTESIANPOINT((1000.,0.,0.));
#41=IFCCARTESIANPOINT((1000.,0.,300.));
#42=IFCCARTESIANPOINT((1000.,0.,500.));
#43=IFCCARTESIANPOINT((0.,0.,100.));
#50=IFCPROPERTYSINGLEVALUE('Busbar head connection',$,IFCBOOLEAN(.F.),$);
#51=IFCPROPERTYSET('t',$,'Pset_DistributionPortCommon',$,(#50));
#52=IFCRELDEFINESBYPROPERTIES('u',$,$,$,(#15),#51);")), "X");

            Document a = Edit(board, "X A"), b = Edit(board, "X B");
            Assert.Single(All<Extrusion>(b), e => e.Subcategory.Name == "Connector");
            ConnectorElement duct = Assert.Single(All<ConnectorElement>(b));
            Assert.Equal(Domain.DomainHvac, duct.Domain);
            Equal(Feet(1000, 0, 400), duct.CoordinateSystem.Origin);
            Assert.Single(All<Extrusion>(a), e => e.Subcategory.Name == "Connector");
            Assert.Empty(All<ConnectorElement>(a));
        }

        [Fact]
        public void StringProperties_OfEachKind_NullForAMissingSet()
        {
            IfcObject proxy = Read<IfcObject>(Ifc(@"#1=IFCBUILDINGELEMENTPROXY('p',$,'X',$,$,$,$,$,$);
#2=IFCPROPERTYSET('s',$,'P',$,(#10,#11,#12,#13,#14,#15,#16,#17,#18,#19,#20,#21,#22,#23,#24,#25,#26,#27));
#3=IFCRELDEFINESBYPROPERTIES('r',$,$,$,(#1),#2);
#10=IFCPROPERTYSINGLEVALUE('Label',$,IFCLABEL('L'),$);
#11=IFCPROPERTYSINGLEVALUE('Id',$,IFCIDENTIFIER('I'),$);
#12=IFCPROPERTYSINGLEVALUE('Text',$,IFCTEXT('T'),$);
#13=IFCPROPERTYSINGLEVALUE('Length',$,IFCLENGTHMEASURE(1400.),$);
#14=IFCPROPERTYSINGLEVALUE('Current',$,IFCELECTRICCURRENTMEASURE(630.),$);
#15=IFCPROPERTYSINGLEVALUE('Voltage',$,IFCELECTRICVOLTAGEMEASURE(400.),$);
#16=IFCPROPERTYSINGLEVALUE('Frequency',$,IFCFREQUENCYMEASURE(50.),$);
#17=IFCPROPERTYSINGLEVALUE('Yes',$,IFCBOOLEAN(.T.),$);
#18=IFCPROPERTYSINGLEVALUE('No',$,IFCBOOLEAN(.F.),$);
#19=IFCPROPERTYSINGLEVALUE('Mass',$,IFCMASSMEASURE(2350.),$);
#20=IFCPROPERTYSINGLEVALUE('Temperature',$,IFCTHERMODYNAMICTEMPERATUREMEASURE(313.),$);
#21=IFCPROPERTYSINGLEVALUE('Power',$,IFCPOWERMEASURE(1000000.),$);
#22=IFCPROPERTYSINGLEVALUE('Taps',$,IFCPOSITIVEINTEGER(5),$);
#23=IFCPROPERTYSINGLEVALUE('Count',$,IFCINTEGER(7),$);
#24=IFCPROPERTYBOUNDEDVALUE('Tap voltage',$,IFCELECTRICVOLTAGEMEASURE(21000.),IFCELECTRICVOLTAGEMEASURE(19000.),$,$);
#25=IFCPROPERTYBOUNDEDVALUE('Current range',$,IFCELECTRICCURRENTMEASURE(1600.),IFCELECTRICCURRENTMEASURE(630.),$,$);
#26=IFCPROPERTYSINGLEVALUE('Ratio',$,IFCREAL(0.5),$);
#27=IFCPROPERTYSINGLEVALUE('Label',$,IFCLABEL('second'),$);"), out IfcUtils ifcUtils).Single();

            Assert.Equal(new Dictionary<string, string>
            {
                ["Label"] = "L", ["Id"] = "I", ["Text"] = "T", ["Length"] = "1400", ["Current"] = "630", ["Voltage"] = "400",
                ["Frequency"] = "50", ["Yes"] = "true", ["No"] = "false", ["Mass"] = "2350", ["Temperature"] = "313",
                ["Power"] = "1000000", ["Taps"] = "5", ["Count"] = "7", ["Tap voltage"] = "21000", ["Current range"] = "1600",
            }, ifcUtils.getStringProperties("P", proxy));
            Assert.Null(ifcUtils.getStringProperties("Q", proxy));
        }

        [Fact]
        public void GlobalPlacement_ComposesRelativePlacementsInFeet()
        {
            // at (1000, 0, 0) turned by 90 degrees about z; in it at (100, 0, 0) with z along its x; in that 50 along y (2D)
            List<IfcLocalPlacement> placements = Read<IfcLocalPlacement>(Ifc(@"#1=IFCLOCALPLACEMENT($,#2);
#2=IFCAXIS2PLACEMENT3D(#3,#4,#5);
#3=IFCCARTESIANPOINT((1000.,0.,0.));
#4=IFCDIRECTION((0.,0.,1.));
#5=IFCDIRECTION((0.,1.,0.));
#6=IFCLOCALPLACEMENT(#1,#7);
#7=IFCAXIS2PLACEMENT3D(#8,#9,#5);
#8=IFCCARTESIANPOINT((100.,0.,0.));
#9=IFCDIRECTION((1.,0.,0.));
#10=IFCLOCALPLACEMENT(#6,#11);
#11=IFCAXIS2PLACEMENT2D(#12,$);
#12=IFCCARTESIANPOINT((0.,50.));"), out IfcUtils ifcUtils);

            Transform placement = ifcUtils.getGlobalPlacement(placements[2]);

            Equal(Feet(1000, 100, 50), placement.Origin);
            Equal(-XYZ.BasisX, placement.BasisX);
            Equal(XYZ.BasisZ, placement.BasisY);
            Equal(XYZ.BasisY, placement.BasisZ);
            Equal(XYZ.Zero, ifcUtils.getGlobalPlacement(null).Origin);
        }

        [Theory]
        [InlineData("Rated current", "Rated current")]
        [InlineData("[a]{b}|c;d<e>f?g'h~i\\j:k", "a  b  c d e f g h i j k")]
        [InlineData("\tUV-1\r\n", "UV-1")]
        public void LegalParameterName_IllegalAndControlCharactersBecomeSpacesThenTrimmed(string name, string legal)
        {
            Assert.Equal(legal, RevitUtils.createRevitLegalParameterName(name));
        }

        [Fact]
        public void MirroredTransformAndSameDirection()
        {
            Transform transform = Transform.Identity;
            Assert.False(RevitUtils.isMirrored(transform));
            transform.BasisX = -XYZ.BasisX;
            Assert.True(RevitUtils.isMirrored(transform));

            Assert.True(RevitUtils.sameDirection(new XYZ(2, 0, 0), XYZ.BasisX));
            Assert.False(RevitUtils.sameDirection(-XYZ.BasisX, XYZ.BasisX));
            Assert.False(RevitUtils.sameDirection(XYZ.BasisY, XYZ.BasisX));
        }

        [Fact]
        public void WallBoxNames_LegalNameOrChargingUnit_PlusGuid()
        {
            Document project = ImportNew(Ifc(Base + @"#10=IFCBUILDINGELEMENTPROXY('0Guid1',$,'WB:1',$,$,$,#9,$,$);
#11=IFCBUILDINGELEMENTPROXY('0Guid2',$,'',$,$,$,#9,$,$);"));

            Assert.Equal(new[] { "ChargingUnit0Guid2", "WB 10Guid1" }, Families(project));
        }

        [Fact]
        public void OtherSchema_IsRefusedAndNothingIsImported()
        {
            Document project = NewProject();

            NotSupportedException refused = Assert.Throws<NotSupportedException>(() =>
                Import(project, Ifc(Base + "#10=IFCTRANSFORMER('t',$,'T',$,$,$,#9,$,$);", "IFC2X3")));

            Assert.Contains("IFC2X3", refused.Message);
            Assert.Empty(new FilteredElementCollector(project));
        }

        [Fact]
        public void Ifc4x3Header_IsReadThroughACopyThatCleanupDeletes()
        {
            string fileName = Ifc("#1=IFCELECTRICDISTRIBUTIONBOARD('b',$,'B',$,$,$,$,$,$);", "IFC4X3");
            ImportParameters context = Context(NewProject());
            ImportIfc importIfc = new ImportIfc(context, context.Doc);
            string[] before = Directory.GetFiles(Path.GetTempPath());

            Assert.True(importIfc.readIfcFile(fileName));

            Assert.Single(context.Model.getCollection((java.lang.Class)typeof(IfcElectricDistributionBoard)));
            string copy = Assert.Single(Directory.GetFiles(Path.GetTempPath()).Except(before), isIfc4);
            Assert.Contains("'IFC4X3'", File.ReadAllText(fileName));
            importIfc.cleanup();
            Assert.False(File.Exists(copy));
            Assert.Null(context.Model);
        }

        [Fact]
        public void NothingToImport_ReturnsFalseAndLeavesTheProjectUnchanged()
        {
            // a proxy that is part of something else is no wall box
            Document project = NewProject();

            Assert.False(Import(project, Ifc(Base + @"#10=IFCBUILDINGELEMENTPART('f',$,'F',$,$,$,#9,$,$);
#11=IFCBUILDINGELEMENTPROXY('p',$,'Void',$,$,$,#9,$,$);
#12=IFCRELAGGREGATES('r',$,$,$,#10,(#11));")));

            Assert.Empty(new FilteredElementCollector(project));
        }
    }
}
