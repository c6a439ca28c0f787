// Replaces the IKVM runtime types java.lang.Class and java.util.Iterator that apstex's IFC toolbox
// (a Java library converted for .NET) hands to its callers: only what the add-in uses.
using System;

namespace java.lang
{
    /// <summary>A runtime type, as given to IfcModel.getCollection; made from a System.Type by an explicit cast.</summary>
    public sealed class Class
    {
        private Class(Type type) { Type = type; }

        public Type Type { get; }

        public static explicit operator Class(Type type) => type == null ? null : new Class(type);

        public override string ToString() => Type.FullName;
    }
}

namespace java.util
{
    /// <summary>Walks a collection once: hasNext() tells whether next() has another element.</summary>
    public interface Iterator
    {
        bool hasNext();
        object next();
    }
}
