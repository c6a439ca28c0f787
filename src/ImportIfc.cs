/*
 * Reads an IFC file into the shared ImportParameters model and creates Revit content from its
 * electric distribution boards, transformers and building element proxies. readIfcFile must run
 * first. It may rewrite an IFC4X3 schema header to IFC4 in a temporary copy, sets the length
 * factor to millimetres-to-feet, and loads the model. cleanup afterwards releases the model and
 * deletes the temporary file. Family-based imports fill a temporary family document from an .rft
 * template through ElementImporter, load it into the main document, and place one instance at the
 * element's global placement. A shared flag collects name clashes for a single warning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using System.Reflection;
using Autodesk.Revit.DB;
using com.apstex.ifctoolbox.ifc;

namespace Schaltschrank
{
    public class ImportIfc
    {
        /// <summary>
        /// 304.8 mm make one foot, Revit's internal length unit. readIfcFile stores this as the
        /// length factor, so IFC lengths are read as millimetres.
        /// </summary>
        private const double mmtoFeet = 1 / 304.8;

        private ImportParameters m_context;
        private Document m_mainDoc = null;
        private RevitUtils m_revitUtils = null;
        private IfcUtils m_ifcUtils = null;
        /// <summary>
        /// Reset at the start of each import run and set by any placement that reports an already
        /// existing family. It drives the final warning.
        /// </summary>
        private bool m_familyExisting;
        /// <summary>
        /// Temporary file created by readIfcFile and deleted by cleanup.
        /// </summary>
        private string m_copyFileName;

        public ImportIfc(ImportParameters context, Document mainDoc)
        {
            m_context = context;
            m_mainDoc = mainDoc;
            m_revitUtils = new RevitUtils(m_context);

            m_ifcUtils = new IfcUtils(m_context);
        }

        /// <summary>
        /// Drops the loaded model before deleting the temporary copy, and swallows any deletion
        /// error. Path.GetTempFileName creates an empty file even when no rewrite happened, so this
        /// also removes that file.
        /// </summary>
        public void cleanup()
        {
            if (m_copyFileName != null && File.Exists(m_copyFileName))
            {
                m_context.Model = null;
                try
                {
                    File.Delete(m_copyFileName);
                }
                catch (Exception)
                {
                    // ignore it
                }
            }
        }

        /// <summary>
        /// Makes two passes. The first only checks whether searchTerm occurs on any line. Only then
        /// is the file read again, with every line written out and all occurrences replaced.
        /// Returns whether a copy was written. Output is appended, so outputFile must start empty,
        /// as a new temp file does.
        /// </summary>
        static bool createFileCopyWithReplacedTextIfNecessary(string originalFile, string outputFile, string searchTerm, string replaceTerm)
        {
            string line;
            bool replace = false;

            using (FileStream fileStream = File.OpenRead(originalFile))
            using (StreamReader reader = new StreamReader(fileStream))
            {
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Contains(searchTerm))
                    {
                        replace = true;
                    }
                }
            }

            if (replace)
            {
                using (FileStream fileStreamIn = File.OpenRead(originalFile))
                using (StreamReader reader = new StreamReader(fileStreamIn))
                using (StreamWriter writer = File.AppendText(outputFile))
                {
                    while ((line = reader.ReadLine()) != null)
                    {
                        writer.WriteLine(line.Replace(searchTerm, replaceTerm));
                    }
                    writer.Flush();
                    writer.Close();
                }
            }
            return replace;
        }

        /// <summary>
        /// Lets the user pick an .ifc file. Cancelling returns false and leaves the model
        /// untouched.
        /// </summary>
        public bool readIfcFile()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "IFC files (*.ifc)|*.ifc";
            if (openFileDialog.ShowDialog() != DialogResult.OK)
            {
                return false;
            }
            return readIfcFile(openFileDialog.FileName);
        }

        public bool readIfcFile(string fileName)
        {
            m_copyFileName = Path.GetTempFileName();
            // The quoted search term matches the schema name as written in the STEP header. If it
            // is found, the model is read from the rewritten copy instead of the chosen file.
            if (createFileCopyWithReplacedTextIfNecessary(fileName, m_copyFileName, "'IFC4X3'", "'IFC4'"))
            {
                fileName = m_copyFileName;
            }
            // The factor must be in place before IfcUtils converts any geometry from this model.
            m_context.lenghtUnitConversionFactor = mmtoFeet;
            m_context.Model = new com.apstex.ifctoolbox.ifcmodel.IfcModel();
            m_context.Model.readStepFile(fileName);
            return true;
        }

        /// <summary>
        /// Imports all top-level boards, then all transformers, then top-level building element
        /// proxies, and returns true if at least one import succeeded. Boards are sorted into group
        /// and family-instance lists before any of them is imported. MappedItemManager is
        /// initialised for the main document first and cleaned up at the end.
        /// </summary>
        public bool importElectricalDistributionBoards()
        {
            bool success = false;

            MappedItemManager.init(m_mainDoc);

            m_familyExisting = false;

            java.lang.Class distBoardClass = (java.lang.Class)typeof(IfcElectricDistributionBoard);
            java.util.Iterator distBoardInstances = m_context.Model.getCollection(distBoardClass).iterator();

            List<IfcElectricDistributionBoard> familyInstanceBoards = new List<IfcElectricDistributionBoard>();
            List<IfcElectricDistributionBoard> groupBoards = new List<IfcElectricDistributionBoard>();
            java.lang.Class elementClass;

            while (distBoardInstances.hasNext())
            {
                IfcElectricDistributionBoard board = distBoardInstances.next() as IfcElectricDistributionBoard;
                if (board != null)
                {
                    // A null Decomposes inverse means the board is not part of an aggregate, so
                    // only such boards are imported here.
                    if (board.getDecomposes_Inverse() == null)
                    {
                        if (importAsGroup(board))
                        {
                            groupBoards.Add(board);
                        }
                        else
                        {
                            familyInstanceBoards.Add(board);
                        }
                    }
                }
            }

            // Grouped boards are imported before family-instance boards. createSafeName checks
            // both families and groups, so names taken in this loop give later clashing names a
            // numeric suffix.
            foreach (IfcElectricDistributionBoard board in groupBoards)
            {
                if (importElectricDistributionBoardAsGroup(board))
                {
                    success = true;
                }
            }

            foreach (IfcElectricDistributionBoard board in familyInstanceBoards)
            {
                if (importElectricDistributionBoardAsFamilyInstance(board))
                {
                    success = true;
                }
            }

            elementClass = (java.lang.Class)typeof(IfcTransformer);
            java.util.Iterator IfcTransformerInstances = m_context.Model.getCollection(elementClass).iterator();

            // Transformers are imported without a Decomposes filter, unlike boards and proxies.
            while (IfcTransformerInstances.hasNext())
            {
                IfcTransformer transformer = IfcTransformerInstances.next() as IfcTransformer;
                if (transformer != null)
                {
                    if (importTransformer(transformer)!=null)
                    {
                        success = true;
                    }
                }
            }
            elementClass = (java.lang.Class)typeof(IfcBuildingElementProxy);
            java.util.Iterator IfcBuildingElementProxyInstances = m_context.Model.getCollection(elementClass).iterator();

            while (IfcBuildingElementProxyInstances.hasNext())
            {
                IfcBuildingElementProxy wallBox = IfcBuildingElementProxyInstances.next() as IfcBuildingElementProxy;
                if (wallBox != null && wallBox.getDecomposes_Inverse() == null)
                {
                    if (importWallBox(wallBox) != null)
                    {
                        success = true;
                    }
                }
            }
            // One warning covers every clash found in this run.
            if (m_familyExisting)
            {
                MessageBox.Show("Not all objects could be imported because \nfamilies of the same name were already existing in the document", "Warning");
            }

            MappedItemManager.cleanup();

            return success;
        }

        /// <summary>
        /// Uses alternativeName for a null or empty name, otherwise a Revit-legal form of it. It
        /// then appends a space and a counter starting at 1 until neither a family nor a group in
        /// the main document has that name. Example: if family Board exists the result is Board 1,
        /// or Board 2 when Board 1 is also taken.
        /// </summary>
        private string createSafeName(string name, string alternativeName)
        {

            if (string.IsNullOrEmpty(name))
            {
                name = alternativeName;
            }
            else
            {
                name = RevitUtils.createRevitLegalParameterName(name);
            }

            string newName = name;
            int count = 0;
            while (m_revitUtils.getFamily(m_mainDoc, newName) != null || m_revitUtils.getGroup(m_mainDoc, newName) != null)
            {
                newName = string.Format(name + " {0:D}", ++count);
            }

            return newName;
        }

        /// <summary>
        /// Imports the board's geometry straight into the main document, which ElementImporter gets
        /// as both of its documents. The created ids become a new group named grpName, and the
        /// board's properties go onto the group type as shared parameters. Returns whether a group
        /// was placed.
        /// </summary>
        public bool importElectricDistributionBoardAsGroup(IfcElectricDistributionBoard board)
        {
            Group grp = null;


            string grpName = createSafeName(board.getName().getDecodedValue(), "Anlage");

            ElementImporter elementImporter = new ElementImporter(m_context, m_mainDoc, m_mainDoc);

            if (elementImporter.importBoard(board, grpName))
            {
                grp = m_revitUtils.placeNewGroup(m_mainDoc, grpName, elementImporter.getIds());
                if (grp != null)
                {
                    elementImporter.importPropertiesAsSharedParameters(board, grp.GroupType);
                }
            }

            return (grp != null);
        }

        /// <summary>
        /// Builds a family from the DistributionBoard template, loads it into the main document,
        /// and places one instance at the board's global placement. Returns false when the template
        /// document is null, the board import fails, or no instance is placed.
        /// </summary>
        public bool importElectricDistributionBoardAsFamilyInstance(IfcElectricDistributionBoard board)
        {
            FamilyInstance familyInstance = null;

            string assemblydir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string familyTemplateFile = Path.Combine(assemblydir, "DistributionBoard.rft");

            Document tmpFamilyDoc = m_revitUtils.createNewFamilyDocumentFromTemplate(familyTemplateFile);
            m_revitUtils.setFamilyCategory(tmpFamilyDoc, BuiltInCategory.OST_ElectricalEquipment);
            if (tmpFamilyDoc != null)
            {
                string familyName = createSafeName(board.getName().getDecodedValue(), "Anlage");
                ElementImporter elementImporter = new ElementImporter(m_context, tmpFamilyDoc, m_mainDoc);

                if (elementImporter.importBoard(board, familyName))
                {
                    Family family = tmpFamilyDoc.LoadFamily(m_mainDoc);
                    // The temporary family document is closed without saving once its family has
                    // been loaded. The failure branch closes it too.
                    tmpFamilyDoc.Close(false);

                    // The first symbol of the loaded family is the one placed.
                    ElementId elId = family.GetFamilySymbolIds().First();
                    FamilySymbol symbol = m_mainDoc.GetElement(elId) as FamilySymbol;
                    Transform trans = m_ifcUtils.getGlobalPlacement(board.getObjectPlacement());

                    bool alreadyExisting;
                    m_revitUtils.placeNewFamilyInstance(symbol, familyName, trans, out familyInstance, out alreadyExisting);
                    if (alreadyExisting)
                    {
                        m_familyExisting = true;
                    }
                }
                else
                {
                    tmpFamilyDoc.Close(false);
                }
            }

            return (familyInstance != null);
        }

        /// <summary>
        /// Same flow as the board family import, but with the Transformer template, Trafo as the
        /// fallback name, and ElementImporter's transformer import. Returns the placed instance or
        /// null.
        /// </summary>
        public FamilyInstance importTransformer(IfcTransformer transformer)
        {
            FamilyInstance familyInstance = null;

            string assemblydir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string familyTemplateFile = Path.Combine(assemblydir, "Transformer.rft");

            Document tmpFamilyDoc = m_revitUtils.createNewFamilyDocumentFromTemplate(familyTemplateFile);
            m_revitUtils.setFamilyCategory(tmpFamilyDoc, BuiltInCategory.OST_ElectricalEquipment);
            if (tmpFamilyDoc != null)
            {
                string familyName = createSafeName(transformer.getName().getDecodedValue(), "Trafo");
                ElementImporter elementImporter = new ElementImporter(m_context, tmpFamilyDoc, m_mainDoc);

                if (elementImporter.importTransformer(transformer, familyName))
                {
                    Family family = tmpFamilyDoc.LoadFamily(m_mainDoc);
                    tmpFamilyDoc.Close(false);

                    ElementId elId = family.GetFamilySymbolIds().First();
                    FamilySymbol symbol = m_mainDoc.GetElement(elId) as FamilySymbol;
                    Transform trans = m_ifcUtils.getGlobalPlacement(transformer.getObjectPlacement());

                    bool alreadyExisting;
                    m_revitUtils.placeNewFamilyInstance(symbol, familyName, trans, out familyInstance, out alreadyExisting);
                    if (alreadyExisting)
                    {
                        m_familyExisting = true;
                    }
                }
                else
                {
                    tmpFamilyDoc.Close(false);
                }
            }
            return familyInstance;
        }

        /// <summary>
        /// Same family flow for a building element proxy, using the DistributionBoard template. The
        /// family is not named through createSafeName; the instance name is built below instead.
        /// </summary>
        public FamilyInstance importWallBox(IfcBuildingElementProxy wallBox)
        {
            FamilyInstance familyInstance = null;

            string assemblydir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string familyTemplateFile = Path.Combine(assemblydir, "DistributionBoard.rft");

            Document tmpFamilyDoc = m_revitUtils.createNewFamilyDocumentFromTemplate(familyTemplateFile);
            m_revitUtils.setFamilyCategory(tmpFamilyDoc, BuiltInCategory.OST_ElectricalEquipment);
            if (tmpFamilyDoc != null)
            {
                ElementImporter elementImporter = new ElementImporter(m_context, tmpFamilyDoc, m_mainDoc);

                if (elementImporter.importWallBox(wallBox))
                {
                    Family family = tmpFamilyDoc.LoadFamily(m_mainDoc);
                    tmpFamilyDoc.Close(false);

                    ElementId elId = family.GetFamilySymbolIds().First();
                    FamilySymbol symbol = m_mainDoc.GetElement(elId) as FamilySymbol;
                    Transform trans = m_ifcUtils.getGlobalPlacement(wallBox.getObjectPlacement());

                    string name = wallBox.getName().getDecodedValue();
                    string guid = wallBox.getGlobalId().getDecodedValue();
                    // The GlobalId is appended to the name in both branches, so a proxy with no
                    // name gets ChargingUnit followed by its GlobalId. This keeps instance names
                    // distinct per element.
                    if (String.IsNullOrEmpty(name))
                    {
                        name = "ChargingUnit" + guid;
                    }
                    else
                    {
                        name = RevitUtils.createRevitLegalParameterName(name) + guid;
                    }

                    bool alreadyExisting;
                    m_revitUtils.placeNewFamilyInstance(symbol, name, trans, out familyInstance, out alreadyExisting);
                    if (alreadyExisting)
                    {
                        m_familyExisting = true;
                    }
                }
                else
                {
                    tmpFamilyDoc.Close(false);
                }
            }

            return familyInstance;
        }

        /// <summary>
        /// A board is imported as a group only when its Electric Distribution Board Properties set
        /// holds the import-preference key tested here. The key's value is not read, and a missing
        /// set means family import.
        /// </summary>
        private bool importAsGroup(IfcElectricDistributionBoard board)
        {
            bool importAsGroup = false;
            Dictionary<string, string> properties = m_ifcUtils.getStringProperties("Electric Distribution Board Properties", board);
            if (properties != null)
            {
                importAsGroup = properties.ContainsKey("Siemens_Import_Preference");
            }
            return importAsGroup;
        }
    }
}
