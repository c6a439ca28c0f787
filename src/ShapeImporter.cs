/*
 * Converts IFC shape representations into Revit geometry in the document: extrusions and
 * revolutions built from IFC profile definitions, direct-shape meshes from polygonal face sets,
 * and family instances for mapped items. generateBodyRecursive walks a product and its aggregated
 * parts, keeps only Body and Clearance representations, and passes each one to generateBody, which
 * dispatches on item type and files solids under a subcategory named after the item colour.
 * getProfileCurves and its helpers turn a profile into CurveArrArray loops, mapping every point
 * through the placement transform and projecting it onto the sketch plane. Elements are created
 * inside Transactions started here, so no other Transaction may be open on m_doc.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using com.apstex.ifctoolbox.ifc;
using com.apstex.step.core;
using IfcOpeningElement = com.apstex.ifctoolbox.ifc.IfcOpeningElement;
using IfcRampFlight = com.apstex.ifctoolbox.ifc.IfcRampFlight;
using IfcRoof = com.apstex.ifctoolbox.ifc.IfcRoof;
using IfcSpace = com.apstex.ifctoolbox.ifc.IfcSpace;
using IfcStairFlight = com.apstex.ifctoolbox.ifc.IfcStairFlight;
using IfcWall = com.apstex.ifctoolbox.ifc.IfcWall;
using IfcWindow = com.apstex.ifctoolbox.ifc.IfcWindow;
using Plane = Autodesk.Revit.DB.Plane;
using Line = Autodesk.Revit.DB.Line;
using Ceiling = Autodesk.Revit.DB.Ceiling;
using Floor = Autodesk.Revit.DB.Floor;
using Wall = Autodesk.Revit.DB.Wall;
using Element = Autodesk.Revit.DB.Element;
using View = Autodesk.Revit.DB.View;
using Autodesk.Revit.DB.Structure;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Schaltschrank
{

    /// <summary>
    ///     helper class to create geometric properties for bodies and generic shapes
    /// </summary>
    public partial class ShapeImporter
    {
        /// <summary>
        /// Import settings handed to the IfcUtils and RevitUtils helpers and to each
        /// MappedItemManager; this class reads nothing from it directly.
        /// </summary>
        private ImportParameters m_context;
        /// <summary>
        /// Document that receives every element created here; CreateExtrusion and CreateRevolution
        /// use m_doc.FamilyCreate, which is only available when this is a family document.
        /// </summary>
        private Document m_doc;
        private RevitUtils m_revitUtils;
        private IfcUtils m_ifcUtils;
        /// <summary>
        /// Weld distance for face-set vertices in faceSetBuilder, taken from the application's
        /// ShortCurveTolerance. A coordinate closer than this to an already kept vertex is merged
        /// into it, so any two distinct kept vertices are at least this far apart and no mesh edge
        /// between them is shorter than Revit's short-curve limit.
        /// </summary>
        private double m_minCurveLength;

        /// <summary>
        ///     default constructor
        /// </summary>
        public ShapeImporter(
            ImportParameters context,
            Document doc
        )
        {
            m_context = context;
            m_doc = doc;
            m_minCurveLength = doc.Application.ShortCurveTolerance;

            m_ifcUtils = new IfcUtils(context);
            m_revitUtils = new RevitUtils(context);
        }

        /// <summary>
        /// Builds Revit elements for every item of one shape representation and maps each element
        /// to its colour and representation identifier. Extrusions, revolutions and face sets are
        /// built here; mapped items are placed through MappedItemManager. Items of any other type
        /// are skipped without error. relativePlacement maps the item's coordinates into the
        /// family's frame, and extrFaceOrientation, if given, is passed on to fix the sketch-plane
        /// axes of extrusions.
        /// </summary>
        public Dictionary<Element, ShapeProperties> generateBody(
            IfcShapeRepresentation rep,
            Transform relativePlacement,
            Transform extrFaceOrientation = null
        )
        {
            Dictionary<Element, ShapeProperties> shapes = new Dictionary<Element, ShapeProperties>();
            SET items = rep.getItems();
            int num = items.size();

            // A single manager handles all mapped items of this representation.
            MappedItemManager mappedItemManager = new MappedItemManager(
                m_doc,
                m_context);
            for (int i = 0; i < num; i++)
            {
                // item is only read for its colour in the solid branch below; every type tested
                // there derives from IfcGeometricRepresentationItem, so it is non-null whenever
                // that branch runs.
                IfcGeometricRepresentationItem item =
                    items.get(i) as IfcGeometricRepresentationItem;

                IfcRevolvedAreaSolid revo =
                    items.get(i) as IfcRevolvedAreaSolid;
                IfcExtrudedAreaSolid extr =
                    items.get(i) as IfcExtrudedAreaSolid;
                IfcPolygonalFaceSet faceSet =
                    items.get(i) as IfcPolygonalFaceSet;
                IfcMappedItem mapped =
                    items.get(i) as IfcMappedItem;

                // Both subcategories are looked up or created for every solid item, whichever
                // identifier the representation has, so a Clearance subcategory can appear even
                // when only Body geometry is imported.
                if (revo != null || extr != null || faceSet != null) {
                    string repIdentifier =
                        rep.getRepresentationIdentifier().ToString();
                    // we can only create geometry or a direct shape: so do that
                    // let's create the body first
                    Color color = m_ifcUtils.getColor(item);

                    // create SubCats for type of Representation
                    ShapeProperties shapeProperties =
                        new ShapeProperties(color, repIdentifier);
                    // The name carries the colour, so items with different colours get separate
                    // subcategories; a red item, for example, gives "Body (255, 0, 0)", and every
                    // red body item shares that one subcategory.
                    var subcatBodyName =
                        "Body" +
                        " (" + color.Red + ", " +
                        color.Green + ", " +
                        color.Blue + ")";
                    // The Body and Clearance subcategories receive the same colour and differ only
                    // in the last argument, 0 versus 80.
                    var subcatBody = m_revitUtils.getOrCreateSubCategory(
                        m_doc, subcatBodyName, color, 0);
                    var subcatClearance = m_revitUtils.getOrCreateSubCategory(
                        m_doc, "Clearance", color, 80);

                    if (extr != null) {
                        IList<Extrusion> builds = generateExtrusions(
                            extr,
                            relativePlacement,
                            color,
                            extrFaceOrientation);
                        foreach (Extrusion build in builds) {
                            // A representation whose identifier is neither Body nor Clearance
                            // still yields extrusions and revolutions, just without a subcategory
                            // assignment.
                            if (repIdentifier == "Body") {
                                m_revitUtils.SetSubCategoryForGeom(build, subcatBody);
                            }
                            else if (repIdentifier == "Clearance") {
                                m_revitUtils.SetSubCategoryForGeom(build, subcatClearance);
                            }
                            // Dictionary.Add throws on a duplicate key, but each build is a newly
                            // created element, so keys never repeat.
                            shapes.Add(build, shapeProperties);
                        }
                    }
                    else if (revo != null) {
                        IList<Revolution> builds = generateRevolutions(
                            revo,
                            relativePlacement,
                            color);
                        foreach (Revolution build in builds) {
                            if (repIdentifier == "Body") {
                                m_revitUtils.SetSubCategoryForGeom(build, subcatBody);
                            }
                            else if (repIdentifier == "Clearance") {
                                m_revitUtils.SetSubCategoryForGeom(build, subcatClearance);
                            }
                            shapes.Add(build, shapeProperties);
                        }
                    }
                    else if (faceSet != null) {
                        // Unlike extrusions and revolutions, a face set yields a mesh only for
                        // Body or Clearance, because the mesh material is taken from the matching
                        // subcategory; any other identifier leaves build null and nothing is
                        // added.
                        DirectShape build = null;
                        if (repIdentifier == "Body") {
                            build = generateMesh(faceSet, relativePlacement, subcatBody.Material.Id);
                        }
                        else if (repIdentifier == "Clearance") {
                            build = generateMesh(faceSet, relativePlacement, subcatClearance.Material.Id);
                        }

                        if (build != null) {
                            shapes.Add(build, shapeProperties);
                        }
                    }
                }
                else if (mapped != null) {
                    // place mapped representations via library instances
                    FamilyInstance instance = mappedItemManager.placeMappedRepresentation(
                        relativePlacement,
                        mapped);
                    if (instance != null) {
                        // Mapped instances are stored with a null ShapeProperties value, so
                        // callers that read the value must handle null.
                        shapes.Add(instance, null);
                    }
                }
            }

            return shapes;
        }

        /// <summary>
        /// Collects the Body and Clearance geometry of a product and, recursively, of the parts it
        /// aggregates. inverseParentPlacement is the inverse of the root product's global placement
        /// and is handed unchanged down the recursion, so every nested part ends up expressed in
        /// the root's frame rather than in its direct parent's.
        /// </summary>
        public Dictionary<Element, ShapeProperties> generateBodyRecursive(
            IfcProduct product,
            Transform inverseParentPlacement,
            Transform extrFaceOrientation
        )
        {
            Dictionary<Element, ShapeProperties> shapes = new Dictionary<Element, ShapeProperties>();
            // The product's absolute placement brought into the root frame. For example, a root at
            // global (10,0,0) and a part at global (12,0,0) with no rotation give a relative
            // translation of (2,0,0).
            Transform relativePlacement = inverseParentPlacement * m_ifcUtils.getGlobalPlacement(product.getObjectPlacement());

            IfcProductDefinitionShape productShape = product.getRepresentation() as IfcProductDefinitionShape;
            if (productShape != null) {
                LIST reps = productShape.getRepresentations();
                for (int i = 0; i < reps.size(); i++) {
                    IfcShapeRepresentation rep = reps.get(i) as IfcShapeRepresentation;
                    if (rep != null) {
                        string repIdentifier = rep.getRepresentationIdentifier().ToString();
                        // Other representations, such as axis or footprint ones, add no geometry
                        // here.
                        if (repIdentifier == "Body" || repIdentifier == "Clearance") {
                            foreach (KeyValuePair<Element, ShapeProperties> shape in generateBody(rep, relativePlacement, extrFaceOrientation)) {
                                shapes.Add(shape.Key, shape.Value);
                            }
                        }
                    }
                }
            }

            // ports, nested boards and a board's fields are generated on their own
            SET aggrs = product.getIsDecomposedBy_Inverse();
            if (aggrs != null) {
                for (int i = 0; i < aggrs.size(); i++) {
                    SET parts = (aggrs.get(i) as IfcRelAggregates).getRelatedObjects();
                    for (int j = 0; j < parts.size(); j++) {
                        IfcProduct part = parts.get(j) as IfcProduct;
                        // Ports and nested distribution boards are excluded from this product's
                        // body, and building-element parts are excluded only when the aggregating
                        // product is itself a distribution board; a board's parts aggregated under
                        // some other product are still recursed into.
                        if (part != null && !(part is IfcDistributionPort) && !(part is IfcElectricDistributionBoard)
                            && !(product is IfcElectricDistributionBoard && part is IfcBuildingElementPart)) {
                            // The same inverseParentPlacement is passed on, not the part's own
                            // inverse placement, because getGlobalPlacement returns absolute
                            // placements and every result must share the root frame.
                            foreach (KeyValuePair<Element, ShapeProperties> shape in generateBodyRecursive(part, inverseParentPlacement, extrFaceOrientation)) {
                                shapes.Add(shape.Key, shape.Value);
                            }
                        }
                    }
                }
            }

            return shapes;
        }

        /// <summary>
        /// Converts an IFC profile definition into Revit curve loops placed by localPlacement.
        /// Parametric profiles add their own Position on top of localPlacement, while arbitrary
        /// profiles use localPlacement directly. Unsupported profile types, or profiles that yield
        /// no curves, return null, and generateExtrusionBody and generateRevolutionBody then create
        /// nothing.
        /// </summary>
        private CurveArrArray getProfileCurves(IfcProfileDef profileDef, Transform localPlacement)
        {
            CurveArrArray profile = null;

            // The order of these type tests matters: in the IFC schema the hollow rectangle
            // derives from the rectangle profile, the hollow circle from the circle profile, and
            // the profile with voids from the arbitrary closed profile. Each subtype must be
            // tested before its base type, or it would be built as a solid shape without its hole.
            if (profileDef is IfcRectangleHollowProfileDef) {
                IfcRectangleHollowProfileDef rectHollow =
                    profileDef as IfcRectangleHollowProfileDef;
                if (rectHollow != null) {
                    double xDim = m_ifcUtils.getLengthMeasureValue(
                            rectHollow.getXDim());
                    double yDim = m_ifcUtils.getLengthMeasureValue(
                            rectHollow.getYDim());
                    double thickness = m_ifcUtils.getLengthMeasureValue(
                            rectHollow.getWallThickness());
                    Transform profileLocation = m_ifcUtils.getAxis2Placement(
                            rectHollow.getPosition());
                    // Profile coordinates are first placed by the profile's Position and then by
                    // localPlacement; the product applies the right-hand transform first.
                    Transform curveTransform =
                        localPlacement.Multiply(profileLocation);

                    profile = generateHollowProfileCurves(
                            xDim,
                            yDim,
                            thickness,
                            curveTransform
                        );
                }
            }
            else if (profileDef is IfcRectangleProfileDef) {
                IfcRectangleProfileDef rect =
                    profileDef as IfcRectangleProfileDef;
                if (rect != null) {
                    double xDim = m_ifcUtils.getLengthMeasureValue(
                            rect.getXDim());
                    double yDim = m_ifcUtils.getLengthMeasureValue(
                            rect.getYDim());
                    Transform profileLocation = m_ifcUtils.getAxis2Placement(
                            rect.getPosition());
                    Transform curveTransform =
                        localPlacement.Multiply(profileLocation);

                    profile = generateRectangleProfileCurves(
                            xDim,
                            yDim,
                            curveTransform
                        );
                }
            }
            else if (profileDef is IfcCircleHollowProfileDef) {
                IfcCircleHollowProfileDef circleHollow =
                    profileDef as IfcCircleHollowProfileDef;
                if (circleHollow != null) {
                    Transform profileLocation = m_ifcUtils.getAxis2Placement(
                            circleHollow.getPosition());
                    Transform curveTransform =
                        localPlacement.Multiply(profileLocation);

                    double outerRadius = m_ifcUtils.getLengthMeasureValue(
                            circleHollow.getRadius());
                    double thickness = m_ifcUtils.getLengthMeasureValue(
                            circleHollow.getWallThickness());
                    // Example: a radius of 10 with a wall thickness of 2 gives an inner radius of
                    // 8, so the ring is 2 wide.
                    double innerRadius = outerRadius - thickness;

                    profile = generateHollowCircleProfileCurves(
                            innerRadius,
                            outerRadius,
                            curveTransform
                        );
                }
            }
            else if (profileDef is IfcCircleProfileDef) {
                IfcCircleProfileDef circle =
                    profileDef as IfcCircleProfileDef;
                if (circle != null) {
                    Transform profileLocation = m_ifcUtils.getAxis2Placement(
                            circle.getPosition());
                    Transform curveTransform =
                        localPlacement.Multiply(profileLocation);

                    double radius = m_ifcUtils.getLengthMeasureValue(
                            circle.getRadius());

                    profile = generateCircleProfileCurves(
                            radius, curveTransform);
                }
            }
            else if (profileDef is IfcArbitraryProfileDefWithVoids) {
                IfcArbitraryProfileDefWithVoids profileWithVoids =
                    profileDef as IfcArbitraryProfileDefWithVoids;
                if (profileWithVoids != null) {
                    IfcCurve outer =
                        profileWithVoids.getOuterCurve();

                    // polylineOnly is true only when the outer curve and every inner curve are
                    // polylines or indexed poly-curves; an outer polyline with no inner curves
                    // also counts. That case is built from exact curve loops, and everything else
                    // takes the point-and-arc collection route below.
                    bool polylineOnly = false;
                    if (outer is IfcIndexedPolyCurve
                        || outer is IfcPolyline) {
                        polylineOnly = true;
                        foreach (IfcCurve curve in profileWithVoids.getInnerCurves()) {
                            if (!(curve is IfcIndexedPolyCurve)
                                && !(curve is IfcPolyline)) {
                                polylineOnly = false;
                            }
                        }
                    }

                    if (polylineOnly) {
                        // we can handle polylines, that's most important for us
                        IfcIndexedPolyCurve poly =
                            outer as IfcIndexedPolyCurve;
                        IfcPolyline polyline = outer as IfcPolyline;
                        if (poly != null || polyline != null) {
                            // If the outer loop cannot be built, for example because all its
                            // points coincide, profile stays null and the inner curves are
                            // ignored.
                            CurveArray outerLoop =
                                generateCurveLoop(
                                    outer as IfcBoundedCurve,
                                    localPlacement);
                            if (outerLoop != null) {
                                profile = new CurveArrArray();
                                profile.Append(outerLoop);

                                // An inner curve that produces no loop is left out, so the profile
                                // keeps its outer boundary and any other holes.
                                foreach (IfcCurve curve in profileWithVoids.getInnerCurves()) {
                                    IfcIndexedPolyCurve inPoly =
                                        curve as IfcIndexedPolyCurve;
                                    IfcPolyline inPolyline = curve as IfcPolyline;
                                    if (inPoly != null || inPolyline != null) {
                                        CurveArray innerLoop =
                                            generateCurveLoop(
                                                curve as IfcBoundedCurve,
                                                localPlacement);
                                        if (innerLoop != null) {
                                            profile.Append(innerLoop);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else {
                        // we have something else than polylines: let's collect
                        // what we have, deal with polylines right now, and pass
                        // the rest to generateArbitraryPofileWithVoidsCurves(...)
                        List<List<XYZ>> outerPointsList = new List<List<XYZ>>();
                        // The point lists hold straight pieces as ordered vertices. Each tuple
                        // holds one circle or arc: its placement, radius, trim points (empty for a
                        // full circle) and sense agreement, which
                        // generateArbitraryPofileWithVoidsCurves later turns into Revit arcs.
                        List<List<XYZ>> innerPointsList = new List<List<XYZ>>();
                        List<Tuple<Transform, double, List<XYZ>, bool>> outerCirclesAndSegments =
                            new List<Tuple<Transform, double, List<XYZ>, bool>>();
                        List<Tuple<Transform, double, List<XYZ>, bool>> innerCirclesAndSegments =
                            new List<Tuple<Transform, double, List<XYZ>, bool>>();

                        // Only a polyline, a circle or a composite curve is collected as the outer
                        // boundary here; any other outer curve type adds nothing, and if no inner
                        // circles or points are collected either, profile stays null.
                        if (outer is IfcPolyline) {
                            // direct use of points
                            IfcPolyline poly = outer as IfcPolyline;
                            if (poly != null) {
                                List<XYZ> outerPoints = new List<XYZ>();
                                foreach (IfcCartesianPoint point in poly.getPoints()) {
                                    outerPoints.Add(
                                        m_ifcUtils.getPoint(point));
                                }
                                outerPointsList.Add(outerPoints);
                            }
                        }
                        else if (outer is IfcCircle) {
                            IfcCircle circle = outer as IfcCircle;
                            if (circle != null) {
                                double outerCircleRadius =
                                    m_ifcUtils.getLengthMeasureValue(
                                        circle.getRadius());
                                // An empty trim list marks a full circle; its sense flag is then
                                // never read.
                                Tuple<Transform, double, List<XYZ>, bool> outerCircle =
                                    new Tuple<Transform, double, List<XYZ>, bool>(
                                        localPlacement.Multiply(
                                            m_ifcUtils.getAxis2Placement(
                                                circle.getPosition())),
                                        outerCircleRadius,
                                        new List<XYZ>(),
                                        false);
                                outerCirclesAndSegments.Add(outerCircle);
                            }
                        }
                        else if (outer is IfcCompositeCurve) {
                            // circles, lines and trimmed circles
                            IfcCompositeCurve outerComposite =
                                outer as IfcCompositeCurve;

                            if (outerComposite != null) {
                                foreach (IfcCompositeCurveSegment segment in outerComposite.getSegments()) {
                                    IfcCurve curve = segment.getParentCurve();
                                    if (curve is IfcLine) {
                                        IfcLine line = curve as IfcLine;
                                        if (line != null) {
                                            List<XYZ> linePoints = new List<XYZ>();

                                            // A line becomes a two-point list: its start point and
                                            // the point at magnitude along the normalised
                                            // direction. For example, start (0,0), ratios (3,4)
                                            // and magnitude 5 give (0,0) and (0,0) + 5·(0.6,0.8) =
                                            // (3,4).
                                            XYZ pnt = m_ifcUtils.getPoint(line.getPnt());
                                            linePoints.Add(pnt);
                                            double magnitude =
                                                m_ifcUtils.getLengthMeasureValue(line.getDir().getMagnitude());
                                            LIST ratios = line.getDir().getOrientation().getDirectionRatios();

                                            // Two ratios describe a 2D direction and get Z = 0; a
                                            // direction with any other number of ratios adds no
                                            // line.
                                            if (ratios.size() == 2) {
                                                XYZ direction = new XYZ(
                                                    Convert.ToDouble(ratios.get(0)),
                                                    Convert.ToDouble(ratios.get(1)),
                                                    0.0
                                                );
                                                linePoints.Add(
                                                    pnt + magnitude *
                                                    direction.Normalize()
                                                );
                                                outerPointsList.Add(linePoints);
                                            }
                                            else if (ratios.size() == 3) {
                                                XYZ direction = new XYZ(
                                                    Convert.ToDouble(ratios.get(0)),
                                                    Convert.ToDouble(ratios.get(1)),
                                                    Convert.ToDouble(ratios.get(2))
                                                );
                                                linePoints.Add(
                                                    pnt + magnitude *
                                                    direction.Normalize()
                                                );
                                                outerPointsList.Add(linePoints);
                                            }
                                        }
                                    }
                                    else if (curve is IfcPolyline) {
                                        IfcPolyline poly = curve as IfcPolyline;
                                        if (poly != null) {
                                            List<XYZ> outerPoints = new List<XYZ>();
                                            foreach (IfcCartesianPoint point in poly.getPoints()) {
                                                outerPoints.Add(
                                                    m_ifcUtils.getPoint(point));
                                            }
                                            outerPointsList.Add(outerPoints);
                                        }
                                    }
                                    else if (curve is IfcTrimmedCurve) {
                                        IfcTrimmedCurve trimmedCurve = curve as IfcTrimmedCurve;
                                        if (trimmedCurve != null) {
                                            List<XYZ> trimEndPoints = new List<XYZ>();
                                            // OfType keeps only Cartesian-point trims, so trims
                                            // given as curve parameters add no end points.
                                            foreach (IfcCartesianPoint point in trimmedCurve.getTrim1().OfType<IfcCartesianPoint>()) {
                                                trimEndPoints.Add(m_ifcUtils.getPoint(point));
                                            }
                                            foreach (IfcCartesianPoint point in trimmedCurve.getTrim2().OfType<IfcCartesianPoint>()) {
                                                trimEndPoints.Add(m_ifcUtils.getPoint(point));
                                            }

                                            // Only trimmed circles become arcs; a trimmed curve on
                                            // any other basis curve adds nothing.
                                            IfcCircle circle = trimmedCurve.getBasisCurve() as IfcCircle;
                                            if (circle != null) {
                                                double outerCircleRadius =
                                                    m_ifcUtils.getLengthMeasureValue(
                                                        circle.getRadius());
                                                // Sense agreement says whether the arc runs from
                                                // trim 1 to trim 2 in the circle's positive
                                                // direction; it chooses between the two possible
                                                // arcs between the same end points.
                                                Tuple<Transform, double, List<XYZ>, bool> outerSegment =
                                                    new Tuple<Transform, double, List<XYZ>, bool>(
                                                        localPlacement.Multiply(
                                                            m_ifcUtils.getAxis2Placement(
                                                                circle.getPosition())),
                                                        outerCircleRadius,
                                                        trimEndPoints,
                                                        trimmedCurve.getSenseAgreement().getValue());
                                                outerCirclesAndSegments.Add(outerSegment);
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Inner curves are collected the same way as the outer one, except that a
                        // full inner circle later becomes its own hole loop, while every inner
                        // line, polyline and arc piece goes into one shared pool that is chained
                        // into loops by end-point matching.
                        foreach (IfcCurve curve in profileWithVoids.getInnerCurves()) {
                            if (curve is IfcPolyline) {
                                IfcPolyline poly = curve as IfcPolyline;
                                if (poly != null) {
                                    List<XYZ> innerPoints = new List<XYZ>();
                                    foreach (IfcCartesianPoint point in poly.getPoints()) {
                                        innerPoints.Add(
                                            m_ifcUtils.getPoint(point));
                                    }
                                    innerPointsList.Add(innerPoints);
                                }
                            }
                            else if (curve is IfcCircle) {
                                IfcCircle circle = curve as IfcCircle;
                                if (circle != null) {
                                    double innerCircleRadius =
                                        m_ifcUtils.getLengthMeasureValue(
                                            circle.getRadius());
                                    Tuple<Transform, double, List<XYZ>, bool> innerCircle =
                                        new Tuple<Transform, double, List<XYZ>, bool>(
                                            localPlacement.Multiply(
                                                m_ifcUtils.getAxis2Placement(
                                                    circle.getPosition())),
                                            innerCircleRadius,
                                            new List<XYZ>(),
                                            false);
                                    innerCirclesAndSegments.Add(innerCircle);
                                }
                            }
                            else if (curve is IfcCompositeCurve) {
                                // circles, lines and trimmed circles
                                IfcCompositeCurve innerComposite = curve as IfcCompositeCurve;
                                if (innerComposite != null) {
                                    foreach (IfcCompositeCurveSegment segment in innerComposite.getSegments()) {
                                        IfcCurve comp_curve = segment.getParentCurve();
                                        if (comp_curve is IfcLine) {
                                            IfcLine line = comp_curve as IfcLine;
                                            if (line != null) {
                                                List<XYZ> linePoints = new List<XYZ>();

                                                XYZ pnt = m_ifcUtils.getPoint(line.getPnt());
                                                linePoints.Add(pnt);
                                                double magnitude =
                                                    m_ifcUtils.getLengthMeasureValue(line.getDir().getMagnitude());
                                                LIST ratios = line.getDir().getOrientation().getDirectionRatios();

                                                if (ratios.size() == 2) {
                                                    XYZ direction = new XYZ(
                                                        Convert.ToDouble(ratios.get(0)),
                                                        Convert.ToDouble(ratios.get(1)),
                                                        0.0
                                                    );
                                                    linePoints.Add(
                                                        pnt + magnitude *
                                                        direction.Normalize()
                                                    );
                                                    innerPointsList.Add(linePoints);
                                                }
                                                else if (ratios.size() == 3) {
                                                    XYZ direction = new XYZ(
                                                        Convert.ToDouble(ratios.get(0)),
                                                        Convert.ToDouble(ratios.get(1)),
                                                        Convert.ToDouble(ratios.get(2))
                                                    );
                                                    linePoints.Add(
                                                        pnt + magnitude *
                                                        direction.Normalize()
                                                    );
                                                    innerPointsList.Add(linePoints);
                                                }
                                            }
                                        }
                                        else if (comp_curve is IfcPolyline) {
                                            IfcPolyline poly = comp_curve as IfcPolyline;
                                            if (poly != null) {
                                                List<XYZ> innerPoints = new List<XYZ>();
                                                foreach (IfcCartesianPoint point in poly.getPoints()) {
                                                    innerPoints.Add(
                                                        m_ifcUtils.getPoint(point));
                                                }
                                                innerPointsList.Add(innerPoints);
                                            }
                                        }
                                        else if (comp_curve is IfcTrimmedCurve) {
                                            IfcTrimmedCurve trimmedCurve = comp_curve as IfcTrimmedCurve;
                                            if (trimmedCurve != null) {
                                                List<XYZ> trimEndPoints = new List<XYZ>();
                                                foreach (IfcCartesianPoint point in trimmedCurve.getTrim1().OfType<IfcCartesianPoint>()) {
                                                    trimEndPoints.Add(m_ifcUtils.getPoint(point));
                                                }
                                                foreach (IfcCartesianPoint point in trimmedCurve.getTrim2().OfType<IfcCartesianPoint>()) {
                                                    trimEndPoints.Add(m_ifcUtils.getPoint(point));
                                                }

                                                IfcCircle circle = trimmedCurve.getBasisCurve() as IfcCircle;
                                                if (circle != null) {
                                                    double innerCircleRadius =
                                                        m_ifcUtils.getLengthMeasureValue(
                                                            circle.getRadius());
                                                    Tuple<Transform, double, List<XYZ>, bool> innerSegment =
                                                        new Tuple<Transform, double, List<XYZ>, bool>(
                                                            localPlacement.Multiply(
                                                                m_ifcUtils.getAxis2Placement(
                                                                    circle.getPosition())),
                                                            innerCircleRadius,
                                                            trimEndPoints,
                                                            trimmedCurve.getSenseAgreement().getValue());
                                                    innerCirclesAndSegments.Add(innerSegment);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // The simpler facetted builder is used only when there are no circles or
                        // arcs at all, exactly one outer point list and at least one inner list;
                        // every inner list then becomes its own hole without any chaining.
                        if (outerCirclesAndSegments.Count() == 0 && innerCirclesAndSegments.Count() == 0 &&
                            outerPointsList.Count() == 1 && innerPointsList.Count() != 0) {
                            // create generic profile with inner curves
                            profile = generateArbitraryFacettedPofileWithVoidsCurves(
                                outerPointsList[0],
                                innerPointsList,
                                localPlacement
                            );
                        }
                        else if ((outerPointsList.Count() != 0 ||
                                  outerCirclesAndSegments.Count() != 0)) {
                            // create generic profile with inner curves
                            profile = generateArbitraryPofileWithVoidsCurves(
                                outerPointsList,
                                innerPointsList,
                                outerCirclesAndSegments,
                                innerCirclesAndSegments,
                                localPlacement
                            );
                        }
                    }
                }
            }
            else if (profileDef is IfcArbitraryClosedProfileDef) {
                // Only polyline or indexed poly-curve outer curves produce a loop here;
                // generateCurveLoop returns null for any other curve, and the profile then stays
                // null.
                IfcArbitraryClosedProfileDef arb =
                    profileDef as IfcArbitraryClosedProfileDef;
                if (arb != null) {
                    CurveArray curveLoop =
                        generateCurveLoop(
                            arb.getOuterCurve() as IfcBoundedCurve,
                            localPlacement);
                    if (curveLoop != null) {
                        profile = new CurveArrArray();
                        profile.Append(curveLoop);
                    }
                }
            }

            return profile;
        }

        /// <summary>
        /// Dispatches a bounded curve to the polyline or indexed poly-curve builder; any other
        /// curve type, or null, gives null.
        /// </summary>
        private CurveArray generateCurveLoop(IfcBoundedCurve curve, Transform localPlacement)
        {
            CurveArray curveArr = null;

            IfcPolyline polyline = curve as IfcPolyline;
            IfcIndexedPolyCurve indexed = curve as IfcIndexedPolyCurve;

            if (polyline != null) {
                curveArr = generatePolylineLoop(polyline, localPlacement);
            }
            else if (indexed != null) {
                curveArr = generatePolycurveLoop(indexed, localPlacement);
            }

            return curveArr;
        }

        /// <summary>
        /// Builds one loop from an indexed poly-curve. Without a segment list the points are joined
        /// in order as straight lines. With segments, each line index adds its straight pieces and
        /// each arc index adds one three-point arc. The loop is closed only if the data ends where
        /// it starts, since no closing segment is added. Returns null when no curve survives the
        /// degeneracy checks.
        /// </summary>
        private CurveArray generatePolycurveLoop(
            IfcIndexedPolyCurve polyCurve,
            Transform localPlacement
        )
        {
            IfcCartesianPointList pointList = polyCurve.getPoints();
            // Any point list that is not 2D is treated as 3D; getPoint receives each coordinate
            // list, whatever its length.
            LIST coordList = pointList is IfcCartesianPointList2D
                ? (pointList as IfcCartesianPointList2D).getCoordList()
                : (pointList as IfcCartesianPointList3D).getCoordList();
            List<XYZ> points = new List<XYZ>();
            foreach (LIST coordinates in coordList) {
                points.Add(m_ifcUtils.getPoint(coordinates));
            }

            LIST segments = polyCurve.getSegments();
            // A poly-curve without segments is read as a polyline through all its points in order.
            if (segments == null || segments.size() == 0) {
                return generateArbitraryFacettedClosedLoopCurves(points, localPlacement);
            }

            CurveArray loop = new CurveArray();
            foreach (object segment in segments) {
                IfcLineIndex lineIndex = segment as IfcLineIndex;
                IfcArcIndex arcIndex = segment as IfcArcIndex;
                if (lineIndex != null) {
                    List<XYZ> linePoints = new List<XYZ>();
                    // IFC indices are 1-based, hence the -1. For example, the line index (1,2,3)
                    // uses points[0], points[1] and points[2] and gives two lines, provided no two
                    // consecutive points coincide after projection.
                    foreach (IfcPositiveInteger index in lineIndex) {
                        linePoints.Add(points[index.getValue() - 1]);
                    }
                    foreach (Curve line in generateProfileLineSegments(linePoints, localPlacement)) {
                        loop.Append(line);
                    }
                }
                else if (arcIndex != null) {
                    // An arc index lists start, mid and end point in that order;
                    // generateProfileArcSegment expects them in the same order and returns null
                    // for an arc with coinciding points, which is then skipped.
                    Curve arc = generateProfileArcSegment(
                            points[(arcIndex.get(0) as IfcPositiveInteger).getValue() - 1],
                            points[(arcIndex.get(1) as IfcPositiveInteger).getValue() - 1],
                            points[(arcIndex.get(2) as IfcPositiveInteger).getValue() - 1],
                            localPlacement);
                    if (arc != null) {
                        loop.Append(arc);
                    }
                }
            }

            // An empty loop gives null, so callers only test for null and never for an empty
            // array.
            return loop.IsEmpty ? null : loop;
        }

        /// <summary>
        /// Builds a loop from the polyline's points in order; a closed polyline that repeats its
        /// first point at the end gives a closed loop, otherwise the last point is not joined back
        /// to the first.
        /// </summary>
        private CurveArray generatePolylineLoop(
            IfcPolyline polyline,
            Transform localPlacement
        )
        {
            List<XYZ> points = new List<XYZ>();
            foreach (IfcCartesianPoint point in polyline.getPoints()) {
                points.Add(m_ifcUtils.getPoint(point));
            }

            return generateArbitraryFacettedClosedLoopCurves(points, localPlacement);
        }

        /// <summary>
        /// Method for generating an extrusion body
        /// </summary>
        /// <returns>The generated extrusion body</returns>
        private Extrusion generateExtrusionBody(
            IfcProfileDef profileDef,
            Transform localPlacement,
            XYZ direction,
            double depth,
            Color color,
            Transform extrFaceOrientation = null
        )
        {
            Extrusion extrusion = null;

            // The profile loops are placed with the same localPlacement that later defines the
            // sketch plane in GenerateExtrusion, so the curves lie in that plane.
            CurveArrArray profile = getProfileCurves(profileDef, localPlacement);
            if (profile != null) {
                extrusion = GenerateExtrusion(
                        profile,
                        depth,
                        localPlacement,
                        direction,
                        color,
                        extrFaceOrientation);
            }
            // Null when the profile could not be built or when CreateExtrusion failed.
            return extrusion;
        }

        /// <summary>
        /// Method for generating an revolution body
        /// </summary>
        /// <returns>The generated revolution body</returns>
        private Revolution generateRevolutionBody(
                IfcProfileDef profileDef,
                Transform localPlacement,
                Line axis,
                double startAngle,
                double endAngle,
                Color color
            )
        {
            Revolution rev = null;

            // As for extrusions, the profile is placed with localPlacement, whose X and Y axes
            // also span the revolution's sketch plane.
            CurveArrArray profile = getProfileCurves(profileDef, localPlacement);
            if (profile != null) {
                rev = GenerateRevolution(
                        profile,
                        localPlacement,
                        axis,
                        startAngle,
                        endAngle,
                        color);
            }

            return rev;
        }

        /// <summary>
        /// Builds the revolution bodies for one revolved area solid. The axis is given in the
        /// solid's Position frame and is moved into the family frame with the same transform as the
        /// profile. A composite profile yields one revolution per sub-profile, and a failed one is
        /// left out of the list.
        /// </summary>
        private List<Revolution> generateRevolutions(
            IfcRevolvedAreaSolid revo,
            Transform relativePlacement,
            Color color
        )
        {
            List<Revolution> revolveForms = new List<Revolution>();

            IfcAxis1Placement axis = revo.getAxis();
            XYZ axisDirection = m_ifcUtils.getDirection(
                    axis.getAxis()
                );
            XYZ axisLocation = m_ifcUtils.getPoint(
                    axis.getLocation());

            Transform localPlacement = m_ifcUtils.getAxis2Placement(
                    revo.getPosition());
            Transform currentPlacement = relativePlacement.Multiply(
                    localPlacement);

            // OfPoint applies translation and rotation while OfVector applies only the rotation,
            // so the axis keeps its direction and moves with the solid.
            axisLocation = currentPlacement.OfPoint(
                    axisLocation);
            axisDirection = currentPlacement.OfVector(
                    axisDirection);
            Line axisLine = Line.CreateUnbound(
                    axisLocation,
                    axisDirection);

            // The sweep starts at 0 and ends at the solid's angle value, which is passed to
            // NewRevolution without any conversion.
            double endAngle =
                revo.getAngle().getValue();

            if (revo.getSweptArea() is IfcCompositeProfileDef) {
                foreach (IfcProfileDef profile in (revo.getSweptArea() as IfcCompositeProfileDef).getProfiles()) {
                    Revolution rev = generateRevolutionBody(
                            profile,
                            currentPlacement,
                            axisLine,
                            0,
                            endAngle,
                            color
                        );
                    if (rev != null) {
                        revolveForms.Add(rev);
                    }
                }
            }
            else {
                Revolution rev = generateRevolutionBody(
                        revo.getSweptArea(),
                        currentPlacement,
                        axisLine,
                        0,
                        endAngle,
                        color
                    );
                if (rev != null) {
                    revolveForms.Add(rev);
                }
            }

            return revolveForms;
        }



        /// <summary>
        /// Builds the extrusion bodies for one extruded area solid. The extrusion direction is
        /// rotated into the family frame with the same transform as the profile, and the depth is
        /// read as a length measure. A composite profile yields one extrusion per sub-profile, and
        /// a failed one is left out of the list.
        /// </summary>
        private List<Extrusion> generateExtrusions(
            IfcExtrudedAreaSolid extr,
            Transform relativePlacement,
            Color color,
            Transform extrFaceOrientation = null
        )
        {
            List<Extrusion> extrudedForms = new List<Extrusion>();

            XYZ direction = m_ifcUtils.getDirection(
                    extr.getExtrudedDirection()
                );
            Transform localPlacement = m_ifcUtils.getAxis2Placement(
                    extr.getPosition());
            Transform currentPlacement = relativePlacement.Multiply(
                    localPlacement);
            // Only the rotation of currentPlacement acts on the direction; GenerateExtrusion then
            // compares it with the sketch plane normal to choose the sign of the depth.
            direction = currentPlacement.OfVector(
                    direction);

            double depth = m_ifcUtils.getLengthMeasureValue(extr.getDepth());

            // Sub-profiles of a composite profile are built without extrFaceOrientation, so their
            // sketch planes take their axes from currentPlacement alone; only a single profile
            // uses the given face orientation.
            if (extr.getSweptArea() is IfcCompositeProfileDef) {
                foreach (IfcProfileDef profile in (extr.getSweptArea() as IfcCompositeProfileDef).getProfiles()) {
                    Extrusion extrusion = generateExtrusionBody(
                            profile,
                            currentPlacement,
                            direction,
                            depth,
                            color
                        );
                    if (extrusion != null) {
                        extrudedForms.Add(extrusion);
                    }
                }
            }
            else {
                Extrusion extrusion = generateExtrusionBody(
                        extr.getSweptArea(),
                        currentPlacement,
                        direction,
                        depth,
                        color,
                        extrFaceOrientation
                    );
                if (extrusion != null) {
                    extrudedForms.Add(extrusion);
                }
            }

            return extrudedForms;
        }

        /// <summary>
        /// Method for generation a direct shape mesh
        /// </summary>
        /// <returns>The generated direct shape mesh</returns>
        private DirectShape generateMesh(
            IfcPolygonalFaceSet faceSet,
            Transform relativePlacement,
            ElementId materialId
        )
        {
            DirectShape mesh = null;

            TessellatedShapeBuilderResult result = null;
            // Any exception while building the tessellated shape leaves result null, and the
            // method then returns null without creating an element.
            try {
                result = faceSetBuilder(
                        faceSet,
                        relativePlacement,
                        materialId
                    ).GetBuildResult();
            }
            catch (Exception) { }

            // An outcome of Nothing means the builder produced no geometry; any other outcome,
            // including the mesh fallback, is turned into a direct shape.
            if (result != null &&
                result.Outcome != TessellatedShapeBuilderOutcome.Nothing) {
                // build direct shape
                IList<GeometryObject> geomObj =
                    result.GetGeometricalObjects();
                // The direct shape gets its own committed Transaction, so no other Transaction may
                // be open on m_doc when this runs.
                using (Transaction trans = new Transaction(m_doc)) {
                    trans.Start("Create Direct Shape");

                    // The mesh is created in the Generic Model category; its material comes from
                    // the faces built in faceSetBuilder, not from the element.
                    mesh = DirectShape.CreateElement(m_doc,
                        new ElementId(BuiltInCategory.OST_GenericModel));
                    mesh.ApplicationId = "ElecDistrBoard Importer";
                    mesh.ApplicationDataId = "IFC Import";
                    mesh.SetShape(geomObj);

                    trans.Commit();
                }
            }

            return mesh;
        }

        /// <summary>
        /// Builds profile loops from the collected outer and inner pieces. Trimmed circles become
        /// three-point arcs, straight pieces are projected onto the profile plane, and the pieces
        /// are then chained end to start into closed loops. A full outer circle replaces the outer
        /// boundary, and each full inner circle becomes its own hole loop. Pieces that never
        /// connect to the chain are left out of the loop.
        /// </summary>
        private CurveArrArray generateArbitraryPofileWithVoidsCurves(
                List<List<XYZ>> outerPointsList,
                List<List<XYZ>> innerPointsList,
                List<Tuple<Transform, double, List<XYZ>, bool>> outerCircles,
                List<Tuple<Transform, double, List<XYZ>, bool>> innerCircles,
                Transform localTransform
            )
        {
            CurveArrArray profile = null;

            // Straight pieces are projected onto this plane, while arcs are projected onto the
            // plane of their own circle.
            Plane localPlane = m_revitUtils.createPlaneByNormalAndOrigin(
                        localTransform.BasisZ,
                        localTransform.Origin);
            CurveArrArray curvesList = new CurveArrArray();
            // Full circles are drawn as two half arcs, from 0 to π and from -π to 0 on the circle
            // plane, which meet at the two points on the plane's X axis.
            double unbound = 0.0;
            double semicircle = Math.PI;

            try {
                CurveArray outerCurves = new CurveArray();

                List<Curve> outerSegments = new List<Curve>();
                foreach (Tuple<Transform, double, List<XYZ>, bool> outerCircle_segement in outerCircles) {
                    Transform localTrafo = outerCircle_segement.Item1;
                    double localRadius = outerCircle_segement.Item2;
                    List<XYZ> localTrim = outerCircle_segement.Item3;
                    bool senseAgreement = outerCircle_segement.Item4;
                    Plane localPlane2 = m_revitUtils.createPlaneByNormalAndOrigin(
                        localTrafo.BasisZ,
                        localTrafo.Origin);

                    // Two trim points are read; the arc is rebuilt from them and a third point on
                    // the circle.
                    if (localTrim.Count() != 0) {
                        // Trim points are in profile coordinates, so they are mapped by the
                        // profile transform and then projected onto the circle's plane to remove
                        // any drift along its normal.
                        XYZ start = localTransform.OfPoint(localTrim[0]);
                        start = m_revitUtils.Project(localPlane2, start);
                        XYZ end = localTransform.OfPoint(localTrim[1]);
                        end = m_revitUtils.Project(localPlane2, end);

                        // AngleTo only returns 0 to π; the sign of the cross product along the
                        // plane normal tells which side of the X axis the point lies on, so angles
                        // below the axis become 2π minus that value. Example: with X = (1,0,0),
                        // the point (0,-1,0) has AngleTo π/2 and a cross product along -Z, so
                        // sAngle = 3π/2.
                        XYZ sDir = localPlane2.XVec.CrossProduct(start - localPlane2.Origin);
                        XYZ eDir = localPlane2.XVec.CrossProduct(end - localPlane2.Origin);

                        double sAngle;
                        double eAngle;

                        XYZ norm = localPlane2.XVec.CrossProduct(localPlane2.YVec);

                        if (sDir.DotProduct(norm) < 0) {
                            sAngle = 2 * Math.PI - localPlane2.XVec.AngleTo(start - localPlane2.Origin);
                        }
                        else {
                            sAngle = localPlane2.XVec.AngleTo(start - localPlane2.Origin);
                        }
                        if (eDir.DotProduct(norm) < 0) {
                            eAngle = 2 * Math.PI - localPlane2.XVec.AngleTo(end - localPlane2.Origin);
                        }
                        else {
                            eAngle = localPlane2.XVec.AngleTo(end - localPlane2.Origin);
                        }

                        XYZ mid = (start + end) / 2.0;
                        // The left side is true when the counter-clockwise sweep from start to end
                        // is less than half a turn. Matching sense agreement puts the mid point on
                        // the chord-midpoint side, giving the shorter arc; otherwise it goes on
                        // the opposite side, giving the longer arc. Example, unit circle: start
                        // (1,0) at 0, end (0,1) at π/2, sweep π/2 < π; with sense true, inter =
                        // (0.707,0.707), a quarter arc; with sense false, inter = (-0.707,-0.707),
                        // a three-quarter arc.
                        if ((eAngle - sAngle + 2 * Math.PI) % (2 * Math.PI) < Math.PI == senseAgreement) {
                            XYZ inter = localPlane2.Origin + localRadius * (mid - localPlane2.Origin).Normalize();
                            outerSegments.Add(Arc.Create(start, end, inter));
                        }
                        else {
                            XYZ inter = localPlane2.Origin - localRadius * (mid - localPlane2.Origin).Normalize();
                            outerSegments.Add(Arc.Create(start, end, inter));
                        }
                    }
                    else {
                        // might be a circle
                        outerCurves.Append(Arc.Create(
                            localPlane2,
                            localRadius,
                            unbound,
                            semicircle));

                        outerCurves.Append(Arc.Create(
                             localPlane2,
                             localRadius,
                             -semicircle,
                             unbound));

                        // Stores the full circle as the whole outer boundary and stops scanning
                        // the outer tuples; because outerCurves is now non-empty, the outer point
                        // lists and any arcs collected before it are not used.
                        curvesList.Append(outerCurves);
                        break;
                    }
                }


                // Only reached when no full outer circle was found: outer arcs and straight pieces
                // are chained into a single loop.
                if (outerCurves.IsEmpty) {
                    foreach (List<XYZ> outerPoints in outerPointsList) {
                        // Each point list contributes the segments between consecutive points;
                        // pieces that shrink to a point after projection are dropped.
                        for (int i = 0; i < outerPoints.Count() - 1; i++) {
                            XYZ start = localTransform.OfPoint(outerPoints[i]);
                            XYZ end = localTransform.OfPoint(outerPoints[i + 1]);

                            start = m_revitUtils.Project(localPlane, start);
                            end = m_revitUtils.Project(localPlane, end);

                            if (!start.IsAlmostEqualTo(end)) {
                                outerSegments.Add(Line.CreateBound(start, end));
                            }
                        }
                    }

                    // Chaining starts from the first collected piece, which fixes the loop's start
                    // point and direction.
                    if (outerSegments.Count() != 0) {
                        Curve current = outerSegments[0];
                        outerCurves.Append(current);
                        outerSegments.Remove(current);

                        // Each pass appends at most one piece, so count + 1 passes are enough to
                        // attach every piece that connects.
                        for (int loops = outerSegments.Count(), i = 0; i <= loops; i++) {
                            foreach (Curve nextline in outerSegments) {
                                if (current.GetEndPoint(1).IsAlmostEqualTo(nextline.GetEndPoint(0))) {
                                    // The foreach breaks right after Remove, so the modified list
                                    // is never enumerated further within that pass.
                                    outerSegments.Remove(nextline);
                                    current = nextline;
                                    outerCurves.Append(current);
                                    break;
                                }
                                else if (current.GetEndPoint(1).IsAlmostEqualTo(nextline.GetEndPoint(1))) {
                                    outerSegments.Remove(nextline);
                                    // A piece that touches the current end with its own end is
                                    // reversed so the loop keeps one direction. Example: after A
                                    // (0,0)→(1,0), the piece B (1,1)→(1,0) is added as
                                    // (1,0)→(1,1), and C (1,1)→(0,0) then follows and returns to
                                    // A's start.
                                    current = nextline.CreateReversed();
                                    outerCurves.Append(current);
                                    break;
                                }
                            }
                        }
                        // When the chain does not come back to its start, a straight closing line
                        // from the last end to the first start is added.
                        if (!outerCurves[0].GetEndPoint(0).IsAlmostEqualTo(outerCurves[outerCurves.Size - 1].GetEndPoint(1))) {
                            outerCurves.Append(Line.CreateBound(outerCurves[0].GetEndPoint(0), outerCurves[outerCurves.Size - 1].GetEndPoint(1)));
                        }

                        curvesList.Append(outerCurves);
                    }
                }

                // for each segment or circle, build inner Curvearrays that result in holes
                List<Curve> innerSegments = new List<Curve>();
                // Inner arcs go into the shared innerSegments pool using the same angle and side
                // rule as outer arcs, while a full inner circle becomes its own hole loop at once.
                foreach (Tuple<Transform, double, List<XYZ>, bool> innerCircle_segment in innerCircles) {

                    Transform localTrafo = innerCircle_segment.Item1;
                    double localRadius = innerCircle_segment.Item2;
                    List<XYZ> localTrim = innerCircle_segment.Item3;
                    bool senseAgreement = innerCircle_segment.Item4;

                    Plane localPlane3 = m_revitUtils.createPlaneByNormalAndOrigin(
                        localTrafo.BasisZ,
                        localTrafo.Origin);

                    if (localTrim.Count() != 0) {
                        XYZ start = localTransform.OfPoint(localTrim[0]);
                        start = m_revitUtils.Project(localPlane3, start);
                        XYZ end = localTransform.OfPoint(localTrim[1]);
                        end = m_revitUtils.Project(localPlane3, end);

                        XYZ sDir = localPlane3.XVec.CrossProduct(start - localPlane3.Origin);
                        XYZ eDir = localPlane3.XVec.CrossProduct(end - localPlane3.Origin);

                        double sAngle;
                        double eAngle;

                        XYZ norm = localPlane3.XVec.CrossProduct(localPlane3.YVec);

                        if (sDir.DotProduct(norm) < 0) {
                            sAngle = 2 * Math.PI - localPlane3.XVec.AngleTo(start - localPlane3.Origin);
                        }
                        else {
                            sAngle = localPlane3.XVec.AngleTo(start - localPlane3.Origin);
                        }
                        if (eDir.DotProduct(norm) < 0) {
                            eAngle = 2 * Math.PI - localPlane3.XVec.AngleTo(end - localPlane3.Origin);
                        }
                        else {
                            eAngle = localPlane3.XVec.AngleTo(end - localPlane3.Origin);
                        }

                        XYZ mid = (start + end) / 2.0;
                        if ((eAngle - sAngle + 2 * Math.PI) % (2 * Math.PI) < Math.PI == senseAgreement) {
                            XYZ inter = localPlane3.Origin + localRadius * (mid - localPlane3.Origin).Normalize();
                            innerSegments.Add(Arc.Create(start, end, inter));
                        }
                        else {
                            XYZ inter = localPlane3.Origin - localRadius * (mid - localPlane3.Origin).Normalize();
                            innerSegments.Add(Arc.Create(start, end, inter));
                        }
                    }
                    else {
                        // might be a circle
                        CurveArray holeCurve = new CurveArray();

                        // Each full inner circle becomes a separate closed loop of two half arcs,
                        // appended to the result as a hole.
                        holeCurve.Append(Arc.Create(
                             localPlane3,
                             localRadius,
                             unbound,
                             semicircle));

                        holeCurve.Append(Arc.Create(
                            localPlane3,
                            localRadius,
                            -semicircle,
                            unbound));

                        curvesList.Append(holeCurve);
                    }
                }

                // Inner straight pieces from every inner curve join the same pool as the inner
                // arcs; loops are later separated only by which end points meet.
                foreach (List<XYZ> innerPoints in innerPointsList) {
                    for (int i = 0; i < innerPoints.Count() - 1; i++) {
                        XYZ start = localTransform.OfPoint(innerPoints[i]);
                        XYZ end = localTransform.OfPoint(innerPoints[i + 1]);

                        start = m_revitUtils.Project(localPlane, start);
                        end = m_revitUtils.Project(localPlane, end);

                        if (!start.IsAlmostEqualTo(end)) {
                            innerSegments.Add(Line.CreateBound(start, end));
                        }
                    }
                }
                if (innerSegments.Count() != 0) {

                    // Each round seeds a new hole loop with the first piece left in the pool and
                    // chains everything that connects to it; the counter stops the rounds after
                    // count + 1 even if pieces remain.
                    for (int overAll = innerSegments.Count() + 1; innerSegments.Count() != 0 && overAll != 0; overAll--) {
                        Curve current = innerSegments[0];
                        innerSegments.Remove(current);

                        CurveArray holeCurves = new CurveArray();
                        holeCurves.Append(current);

                        for (int loops = innerSegments.Count(), i = 0; i <= loops; i++) {
                            foreach (Curve nextline in innerSegments) {
                                if (current.GetEndPoint(1).IsAlmostEqualTo(nextline.GetEndPoint(0))) {
                                    innerSegments.Remove(nextline);
                                    current = nextline;
                                    holeCurves.Append(current);
                                    break;
                                }
                                else if (current.GetEndPoint(1).IsAlmostEqualTo(nextline.GetEndPoint(1))) {
                                    innerSegments.Remove(nextline);
                                    current = nextline.CreateReversed();
                                    holeCurves.Append(current);
                                    break;
                                }
                            }
                        }
                        // As for the outer boundary, an open hole chain is closed with a straight
                        // line back to its first point.
                        if (!holeCurves[0].GetEndPoint(0).IsAlmostEqualTo(holeCurves[holeCurves.Size - 1].GetEndPoint(1))) {
                            holeCurves.Append(Line.CreateBound(holeCurves[0].GetEndPoint(0), holeCurves[holeCurves.Size - 1].GetEndPoint(1)));
                        }

                        curvesList.Append(holeCurves);
                    }
                }

                profile = curvesList;
            }
            catch (Exception ex) {
                throw ex;
            }

            return profile;
        }

        /// <summary>
        /// Builds a single closed circle loop of radius radius on the plane of transform, with its
        /// centre at the transform origin.
        /// </summary>
        private CurveArrArray generateCircleProfileCurves(double radius, Transform transform)
        {
            CurveArrArray profile = null;

            // A zero radius gives null, so no extrusion or revolution is created for it.
            if (radius == 0) {
                return null;
            }

            try {
                Plane geomPlane = m_revitUtils.createPlaneByNormalAndOrigin(
                                transform.BasisZ,
                                transform.Origin);

                CurveArrArray curvesList = new CurveArrArray();

                CurveArray curves = new CurveArray();

                double unbounded = 0;
                double semicircle = Math.PI;

                // Two half arcs, 0 to π and -π to 0, form the closed loop as two bounded curves
                // meeting on the plane's X axis.
                curves.Append(Arc.Create(
                        geomPlane,
                        radius,
                        unbounded,
                        semicircle));

                curves.Append(Arc.Create(
                        geomPlane,
                        radius,
                        -semicircle,
                        unbounded));

                curvesList.Append(curves);

                profile = curvesList;
            }
            catch (Exception ex) {
                throw ex;
            }

            return profile;
        }

        /// <summary>
        /// Builds a ring as two concentric circle loops on the plane of transform, each made of two
        /// half arcs.
        /// </summary>
        private CurveArrArray generateHollowCircleProfileCurves(
            double innerRadius,
            double outerRadius,
            Transform transform
        )
        {
            CurveArrArray profile = null;

            // A zero radius on either side gives null, so, for example, a wall thickness equal to
            // the radius yields no profile.
            if (innerRadius == 0 || outerRadius == 0) {
                return null;
            }

            try {
                Plane geomPlane = m_revitUtils.createPlaneByNormalAndOrigin(
                                transform.BasisZ,
                                transform.Origin);

                CurveArrArray curvesList = new CurveArrArray();

                CurveArray innerCurves = new CurveArray();
                CurveArray outerCurves = new CurveArray();

                double unbounded = 0;
                double semicircle = Math.PI;

                innerCurves.Append(Arc.Create(
                        geomPlane,
                        innerRadius,
                        unbounded,
                        semicircle));

                innerCurves.Append(Arc.Create(
                        geomPlane,
                        innerRadius,
                        -semicircle,
                        unbounded));

                // The inner loop is appended before the outer loop, and that order is kept in the
                // returned array.
                curvesList.Append(innerCurves);

                outerCurves.Append(Arc.Create(
                        geomPlane,
                        outerRadius,
                        unbounded,
                        semicircle));

                outerCurves.Append(Arc.Create(
                        geomPlane,
                        outerRadius,
                        -semicircle,
                        unbounded));

                curvesList.Append(outerCurves);

                profile = curvesList;
            }
            catch (Exception ex) {
                throw ex;
            }

            return profile;
        }

        /// <summary>
        /// Builds the outer loop and one loop per inner point list from straight segments only; no
        /// chaining is done and no closing segments are added, so each list must already end on its
        /// first point to form a closed loop.
        /// </summary>
        private CurveArrArray generateArbitraryFacettedPofileWithVoidsCurves(
            List<XYZ> outerPoints,
            List<List<XYZ>> innerPointsList,
            Transform transform
        )
        {
            CurveArrArray profile = null;

            try {
                Plane geomPlane
                    = m_revitUtils.createPlaneByNormalAndOrigin(
                                transform.BasisZ,
                                transform.Origin);
                CurveArrArray curvesList = new CurveArrArray();
                CurveArray curves = new CurveArray();

                // Consecutive points give segments, and pieces that shrink to a point after
                // projection onto the plane are skipped.
                for (int i = 0; i < outerPoints.Count() - 1; i++) {
                    XYZ start = transform.OfPoint(outerPoints[i]);
                    XYZ end = transform.OfPoint(outerPoints[i + 1]);

                    start = m_revitUtils.Project(geomPlane, start);
                    end = m_revitUtils.Project(geomPlane, end);

                    if (!start.IsAlmostEqualTo(end)) {
                        curves.Append(Line.CreateBound(start, end));
                    }
                }

                // An outer boundary with no segments returns null, and the inner lists are then
                // not read.
                if (curves.IsEmpty) {
                    return null;
                }
                curvesList.Append(curves);
                foreach (List<XYZ> innerPoints in innerPointsList) {
                    // Each inner list becomes its own loop; a list whose points all coincide still
                    // adds an empty CurveArray.
                    CurveArray innerCurves = new CurveArray();
                    for (int i = 0; i < innerPoints.Count() - 1; i++) {
                        XYZ start = transform.OfPoint(innerPoints[i]);
                        XYZ end = transform.OfPoint(innerPoints[i + 1]);

                        start = m_revitUtils.Project(geomPlane, start);
                        end = m_revitUtils.Project(geomPlane, end);

                        if (!start.IsAlmostEqualTo(end)) {
                            innerCurves.Append(Line.CreateBound(start, end));
                        }
                    }
                    curvesList.Append(innerCurves);
                }
                profile = curvesList;
            }
            catch (Exception ex) {
                throw ex;
            }

            return profile;
        }

        /// <summary>
        /// Joins the points in order with straight lines on the plane spanned by transform's X and
        /// Y axes, through its origin. No closing line is added, and null is returned when every
        /// segment is degenerate.
        /// </summary>
        private CurveArray generateArbitraryFacettedClosedLoopCurves(
        List<XYZ> points,
        Transform transform
        )
        {
            CurveArray outline = null;

            try {
                // The plane is built from the X and Y axes here, unlike the rectangle and circle
                // helpers that use the Z axis as the normal.
                Plane geomPlane
                    = m_revitUtils.createPlaneByXYandOrigin(
                                transform.BasisX,
                                transform.BasisY,
                                transform.Origin);
                outline = new CurveArray();

                List<XYZ> transformedPoints = new List<XYZ>();
                for (int i = 0; i < points.Count(); i++) {
                    XYZ tempPoint = transform.OfPoint(points[i]);
                    tempPoint = m_revitUtils.Project(geomPlane, tempPoint);
                    transformedPoints.Add(tempPoint);
                }

                // Iterating up to points.Count - 1 gives n - 1 segments for n points;
                // transformedPoints always has the same length as points.
                for (int i = 0; i < points.Count() - 1; i++) {
                    XYZ start = transformedPoints[i];
                    XYZ end = transformedPoints[i + 1];

                    if (!start.IsAlmostEqualTo(end)) {
                        outline.Append(Line.CreateBound(start, end));
                    }
                }
                // Null instead of an empty array, so callers treat all-degenerate input like a
                // missing curve.
                if (outline.IsEmpty) {
                    return null;
                }
            }
            catch (Exception ex) {
                throw ex;
            }

            return outline;
        }

        /// <summary>
        /// Same transform, projection and degenerate-segment skipping as
        /// generateArbitraryFacettedClosedLoopCurves, but returns a list of pieces, possibly empty,
        /// for one segment of an indexed poly-curve instead of a whole loop.
        /// </summary>
        private List<Curve> generateProfileLineSegments(
            List<XYZ> points,
            Transform transform
        )
        {
            List<Curve> outline = new List<Curve>();

            try {
                Plane geomPlane
                    = m_revitUtils.createPlaneByXYandOrigin(
                                transform.BasisX,
                                transform.BasisY,
                                transform.Origin);

                List<XYZ> transformedPoints = new List<XYZ>();
                for (int i = 0; i < points.Count(); i++) {
                    XYZ tempPoint = transform.OfPoint(points[i]);
                    tempPoint = m_revitUtils.Project(geomPlane, tempPoint);
                    transformedPoints.Add(tempPoint);
                }

                for (int i = 0; i < points.Count() - 1; i++) {
                    XYZ start = transformedPoints[i];
                    XYZ end = transformedPoints[i + 1];

                    if (!start.IsAlmostEqualTo(end)) {
                        outline.Add(Line.CreateBound(start, end));
                    }
                }
            }
            catch (Exception ex) {
                throw ex;
            }

            return outline;
        }

        /// <summary>
        /// Builds one arc through three profile points after mapping and projecting each of them;
        /// Arc.Create takes the two end points first and the point on the arc last, which is why
        /// the mid point is passed in third position.
        /// </summary>
        private Curve generateProfileArcSegment(
            XYZ startPoint,
            XYZ midPoint,
            XYZ endPoint,
            Transform transform
        )
        {
            Curve curve = null;

            try {
                Plane geomPlane
                    = m_revitUtils.createPlaneByXYandOrigin(
                                transform.BasisX,
                                transform.BasisY,
                                transform.Origin);

                XYZ transformedStart =
                    transformedProfilePoint(startPoint, transform, geomPlane);
                XYZ transformedMid =
                    transformedProfilePoint(midPoint, transform, geomPlane);
                XYZ transformedEnd =
                    transformedProfilePoint(endPoint, transform, geomPlane);

                // All three projected points must be distinct, otherwise the arc is undefined and
                // null is returned for the caller to skip.
                if (!transformedStart.IsAlmostEqualTo(transformedEnd)
                    && !transformedStart.IsAlmostEqualTo(transformedMid)
                    && !transformedEnd.IsAlmostEqualTo(transformedMid)) {
                    curve = Arc.Create(
                            transformedStart,
                            transformedEnd,
                            transformedMid);
                }
            }
            catch (Exception ex) {
                throw ex;
            }

            return curve;
        }

        /// <summary>
        /// Maps a profile point into the family frame and projects it onto geomPlane to remove any
        /// component along the plane normal.
        /// </summary>
        private XYZ transformedProfilePoint(XYZ point, Transform transform, Plane geomPlane)
        {
            XYZ transformedPoint = transform.OfPoint(point);
            transformedPoint = m_revitUtils.Project(geomPlane, transformedPoint);
            return transformedPoint;
        }

        /// <summary>
        /// Builds a rectangular tube profile centred on transform's origin: an outer rectangle x by
        /// y and an inner rectangle shrunk by the wall thickness on every side. Either rectangle
        /// collapsing to a line or point returns null for the whole profile.
        /// </summary>
        private CurveArrArray generateHollowProfileCurves(
            double x,
            double y,
            double thickness,
            Transform transform
        )
        {
            CurveArrArray profile = null;

            try {
                Plane geomPlane = m_revitUtils.createPlaneByNormalAndOrigin(
                                transform.BasisZ,
                                transform.Origin);

                CurveArrArray curvesList = new CurveArrArray();

                CurveArray outerCurves = new CurveArray();
                CurveArray innerCurves = new CurveArray();

                // Corners lie at ±x/2 and ±y/2 around the profile origin, so the rectangle is
                // centred on the Position of the profile.
                XYZ bottomLeft = new XYZ(-x * 0.5, -y * 0.5, 0);
                XYZ bottomRight = new XYZ(x * 0.5, -y * 0.5, 0);
                XYZ topRight = new XYZ(x * 0.5, y * 0.5, 0);
                XYZ topLeft = new XYZ(-x * 0.5, y * 0.5, 0);

                // Adjacent corners coincide only when x or y is zero, within tolerance; such a
                // rectangle has no area and yields null.
                if (bottomLeft.IsAlmostEqualTo(bottomRight)
                    || bottomRight.IsAlmostEqualTo(topRight)
                    || topRight.IsAlmostEqualTo(topLeft)
                    || topLeft.IsAlmostEqualTo(bottomLeft)) {
                    return null;
                }

                bottomLeft = transform.OfPoint(bottomLeft);
                bottomLeft = m_revitUtils.Project(geomPlane, bottomLeft);
                bottomRight = transform.OfPoint(bottomRight);
                bottomRight = m_revitUtils.Project(geomPlane, bottomRight);
                topRight = transform.OfPoint(topRight);
                topRight = m_revitUtils.Project(geomPlane, topRight);
                topLeft = transform.OfPoint(topLeft);
                topLeft = m_revitUtils.Project(geomPlane, topLeft);

                outerCurves.Append(Line.CreateBound(bottomLeft, bottomRight));
                outerCurves.Append(Line.CreateBound(bottomRight, topRight));
                outerCurves.Append(Line.CreateBound(topRight, topLeft));
                outerCurves.Append(Line.CreateBound(topLeft, bottomLeft));

                curvesList.Append(outerCurves);

                // Example: x = 100, y = 50, thickness = 5 give an inner rectangle of 90 by 40 with
                // corners at ±45 and ±20.
                x -= 2 * thickness;
                y -= 2 * thickness;

                bottomLeft = new XYZ(-x * 0.5, -y * 0.5, 0);
                bottomRight = new XYZ(x * 0.5, -y * 0.5, 0);
                topRight = new XYZ(x * 0.5, y * 0.5, 0);
                topLeft = new XYZ(-x * 0.5, y * 0.5, 0);

                // A thickness of half a side collapses the inner rectangle, and null is returned
                // even though the outer loop was already built.
                if (bottomLeft.IsAlmostEqualTo(bottomRight)
                    || bottomRight.IsAlmostEqualTo(topRight)
                    || topRight.IsAlmostEqualTo(topLeft)
                    || topLeft.IsAlmostEqualTo(bottomLeft)) {
                    return null;
                }

                bottomLeft = transform.OfPoint(bottomLeft);
                bottomLeft = m_revitUtils.Project(geomPlane, bottomLeft);
                bottomRight = transform.OfPoint(bottomRight);
                bottomRight = m_revitUtils.Project(geomPlane, bottomRight);
                topRight = transform.OfPoint(topRight);
                topRight = m_revitUtils.Project(geomPlane, topRight);
                topLeft = transform.OfPoint(topLeft);
                topLeft = m_revitUtils.Project(geomPlane, topLeft);

                innerCurves.Append(Line.CreateBound(bottomLeft, bottomRight));
                innerCurves.Append(Line.CreateBound(bottomRight, topRight));
                innerCurves.Append(Line.CreateBound(topRight, topLeft));
                innerCurves.Append(Line.CreateBound(topLeft, bottomLeft));

                curvesList.Append(innerCurves);

                profile = curvesList;
            }
            catch (Exception ex) {
                throw ex;
            }

            return profile;
        }

        /// <summary>
        /// Builds a single rectangle loop centred on transform's origin. Example: x = 4, y = 2 give
        /// corners (-2,-1), (2,-1), (2,1), (-2,1), joined counter-clockwise in the profile's own
        /// axes.
        /// </summary>
        private CurveArrArray generateRectangleProfileCurves(double x, double y, Transform transform)
        {
            CurveArrArray profile = null;

            try {
                Plane geomPlane = m_revitUtils.createPlaneByNormalAndOrigin(
                                transform.BasisZ,
                                transform.Origin);

                CurveArrArray curvesList = new CurveArrArray();

                CurveArray curves = new CurveArray();

                XYZ bottomLeft = new XYZ(-x * 0.5, -y * 0.5, 0);
                XYZ bottomRight = new XYZ(x * 0.5, -y * 0.5, 0);
                XYZ topRight = new XYZ(x * 0.5, y * 0.5, 0);
                XYZ topLeft = new XYZ(-x * 0.5, y * 0.5, 0);

                // A zero width or height gives coinciding corners and returns null.
                if (bottomLeft.IsAlmostEqualTo(bottomRight)
                    || bottomRight.IsAlmostEqualTo(topRight)
                    || topRight.IsAlmostEqualTo(topLeft)
                    || topLeft.IsAlmostEqualTo(bottomLeft)) {
                    return null;
                }

                bottomLeft = transform.OfPoint(bottomLeft);
                bottomLeft = m_revitUtils.Project(geomPlane, bottomLeft);
                bottomRight = transform.OfPoint(bottomRight);
                bottomRight = m_revitUtils.Project(geomPlane, bottomRight);
                topRight = transform.OfPoint(topRight);
                topRight = m_revitUtils.Project(geomPlane, topRight);
                topLeft = transform.OfPoint(topLeft);
                topLeft = m_revitUtils.Project(geomPlane, topLeft);

                curves.Append(Line.CreateBound(bottomLeft, bottomRight));
                curves.Append(Line.CreateBound(bottomRight, topRight));
                curves.Append(Line.CreateBound(topRight, topLeft));
                curves.Append(Line.CreateBound(topLeft, bottomLeft));

                curvesList.Append(curves);

                profile = curvesList;
            }
            catch (Exception ex) {
                throw ex;
            }

            return profile;
        }

        /// <summary>
        /// Method for generation a Revolution
        /// </summary>
        /// <returns>The generated extrusion body as a Revolution</returns>
        private Revolution GenerateRevolution(
            CurveArrArray boundaries,
            Transform transform,
            Line axis,
            double startAngle,
            double endAngle,
            Color color
        )
        {
            Revolution revBody = null;

            // The sketch plane is spanned by the placement's X and Y axes, the same plane into
            // which the profile curves were projected.
            Plane geomPlane = m_revitUtils.createPlaneByXYandOrigin(
                                    transform.BasisX,
                                    transform.BasisY,
                                    transform.Origin);

            // A Transaction wraps the SubTransaction inside CreateRevolution; on an exception the
            // Transaction is rolled back and the exception is rethrown.
            using (Transaction trans = new Transaction(m_doc)) {
                trans.Start("create Revolution");
                try {
                    revBody = CreateRevolution(
                                boundaries,
                                geomPlane,
                                axis,
                                startAngle,
                                endAngle);

                    // The Transaction is committed even when CreateRevolution returned null after
                    // an internal Revit error, so the null result reaches the caller without any
                    // exception.
                    trans.Commit();
                }
                catch (Exception ex) {
                    trans.RollBack();
                    throw ex;
                }
            }

            return revBody;
        }

        /// <summary>
        /// Method for generation an Extrusion
        /// </summary>
        /// <returns>The generated extrusion body as an Extrusion</returns>
        private Extrusion GenerateExtrusion(
            CurveArrArray boundaries,
            double depth,
            Transform transform,
            XYZ direction,
            Color color,
            Transform extrFaceOrientation = null
        )
        {
            Extrusion exBody = null;

            // By default the sketch plane has the placement's Z axis as its normal and its origin
            // at the placement origin.
            Plane geomPlane = m_revitUtils.createPlaneByNormalAndOrigin(
                                    transform.BasisZ,
                                    transform.Origin);
            // A given face orientation only replaces the plane axes when its Z axis is parallel to
            // the placement's Z axis, so it can change the in-plane X and Y directions but never
            // the plane itself.
            if (extrFaceOrientation != null &&
                RevitUtils.parallel(
                    extrFaceOrientation.BasisZ,
                    transform.BasisZ)) {
                XYZ X = extrFaceOrientation.BasisX;
                XYZ Y = extrFaceOrientation.BasisY;
                // When the face normal points downward, the axes become X = BasisY and Y =
                // -BasisX, a quarter turn within the plane; X × Y is still the face normal, so the
                // side of the plane is unchanged.
                if (extrFaceOrientation.BasisZ.DotProduct(XYZ.BasisZ) < 0.0) {
                    X = extrFaceOrientation.BasisY;
                    Y = -extrFaceOrientation.BasisX;
                }
                // Negating Y negates X × Y, so when the face normal is opposite to the placement's
                // Z axis the plane normal ends up pointing along the placement's Z axis again.
                if (extrFaceOrientation.BasisZ.DotProduct(
                    transform.BasisZ) < 0.0) {
                    Y = -Y;
                }
                geomPlane = m_revitUtils.createPlaneByXYandOrigin(
                                    X,
                                    Y,
                                    transform.Origin);
            }

            // NewExtrusion always extrudes along the sketch plane normal; when the IFC direction
            // points against that normal the depth becomes negative, so the body goes the other
            // way. Example: depth 3 with direction equal to -BasisZ gives offsets 0 and -3.
            if (transform.BasisZ.IsAlmostEqualTo(-direction)) {
                depth = -depth;
            }

            using (Transaction trans = new Transaction(m_doc)) {
                trans.Start("create profile");
                try {
                    // The body runs from offset 0 to depth; a null result without an exception
                    // means an internal Revit error inside CreateExtrusion.
                    exBody = CreateExtrusion(
                                boundaries,
                                geomPlane,
                                0,
                                depth
                                );

                    trans.Commit();
                }
                catch (Exception ex) {
                    trans.RollBack();
                    throw ex;
                }
            }

            return exBody;
        }

        /// <summary>
        /// Method for creating Revolutions
        /// </summary>
        /// <param name="profile">The curve loop that is to be revolved</param>
        /// <returns>The create revolution.</returns>
        public Revolution CreateRevolution(CurveArrArray profile, Plane geomPlane, Line axis, double startAngle, double endAngle)
        {
            Revolution rev = null;
            SubTransaction st = new SubTransaction(m_doc);
            try {
                st.Start();

                // The sketch plane is created inside the SubTransaction, so a rollback removes it
                // together with a failed revolution.
                SketchPlane sketchPlane
                    = SketchPlane.Create(m_doc, geomPlane);

                try {
                    // The first argument makes the revolution solid; the profile is swept about
                    // axis from startAngle to endAngle on the sketch plane.
                    rev = m_doc.FamilyCreate.NewRevolution(
                            true, profile, sketchPlane,
                            axis, startAngle, endAngle);

                    st.Commit();
                }
                catch (InternalException) {
                    // An internal Revit error, such as a profile that cannot be revolved, gives
                    // null instead of an exception, so a single bad profile does not stop the
                    // import.
                    st.RollBack();
                    rev = null;
                }
            }
            catch (Exception ex) {
                // Any other exception rolls back the SubTransaction and is rethrown, so
                // GenerateRevolution also rolls back its Transaction.
                st.RollBack();
                rev = null;
                throw ex;
            }

            return rev;
        }

        /// <summary>
        /// Method for creating Extrusions
        /// </summary>
        /// <param name="profile">The curve loop that is to be extruded</param>
        /// <returns>The created extrusion.</returns>
        public Extrusion CreateExtrusion(CurveArrArray profile, Plane geomPlane, double startOffset, double endOffset)
        {
            // Creates a solid extrusion on geomPlane between startOffset and endOffset. Any
            // failure rolls back the SubTransaction and returns null; unlike CreateRevolution, no
            // exception is passed on to the caller.
            Extrusion extrusion = null;
            SubTransaction subTrans = new SubTransaction(m_doc);

            try {
                subTrans.Start();

                // NewExtrusion takes a length, so the absolute value is used; the sign is restored
                // below through the offsets.
                double depth =
                    Math.Abs(endOffset - startOffset);
                SketchPlane sketchPlane
                    = SketchPlane.Create(m_doc, geomPlane);

                try {
                    // The first argument makes the extrusion solid, and the body is first created
                    // from the sketch plane to the given length along its normal.
                    extrusion = m_doc.FamilyCreate.NewExtrusion(
                                    true,
                                    profile,
                                    sketchPlane,
                                    depth);

                    subTrans.Commit();

                    // The same SubTransaction is started a second time to set the offsets, which
                    // can place the body on the negative side of the plane. Example: startOffset 0
                    // and endOffset -3 give a length of 3 first and then a body from 0 to -3.
                    subTrans.Start();
                    extrusion.StartOffset = startOffset;
                    extrusion.EndOffset = endOffset;
                    subTrans.Commit();
                }
                catch (InternalException) {
                    subTrans.RollBack();
                    extrusion = null;
                }
            }
            catch (Exception) {
                // All other exceptions are also turned into a null result, so a failed profile is
                // skipped by generateExtrusions.
                subTrans.RollBack();
                extrusion = null;
            }

            return extrusion;
        }

        /// <summary>
        /// Builds a tessellated shape from an indexed face set. Coordinates are mapped by
        /// relativePlacement and welded within m_minCurveLength; each face's indices are remapped
        /// to the welded vertices, and repeated consecutive vertices are removed. Faces with fewer
        /// than three distinct vertices are dropped, and Revit may fall back to a mesh when no
        /// solid can be built.
        /// </summary>
        private TessellatedShapeBuilder faceSetBuilder(
            IfcPolygonalFaceSet faceSet,
            Transform relativePlacement,
            ElementId materialId
        )
        {
            List<XYZ> built_points = new List<XYZ>();
            // Maps each coordinate's 0-based position in the IFC list to the index of the welded
            // vertex that stands for it.
            Dictionary<int, int> indexMap = new Dictionary<int, int>();

            IfcCartesianPointList3D coords = faceSet.getCoordinates();
            int pos = 0;
            // Each point is compared with all kept points to find the nearest one, so the cost
            // grows with the square of the point count.
            foreach (LIST set in coords.getCoordList()) {
                XYZ point =
                    m_ifcUtils.getPoint(set);
                point = relativePlacement.OfPoint(point);

                int index = -1;
                double minimalDistance = Double.MaxValue;
                for (int i = 0; i < built_points.Count; i++) {
                    XYZ cmp_point = built_points[i];
                    if (cmp_point == null) {
                        continue;
                    }

                    double distance = cmp_point.DistanceTo(point);
                    if (distance < minimalDistance) {
                        index = i;
                        minimalDistance = distance;
                    }
                }

                // A point nearer than the tolerance reuses the nearest kept vertex; otherwise it
                // becomes a new vertex. With no kept points yet, the distance stays at
                // Double.MaxValue, so the first point is always kept.
                if (minimalDistance < m_minCurveLength) {
                    indexMap.Add(pos, index);
                }
                else {
                    indexMap.Add(pos, built_points.Count);
                    built_points.Add(point);
                }

                ++pos;
            }

            TessellatedShapeBuilder tsb = new TessellatedShapeBuilder();
            // false opens the face set as not necessarily a closed solid, so open surfaces are
            // accepted too.
            tsb.OpenConnectedFaceSet(false);
            foreach (IfcIndexedPolygonalFace face in faceSet.getFaces()) {
                List<XYZ> cur_points = new List<XYZ>();
                List<int> indexes = new List<int>();

                foreach (IfcPositiveInteger index in face.getCoordIndex()) {
                    // IFC face indices are 1-based; subtracting one gives the key used in
                    // indexMap.
                    indexes.Add(index.getValue() - 1);
                }

                // Starting from the last vertex also drops a first vertex that equals the last one
                // after welding. Example: indices 1,2,3,3 mapped to 0,1,2,2 start with last = 2
                // and keep 0,1,2, skipping the repeated final 2.
                int last = indexMap[indexes[indexes.Count - 1]];
                foreach (int i in indexes) {
                    int j = indexMap[i];
                    if (last != j) {
                        cur_points.Add(built_points[j]);
                    }
                    last = j;
                }

                // A face needs at least three vertices left after welding; thinner faces are
                // skipped before they reach the builder.
                if (cur_points.Count > 2) {
                    TessellatedFace tessFace =
                        new TessellatedFace(cur_points, materialId);

                    // The builder's own check rejects faces it could not use, so one bad face does
                    // not fail the whole build.
                    if (tsb.DoesFaceHaveEnoughLoopsAndVertices(tessFace)) {
                        tsb.AddFace(tessFace);
                    }
                }
            }
            tsb.CloseConnectedFaceSet();
            // Any geometry type is accepted as the result, with a mesh as fallback when no solid
            // or sheet can be formed; generateMesh only rejects an outcome of Nothing.
            tsb.Target = TessellatedShapeBuilderTarget.AnyGeometry;
            tsb.Fallback = TessellatedShapeBuilderFallback.Mesh;
            // Build runs here, so callers only read GetBuildResult; exceptions thrown while
            // building are caught in generateMesh.
            tsb.Build();

            return tsb;
        }
    }
}
