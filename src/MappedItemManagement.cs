/*
 * Builds Revit families from IFC representation maps and places instances of them. A static cache,
 * keyed by map and shared by every MappedItemManager, holds the master MappedRepresentation, which
 * owns the family document built from a template. Each manager also keeps its own cache of clones
 * whose Family is loaded into that manager's document. placeMappedRepresentation checks the local
 * cache, then the shared one, and only then generates a new family. It then combines the
 * placements and places an instance of the family's first symbol. init resets the shared cache,
 * and cleanup closes the shared family documents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using com.apstex.ifctoolbox.ifc;

namespace Schaltschrank
{
	public class MappedItemManager
	{
		private static Document m_mainDoc = null;
		/// <summary>
		/// Masters whose family document was generated; each map is generated at most once for as
		/// long as this dictionary lives.
		/// </summary>
		private static Dictionary<IfcRepresentationMap, MappedRepresentation> m_mainMappedItems = new Dictionary<IfcRepresentationMap, MappedRepresentation>();
		/// <summary>
		/// Clones whose Family lives in m_doc, so they can be placed directly in this manager's
		/// document.
		/// </summary>
		private Dictionary<IfcRepresentationMap, MappedRepresentation> m_mappedItems = new Dictionary<IfcRepresentationMap, MappedRepresentation>();

		private Document m_doc;
		private ImportParameters m_context;
		private RevitUtils m_revitUtils;
		private IfcUtils m_ifcUtils;

		/// <summary>
		/// Replaces the shared cache with an empty one without closing the documents held by the
		/// previous cache.
		/// </summary>
		public static void init(Document mainDoc)
		{
			MappedItemManager.m_mainDoc = mainDoc;
			MappedItemManager.m_mainMappedItems = new Dictionary<IfcRepresentationMap, MappedRepresentation>();
		}

		/// <summary>
		/// Closes each master family document without saving. The entries stay in the cache until
		/// the next init.
		/// </summary>
		public static void cleanup()
		{
			foreach (MappedRepresentation mappedRepresentation in m_mainMappedItems.Values)
			{
				mappedRepresentation.MappedFamilyDocument.Close(false);
			}
			
		}

		public MappedItemManager(Document doc, ImportParameters context)
		{
			this.m_doc = doc;
			this.m_context = context;
			
			m_revitUtils = new RevitUtils(context);
			m_ifcUtils = new IfcUtils(context);
		}

		public FamilyInstance placeMappedRepresentation(Transform relativePlacement, IfcMappedItem mappedItem)
		{
			FamilyInstance result = null;

			IfcRepresentationMap representationMap = mappedItem.getMappingSource();
			MappedRepresentation localMappedRepresentation = null;

			if (m_mappedItems.ContainsKey(representationMap))
			{
				localMappedRepresentation = m_mappedItems[representationMap];
			}
			else if (m_mainMappedItems.ContainsKey(representationMap))
			{
				// The map was generated by another manager, so its family is found in or loaded
				// into m_doc and then cached locally.
				localMappedRepresentation = m_mainMappedItems[representationMap].cloneMappedRepresentationToLocalDocument(m_doc);

				m_mappedItems.Add(representationMap, localMappedRepresentation);
			}
			else
			{
				MappedRepresentation mrep = new MappedRepresentation();
				// On failure nothing is cached and null is returned, so the same map is generated
				// again on the next call.
				if (!mrep.init(this.m_context, representationMap) || !mrep.generateFamily())
				{
					return null;
				}

				m_mainMappedItems.Add(representationMap, mrep);

				localMappedRepresentation = mrep.cloneMappedRepresentationToLocalDocument(m_doc);

				m_mappedItems.Add(representationMap, localMappedRepresentation);
			}

			Transform localRelativePlacement = this.m_ifcUtils.getPlacement(mappedItem.getMappingTarget());
			// The mapping target transform is applied first and the caller's placement second, so
			// the item ends up positioned inside relativePlacement.
			localRelativePlacement = relativePlacement * localRelativePlacement;
			//zuerst FamilySymbol über 1. Id aus MappedItem holen
			var familySymbolId = localMappedRepresentation.MappedFamily.GetFamilySymbolIds().First();
			// First() throws if the loaded family has no symbols.
			var fSymb = m_doc.GetElement(familySymbolId) as FamilySymbol;

			m_revitUtils.placeFamilyInstanceInFamily(fSymb, localRelativePlacement, out result);

			return result;
		}
	}


	/// <summary>
	/// A master instance owns the template-based family document. Its clones share that same
	/// document reference and carry the Family loaded into one target document.
	/// </summary>
	public class MappedRepresentation
	{
		private ImportParameters m_context;
		private IfcRepresentationMap m_repMap;
		private BoundingBoxXYZ m_bBox;

		private Document m_familyDoc;
		public Document MappedFamilyDocument { get { return m_familyDoc; } }

		private Family m_family;
		public Family MappedFamily { get { return this.m_family; } }

		public BoundingBoxXYZ MappedBBox { get { return this.m_bBox; } }

		private string m_familyName;

		private RevitUtils m_revitUtils;
		private ShapeImporter m_shapeImporter;

		public MappedRepresentation()
		{
			
		}

		/// <summary>
		/// Must succeed before generateFamily is called. Returns false when the template
		/// MappedRep.rft beside the executing assembly cannot be opened as a family document.
		/// </summary>
		public bool init(ImportParameters context, IfcRepresentationMap repMap)
		{
			m_context = context;
			m_repMap = repMap;

			m_revitUtils = new RevitUtils(this.m_context);

			System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();

			String templateFilePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(assembly.Location), @"MappedRep.rft");

			m_familyDoc = m_revitUtils.createNewFamilyDocumentFromTemplate(templateFilePath);

			if (m_familyDoc == null)
				return false;

			m_revitUtils.setFamilyCategory(m_familyDoc, BuiltInCategory.OST_ElectricalEquipment);
			m_revitUtils.setPositioningToNestedFamily(m_familyDoc);

			this.m_shapeImporter = new ShapeImporter(m_context, m_familyDoc);

			return true;
		}

		public bool generateFamily()
		{
			bool success = false;

			Transform transform = Transform.Identity;

			m_familyName = "S_MappedRep_" + m_repMap.getStepLineNumber().ToString();
			using (TransactionGroup transGroup = new TransactionGroup(m_familyDoc))
			{
				transGroup.Start("generate Geoemtry");
				try
				{
					// If geometry generation returns false, the group is neither committed nor
					// explicitly rolled back here.
					IfcShapeRepresentation shapeRep = m_repMap.getMappedRepresentation() as IfcShapeRepresentation;
					if (shapeRep != null)
					{
						if (this.generateRevitGeometry(shapeRep, transform, out m_bBox))
						{
							transGroup.Commit();
							success = true;
						}
					}
					else
						transGroup.RollBack();
				}
				catch (Exception ex)
				{
					transGroup.RollBack();
					throw ex;
				}
			}

			// Failed maps do not keep an open family document.
			if (!success)
			{
				m_familyDoc.Close(false);
				m_familyDoc = null;
			}

			m_shapeImporter = null;

			return success;
		}

		/// <summary>
		/// Only Body and Clearance representations produce geometry, and the result is true once at
		/// least one element is created. Only Body grows bBox: the first element's box seeds it and
		/// each later box is merged through m_revitUtils.Add. For Clearance, bBox stays null.
		/// </summary>
		public bool generateRevitGeometry(IfcShapeRepresentation representation, Transform relativePlacement, out BoundingBoxXYZ bBox)
		{
			bool result = false;
			bBox = null;

			if (representation != null)
			{
				String representationIdentifier = representation.getRepresentationIdentifier().ToString();
				if (representationIdentifier.Equals("Body") || representationIdentifier.Equals("Clearance"))
				{
					Dictionary<Element, ShapeProperties> dic = m_shapeImporter.generateBody(representation, relativePlacement);
					if (dic.Count > 0)
					{
						if (representationIdentifier.Equals("Body"))
						{
							foreach (KeyValuePair<Element, ShapeProperties> entry in dic)
							{
								if (bBox == null)
									bBox = entry.Key.get_BoundingBox(null);
								else
									bBox = m_revitUtils.Add(bBox, entry.Key.get_BoundingBox(null));
							}
						}

						result = true;
					}
				}
			}

			return result;
		}

		/// <summary>
		/// The clone shares the master's family document and bounding box instead of copying them.
		/// A family already in targetDoc under m_familyName is reused, so it is loaded at most once
		/// per document.
		/// </summary>
		public MappedRepresentation cloneMappedRepresentationToLocalDocument(Document targetDoc)
		{
			MappedRepresentation mappedRepresentation = new MappedRepresentation();

			mappedRepresentation.m_familyDoc = this.m_familyDoc;
			mappedRepresentation.m_familyName = this.m_familyName;
			mappedRepresentation.m_context = m_context;
			mappedRepresentation.m_repMap = m_repMap;
			mappedRepresentation.m_bBox = m_bBox;

			mappedRepresentation.m_family = m_revitUtils.getFamily(targetDoc, this.m_familyName);

			if (mappedRepresentation.m_family == null)
			{
				// The loaded family is renamed to m_familyName so that later lookups by name in
				// targetDoc find it.
				mappedRepresentation.m_family = m_familyDoc.LoadFamily(targetDoc);
				using (Transaction trans = new Transaction(targetDoc))
				{
					trans.Start("rename Family");
					try
					{
						mappedRepresentation.m_family.Name = this.m_familyName;
						trans.Commit();
					}
					catch (Exception ex)
					{
						trans.RollBack();
						throw ex;
					}
				}
			}

			return mappedRepresentation;
		}

	}
}
