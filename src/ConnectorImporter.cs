/*
 * Creates connector elements on planar faces, each inside its own transaction.
 * CreateElectricConnector places a balanced power connector on a face reference in the
 * constructor's document and fills in its description, circuit number, poles, phase, voltage and
 * apparent load. CreateDuctConnector places a rectangular return-air duct connector in the
 * document passed to it. On any exception the transaction is rolled back and the exception
 * rethrown, so no half-configured connector stays behind.
 */
using System.Windows;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Electrical;

namespace Schaltschrank {
    /// <summary>
    /// set connector parameter
    /// </summary>
    public class ConnectorImporter {
        private ImportParameters m_context = null;
        private Autodesk.Revit.DB.Document m_doc = null;

        public ConnectorImporter(ImportParameters context, Autodesk.Revit.DB.Document doc) {
            this.m_context = context;
            this.m_doc = doc;
        }

        /// <summary>
        /// Returns the new connector after the commit; if creation or any parameter write fails,
        /// the exception is rethrown instead.
        /// </summary>
        public Autodesk.Revit.DB.ConnectorElement CreateElectricConnector(string description, Autodesk.Revit.DB.PlanarFace face, double voltage, double load) {
            Autodesk.Revit.DB.ConnectorElement connectorElement = null;

            using (Autodesk.Revit.DB.Transaction t = new Autodesk.Revit.DB.Transaction(m_doc)) {
                try {
                    t.Start("set connector");

                    connectorElement = ConnectorElement.CreateElectricalConnector(m_doc,  ElectricalSystemType.PowerBalanced, face.Reference);

                    // get_Parameter yields null when the element lacks the parameter, so Set then
                    // throws and the catch block undoes the connector.
                    Parameter paraDesc = connectorElement.get_Parameter(BuiltInParameter.RBS_CONNECTOR_DESCRIPTION);
                    paraDesc.Set( description);
                    connectorElement.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_NUMBER).Set( "30");
                    Parameter paraNumber = connectorElement.get_Parameter(BuiltInParameter.RBS_ELEC_NUMBER_OF_POLES);
                    paraNumber.Set( 1);
                    connectorElement.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_PHASE).Set( 1);

                    // Voltage and load are both multiplied by this same factor before being
                    // stored, e.g. a voltage of 230 is written as about 2475.7.
                    double conversion = 10.763910416709722; // m*m -> ft*ft

                    connectorElement.get_Parameter(BuiltInParameter.RBS_ELEC_VOLTAGE).Set( voltage * conversion);
                    connectorElement.get_Parameter(BuiltInParameter.RBE_ELEC_APPARENT_LOAD).Set( load * conversion);
                    t.Commit();
                }
                catch (System.Exception ex) {
                    t.RollBack();
                    throw ex;
                }
            }
            return connectorElement;
        }

        /// <summary>
        /// Works on its doc argument rather than the constructor's document, so the face reference
        /// must belong to that document.
        /// </summary>
        public Autodesk.Revit.DB.ConnectorElement CreateDuctConnector(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.PlanarFace face) {
            Autodesk.Revit.DB.ConnectorElement connectorElement = null;
            using (Autodesk.Revit.DB.Transaction t = new Autodesk.Revit.DB.Transaction(doc)) {
                try {
                    t.Start("set connector");

                    connectorElement =  ConnectorElement.CreateDuctConnector(doc, DuctSystemType.ReturnAir, ConnectorProfileType.Rectangular, face.Reference);

                    t.Commit();
                }
                catch (System.Exception ex) {
                    t.RollBack();
                    throw ex;
                }
            }
            return connectorElement;
        }
    }
}
