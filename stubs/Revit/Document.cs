// Stand-in for Revit's API (not Revit): documents, elements and their ids, categories,
// transactions (with roll-back) and element collectors. Written from the add-in's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ArgumentException = Autodesk.Revit.Exceptions.ArgumentException;
using InvalidOperationException = Autodesk.Revit.Exceptions.InvalidOperationException;
using Application = Autodesk.Revit.ApplicationServices.Application;

namespace Autodesk.Revit.DB
{
	/// <summary>
	/// Imitates Revit's documents. Each document keeps its elements by id and numbers new elements
	/// and subcategories from one counter. While a transaction or group is open, adding an element
	/// or subcategory logs an undo action, and rolling back runs the log backwards to the start
	/// mark. Collectors filter the element table. Family documents come with an owner family and
	/// load into another document as a Family with one FamilySymbol.
	/// </summary>
	public enum BuiltInCategory
	{
		/// <summary>
		/// These numbers differ from Revit's built-in category ids.
		/// </summary>
		OST_GenericModel = -2001,
		OST_ElectricalEquipment = -2002,
		OST_Materials = -2003,
		OST_IOSModelGroups = -2004,
	}

	public class ElementId : IEquatable<ElementId>
	{
		public ElementId(int id) { IntegerValue = id; }
		public ElementId(BuiltInCategory id) : this((int)id) { }
		public int IntegerValue { get; }

		public bool Equals(ElementId other) => !(other is null) && other.IntegerValue == IntegerValue;
		public override bool Equals(object obj) => Equals(obj as ElementId);
		public override int GetHashCode() => IntegerValue;
		public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
		public static bool operator !=(ElementId a, ElementId b) => !(a == b);
		public override string ToString() => IntegerValue.ToString();
	}

	public class Document
	{
		internal readonly SortedDictionary<int, Element> m_elements = new SortedDictionary<int, Element>();
		internal int m_lastId;
		internal bool m_closed;
		// undo actions of what was done since the outermost open transaction (group) started
		internal readonly List<Action> m_undo = new List<Action>();
		internal Transaction m_transaction;
		internal int m_openSubTransactions, m_openGroups;
		readonly Creation.FamilyItemFactory m_familyCreate;

		internal Document(Application app, string title, bool isFamily)
		{
			Application = app; Title = title; IsFamilyDocument = isFamily;
			Settings = new Settings(this);
			Create = new Creation.Document(this);
			ParameterBindings = new BindingMap(this);
			if (isFamily)
			{
				m_familyCreate = new Creation.FamilyItemFactory(this);
				FamilyManager = new FamilyManager(this);
				OwnerFamily = new Family(this, title) { m_familyCategory = Settings.Categories[BuiltInCategory.OST_GenericModel] };
				foreach (var p in new[] { BuiltInParameter.FAMILY_ALWAYS_VERTICAL, BuiltInParameter.FAMILY_WORK_PLANE_BASED, BuiltInParameter.FAMILY_SHARED })
					OwnerFamily.addParameter(InternalDefinition.of(p), 0);
				new ModelTextType(this, "Model Text");
			}
		}

		public Application Application { get; }
		public string Title { get; }
		public bool IsFamilyDocument { get; }
		public Family OwnerFamily { get; }
		public FamilyManager FamilyManager { get; }
		public Settings Settings { get; }
		public Creation.Document Create { get; }
		public BindingMap ParameterBindings { get; }

		public Creation.FamilyItemFactory FamilyCreate =>
			m_familyCreate ?? throw new InvalidOperationException("FamilyCreate is only available in a family document.");

		public Element GetElement(ElementId id) => id != null && m_elements.TryGetValue(id.IntegerValue, out Element e) ? e : null;

		// copies this family document into the target as a Family with one FamilySymbol
		public Family LoadFamily(Document targetDocument)
		{
			checkOpen();
			targetDocument.checkOpen();
			if (!IsFamilyDocument || targetDocument == this) throw new ArgumentException("Only a family document can be loaded, into another document.");
			return targetDocument.load(this, Title);
		}

		internal Family load(Document source, string name)
		{
			// the shared families nested in the source come along
			foreach (Family nested in source.m_elements.Values.OfType<Family>().ToList())
				if (nested != source.OwnerFamily && nested.m_familyDocument != null && nested.get_Parameter(BuiltInParameter.FAMILY_SHARED)?.AsInteger() == 1)
					load(nested.m_familyDocument, nested.Name);

			Family family = m_elements.Values.OfType<Family>().FirstOrDefault(f => f.Name == name && f != OwnerFamily);
			if (family != null)
			{
				family.m_familyDocument = source;
				return family;
			}
			family = new Family(this, name) { m_familyDocument = source };
			family.m_familyCategory = Category.GetCategory(this, source.OwnerFamily.FamilyCategory.Id);
			foreach (Parameter p in source.OwnerFamily.m_parameters)
				family.addParameter(p.Definition, p.m_value);
			FamilyType type = source.FamilyManager.CurrentType;
			var symbol = new FamilySymbol(this, family, type?.Name ?? name);
			foreach (FamilyParameter p in source.FamilyManager.m_parameters.Where(p => !p.IsInstance))
				symbol.addParameter(p.Definition, type != null && type.m_values.TryGetValue(p, out object v) ? v : null);
			return family;
		}

		/// <summary>
		/// This returns the loaded family document itself, reopened if it was closed, unlike Revit,
		/// which opens a separate copy for editing.
		/// </summary>
		public Document EditFamily(Family loadedFamily)
		{
			checkOpen();
			if (loadedFamily?.m_familyDocument == null || loadedFamily.Document != this)
				throw new ArgumentException("The family is not a loaded family of this document.");
			if (m_transaction != null) throw new InvalidOperationException("A transaction is open.");
			loadedFamily.m_familyDocument.m_closed = false;
			return loadedFamily.m_familyDocument;
		}

		/// <summary>
		/// saveModified is ignored and nothing is saved; the document is only marked closed, and
		/// EditFamily can reopen it.
		/// </summary>
		public bool Close(bool saveModified)
		{
			checkOpen();
			m_closed = true;
			return true;
		}

		internal void checkOpen()
		{
			if (m_closed) throw new InvalidOperationException($"The document {Title} is closed.");
		}

		// what changes the document must be done in an open transaction
		internal void modify()
		{
			checkOpen();
			if (m_transaction == null) throw new InvalidOperationException($"Modifying {Title} outside of a transaction.");
		}

		internal void log(Action undo)
		{
			if (m_transaction != null || m_openGroups > 0)
				m_undo.Add(undo);
		}

		internal void undoTo(int mark)
		{
			for (int i = m_undo.Count - 1; i >= mark; i--)
				m_undo[i]();
			m_undo.RemoveRange(mark, m_undo.Count - mark);
		}

		internal void trim()
		{
			if (m_transaction == null && m_openGroups == 0)
				m_undo.Clear();
		}

		internal Category category(BuiltInCategory c) => Settings.Categories[c];
	}

	public class Element
	{
		internal string m_name;
		internal Category m_category;
		internal Transform m_placement;
		internal readonly List<Parameter> m_parameters = new List<Parameter>();
		readonly Dictionary<Definition, Parameter> m_boundParameters = new Dictionary<Definition, Parameter>();

		internal Element(Document doc, string name = null)
		{
			Document = doc;
			Id = new ElementId(++doc.m_lastId);
			m_name = name ?? GetType().Name;
			doc.m_elements.Add(Id.IntegerValue, this);
			doc.log(() => doc.m_elements.Remove(Id.IntegerValue));
		}

		public Document Document { get; }
		public ElementId Id { get; }
		public virtual Category Category => m_category;

		public virtual string Name { get => m_name; set { Document.modify(); m_name = value; } }

		public Location Location => m_placement == null ? null : new LocationPoint(this);

		public IList<Parameter> Parameters => allParameters().AsReadOnly();
		public Parameter get_Parameter(BuiltInParameter parameterId) =>
			allParameters().FirstOrDefault(p => (p.Definition as InternalDefinition)?.BuiltInParameter == parameterId && parameterId != BuiltInParameter.INVALID);
		public Parameter get_Parameter(Guid guid) => allParameters().FirstOrDefault(p => (p.Definition as ExternalDefinition)?.GUID == guid);
		public IList<Parameter> GetParameters(string name) => allParameters().Where(p => p.Definition.Name == name).ToList();

		/// <summary>
		/// The view is ignored here; Revit gives a bounding box for the view when one is passed.
		/// </summary>
		public BoundingBoxXYZ get_BoundingBox(View view) => boundingBox();

		public GeometryElement get_Geometry(Options options)
		{
			var objects = geometry();
			if (objects == null)
				return null;
			foreach (var face in objects.OfType<Solid>().SelectMany(s => s.Faces).OfType<PlanarFace>())
				face.Reference = options != null && options.ComputeReferences ? new Reference(this, face) : null;
			return new GeometryElement(objects);
		}

		internal virtual BoundingBoxXYZ boundingBox() => null;
		internal virtual IEnumerable<GeometryObject> geometry() => null;

		internal Parameter addParameter(Definition definition, object value)
		{
			var p = new Parameter(this, definition) { m_value = value };
			m_parameters.Add(p);
			return p;
		}

		// own parameters, then those that the document's parameter bindings put on this element
		List<Parameter> allParameters()
		{
			var all = new List<Parameter>(m_parameters);
			foreach (var binding in Document.ParameterBindings.m_items)
			{
				var elementBinding = binding.Item2 as ElementBinding;
				if (Category == null || elementBinding == null || !elementBinding.Categories.contains(Category)
					|| (elementBinding is TypeBinding) != (this is ElementType))
					continue;
				if (!m_boundParameters.TryGetValue(binding.Item1, out Parameter p))
					m_boundParameters.Add(binding.Item1, p = new Parameter(this, binding.Item1));
				all.Add(p);
			}
			return all;
		}

		internal void rename<T>(string value) where T : Element
		{
			Document.modify();
			if (string.IsNullOrWhiteSpace(value) || Document.m_elements.Values.OfType<T>().Any(e => e != this && e.m_name == value))
				throw new ArgumentException($"The name \"{value}\" is empty or already in use.");
			m_name = value;
		}

		public override string ToString() => $"{GetType().Name} {Id} \"{Name}\"";
	}

	public class ElementType : Element
	{
		internal ElementType(Document doc, string name) : base(doc, name) { }
	}

	public class Location
	{
		internal readonly Element m_element;
		internal Location(Element element) { m_element = element; }

		public bool Move(XYZ translation)
		{
			m_element.Document.modify();
			m_element.m_placement = Transform.translation(translation) * m_element.m_placement;
			return true;
		}
	}

	public class LocationPoint : Location
	{
		internal LocationPoint(Element element) : base(element) { }
		public XYZ Point => m_element.m_placement.Origin;
		// angle of the element's x axis in the XY plane
		public double Rotation => Math.Atan2(m_element.m_placement.BasisX.Y, m_element.m_placement.BasisX.X);
	}

	public static class ElementTransformUtils
	{
		public static void MoveElement(Document document, ElementId elementToMove, XYZ translation) =>
			located(document, elementToMove).Location.Move(translation);

		public static void RotateElement(Document document, ElementId elementToRotate, Line axis, double angle)
		{
			Element e = located(document, elementToRotate);
			document.modify();
			e.m_placement = Transform.rotation(axis.Origin, axis.Direction, angle) * e.m_placement;
		}

		static Element located(Document doc, ElementId id)
		{
			Element e = doc.GetElement(id) ?? throw new ArgumentException($"No element {id} in {doc.Title}.");
			if (e.m_placement == null) throw new ArgumentException($"{e} has no location that can be moved.");
			return e;
		}
	}

	// ---- categories ----

	public class Category
	{
		internal Category(Document doc, ElementId id, string name, Category parent)
		{
			m_document = doc; Id = id; Name = name; Parent = parent;
		}

		readonly Document m_document;
		Material m_material;
		public ElementId Id { get; }
		public string Name { get; }
		public Category Parent { get; }
		public CategoryNameMap SubCategories { get; } = new CategoryNameMap();

		public Material Material { get => m_material; set { m_document.modify(); m_material = value; } }

		public static Category GetCategory(Document document, ElementId categoryId) =>
			document.Settings.Categories.m_categories.Values.SelectMany(c => new[] { c }.Concat(c.SubCategories))
				.FirstOrDefault(c => c.Id == categoryId);
	}

	public class CategoryNameMap : IEnumerable<Category>
	{
		internal readonly List<Category> m_categories = new List<Category>();
		public bool Contains(string key) => m_categories.Any(c => c.Name == key);
		public Category this[string key] => m_categories.FirstOrDefault(c => c.Name == key);
		public int Size => m_categories.Count;
		public IEnumerator<Category> GetEnumerator() => m_categories.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public class Categories
	{
		readonly Document m_document;
		internal readonly Dictionary<BuiltInCategory, Category> m_categories = new Dictionary<BuiltInCategory, Category>();

		internal Categories(Document doc)
		{
			m_document = doc;
			// Every document holds only these four categories, unlike Revit's full set.
			foreach (var c in new[] { (BuiltInCategory.OST_GenericModel, "Generic Models"), (BuiltInCategory.OST_ElectricalEquipment, "Electrical Equipment"),
				(BuiltInCategory.OST_Materials, "Materials"), (BuiltInCategory.OST_IOSModelGroups, "Model Groups") })
				m_categories.Add(c.Item1, new Category(doc, new ElementId(c.Item1), c.Item2, null));
		}

		public Category this[BuiltInCategory categoryId] => m_categories[categoryId];

		public Category NewSubcategory(Category parentCategory, string name)
		{
			m_document.modify();
			if (parentCategory?.Parent != null || !m_categories.ContainsValue(parentCategory))
				throw new ArgumentException("The parent is not a main category of this document.");
			if (string.IsNullOrWhiteSpace(name) || parentCategory.SubCategories.Contains(name))
				throw new ArgumentException($"The subcategory name \"{name}\" is empty or in use.");
			var sub = new Category(m_document, new ElementId(++m_document.m_lastId), name, parentCategory);
			parentCategory.SubCategories.m_categories.Add(sub);
			m_document.log(() => parentCategory.SubCategories.m_categories.Remove(sub));
			return sub;
		}
	}

	public class Settings
	{
		internal Settings(Document doc) { Categories = new Categories(doc); }
		public Categories Categories { get; }
	}

	public class Material : Element
	{
		Color m_color = new Color(128, 128, 128);
		int m_transparency;

		Material(Document doc, string name) : base(doc, name) { m_category = doc.category(BuiltInCategory.OST_Materials); }

		public static ElementId Create(Document document, string name)
		{
			document.modify();
			if (string.IsNullOrWhiteSpace(name) || document.m_elements.Values.OfType<Material>().Any(m => m.Name == name))
				throw new ArgumentException($"The material name \"{name}\" is empty or in use.");
			return new Material(document, name).Id;
		}

		public Color Color { get => m_color; set { Document.modify(); m_color = value; } }

		public int Transparency
		{
			get => m_transparency;
			set
			{
				Document.modify();
				if (value < 0 || value > 100) throw new ArgumentException("The transparency must be within 0 to 100.");
				m_transparency = value;
			}
		}
	}

	// ---- element collection ----

	public abstract class ElementFilter
	{
		internal abstract bool passes(Element e);
	}

	public class ElementCategoryFilter : ElementFilter
	{
		readonly ElementId m_category;
		public ElementCategoryFilter(BuiltInCategory category) { m_category = new ElementId(category); }
		internal override bool passes(Element e) => e.Category != null && e.Category.Id == m_category;
	}

	public class FilteredElementCollector : IEnumerable<Element>
	{
		readonly Document m_document;
		readonly List<Func<Element, bool>> m_filters = new List<Func<Element, bool>>();

		public FilteredElementCollector(Document document) { m_document = document; }

		public FilteredElementCollector OfClass(Type type)
		{
			m_filters.Add(type.IsInstanceOfType);
			return this;
		}

		public FilteredElementCollector WherePasses(ElementFilter filter)
		{
			m_filters.Add(filter.passes);
			return this;
		}

		public IList<Element> ToElements() => this.ToList();
		public FilteredElementIterator GetElementIterator() => new FilteredElementIterator(this.ToList());

		/// <summary>
		/// A collector with no filter yields every element here, whereas Revit throws when a
		/// collector without a filter is iterated.
		/// </summary>
		public IEnumerator<Element> GetEnumerator() =>
			m_document.m_elements.Values.Where(e => m_filters.All(f => f(e))).ToList().GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public class FilteredElementIterator
	{
		readonly List<Element> m_elements;
		int m_index = -1;
		internal FilteredElementIterator(List<Element> elements) { m_elements = elements; }
		public void Reset() => m_index = -1;
		public bool MoveNext() => ++m_index < m_elements.Count;
		public Element Current => m_index >= 0 && m_index < m_elements.Count ? m_elements[m_index] : null;
	}

	// ---- transactions ----

	public enum TransactionStatus { Uninitialized, Started, Committed, RolledBack }

	// a transaction (group) keeps the mark of the document's undo log where it started
	public abstract class TransactionBase : IDisposable
	{
		internal readonly Document m_document;
		internal int m_mark;
		internal TransactionStatus m_status = TransactionStatus.Uninitialized;

		internal TransactionBase(Document document) { m_document = document ?? throw new ArgumentException("No document."); }

		internal TransactionStatus started()
		{
			m_mark = m_document.m_undo.Count;
			return m_status = TransactionStatus.Started;
		}

		internal void checkStarted()
		{
			if (m_status != TransactionStatus.Started) throw new InvalidOperationException($"The {GetType().Name} has not been started.");
		}

		internal abstract void close();

		internal TransactionStatus commit()
		{
			checkStarted();
			close();
			m_document.trim();
			return m_status = TransactionStatus.Committed;
		}

		/// <summary>
		/// Only elements and subcategories added since the start are removed; renames, moves,
		/// colours and other property changes stay, whereas Revit undoes every change.
		/// </summary>
		public TransactionStatus RollBack()
		{
			checkStarted();
			m_document.undoTo(m_mark);
			close();
			m_document.trim();
			return m_status = TransactionStatus.RolledBack;
		}

		public void Dispose()
		{
			if (m_status == TransactionStatus.Started)
				RollBack();
		}
	}

	public class Transaction : TransactionBase
	{
		string m_name;
		public Transaction(Document document) : base(document) { }
		public Transaction(Document document, string name) : base(document) { m_name = name; }

		public TransactionStatus Start() => Start(m_name);

		/// <summary>
		/// A null or empty name is accepted here, unlike Revit, where a transaction cannot start
		/// without a name.
		/// </summary>
		public TransactionStatus Start(string transactionName)
		{
			m_document.checkOpen();
			if (m_document.m_transaction != null) throw new InvalidOperationException($"A transaction is already open in {m_document.Title}.");
			m_name = transactionName;
			m_document.m_transaction = this;
			return started();
		}

		public TransactionStatus Commit()
		{
			checkStarted();
			if (m_document.m_openSubTransactions > 0) throw new InvalidOperationException("A sub-transaction is still open.");
			return commit();
		}

		internal override void close() => m_document.m_transaction = null;
	}

	public class SubTransaction : TransactionBase
	{
		public SubTransaction(Document document) : base(document) { }

		public TransactionStatus Start()
		{
			if (m_document.m_transaction == null) throw new InvalidOperationException("A sub-transaction needs an open transaction.");
			m_document.m_openSubTransactions++;
			return started();
		}

		public TransactionStatus Commit() => commit();
		internal override void close() => m_document.m_openSubTransactions--;
	}

	public class TransactionGroup : TransactionBase
	{
		public TransactionGroup(Document document) : base(document) { }

		public TransactionStatus Start() => Start(null);

		public TransactionStatus Start(string transactionGroupName)
		{
			m_document.checkOpen();
			if (m_document.m_transaction != null) throw new InvalidOperationException("A transaction group can't be started while a transaction is open.");
			m_document.m_openGroups++;
			return started();
		}

		public TransactionStatus Commit() => commit();
		/// <summary>
		/// This is the same as Commit here, unlike Revit, which merges the group's transactions
		/// into one undo item.
		/// </summary>
		public TransactionStatus Assimilate() => commit();
		internal override void close() => m_document.m_openGroups--;
	}
}
