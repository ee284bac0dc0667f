// Stand-in for the Pixel Crushers Dialogue System (PixelCrushers.DialogueSystem): Lua. No interpreter: it
// runs the small part of Lua that dialogue entries' scripts and conditions use — calls of registered
// functions, Variable["name"] reads and writes, literals, comparisons, and/or/not, + - * / and ..
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using UnityEngine;

namespace PixelCrushers.DialogueSystem
{
    public static class Lua
    {
        public readonly struct Result
        {
            public readonly object value;
            public Result(object value) => this.value = value;
            public string asString => value is double d ? d.ToString(CultureInfo.InvariantCulture) : value?.ToString() ?? "nil";
        }

        private static readonly Dictionary<string, (object target, MethodInfo method)> Functions = new();
        private static readonly Dictionary<string, object> Variables = new();

        public static void RegisterFunction(string functionName, object target, MethodInfo method)
        {
            if (string.IsNullOrEmpty(functionName) || method == null) return;
            Functions[functionName] = (target, method);
        }

        public static void UnregisterFunction(string functionName)
        {
            if (functionName != null) Functions.Remove(functionName);
        }

        /// <summary>Runs statements (calls and Variable assignments), or "return expr"; gives the returned value.</summary>
        public static Result Run(string luaCode)
        {
            // A malformed statement or an unregistered function makes this stub's Run, and IsTrue
            // through it, throw. The Dialogue System's Lua.Run and Lua.IsTrue by default catch the
            // error, log it and carry on.
            if (string.IsNullOrWhiteSpace(luaCode)) return new Result(null);
            var p = new Parser(luaCode);
            object returned = null;
            while (!p.AtEnd)
            {
                if (p.Accept(";")) continue;
                if (p.Accept("return")) { returned = p.Expression(); continue; }
                if (p.Peek == "Variable" && p.PeekAt(1) == "[")
                {
                    int mark = p.Position;
                    p.Next(); p.Expect("[");
                    string name = Convert.ToString(p.Expression(), CultureInfo.InvariantCulture);
                    p.Expect("]");
                    if (p.Accept("=")) { Variables[name] = p.Expression(); continue; }
                    p.Position = mark;
                }
                p.Expression();
            }
            return new Result(returned);
        }

        /// <summary>True if the condition is blank or evaluates to neither false nor nil.</summary>
        public static bool IsTrue(string luaCondition) =>
            string.IsNullOrWhiteSpace(luaCondition) || IsTruthy(Run("return " + luaCondition).value);

        internal static bool IsTruthy(object value) => value != null && !(value is bool b && !b);

        private static object Call(string name, List<object> args)
        {
            if (!Functions.TryGetValue(name, out var function))
                throw new InvalidOperationException($"Lua: the function '{name}' is not registered.");
            var parameters = function.method.GetParameters();
            var values = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                object arg = i < args.Count ? args[i] : null;
                Type type = parameters[i].ParameterType;
                values[i] = arg == null ? (type.IsValueType ? Activator.CreateInstance(type) : null)
                    : type.IsInstanceOfType(arg) ? arg : Convert.ChangeType(arg, type, CultureInfo.InvariantCulture);
            }
            try { return Normalize(function.method.Invoke(function.target, values)); }
            catch (TargetInvocationException e) when (e.InnerException != null) { throw e.InnerException; }
        }

        /// <summary>Lua has one number type: every number is kept as a double.</summary>
        private static object Normalize(object value) =>
            value is sbyte or byte or short or ushort or int or uint or long or ulong or float or decimal
                ? Convert.ToDouble(value, CultureInfo.InvariantCulture) : value;

        private sealed class Parser
        {
            private readonly List<string> _tokens = new();
            public int Position;

            public Parser(string code)
            {
                int i = 0;
                while (i < code.Length)
                {
                    char c = code[i];
                    if (char.IsWhiteSpace(c)) { i++; continue; }
                    if (c == '-' && i + 1 < code.Length && code[i + 1] == '-') { while (i < code.Length && code[i] != '\n') i++; continue; }
                    int start = i;
                    if (c == '"' || c == '\'')
                    {
                        var sb = new System.Text.StringBuilder("\"");
                        for (i++; i < code.Length && code[i] != c; i++)
                            sb.Append(code[i] == '\\' && i + 1 < code.Length ? code[++i] switch { 'n' => '\n', 't' => '\t', var e => e } : code[i]);
                        if (i >= code.Length) throw new FormatException("Lua: unfinished string.");
                        i++;
                        _tokens.Add(sb.ToString());
                        continue;
                    }
                    if (char.IsDigit(c)) while (i < code.Length && (char.IsLetterOrDigit(code[i]) || code[i] == '.')) i++;
                    else if (char.IsLetter(c) || c == '_') while (i < code.Length && (char.IsLetterOrDigit(code[i]) || code[i] == '_' || code[i] == '.')) i++;
                    else if (i + 1 < code.Length && new[] { "==", "~=", "<=", ">=", ".." }.Contains(code.Substring(i, 2))) i += 2;
                    else i++;
                    _tokens.Add(code.Substring(start, i - start));
                }
            }

            public bool AtEnd => Position >= _tokens.Count;
            public string Peek => PeekAt(0);
            public string PeekAt(int offset) => Position + offset < _tokens.Count ? _tokens[Position + offset] : null;
            public string Next() => AtEnd ? throw new FormatException("Lua: unexpected end of code.") : _tokens[Position++];
            public bool Accept(string token) { if (Peek != token) return false; Position++; return true; }
            public void Expect(string token) { if (!Accept(token)) throw new FormatException($"Lua: expected '{token}' but found '{Peek ?? "end"}'."); }

            public object Expression() => Or();

            private object Or() { var l = And(); while (Accept("or")) { var r = And(); l = IsTruthy(l) ? l : r; } return l; }
            private object And() { var l = Not(); while (Accept("and")) { var r = Not(); l = IsTruthy(l) ? r : l; } return l; }
            private object Not() => Accept("not") ? !IsTruthy(Not()) : Comparison();

            private object Comparison()
            {
                var l = Concat();
                while (Peek is "==" or "~=" or "<" or ">" or "<=" or ">=")
                {
                    string op = Next();
                    var r = Concat();
                    l = op switch
                    {
                        "==" => Equals(l, r),
                        "~=" => !Equals(l, r),
                        _ => Compare(l, r) is int c && op switch { "<" => c < 0, ">" => c > 0, "<=" => c <= 0, _ => c >= 0 }
                    };
                }
                return l;
            }

            private static int Compare(object l, object r) => l is double a && r is double b ? a.CompareTo(b)
                : l is string s && r is string t ? string.CompareOrdinal(s, t)
                : throw new InvalidOperationException("Lua: attempt to compare values of different types.");

            private object Concat()
            {
                var l = Additive();
                while (Accept("..")) l = new Result(l).asString + new Result(Additive()).asString;
                return l;
            }

            private object Additive()
            {
                var l = Multiplicative();
                while (Peek is "+" or "-") { string op = Next(); double r = Number(Multiplicative()); l = op == "+" ? Number(l) + r : Number(l) - r; }
                return l;
            }

            private object Multiplicative()
            {
                var l = Unary();
                while (Peek is "*" or "/") { string op = Next(); double r = Number(Unary()); l = op == "*" ? Number(l) * r : Number(l) / r; }
                return l;
            }

            private object Unary() => Accept("-") ? -Number(Unary()) : Primary();

            private static double Number(object value) => value is double d ? d
                : value is string s && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d
                : throw new InvalidOperationException($"Lua: attempt to do arithmetic on a {(value == null ? "nil" : value.GetType().Name)} value.");

            private object Primary()
            {
                string token = Next();
                if (token == "(") { var v = Expression(); Expect(")"); return v; }
                if (token.StartsWith("\"")) return token.Substring(1);
                if (char.IsDigit(token[0])) return double.Parse(token, NumberStyles.Float, CultureInfo.InvariantCulture);
                if (token == "true") return true;
                if (token == "false") return false;
                if (token == "nil") return null;
                if (token == "Variable" && Accept("["))
                {
                    string name = Convert.ToString(Expression(), CultureInfo.InvariantCulture);
                    Expect("]");
                    return Variables.TryGetValue(name, out var value) ? value : null;
                }
                if ((char.IsLetter(token[0]) || token[0] == '_') && Accept("("))
                {
                    var args = new List<object>();
                    if (!Accept(")"))
                    {
                        do args.Add(Expression()); while (Accept(","));
                        Expect(")");
                    }
                    return Call(token, args);
                }
                throw new FormatException($"Lua: unexpected '{token}'.");
            }
        }
    }

    public static class SymbolExtensions
    {
        /// <summary>The method that the lambda calls, e.g. GetMethodInfo(() => Foo(0)).</summary>
        public static MethodInfo GetMethodInfo(Expression<Action> expression) =>
            expression.Body is MethodCallExpression call ? call.Method
                : throw new ArgumentException("The expression is not a method call.", nameof(expression));
    }
}
