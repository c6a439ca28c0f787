/*
 * Builds one Revit family for an IFC element treated as a field of a board, then places an
 * instance of it in a parent document. init creates the family document from the Field.rft
 * template beside the running assembly, sets its category, makes it shared and picks a unique
 * family name. generateField fills that document inside one transaction group with body geometry,
 * an optional text label, properties and ports. finishAndPlace loads the family into the parent
 * document and closes the family document, so the calls must run in the order init, generateField,
 * finishAndPlace. The context's FieldNames set is shared by all fields of one import and keeps
 * their names distinct.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;

using com.apstex.ifctoolbox.ifc;
using com.apstex.step.core;
using java.util;

namespace Schaltschrank {
	public partial class FieldImporter {
		private ImportParameters m_context;
		/// <summary>
		/// Family document being built; created in init and closed in finishAndPlace, after which
		/// it must not be used.
		/// </summary>
		private Document m_doc;

		private Document m_parentDoc;
		/// <summary>
		/// Consulted only in init, to avoid a name that already exists as a family here.
		/// </summary>
		private Document m_mainDoc;

		private IfcUtils m_ifcUtils;
		private RevitUtils m_revitUtils;

		private ShapeImporter m_shapeImporter;
		private ConnectorImporter m_connectorImporter;

		private IfcElement m_part;

		/// <summary>
		/// Set only when finishAndPlace places an instance; otherwise getId returns whatever it
		/// held before.
		/// </summary>
		private ElementId m_elementId;

		private string m_fieldName;
		public FieldImporter(Document mainDoc) {
			m_mainDoc = mainDoc;
		}

		/// <summary>
		/// Returns false, registering no name, when no family document could be created from the
		/// template; the helper objects are still replaced on every call.
		/// </summary>
		public bool init(ImportParameters context, Document parentDoc, IfcElement part, string boardName) {
			m_parentDoc = parentDoc;

			m_context = context;

			m_part = part;

			m_ifcUtils = new IfcUtils(m_context);
			m_revitUtils = new RevitUtils(m_context);

			var assemblyPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

			var templateFilePath = System.IO.Path.Combine(assemblyPath, "Field.rft");
			m_doc = m_revitUtils.createNewFamilyDocumentFromTemplate(templateFilePath);
			if(null == m_doc) {
				return false;
			}

			m_revitUtils.setFamilyCategory(m_doc, BuiltInCategory.OST_ElectricalEquipment);
			m_revitUtils.makeFamilyShared(m_doc);

			m_shapeImporter = new ShapeImporter(m_context, m_doc);
			m_connectorImporter = new ConnectorImporter(m_context, m_doc);

			// An empty part name falls back to "Feld"; any other name is passed through
			// createRevitLegalParameterName before use.
			var partName = m_part.getName().getDecodedValue();
			if(string.IsNullOrEmpty(partName)) {
				partName = "Feld";
			} else {
				partName = RevitUtils.createRevitLegalParameterName(partName);
			}

			m_fieldName = boardName + " " + partName;
			// Appends a counter until the name is unused in this import: with board "B1" and part
			// "X", a taken "B1 X" becomes "B1 X 1", then "B1 X 2".
			int increment = 0;
			while(m_context.FieldNames.Contains(m_fieldName)) {
				increment++;
				m_fieldName = string.Format(boardName + " " + partName + " {0:D}", increment);
			}
			// When the main document already has that family, the board part gets its own counter
			// ("B1 1 X", "B1 2 X", ...), and each candidate is again suffixed against FieldNames;
			// the loop ends only when the main document has no family of that name.
			if(m_revitUtils.getFamily(m_mainDoc, m_fieldName) != null) {
				string boardPrefix = boardName;
				int boardIncrement = 0;
				while(m_revitUtils.getFamily(m_mainDoc, m_fieldName) != null) {
					boardIncrement++;
					boardPrefix = string.Format(boardName + " {0:D}", boardIncrement);
					m_fieldName = boardPrefix + " " + partName;
					increment = 0;
					while(m_context.FieldNames.Contains(m_fieldName)) {
						increment++;
						m_fieldName = string.Format(boardPrefix + " " + partName + " {0:D}", increment);
					}
				}
			}
			// Registering the name here makes later fields of the same import skip it.
			m_context.FieldNames.Add(m_fieldName);
			return true;
		}

		// loads it to the parent doc and places it according to the "placement" transform
		public bool finishAndPlace(Transform placement) {
			bool ret = false;
			try {
				// Loading must happen before Close, which discards the family document without
				// saving.
				Family fam = m_doc.LoadFamily(m_parentDoc);
				m_doc.Close(false);

				// Takes the first type of the loaded family; any exception in this block leaves
				// the result false.
				ElementId famSymbId = fam.GetFamilySymbolIds().First();
				FamilySymbol famSymb = m_parentDoc.GetElement(famSymbId) as FamilySymbol;

				bool placed; FamilyInstance elem;
				m_revitUtils.placeNewFamilyInstance(famSymb, m_fieldName, placement, out elem, out placed);

				if(null != elem) {
					m_elementId = elem.Id;
					ret = true;
				}
			} catch(Exception) {
			}
			return ret;
		}

		public bool generateField(Transform inverseParentPlacement, List<IfcDistributionPort> ports, bool createLabel) {
			bool ret = false;
			List<IfcDistributionPort> localPorts = getLocalPorts(m_part);

			string partName = m_part.getName().ToString();

			// First() throws when the family document has no model text type, before the
			// transaction group is started.
			ModelTextType pMTT = new FilteredElementCollector(m_doc).OfClass(typeof(ModelTextType)).First() as ModelTextType;

			using(TransactionGroup tg = new TransactionGroup(m_doc)) {
				tg.Start();
				try {

					// center_pt in feet, plane in feet
					XYZ center_pt = null;
					SketchPlane labelPlane = null;

					BoundingBoxXYZ bBoxRelativeToParent = null;
					// The group is committed only when geometry was produced; otherwise, or on an
					// exception, everything done in the family document since tg.Start is rolled
					// back.
					if(generateRevitGeometry(m_part, inverseParentPlacement, out center_pt, out labelPlane, out bBoxRelativeToParent)) {

						// labels
						if(createLabel && labelPlane != null && center_pt != null) {
							generateLabel(partName, center_pt, pMTT, labelPlane);
						}

						// properties
						importProperties(m_part);

						// ports
						if(null != bBoxRelativeToParent && null != ports) {
							// The caller's list is changed: ports placed here are removed, so
							// across several fields each port goes to the first field whose box
							// contains it.
							placePorts(ports, bBoxRelativeToParent, inverseParentPlacement);
						}

						// ports
						if(null != localPorts) {
							// Every port belonging to the part itself is generated, with no box
							// test.
							placeLocalPorts(localPorts, inverseParentPlacement);
						}

						tg.Commit();
						ret = true;
					} else {
						tg.RollBack();
					}
				} catch(Exception ex) {
					tg.RollBack();
					throw ex;
				}
			}
			return ret;
		}

		public List<IfcDistributionPort> getLocalPorts(IfcElement part) {
			return getLocalPorts(part.getHasPorts_Inverse(), part.getIsDecomposedBy_Inverse());
		}

		/// <summary>
		/// Collects ports connected through IfcRelConnectsPortToElement relations and ports found
		/// directly among the objects aggregated by the element; other entries are skipped and null
		/// sets give an empty list.
		/// </summary>
		public List<IfcDistributionPort> getLocalPorts(SET ports, SET aggrs) {

			List<IfcDistributionPort> localPorts = new List<IfcDistributionPort>();

			if(null != ports) {
				for(Iterator it = ports.iterator(); it.hasNext();) {
					object objRel = it.next();
					IfcRelConnectsPortToElement rel = objRel as IfcRelConnectsPortToElement;

					if(null != rel) {
						IfcDistributionPort port = rel.getRelatingPort() as IfcDistributionPort;
						if(null != port) {
							localPorts.Add(port);
						}
					}
				}
			}

			if(null != aggrs) {
				int count = (int)aggrs.size();
				for(int i = 0; i < count; i++) {
					// Each decomposition relation contributes its related objects, and only those
					// that are distribution ports are kept.
					SET aggrObjs = (aggrs.get(i) as IfcRelAggregates).getRelatedObjects();
					int aggrObjCount = (int)aggrObjs.size();
					for(int j = 0; j < aggrObjCount; j++) {
						object objRel = aggrObjs.get(j);
						IfcDistributionPort port = objRel as IfcDistributionPort;

						if(null != port) {
							localPorts.Add(port);
						}
					}
				}
			}

			return localPorts;
		}

		/// <summary>
		/// Port placements are mapped into the parent-relative frame used for the box, and a port
		/// is generated only when its origin passes bBoxContains.
		/// </summary>
		public void placePorts(List<IfcDistributionPort> ports, BoundingBoxXYZ bBoxRelativeToParent, Transform inverseParentPlacement) {
			List<IfcDistributionPort> generatedPorts = new List<IfcDistributionPort>();

			foreach(IfcDistributionPort port in ports) {
				Transform portPlacement = m_ifcUtils.getGlobalPlacement(port.getObjectPlacement());

				Transform port_pt = inverseParentPlacement * portPlacement;

				if(m_revitUtils.bBoxContains(bBoxRelativeToParent, port_pt.Origin, XYZ.BasisZ)) {
					generatedPorts.Add(port);
					generatePort(port, inverseParentPlacement);
				}
			}

			// Removal happens after the loop because changing a List during foreach would throw.
			foreach(IfcDistributionPort port in generatedPorts) {
				ports.Remove(port);
			}
		}

		/// <summary>
		/// Generates every port and then removes each one from the given list.
		/// </summary>
		public void placeLocalPorts(List<IfcDistributionPort> ports, Transform inverseParentPlacement) {
			List<IfcDistributionPort> generatedPorts = new List<IfcDistributionPort>();

			foreach(IfcDistributionPort port in ports) {
				generatedPorts.Add(port);
				generatePort(port, inverseParentPlacement);
			}

			foreach(IfcDistributionPort port in generatedPorts) {
				ports.Remove(port);
			}
		}

		public bool generatePort(IfcDistributionPort port, Transform inverseParentPlacement) {
			bool ret = false;
			// The port's global placement is brought into the parent-relative frame; its local Z
			// axis, mapped the same way, is the open direction.
			Transform pt = inverseParentPlacement * m_ifcUtils.getGlobalPlacement(port.getObjectPlacement());
			XYZ openDir = pt.OfVector(XYZ.BasisZ);
			IfcProductDefinitionShape shape = port.getRepresentation() as IfcProductDefinitionShape;
			if(null != shape) {
				LIST reps = shape.getRepresentations();

				for(int i = 0; i < reps.size(); i++) {
					IfcShapeRepresentation shapeRep = reps.get(i) as IfcShapeRepresentation;
					// Only representations identified as "Body" are imported; a representation
					// counts only when it yields exactly one element.
					if(null != shapeRep && shapeRep.getRepresentationIdentifier().ToString().Equals("Body")) {
						Dictionary<Element, ShapeProperties> generatedGeoms = m_shapeImporter.generateBody(shapeRep, pt, pt);
						if(generatedGeoms.Count == 1) {
							foreach(KeyValuePair<Element, ShapeProperties> geom in generatedGeoms) {
								m_revitUtils.SetSubCategoryForGeom(m_doc, geom.Key, "Connector", geom.Value.Color, 0);
							}

							// BUSBAR
							if(isBusbar(port)) {
								// The duct connector is put on the planar face whose normal
								// matches the port's open direction.
								PlanarFace flatF = m_revitUtils.GetPlanarFaceByNormal(generatedGeoms.Keys.ElementAt(0), openDir);

								m_connectorImporter.CreateDuctConnector(m_doc, flatF);
							}

							// True when at least one Body representation produced exactly one
							// element.
							ret = true;
						}
					}
				}
			}

			return ret;
		}

		/// <summary>
		/// A port counts as a busbar unless the head connection property is exactly the string
		/// "false" in either property set; a missing property or set keeps it a busbar.
		/// </summary>
		private bool isBusbar(IfcDistributionPort port) {
			bool ret = true;
			Dictionary<string, string> portProps = m_ifcUtils.getStringProperties("Product Properties", port);
			if(null != portProps && portProps.ContainsKey(RevitUtils.BUSBAR_HEAD_CONNECTION_NAME) && portProps[RevitUtils.BUSBAR_HEAD_CONNECTION_NAME] == "false") {
				ret = false;
			}

			if(ret) {
				// these properties can also be included here (it's the same schema as for generic distribution elements),
				//  so we'll check to make sure if that was the approach taken
				portProps = m_ifcUtils.getStringProperties("Pset_DistributionPortCommon", port);
				if(null != portProps && portProps.ContainsKey(RevitUtils.BUSBAR_HEAD_CONNECTION_NAME) && portProps[RevitUtils.BUSBAR_HEAD_CONNECTION_NAME] == "false") {
					ret = false;
				}
			}
			return ret;
		}

		// the element id with which the field was placed in the parent doc
		public ElementId getId() {
			return m_elementId;
		}

		public Document getDoc() {
			return m_doc;
		}

		public string getName() {
			return m_fieldName;
		}

		/// <summary>
		/// Returns true once any element was created; the out box is the union of the boxes of all
		/// elements tagged "Body", and Body extrusions sketched on a horizontal plane (normal +Z or
		/// -Z) become label candidates.
		/// </summary>
		public bool generateRevitGeometry(IfcProduct product, Transform inverseParentPlacement, out XYZ labelPos, out SketchPlane labelPlane, out BoundingBoxXYZ bBoxRelativeToParent) {
			bool ret = false;

			labelPos = null;
			labelPlane = null;

			bBoxRelativeToParent = null;

			if(product.getRepresentation() is IfcProductDefinitionShape) {
				Dictionary<Element, ShapeProperties> created = m_shapeImporter.generateBodyRecursive(product, inverseParentPlacement, null);

				if(created.Count > 0) {
					// collect all extrusions
					List<Extrusion> extrusions = new List<Extrusion>();

					foreach(KeyValuePair<Element, ShapeProperties> pair in created) {
						if(null != pair.Value && pair.Value.RepresentationId == "Body") {

							// collect extrusions for labels
							Extrusion extr = pair.Key as Extrusion;
							if(null != extr) {
								SketchPlane sp = extr.Sketch.SketchPlane;
								if(sp.GetPlane().Normal.IsAlmostEqualTo(XYZ.BasisZ) || sp.GetPlane().Normal.IsAlmostEqualTo(-XYZ.BasisZ)) {
									extrusions.Add(extr);
								}
							}

							// calculate bound boxes
							if(null == bBoxRelativeToParent) {
								bBoxRelativeToParent = pair.Key.get_BoundingBox(null);
							} else {
								bBoxRelativeToParent = m_revitUtils.Add(bBoxRelativeToParent, pair.Key.get_BoundingBox(null));
							}
						}
					}

					// choose the extrusion with maximum Z and use its sketch plane and the middle of its bbox as the place for the label
					if(extrusions.Count() != 0) {

						Extrusion e = extrusions[0];

						// Keeps the candidate with the highest Max.Z; on a tie the earlier one
						// stays.
						foreach(Extrusion someExtrusion in extrusions) {
							BoundingBoxXYZ eBBox = e.get_BoundingBox(null);
							BoundingBoxXYZ someEBBox = someExtrusion.get_BoundingBox(null);
							if(someEBBox.Max.Z > eBBox.Max.Z)
								e = someExtrusion;
						}

						labelPlane = e.Sketch.SketchPlane;

						// get the end offset from the Extrusion
						double endOffset = e.EndOffset * labelPlane.GetPlane().Normal.Z;

						// get the sides of the bbox of the extrusion with max Z coords
						BoundingBoxXYZ bBoxOfExtrusion = e.get_BoundingBox(null);
						XYZ eMin = new XYZ(bBoxOfExtrusion.Min.X, bBoxOfExtrusion.Min.Y, endOffset);
						XYZ side1 = (new XYZ(bBoxOfExtrusion.Max.X, bBoxOfExtrusion.Min.Y, endOffset)) - (eMin);
						XYZ side2 = (new XYZ(bBoxOfExtrusion.Min.X, bBoxOfExtrusion.Max.Y, endOffset)) - (eMin);

						// Takes the length of whichever box side runs along the plane's X
						// direction; with a box X 0..2, Y 0..1 and XVec +X, yDelta is 2, m1 is
						// (2,0,z) and the label sits at (1,0,z), the middle of the min-Y edge.
						double yDelta = RevitUtils.sameDirection(side1, labelPlane.GetPlane().XVec) ? side1.GetLength() : side2.GetLength();
						XYZ m1 = eMin + yDelta * (labelPlane.GetPlane().XVec);

						// the middle of that side is our label's anchor point
						labelPos = (eMin + m1) / 2;
					} else if(null != bBoxRelativeToParent) {
						// Used when no horizontal extrusion exists; a horizontal sketch plane
						// through this point is created in its own transaction.
						labelPos = new XYZ((bBoxRelativeToParent.Max.X + bBoxRelativeToParent.Min.X) / 2, (bBoxRelativeToParent.Max.Y + bBoxRelativeToParent.Min.Y) / 2, (bBoxRelativeToParent.Max.Z)) / 2;

						using(Transaction tMP = new Transaction(m_doc)) {
							tMP.Start("create profile");
							try {
								Plane plane = m_revitUtils.createPlaneByNormalAndOrigin(XYZ.BasisZ, labelPos);
								labelPlane = SketchPlane.Create(m_doc, plane);
								tMP.Commit();
							} catch(Exception ex) {
								labelPlane = null;
								tMP.RollBack();
								throw ex;
							}
						}

						{
							// Same midpoint rule as above, applied to the combined box at the
							// height of labelPos.
							XYZ eMin = new XYZ(bBoxRelativeToParent.Min.X, bBoxRelativeToParent.Min.Y, labelPos.Z);
							XYZ side1 = (new XYZ(bBoxRelativeToParent.Max.X, bBoxRelativeToParent.Min.Y, labelPos.Z)) - (eMin);
							XYZ side2 = (new XYZ(bBoxRelativeToParent.Min.X, bBoxRelativeToParent.Max.Y, labelPos.Z)) - (eMin);

							double yDelta = RevitUtils.sameDirection(side1, labelPlane.GetPlane().XVec) ? side1.GetLength() : side2.GetLength();
							XYZ m1 = eMin + yDelta * (labelPlane.GetPlane().XVec);

							// the middle of that side is our label's anchor point
							labelPos = (eMin + m1) / 2;
						}
					}

					ret = true;
				}
			}

			return ret;
		}

		/// <summary>
		/// Names that are empty after trimming create nothing and return false.
		/// </summary>
		public bool generateLabel(string name, XYZ pos, ModelTextType pMTT, SketchPlane sketch) {
			bool ret = false;
			if(name.Trim() != string.Empty) {
				using(Transaction t = new Transaction(m_doc)) {
					t.Start("create text");
					try {

						XYZ sketchPlaneOrigin = sketch.GetPlane().Origin;

						// Only the X and Y of the plane origin are subtracted, so the height of
						// pos is kept.
						XYZ localPos = pos - (new XYZ(sketchPlaneOrigin.X, sketchPlaneOrigin.Y, 0));
						ModelText text = m_doc.FamilyCreate.NewModelText(name, pMTT, sketch, localPos, Autodesk.Revit.DB.HorizontalAlign.Center, 5 * m_context.lenghtUnitConversionFactor);

						// The text is committed first so its bounding box can be measured; a
						// second transaction on the same object then moves it.
						t.Commit();
						BoundingBoxXYZ bbox = text.get_BoundingBox(null);
						XYZ bottomFromBbox = new XYZ(bbox.Min.X, bbox.Min.Y, 0);
						XYZ delta = new XYZ(bbox.Max.X, bbox.Min.Y, 0) - bottomFromBbox;
						XYZ delta2 = new XYZ(bbox.Min.X, bbox.Max.Y, 0) - bottomFromBbox;

						// The longer horizontal extent of the text box is treated as its width.
						double deltaLength = delta.GetLength() > delta2.GetLength() ? delta.GetLength() : delta2.GetLength();

						t.Start("translate text by half of its width");
						// Shifting by half that width against the plane's X direction centres the
						// text on the anchor point.
						XYZ localMove = -deltaLength / 2 * sketch.GetPlane().XVec;
						text.Location.Move(localMove);
						t.Commit();

						m_revitUtils.SetSubCategoryForGeom(m_doc, text, "FieldNames", new Autodesk.Revit.DB.Color(32, 32, 32), 0);

						ret = true;
					} catch(Exception ex) {
						t.RollBack();
						throw ex;
					}
				}
			}

			return ret;
		}

		/// <summary>
		/// Copies the element's string properties from the "Electric Distribution Panel Properties"
		/// set into the family document and returns importPropertiesCore's result.
		/// </summary>
		private bool importProperties(IfcElement part) {
			Dictionary<string, string> map = m_ifcUtils.getStringProperties("Electric Distribution Panel Properties", part);

			return m_revitUtils.importPropertiesCore(m_doc, null, null, map);
		}
	}
}
