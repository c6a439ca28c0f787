// Replaces com.apstex.ifctoolbox.ifcmodel.IfcModel of apstex's IFC toolbox: the model an IFC4 STEP file
// is read into, with its instances by class (getCollection) and the inverse relations filled in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using com.apstex.ifctoolbox.ifc;
using com.apstex.step.core;

namespace com.apstex.ifctoolbox.ifcmodel
{
    public class IfcModel
    {
        private readonly List<StepEntity> m_entities = new List<StepEntity>();

        /// <summary>
        /// Reads an IFC4 file (ISO 10303-21) into this model, replacing what it held. Instances of entity
        /// types without a class here are skipped, references to them read as null. A file of another
        /// schema is refused with a NotSupportedException naming that schema.
        /// </summary>
        public void readStepFile(string path)
        {
            m_entities.Clear();
            StepParser parser = new StepParser(ReadText(path));
            parser.Read(true, record => { });
            string schema = parser.Schemas == null ? null : string.Join(", ", parser.Schemas);
            if (schema == null || !schema.Trim().Equals("IFC4", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("The file " + Path.GetFileName(path) + " is of schema "
                    + (schema == null ? "(no FILE_SCHEMA)" : "'" + schema + "'") + ": only IFC4 files can be read.");
            }

            Dictionary<int, StepEntity> byId = new Dictionary<int, StepEntity>();
            parser.Read(false, record =>
            {
                Type type = Schema.Find(record.Type);
                if (type != null && typeof(StepEntity).IsAssignableFrom(type))
                {
                    StepEntity entity = (StepEntity)Activator.CreateInstance(type);
                    entity.line = record.Id;
                    entity.attributes = record.Args.ToArray();
                    byId[record.Id] = entity;
                }
            });
            m_entities.AddRange(byId.Values);
            m_entities.Sort((a, b) => a.line.CompareTo(b.line));

            foreach (StepEntity entity in m_entities)
            {
                for (int i = 0; i < entity.attributes.Length; i++) entity.attributes[i] = Resolve(entity.attributes[i], byId);
            }
            foreach (StepEntity entity in m_entities) AddInverses(entity);
        }

        /// <summary>All instances of the class (an entity class or an interface), subclasses included, in file order.</summary>
        public SET getCollection(java.lang.Class type)
        {
            SET set = new SET();
            foreach (StepEntity entity in m_entities)
            {
                if (type.Type.IsInstanceOfType(entity)) set.items.Add(entity);
            }
            return set;
        }

        private static string ReadText(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            try
            {
                return new UTF8Encoding(false, true).GetString(bytes);
            }
            catch (DecoderFallbackException)
            {
                return Encoding.GetEncoding("iso-8859-1").GetString(bytes);
            }
        }

        private static object Resolve(object value, Dictionary<int, StepEntity> byId)
        {
            switch (value)
            {
                case StepParser.Ref reference:
                    return byId.TryGetValue(reference.Id, out StepEntity entity) ? entity : null;
                case List<object> list:
                    for (int i = 0; i < list.Count; i++) list[i] = Resolve(list[i], byId);
                    return list;
                case StepParser.Typed typed:
                    typed.Value = Resolve(typed.Value, byId);
                    return typed;
                default:
                    return value;
            }
        }

        private static void AddInverses(StepEntity entity)
        {
            switch (entity)
            {
                case IfcRelAggregates aggregates:
                    aggregates.getRelatingObject()?.AddInverse("IsDecomposedBy", aggregates);
                    AddAll(aggregates.getRelatedObjects(), "Decomposes", aggregates);
                    break;
                case IfcRelDefinesByProperties defines:
                    AddAll(defines.getRelatedObjects(), "IsDefinedBy", defines);
                    break;
                case IfcRelConnectsPortToElement connects:
                    connects.getRelatedElement()?.AddInverse("HasPorts", connects);
                    break;
                case IfcStyledItem styled:
                    styled.getItem()?.AddInverse("StyledByItem", styled);
                    break;
            }
        }

        private static void AddAll(SET objects, string inverse, StepEntity relation)
        {
            if (objects == null) return;
            foreach (object item in objects) (item as StepEntity)?.AddInverse(inverse, relation);
        }
    }
}
