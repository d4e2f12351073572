// Stand-in for the command-line parser library RJH.CommandLineHelper, which can't be had here:
// written from its callers in src/ImportRR.cs, with only the members that they call.
namespace RJH.CommandLineHelper
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Reflection;
    using System.Text;

    /// <summary>
    /// Marks a property as a command-line switch.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class CommandLineSwitchAttribute : Attribute
    {
        public CommandLineSwitchAttribute(string name, string description)
            : this(name, string.Empty, description)
        {
        }

        public CommandLineSwitchAttribute(string name, string placeholder, string description)
        {
            this.Name = name;
            this.Placeholder = placeholder;
            this.Description = description;
        }

        public string Name { get; private set; }

        public string Placeholder { get; private set; }

        public string Description { get; private set; }
    }

    /// <summary>
    /// Gives a switch a second, usually shorter, name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class CommandLineAliasAttribute : Attribute
    {
        public CommandLineAliasAttribute(string alias)
        {
            this.Alias = alias;
        }

        public string Alias { get; private set; }
    }

    /// <summary>
    /// Sets the switch properties of a target object from a command line.
    /// </summary>
    public class Parser
    {
        private readonly string commandLine;

        private readonly object target;

        public Parser(string commandLine, object target)
        {
            this.commandLine = commandLine;
            this.target = target;
        }

        public void Parse()
        {
            List<string> tokens = Split(this.commandLine);

            // The first token is the program itself.
            for (int i = 1; i < tokens.Count; i++)
            {
                string token = tokens[i];
                if (token.Length < 2 || (token[0] != '/' && token[0] != '-'))
                {
                    continue;
                }

                int colon = token.IndexOf(':');
                string name = colon < 0 ? token.Substring(1) : token.Substring(1, colon - 1);
                PropertyInfo property = this.FindSwitch(name);
                if (property == null)
                {
                    continue;
                }

                if (property.PropertyType == typeof(bool))
                {
                    property.SetValue(this.target, true);
                    continue;
                }

                string value;
                if (colon >= 0)
                {
                    value = token.Substring(colon + 1);
                }
                else if (i + 1 < tokens.Count)
                {
                    value = tokens[++i];
                }
                else
                {
                    continue;
                }

                property.SetValue(this.target, Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture));
            }
        }

        public void ShowHelp(string title)
        {
            Console.WriteLine(title);
            Console.WriteLine();
            foreach (PropertyInfo property in this.target.GetType().GetProperties())
            {
                CommandLineSwitchAttribute sw = property.GetCustomAttribute<CommandLineSwitchAttribute>();
                if (sw == null)
                {
                    continue;
                }

                CommandLineAliasAttribute alias = property.GetCustomAttribute<CommandLineAliasAttribute>();
                string names = "/" + sw.Name + (alias == null ? string.Empty : ", /" + alias.Alias) + " " + sw.Placeholder;
                Console.WriteLine("  {0,-26} {1}", names.Trim(), sw.Description);
            }
        }

        /// <summary>
        /// Splits the command line at blanks; double quotes group a token.
        /// </summary>
        private static List<string> Split(string commandLine)
        {
            List<string> tokens = new List<string>();
            StringBuilder token = null;
            bool quoted = false;
            foreach (char c in commandLine)
            {
                if (c == '"')
                {
                    quoted = !quoted;
                    token = token ?? new StringBuilder();
                }
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (token != null)
                    {
                        tokens.Add(token.ToString());
                        token = null;
                    }
                }
                else
                {
                    token = (token ?? new StringBuilder()).Append(c);
                }
            }

            if (token != null)
            {
                tokens.Add(token.ToString());
            }

            return tokens;
        }

        private PropertyInfo FindSwitch(string name)
        {
            foreach (PropertyInfo property in this.target.GetType().GetProperties())
            {
                CommandLineSwitchAttribute sw = property.GetCustomAttribute<CommandLineSwitchAttribute>();
                CommandLineAliasAttribute alias = property.GetCustomAttribute<CommandLineAliasAttribute>();
                if (sw != null && (string.Equals(sw.Name, name, StringComparison.OrdinalIgnoreCase)
                    || (alias != null && string.Equals(alias.Alias, name, StringComparison.OrdinalIgnoreCase))))
                {
                    return property;
                }
            }

            return null;
        }
    }
}
