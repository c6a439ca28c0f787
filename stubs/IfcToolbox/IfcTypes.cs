// Replaces the defined types and select types of com.apstex.ifctoolbox.ifc (apstex's IFC toolbox) that
// the add-in names or IFC4 files hold as typed values: each defined type derives from the STEP base value of
// its IFC4 underlying type (REAL: DOUBLE, INTEGER, STRING, BOOLEAN, LIST/SET), a select is an interface.
using System;
using com.apstex.step.core;

namespace com.apstex.ifctoolbox.ifc
{
    // selects
    public interface IfcValue { }
    public interface IfcAxis2Placement { }
    public interface IfcTrimmingSelect { }
    public interface IfcSegmentIndexSelect { }
    public interface IfcPropertySetDefinitionSelect
    {
        /// <summary>The IFC4 select: an IfcPropertySetDefinition or an IfcPropertySetDefinitionSet.</summary>
        public interface Ifc4 : IfcPropertySetDefinitionSelect { }
    }

    // strings
    public class IfcLabel : STRING, IfcValue { }
    public class IfcIdentifier : STRING, IfcValue { }
    public class IfcText : STRING, IfcValue { }
    public class IfcGloballyUniqueId : STRING { }

    // numbers
    public class IfcReal : DOUBLE, IfcValue { }
    public class IfcNumericMeasure : DOUBLE, IfcValue { }
    public class IfcCountMeasure : DOUBLE, IfcValue { }
    public class IfcLengthMeasure : DOUBLE, IfcValue { }
    public class IfcPositiveLengthMeasure : IfcLengthMeasure { }
    public class IfcNonNegativeLengthMeasure : IfcLengthMeasure { }
    public class IfcAreaMeasure : DOUBLE, IfcValue { }
    public class IfcVolumeMeasure : DOUBLE, IfcValue { }
    public class IfcPlaneAngleMeasure : DOUBLE, IfcValue { }
    public class IfcPositivePlaneAngleMeasure : IfcPlaneAngleMeasure { }
    public class IfcRatioMeasure : DOUBLE, IfcValue { }
    public class IfcNormalisedRatioMeasure : IfcRatioMeasure { }
    public class IfcPositiveRatioMeasure : IfcRatioMeasure { }
    public class IfcParameterValue : DOUBLE, IfcValue, IfcTrimmingSelect { }
    public class IfcTimeMeasure : DOUBLE, IfcValue { }
    public class IfcMassMeasure : DOUBLE, IfcValue { }
    public class IfcThermodynamicTemperatureMeasure : DOUBLE, IfcValue { }
    public class IfcFrequencyMeasure : DOUBLE, IfcValue { }
    public class IfcElectricCurrentMeasure : DOUBLE, IfcValue { }
    public class IfcElectricVoltageMeasure : DOUBLE, IfcValue { }
    public class IfcPowerMeasure : DOUBLE, IfcValue { }
    public class IfcInteger : INTEGER, IfcValue { }
    public class IfcPositiveInteger : IfcInteger { }
    public class IfcBoolean : BOOLEAN, IfcValue { }

    // aggregates
    public class IfcLineIndex : LIST, IfcSegmentIndexSelect { internal override Type ElementType => typeof(IfcPositiveInteger); }
    public class IfcArcIndex : LIST, IfcSegmentIndexSelect { internal override Type ElementType => typeof(IfcPositiveInteger); }
    public class IfcPropertySetDefinitionSet : SET, IfcPropertySetDefinitionSelect.Ifc4 { }
}
