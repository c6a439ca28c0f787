// Replaces the STEP reader inside apstex's IFC toolbox: reads an ISO 10303-21 exchange file (header
// entities, DATA sections of "#n=ENTITY(...);" instances) into plain values for IfcModel.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace com.apstex.step.core
{
    /// <summary>Maps the upper-case names of the entity and defined types of com.apstex.ifctoolbox.ifc to their classes.</summary>
    internal static class Schema
    {
        private static readonly Dictionary<string, Type> s_types = typeof(Schema).Assembly.GetTypes()
            .Where(t => t.IsPublic && t.IsClass && !t.IsAbstract && t.Namespace == "com.apstex.ifctoolbox.ifc")
            .ToDictionary(t => t.Name.ToUpperInvariant());

        internal static Type Find(string name) => s_types.TryGetValue(name.ToUpperInvariant(), out Type type) ? type : null;
    }

    /// <summary>
    /// Parser of the exchange structure. Values come out as: null ($ and *), string (decoded), double, long,
    /// bool (.T./.F.), ENUM, Ref (#n), List&lt;object&gt; and Typed (IFCLABEL('x')).
    /// </summary>
    internal sealed class StepParser
    {
        internal sealed class Ref { internal int Id; }
        internal sealed class Typed { internal string Name; internal object Value; }
        internal sealed class Record { internal int Id; internal string Type; internal List<object> Args; }

        private readonly string m_text;
        private int m_pos;

        internal StepParser(string text) { m_text = text; }

        /// <summary>The schema names of FILE_SCHEMA, null if the header has none.</summary>
        internal List<string> Schemas { get; private set; }

        /// <summary>Reads the statements up to DATA (header only) or to the end, handing each instance to the sink.</summary>
        internal void Read(bool headerOnly, Action<Record> sink)
        {
            while (true)
            {
                Skip();
                if (m_pos >= m_text.Length) return;
                if (m_text[m_pos] == '#')
                {
                    int id = Id();
                    Skip(); Expect('='); Skip();
                    if (Peek() == '(') { SkipStatement(); continue; } // complex instance: not used by IFC
                    string type = Keyword();
                    Skip();
                    List<object> args = List();
                    Skip(); Expect(';');
                    sink(new Record { Id = id, Type = type, Args = args });
                    continue;
                }
                string keyword = Keyword();
                Skip();
                List<object> parameters = Peek() == '(' ? List() : null;
                Skip();
                if (Peek() == ';') m_pos++;
                if (keyword == "DATA" && headerOnly) return;
                if (keyword == "FILE_SCHEMA" && parameters != null && parameters.Count > 0)
                {
                    Schemas = (parameters[0] as List<object> ?? parameters).OfType<string>().ToList();
                }
                else if (keyword == "END-ISO-10303-21") return;
            }
        }

        private char Peek() => m_pos < m_text.Length ? m_text[m_pos] : '\0';

        private void Skip()
        {
            while (m_pos < m_text.Length)
            {
                char c = m_text[m_pos];
                if (char.IsWhiteSpace(c) || c == '\uFEFF') m_pos++;
                else if (c == '/' && m_pos + 1 < m_text.Length && m_text[m_pos + 1] == '*')
                {
                    int end = m_text.IndexOf("*/", m_pos + 2, StringComparison.Ordinal);
                    m_pos = end < 0 ? m_text.Length : end + 2;
                }
                else return;
            }
        }

        private void Expect(char c)
        {
            if (Peek() != c) throw Error("'" + c + "' expected");
            m_pos++;
        }

        private Exception Error(string message)
        {
            int line = 1;
            for (int i = 0; i < m_pos && i < m_text.Length; i++) if (m_text[i] == '\n') line++;
            return new FormatException("STEP file, line " + line + ": " + message);
        }

        private void SkipStatement()
        {
            while (m_pos < m_text.Length && m_text[m_pos] != ';')
            {
                if (m_text[m_pos] == '\'') String(); else m_pos++;
            }
            m_pos++;
        }

        private int Id()
        {
            m_pos++;
            int start = m_pos;
            while (char.IsDigit(Peek())) m_pos++;
            if (start == m_pos) throw Error("instance number expected");
            return int.Parse(m_text.Substring(start, m_pos - start), CultureInfo.InvariantCulture);
        }

        private string Keyword()
        {
            int start = m_pos;
            while (m_pos < m_text.Length && (char.IsLetterOrDigit(m_text[m_pos]) || m_text[m_pos] == '_' || m_text[m_pos] == '-' || m_text[m_pos] == '!')) m_pos++;
            if (start == m_pos) throw Error("unexpected '" + Peek() + "'");
            return m_text.Substring(start, m_pos - start).ToUpperInvariant();
        }

        private List<object> List()
        {
            Expect('(');
            List<object> list = new List<object>();
            Skip();
            if (Peek() == ')') { m_pos++; return list; }
            while (true)
            {
                list.Add(Value());
                Skip();
                char c = Peek();
                m_pos++;
                if (c == ')') return list;
                if (c != ',') { m_pos--; throw Error("',' or ')' expected"); }
            }
        }

        private object Value()
        {
            Skip();
            char c = Peek();
            switch (c)
            {
                case '$':
                case '*':
                    m_pos++;
                    return null;
                case '\'':
                    return String();
                case '"':
                    int end = m_text.IndexOf('"', m_pos + 1);
                    if (end < 0) throw Error("unterminated binary");
                    string binary = m_text.Substring(m_pos + 1, end - m_pos - 1);
                    m_pos = end + 1;
                    return binary;
                case '#':
                    return new Ref { Id = Id() };
                case '(':
                    return List();
                case '.':
                    int stop = m_text.IndexOf('.', m_pos + 1);
                    if (stop < 0) throw Error("unterminated enumeration");
                    string name = m_text.Substring(m_pos + 1, stop - m_pos - 1).Trim().ToUpperInvariant();
                    m_pos = stop + 1;
                    if (name == "T") return true;
                    if (name == "F") return false;
                    return new ENUM { value = name };
            }
            if (char.IsDigit(c) || c == '-' || c == '+') return Number();
            string type = Keyword();
            Skip();
            List<object> args = List();
            return new Typed { Name = type, Value = args.Count == 1 ? args[0] : args };
        }

        private object Number()
        {
            int start = m_pos;
            m_pos++;
            while (m_pos < m_text.Length && (char.IsDigit(m_text[m_pos]) || "+-.Ee".IndexOf(m_text[m_pos]) >= 0)) m_pos++;
            string text = m_text.Substring(start, m_pos - start);
            if (text.IndexOfAny(new[] { '.', 'E', 'e' }) < 0 && long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long integer))
                return integer;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double real)) return real;
            throw Error("bad number '" + text + "'");
        }

        private string String()
        {
            StringBuilder sb = new StringBuilder();
            m_pos++;
            while (true)
            {
                if (m_pos >= m_text.Length) throw Error("unterminated string");
                char c = m_text[m_pos++];
                if (c == '\'')
                {
                    if (Peek() != '\'') break;
                    m_pos++;
                }
                if (c != '\r' && c != '\n') sb.Append(c);
            }
            return Decode(sb.ToString());
        }

        /// <summary>Resolves the control directives of a string: \\, \S\, \P?\, \X\hh, \X2\...\X0\, \X4\...\X0\.</summary>
        internal static string Decode(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            // The \P?\ page directive is skipped and \S\ always adds 128 to the next character, so
            // such text always decodes as ISO 8859-1 (\S\D gives code 68 + 128 = 196). ISO
            // 10303-21 instead applies the ISO 8859 part that a \P selects to the \S\ escapes
            // after it.
            StringBuilder sb = new StringBuilder();
            int i = 0;
            while (i < s.Length)
            {
                if (s[i] != '\\') sb.Append(s[i++]);
                else if (At(s, i, "\\\\")) { sb.Append('\\'); i += 2; }
                else if (At(s, i, "\\X2\\") || At(s, i, "\\X4\\"))
                {
                    int digits = s[i + 2] == '2' ? 4 : 8;
                    for (i += 4; i + digits <= s.Length && !At(s, i, "\\X0\\"); i += digits)
                    {
                        int code = int.Parse(s.Substring(i, digits), NumberStyles.HexNumber);
                        sb.Append(digits == 4 ? ((char)code).ToString() : char.ConvertFromUtf32(code));
                    }
                    i += 4;
                }
                else if (At(s, i, "\\X\\") && i + 5 <= s.Length) { sb.Append((char)int.Parse(s.Substring(i + 3, 2), NumberStyles.HexNumber)); i += 5; }
                else if (At(s, i, "\\S\\") && i + 3 < s.Length) { sb.Append((char)(s[i + 3] + 128)); i += 4; }
                else if (At(s, i, "\\P") && i + 3 < s.Length && s[i + 3] == '\\') i += 4;
                else sb.Append(s[i++]);
            }
            return sb.ToString();
        }

        private static bool At(string s, int i, string token) => string.CompareOrdinal(s, i, token, 0, token.Length) == 0;
    }
}
