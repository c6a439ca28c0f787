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

        public Autodesk.Revit.DB.ConnectorElement CreateElectricConnector(string description, Autodesk.Revit.DB.PlanarFace face, double voltage, double load) {
            Autodesk.Revit.DB.ConnectorElement connectorElementE = null;

            using (Autodesk.Revit.DB.Transaction t = new Autodesk.Revit.DB.Transaction(m_doc)) {
                try {
                    t.Start("set connector");

                    connectorElementE = ConnectorElement.CreateElectricalConnector(m_doc,  ElectricalSystemType.PowerBalanced, face.Reference);

                    Parameter paraDesc = connectorElementE.get_Parameter(BuiltInParameter.RBS_CONNECTOR_DESCRIPTION);
                    paraDesc.Set( description);
                    connectorElementE.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_NUMBER).Set( "30");
                    Parameter paraNumber = connectorElementE.get_Parameter(BuiltInParameter.RBS_ELEC_NUMBER_OF_POLES);
                    paraNumber.Set( 1);
                    connectorElementE.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_PHASE).Set( 1);

                    double conversion = 10.763910416709722; // m*m -> ft*ft

                    connectorElementE.get_Parameter(BuiltInParameter.RBS_ELEC_VOLTAGE).Set( voltage * conversion);
                    connectorElementE.get_Parameter(BuiltInParameter.RBE_ELEC_APPARENT_LOAD).Set( load * conversion);
                    t.Commit();
                }
                catch (System.Exception ex) {
                    t.RollBack();
                    throw ex;
                }
            }
            return connectorElementE;
        }

        public Autodesk.Revit.DB.ConnectorElement CreateDuctConnector(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.PlanarFace face) {
            Autodesk.Revit.DB.ConnectorElement ConnectorElementD = null;
            using (Autodesk.Revit.DB.Transaction t = new Autodesk.Revit.DB.Transaction(doc)) {
                try {
                    t.Start("set connector");

                    ConnectorElementD =  ConnectorElement.CreateDuctConnector(doc, DuctSystemType.ReturnAir, ConnectorProfileType.Rectangular, face.Reference);

                    t.Commit();
                }
                catch (System.Exception ex) {
                    t.RollBack();
                    throw ex;
                }
            }
            return ConnectorElementD;
        }
    }
}
