/*
 * Converts IFC model data read through the toolbox into Revit values: surface colours, placements
 * as Revit transforms, points, directions, vectors, and string maps of property-set values. Every
 * length that comes out is multiplied by the shared lenghtUnitConversionFactor from the
 * ImportParameters context, so that factor must be set before any call. readIfcFile sets it to
 * 1/304.8, which reads IFC lengths as millimetres and gives feet. getGlobalPlacement climbs the
 * chain of local placements through getPlacementRecursive and getAxis2Placement, which use
 * getPoint and getDirection. The public getStringProperties finds a named property set and hands
 * it to a private overload that turns each supported value into text.
 */
using com.apstex.ifctoolbox.ifc;
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Schaltschrank
{
    public class IfcUtils
    {
        /// <summary>
        /// Shared import context. Its length factor is read on every point, vector and length
        /// conversion, so a later change to it affects the results of later calls.
        /// </summary>
        private ImportParameters m_context;
        public IfcUtils(ImportParameters context)
        {
            m_context = context;
        }

        /// <summary>
        /// Returns the surface colour of the first style of the first styled item attached to the
        /// geometry, read from its surface rendering. Any missing link in that chain leaves the
        /// mid-grey default of 128,128,128.
        /// </summary>
        public Color getColor(IfcGeometricRepresentationItem geomItem)
        {
            Color color = new Color(128, 128, 128);
            if (geomItem.getStyledByItem_Inverse() != null && geomItem.getStyledByItem_Inverse().size() > 0)
            {
                IfcStyledItem styledItem = geomItem.getStyledByItem_Inverse().get(0) as IfcStyledItem;
                if (styledItem != null)
                {
                    IfcSurfaceStyle surfaceStyle = (styledItem as IfcStyledItem.Ifc4).getStyles().get(0) as IfcSurfaceStyle;
                    if (surfaceStyle != null)
                    {
                        IfcSurfaceStyleRendering surfaceStyleRendering = surfaceStyle.getStyles().get(0) as IfcSurfaceStyleRendering;
                        if (surfaceStyleRendering != null)
                        {
                            IfcColourRgb colorRgb = surfaceStyleRendering.getSurfaceColour();
                            if (colorRgb != null)
                            {
                                // IFC colour components lie in 0..1. Scaling by 255 and rounding
                                // maps 0.5 to 127.5, which Math.Round turns into 128 because it
                                // rounds halves to even.
                                double r = Math.Round(colorRgb.getRed().getValue() * 255);
                                double g = Math.Round(colorRgb.getGreen().getValue() * 255);
                                double b = Math.Round(colorRgb.getBlue().getValue() * 255);
                                // A colour whose channels all round to 0 is treated as no colour,
                                // so pure black comes out as the grey default.
                                if (!(r == 0 && g == 0 && b == 0))
                                {
                                    color = new Color(Convert.ToByte(r), Convert.ToByte(g), Convert.ToByte(b));
                                }
                            }
                        }
                    }
                }
            }
            return color;
        }

        /// <summary>
        /// Builds a transform from a Cartesian transformation operator. The origin comes from
        /// LocalOrigin, X from Axis1 or else the world X axis, and Y from Axis2 or else the world Y
        /// axis. A null operator gives the identity.
        /// </summary>
        public Transform getPlacement(IfcCartesianTransformationOperator transOp)
        {
            Transform trans = null;
            if (transOp != null)
            {
                XYZ origin = getPoint(transOp.getLocalOrigin());
                XYZ basisX = null;
                XYZ basisY = null;
                XYZ basisZ = null;
                if (transOp.getAxis1() != null)
                {
                    basisX = getDirection(transOp.getAxis1());
                }
                else
                {
                    basisX = XYZ.BasisX;
                }
                if (transOp.getAxis2() != null)
                {
                    basisY = getDirection(transOp.getAxis2());
                }
                else
                {
                    basisY = XYZ.BasisY;
                }
                // Z is taken as X × Y. With both defaults that is (1,0,0) × (0,1,0) = (0,0,1).
                basisZ = basisX.CrossProduct(basisY);

                trans = Transform.Identity;
                trans.BasisX = basisX;
                trans.BasisY = basisY;
                trans.BasisZ = basisZ;
                trans.Origin = origin;
            }
            else
            {
                trans = Transform.Identity;
            }
            return trans;
        }

        /// <summary>
        /// Gives the world transform of an object placement and falls back to identity when the
        /// object has none.
        /// </summary>
        public Transform getGlobalPlacement(IfcObjectPlacement objectPlacement)
        {
            Transform trans = null;
            if (objectPlacement != null)
            {
                trans = getPlacementRecursive(objectPlacement);
            }
            else
            {
                trans = Transform.Identity;
            }
            return trans;
        }

        /// <summary>
        /// Resolves a placement to world coordinates by pre-multiplying the local placement's own
        /// transform with its parent's resolved transform, recursing until a placement has no
        /// PlacementRelTo. Example: an unrotated parent at (1000,0,0) mm with an unrotated child at
        /// (0,500,0) mm gives a world origin of (1000,500,0) mm, about (3.28,1.64,0) ft. A
        /// placement that is not an IfcLocalPlacement returns null.
        /// </summary>
        public Transform getPlacementRecursive(IfcObjectPlacement placement)
        {
            Transform trans = null;
            if (placement is IfcLocalPlacement)
            {
                IfcLocalPlacement localPlacement = (IfcLocalPlacement)placement;

                trans = getAxis2Placement(localPlacement.getRelativePlacement());
                if (localPlacement.getPlacementRelTo() != null)
                {
                    // Order matters: parent * child applies the child's local transform first and
                    // then the parent's. Reversing it would rotate child offsets in the wrong
                    // frame.
                    trans = getPlacementRecursive(localPlacement.getPlacementRelTo()) * trans;
                }
            }
            return trans;
        }

        /// <summary>
        /// Turns a 2D or 3D axis placement into a right-handed transform whose location is
        /// converted to feet. Null input, or a type that is neither, returns null.
        /// </summary>
        public Transform getAxis2Placement(IfcAxis2Placement axis2placement)
        {
            Transform trans = null;
            if (axis2placement != null)
            {
                if (axis2placement is IfcAxis2Placement2D)
                {
                    IfcAxis2Placement2D pl2D = (IfcAxis2Placement2D)axis2placement;

                    XYZ origin = getPoint(pl2D.getLocation());
                    XYZ basisZ = XYZ.BasisZ;
                    XYZ basisX = null;
                    if (pl2D.getRefDirection() != null)
                    {
                        basisX = getDirection(pl2D.getRefDirection());
                    }
                    else
                    {
                        basisX = XYZ.BasisX;
                    }

                    // In 2D the placement stays in the XY plane, so Z is fixed and Y = Z × X. For
                    // example, RefDirection (0,1) gives X = (0,1,0) and Y = (-1,0,0).
                    XYZ basisY = basisZ.CrossProduct(basisX);

                    trans = Transform.Identity;
                    trans.BasisX = basisX;
                    trans.BasisY = basisY;
                    trans.BasisZ = basisZ;
                    trans.Origin = origin;
                }
                if (axis2placement is IfcAxis2Placement3D)
                {
                    IfcAxis2Placement3D pl3D = (IfcAxis2Placement3D)axis2placement;

                    XYZ origin = getPoint(pl3D.getLocation());
                    XYZ basisZ = null;
                    XYZ basisX = null;
                    if (pl3D.getAxis() != null)
                    {
                        basisZ = getDirection(pl3D.getAxis());
                    }
                    else
                    {
                        basisZ = XYZ.BasisZ;
                    }
                    if (pl3D.getRefDirection() != null)
                    {
                        basisX = getDirection(pl3D.getRefDirection());
                    }
                    else
                    {
                        basisX = XYZ.BasisX;
                    }

                    // Projects RefDirection onto the plane normal to Axis and renormalises it, so
                    // X is exactly perpendicular to Z. Example: Axis (0,0,1) with RefDirection
                    // (1,0,1), which normalises to (0.707,0,0.707). Subtracting 0.707·Z leaves
                    // (0.707,0,0), which normalises to (1,0,0), and Y = Z × X = (0,1,0).
                    basisX = (basisX - basisX.DotProduct(basisZ) * basisZ).Normalize();
                    XYZ basisY = basisZ.CrossProduct(basisX);

                    trans = Transform.Identity;
                    trans.BasisX = basisX;
                    trans.BasisY = basisY;
                    trans.BasisZ = basisZ;
                    trans.Origin = origin;
                }
            }
            return trans;
        }

        /// <summary>
        /// Reads a coordinate list of two or three DOUBLE values and scales each by the length
        /// factor. A 2D list gets z = 0, and any other length returns null. Example with factor
        /// 1/304.8: (304.8, 609.6, 0) becomes (1, 2, 0) ft.
        /// </summary>
        public XYZ getPoint(com.apstex.step.core.LIST coordinates)
        {
            XYZ xyz = null;
            if (coordinates.size() == 3)
            {
                com.apstex.step.core.DOUBLE x = coordinates.get(0) as com.apstex.step.core.DOUBLE;
                com.apstex.step.core.DOUBLE y = coordinates.get(1) as com.apstex.step.core.DOUBLE;
                com.apstex.step.core.DOUBLE z = coordinates.get(2) as com.apstex.step.core.DOUBLE;

                xyz = new XYZ(x.getValue() * m_context.lenghtUnitConversionFactor, y.getValue() * m_context.lenghtUnitConversionFactor,
                        z.getValue() * m_context.lenghtUnitConversionFactor);
            }
            else if (coordinates.size() == 2)
            {
                com.apstex.step.core.DOUBLE x = coordinates.get(0) as com.apstex.step.core.DOUBLE;
                com.apstex.step.core.DOUBLE y = coordinates.get(1) as com.apstex.step.core.DOUBLE;

                xyz = new XYZ(x.getValue() * m_context.lenghtUnitConversionFactor, y.getValue() * m_context.lenghtUnitConversionFactor, 0.0);
            }

            return xyz;
        }

        /// <summary>
        /// Same conversion as the list overload, applied to the point's Coordinates. For example, a
        /// 2D point (152.4, 0) gives (0.5, 0, 0) ft.
        /// </summary>
        public XYZ getPoint(com.apstex.ifctoolbox.ifc.IfcCartesianPoint point)
        {
            XYZ xyz = null;
            com.apstex.step.core.LIST coordinates = point.getCoordinates();
            if (coordinates.size() == 3)
            {
                com.apstex.step.core.DOUBLE x = coordinates.get(0) as com.apstex.step.core.DOUBLE;
                com.apstex.step.core.DOUBLE y = coordinates.get(1) as com.apstex.step.core.DOUBLE;
                com.apstex.step.core.DOUBLE z = coordinates.get(2) as com.apstex.step.core.DOUBLE;

                xyz = new XYZ(x.getValue() * m_context.lenghtUnitConversionFactor, y.getValue() * m_context.lenghtUnitConversionFactor,
                        z.getValue() * m_context.lenghtUnitConversionFactor);
            }
            else if (coordinates.size() == 2)
            {
                com.apstex.step.core.DOUBLE x = coordinates.get(0) as com.apstex.step.core.DOUBLE;
                com.apstex.step.core.DOUBLE y = coordinates.get(1) as com.apstex.step.core.DOUBLE;

                xyz = new XYZ(x.getValue() * m_context.lenghtUnitConversionFactor, y.getValue() * m_context.lenghtUnitConversionFactor, 0.0);
            }

            return xyz;
        }

        /// <summary>
        /// Returns the vector's unit orientation scaled by its magnitude in feet. For example,
        /// orientation (0,3,4) with magnitude 304.8 gives (0, 0.6, 0.8).
        /// </summary>
        public XYZ getVector(IfcVector vector)
        {
            return getDirection(vector.getOrientation()).Normalize().Multiply(getLengthMeasureValue(vector.getMagnitude()));
        }

        /// <summary>
        /// Direction ratios are unitless, so unlike getPoint they are not scaled by the length
        /// factor. The result is normalised, so (0,0,5) becomes (0,0,1), and a 2D ratio gets z = 0.
        /// </summary>
        public XYZ getDirection(IfcDirection direction)
        {
            XYZ xyz = null;
            com.apstex.step.core.LIST directionRatios = direction.getDirectionRatios();
            if (directionRatios.size() == 3)
            {
                com.apstex.step.core.DOUBLE x = directionRatios.get(0) as com.apstex.step.core.DOUBLE;
                com.apstex.step.core.DOUBLE y = directionRatios.get(1) as com.apstex.step.core.DOUBLE;
                com.apstex.step.core.DOUBLE z = directionRatios.get(2) as com.apstex.step.core.DOUBLE;

                xyz = new XYZ(x.getValue(), y.getValue(), z.getValue());
            }
            else if (directionRatios.size() == 2)
            {
                com.apstex.step.core.DOUBLE x = directionRatios.get(0) as com.apstex.step.core.DOUBLE;
                com.apstex.step.core.DOUBLE y = directionRatios.get(1) as com.apstex.step.core.DOUBLE;

                xyz = new XYZ(x.getValue(), y.getValue(), 0.0);
            }

            return xyz.Normalize();
        }

        /// <summary>
        /// Converts an IFC length to feet through the shared factor. For example, 609.6 becomes 2.0
        /// when the factor is 1/304.8.
        /// </summary>
        public double getLengthMeasureValue(IfcLengthMeasure lengthMeasure)
        {
            return lengthMeasure.getValue() * m_context.lenghtUnitConversionFactor;
        }

        /// <summary>
        /// Looks through each IfcRelDefinesByProperties on the object for a property set whose name
        /// equals propertySetName (ordinal, case-sensitive). The set may be given directly or
        /// inside a SET of definitions. Returns null when the object is null, has no such
        /// relations, or no set matches. When several sets match, each later match replaces the
        /// earlier map, so the last one found wins.
        /// </summary>
        public Dictionary<string, string> getStringProperties(string propertySetName, IfcObject obj)
        {
            Dictionary<string, string> properties = null;
            com.apstex.step.core.SET defs = null;

            if (obj != null)
            {
                // The inverse IsDefinedBy relations are reached through the object's Ifc4
                // interface. They list the relations that attach property definitions to the
                // object.
                defs = ((IfcObject.Ifc4)obj).getIsDefinedBy_Inverse();
            }

            if (defs != null && defs.size() > 0)
            {
                foreach (object relObj in defs)
                {
                    IfcRelDefinesByProperties relDefProp = relObj as IfcRelDefinesByProperties;
                    if (relDefProp != null)
                    {
                        IfcPropertySetDefinitionSelect.Ifc4 propertyDefinition = ((IfcRelDefinesByProperties.Ifc4)relDefProp).getRelatingPropertyDefinition();
                        IfcPropertySet propertySet = propertyDefinition as IfcPropertySet;
                        string psetName = propertySet != null ? propertySet.getName().getDecodedValue() : null;
                        // A relating property definition may instead be a SET of property set
                        // definitions, which the loop below searches.
                        com.apstex.step.core.SET propertySetCollection = propertyDefinition as com.apstex.step.core.SET;

                        if (propertySet != null && psetName.Equals(propertySetName))
                        {
                            properties = getStringProperties(propertySet);
                        }
                        else if (propertySetCollection != null)
                        {
                            foreach (object setObj in propertySetCollection)
                            {
                                propertySet = setObj as IfcPropertySet;
                                psetName = propertySet != null ? propertySet.getName().getDecodedValue() : null;
                                if (propertySet != null && psetName.Equals(propertySetName))
                                {
                                    properties = getStringProperties(propertySet);
                                }
                            }
                        }
                    }
                }
            }

            return properties;
        }

        /// <summary>
        /// Turns each single-value or bounded-value property of the set into a name-to-text entry.
        /// Other property kinds, and value types not tested here, add nothing. When a name repeats,
        /// the first value read is kept. The result is never null but may be empty.
        /// </summary>
        private Dictionary<string, string> getStringProperties(IfcPropertySet pset)
        {
            Dictionary<string, string> properties = new Dictionary<string, string>();

            foreach (object propObj in pset.getHasProperties())
            {
                IfcProperty prop = propObj as IfcProperty;
                if (prop != null)
                {
                    IfcPropertySingleValue psPropertySingleValue = prop as IfcPropertySingleValue;
                    IfcPropertyBoundedValue psPropertyBoundedValue = prop as IfcPropertyBoundedValue;
                    if (psPropertySingleValue != null)
                    {
                        string key = psPropertySingleValue.getName().getDecodedValue();

                        // Each as-cast yields null unless the nominal value is of that type. The
                        // if-chain below takes the first non-null cast in its own order, not in
                        // the order declared here.
                        IfcIdentifier identifierValueObj = psPropertySingleValue.getNominalValue() as IfcIdentifier;
                        IfcLabel labelValueObj = psPropertySingleValue.getNominalValue() as IfcLabel;
                        IfcText textValueObj = psPropertySingleValue.getNominalValue() as IfcText;
                        IfcLengthMeasure lengthMeasureObj = psPropertySingleValue.getNominalValue() as IfcLengthMeasure;
                        IfcElectricCurrentMeasure electricCurrentMeasureObj = psPropertySingleValue.getNominalValue() as IfcElectricCurrentMeasure;
                        IfcElectricVoltageMeasure electricVoltageMeasureObj = psPropertySingleValue.getNominalValue() as IfcElectricVoltageMeasure;
                        IfcFrequencyMeasure frequencyMeasureObj = psPropertySingleValue.getNominalValue() as IfcFrequencyMeasure;
                        IfcBoolean booleanObj = psPropertySingleValue.getNominalValue() as IfcBoolean;
                        IfcMassMeasure massMeasureObj = psPropertySingleValue.getNominalValue() as IfcMassMeasure;
                        IfcThermodynamicTemperatureMeasure tempMeasureObj = psPropertySingleValue.getNominalValue() as IfcThermodynamicTemperatureMeasure;
                        IfcPowerMeasure powerMeasureObj = psPropertySingleValue.getNominalValue() as IfcPowerMeasure;
                        IfcPositiveInteger positiveIntObj = psPropertySingleValue.getNominalValue() as IfcPositiveInteger;
                        IfcInteger intObj = psPropertySingleValue.getNominalValue() as IfcInteger;

                        string value = null;
                        if (electricVoltageMeasureObj != null)
                        {
                            value = electricVoltageMeasureObj.getValue().ToString();
                        }
                        else if (frequencyMeasureObj != null)
                        {
                            value = frequencyMeasureObj.getValue().ToString();
                        }
                        else if (booleanObj != null)
                        {
                            // Booleans become the lower-case text true or false.
                            value = booleanObj.getValue() ? "true" : "false";
                        }
                        else if (massMeasureObj != null)
                        {
                            value = massMeasureObj.getValue().ToString();
                        }
                        else if (identifierValueObj != null)
                        {
                            value = identifierValueObj.getDecodedValue();
                        }
                        else if (labelValueObj != null)
                        {
                            value = labelValueObj.getDecodedValue();
                        }
                        else if (textValueObj != null)
                        {
                            value = textValueObj.getDecodedValue();
                        }
                        else if (lengthMeasureObj != null)
                        {
                            value = lengthMeasureObj.getValue().ToString();
                        }
                        else if (electricCurrentMeasureObj != null)
                        {
                            value = electricCurrentMeasureObj.getValue().ToString();
                        }
                        else if (tempMeasureObj != null)
                        {
                            value = tempMeasureObj.getValue().ToString();
                        }
                        else if (powerMeasureObj != null)
                        {
                            value = powerMeasureObj.getValue().ToString();
                        }
                        else if (positiveIntObj != null)
                        {
                            value = positiveIntObj.getValue().ToString();
                        }
                        else if (intObj != null)
                        {
                            value = intObj.getValue().ToString();
                        }

                        // Values of unhandled types stay null and are skipped. A repeated property
                        // name keeps its first value, so Dictionary.Add never sees a duplicate
                        // key.
                        if (value != null && !properties.Keys.Contains(key))
                        {
                            properties.Add(key, value);
                        }
                    }
                    else if (psPropertyBoundedValue != null)
                    {
                        // For a bounded value only the upper bound is read, and only when it is an
                        // electric current or voltage. For example, a range of 16 to 32 A is
                        // stored as the text of 32.
                        string key = psPropertyBoundedValue.getName().getDecodedValue();

                        IfcElectricCurrentMeasure electricCurrentMeasureObj = psPropertyBoundedValue.getUpperBoundValue() as IfcElectricCurrentMeasure;
                        IfcElectricVoltageMeasure electricVoltageMeasureObj = psPropertyBoundedValue.getUpperBoundValue() as IfcElectricVoltageMeasure;

                        string value = null;
                        if (electricCurrentMeasureObj != null)
                        {
                            value = electricCurrentMeasureObj.getValue().ToString();
                        }
                        else if (electricVoltageMeasureObj != null)
                        {
                            value = electricVoltageMeasureObj.getValue().ToString();
                        }

                        if (value != null && !properties.Keys.Contains(key))
                        {
                            properties.Add(key, value);
                        }
                    }
                }
            }

            return properties;
        }
    }
}
