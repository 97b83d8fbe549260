using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using IronPython.Hosting;
using LANLETRA.ProRender.Framework.Logging;
using LANLETRA.ProRender.Framework.Maths;
using Microsoft.Scripting.Hosting;

namespace LANLETRA.ProRender.CADKit.Scripting
{
    /// <summary>
    /// Python (IronPython) behind IScriptEngine. Values set by name live in one scope, where
    /// expressions and recorded lines run. Property sets and method calls are recorded as Python
    /// lines in the command log (CommandLog), so a log can be replayed line by line. A value whose
    /// Python form names a type (enums, Color, Vector3, Vector2) brings the type into the scope
    /// and records its import line once, before the first line that uses it.
    /// </summary>
    public class ScriptEngine : IScriptEngine
    {
        private readonly Microsoft.Scripting.Hosting.ScriptEngine _engine;
        private readonly ScriptScope _scope;
        private readonly HashSet<Type> _importedTypes = new HashSet<Type>();
        private readonly object _lock = new object();

        public ScriptEngine()
        {
            _engine = Python.CreateEngine();
            _scope = _engine.CreateScope();

            // Makes the framework's namespaces importable, as the recorded import lines need.
            _engine.Runtime.LoadAssembly(typeof(Color).Assembly);
        }

        public void SetValue(string name, object value)
        {
            lock (_lock)
            {
                _scope.SetVariable(name, value);
            }
        }

        /// <summary>
        /// Null for a name that holds no value.
        /// </summary>
        public object GetValue(string name)
        {
            lock (_lock)
            {
                return _scope.TryGetVariable(name, out object value) ? value : null;
            }
        }

        /// <summary>
        /// Runs a Python expression or statement in the scope; an expression gives its value, a
        /// statement null.
        /// </summary>
        public object Execute(string expression)
        {
            lock (_lock)
            {
                return _engine.Execute(expression, _scope);
            }
        }

        /// <summary>
        /// Records "target.property = value", e.g. Floor.ShadowIntensity = 0.5.
        /// </summary>
        public void RecordPropertySet(string target, string property, object value)
        {
            lock (_lock)
            {
                Record(JoinIdentifiers(target, property) + " = " + FormatValue(value));
            }
        }

        /// <summary>
        /// Records "target.method(args)", e.g. Decals["Logo"].SetSize(0.2, 0.1).
        /// </summary>
        public void RecordMethodCall(string target, string method, params object[] args)
        {
            lock (_lock)
            {
                Record(FormatCall(target, method, args));
            }
        }

        /// <summary>
        /// Records the call with the comment after it on the same line.
        /// </summary>
        public void RecordCommentedMethodCall(string target, string method, string comment, params object[] args)
        {
            lock (_lock)
            {
                Record(FormatCall(target, method, args) + "  # " + comment.Replace("\r", " ").Replace("\n", " "));
            }
        }

        /// <summary>
        /// "a.b"
        /// </summary>
        public string JoinIdentifiers(string a, string b)
        {
            return a + "." + b;
        }

        /// <summary>
        /// "a[index]" with the index as a Python value: Decals["Logo"], Items[2].
        /// </summary>
        public string FormatIndexer(string identifier, object index)
        {
            lock (_lock)
            {
                return identifier + "[" + FormatValue(index) + "]";
            }
        }

        private string FormatCall(string target, string method, object[] args)
        {
            var formatted = (args ?? new object[0]).Select(FormatValue);
            return JoinIdentifiers(target, method) + "(" + string.Join(", ", formatted) + ")";
        }

        private void Record(string line)
        {
            CommandLog.Record(line);
        }

        private string FormatValue(object value)
        {
            switch (value)
            {
                case null:
                    return "None";
                case bool b:
                    return b ? "True" : "False";
                case string s:
                    return FormatString(s);
                case char c:
                    return FormatString(c.ToString());
                case float f:
                    return FormatFloat(f.ToString("R", CultureInfo.InvariantCulture), float.IsNaN(f), float.IsInfinity(f), f < 0);
                case double d:
                    return FormatFloat(d.ToString("R", CultureInfo.InvariantCulture), double.IsNaN(d), double.IsInfinity(d), d < 0);
                case decimal m:
                    return m.ToString(CultureInfo.InvariantCulture);
                case Enum e:
                    return FormatEnum(e);
                case Color color:
                    Import(typeof(Color));
                    return color.ToPython();
                case Vector3 v:
                    Import(typeof(Vector3));
                    return "Vector3(" + FormatValue(v.X) + ", " + FormatValue(v.Y) + ", " + FormatValue(v.Z) + ")";
                case Vector2 v:
                    Import(typeof(Vector2));
                    return "Vector2(" + FormatValue(v.X) + ", " + FormatValue(v.Y) + ")";
                case IConvertible integer when IsInteger(value.GetType()):
                    return integer.ToString(CultureInfo.InvariantCulture);
            }

            throw new NotSupportedException($"ScriptEngine: a value of type '{value.GetType().FullName}' has no Python form.");
        }

        private static bool IsInteger(Type type)
        {
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Adds ".0" where the number would otherwise read as a Python int: 1 gives 1.0.
        /// </summary>
        private static string FormatFloat(string text, bool isNaN, bool isInfinity, bool negative)
        {
            if (isNaN)
            {
                return "float('nan')";
            }

            if (isInfinity)
            {
                return negative ? "float('-inf')" : "float('inf')";
            }

            return text.IndexOfAny(new[] { '.', 'E', 'e' }) < 0 ? text + ".0" : text;
        }

        private static string FormatString(string s)
        {
            var builder = new StringBuilder("\"");

            foreach (char c in s)
            {
                switch (c)
                {
                    case '\\': builder.Append("\\\\"); break;
                    case '"': builder.Append("\\\""); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\r': builder.Append("\\r"); break;
                    case '\t': builder.Append("\\t"); break;
                    default:
                        if (char.IsControl(c))
                        {
                            builder.Append("\\x").Append(((int)c).ToString("x2"));
                        }
                        else
                        {
                            builder.Append(c);
                        }
                        break;
                }
            }

            return builder.Append('"').ToString();
        }

        /// <summary>
        /// AnimationType.Turntable; a combination of flags joins its names with " | ".
        /// </summary>
        private string FormatEnum(Enum value)
        {
            Type type = value.GetType();
            string typeName = Import(type);

            var names = value.ToString().Split(new[] { ", " }, StringSplitOptions.None);

            if (names.Any(n => n.Length == 0 || !(char.IsLetter(n[0]) || n[0] == '_')))
            {
                throw new NotSupportedException($"ScriptEngine: '{value}' is no named value of '{type.FullName}'.");
            }

            return string.Join(" | ", names.Select(n => typeName + "." + n));
        }

        /// <summary>
        /// Brings the outermost type declaring the given type into the scope with an import line,
        /// run and recorded the first time only, and returns the name under which the type is
        /// reached (Outer.Inner for a nested type).
        /// </summary>
        private string Import(Type type)
        {
            Type outer = type;
            string name = type.Name;

            while (outer.DeclaringType != null)
            {
                outer = outer.DeclaringType;
                name = outer.Name + "." + name;
            }

            if (_importedTypes.Add(outer))
            {
                string line = "from " + outer.Namespace + " import " + outer.Name;

                _engine.Runtime.LoadAssembly(outer.Assembly);
                _engine.Execute(line, _scope);
                Record(line);
            }

            return name;
        }
    }
}
