/*
 * Imports IFC transformers, wall boxes and electric distribution boards into a Revit family
 * document. It turns their Body and Clearance shape representations into geometry, adds a
 * model-text name label, builds bodies for aggregated proxy elements, creates electrical
 * connectors from ports and copies property sets. The three import entry points each wrap the work
 * in a TransactionGroup on the family document, and every exception rolls the group back and is
 * rethrown. Each child is positioned relative to its parent by multiplying the inverse of the
 * parent's global placement with the child's own global placement. Boards split into fields
 * handled by FieldImporter, recursing into nested boards with a decreasing label level count and
 * collecting placed ids that getIds returns.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using com.apstex.ifctoolbox.ifc;
using com.apstex.step.core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Schaltschrank
{
    /// <summary>
    /// One instance is bound to a single import context and a pair of documents; the helpers are
    /// created once and shared by every call, and the ids list accumulates across calls.
    /// </summary>
    public class ElementImporter
    {
        /// <summary>
        /// Import settings shared with every helper; its lenghtUnitConversionFactor scales the
        /// label text height.
        /// </summary>
        private ImportParameters m_context;

        /// <summary>
        /// Target family document: geometry, labels, transactions and properties go here
        /// (FamilyCreate is used on it, so it must be a family document).
        /// </summary>
        private Document m_doc;
        /// <summary>
        /// Handed to every FieldImporter constructor, and used as the parent document for board
        /// fields in group mode.
        /// </summary>
        private Document m_mainDoc;

        private IfcUtils m_ifcUtils;
        private RevitUtils m_revitUtils;

        /// <summary>
        /// Bound to m_doc at construction, so bodies it creates land in m_doc even when
        /// generateFields is given another parent document.
        /// </summary>
        private ShapeImporter m_shapeImporter;
        /// <summary>
        /// Also bound to m_doc; every connector made by generatePort is created through it.
        /// </summary>
        private ConnectorImporter m_connectorImporter;

        /// <summary>
        /// Filled only for nested boards in group mode whose finishAndPlace returns true; it is
        /// never cleared.
        /// </summary>
        private List<ElementId> ids = new List<ElementId>();

        public ElementImporter(ImportParameters context, Document doc, Document mainDoc)
        {
            m_context = context;

            m_doc = doc;
            m_mainDoc = mainDoc;

            m_ifcUtils = new IfcUtils(m_context);
            m_revitUtils = new RevitUtils(m_context);

            m_shapeImporter = new ShapeImporter(m_context, doc);
            m_connectorImporter = new ConnectorImporter(m_context, doc);
        }

        /// <summary>
        /// A null transformer returns false without opening a group. Otherwise the group commits
        /// only when generateFamilyContent reports success, so a failed import leaves nothing in
        /// the document.
        /// </summary>
        public bool importTransformer(IfcTransformer transformer, string trafoName)
        {
            if(transformer == null)
            {
                return false;
            }
            bool success = false;

            using (TransactionGroup transGroup = new TransactionGroup(m_doc))
            {
                transGroup.Start();
                try
                {
                    if (generateFamilyContent(transformer, trafoName))
                    {
                        transGroup.Commit();
                        success = true;
                    }
                    else
                    {
                        transGroup.RollBack();
                    }
                }
                catch (Exception ex)
                {
                    // Rolls back everything created so far, then passes the exception on so the
                    // caller still sees the failure.
                    transGroup.RollBack();
                    throw ex;
                }
            }
            return success;
        }
        /// <summary>
        /// Same pattern as importTransformer: null gives false, and success decides between commit
        /// and rollback.
        /// </summary>
        public bool importWallBox(IfcBuildingElementProxy wallBox)
        {
            if(wallBox == null)
            {
                return false;
            }
            bool success = false;

            using (TransactionGroup transGroup = new TransactionGroup(m_doc))
            {
                transGroup.Start();
                try
                {
                    if (generateFamilyContent(wallBox))
                    {
                        transGroup.Commit();
                        success = true;
                    }
                    else
                    {
                        transGroup.RollBack();
                    }
                }
                catch (Exception ex)
                {
                    transGroup.RollBack();
                    throw ex;
                }
            }
            return success;
        }
        /// <summary>
        /// Unlike the other two entry points, generateContent returns nothing, so the group commits
        /// whenever it finishes without throwing, and the result is true in that case and false
        /// only for a null board.
        /// </summary>
        public bool importBoard(IfcElectricDistributionBoard board, string boardName)
        {
            if (board == null)
            {
                return false;
            }
            bool success = false;
            using (TransactionGroup transGroup = new TransactionGroup(m_doc))
            {
                transGroup.Start();
                try
                {
                    generateContent(board, boardName);
                    transGroup.Commit();
                    success = true;
                }
                catch (Exception ex)
                {
                    transGroup.RollBack();
                    throw ex;
                }
            }
            return success;
        }
        /// <summary>
        /// Void provisions, ports and properties are added only after the main geometry or a field
        /// succeeded; their own results do not affect the returned value.
        /// </summary>
        public bool generateFamilyContent(IfcTransformer transformer, string trafoName)
        {
            bool success = generateMainElements(transformer, trafoName);
            if (success)
            {
                generateProvisionsForVoid(transformer);
                generatePorts(transformer);
                importProperties(transformer);
            }
            return success;
        }

        /// <summary>
        /// Wall boxes get only their geometry and properties, with no void provisions or ports.
        /// </summary>
        public bool generateFamilyContent(IfcBuildingElementProxy wallBox)
        {
            bool success = generateMainElements(wallBox);
            if (success)
            {
                importProperties(wallBox);
            }
            return success;
        }

        /// <summary>
        /// importAsGroup selects the mode. In group mode, fields use m_mainDoc as parent with two
        /// label levels and no properties are imported. Otherwise fields go into m_doc with one
        /// label level and the board's properties are copied into m_doc.
        /// </summary>
        public void generateContent(IfcElectricDistributionBoard board, string boardName)
        {
            if (importAsGroup(board))
            {
                generateFields(m_mainDoc, board, boardName, 2);
                generateProvisionsForVoid(board);
            }
            else {
                generateFields(m_doc, board, boardName, 1);
                generateProvisionsForVoid(board);
                importProperties(board); }
        }

        /// <summary>
        /// Succeeds when the transformer's own geometry was created or at least one building
        /// element part produced a field. Once success is true, it is never set back to false.
        /// </summary>
        public bool generateMainElements(IfcTransformer transformer, string trafoName)
        {
            bool success = false;

            success = generateTransformer(transformer);

            // Inverse of the transformer's global placement; field geometry is expressed relative
            // to the transformer with it.
            Transform inverseParentPlacement = m_ifcUtils.getGlobalPlacement(transformer.getObjectPlacement()).Inverse;
            SET subAggrs = transformer.getIsDecomposedBy_Inverse();
            if(subAggrs != null)
            {
                for(int i = 0; i < subAggrs.size(); i++)
                {
                    // Each IsDecomposedBy relationship is read as IfcRelAggregates, and its
                    // related objects are scanned for building element parts.
                    SET subSubAggrs = (subAggrs.get(i) as IfcRelAggregates).getRelatedObjects();
                    for (int j = 0; j < subSubAggrs.size(); j++)
                    {
                        if(subSubAggrs.get(j) is IfcBuildingElementPart)
                        {
                            IfcBuildingElementPart buildingElemPart = subSubAggrs.get(j) as IfcBuildingElementPart;
                            if (buildingElemPart != null)
                            {
                                FieldImporter fieldImporter = new FieldImporter(m_mainDoc);
                                fieldImporter.init(m_context, m_doc, buildingElemPart, trafoName);
                                // Transformer fields get an empty port list and labels switched
                                // on, and are finished with Transform.Identity rather than a
                                // parent-relative transform.
                                if (fieldImporter.generateField(inverseParentPlacement, new List<IfcDistributionPort>(), true))
                                {
                                    success = true;
                                    fieldImporter.finishAndPlace(Autodesk.Revit.DB.Transform.Identity);
                                }
                            }
                        }
                    }
                }
            }
            return success;
        }

        public bool generateMainElements(IfcBuildingElementProxy wallBox)
        {
            return generateWallBox(wallBox);
        }

        /// <summary>
        /// Builds the transformer body in the family's own coordinates (identity placement) and
        /// labels it with the transformer name.
        /// </summary>
        public bool generateTransformer(IfcTransformer transformer)
        {
            bool success = false;
            Transform relativePlacement = Transform.Identity;

            string transformerName = transformer.getName().ToString();
            // First ModelTextType in m_doc; First() throws if the document has none, and this
            // happens before the group is started.
            ModelTextType pMTT = new FilteredElementCollector(m_doc).OfClass(typeof(ModelTextType)).First() as ModelTextType;

            // A group nested inside the caller's group, so a failed geometry step is undone on its
            // own before the outer decision.
            using (TransactionGroup transGroup = new TransactionGroup(m_doc))
            {
                transGroup.Start();
                try
                {
                    Autodesk.Revit.DB.XYZ pos = null;
                    Autodesk.Revit.DB.SketchPlane sp = null;
                    if (generateRevitGeometry(transformer.getRepresentation(), relativePlacement, out pos, out sp))
                    {
                        // Position and plane are only set when a Body representation was found;
                        // Clearance-only geometry still succeeds but gets no label.
                        if (sp != null && pos != null)
                        {
                            generateLabel(transformerName, pos, pMTT, sp);
                        }
                        transGroup.Commit();
                        success = true;
                    }
                    else
                    {
                        transGroup.RollBack();
                    }
                }
                catch (Exception ex)
                {
                    transGroup.RollBack();
                    throw ex;
                }
            }
            return success;
        }

        /// <summary>
        /// Same steps as generateTransformer, applied to a proxy and labelled with the proxy's
        /// name.
        /// </summary>
        public bool generateWallBox(IfcBuildingElementProxy proxy)
        {
            bool success = false;
            Transform relativePlacement = Transform.Identity;

            string wbName = proxy.getName().ToString();
            // Throws when m_doc holds no ModelTextType, as in generateTransformer.
            ModelTextType pMTT = new FilteredElementCollector(m_doc).OfClass(typeof(ModelTextType)).First() as ModelTextType;

            using (TransactionGroup transGroup = new TransactionGroup(m_doc))
            {
                transGroup.Start();
                try
                {
                    Autodesk.Revit.DB.XYZ pos = null;
                    Autodesk.Revit.DB.SketchPlane sp = null;
                    if (generateRevitGeometry(proxy.getRepresentation(), relativePlacement, out pos, out sp))
                    {
                        if (sp != null && pos != null)
                        {
                            generateLabel(wbName, pos, pMTT, sp);
                        }
                        transGroup.Commit();
                        success = true;
                    }
                    else
                    {
                        transGroup.RollBack();
                    }
                }
                catch (Exception ex)
                {
                    transGroup.RollBack();
                    throw ex;
                }
            }
            return success;
        }

        /// <summary>
        /// Builds one field per aggregated building element part and per nested board in parentDoc,
        /// recursing into each nested board's field document. Labels stay enabled while
        /// labelLevelCount &gt; 0. Example: group mode starts at 2, so parts at the top (2), nested
        /// boards (2) and their parts (1) are labelled, while a third level starts at 0 and gets
        /// none. Non-group mode starts at 1, so only the top level is labelled.
        /// </summary>
        public void generateFields(Document parentDoc, IfcElectricDistributionBoard board, string boardName, int labelLevelCount)
        {
            Transform inverseParentPlacement = m_ifcUtils.getGlobalPlacement(board.getObjectPlacement()).Inverse;
            // Ports are collected once for this board and passed to every field at this level;
            // each recursive call collects the nested board's ports itself.
            List<IfcDistributionPort> ports = getPorts(board);

            SET subAggrs = board.getIsDecomposedBy_Inverse();
            // With no decomposition there is nothing to build, which also ends the recursion.
            if (subAggrs == null || subAggrs.size() == 0)
            {
                return;
            }
            for (int i = 0; i < subAggrs.size(); i++)
            {
                SET subSubAggrs = (subAggrs.get(i) as IfcRelAggregates).getRelatedObjects();
                for (int j = 0; j < subSubAggrs.size(); j++)
                {
                    if (subSubAggrs.get(j) is IfcBuildingElementPart)
                    {
                        IfcElement buildingElemPart = subSubAggrs.get(j) as IfcElement;
                        if (buildingElemPart != null)
                        {
                            FieldImporter fieldImporter = new FieldImporter(m_mainDoc);
                            fieldImporter.init(m_context, parentDoc, buildingElemPart, boardName);
                            // Parts are generated relative to this board through
                            // inverseParentPlacement.
                            if (fieldImporter.generateField(inverseParentPlacement, ports, labelLevelCount > 0))
                            {
                                fieldImporter.finishAndPlace(Autodesk.Revit.DB.Transform.Identity);
                            }
                        }
                    }
                    else if (subSubAggrs.get(j) is IfcElectricDistributionBoard)
                    {
                        IfcElectricDistributionBoard nestedBoard = subSubAggrs.get(j) as IfcElectricDistributionBoard;
                        if (nestedBoard != null)
                        {
                            // The mode is read from the outer board, not the nested one. The two
                            // branches differ only in whether the placed id is recorded.
                            if (importAsGroup(board))
                            {
                                FieldImporter fieldImporter = new FieldImporter(m_mainDoc);
                                fieldImporter.init(m_context, parentDoc, nestedBoard, boardName);
                                Transform trans = m_ifcUtils.getGlobalPlacement(nestedBoard.getObjectPlacement());
                                // A nested board's content is generated relative to its own
                                // placement (trans.Inverse), so its sub-fields are local to it
                                // before it is placed.
                                if (fieldImporter.generateField(trans.Inverse, ports, labelLevelCount > 0))
                                {
                                    // Recurses into the document the field importer created, with
                                    // the field's name as the new board name and one label level
                                    // fewer.
                                    generateFields(fieldImporter.getDoc(), nestedBoard, fieldImporter.getName(), labelLevelCount - 1);
                                    // Parent inverse times child global gives the nested board's
                                    // placement relative to this board. Example: parent at x=10
                                    // and child at x=13 give a translation of 3.
                                    if(fieldImporter.finishAndPlace(inverseParentPlacement * trans))
                                    {
                                        ids.Add(fieldImporter.getId());
                                    }
                                }
                            }
                            else { 
                                FieldImporter fieldImporter = new FieldImporter(m_mainDoc);
                                fieldImporter.init(m_context, parentDoc, nestedBoard, boardName);
                                Transform trans = m_ifcUtils.getGlobalPlacement(nestedBoard.getObjectPlacement());
                                if (fieldImporter.generateField(trans.Inverse, ports, labelLevelCount > 0))
                                {
                                    generateFields(fieldImporter.getDoc(), nestedBoard, fieldImporter.getName(), labelLevelCount - 1);
                                    fieldImporter.finishAndPlace(inverseParentPlacement * trans); }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds bodies for every Body or Clearance shape representation and returns true if any
        /// produced elements. A label position and sketch plane are derived only from Body
        /// representations; a later Body representation overwrites an earlier one's label data.
        /// </summary>
        public bool generateRevitGeometry(IfcProductRepresentation represent, Transform relativePlacement, out XYZ labelPos, out SketchPlane labelPlane)
        {
            bool success = false;
            labelPos = null;
            labelPlane = null;

            IfcProductDefinitionShape pProductReprSh = represent as IfcProductDefinitionShape;
            if (pProductReprSh != null)
            {
                LIST pRepresentations = pProductReprSh.getRepresentations();
                for (int k = 0; k < pRepresentations.size(); k++)
                {
                    IfcShapeRepresentation pShapeRepr = pRepresentations.get(k) as IfcShapeRepresentation;
                    if (pShapeRepr != null)
                    {
                        string reprIdentifier = pShapeRepr.getRepresentationIdentifier().ToString();
                        if (reprIdentifier.Equals("Body") || reprIdentifier.Equals("Clearance"))
                        {
                            Dictionary<Element, ShapeProperties> elementList = m_shapeImporter.generateBody(pShapeRepr, relativePlacement, null);

                            if (elementList.Count > 0)
                            {
                                if (reprIdentifier.Equals("Body"))
                                {
                                    // Horizontal means the extrusion's sketch plane normal is
                                    // almost +Z or -Z; the label can lie flat on such a face.
                                    List<Extrusion> horizontalExtrusions = new List<Extrusion>();
                                    foreach (KeyValuePair<Element, ShapeProperties> elem in elementList)
                                    {
                                        // Suche Extrusion in der XY-Ebne für den Text
                                        Extrusion extr = elem.Key as Extrusion;
                                        if (extr != null)
                                        {
                                            SketchPlane sketch = extr.Sketch.SketchPlane;
                                            if (sketch.GetPlane().Normal.IsAlmostEqualTo(new XYZ(0, 0, 1)) || sketch.GetPlane().Normal.IsAlmostEqualTo(new XYZ(0, 0, -1)))
                                            {
                                                horizontalExtrusions.Add(extr);
                                            }
                                        }
                                    }
                                    // With no horizontal extrusion, the bounding boxes of all
                                    // created elements are merged and the label goes to the XY
                                    // centre of the top. Example: min (0,0,0) and max (4,2,3) give
                                    // the position (2,1,3).
                                    if (horizontalExtrusions.Count() == 0)
                                    {
                                        BoundingBoxXYZ bbox = null;
                                        foreach (KeyValuePair<Element, ShapeProperties> elem in elementList)
                                        {
                                            if (bbox == null)
                                            {
                                                bbox = elem.Key.get_BoundingBox(null);
                                            }
                                            else
                                            {
                                                bbox = m_revitUtils.Add(bbox, elem.Key.get_BoundingBox(null));
                                            }
                                        }
                                        labelPos = new XYZ((bbox.Max.X + bbox.Min.X) / 2, (bbox.Max.Y + bbox.Min.Y) / 2, bbox.Max.Z);

                                        // Creating a SketchPlane needs an open transaction; on
                                        // failure the plane is cleared before the exception is
                                        // rethrown.
                                        using (Transaction ts = new Transaction(m_doc))
                                        {
                                            ts.Start("create profile");
                                            try
                                            {
                                                Plane plane = m_revitUtils.createPlaneByNormalAndOrigin(XYZ.BasisZ, labelPos);
                                                labelPlane = SketchPlane.Create(m_doc, plane);
                                                ts.Commit();
                                            }
                                            catch (Exception ex)
                                            {
                                                labelPlane = null;
                                                ts.RollBack();
                                                throw ex;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Chooses the horizontal extrusion whose bounding box
                                        // reaches highest in Z; on a tie the earlier one is kept.
                                        Extrusion newext = horizontalExtrusions[0];
                                        foreach (Extrusion hExtrusion in horizontalExtrusions)
                                        {
                                            BoundingBoxXYZ bbxyz = newext.get_BoundingBox(null);
                                            if (hExtrusion.get_BoundingBox(null).Max.Z > bbxyz.Max.Z)
                                            {
                                                newext = hExtrusion;
                                            }
                                        }
                                        labelPlane = newext.Sketch.SketchPlane;
                                        // Moves from the sketch plane origin along the plane
                                        // normal by EndOffset, onto the extrusion's end face.
                                        // Example: origin z=1, normal +Z and EndOffset 0.5 give
                                        // z=1.5.
                                        labelPos = labelPlane.GetPlane().Origin + newext.EndOffset* labelPlane.GetPlane().Normal;
                                    }
                                }
                                success = true;
                            }
                        }
                    }
                }
            }
            return success;
        }
        /// <summary>
        /// A name that is empty or only whitespace returns false without touching the document.
        /// </summary>
        public bool generateLabel(string name, XYZ pos, ModelTextType pMTT, SketchPlane sketch)
        {
            bool success = false;
            if (name.Trim() != string.Empty)
            {
                using (Transaction ts = new Transaction(m_doc))
                {
                    ts.Start("create text");
                    try
                    {
                        // Text height is 5 scaled by the context's length unit factor.
                        ModelText modelText = m_doc.FamilyCreate.NewModelText(name, pMTT, sketch, pos, HorizontalAlign.Left, 5.0* m_context.lenghtUnitConversionFactor);
                        modelText.HorizontalAlignment = HorizontalAlign.Center;
                        ts.Commit();

                        // The same Transaction object is started again after its first Commit, for
                        // a separate move step.
                        ts.Start("move text");
                        // Measures where the location point lies after the alignment was switched
                        // to centre and moves the text by the difference so it sits exactly at
                        // pos. If they already match, the vector is zero.
                        XYZ textPos = (modelText.Location as LocationPoint).Point;
                        XYZ moveVector = pos - textPos;
                        modelText.Location.Move(moveVector);
                        ts.Commit();

                        // Puts the text into the FieldNames subcategory with a dark grey colour;
                        // this runs after both transactions have committed.
                        m_revitUtils.SetSubCategoryForGeom(m_doc, modelText, "FieldNames", new Color(32, 32, 32), 0);
                        success = true;
                    }
                    catch(Exception ex)
                    {
                        ts.RollBack();
                        throw ex;
                    }
                }
            }
            return success;
        }

        /// <summary>
        /// Builds the board's inverse placement and delegates to the shared set-based overload.
        /// </summary>
        public bool generateProvisionsForVoid(IfcElectricDistributionBoard board)
        {
            Transform inverseParentPlacement = m_ifcUtils.getGlobalPlacement(board.getObjectPlacement()).Inverse;
            SET subAggrs = board.getIsDecomposedBy_Inverse();
            return generateProvisionsForVoid(subAggrs, inverseParentPlacement);
        }

        /// <summary>
        /// Same as the board overload, using the transformer's placement and decomposition.
        /// </summary>
        public bool generateProvisionsForVoid(IfcTransformer transformer)
        {
            Transform inverseParentPlacement = m_ifcUtils.getGlobalPlacement(transformer.getObjectPlacement()).Inverse;
            SET subAggrs = transformer.getIsDecomposedBy_Inverse();
            return generateProvisionsForVoid(subAggrs, inverseParentPlacement);
        }

        /// <summary>
        /// Any IfcBuildingElementProxy among the aggregated objects becomes a body. A null set
        /// gives false, and one proxy producing elements is enough for true.
        /// </summary>
        public bool generateProvisionsForVoid(SET aggrs, Transform inverseParentPlacement)
        {
            bool success = false;
            if (aggrs != null)
            {
                for (int i = 0; i < aggrs.size(); i++)
                {
                    SET subAggrs = (aggrs.get(i) as IfcRelAggregates).getRelatedObjects();
                    for (int j = 0; j < subAggrs.size(); j++)
                    {
                        IfcBuildingElementProxy proxy = subAggrs.get(j) as IfcBuildingElementProxy;
                        if (proxy != null)
                        {
                            if (generateProvisionForVoid(proxy, inverseParentPlacement))
                            {
                                success = true;
                            }
                        }
                    }
                }
            }
            return success;
        }

        /// <summary>
        /// Only Body representations are used here; Clearance is ignored, unlike in
        /// generateRevitGeometry.
        /// </summary>
        public bool generateProvisionForVoid(IfcBuildingElementProxy proxy, Transform inverseParentPlacement)
        {
            bool success = false;
            // Proxy placement relative to the parent: parent inverse times proxy global.
            Transform relativePlacement = inverseParentPlacement * m_ifcUtils.getGlobalPlacement(proxy.getObjectPlacement());

            IfcProductDefinitionShape pr = proxy.getRepresentation() as IfcProductDefinitionShape;
            if (pr != null)
            {
                LIST pRepresentations = pr.getRepresentations();
                for (int k = 0; k < pRepresentations.size(); k++)
                {
                    IfcShapeRepresentation isr = pRepresentations.get(k) as IfcShapeRepresentation;
                    if (isr != null)
                    {
                        if (isr.getRepresentationIdentifier().ToString().Equals("Body"))
                        {
                            if(m_shapeImporter.generateBody(isr, relativePlacement, null).Count > 0)
                            {
                                success = true;
                            }
                        }
                    }
                }
            }
            return success;
        }

        /// <summary>
        /// Ports reached through HasPorts relationships and through aggregation are both turned
        /// into connectors relative to the transformer.
        /// </summary>
        public bool generatePorts(IfcTransformer transformer)
        {
            Transform inverseParentPlacement = m_ifcUtils.getGlobalPlacement(transformer.getObjectPlacement()).Inverse;
            SET hasPorts = transformer.getHasPorts_Inverse();
            SET subAggrs = transformer.getIsDecomposedBy_Inverse();

            return generatePortsCore(hasPorts, subAggrs, inverseParentPlacement);
        }

        public bool generatePorts(IfcElectricDistributionBoard board)
        {
            Transform inverseParentPlacement = m_ifcUtils.getGlobalPlacement(board.getObjectPlacement()).Inverse;
            SET hasPorts = board.getHasPorts_Inverse();
            SET subAggrs = board.getIsDecomposedBy_Inverse();

            return generatePortsCore(hasPorts, subAggrs, inverseParentPlacement);
        }

        /// <summary>
        /// Collects the board's ports without creating geometry; generateFields hands the result to
        /// each FieldImporter.
        /// </summary>
        public List<IfcDistributionPort> getPorts(IfcElectricDistributionBoard board)
        {
            SET hasPorts = board.getHasPorts_Inverse();
            SET subAggrs = board.getIsDecomposedBy_Inverse();

            return getPorts(hasPorts, subAggrs);
        }

        /// <summary>
        /// Gathers relating ports from port-to-element relationships first, then ports aggregated
        /// directly. There is no duplicate check, so a port reachable both ways appears twice.
        /// </summary>
        public List<IfcDistributionPort> getPorts(SET ports, SET aggrs)
        {
            List<IfcDistributionPort> pPortList = new List<IfcDistributionPort>();
            if (ports != null)
            {
                java.util.Iterator it = ports.iterator();
                for (; it.hasNext();)
                {
                    IfcRelConnectsPortToElement rel = it.next() as IfcRelConnectsPortToElement;
                    if (rel != null)
                    {
                        IfcDistributionPort port = rel.getRelatingPort() as IfcDistributionPort;
                        if (port != null) {
                            pPortList.Add(port); }
                    }
                }
            }
            if (aggrs != null)
            {
                for (int i = 0; i < aggrs.size(); i++)
                {
                    SET subAggrs = (aggrs.get(i) as IfcRelAggregates).getRelatedObjects();
                    for (int j = 0; j < subAggrs.size(); j++)
                    {
                        IfcDistributionPort port = subAggrs.get(j) as IfcDistributionPort;
                        if (port != null)
                        {
                            pPortList.Add(port);
                        }
                    }
                }
            }
            return pPortList;
        }

        /// <summary>
        /// Walks the same two sources as getPorts but creates each port; returns true if at least
        /// one port produced a connector.
        /// </summary>
        public bool generatePortsCore(SET ports, SET aggrs, Transform inverseParentPlacement)
        {
            bool success = false;
            if (ports != null)
            {
                java.util.Iterator it = ports.iterator();
                for (; it.hasNext();)
                {
                    IfcRelConnectsPortToElement rel = it.next() as IfcRelConnectsPortToElement;
                    if (rel != null)
                    {
                        IfcDistributionPort port = rel.getRelatingPort() as IfcDistributionPort;

                        if (port != null)
                        {
                            if (generatePort(port, inverseParentPlacement))
                            {
                                success = true;
                            }
                        }
                    }
                }
            }
            if (aggrs != null)
            {
                for (int i = 0; i < aggrs.size(); i++)
                {
                    SET subAggrs = (aggrs.get(i) as IfcRelAggregates).getRelatedObjects();
                    for (int j = 0; j < subAggrs.size(); j++)
                    {
                        IfcDistributionPort port = subAggrs.get(j) as IfcDistributionPort;
                        if (port != null)
                        {
                            if (generatePort(port, inverseParentPlacement))
                            {
                                success = true;
                            }
                        }
                    }
                }
            }
            return success;
        }

        /// <summary>
        /// Reads the common electrical property set as strings and parses each rating with
        /// double.TryParse under the current culture. A missing or unparsable value stays 0. The
        /// result is true if at least one value parsed. Example: RatedCurrent "16" with no
        /// RatedVoltage gives current 16, voltage 0 and true.
        /// </summary>
        private bool getElectricalProperties(IfcDistributionPort port, out double voltage, out double current)
        {
            bool setProperties = false;

            voltage = 0;
            current = 0;

            var dict = m_ifcUtils.getStringProperties("Pset_ElectricalDeviceCommon", port);

            if (dict != null)
            {
                if (dict.ContainsKey("RatedCurrent"))
                {
                    if (!double.TryParse(dict["RatedCurrent"], out double ratedCurrent))
                    {
                        current = 0;
                    }
                    else
                    {
                        current = ratedCurrent;
                        setProperties = true;
                    }
                }
                if (dict.ContainsKey("RatedVoltage"))
                {
                    if (!double.TryParse(dict["RatedVoltage"], out double ratedVoltage))
                    {
                        voltage = 0;
                    }
                    else
                    {
                        voltage = ratedVoltage;
                        setProperties = true;
                    }
                }
            }

            return setProperties;
        }

        public bool generatePort(IfcDistributionPort port, Transform inverseParentPlacement)
        {
            bool success = false;
            // Port placement relative to the parent, built the same way as for proxies.
            Transform relativePlacement = inverseParentPlacement * m_ifcUtils.getGlobalPlacement(port.getObjectPlacement());
            // OfVector ignores translation, so this is the port's local Z axis rotated into the
            // parent frame; it selects the connector face.
            XYZ portDirection = relativePlacement.OfVector(XYZ.BasisZ);

            string portName = port.getName().ToString();

            IfcProductDefinitionShape pr = port.getRepresentation() as IfcProductDefinitionShape;
            if (pr != null)
            {
                LIST pRepresentations = pr.getRepresentations();
                for (int k = 0; k < pRepresentations.size(); k++)
                {
                    IfcShapeRepresentation isr = pRepresentations.get(k) as IfcShapeRepresentation;
                    if (isr != null)
                    {
                        if (isr.getRepresentationIdentifier().ToString().Equals("Body"))
                        {
                            Dictionary<Element, ShapeProperties> elementList = m_shapeImporter.generateBody(isr, relativePlacement, null);
                            // A connector is made only when the Body produced exactly one element;
                            // zero or several elements are skipped.
                            if (elementList.Count == 1)
                            {
                                PlanarFace connectorFace = m_revitUtils.GetPlanarFaceByNormal(elementList.Keys.ElementAt(0), portDirection);

                                double voltage, current;
                                // The return value is ignored, so missing ratings give 0 values
                                // and 0 power.
                                getElectricalProperties(port, out voltage, out current);
                                // Apparent power as voltage times current. Example: 400 V and 16 A
                                // give 6400.
                                double apparentPower = voltage * current;

                                m_connectorImporter.CreateElectricConnector(portName, connectorFace, voltage, apparentPower);

                                success = true;
                            }
                        }
                    }
                }
            }
            return success;
        }

        /// <summary>
        /// Returns the internal list itself, so the caller sees ids added by later imports and
        /// changes the caller makes affect this instance.
        /// </summary>
        public List<ElementId> getIds()
        {
            return ids;
        }

        /// <summary>
        /// Combines manufacturer type information, common transformer properties and one further
        /// property set into m_doc. For the third set, the names are tried in the fixed order
        /// below, and the first that yields a dictionary wins. If none is found, null is passed on.
        /// </summary>
        private bool importProperties(IfcTransformer transformer)
        {
            // get properties
            var dictTypeInfo = m_ifcUtils.getStringProperties("Pset_ManufacturerTypeInformation", transformer);
            
            var dictProductProperties = m_ifcUtils.getStringProperties("Pset_TransformerTypeCommon", transformer);
            var dictTrafoProperties = m_ifcUtils.getStringProperties("FITFORMER_ECO2", transformer);
            if (dictTrafoProperties == null)
            {
                dictTrafoProperties = m_ifcUtils.getStringProperties("FITFORMER", transformer);
            }
            if(dictTrafoProperties == null)
            {
                dictTrafoProperties = m_ifcUtils.getStringProperties("GEAFOL_BASIC_ECO", transformer);
            }
            if (dictTrafoProperties == null)
            {
                dictTrafoProperties = m_ifcUtils.getStringProperties("GEAFOL_BASIC_ECO2", transformer);
            }
            if (dictTrafoProperties == null)
            {
                dictTrafoProperties = m_ifcUtils.getStringProperties("GEAFOL_ECO", transformer);
            }
            if (dictTrafoProperties == null)
            {
                dictTrafoProperties = m_ifcUtils.getStringProperties("GEAFOL_ECO2", transformer);
            }
            if (dictTrafoProperties == null)
            {
                dictTrafoProperties = m_ifcUtils.getStringProperties("GEAFOL_BASIC", transformer);
            }
            if (dictTrafoProperties == null)
            {
                dictTrafoProperties = m_ifcUtils.getStringProperties("GEAFOL_CONVERTER", transformer);
            }
            if (dictTrafoProperties == null)
            {
                dictTrafoProperties = m_ifcUtils.getStringProperties("GEAFOL", transformer);
            }
            if (dictTrafoProperties == null)
            {
                dictTrafoProperties = m_ifcUtils.getStringProperties("TRAFO", transformer);
            }

            return m_revitUtils.importPropertiesCore(m_doc, dictTypeInfo, dictProductProperties, dictTrafoProperties);
        }

        /// <summary>
        /// Uses the same three property set names as the board overload and writes into m_doc.
        /// </summary>
        private bool importProperties(IfcBuildingElementProxy wallBox)
        {
            // get properties
            var dictTypeInfo = m_ifcUtils.getStringProperties("Pset_ManufacturerTypeInformation", wallBox);
            var dictProductProperties = m_ifcUtils.getStringProperties("Product Properties", wallBox);
            var dictBoardProperties = m_ifcUtils.getStringProperties("Electric Distribution Board Properties", wallBox);

            return m_revitUtils.importPropertiesCore(m_doc, dictTypeInfo, dictProductProperties, dictBoardProperties);
        }

        /// <summary>
        /// Called only in non-group mode by generateContent; writes into m_doc.
        /// </summary>
        private bool importProperties(IfcElectricDistributionBoard board)
        {
            // get properties
            var dictTypeInfo = m_ifcUtils.getStringProperties("Pset_ManufacturerTypeInformation", board);
            var dictProductProperties = m_ifcUtils.getStringProperties("Product Properties", board);
            var dictBoardProperties = m_ifcUtils.getStringProperties("Electric Distribution Board Properties", board);

            return m_revitUtils.importPropertiesCore(m_doc, dictTypeInfo, dictProductProperties, dictBoardProperties);
        }

        /// <summary>
        /// True only when the board-properties set exists and contains the preference key checked
        /// here; the key's value is never read.
        /// </summary>
        private bool importAsGroup(IfcElement board)
        {
            bool shouldBeGroup = false;

            var dictBoardProperties = m_ifcUtils.getStringProperties("Electric Distribution Board Properties", board);
            if (dictBoardProperties != null)
            {
                shouldBeGroup = dictBoardProperties.ContainsKey("Siemens_Import_Preference");
            }
            return shouldBeGroup;        
        }

        /// <summary>
        /// Reads the same three property sets as importProperties for a board but writes them into
        /// the given group type as shared parameters.
        /// </summary>
        public bool importPropertiesAsSharedParameters(IfcElectricDistributionBoard board, GroupType groupType)
        {
            // get properties
            var dictTypeInfo = m_ifcUtils.getStringProperties("Pset_ManufacturerTypeInformation", board);
            var dictProductProperties = m_ifcUtils.getStringProperties("Product Properties", board);
            var dictBoardProperties = m_ifcUtils.getStringProperties("Electric Distribution Board Properties", board);

            bool success = m_revitUtils.importPropertiesAsSharedParameters(groupType, dictTypeInfo, dictProductProperties, dictBoardProperties);

            return success;
        }
    }
}
