// Stand-in for Revit's API (not Revit): the geometry values (points, transforms, planes, curves,
// bounding boxes) and the geometry objects (solids, faces, tessellated shapes) the add-in uses.
// Written from the add-in's calls; all math is computed from the inputs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ArgumentException = Autodesk.Revit.Exceptions.ArgumentException;
using InvalidOperationException = Autodesk.Revit.Exceptions.InvalidOperationException;

namespace Autodesk.Revit.DB
{
	public class XYZ
	{
		internal const double Tolerance = 1e-9;

		public XYZ() : this(0, 0, 0) { }
		public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

		public double X { get; }
		public double Y { get; }
		public double Z { get; }
		internal double this[int i] => i == 0 ? X : i == 1 ? Y : Z;

		public static XYZ Zero => new XYZ(0, 0, 0);
		public static XYZ BasisX => new XYZ(1, 0, 0);
		public static XYZ BasisY => new XYZ(0, 1, 0);
		public static XYZ BasisZ => new XYZ(0, 0, 1);

		public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
		public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
		public static XYZ operator -(XYZ a) => new XYZ(-a.X, -a.Y, -a.Z);
		public static XYZ operator *(XYZ a, double d) => new XYZ(a.X * d, a.Y * d, a.Z * d);
		public static XYZ operator *(double d, XYZ a) => a * d;
		public static XYZ operator /(XYZ a, double d) => new XYZ(a.X / d, a.Y / d, a.Z / d);

		public double DotProduct(XYZ v) => X * v.X + Y * v.Y + Z * v.Z;
		public XYZ CrossProduct(XYZ v) => new XYZ(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
		public double GetLength() => Math.Sqrt(DotProduct(this));
		public double DistanceTo(XYZ p) => (this - p).GetLength();
		public XYZ Negate() => -this;
		public XYZ Multiply(double value) => this * value;

		public XYZ Normalize()
		{
			double l = GetLength();
			return l == 0 ? Zero : this / l;
		}

		public double AngleTo(XYZ v) => Math.Atan2(CrossProduct(v).GetLength(), DotProduct(v));

		// angle from this vector to `right`, counterclockwise around `normal`, in [0, 2pi)
		public double AngleOnPlaneTo(XYZ right, XYZ normal)
		{
			XYZ n = normal.Normalize();
			XYZ a = this - n * DotProduct(n), b = right - n * right.DotProduct(n);
			double angle = Math.Atan2(n.DotProduct(a.CrossProduct(b)), a.DotProduct(b));
			return angle < 0 ? angle + 2 * Math.PI : angle;
		}

		public bool IsAlmostEqualTo(XYZ v) => IsAlmostEqualTo(v, Tolerance);
		public bool IsAlmostEqualTo(XYZ v, double tolerance) => DistanceTo(v) <= tolerance;

		public override string ToString() => $"({X:0.######}, {Y:0.######}, {Z:0.######})";
	}

	public class UV
	{
		public UV(double u, double v) { U = u; V = v; }
		public double U { get; }
		public double V { get; }
	}

	public class Transform
	{
		internal Transform(XYZ x, XYZ y, XYZ z, XYZ origin) { BasisX = x; BasisY = y; BasisZ = z; Origin = origin; }

		public static Transform Identity => new Transform(XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ, XYZ.Zero);
		public XYZ BasisX { get; set; }
		public XYZ BasisY { get; set; }
		public XYZ BasisZ { get; set; }
		public XYZ Origin { get; set; }
		public double Scale => BasisX.GetLength();

		public Transform Inverse
		{
			get
			{
				double det = BasisX.CrossProduct(BasisY).DotProduct(BasisZ);
				if (Math.Abs(det) < 1e-15) throw new InvalidOperationException("The transform is not invertible.");
				// rows of the inverse matrix
				XYZ r0 = BasisY.CrossProduct(BasisZ) / det, r1 = BasisZ.CrossProduct(BasisX) / det, r2 = BasisX.CrossProduct(BasisY) / det;
				return new Transform(new XYZ(r0.X, r1.X, r2.X), new XYZ(r0.Y, r1.Y, r2.Y), new XYZ(r0.Z, r1.Z, r2.Z),
					-new XYZ(r0.DotProduct(Origin), r1.DotProduct(Origin), r2.DotProduct(Origin)));
			}
		}

		public Transform Multiply(Transform right) =>
			new Transform(OfVector(right.BasisX), OfVector(right.BasisY), OfVector(right.BasisZ), OfPoint(right.Origin));
		public static Transform operator *(Transform left, Transform right) => left.Multiply(right);
		public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
		public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;

		internal Transform copy() => new Transform(BasisX, BasisY, BasisZ, Origin);
		internal static Transform translation(XYZ v) => new Transform(XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ, v);

		// rotation by `angle` around the axis through `point` along `axis` (right hand rule)
		internal static Transform rotation(XYZ point, XYZ axis, double angle)
		{
			XYZ a = axis.Normalize();
			double c = Math.Cos(angle), s = Math.Sin(angle);
			Func<XYZ, XYZ> rot = v => v * c + a.CrossProduct(v) * s + a * (a.DotProduct(v) * (1 - c));
			return new Transform(rot(XYZ.BasisX), rot(XYZ.BasisY), rot(XYZ.BasisZ), point - rot(point));
		}
	}

	public class Plane
	{
		Plane(XYZ origin, XYZ x, XYZ y) { Origin = origin; XVec = x; YVec = y; Normal = x.CrossProduct(y); }

		public XYZ Origin { get; }
		public XYZ XVec { get; }
		public XYZ YVec { get; }
		public XYZ Normal { get; }

		public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
		{
			XYZ n = normal.Normalize();
			if (n.GetLength() == 0) throw new ArgumentException("The normal is a zero vector.");
			XYZ x = Math.Abs(n.Z) > 1 - 1e-9 ? XYZ.BasisX : XYZ.BasisZ.CrossProduct(n).Normalize();
			x = (x - n * x.DotProduct(n)).Normalize();
			return new Plane(origin, x, n.CrossProduct(x));
		}

		public static Plane CreateByOriginAndBasis(XYZ origin, XYZ basisX, XYZ basisY)
		{
			XYZ x = basisX.Normalize(), n = basisX.CrossProduct(basisY).Normalize();
			if (n.GetLength() == 0) throw new ArgumentException("The basis vectors are parallel.");
			return new Plane(origin, x, n.CrossProduct(x));
		}

		internal double distanceTo(XYZ p) => Math.Abs((p - Origin).DotProduct(Normal));
		internal double u(XYZ p) => (p - Origin).DotProduct(XVec);
		internal double v(XYZ p) => (p - Origin).DotProduct(YVec);
	}

	public abstract class Curve
	{
		public bool IsBound { get; protected set; } = true;
		public abstract XYZ GetEndPoint(int index);
		public abstract Curve CreateReversed();
		// points along the curve, from its start to its end
		internal abstract List<XYZ> tessellate();
		// points whose bounding box is the curve's
		internal abstract IEnumerable<XYZ> extremes();

		protected XYZ end(int index, XYZ end0, XYZ end1) =>
			!IsBound ? throw new InvalidOperationException("The curve is unbound.")
			: index == 0 ? end0 : index == 1 ? end1 : throw new ArgumentException("The end point index must be 0 or 1.");

		// adds the points of the circular arc center + u cos t + v sin t, t in [t0, t1] that bound it
		internal static void arcPoints(List<XYZ> pts, XYZ center, XYZ u, XYZ v, double t0, double t1)
		{
			Func<double, XYZ> at = t => center + u * Math.Cos(t) + v * Math.Sin(t);
			pts.Add(at(t0));
			pts.Add(at(t1));
			for (int k = 0; k < 3; k++)
			{
				double th = Math.Atan2(v[k], u[k]);
				for (int m = 0; m < 2; m++)
				{
					double t = t0 + mod2pi(th + m * Math.PI - t0);
					if (t <= t1)
						pts.Add(at(t));
				}
			}
		}

		internal static double mod2pi(double a) => (a % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
	}

	public class Line : Curve
	{
		XYZ m_end0, m_end1;

		Line(XYZ origin, XYZ direction) { Origin = origin; Direction = direction; }

		public XYZ Origin { get; }
		public XYZ Direction { get; }

		public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
		{
			XYZ d = endpoint2 - endpoint1;
			if (d.GetLength() < XYZ.Tolerance) throw new ArgumentException("The end points are too close to each other.");
			return new Line(endpoint1, d.Normalize()) { m_end0 = endpoint1, m_end1 = endpoint2 };
		}

		public static Line CreateUnbound(XYZ origin, XYZ direction)
		{
			if (direction.GetLength() < XYZ.Tolerance) throw new ArgumentException("The direction is a zero vector.");
			return new Line(origin, direction.Normalize()) { IsBound = false };
		}

		public override XYZ GetEndPoint(int index) => end(index, m_end0, m_end1);

		public override Curve CreateReversed() => IsBound ? CreateBound(m_end1, m_end0) : CreateUnbound(Origin, -Direction);
		internal override List<XYZ> tessellate() => new List<XYZ> { m_end0, m_end1 };
		internal override IEnumerable<XYZ> extremes() => tessellate();
	}

	public class Arc : Curve
	{
		double m_t0, m_t1;
		XYZ m_end0, m_end1;

		Arc(XYZ center, double radius, XYZ x, XYZ y, double t0, double t1, XYZ end0 = null, XYZ end1 = null)
		{
			if (radius <= XYZ.Tolerance) throw new ArgumentException("The radius must be positive.");
			if (t1 <= t0) throw new ArgumentException("The end angle must be greater than the start angle.");
			Center = center; Radius = radius; XDirection = x; YDirection = y; m_t0 = t0; m_t1 = t1;
			m_end0 = end0 ?? at(t0);
			m_end1 = end1 ?? at(t1);
		}

		readonly XYZ Center, XDirection, YDirection;
		readonly double Radius;

		XYZ at(double t) => Center + XDirection * (Radius * Math.Cos(t)) + YDirection * (Radius * Math.Sin(t));

		// the arc from end0 through pointOnArc to end1
		public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
		{
			XYZ u = pointOnArc - end0, w = end1 - end0, n = u.CrossProduct(w);
			if (n.GetLength() < XYZ.Tolerance * Math.Max(1, u.GetLength() * w.GetLength())) throw new ArgumentException("The three points are on one line.");
			XYZ center = end0 + (w * u.DotProduct(u) - u * w.DotProduct(w)).CrossProduct(n) / (2 * n.DotProduct(n));
			XYZ normal = (pointOnArc - end0).CrossProduct(end1 - pointOnArc).Normalize();
			double r = end0.DistanceTo(center);
			XYZ x = (end0 - center).Normalize(), y = normal.CrossProduct(x);
			double t1 = Math.Atan2((end1 - center).DotProduct(y), (end1 - center).DotProduct(x));
			if (t1 <= 0)
				t1 += 2 * Math.PI;
			return new Arc(center, r, x, y, 0, t1, end0, end1);
		}

		public static Arc Create(Plane plane, double radius, double startAngle, double endAngle) =>
			new Arc(plane.Origin, radius, plane.XVec, plane.YVec, startAngle, endAngle);

		public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis) =>
			new Arc(center, radius, xAxis.Normalize(), yAxis.Normalize(), startAngle, endAngle);

		public override XYZ GetEndPoint(int index) => end(index, m_end0, m_end1);

		public override Curve CreateReversed() => new Arc(Center, Radius, XDirection, -YDirection, -m_t1, -m_t0, m_end1, m_end0);

		internal override List<XYZ> tessellate()
		{
			int n = Math.Max(4, (int)Math.Ceiling((m_t1 - m_t0) / (Math.PI / 16)));
			var pts = new List<XYZ> { m_end0 };
			for (int i = 1; i < n; i++)
				pts.Add(at(m_t0 + (m_t1 - m_t0) * i / n));
			pts.Add(m_end1);
			return pts;
		}

		internal override IEnumerable<XYZ> extremes()
		{
			var pts = new List<XYZ>();
			arcPoints(pts, Center, XDirection * Radius, YDirection * Radius, m_t0, m_t1);
			return pts;
		}
	}

	public class CurveArray : IEnumerable<Curve>
	{
		internal readonly List<Curve> m_curves = new List<Curve>();
		public void Append(Curve curve) => m_curves.Add(curve);
		public bool IsEmpty => m_curves.Count == 0;
		public int Size => m_curves.Count;
		public Curve this[int index] => m_curves[index];
		public IEnumerator<Curve> GetEnumerator() => m_curves.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public class CurveArrArray : IEnumerable<CurveArray>
	{
		internal readonly List<CurveArray> m_loops = new List<CurveArray>();
		public void Append(CurveArray curves) => m_loops.Add(curves);
		public int Size => m_loops.Count;
		public IEnumerator<CurveArray> GetEnumerator() => m_loops.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public class BoundingBoxXYZ
	{
		public BoundingBoxXYZ() { Min = XYZ.Zero; Max = XYZ.Zero; }
		public XYZ Min { get; set; }
		public XYZ Max { get; set; }

		internal static BoundingBoxXYZ of(IEnumerable<XYZ> points)
		{
			var pts = points.ToList();
			if (pts.Count == 0)
				return null;
			return new BoundingBoxXYZ
			{
				Min = new XYZ(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z)),
				Max = new XYZ(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z))
			};
		}

		internal IEnumerable<XYZ> corners()
		{
			for (int i = 0; i < 8; i++)
				yield return new XYZ((i & 1) == 0 ? Min.X : Max.X, (i & 2) == 0 ? Min.Y : Max.Y, (i & 4) == 0 ? Min.Z : Max.Z);
		}
	}

	public class Color
	{
		public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
		public byte Red { get; }
		public byte Green { get; }
		public byte Blue { get; }
	}

	// ---- geometry objects ----

	public abstract class GeometryObject
	{
		// the vertices that bound the object
		internal List<XYZ> m_points = new List<XYZ>();
	}

	public class GeometryElement : IEnumerable<GeometryObject>
	{
		internal readonly List<GeometryObject> m_objects;
		internal GeometryElement(IEnumerable<GeometryObject> objects) { m_objects = objects.ToList(); }
		public IEnumerator<GeometryObject> GetEnumerator() => m_objects.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public class Options
	{
		public bool ComputeReferences { get; set; }
	}

	public class Solid : GeometryObject
	{
		internal Solid(IEnumerable<Face> faces) { Faces = new FaceArray(faces); }
		public FaceArray Faces { get; }
	}

	public class Mesh : GeometryObject
	{
		internal Mesh(IEnumerable<XYZ> vertices) { m_points.AddRange(vertices); }
	}

	public class FaceArray : IEnumerable<Face>
	{
		readonly List<Face> m_faces;
		internal FaceArray(IEnumerable<Face> faces) { m_faces = faces.ToList(); }
		public int Size => m_faces.Count;
		public IEnumerator<Face> GetEnumerator() => m_faces.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public abstract class Face
	{
		public Reference Reference { get; internal set; }
		public abstract XYZ ComputeNormal(UV point);
	}

	public class PlanarFace : Face
	{
		// origin: the face's centre; normal pointing out of the solid; xVector x yVector = normal
		internal PlanarFace(XYZ origin, XYZ normal, XYZ xVector)
		{
			Origin = origin; FaceNormal = normal.Normalize(); XVector = xVector.Normalize();
			YVector = FaceNormal.CrossProduct(XVector);
		}

		public XYZ Origin { get; }
		public XYZ FaceNormal { get; }
		public XYZ XVector { get; }
		public XYZ YVector { get; }
		public override XYZ ComputeNormal(UV point) => FaceNormal;
	}

	// a reference to an element, or to one of its faces, or to the plane of a reference plane
	public class Reference
	{
		internal Reference(Element element, PlanarFace face = null) { m_element = element; m_face = face; }
		internal readonly Element m_element;
		internal readonly PlanarFace m_face;
		public ElementId ElementId => m_element.Id;
	}

	// ---- tessellated shapes (direct shapes) ----

	public enum TessellatedShapeBuilderTarget { AnyGeometry, Solid, Mesh }
	public enum TessellatedShapeBuilderFallback { Mesh, Abort }
	public enum TessellatedShapeBuilderOutcome { Nothing, Mesh, Solid }

	public class TessellatedFace
	{
		internal readonly List<XYZ> m_loop;
		/// <summary>
		/// materialId is ignored here, so the face carries no material; Revit assigns the given
		/// material to the face.
		/// </summary>
		public TessellatedFace(IList<XYZ> outerLoopVertices, ElementId materialId) { m_loop = outerLoopVertices.ToList(); }
	}

	public class TessellatedShapeBuilder
	{
		readonly List<List<TessellatedFace>> m_sets = new List<List<TessellatedFace>>();
		List<TessellatedFace> m_open;
		TessellatedShapeBuilderResult m_result;

		public TessellatedShapeBuilderTarget Target { get; set; } = TessellatedShapeBuilderTarget.AnyGeometry;
		public TessellatedShapeBuilderFallback Fallback { get; set; } = TessellatedShapeBuilderFallback.Mesh;

		/// <summary>
		/// isSolid is ignored in this stub, and Build decides solid or mesh from the closed-edge
		/// check alone. In Revit the flag states whether the face set is meant to bound a solid.
		/// </summary>
		public void OpenConnectedFaceSet(bool isSolid)
		{
			if (m_open != null) throw new InvalidOperationException("A face set is already open.");
			m_open = new List<TessellatedFace>();
		}

		public bool DoesFaceHaveEnoughLoopsAndVertices(TessellatedFace face) =>
			distinct(face.m_loop).Count >= 3;

		public void AddFace(TessellatedFace face)
		{
			if (m_open == null) throw new InvalidOperationException("No face set is open.");
			m_open.Add(face);
		}

		public void CloseConnectedFaceSet()
		{
			if (m_open == null) throw new InvalidOperationException("No face set is open.");
			m_sets.Add(m_open);
			m_open = null;
		}

		public void Build()
		{
			var objects = new List<GeometryObject>();
			bool meshes = false;
			foreach (var set in m_sets)
			{
				var loops = set.Select(f => distinct(f.m_loop)).Where(l => l.Count >= 3).ToList();
				if (loops.Count == 0)
					continue;
				if (isClosed(loops) && Target != TessellatedShapeBuilderTarget.Mesh)
				{
					var solid = new Solid(loops.Select(face));
					solid.m_points.AddRange(loops.SelectMany(l => l));
					objects.Add(solid);
				}
				else if (Target != TessellatedShapeBuilderTarget.Solid || Fallback == TessellatedShapeBuilderFallback.Mesh)
				{
					objects.Add(new Mesh(loops.SelectMany(l => l)));
					meshes = true;
				}
			}
			m_result = new TessellatedShapeBuilderResult(objects.Count == 0 ? TessellatedShapeBuilderOutcome.Nothing
				: meshes ? TessellatedShapeBuilderOutcome.Mesh : TessellatedShapeBuilderOutcome.Solid, objects);
		}

		public TessellatedShapeBuilderResult GetBuildResult() =>
			m_result ?? throw new InvalidOperationException("Build() has not been called.");

		static List<XYZ> distinct(List<XYZ> loop)
		{
			var res = new List<XYZ>();
			foreach (XYZ p in loop)
				if (res.Count == 0 || !p.IsAlmostEqualTo(res[res.Count - 1]))
					res.Add(p);
			while (res.Count > 1 && res[0].IsAlmostEqualTo(res[res.Count - 1]))
				res.RemoveAt(res.Count - 1);
			return res;
		}

		static string key(XYZ p) => $"{Math.Round(p.X, 7)},{Math.Round(p.Y, 7)},{Math.Round(p.Z, 7)}";

		// closed: each edge is used once in each direction
		static bool isClosed(List<List<XYZ>> loops)
		{
			var edges = new Dictionary<string, int>();
			foreach (var l in loops)
				for (int i = 0; i < l.Count; i++)
				{
					string e = key(l[i]) + "|" + key(l[(i + 1) % l.Count]);
					edges[e] = edges.TryGetValue(e, out int n) ? n + 1 : 1;
				}
			return edges.All(e => e.Value == 1 && edges.TryGetValue(string.Join("|", e.Key.Split('|').Reverse()), out int r) && r == 1);
		}

		// a planar face through the loop, its normal by Newell's method (right hand rule on the loop)
		static PlanarFace face(List<XYZ> loop)
		{
			XYZ n = XYZ.Zero;
			for (int i = 0; i < loop.Count; i++)
				n += loop[i].CrossProduct(loop[(i + 1) % loop.Count]);
			XYZ center = loop.Aggregate(XYZ.Zero, (a, p) => a + p) / loop.Count;
			XYZ x = loop[1] - loop[0];
			return new PlanarFace(center, n, x - n.Normalize() * x.DotProduct(n.Normalize()));
		}
	}

	public class TessellatedShapeBuilderResult
	{
		readonly List<GeometryObject> m_objects;

		internal TessellatedShapeBuilderResult(TessellatedShapeBuilderOutcome outcome, List<GeometryObject> objects)
		{
			Outcome = outcome; m_objects = objects;
		}

		public TessellatedShapeBuilderOutcome Outcome { get; }
		public IList<GeometryObject> GetGeometricalObjects() => m_objects.ToList();
	}

	// ---- boundary representation builder: only the add-in's unused cube/face code calls it ----

	public enum BRepType { Solid }
	public class BoundingBoxUV { }
	public class BRepBuilderGeometryId { }
	/// <summary>
	/// Create returns null in this stub; Revit returns a new surface geometry object for the
	/// builder.
	/// </summary>
	public class BRepBuilderSurfaceGeometry { public static BRepBuilderSurfaceGeometry Create(Plane plane, BoundingBoxUV bounds) => null; }
	/// <summary>
	/// Create returns null in this stub; Revit returns a new edge geometry object for the builder.
	/// </summary>
	public class BRepBuilderEdgeGeometry { public static BRepBuilderEdgeGeometry Create(XYZ start, XYZ end) => null; }

	/// <summary>
	/// Every method here does nothing or returns null. In Revit the builder records the faces,
	/// edges and loops and returns ids for them, and GetResult returns the finished solid, whereas
	/// code run against this stub gets null ids and a null solid.
	/// </summary>
	public class BRepBuilder
	{
		public BRepBuilder(BRepType type) { }
		public BRepBuilderGeometryId AddFace(BRepBuilderSurfaceGeometry surface, bool reversed) => null;
		public BRepBuilderGeometryId AddEdge(BRepBuilderEdgeGeometry edge) => null;
		public BRepBuilderGeometryId AddLoop(BRepBuilderGeometryId faceId) => null;
		public void AddCoEdge(BRepBuilderGeometryId loopId, BRepBuilderGeometryId edgeId, bool reversed) { }
		public void FinishLoop(BRepBuilderGeometryId loopId) { }
		public void FinishFace(BRepBuilderGeometryId faceId) { }
		public void Finish() { }
		public Solid GetResult() => null;
	}
}
