// Stand-in for the Quantum Console's command table: registers commands ([Command] methods found by reflection, or TryAddCommand) and runs typed lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace QFSW.QC
{
    /// <summary>One command: a static method under a console name.</summary>
    public sealed class CommandData
    {
        public readonly MethodInfo MethodData;
        public readonly string CommandName;
        public readonly string CommandDescription;
        public readonly ParameterInfo[] Parameters;
        /// <summary>How many words the command needs at least: the parameters before the first optional one.</summary>
        public readonly int RequiredParameterCount;

        public CommandData(MethodInfo methodData, string commandName = null, string commandDescription = null)
        {
            MethodData = methodData;
            CommandName = commandName ?? methodData.Name;
            CommandDescription = commandDescription;
            Parameters = methodData.GetParameters();
            RequiredParameterCount = Parameters.Count(p => !p.IsOptional);
        }
    }

    /// <summary>
    /// The console's commands and its line runner. A line is the command's name and then one word per parameter;
    /// words are split at spaces, and "double quotes" make one word of text with spaces (or an empty one).
    /// Optional parameters left off take their defaults; a name with overloads picks the one that takes that
    /// many words.
    /// </summary>
    public static class QuantumConsoleProcessor
    {
        private static readonly List<CommandData> Commands = new List<CommandData>();
        private static readonly HashSet<Assembly> Scanned = new HashSet<Assembly>();

        /// <summary>
        /// Adds a command; false when the method is not static or the name already has a command taking any of
        /// the same word counts (so a method registered twice stands once).
        /// </summary>
        public static bool TryAddCommand(CommandData command)
        {
            if (!command.MethodData.IsStatic || command.MethodData.ContainsGenericParameters
                || Commands.Any(c => c.CommandName == command.CommandName
                    && c.RequiredParameterCount <= command.Parameters.Length
                    && command.RequiredParameterCount <= c.Parameters.Length))
                return false;
            Commands.Add(command);
            return true;
        }

        /// <summary>Every command, after looking for [Command] methods in assemblies loaded since the last look.</summary>
        public static IReadOnlyList<CommandData> GetAllCommands()
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!Scanned.Add(assembly)
                    || (assembly != typeof(CommandAttribute).Assembly
                        && !assembly.GetReferencedAssemblies().Any(a => a.Name == typeof(CommandAttribute).Assembly.GetName().Name)))
                    continue;
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type type in types)
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        foreach (CommandAttribute attribute in method.GetCustomAttributes<CommandAttribute>())
                            TryAddCommand(new CommandData(method, attribute.Alias, attribute.Description));
            }
            return Commands;
        }

        /// <summary>
        /// Runs one line and returns what the command returned. An unknown command, a wrong number of words or
        /// a word that is not the parameter's type throws an ArgumentException that says so; a fault inside the
        /// command comes out as a TargetInvocationException around it.
        /// </summary>
        public static object InvokeCommand(string commandString)
        {
            List<string> words = SplitWords(commandString);
            if (words.Count == 0)
                return null;
            string name = words[0];
            int count = words.Count - 1;
            List<CommandData> named = GetAllCommands().Where(c => c.CommandName == name).ToList();
            if (named.Count == 0)
                throw new ArgumentException($"unknown command '{name}' ('help' lists the commands)");
            CommandData command = named.FirstOrDefault(c => count >= c.RequiredParameterCount && count <= c.Parameters.Length);
            if (command == null)
                throw new ArgumentException($"'{name}' does not take {count} argument(s); usage: "
                    + string.Join(" or ", named.Select(Usage)));
            object[] args = new object[command.Parameters.Length];
            for (int i = 0; i < args.Length; i++)
            {
                ParameterInfo parameter = command.Parameters[i];
                if (i >= count)
                    args[i] = Type.Missing;
                else if (!TryParse(words[i + 1], parameter.ParameterType, out args[i]))
                    throw new ArgumentException($"'{words[i + 1]}' is not a valid {parameter.ParameterType.Name} for "
                        + $"'{parameter.Name}'; usage: {Usage(command)}");
            }
            return command.MethodData.Invoke(null, args);
        }

        private static List<string> SplitWords(string line)
        {
            var words = new List<string>();
            var word = new StringBuilder();
            bool quoted = false, inWord = false;
            foreach (char c in line ?? "")
            {
                if (c == '"')
                {
                    quoted = !quoted;
                    inWord = true;
                }
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (inWord) words.Add(word.ToString());
                    word.Clear();
                    inWord = false;
                }
                else
                {
                    word.Append(c);
                    inWord = true;
                }
            }
            if (quoted)
                throw new ArgumentException("a quote is not closed");
            if (inWord) words.Add(word.ToString());
            return words;
        }

        private static bool TryParse(string word, Type type, out object value)
        {
            value = null;
            try
            {
                value = type == typeof(string) ? word
                    : type.IsEnum ? Enum.Parse(type, word, true)
                    : Convert.ChangeType(word, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException || e is InvalidCastException)
            {
                return false;
            }
        }

        private static string Usage(CommandData command) =>
            string.Join(" ", new[] { command.CommandName }.Concat(command.Parameters.Select(p => p.IsOptional
                ? $"[{p.Name}={(p.DefaultValue is string s ? "\"" + s + "\"" : Convert.ToString(p.DefaultValue, CultureInfo.InvariantCulture))}]"
                : $"<{p.Name}>")));

        [Command("help", "lists the commands, or those with the given name")]
        private static string Help(string command = "")
        {
            var text = new StringBuilder();
            foreach (CommandData c in GetAllCommands().Where(c => command.Length == 0 || c.CommandName == command)
                         .OrderBy(c => c.CommandName, StringComparer.Ordinal).ThenBy(c => c.Parameters.Length))
            {
                text.Append(Usage(c));
                if (!string.IsNullOrEmpty(c.CommandDescription)) text.Append(" - ").Append(c.CommandDescription);
                text.AppendLine();
                foreach (ParameterInfo p in c.Parameters)
                {
                    var description = p.GetCustomAttribute<CommandParameterDescriptionAttribute>();
                    text.AppendLine($"    {p.Name} ({p.ParameterType.Name}){(description != null ? ": " + description.Description : "")}");
                }
            }
            return text.Length == 0 ? $"unknown command '{command}'" : text.ToString().TrimEnd();
        }
    }
}
