/*
 * Runs as a Revit external command that imports IFC data into the active document. Execute puts
 * the application and document into a shared ImportParameters context and opens one transaction
 * group. It then calls executeImport, which reads the IFC file and then imports electrical
 * distribution boards through ImportIfc. The group is kept only on success; any other result or an
 * exception rolls it back.
 */
using System;
using System.Linq;
using Autodesk.Revit;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace Schaltschrank {
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public class Command : Autodesk.Revit.UI.IExternalCommand {

        /// <summary>
        /// Built anew on each Execute call and handed to ImportIfc; null until the command runs.
        /// </summary>
        private ImportParameters m_context = null;

        /// <summary>
        /// Implement the Execute method from the IExternalCommand interface.
        /// </summary>

        public Autodesk.Revit.UI.Result Execute(
            ExternalCommandData commandData,
            ref string message,
            Autodesk.Revit.DB.ElementSet elements) {
            // Stays Failed unless executeImport reports success.
            Autodesk.Revit.UI.Result result = Autodesk.Revit.UI.Result.Failed;

            Autodesk.Revit.UI.UIApplication app = commandData.Application;
            Autodesk.Revit.UI.UIDocument uidoc = app.ActiveUIDocument;

            // setup shared context - within Revit environment
            m_context = new ImportParameters();
            m_context.UiApp = app;
            m_context.App = app.Application;
            m_context.Doc = uidoc.Document;

            // Access the Revit Database
            Autodesk.Revit.DB.Document doc = uidoc.Document;

            // grab current document, create a transaction group
            using (Autodesk.Revit.DB.TransactionGroup importTransaction = new Autodesk.Revit.DB.TransactionGroup(doc)) {
                // start group transaction work
                importTransaction.Start("Rentera Import");

                try {
                    result = executeImport(doc);
                    // Assimilate merges every transaction committed inside the group into one
                    // undoable step, while RollBack discards them all.
                    if (result.Equals(Autodesk.Revit.UI.Result.Succeeded)) {
                        importTransaction.Assimilate();
                    }
                    else {
                        importTransaction.RollBack();
                    }
                }
                catch (System.Exception ex) {
                    // roll back on any exception
                    importTransaction.RollBack();
                    throw ex;
                }
            }

            return result;
        }

        private Autodesk.Revit.UI.Result executeImport(Autodesk.Revit.DB.Document document) {
            Autodesk.Revit.UI.Result result = Autodesk.Revit.UI.Result.Failed;

            // create IFC import object
            ImportIfc importIfc = new ImportIfc(m_context, document);

            try {
                // The && short-circuits, so boards are imported only after the file was read, and
                // a false from either step leaves the result Failed.
                if (importIfc.readIfcFile() && importIfc.importElectricalDistributionBoards()) {
                    result = Autodesk.Revit.UI.Result.Succeeded;
                }
            }
            catch (System.Exception ex) {
                throw ex;
            }
            finally {
                // Runs whether the import succeeded, returned false or threw.
                importIfc.cleanup();
            }

            return result;
        }
    }
}
