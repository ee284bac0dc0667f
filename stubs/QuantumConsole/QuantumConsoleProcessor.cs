// Stand-in for Quantum Console (QFSW.QC): the command table, built by reflection over the loaded
// assemblies' [Command] members, and the parser that turns a typed line into a call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace QFSW.QC
{
    public static class QuantumConsoleProcessor
    {
        /// <summary>The start plays a standalone player build.</summary>
        private const CommandPlatform CurrentPlatform = CommandPlatform.Standalone | CommandPlatform.Builder;
        private const BindingFlags AllDeclared = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly;

        private static Dictionary<string, List<CommandData>> _table = new(StringComparer.OrdinalIgnoreCase);
        private static List<IQcSuggestor> _suggestors = new();

        public static bool TableGenerated { get; private set; }

        /// <summary>Builds the table once.</summary>
        public static void GenerateCommandTable()
        {
            // In this stub the table is built synchronously on the first call and is never
            // rebuilt; Quantum Console's GenerateCommandTable also takes options to build on a
            // background thread or to force a reload.
            if (!TableGenerated) Build();
        }

        private static void Build()
        {
            var table = new Dictionary<string, List<CommandData>>(StringComparer.OrdinalIgnoreCase);
            var suggestors = new List<IQcSuggestor>();
            foreach (var type in ScannedAssemblies().SelectMany(LoadableTypes))
            {
                if (type.ContainsGenericParameters) continue;
                if (typeof(IQcSuggestor).IsAssignableFrom(type) && !type.IsAbstract && !type.IsInterface && type.GetConstructor(Type.EmptyTypes) != null)
                    try { suggestors.Add((IQcSuggestor)Activator.CreateInstance(type)); }
                    catch (TargetInvocationException e) { UnityEngine.Debug.LogException(e.InnerException ?? e); }
                foreach (var member in type.GetMembers(AllDeclared))
                    foreach (var attribute in member.GetCustomAttributes<CommandAttribute>())
                        if ((attribute.SupportedPlatforms & CurrentPlatform) != 0)
                            foreach (var command in CreateCommands(member, attribute))
                            {
                                if (!table.TryGetValue(command.CommandName, out var list))
                                    table[command.CommandName] = list = new List<CommandData>();
                                list.Add(command);
                            }
            }
            _table = table;
            _suggestors = suggestors;
            TableGenerated = true;
        }

        /// <summary>The stand-ins' assembly and every loaded assembly that references it (the game's is "Game").</summary>
        private static IEnumerable<Assembly> ScannedAssemblies()
        {
            var own = typeof(CommandAttribute).Assembly;
            var loaded = AppDomain.CurrentDomain.GetAssemblies().ToList();
            if (loaded.All(a => a.GetName().Name != "Game"))
                try { loaded.Add(Assembly.Load("Game")); } catch (Exception) { }
            return loaded.Where(a => a == own || a.GetReferencedAssemblies().Any(r => r.Name == own.GetName().Name)).Distinct();
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        private static IEnumerable<CommandData> CreateCommands(MemberInfo member, CommandAttribute attribute)
        {
            string name = string.IsNullOrWhiteSpace(attribute.Alias) ? member.Name : attribute.Alias.Trim();
            string description = member.GetCustomAttribute<CommandDescriptionAttribute>()?.Description ?? attribute.Description;
            switch (member)
            {
                // Generic methods are left out, so they cannot be run in this stub; Quantum
                // Console registers them as generic commands whose type arguments are typed in
                // angle brackets after the name.
                case MethodInfo method when !method.ContainsGenericParameters:
                    var parameters = method.GetParameters();
                    int optional = parameters.Reverse().TakeWhile(p => p.HasDefaultValue).Count();
                    for (int omitted = 0; omitted <= optional; omitted++)
                    {
                        var typed = parameters.Take(parameters.Length - omitted).ToArray();
                        yield return new CommandData(name, description, method, attribute.MonoTarget, method.IsStatic,
                            typed, typed.Select(p => p.ParameterType).ToArray(), omitted);
                    }
                    break;
                case PropertyInfo property:
                    var accessor = property.GetMethod ?? property.SetMethod;
                    if (property.CanRead)
                        yield return new CommandData(name, description, property, attribute.MonoTarget, accessor.IsStatic, Array.Empty<ParameterInfo>(), Type.EmptyTypes, 0);
                    if (property.CanWrite)
                        yield return new CommandData(name, description, property, attribute.MonoTarget, accessor.IsStatic, null, new[] { property.PropertyType }, 0);
                    break;
                case FieldInfo field:
                    yield return new CommandData(name, description, field, attribute.MonoTarget, field.IsStatic, Array.Empty<ParameterInfo>(), Type.EmptyTypes, 0);
                    if (!field.IsInitOnly && !field.IsLiteral)
                        yield return new CommandData(name, description, field, attribute.MonoTarget, field.IsStatic, null, new[] { field.FieldType }, 0);
                    break;
            }
        }

        /// <summary>Every entry of the table, default-parameter forms included.</summary>
        public static IEnumerable<CommandData> GetAllCommands()
        {
            GenerateCommandTable();
            return _table.Values.SelectMany(list => list).ToList();
        }

        /// <summary>The commands without the forms that only fill in default parameters.</summary>
        public static IEnumerable<CommandData> GetUniqueCommands() => GetAllCommands().Where(c => c.IsUnique).ToList();

        /// <summary>Parses a typed line, picks the overload for its arguments, runs it and returns its result.</summary>
        public static object InvokeCommand(string commandString)
        {
            GenerateCommandTable();
            var tokens = Tokenize(commandString ?? "");
            if (tokens.Count == 0) throw new ArgumentException("No command was given.");
            if (!TryMatchName(tokens, out string name, out int used))
                throw new ArgumentException($"No command found with the name '{tokens[0].Text}'. Type 'help' to list the commands.");

            string[] args = tokens.Skip(used).Select(t => t.Text).ToArray();
            var overloads = _table[name].Where(c => c.ParamCount == args.Length)
                .OrderBy(c => c.ParamTypes.Count(t => t == typeof(string))).ToList();
            if (overloads.Count == 0)
                throw new ArgumentException($"No overload of '{name}' takes {args.Length} argument{(args.Length == 1 ? "" : "s")}. Usage: "
                    + string.Join(" | ", _table[name].Where(c => c.IsUnique).Select(c => c.CommandSignature)));

            string firstError = null;
            foreach (var command in overloads)
            {
                var values = new object[args.Length];
                string error = null;
                for (int i = 0; i < args.Length && error == null; i++)
                    if (!TryParse(args[i], command.ParamTypes[i], out values[i]))
                        error = $"Could not parse '{args[i]}' as {TypeName(command.ParamTypes[i])} for parameter '{command.Parameters?[i].Name ?? "value"}' of '{name}'."
                            + (EnumNames(command.ParamTypes[i]) is string names ? $" Expected one of: {names}." : "");
                if (error == null) return command.Invoke(values);
                firstError ??= error;
            }
            throw new ArgumentException(firstError);
        }

        private readonly struct Token
        {
            public readonly string Text;
            public readonly bool Quoted;
            public Token(string text, bool quoted) { Text = text; Quoted = quoted; }
        }

        /// <summary>Splits on whitespace; "double quotes" keep spaces, and \" or \\ escape inside them.</summary>
        private static List<Token> Tokenize(string line)
        {
            var tokens = new List<Token>();
            int i = 0;
            while (i < line.Length)
            {
                if (char.IsWhiteSpace(line[i])) { i++; continue; }
                var sb = new StringBuilder();
                if (line[i] == '"')
                {
                    i++;
                    while (i < line.Length && line[i] != '"')
                    {
                        if (line[i] == '\\' && i + 1 < line.Length && (line[i + 1] == '"' || line[i + 1] == '\\')) i++;
                        sb.Append(line[i++]);
                    }
                    if (i >= line.Length) throw new ArgumentException("A quoted argument is not closed.");
                    i++;
                    tokens.Add(new Token(sb.ToString(), true));
                }
                else
                {
                    while (i < line.Length && !char.IsWhiteSpace(line[i])) sb.Append(line[i++]);
                    tokens.Add(new Token(sb.ToString(), false));
                }
            }
            return tokens;
        }

        /// <summary>The longest run of leading unquoted words that names a command (names may hold spaces).</summary>
        private static bool TryMatchName(List<Token> tokens, out string name, out int used)
        {
            int unquoted = tokens.TakeWhile(t => !t.Quoted).Count();
            for (used = unquoted; used > 0; used--)
            {
                name = string.Join(" ", tokens.Take(used).Select(t => t.Text));
                if (_table.ContainsKey(name)) return true;
            }
            name = null;
            return false;
        }

        private static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            var underlying = Nullable.GetUnderlyingType(type);
            if (underlying != null)
            {
                if (text.Equals("null", StringComparison.OrdinalIgnoreCase)) return true;
                type = underlying;
            }
            if (type == typeof(string) || type == typeof(object)) { value = text; return true; }
            if (type == typeof(bool))
            {
                if (bool.TryParse(text, out bool b) || text is "1" or "0") { value = b || text == "1"; return true; }
                return false;
            }
            if (type.IsEnum)
            {
                string match = Enum.GetNames(type).FirstOrDefault(n => n == text)
                               ?? Enum.GetNames(type).FirstOrDefault(n => n.Equals(text, StringComparison.OrdinalIgnoreCase));
                if (match != null) { value = Enum.Parse(type, match); return true; }
                if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long number)) { value = Enum.ToObject(type, number); return true; }
                return false;
            }
            if (type == typeof(char)) { if (text.Length == 1) value = text[0]; return text.Length == 1; }
            if (type.IsPrimitive || type == typeof(decimal))
            {
                try { value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture); return true; }
                catch (Exception e) when (e is FormatException or OverflowException) { return false; }
            }
            // Any other type fails to parse in this stub. Commands whose parameters are vectors,
            // colours, arrays, lists, or GameObject or Component references therefore never match
            // an overload, and each such call ends in the parse error. Quantum Console has parsers
            // for these types.
            return false;
        }

        internal static string TypeName(Type type) =>
            Nullable.GetUnderlyingType(type) is Type u ? TypeName(u) + "?" : type.Name;

        private static string EnumNames(Type type) =>
            (Nullable.GetUnderlyingType(type) ?? type) is { IsEnum: true } e ? string.Join(", ", Enum.GetNames(e)) : null;

        /// <summary>
        /// Suggestions for a partly typed line: command names while the name is typed, then the values the
        /// suggestors offer for the parameter being typed (by its tags and type).
        /// </summary>
        public static IEnumerable<IQcSuggestion> GetSuggestions(string partialLine, SuggestorOptions options = default)
        {
            GenerateCommandTable();
            partialLine ??= "";
            var tokens = Tokenize(partialLine.Count(c => c == '"') % 2 == 1 ? partialLine + "\"" : partialLine);
            bool typingNew = partialLine.Length > 0 && char.IsWhiteSpace(partialLine[^1]);
            if (!TryMatchName(tokens, out string name, out int used) || (used == tokens.Count && !typingNew))
            {
                string prefix = string.Join(" ", tokens.Select(t => t.Text)) + (typingNew ? " " : "");
                return _table.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(k => k, StringComparer.OrdinalIgnoreCase).Select(k => (IQcSuggestion)new RawSuggestion(k)).ToList();
            }

            int index = tokens.Count - used - (typingNew ? 0 : 1);
            string prompt = typingNew ? "" : tokens[^1].Text;
            var parameter = _table[name].Where(c => c.Parameters != null && c.ParamCount > index)
                .OrderByDescending(c => c.ParamCount).FirstOrDefault();
            if (parameter == null) return Enumerable.Empty<IQcSuggestion>();
            var info = parameter.Parameters[index];
            var context = new SuggestionContext
            {
                Prompt = prompt,
                TargetType = info.ParameterType,
                Tags = info.GetCustomAttributes<SuggestorTagAttribute>().SelectMany(a => a.GetSuggestorTags()).ToArray()
            };
            return _suggestors.SelectMany(s => s.GetSuggestions(context, options)).ToList();
        }
    }

    /// <summary>The console's own commands.</summary>
    internal static class BuiltInCommands
    {
        [Command("help", "Lists the commands with their descriptions; with a name, shows that command's forms and parameters.")]
        private static string Help(string commandName = "")
        {
            var commands = QuantumConsoleProcessor.GetUniqueCommands()
                .Where(c => string.IsNullOrEmpty(commandName) || c.CommandName.Equals(commandName, StringComparison.OrdinalIgnoreCase))
                .OrderBy(c => c.CommandName, StringComparer.OrdinalIgnoreCase).ToList();
            if (commands.Count == 0) return $"No command found with the name '{commandName}'.";
            var sb = new StringBuilder(string.IsNullOrEmpty(commandName) ? $"{commands.Count} command{(commands.Count == 1 ? "" : "s")}:" : "");
            foreach (var command in commands)
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(command.CommandSignature);
                if (command.HasDescription) sb.Append(" — ").Append(command.CommandDescription);
                if (string.IsNullOrEmpty(commandName) || command.Parameters == null) continue;
                foreach (var p in command.Parameters)
                {
                    sb.Append("\n  ").Append(p.Name).Append(" (").Append(QuantumConsoleProcessor.TypeName(p.ParameterType)).Append(')');
                    if (p.GetCustomAttribute<CommandParameterDescriptionAttribute>() is { } d) sb.Append(": ").Append(d.Description);
                }
            }
            return sb.ToString();
        }
    }
}
