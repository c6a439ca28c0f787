// Replaces the entity classes of com.apstex.ifctoolbox.ifc (apstex's IFC toolbox) that the add-in uses:
// IFC4 inheritance, each getter giving its attribute by its IFC4 position (0-based, supertypes' first),
// inverse attributes (..._Inverse) as filled by IfcModel, null where absent.
using com.apstex.step.core;

namespace com.apstex.ifctoolbox.ifc
{
    // kernel
    public class IfcRoot : StepEntity
    {
        public IfcGloballyUniqueId getGlobalId() => A<IfcGloballyUniqueId>(0);
        public IfcLabel getName() => A<IfcLabel>(2);
    }
    public class IfcObjectDefinition : IfcRoot
    {
        public SET getIsDecomposedBy_Inverse() => Inverse("IsDecomposedBy");
        public SET getDecomposes_Inverse() => Inverse("Decomposes");
    }
    public class IfcObject : IfcObjectDefinition, IfcObject.Ifc4
    {
        /// <summary>The IFC4 view of IfcObject.</summary>
        public interface Ifc4 { SET getIsDefinedBy_Inverse(); }
        public SET getIsDefinedBy_Inverse() => Inverse("IsDefinedBy");
    }
    public class IfcProduct : IfcObject
    {
        public IfcObjectPlacement getObjectPlacement() => A<IfcObjectPlacement>(5);
        public IfcProductRepresentation getRepresentation() => A<IfcProductRepresentation>(6);
    }
    public class IfcElement : IfcProduct
    {
        public SET getHasPorts_Inverse() => Inverse("HasPorts");
    }

    // building elements and spaces
    public class IfcBuildingElement : IfcElement { }
    public class IfcBuildingElementProxy : IfcBuildingElement { }
    public class IfcWall : IfcBuildingElement { }
    public class IfcWindow : IfcBuildingElement { }
    public class IfcRoof : IfcBuildingElement { }
    public class IfcStairFlight : IfcBuildingElement { }
    public class IfcRampFlight : IfcBuildingElement { }
    public class IfcElementComponent : IfcElement { }
    public class IfcBuildingElementPart : IfcElementComponent { }
    public class IfcFeatureElement : IfcElement { }
    public class IfcFeatureElementSubtraction : IfcFeatureElement { }
    public class IfcOpeningElement : IfcFeatureElementSubtraction { }
    public class IfcSpatialElement : IfcProduct { }
    public class IfcSpatialStructureElement : IfcSpatialElement { }
    public class IfcSpace : IfcSpatialStructureElement { }

    // distribution elements and ports
    public class IfcDistributionElement : IfcElement { }
    public class IfcDistributionFlowElement : IfcDistributionElement { }
    public class IfcFlowController : IfcDistributionFlowElement { }
    public class IfcElectricDistributionBoard : IfcFlowController { }
    public class IfcEnergyConversionDevice : IfcDistributionFlowElement { }
    public class IfcTransformer : IfcEnergyConversionDevice { }
    public class IfcPort : IfcProduct { }
    public class IfcDistributionPort : IfcPort { }

    // relationships
    public class IfcRelationship : IfcRoot { }
    public class IfcRelDecomposes : IfcRelationship { }
    public class IfcRelAggregates : IfcRelDecomposes
    {
        public IfcObjectDefinition getRelatingObject() => A<IfcObjectDefinition>(4);
        public SET getRelatedObjects() => A<SET>(5);
    }
    public class IfcRelDefines : IfcRelationship { }
    public class IfcRelDefinesByProperties : IfcRelDefines, IfcRelDefinesByProperties.Ifc4
    {
        /// <summary>The IFC4 view of IfcRelDefinesByProperties.</summary>
        public interface Ifc4 { IfcPropertySetDefinitionSelect.Ifc4 getRelatingPropertyDefinition(); }
        public SET getRelatedObjects() => A<SET>(4);
        public IfcPropertySetDefinitionSelect.Ifc4 getRelatingPropertyDefinition() =>
            Attr(5, typeof(IfcPropertySetDefinitionSet)) as IfcPropertySetDefinitionSelect.Ifc4;
    }
    public class IfcRelConnects : IfcRelationship { }
    public class IfcRelConnectsPortToElement : IfcRelConnects
    {
        public IfcPort getRelatingPort() => A<IfcPort>(4);
        public IfcElement getRelatedElement() => A<IfcElement>(5);
    }

    // properties
    public class IfcPropertyDefinition : IfcRoot { }
    public class IfcPropertySetDefinition : IfcPropertyDefinition, IfcPropertySetDefinitionSelect.Ifc4 { }
    public class IfcPropertySet : IfcPropertySetDefinition
    {
        public SET getHasProperties() => A<SET>(4);
    }
    public class IfcPropertyAbstraction : StepEntity { }
    public class IfcProperty : IfcPropertyAbstraction
    {
        public IfcIdentifier getName() => A<IfcIdentifier>(0);
    }
    public class IfcSimpleProperty : IfcProperty { }
    public class IfcPropertySingleValue : IfcSimpleProperty
    {
        public IfcValue getNominalValue() => A<IfcValue>(2);
    }
    public class IfcPropertyBoundedValue : IfcSimpleProperty
    {
        public IfcValue getUpperBoundValue() => A<IfcValue>(2);
    }

    // representations
    public class IfcProductRepresentation : StepEntity
    {
        public LIST getRepresentations() => A<LIST>(2);
    }
    public class IfcProductDefinitionShape : IfcProductRepresentation { }
    public class IfcRepresentation : StepEntity
    {
        public IfcLabel getRepresentationIdentifier() => A<IfcLabel>(1);
        public SET getItems() => A<SET>(3);
    }
    public class IfcShapeModel : IfcRepresentation { }
    public class IfcShapeRepresentation : IfcShapeModel { }
    public class IfcRepresentationMap : StepEntity
    {
        public IfcRepresentation getMappedRepresentation() => A<IfcRepresentation>(1);
    }
    public class IfcRepresentationItem : StepEntity
    {
        public SET getStyledByItem_Inverse() => Inverse("StyledByItem");
    }
    public class IfcGeometricRepresentationItem : IfcRepresentationItem { }
    public class IfcMappedItem : IfcRepresentationItem
    {
        public IfcRepresentationMap getMappingSource() => A<IfcRepresentationMap>(0);
        public IfcCartesianTransformationOperator getMappingTarget() => A<IfcCartesianTransformationOperator>(1);
    }

    // presentation
    public class IfcStyledItem : IfcRepresentationItem, IfcStyledItem.Ifc4
    {
        /// <summary>The IFC4 view of IfcStyledItem.</summary>
        public interface Ifc4 { SET getStyles(); }
        public IfcRepresentationItem getItem() => A<IfcRepresentationItem>(0);
        public SET getStyles() => A<SET>(1);
    }
    public class IfcPresentationStyle : StepEntity { }
    public class IfcSurfaceStyle : IfcPresentationStyle
    {
        public SET getStyles() => A<SET>(2);
    }
    public class IfcPresentationItem : StepEntity { }
    public class IfcSurfaceStyleShading : IfcPresentationItem
    {
        public IfcColourRgb getSurfaceColour() => A<IfcColourRgb>(0);
    }
    public class IfcSurfaceStyleRendering : IfcSurfaceStyleShading { }
    public class IfcColourSpecification : IfcPresentationItem { }
    public class IfcColourRgb : IfcColourSpecification
    {
        public IfcNormalisedRatioMeasure getRed() => A<IfcNormalisedRatioMeasure>(1);
        public IfcNormalisedRatioMeasure getGreen() => A<IfcNormalisedRatioMeasure>(2);
        public IfcNormalisedRatioMeasure getBlue() => A<IfcNormalisedRatioMeasure>(3);
    }

    // placements and points
    public class IfcObjectPlacement : StepEntity { }
    public class IfcLocalPlacement : IfcObjectPlacement
    {
        public IfcObjectPlacement getPlacementRelTo() => A<IfcObjectPlacement>(0);
        public IfcAxis2Placement getRelativePlacement() => A<IfcAxis2Placement>(1);
    }
    public class IfcPlacement : IfcGeometricRepresentationItem
    {
        public IfcCartesianPoint getLocation() => A<IfcCartesianPoint>(0);
    }
    public class IfcAxis1Placement : IfcPlacement
    {
        public IfcDirection getAxis() => A<IfcDirection>(1);
    }
    public class IfcAxis2Placement2D : IfcPlacement, IfcAxis2Placement
    {
        public IfcDirection getRefDirection() => A<IfcDirection>(1);
    }
    public class IfcAxis2Placement3D : IfcPlacement, IfcAxis2Placement
    {
        public IfcDirection getAxis() => A<IfcDirection>(1);
        public IfcDirection getRefDirection() => A<IfcDirection>(2);
    }
    public class IfcPoint : IfcGeometricRepresentationItem { }
    public class IfcCartesianPoint : IfcPoint, IfcTrimmingSelect
    {
        /// <summary>LIST of IfcLengthMeasure.</summary>
        public LIST getCoordinates() => A<LIST>(0, typeof(IfcLengthMeasure));
    }
    public class IfcDirection : IfcGeometricRepresentationItem
    {
        /// <summary>LIST of IfcReal.</summary>
        public LIST getDirectionRatios() => A<LIST>(0, typeof(IfcReal));
    }
    public class IfcVector : IfcGeometricRepresentationItem
    {
        public IfcDirection getOrientation() => A<IfcDirection>(0);
        public IfcLengthMeasure getMagnitude() => A<IfcLengthMeasure>(1);
    }
    public class IfcCartesianTransformationOperator : IfcGeometricRepresentationItem
    {
        public IfcDirection getAxis1() => A<IfcDirection>(0);
        public IfcDirection getAxis2() => A<IfcDirection>(1);
        public IfcCartesianPoint getLocalOrigin() => A<IfcCartesianPoint>(2);
    }
    public class IfcCartesianTransformationOperator2D : IfcCartesianTransformationOperator { }
    public class IfcCartesianTransformationOperator2DnonUniform : IfcCartesianTransformationOperator2D { }
    public class IfcCartesianTransformationOperator3D : IfcCartesianTransformationOperator { }
    public class IfcCartesianTransformationOperator3DnonUniform : IfcCartesianTransformationOperator3D { }
    public class IfcCartesianPointList : IfcGeometricRepresentationItem { }
    public class IfcCartesianPointList2D : IfcCartesianPointList
    {
        /// <summary>LIST of LIST of IfcLengthMeasure.</summary>
        public LIST getCoordList() => A<LIST>(0, typeof(LIST), typeof(IfcLengthMeasure));
    }
    public class IfcCartesianPointList3D : IfcCartesianPointList
    {
        /// <summary>LIST of LIST of IfcLengthMeasure.</summary>
        public LIST getCoordList() => A<LIST>(0, typeof(LIST), typeof(IfcLengthMeasure));
    }

    // curves
    public class IfcCurve : IfcGeometricRepresentationItem { }
    public class IfcBoundedCurve : IfcCurve { }
    public class IfcPolyline : IfcBoundedCurve
    {
        public LIST getPoints() => A<LIST>(0);
    }
    public class IfcIndexedPolyCurve : IfcBoundedCurve
    {
        public IfcCartesianPointList getPoints() => A<IfcCartesianPointList>(0);
        /// <summary>LIST of IfcLineIndex / IfcArcIndex, null if absent.</summary>
        public LIST getSegments() => A<LIST>(1, typeof(IfcSegmentIndexSelect));
    }
    public class IfcCompositeCurve : IfcBoundedCurve
    {
        public LIST getSegments() => A<LIST>(0);
    }
    public class IfcCompositeCurveSegment : IfcGeometricRepresentationItem
    {
        public IfcCurve getParentCurve() => A<IfcCurve>(2);
    }
    public class IfcTrimmedCurve : IfcBoundedCurve
    {
        public IfcCurve getBasisCurve() => A<IfcCurve>(0);
        /// <summary>SET of IfcCartesianPoint / IfcParameterValue.</summary>
        public SET getTrim1() => A<SET>(1, typeof(IfcParameterValue));
        public SET getTrim2() => A<SET>(2, typeof(IfcParameterValue));
        public IfcBoolean getSenseAgreement() => A<IfcBoolean>(3);
    }
    public class IfcConic : IfcCurve
    {
        public IfcAxis2Placement getPosition() => A<IfcAxis2Placement>(0);
    }
    public class IfcCircle : IfcConic
    {
        public IfcPositiveLengthMeasure getRadius() => A<IfcPositiveLengthMeasure>(1);
    }
    public class IfcLine : IfcCurve
    {
        public IfcCartesianPoint getPnt() => A<IfcCartesianPoint>(0);
        public IfcVector getDir() => A<IfcVector>(1);
    }

    // profiles
    public class IfcProfileDef : StepEntity { }
    public class IfcParameterizedProfileDef : IfcProfileDef
    {
        public IfcAxis2Placement2D getPosition() => A<IfcAxis2Placement2D>(2);
    }
    public class IfcRectangleProfileDef : IfcParameterizedProfileDef
    {
        public IfcPositiveLengthMeasure getXDim() => A<IfcPositiveLengthMeasure>(3);
        public IfcPositiveLengthMeasure getYDim() => A<IfcPositiveLengthMeasure>(4);
    }
    public class IfcRoundedRectangleProfileDef : IfcRectangleProfileDef { }
    public class IfcRectangleHollowProfileDef : IfcRectangleProfileDef
    {
        public IfcPositiveLengthMeasure getWallThickness() => A<IfcPositiveLengthMeasure>(5);
    }
    public class IfcCircleProfileDef : IfcParameterizedProfileDef
    {
        public IfcPositiveLengthMeasure getRadius() => A<IfcPositiveLengthMeasure>(3);
    }
    public class IfcCircleHollowProfileDef : IfcCircleProfileDef
    {
        public IfcPositiveLengthMeasure getWallThickness() => A<IfcPositiveLengthMeasure>(4);
    }
    public class IfcArbitraryClosedProfileDef : IfcProfileDef
    {
        public IfcCurve getOuterCurve() => A<IfcCurve>(2);
    }
    public class IfcArbitraryProfileDefWithVoids : IfcArbitraryClosedProfileDef
    {
        public SET getInnerCurves() => A<SET>(3);
    }
    public class IfcCompositeProfileDef : IfcProfileDef
    {
        public SET getProfiles() => A<SET>(2);
    }

    // solids and tessellations
    public class IfcSolidModel : IfcGeometricRepresentationItem { }
    public class IfcSweptAreaSolid : IfcSolidModel
    {
        public IfcProfileDef getSweptArea() => A<IfcProfileDef>(0);
        public IfcAxis2Placement3D getPosition() => A<IfcAxis2Placement3D>(1);
    }
    public class IfcExtrudedAreaSolid : IfcSweptAreaSolid
    {
        public IfcDirection getExtrudedDirection() => A<IfcDirection>(2);
        public IfcPositiveLengthMeasure getDepth() => A<IfcPositiveLengthMeasure>(3);
    }
    public class IfcRevolvedAreaSolid : IfcSweptAreaSolid
    {
        public IfcAxis1Placement getAxis() => A<IfcAxis1Placement>(2);
        public IfcPlaneAngleMeasure getAngle() => A<IfcPlaneAngleMeasure>(3);
    }
    public class IfcTessellatedItem : IfcGeometricRepresentationItem { }
    public class IfcTessellatedFaceSet : IfcTessellatedItem
    {
        public IfcCartesianPointList3D getCoordinates() => A<IfcCartesianPointList3D>(0);
    }
    public class IfcPolygonalFaceSet : IfcTessellatedFaceSet
    {
        public LIST getFaces() => A<LIST>(2);
    }
    public class IfcIndexedPolygonalFace : IfcTessellatedItem
    {
        /// <summary>LIST of IfcPositiveInteger.</summary>
        public LIST getCoordIndex() => A<LIST>(0, typeof(IfcPositiveInteger));
    }
    public class IfcIndexedPolygonalFaceWithVoids : IfcIndexedPolygonalFace { }
}
