/*
 * Mutable context shared by ImportIfc and IfcUtils: Revit application and document handles, the
 * loaded IFC model, and the length factor applied to every imported length.
 */
using Autodesk.Revit.ApplicationServices;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Schaltschrank
{
    public class ImportParameters
    {
        public Application App { get; set; }
        public Document Doc { get; set; }
        public UIApplication UiApp { get; set; }

        public com.apstex.ifctoolbox.ifcmodel.IfcModel Model { get; set; }

        public double lenghtUnitConversionFactor { get; set; }
        public HashSet<string> FieldNames { get; set; } = new HashSet<string>();
    }
}
