// Stand-in for Revit's API (not Revit): the kinds of elements the add-in makes and reads
// (families, instances, groups, forms, model text, direct shapes, connectors, ...) and the
// factories that make them. Written from the add-in's calls; geometry is computed from the inputs.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using ArgumentException = Autodesk.Revit.Exceptions.ArgumentException;
using InvalidOperationException = Autodesk.Revit.Exceptions.InvalidOperationException;

namespace Autodesk.Revit.DB
{
	/// <summary>
	/// Imitates the Revit elements the add-in creates or reads, along with the factories that make
	/// them. Most factories check their arguments and call Document.modify before building an
	/// element. Bounding boxes and extrusion solids are worked out from the stored inputs, not from
	/// Revit's geometry engine.
	/// </summary>
	public class Family : Element
	{
		internal Category m_familyCategory;
		// the family document that was loaded (what EditFamily gives back)
		internal Document m_familyDocument;

		internal Family(Document doc, string name) : base(doc, name) { }

		public Category FamilyCategory
		{
			get => m_familyCategory;
			set
			{
				Document.modify();
				if (value == null || value.Parent != null || Category.GetCategory(Document, value.Id) != value)
					throw new ArgumentException("The family category must be a main category of the family's document.");
				m_familyCategory = value;
			}
		}

		public override string Name { get => m_name; set => rename<Family>(value); }

		public ISet<ElementId> GetFamilySymbolIds() =>
			new HashSet<ElementId>(Document.m_elements.Values.OfType<FamilySymbol>().Where(s => s.Family == this).Select(s => s.Id));
	}

	public class FamilySymbol : ElementType
	{
		internal FamilySymbol(Document doc, Family family, string name) : base(doc, name) { Family = family; }

		public Family Family { get; }
		public bool IsActive { get; private set; }
		public override Category Category => Family.FamilyCategory;

		public void Activate()
		{
			Document.modify();
			IsActive = true;
		}
	}

	public class FamilyInstance : Element
	{
		internal FamilyInstance(Document doc, FamilySymbol symbol, Transform placement) : base(doc) { Symbol = symbol; m_placement = placement; }

		public FamilySymbol Symbol { get; }
		public override string Name => Symbol.Name;
		public override Category Category => Symbol.Family.FamilyCategory;
		public Transform GetTransform() => m_placement.copy();

		// the family's content under the instance's transform
		internal override BoundingBoxXYZ boundingBox() =>
			BoundingBoxXYZ.of(Symbol.Family.m_familyDocument.m_elements.Values.Select(e => e.boundingBox()).Where(b => b != null)
				.SelectMany(b => b.corners()).Select(m_placement.OfPoint));
	}

	public class GroupType : ElementType
	{
		internal GroupType(Document doc, string name) : base(doc, name) { m_category = doc.category(BuiltInCategory.OST_IOSModelGroups); }

		public override string Name { get => m_name; set => rename<GroupType>(value); }
	}

	public class Group : Element
	{
		readonly List<ElementId> m_members;

		internal Group(Document doc, GroupType type, IEnumerable<ElementId> members) : base(doc)
		{
			GroupType = type;
			m_members = members.ToList();
			m_category = doc.category(BuiltInCategory.OST_IOSModelGroups);
		}

		public GroupType GroupType { get; }
		public override string Name => GroupType.Name;
		public ICollection<ElementId> GetMemberIds() => m_members.ToList();

		internal override BoundingBoxXYZ boundingBox() =>
			BoundingBoxXYZ.of(m_members.Select(id => Document.GetElement(id)?.boundingBox()).Where(b => b != null).SelectMany(b => b.corners()));
	}

	// ---- forms in family documents ----

	public abstract class CombinableElement : Element
	{
		Category m_subcategory;
		internal CombinableElement(Document doc) : base(doc) { }

		public override Category Category => Document.OwnerFamily?.FamilyCategory;

		public Category Subcategory
		{
			get => m_subcategory;
			set
			{
				Document.modify();
				if (value != null && value.Parent != Category) throw new ArgumentException($"{value.Name} is not a subcategory of the family's category.");
				m_subcategory = value;
			}
		}
	}

	public abstract class GenericForm : CombinableElement
	{
		internal readonly List<List<Curve>> m_profile;

		internal GenericForm(Document doc, CurveArrArray profile, SketchPlane sketchPlane) : base(doc)
		{
			m_profile = profile.Select(loop => loop.ToList()).ToList();
			Sketch = new Sketch(doc, sketchPlane);
		}

		public Sketch Sketch { get; }
		internal Plane plane => Sketch.SketchPlane.GetPlane();

		// the profile must be closed loops in the sketch plane
		internal static void validate(CurveArrArray profile, SketchPlane sketchPlane)
		{
			if (profile == null || sketchPlane == null || profile.Size == 0 || profile.Any(l => l.IsEmpty))
				throw new ArgumentException("The profile or the sketch plane is missing.");
			Plane plane = sketchPlane.GetPlane();
			foreach (CurveArray loop in profile)
				for (int i = 0; i < loop.Size; i++)
				{
					if (!loop[i].IsBound || !loop[i].GetEndPoint(1).IsAlmostEqualTo(loop[(i + 1) % loop.Size].GetEndPoint(0), 1e-6))
						throw new ArgumentException("The profile is not made of closed loops.");
					if (loop[i].tessellate().Any(p => plane.distanceTo(p) > 1e-6)) throw new ArgumentException("The profile is not in the sketch plane.");
				}
		}
	}

	public class Extrusion : GenericForm
	{
		double m_start, m_end;

		internal Extrusion(Document doc, CurveArrArray profile, SketchPlane sketchPlane, double end) : base(doc, profile, sketchPlane) { m_end = end; }

		public double StartOffset { get => m_start; set { Document.modify(); m_start = value; } }

		public double EndOffset { get => m_end; set { Document.modify(); m_end = value; } }

		internal override BoundingBoxXYZ boundingBox()
		{
			XYZ n = plane.Normal;
			return BoundingBoxXYZ.of(m_profile.SelectMany(l => l).SelectMany(c => c.extremes()).SelectMany(p => new[] { p + n * m_start, p + n * m_end }));
		}

		// one solid: the two end caps and a planar side face for each straight profile edge, normals pointing out
		internal override IEnumerable<GeometryObject> geometry()
		{
			Plane pl = plane;
			XYZ n = pl.Normal;
			double lo = Math.Min(m_start, m_end), hi = Math.Max(m_start, m_end);
			var polygons = m_profile.Select(l => l.SelectMany(c => c.tessellate().Skip(1)).ToList()).ToList();
			var areas = polygons.Select(p => shoelace(pl, p)).ToList();
			var holes = polygons.Select((p, i) => polygons.Where((o, j) => j != i && inside(pl, p[0], o)).Count() % 2 == 1).ToList();
			int outer = Enumerable.Range(0, polygons.Count).OrderBy(i => holes[i]).ThenByDescending(i => Math.Abs(areas[i][0])).First();
			XYZ center = Math.Abs(areas[outer][0]) > 1e-12 ? pl.Origin + pl.XVec * areas[outer][1] + pl.YVec * areas[outer][2]
				: polygons[outer].Aggregate(XYZ.Zero, (a, p) => a + p) / polygons[outer].Count;

			var faces = new List<Face> { new PlanarFace(center + n * hi, n, pl.XVec), new PlanarFace(center + n * lo, -n, pl.XVec) };
			for (int i = 0; i < polygons.Count; i++)
			{
				double side = (areas[i][0] > 0) != holes[i] ? 1 : -1;
				foreach (Line line in m_profile[i].OfType<Line>())
				{
					XYZ p0 = line.GetEndPoint(0), p1 = line.GetEndPoint(1), d = (p1 - p0).Normalize();
					faces.Add(new PlanarFace((p0 + p1) / 2 + n * ((lo + hi) / 2), d.CrossProduct(n) * side, d));
				}
			}
			var solid = new Solid(faces);
			solid.m_points.AddRange(polygons.SelectMany(p => p).SelectMany(p => new[] { p + n * lo, p + n * hi }));
			return new[] { solid };
		}

		// signed area (counterclockwise around the normal is positive) and centroid, in plane coordinates
		static double[] shoelace(Plane pl, List<XYZ> poly)
		{
			double a = 0, cx = 0, cy = 0;
			for (int i = 0; i < poly.Count; i++)
			{
				double x0 = pl.u(poly[i]), y0 = pl.v(poly[i]), x1 = pl.u(poly[(i + 1) % poly.Count]), y1 = pl.v(poly[(i + 1) % poly.Count]);
				double cross = x0 * y1 - x1 * y0;
				a += cross; cx += (x0 + x1) * cross; cy += (y0 + y1) * cross;
			}
			return a == 0 ? new double[] { 0, 0, 0 } : new[] { a / 2, cx / (3 * a), cy / (3 * a) };
		}

		static bool inside(Plane pl, XYZ p, List<XYZ> poly)
		{
			double x = pl.u(p), y = pl.v(p);
			bool c = false;
			for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
			{
				double xi = pl.u(poly[i]), yi = pl.v(poly[i]), xj = pl.u(poly[j]), yj = pl.v(poly[j]);
				if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi)
					c = !c;
			}
			return c;
		}
	}

	public class Revolution : GenericForm
	{
		readonly Line m_axis;
		readonly double m_start, m_end;

		internal Revolution(Document doc, CurveArrArray profile, SketchPlane sketchPlane, Line axis, double start, double end)
			: base(doc, profile, sketchPlane) { m_axis = axis; m_start = start; m_end = end; }

		// every profile point turned around the axis from the start to the end angle
		internal override BoundingBoxXYZ boundingBox()
		{
			XYZ o = m_axis.Origin, a = m_axis.Direction;
			var pts = new List<XYZ>();
			foreach (XYZ p in m_profile.SelectMany(l => l).SelectMany(c => c is Line ? c.tessellate() : c.tessellate().Concat(c.extremes())))
			{
				XYZ center = o + a * (p - o).DotProduct(a), u = p - center;
				if (u.GetLength() < XYZ.Tolerance)
					pts.Add(p);
				else
					Curve.arcPoints(pts, center, u, a.CrossProduct(u), m_start, m_end);
			}
			return BoundingBoxXYZ.of(pts);
		}
	}

	public class Sketch : Element
	{
		internal Sketch(Document doc, SketchPlane sketchPlane) : base(doc) { SketchPlane = sketchPlane; }
		public SketchPlane SketchPlane { get; }
	}

	public class SketchPlane : Element
	{
		readonly Plane m_plane;
		SketchPlane(Document doc, Plane plane) : base(doc) { m_plane = plane; }
		public Plane GetPlane() => m_plane;

		public static SketchPlane Create(Document document, Plane plane)
		{
			document.modify();
			return new SketchPlane(document, plane ?? throw new ArgumentException("No plane."));
		}
	}

	public enum HorizontalAlign { Left, Center, Right }

	public class ModelTextType : ElementType
	{
		// text height of the type
		internal readonly double m_size = 10 / 304.8;
		internal ModelTextType(Document doc, string name) : base(doc, name) { }
	}

	public class ModelText : CombinableElement
	{
		readonly ModelTextType m_type;
		readonly double m_depth;
		string m_text;
		HorizontalAlign m_alignment;

		// placement: origin at the text's insertion point, axes those of its sketch plane
		internal ModelText(Document doc, string text, ModelTextType type, Transform placement, HorizontalAlign alignment, double depth) : base(doc)
		{
			m_text = text; m_type = type; m_placement = placement; m_alignment = alignment; m_depth = depth;
		}

		public string Text
		{
			get => m_text;
			set
			{
				Document.modify();
				m_text = string.IsNullOrWhiteSpace(value) ? throw new ArgumentException("The text is empty.") : value;
			}
		}

		public HorizontalAlign HorizontalAlignment { get => m_alignment; set { Document.modify(); m_alignment = value; } }

		// the text runs along the plane's x axis from the insertion point, its lines stack along y
		internal override BoundingBoxXYZ boundingBox()
		{
			string[] lines = m_text.Split('\n');
			double h = m_type.m_size, width = 0.6 * h * lines.Max(l => l.Length), height = h * lines.Length;
			var local = new BoundingBoxXYZ { Min = new XYZ(0, 0, Math.Min(0, m_depth)), Max = new XYZ(width, height, Math.Max(0, m_depth)) };
			return BoundingBoxXYZ.of(local.corners().Select(m_placement.OfPoint));
		}
	}

	public enum DirectShapeTargetViewType { Default, Plan }

	public class DirectShape : Element
	{
		List<GeometryObject> m_shape = new List<GeometryObject>();

		DirectShape(Document doc, Category category) : base(doc) { m_category = category; }

		public string ApplicationId { get; set; }
		public string ApplicationDataId { get; set; }

		public static DirectShape CreateElement(Document document, ElementId categoryId)
		{
			document.modify();
			Category category = Category.GetCategory(document, categoryId);
			if (category == null || category.Parent != null) throw new ArgumentException($"{categoryId} is not a main category.");
			return new DirectShape(document, category);
		}

		public void SetShape(IList<GeometryObject> shape) => SetShape(shape, DirectShapeTargetViewType.Default);

		public void SetShape(IList<GeometryObject> shape, DirectShapeTargetViewType targetViewType)
		{
			Document.modify();
			m_shape = shape.Where(g => g != null).ToList();
		}

		internal override BoundingBoxXYZ boundingBox() => BoundingBoxXYZ.of(m_shape.SelectMany(g => g.m_points));
		internal override IEnumerable<GeometryObject> geometry() => m_shape;
	}

	public class ReferencePlane : Element
	{
		internal readonly Plane m_plane;
		internal ReferencePlane(Document doc, Plane plane) : base(doc, "Reference Plane") { m_plane = plane; }
		public Reference GetReference() => new Reference(this);
	}

	public class ModelCurve : Element
	{
		internal ModelCurve(Document doc) : base(doc) { }
	}

	public class View : Element { internal View(Document doc) : base(doc) { } }
	public class Wall : Element { internal Wall(Document doc) : base(doc) { } }
	public class Floor : Element { internal Floor(Document doc) : base(doc) { } }
	public class Ceiling : Element { internal Ceiling(Document doc) : base(doc) { } }

	// ---- connectors ----

	public enum Domain { DomainHvac, DomainElectrical }
	public enum ConnectorProfileType { Rectangular }

	public class ConnectorElement : Element
	{
		// coordinate system at the face's centre, z pointing out of the face
		ConnectorElement(Document doc, Domain domain, Reference face) : base(doc)
		{
			Domain = domain;
			PlanarFace f = face.m_face;
			m_placement = new Transform(f.XVector, f.YVector, f.FaceNormal, f.Origin);
			addParameter(InternalDefinition.of(BuiltInParameter.RBS_CONNECTOR_DESCRIPTION), "");
		}

		public Domain Domain { get; }
		public Transform CoordinateSystem => m_placement.copy();

		/// <summary>
		/// electricalSystemType is ignored here, while Revit gives the new connector that system
		/// type.
		/// </summary>
		public static ConnectorElement CreateElectricalConnector(Document familyDocument, ElectricalSystemType electricalSystemType, Reference planarFace)
		{
			var c = new ConnectorElement(familyDocument, Domain.DomainElectrical, check(familyDocument, planarFace));
			c.addParameter(InternalDefinition.of(BuiltInParameter.RBS_ELEC_CIRCUIT_NUMBER), "");
			c.addParameter(InternalDefinition.of(BuiltInParameter.RBS_ELEC_NUMBER_OF_POLES), 1);
			c.addParameter(InternalDefinition.of(BuiltInParameter.RBS_ELEC_CIRCUIT_PHASE), 0);
			c.addParameter(InternalDefinition.of(BuiltInParameter.RBS_ELEC_VOLTAGE), 0.0);
			c.addParameter(InternalDefinition.of(BuiltInParameter.RBE_ELEC_APPARENT_LOAD), 0.0);
			return c;
		}

		/// <summary>
		/// ductSystemType and profileShape are ignored here, while Revit gives the connector that
		/// system classification and shape.
		/// </summary>
		public static ConnectorElement CreateDuctConnector(Document familyDocument, DuctSystemType ductSystemType, ConnectorProfileType profileShape, Reference planarFace) =>
			new ConnectorElement(familyDocument, Domain.DomainHvac, check(familyDocument, planarFace));

		static Reference check(Document doc, Reference face)
		{
			doc.modify();
			if (!doc.IsFamilyDocument) throw new InvalidOperationException("Connectors can only be made in a family document.");
			if (face?.m_face == null || doc.GetElement(face.ElementId) != face.m_element)
				throw new ArgumentException("The reference is not a planar face of an element of this document.");
			return face;
		}
	}
}

namespace Autodesk.Revit.DB.Structure
{
	public enum StructuralType { NonStructural }
}

namespace Autodesk.Revit.DB.Electrical
{
	public enum ElectricalSystemType { PowerBalanced }
}

namespace Autodesk.Revit.DB.Mechanical
{
	public enum DuctSystemType { ReturnAir }
}

namespace Autodesk.Revit.Creation
{
	using Autodesk.Revit.DB;
	using Autodesk.Revit.DB.Structure;
	using DB = Autodesk.Revit.DB;

	public class ItemFactoryBase
	{
		internal readonly DB.Document m_document;
		internal ItemFactoryBase(DB.Document document) { m_document = document; }

		/// <summary>
		/// structuralType is ignored here, while Revit uses it to decide whether the new instance
		/// is structural.
		/// </summary>
		public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType) =>
			place(symbol, Transform.translation(location));

		internal FamilyInstance place(FamilySymbol symbol, Transform placement)
		{
			m_document.modify();
			if (symbol == null || symbol.Document != m_document) throw new ArgumentException("The symbol is not in this document.");
			if (!symbol.IsActive) throw new ArgumentException($"The symbol {symbol.Name} is not active.");
			return new FamilyInstance(m_document, symbol, placement);
		}

		/// <summary>
		/// The curve and sketch plane are ignored and no geometry is stored here, while Revit's
		/// model curve carries the given curve and the call throws when the curve does not lie in
		/// the sketch plane.
		/// </summary>
		public ModelCurve NewModelCurve(Curve geometryCurve, SketchPlane sketchPlane)
		{
			m_document.modify();
			return new ModelCurve(m_document);
		}
	}

	public class Document : ItemFactoryBase
	{
		internal Document(DB.Document document) : base(document) { }

		public Group NewGroup(ICollection<ElementId> elementIds)
		{
			m_document.modify();
			if (elementIds == null || elementIds.Count == 0 || elementIds.Any(id => m_document.GetElement(id) == null))
				throw new ArgumentException("The group needs elements of this document.");
			int n = 1;
			while (m_document.m_elements.Values.OfType<GroupType>().Any(t => t.Name == "Group " + n))
				n++;
			return new Group(m_document, new GroupType(m_document, "Group " + n), elementIds);
		}
	}

	public class FamilyItemFactory : ItemFactoryBase
	{
		internal FamilyItemFactory(DB.Document document) : base(document) { }

		/// <summary>
		/// isSolid is ignored here, so a solid is always made, while Revit makes a void form when
		/// it is false.
		/// </summary>
		public Extrusion NewExtrusion(bool isSolid, CurveArrArray profile, SketchPlane sketchPlane, double end)
		{
			m_document.modify();
			GenericForm.validate(profile, sketchPlane);
			if (Math.Abs(end) < XYZ.Tolerance) throw new ArgumentException("The extrusion has no depth.");
			return new Extrusion(m_document, profile, sketchPlane, end);
		}

		/// <summary>
		/// isSolid is ignored here, as in NewExtrusion, while Revit makes a void revolution when it
		/// is false.
		/// </summary>
		public Revolution NewRevolution(bool isSolid, CurveArrArray profile, SketchPlane sketchPlane, Line axis, double startAngle, double endAngle)
		{
			m_document.modify();
			GenericForm.validate(profile, sketchPlane);
			if (axis == null || endAngle <= startAngle) throw new ArgumentException("The axis is missing or the end angle is not greater than the start angle.");
			return new Revolution(m_document, profile, sketchPlane, axis, startAngle, endAngle);
		}

		// the position is taken relative to the sketch plane's origin
		public ModelText NewModelText(string text, ModelTextType modelTextType, SketchPlane sketchPlane, XYZ position, HorizontalAlign horizontalAlign, double depth)
		{
			m_document.modify();
			if (string.IsNullOrWhiteSpace(text) || modelTextType == null || sketchPlane == null || position == null)
				throw new ArgumentException("The text, its type, sketch plane or position is missing.");
			Plane pl = sketchPlane.GetPlane();
			return new ModelText(m_document, text, modelTextType, new Transform(pl.XVec, pl.YVec, pl.Normal, pl.Origin + position), horizontalAlign, depth);
		}

		// placed on a planar face or reference plane: z is its normal, x the reference direction laid into it
		public FamilyInstance NewFamilyInstance(Reference reference, XYZ location, XYZ referenceDirection, FamilySymbol symbol)
		{
			XYZ z = reference?.m_face?.FaceNormal ?? (reference?.m_element as ReferencePlane)?.m_plane.Normal
				?? throw new ArgumentException("The reference is not planar.");
			XYZ x = (referenceDirection - z * referenceDirection.DotProduct(z)).Normalize();
			if (x.GetLength() == 0) throw new ArgumentException("The reference direction is perpendicular to the plane.");
			return place(symbol, new Transform(x, z.CrossProduct(x), z, location));
		}

		// the plane through the line from bubbleEnd to freeEnd, its normal cutVec x that line
		public ReferencePlane NewReferencePlane(XYZ bubbleEnd, XYZ freeEnd, XYZ cutVec, View pView)
		{
			m_document.modify();
			XYZ dir = freeEnd - bubbleEnd, normal = cutVec.CrossProduct(dir);
			if (dir.GetLength() < XYZ.Tolerance || normal.GetLength() < XYZ.Tolerance)
				throw new ArgumentException("The ends coincide or the cut vector is parallel to the plane's line.");
			return new ReferencePlane(m_document, Plane.CreateByOriginAndBasis(bubbleEnd, dir, normal.CrossProduct(dir)));
		}
	}

	public class Application
	{
		internal Application() { }
		public InstanceBinding NewInstanceBinding(CategorySet categories) => new InstanceBinding(categories);
		public TypeBinding NewTypeBinding(CategorySet categories) => new TypeBinding(categories);
		public Options NewGeometryOptions() => new Options();
	}
}
