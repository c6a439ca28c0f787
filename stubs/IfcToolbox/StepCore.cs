// Replaces com.apstex.step.core of apstex's IFC toolbox: the ISO 10303-21 values the add-in names
// (LIST, SET, DOUBLE; INTEGER, STRING, BOOLEAN, ENUM under the IFC defined types) and StepEntity, the
// base of the entity classes, which keeps an instance's attribute list as read and its inverse relations.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace com.apstex.step.core
{
    /// <summary>Aggregate of entities, values or aggregates; size(), get(i), iterator() and foreach.</summary>
    public abstract class AGGREGATE : IEnumerable
    {
        internal readonly List<object> items = new List<object>();

        /// <summary>The element type a defined aggregate type fixes (IfcLineIndex: IfcPositiveInteger).</summary>
        internal virtual Type ElementType => null;

        public int size() => items.Count;
        public object get(int index) => items[index];
        public java.util.Iterator iterator() => new ItemIterator(items);
        public IEnumerator GetEnumerator() => items.GetEnumerator();
        public override string ToString() => "(" + string.Join(",", items) + ")";

        private sealed class ItemIterator : java.util.Iterator
        {
            private readonly List<object> m_items;
            private int m_next;
            internal ItemIterator(List<object> items) { m_items = items; }
            public bool hasNext() => m_next < m_items.Count;
            public object next() => m_next < m_items.Count ? m_items[m_next++] : throw new InvalidOperationException("no more elements");
        }
    }

    public class LIST : AGGREGATE { }

    public class SET : AGGREGATE { }

    /// <summary>A REAL (or NUMBER) value; Convert.ToDouble works on it.</summary>
    public class DOUBLE : IConvertible
    {
        internal double value;
        public double getValue() => value;
        public override string ToString() => value.ToString("R", CultureInfo.InvariantCulture);

        public TypeCode GetTypeCode() => TypeCode.Double;
        public double ToDouble(IFormatProvider provider) => value;
        public bool ToBoolean(IFormatProvider provider) => Convert.ToBoolean(value);
        public byte ToByte(IFormatProvider provider) => Convert.ToByte(value);
        public char ToChar(IFormatProvider provider) => Convert.ToChar(value);
        public DateTime ToDateTime(IFormatProvider provider) => Convert.ToDateTime(value);
        public decimal ToDecimal(IFormatProvider provider) => Convert.ToDecimal(value);
        public short ToInt16(IFormatProvider provider) => Convert.ToInt16(value);
        public int ToInt32(IFormatProvider provider) => Convert.ToInt32(value);
        public long ToInt64(IFormatProvider provider) => Convert.ToInt64(value);
        public sbyte ToSByte(IFormatProvider provider) => Convert.ToSByte(value);
        public float ToSingle(IFormatProvider provider) => Convert.ToSingle(value);
        public string ToString(IFormatProvider provider) => value.ToString(provider);
        public object ToType(Type conversionType, IFormatProvider provider) => Convert.ChangeType(value, conversionType, provider);
        public ushort ToUInt16(IFormatProvider provider) => Convert.ToUInt16(value);
        public uint ToUInt32(IFormatProvider provider) => Convert.ToUInt32(value);
        public ulong ToUInt64(IFormatProvider provider) => Convert.ToUInt64(value);
    }

    /// <summary>An INTEGER value.</summary>
    public class INTEGER
    {
        internal int value;
        public int getValue() => value;
        public override string ToString() => value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>A STRING value, kept decoded (\X\, \X2\, \X4\, \S\ and '' resolved).</summary>
    public class STRING
    {
        internal string value;
        public string getDecodedValue() => value;
        public override string ToString() => value;
    }

    /// <summary>A BOOLEAN value (.T. or .F.).</summary>
    public class BOOLEAN
    {
        internal bool value;
        public bool getValue() => value;
        public override string ToString() => value ? "true" : "false";
    }

    /// <summary>An enumeration value such as .ELEMENT. (and the LOGICAL .U.), by its name.</summary>
    public class ENUM
    {
        internal string value;
        public override string ToString() => value;
    }

    /// <summary>Base of the entity classes: the attributes in schema order, and the inverse relations.</summary>
    public class StepEntity
    {
        internal object[] attributes = new object[0];
        internal int line;
        private Dictionary<string, SET> m_inverses;

        /// <summary>The instance name #n of the entity in the file read.</summary>
        public int getStepLineNumber() => line;

        /// <summary>The attribute at position i as T (null if absent or of another type); element types for aggregates.</summary>
        protected T A<T>(int i, params Type[] elementTypes) where T : class => Attr(i, typeof(T), elementTypes) as T;

        /// <summary>The attribute at position i, its plain values made into the given type (kept for later calls).</summary>
        protected object Attr(int i, Type type, params Type[] elementTypes)
        {
            if (i >= attributes.Length) return null;
            return attributes[i] = ValueMaker.Make(attributes[i], type, elementTypes, 0);
        }

        /// <summary>The inverse relation of that name, null where there is none.</summary>
        protected SET Inverse(string name) => m_inverses != null && m_inverses.TryGetValue(name, out SET set) ? set : null;

        internal void AddInverse(string name, object relation)
        {
            if (m_inverses == null) m_inverses = new Dictionary<string, SET>();
            if (!m_inverses.TryGetValue(name, out SET set)) m_inverses[name] = set = new SET();
            if (!set.items.Contains(relation)) set.items.Add(relation);
        }

        public override string ToString() => "#" + line + "=" + GetType().Name.ToUpperInvariant();
    }

    /// <summary>Turns the plain values read (string, double, long, bool, lists, typed values) into value objects.</summary>
    internal static class ValueMaker
    {
        internal static object Make(object raw, Type type, Type[] elementTypes, int level)
        {
            switch (raw)
            {
                case StepParser.Typed typed:
                    return Make(typed.Value, Schema.Find(typed.Name) ?? type, Type.EmptyTypes, 0);
                case List<object> list:
                    AGGREGATE aggregate = New<AGGREGATE>(type, typeof(LIST));
                    Type elementType = aggregate.ElementType ?? (level < elementTypes.Length ? elementTypes[level] : null);
                    foreach (object item in list) aggregate.items.Add(Make(item, elementType, elementTypes, level + 1));
                    return aggregate;
                case string text:
                    STRING s = New<STRING>(type, typeof(STRING)); s.value = text; return s;
                case double real:
                    DOUBLE d = New<DOUBLE>(type, typeof(DOUBLE)); d.value = real; return d;
                case long integer when type == null || !typeof(DOUBLE).IsAssignableFrom(type):
                    INTEGER n = New<INTEGER>(type, typeof(INTEGER)); n.value = (int)integer; return n;
                case long integer:
                    DOUBLE r = New<DOUBLE>(type, typeof(DOUBLE)); r.value = integer; return r;
                case bool flag:
                    BOOLEAN b = New<BOOLEAN>(type, typeof(BOOLEAN)); b.value = flag; return b;
                default:
                    return raw;
            }
        }

        private static T New<T>(Type wanted, Type fallback) where T : class =>
            (T)Activator.CreateInstance(wanted != null && typeof(T).IsAssignableFrom(wanted) && !wanted.IsAbstract ? wanted : fallback);
    }
}
