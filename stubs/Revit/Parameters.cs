// Stand-in for Revit's API (not Revit): parameters, their definitions and type ids, family
// parameters and types, shared parameter files and parameter bindings. Written from the add-in's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ArgumentException = Autodesk.Revit.Exceptions.ArgumentException;
using InvalidOperationException = Autodesk.Revit.Exceptions.InvalidOperationException;

namespace Autodesk.Revit.DB
{
	public enum StorageType { None, Integer, Double, String, ElementId }

	/// <summary>
	/// The numbers from -3001 upward are this stub's own consecutive numbering, not the values
	/// Revit gives these members, so code should compare the names, never the raw numbers.
	/// </summary>
	public enum BuiltInParameter
	{
		INVALID = -1,
		FAMILY_ALWAYS_VERTICAL = -3001,
		FAMILY_WORK_PLANE_BASED,
		FAMILY_SHARED,
		ALL_MODEL_MANUFACTURER,
		ALL_MODEL_MODEL,
		RBS_CONNECTOR_DESCRIPTION,
		RBS_ELEC_CIRCUIT_NUMBER,
		RBS_ELEC_NUMBER_OF_POLES,
		RBS_ELEC_CIRCUIT_PHASE,
		RBS_ELEC_VOLTAGE,
		RBE_ELEC_APPARENT_LOAD,
	}

	public class Parameter
	{
		readonly Element m_element;
		internal object m_value;

		internal Parameter(Element element, Definition definition) { m_element = element; Definition = definition; }

		public Definition Definition { get; }
		public StorageType StorageType => Definition.storageType;
		public string AsString() => m_value as string;
		public int AsInteger() => m_value is int i ? i : 0;
		public double AsDouble() => m_value is double d ? d : 0;

		public bool Set(string value) => set(StorageType.String, value);
		public bool Set(int value) => set(StorageType.Integer, value);
		public bool Set(double value) => set(StorageType.Double, value);

		bool set(StorageType type, object value)
		{
			m_element.Document.modify();
			if (StorageType != type) throw new InvalidOperationException($"The parameter {Definition.Name} holds a {StorageType}, not a {type}.");
			m_value = value;
			return true;
		}
	}

	public abstract class Definition
	{
		readonly ForgeTypeId m_dataType;
		internal Definition(string name, ForgeTypeId dataType) { Name = name; m_dataType = dataType ?? new ForgeTypeId(); }

		public string Name { get; }
		public ForgeTypeId GetDataType() => m_dataType;
		internal StorageType storageType => SpecTypeId.storageOf(m_dataType);
	}

	public class InternalDefinition : Definition
	{
		internal InternalDefinition(string name, ForgeTypeId dataType, BuiltInParameter builtIn = BuiltInParameter.INVALID)
			: base(name, dataType) { BuiltInParameter = builtIn; }

		public BuiltInParameter BuiltInParameter { get; }

		static readonly Dictionary<BuiltInParameter, InternalDefinition> s_builtIn = new[]
		{
			new InternalDefinition("Always Vertical", SpecTypeId.Boolean.YesNo, BuiltInParameter.FAMILY_ALWAYS_VERTICAL),
			new InternalDefinition("Work Plane-Based", SpecTypeId.Boolean.YesNo, BuiltInParameter.FAMILY_WORK_PLANE_BASED),
			new InternalDefinition("Shared", SpecTypeId.Boolean.YesNo, BuiltInParameter.FAMILY_SHARED),
			new InternalDefinition("Manufacturer", SpecTypeId.String.Text, BuiltInParameter.ALL_MODEL_MANUFACTURER),
			new InternalDefinition("Model", SpecTypeId.String.Text, BuiltInParameter.ALL_MODEL_MODEL),
			new InternalDefinition("Connector Description", SpecTypeId.String.Text, BuiltInParameter.RBS_CONNECTOR_DESCRIPTION),
			new InternalDefinition("Circuit Number", SpecTypeId.String.Text, BuiltInParameter.RBS_ELEC_CIRCUIT_NUMBER),
			new InternalDefinition("Number of Poles", SpecTypeId.Int.Integer, BuiltInParameter.RBS_ELEC_NUMBER_OF_POLES),
			new InternalDefinition("Phase", SpecTypeId.Int.Integer, BuiltInParameter.RBS_ELEC_CIRCUIT_PHASE),
			new InternalDefinition("Voltage", SpecTypeId.Number, BuiltInParameter.RBS_ELEC_VOLTAGE),
			new InternalDefinition("Apparent Load", SpecTypeId.Number, BuiltInParameter.RBE_ELEC_APPARENT_LOAD),
		}.ToDictionary(d => d.BuiltInParameter);

		internal static InternalDefinition of(BuiltInParameter p) => s_builtIn[p];
	}

	public class ExternalDefinition : Definition
	{
		internal ExternalDefinition(string name, ForgeTypeId dataType, Guid guid) : base(name, dataType) { GUID = guid; }
		public Guid GUID { get; }
	}

	public class ExternalDefinitionCreationOptions
	{
		internal readonly string m_name;
		internal readonly ForgeTypeId m_type;
		public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType) { m_name = name; m_type = dataType; }
		public Guid GUID { get; set; }
		public bool UserModifiable { get; set; } = true;
		public bool Visible { get; set; } = true;
	}

	// ---- shared parameter file: lines "GROUP<tab>name" and
	// "PARAM<tab>guid<tab>name<tab>type id<tab>group<tab>visible<tab>user modifiable" ----

	public class DefinitionFile
	{
		internal DefinitionFile(string fileName)
		{
			Filename = fileName;
			Groups = new DefinitionGroups(this);
			// Each line is split on tabs, and a PARAM line joins a group only if that group's
			// GROUP line came earlier in the file. Any line that matches neither shape is skipped
			// without an error. A real Revit shared parameter file has a META header and numbered
			// groups, so it gives no groups or definitions here, where Revit would read them all.
			foreach (string[] f in File.ReadAllLines(fileName).Select(l => l.Split('\t')))
				if (f[0] == "GROUP" && f.Length == 2)
					Groups.add(f[1]);
				else if (f[0] == "PARAM" && f.Length == 7 && Groups.FirstOrDefault(g => g.Name == f[4]) is DefinitionGroup group)
					group.Definitions.add(new ExternalDefinition(f[2], new ForgeTypeId(f[3]), Guid.Parse(f[1])));
		}

		public string Filename { get; }
		public DefinitionGroups Groups { get; }
		internal void write(params object[] fields) => File.AppendAllText(Filename, string.Join("\t", fields) + Environment.NewLine);
	}

	public class DefinitionGroups : IEnumerable<DefinitionGroup>
	{
		readonly DefinitionFile m_file;
		readonly List<DefinitionGroup> m_groups = new List<DefinitionGroup>();
		internal DefinitionGroups(DefinitionFile file) { m_file = file; }

		public DefinitionGroup Create(string name)
		{
			if (string.IsNullOrWhiteSpace(name) || m_groups.Any(g => g.Name == name)) throw new ArgumentException($"The group name \"{name}\" is empty or in use.");
			m_file.write("GROUP", name);
			return add(name);
		}

		internal DefinitionGroup add(string name)
		{
			var group = new DefinitionGroup(m_file, name);
			m_groups.Add(group);
			return group;
		}

		public IEnumerator<DefinitionGroup> GetEnumerator() => m_groups.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public class DefinitionGroup
	{
		internal DefinitionGroup(DefinitionFile file, string name) { Name = name; Definitions = new Definitions(file, this); }
		public string Name { get; }
		public Definitions Definitions { get; }
	}

	public class Definitions : IEnumerable<Definition>
	{
		readonly DefinitionFile m_file;
		readonly DefinitionGroup m_group;
		readonly List<Definition> m_definitions = new List<Definition>();
		internal Definitions(DefinitionFile file, DefinitionGroup group) { m_file = file; m_group = group; }

		public Definition Create(ExternalDefinitionCreationOptions options)
		{
			if (string.IsNullOrWhiteSpace(options.m_name) || options.m_type == null || m_definitions.Any(d => d.Name == options.m_name))
				throw new ArgumentException($"The definition name \"{options.m_name}\" is empty or in use, or it has no type.");
			Guid guid = options.GUID == Guid.Empty ? Guid.NewGuid() : options.GUID;
			m_file.write("PARAM", guid, options.m_name, options.m_type.TypeId, m_group.Name, options.Visible ? 1 : 0, options.UserModifiable ? 1 : 0);
			return add(new ExternalDefinition(options.m_name, options.m_type, guid));
		}

		internal Definition add(Definition d)
		{
			m_definitions.Add(d);
			return d;
		}

		public IEnumerator<Definition> GetEnumerator() => m_definitions.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	// ---- family parameters and types ----

	public class FamilyParameter
	{
		internal FamilyParameter(Definition definition, bool isInstance) { Definition = definition; IsInstance = isInstance; }
		public Definition Definition { get; }
		public bool IsInstance { get; }
		public StorageType StorageType => Definition.storageType;
	}

	public class FamilyType
	{
		internal readonly Dictionary<FamilyParameter, object> m_values;

		internal FamilyType(string name, FamilyType copyOf)
		{
			Name = name;
			m_values = copyOf == null ? new Dictionary<FamilyParameter, object>() : new Dictionary<FamilyParameter, object>(copyOf.m_values);
		}

		public string Name { get; }
		public string AsString(FamilyParameter familyParameter) => m_values.TryGetValue(familyParameter, out object v) ? v as string : null;
	}

	public class FamilyManager
	{
		readonly Document m_document;
		internal readonly List<FamilyParameter> m_parameters;
		readonly List<FamilyType> m_types = new List<FamilyType>();

		internal FamilyManager(Document document)
		{
			m_document = document;
			// A new family starts with only these two type parameters. Revit's FamilyManager also
			// lists the many other built-in parameters that a family already carries.
			m_parameters = new[] { BuiltInParameter.ALL_MODEL_MANUFACTURER, BuiltInParameter.ALL_MODEL_MODEL }
				.Select(p => new FamilyParameter(InternalDefinition.of(p), false)).ToList();
		}

		public FamilyType CurrentType { get; private set; }
		public IList<FamilyParameter> Parameters => m_parameters.AsReadOnly();

		// a new type, with the current type's values, becomes the current type
		public FamilyType NewType(string typeName)
		{
			m_document.modify();
			if (string.IsNullOrWhiteSpace(typeName) || m_types.Any(t => t.Name == typeName))
				throw new ArgumentException($"The type name \"{typeName}\" is empty or in use.");
			FamilyType previous = CurrentType, type = new FamilyType(typeName, previous);
			m_types.Add(type);
			CurrentType = type;
			m_document.log(() => { m_types.Remove(type); CurrentType = previous; });
			return type;
		}

		public FamilyParameter get_Parameter(string name) => m_parameters.FirstOrDefault(p => p.Definition.Name == name);
		public FamilyParameter get_Parameter(BuiltInParameter parameterId) =>
			m_parameters.FirstOrDefault(p => (p.Definition as InternalDefinition)?.BuiltInParameter == parameterId);

		public FamilyParameter AddParameter(string parameterName, ForgeTypeId groupTypeId, ForgeTypeId specTypeId, bool isInstance)
		{
			m_document.modify();
			if (string.IsNullOrWhiteSpace(parameterName) || get_Parameter(parameterName) != null)
				throw new ArgumentException($"The parameter name \"{parameterName}\" is empty or in use.");
			var p = new FamilyParameter(new InternalDefinition(parameterName, specTypeId), isInstance);
			m_parameters.Add(p);
			m_document.log(() => m_parameters.Remove(p));
			return p;
		}

		public void Set(FamilyParameter familyParameter, string value)
		{
			m_document.modify();
			if (CurrentType == null) throw new InvalidOperationException("The family has no current type.");
			if (familyParameter?.StorageType != StorageType.String) throw new ArgumentException("The parameter does not hold text.");
			CurrentType.m_values[familyParameter] = value;
		}
	}

	// ---- type ids ----

	public class ForgeTypeId : IEquatable<ForgeTypeId>
	{
		public ForgeTypeId() : this("") { }
		public ForgeTypeId(string typeId) { TypeId = typeId ?? ""; }
		public string TypeId { get; }

		public bool Equals(ForgeTypeId other) => !(other is null) && other.TypeId == TypeId;
		public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
		public override int GetHashCode() => TypeId.GetHashCode();
		public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
		public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
		public override string ToString() => TypeId;
	}

	// spec type ids are "spec:" followed by the spec's label
	public static class SpecTypeId
	{
		/// <summary>
		/// These ids are this stub's own strings, formed as "spec:" plus a label. Revit's spec ids
		/// are longer schema identifiers that do not contain the label.
		/// </summary>
		public static class String { public static ForgeTypeId Text { get; } = new ForgeTypeId("spec:Text"); }
		public static class Int { public static ForgeTypeId Integer { get; } = new ForgeTypeId("spec:Integer"); }
		public static class Boolean { public static ForgeTypeId YesNo { get; } = new ForgeTypeId("spec:Yes/No"); }
		public static class Reference { public static ForgeTypeId Material { get; } = new ForgeTypeId("spec:Material"); }
		public static ForgeTypeId Number { get; } = new ForgeTypeId("spec:Number");
		public static ForgeTypeId Angle { get; } = new ForgeTypeId("spec:Angle");
		public static ForgeTypeId Length { get; } = new ForgeTypeId("spec:Length");
		public static ForgeTypeId Area { get; } = new ForgeTypeId("spec:Area");
		public static ForgeTypeId Volume { get; } = new ForgeTypeId("spec:Volume");
		public static ForgeTypeId Force { get; } = new ForgeTypeId("spec:Force");
		public static ForgeTypeId LinearForce { get; } = new ForgeTypeId("spec:Linear Force");
		public static ForgeTypeId AreaForce { get; } = new ForgeTypeId("spec:Area Force");
		public static ForgeTypeId Moment { get; } = new ForgeTypeId("spec:Moment");

		internal static StorageType storageOf(ForgeTypeId spec) =>
			spec == String.Text ? StorageType.String
			: spec == Int.Integer || spec == Boolean.YesNo ? StorageType.Integer
			: spec == Reference.Material ? StorageType.ElementId
			: spec.TypeId.StartsWith("spec:") ? StorageType.Double : StorageType.None;
	}

	public static class GroupTypeId
	{
		public static ForgeTypeId IdentityData { get; } = new ForgeTypeId("group:Identity Data");
		public static ForgeTypeId Electrical { get; } = new ForgeTypeId("group:Electrical");
	}

	public static class LabelUtils
	{
		/// <summary>
		/// The label is just the id with the five-character "spec:" removed, so "spec:Linear Force"
		/// gives "Linear Force". Revit looks up a display label, which depends on the interface
		/// language.
		/// </summary>
		public static string GetLabelForSpec(ForgeTypeId specTypeId) =>
			specTypeId != null && specTypeId.TypeId.StartsWith("spec:") ? specTypeId.TypeId.Substring(5)
				: throw new ArgumentException($"\"{specTypeId}\" is not a spec type id.");
	}

	// ---- bindings of parameters to categories ----

	public abstract class Binding { }

	public abstract class ElementBinding : Binding
	{
		internal ElementBinding(CategorySet categories) { Categories = categories ?? new CategorySet(); }
		public CategorySet Categories { get; }
	}

	public class InstanceBinding : ElementBinding { internal InstanceBinding(CategorySet categories) : base(categories) { } }
	public class TypeBinding : ElementBinding { internal TypeBinding(CategorySet categories) : base(categories) { } }

	public class BindingMap
	{
		readonly Document m_document;
		internal readonly List<Tuple<Definition, Binding>> m_items = new List<Tuple<Definition, Binding>>();
		internal BindingMap(Document document) { m_document = document; }

		// after this the parameter stands on the elements (types for a type binding) of the bound categories
		public bool Insert(Definition key, Binding item, ForgeTypeId parameterGroup)
		{
			m_document.modify();
			if (key == null || item == null) throw new ArgumentException("The definition or the binding is missing.");
			if (m_items.Any(i => i.Item1 == key || i.Item1.Name == key.Name))
				return false;
			var entry = Tuple.Create(key, item);
			m_items.Add(entry);
			m_document.log(() => m_items.Remove(entry));
			return true;
		}
	}

	public class CategorySet
	{
		readonly List<Category> m_categories = new List<Category>();

		public bool Insert(Category category)
		{
			if (category == null || contains(category))
				return false;
			m_categories.Add(category);
			return true;
		}

		internal bool contains(Category category) => m_categories.Any(c => c.Id == category.Id);
	}

	/// <summary>
	/// This class holds nothing in this stub. Revit's ElementSet is a collection of elements that
	/// can be inserted, checked and iterated.
	/// </summary>
	public class ElementSet { }
}
