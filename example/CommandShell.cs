// The start's command part: runs PowerShell-style command lines (Verb-Noun -Name value -Switch) against the
// stand-in farm, binding parameters and printing output the way PowerShell does, in a simple form.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Reflection;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace RenmeTo.Example
{
    /// <summary>
    /// Derives from MarshalByRefObject, so code in another application domain calls this instance
    /// through a proxy. The command table is filled once in the constructor and then read by every
    /// Run.
    /// </summary>
    public class CommandShell : MarshalByRefObject
    {
        /// <summary>
        /// Marks a parameter as valid in every set. It is also the only candidate set when a cmdlet
        /// names no sets of its own.
        /// </summary>
        private const string AllSets = ParameterAttribute.AllParameterSets;
        private readonly TextWriter output, error;
        /// <summary>
        /// Keys are "Verb-Noun" and are compared ignoring case, so "new-spsite" finds New-SPSite.
        /// If a later type has the same verb and noun, it replaces the earlier one, so the second
        /// assembly's cmdlets win over this assembly's.
        /// </summary>
        private readonly Dictionary<string, Type> commands = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

        // Knows the product's cmdlets (ZentaRel.RenmeTo) and SharePoint's own few (this assembly).
        public CommandShell(TextWriter output, TextWriter error)
        {
            this.output = output;
            this.error = error;
            // Assembly.Load throws when the named assembly cannot be found, so the shell cannot be
            // built without it.
            foreach (var assembly in new[] { typeof(CommandShell).Assembly, Assembly.Load("ZentaRel.RenmeTo") })
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    // Keeps the types that did load, so one type that cannot load does not hide
                    // every cmdlet of its assembly.
                    types = e.Types.Where(t => t != null).ToArray(); // Mono cannot load a few web types
                }
                // Abstract bases are skipped because Activator cannot create them. Types without
                // CmdletAttribute are skipped too, because they have no command name.
                foreach (var type in types.Where(t => !t.IsAbstract && typeof(Cmdlet).IsAssignableFrom(t)))
                {
                    var cmdlet = type.GetCustomAttribute<CmdletAttribute>();
                    if (cmdlet != null)
                    {
                        commands[cmdlet.VerbName + "-" + cmdlet.NounName] = type;
                    }
                }
            }
        }

        /// <summary>
        /// A null lease means the remoting proxy never expires.
        /// </summary>
        public override object InitializeLifetimeService() => null; // lives as long as its domain

        /// <summary>
        /// Walks from folder up through its parents and stops at the first one holding the solution
        /// file, then returns that folder's src subfolder. For example, from repo/example/bin it
        /// returns repo/src. It returns null when no ancestor holds the file.
        /// </summary>
        public static string FindHiveRoot(string folder)
        {
            for (var dir = new DirectoryInfo(folder); dir != null; dir = dir.Parent)
            {
                if (File.Exists(Path.Combine(dir.FullName, "RenmeTo.sln")))
                {
                    return Path.Combine(dir.FullName, "src");
                }
            }
            return null;
        }

        // Creates the stand-in farm in this shell's application domain, with Central Administration's root site,
        // and deploys the solution to it: the package is added and its farm features that activate on deployment
        // are activated.
        public void CreateFarm(string hiveRoot, string centralAdministrationUrl = "http://localhost:2016/")
        {
            var farm = SPFarm.Create(hiveRoot, centralAdministrationUrl);
            SPAdministrationWebApplication.Local.Sites.Add("/", null, null);
            farm.Solutions.Add("zentarel.renmeto.wsp", new Guid("bd8e7290-db6e-4f35-8c4f-bee623d18472"));
            // Only farm-scoped definitions flagged ActivateOnDefault are activated. The false here
            // is in the place where Enable-SPFeature passes its -Force switch, so activation is
            // not forced.
            foreach (var definition in farm.FeatureDefinitions.Where(d => d.Scope == SPFeatureScope.Farm && d.ActivateOnDefault))
            {
                SPWebService.AdministrationService.Features.Add(definition.Id, false);
            }
        }

        // Runs one line; false when it wrote an error or failed. Blank and comment lines do nothing.
        public bool Run(string line)
        {
            // A new Runtime is made for each line, so -Verbose and the failure flag never carry
            // over to the next line. The empty command name makes tokenizing errors print without
            // a "Command : " prefix.
            var runtime = new Runtime(this, "");
            try
            {
                var tokens = Tokenize(line);
                if (tokens.Count == 0)
                {
                    return true;
                }
                // The command is set before binding, so binding errors are prefixed with the
                // command name as the user typed it.
                runtime.Command = tokens[0].Text;
                if (!commands.TryGetValue(runtime.Command, out Type type))
                {
                    throw new Exception("The term '" + runtime.Command + "' is not recognized as the name of a cmdlet, function, script file, or operable program. Check the spelling of the name, or if a path was included, verify that the path is correct and try again.");
                }
                var cmdlet = (Cmdlet)Activator.CreateInstance(type);
                // Binding happens before the runtime is attached to the cmdlet, and it can set
                // runtime.Verbose. If binding fails, the exception skips creating and invoking any
                // further state on the cmdlet.
                Bind(cmdlet, tokens.Skip(1).ToList(), runtime);
                cmdlet.CommandRuntime = runtime;
                cmdlet.Invoke();
            }
            catch (Exception e)
            {
                // Unwraps the wrappers that reflection adds around constructor and setter
                // exceptions, so the real message is shown.
                while (e is TargetInvocationException && e.InnerException != null)
                {
                    e = e.InnerException;
                }
                // Any exception becomes one error line and a false result. This covers an unknown
                // command, bad quoting, a binding error, or a failing cmdlet.
                runtime.Fail(e.Message);
                // The stack trace is shown only if -Verbose was already bound when the failure
                // happened. A tokenizing error therefore never shows it.
                runtime.WriteVerbose(e.StackTrace); // where it failed, with -Verbose
            }
            // The result is also false when the cmdlet called WriteError without throwing.
            return !runtime.Failed;
        }

        private sealed class Runtime : ICommandRuntime
        {
            private readonly CommandShell shell;
            public string Command;
            public bool Verbose, Failed;

            public Runtime(CommandShell shell, string command)
            {
                this.shell = shell;
                Command = command;
            }

            public void WriteObject(object sendToPipeline) => shell.Print(sendToPipeline);
            /// <summary>
            /// An error record does not stop the cmdlet. It only marks the line as failed, and the
            /// cmdlet runs on.
            /// </summary>
            public void WriteError(ErrorRecord errorRecord) => Fail(errorRecord.ToString());
            public void WriteWarning(string text) => shell.error.WriteLine("WARNING: " + text);

            public void WriteVerbose(string text)
            {
                if (Verbose)
                {
                    shell.error.WriteLine("VERBOSE: " + text);
                }
            }

            public void Fail(string message)
            {
                Failed = true;
                // Prints lines such as "New-SPSite : message". The prefix is left out while the
                // command name is still empty.
                shell.error.WriteLine(Command.Length > 0 ? Command + " : " + message : message);
            }
        }

        /// <summary>
        /// Quoted is true when any part of the token was quoted. StartsQuoted is true only when its
        /// first character opens a quote.
        /// </summary>
        private sealed class Token
        {
            public string Text;
            public bool Quoted, StartsQuoted;
            /// <summary>
            /// So -Url is a parameter, but '-Url', -5 and a lone - are values, which lets negative
            /// numbers pass as arguments.
            /// </summary>
            public bool IsParameter => !StartsQuoted && Text.Length > 1 && Text[0] == '-' && (char.IsLetter(Text[1]) || Text[1] == '_');

            public object Value() => Value(Text);

            // $true, $false and $null unless quoted; otherwise the text.
            public object Value(string text)
            {
                // The match ignores case, so $TRUE works. A quoted '$true' stays text, and
                // ConvertTo then has to parse it.
                if (!Quoted)
                {
                    switch (text.ToLowerInvariant())
                    {
                        case "$true": return true;
                        case "$false": return false;
                        case "$null": return null;
                    }
                }
                return text;
            }
        }

        // Splits at white space; '...' ('' inside = ') and "..." ("" or `" inside = ") quote; # starts a comment.
        private static List<Token> Tokenize(string line)
        {
            var tokens = new List<Token>();
            int i = 0;
            while (true)
            {
                while (i < line.Length && char.IsWhiteSpace(line[i]))
                {
                    i++;
                }
                // A # starts a comment only where a token would begin. Inside a token, as in a#b,
                // it is kept as text.
                if (i >= line.Length || line[i] == '#')
                {
                    return tokens;
                }
                // Only the first character counts here: -Name'x' is still a parameter token, while
                // 'x'y is not.
                var token = new Token { StartsQuoted = line[i] == '\'' || line[i] == '"' };
                var text = new StringBuilder();
                // A token runs until unquoted white space. Quoted white space is consumed by the
                // inner loop, so adjacent parts join: ab'c d'e gives "abc de".
                while (i < line.Length && !char.IsWhiteSpace(line[i]))
                {
                    char c = line[i++];
                    if (c != '\'' && c != '"')
                    {
                        text.Append(c);
                        continue;
                    }
                    token.Quoted = true;
                    for (bool closed = false; !closed; )
                    {
                        if (i >= line.Length)
                        {
                            // The message names the quote character that was left open.
                            throw new Exception("The string is missing the terminator: " + c + ".");
                        }
                        // A quote closes the string only when the next character is not the same
                        // quote. A doubled quote is one literal quote, so 'it''s' gives it's.
                        if (line[i] == c && (i + 1 >= line.Length || line[i + 1] != c))
                        {
                            closed = true;
                            i++;
                            continue;
                        }
                        // Skips the first of a doubled quote, or a backtick inside double quotes,
                        // and then appends the following character as it is. So "a`"b" gives a"b,
                        // and a backtick as the last character is appended itself.
                        if (line[i] == c || (c == '"' && line[i] == '`' && i + 1 < line.Length))
                        {
                            i++;
                        }
                        text.Append(line[i++]);
                    }
                }
                token.Text = text.ToString();
                tokens.Add(token);
            }
        }

        /// <summary>
        /// Stands for one public property with at least one ParameterAttribute. Names holds the
        /// property name first, then its aliases.
        /// </summary>
        private sealed class Param
        {
            public PropertyInfo Property;
            public string[] Names;
            public ParameterAttribute[] Attributes;
            public bool IsSwitch => Property.PropertyType == typeof(SwitchParameter);

            // This parameter's attribute in the set, or null when it is not in it.
            public ParameterAttribute In(string set) =>
                Attributes.FirstOrDefault(a => a.ParameterSetName == set) ?? Attributes.FirstOrDefault(a => a.ParameterSetName == AllSets);
        }

        // Binds named, then positional arguments, chooses the parameter set and checks mandatory parameters.
        private static void Bind(Cmdlet cmdlet, List<Token> args, Runtime runtime)
        {
            var type = cmdlet.GetType();
            // Only public instance properties that carry ParameterAttribute take part in binding.
            var parameters = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Select(p => new Param
                {
                    Property = p,
                    Attributes = p.GetCustomAttributes<ParameterAttribute>().ToArray(),
                    Names = new[] { p.Name }.Concat(p.GetCustomAttribute<AliasAttribute>()?.AliasNames ?? new string[0]).ToArray()
                })
                .Where(p => p.Attributes.Length > 0).ToList();
            // The attribute is always present, because the constructor registers only types that
            // carry it.
            string defaultSet = type.GetCustomAttribute<CmdletAttribute>().DefaultParameterSetName;
            // Collects each set named by any parameter, plus the default set, leaving out null and
            // the all-sets name. For example, attributes for ById, ByName and all sets give the
            // candidates ById and ByName.
            var candidates = parameters.SelectMany(p => p.Attributes).Select(a => a.ParameterSetName)
                .Concat(new[] { defaultSet }).Where(s => s != null && s != AllSets).Distinct().ToList();
            // When there are no named sets, In(AllSets) finds every parameter through its all-sets
            // attribute.
            if (candidates.Count == 0)
            {
                candidates.Add(AllSets);
            }

            var bound = new List<Param>();
            var positional = new List<Token>();
            for (int i = 0; i < args.Count; i++)
            {
                var token = args[i];
                // Values are bound by position only after all named ones, wherever they stand. In
                // X -Url u Y, the positionals are X and Y, because -Url takes u.
                if (!token.IsParameter)
                {
                    positional.Add(token);
                    continue;
                }
                // -Name:value splits at the first colon. -Force:$false gives the name Force and
                // the inline value "$false", and that value keeps the token's Quoted flag.
                string name = token.Text.Substring(1);
                int colon = name.IndexOf(':');
                string inline = colon < 0 ? null : name.Substring(colon + 1);
                name = colon < 0 ? name : name.Substring(0, colon);
                // The shell handles -Verbose itself, and only by its full name. A bare -Verbose
                // means true, and -Verbose:$false turns it off.
                if (name.Equals("Verbose", StringComparison.OrdinalIgnoreCase))
                {
                    runtime.Verbose = inline == null || (bool)Convert(token.Value(inline), typeof(bool), name);
                    continue;
                }
                var parameter = Find(parameters, name);
                // The check compares the resolved Param, so using a name and then its alias or
                // prefix also counts as a repeat.
                if (bound.Contains(parameter))
                {
                    throw new Exception("Cannot bind parameter because parameter '" + parameter.Property.Name + "' is specified more than once. To provide multiple values to parameters that can accept multiple values, use the array syntax. For example, \"-parameter value1,value2,value3\".");
                }
                object value;
                // An inline value wins, so -Force:$false turns a switch off. A switch never takes
                // the next token, so in -Force x, the x is positional.
                if (inline != null)
                {
                    value = token.Value(inline);
                }
                else if (parameter.IsSwitch)
                {
                    value = true;
                }
                else if (i + 1 < args.Count && !args[i + 1].IsParameter)
                {
                    value = args[++i].Value();
                }
                else
                {
                    throw new Exception("Missing an argument for parameter '" + parameter.Property.Name + "'. Specify a parameter of type '" + parameter.Property.PropertyType + "' and try again.");
                }
                Set(cmdlet, parameter, value);
                bound.Add(parameter);
            }
            // Drops each set in which some bound parameter is not valid. For example, -Identity
            // valid only in ById leaves just ById.
            candidates = candidates.Where(s => bound.All(p => p.In(s) != null)).ToList();

            // When no set remains, positionals are skipped here, and the set choice below then
            // fails.
            if (positional.Count > 0 && candidates.Count > 0)
            {
                // Positions of the default set first, then of the other sets that are still possible.
                var slots = candidates.OrderBy(s => s == defaultSet ? 0 : 1)
                    .Select(s => parameters.Where(p => !bound.Contains(p) && !p.IsSwitch && p.In(s)?.Position >= 0)
                        .OrderBy(p => p.In(s).Position).ToList())
                    .ToList();
                // Takes the first list with enough positions and binds the arguments to it in
                // order. For example, two arguments and a default set with only position 0 fall
                // through to the next set that has two positions.
                var fit = slots.FirstOrDefault(l => l.Count >= positional.Count);
                if (fit == null)
                {
                    // No list fits, so the longest list is shorter than the argument count. The
                    // error names the first argument past it: with a longest list of one and
                    // arguments A and B, it names B.
                    throw new Exception("A positional parameter cannot be found that accepts argument '" + positional[slots.Max(l => l.Count)].Text + "'.");
                }
                for (int k = 0; k < positional.Count; k++)
                {
                    Set(cmdlet, fit[k], positional[k].Value());
                    bound.Add(fit[k]);
                }
                // Positional binding can narrow the sets again.
                candidates = candidates.Where(s => bound.All(p => p.In(s) != null)).ToList();
            }

            Func<string, List<Param>> missing = s => parameters.Where(p => !bound.Contains(p) && p.In(s)?.Mandatory == true).ToList();
            var satisfied = candidates.Where(s => missing(s).Count == 0).ToList();
            // Uses the only remaining set if there is one. Otherwise it uses the default set if it
            // is still possible, even when that set lacks mandatory parameters, which then fails
            // below. Otherwise it uses the only set whose mandatory parameters are all bound, and
            // if there is no such single set, it fails.
            string chosen = candidates.Count == 1 ? candidates[0]
                : candidates.Contains(defaultSet) ? defaultSet
                : satisfied.Count == 1 ? satisfied[0] : null;
            if (chosen == null)
            {
                throw new Exception("Parameter set cannot be resolved using the specified named parameters.");
            }
            if (missing(chosen).Count > 0)
            {
                throw new Exception("Cannot process command because of one or more missing mandatory parameters: " + string.Join(" ", missing(chosen).Select(p => p.Property.Name)) + ".");
            }
            // Only PSCmdlet exposes ParameterSetName, and the value may be the all-sets name.
            if (cmdlet is PSCmdlet psCmdlet)
            {
                psCmdlet.ParameterSetName = chosen;
            }
        }

        // By name or alias, case-insensitive; an unambiguous prefix also matches.
        private static Param Find(List<Param> parameters, string name)
        {
            // A single exact match wins. Otherwise names are matched by prefix. With Url and
            // UserName, -Ur finds Url, while -U is ambiguous.
            var exact = parameters.Where(p => p.Names.Any(n => n.Equals(name, StringComparison.OrdinalIgnoreCase))).ToList();
            var matches = exact.Count == 1 ? exact : parameters.Where(p => p.Names.Any(n => n.StartsWith(name, StringComparison.OrdinalIgnoreCase))).ToList();
            if (matches.Count == 0)
            {
                throw new Exception("A parameter cannot be found that matches parameter name '" + name + "'.");
            }
            if (matches.Count > 1)
            {
                throw new Exception("Parameter cannot be processed because the parameter name '" + name + "' is ambiguous. Possible matches include: " + string.Join(" ", matches.Select(p => "-" + p.Property.Name)) + ".");
            }
            return matches[0];
        }

        private static void Set(Cmdlet cmdlet, Param parameter, object value) =>
            parameter.Property.SetValue(cmdlet, Convert(value, parameter.Property.PropertyType, parameter.Property.Name));

        private static object Convert(object value, Type type, string name)
        {
            try
            {
                // A Nullable<T> property is converted to T, and null stays null.
                return ConvertTo(value, Nullable.GetUnderlyingType(type) ?? type);
            }
            catch (Exception e)
            {
                while (e is TargetInvocationException && e.InnerException != null)
                {
                    e = e.InnerException;
                }
                // Wraps any conversion failure in a message that names the parameter and its
                // declared type.
                throw new Exception("Cannot bind parameter '" + name + "'. Cannot convert value \"" + value + "\" to type \"" + type + "\". Error: \"" + e.Message + "\"");
            }
        }

        // value is a string, a bool or null, as Token.Value gives it.
        private static object ConvertTo(object value, Type type)
        {
            // Values already of the target type pass unchanged. A bool into a bool property is one
            // example.
            if (value == null || type.IsInstanceOfType(value))
            {
                return value;
            }
            if (type == typeof(SwitchParameter))
            {
                // A switch accepts whatever bool accepts, so -Force:0 turns it off.
                return new SwitchParameter((bool)ConvertTo(value, typeof(bool)));
            }
            // From here on, a bool value is used as its text "True" or "False".
            string text = value.ToString();
            if (type == typeof(string))
            {
                return text;
            }
            if (type == typeof(bool))
            {
                // bool.TryParse ignores case. Otherwise any number counts, with nonzero meaning
                // true: "1" gives true and "0.0" gives false.
                if (bool.TryParse(text, out bool b))
                {
                    return b;
                }
                if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                {
                    return d != 0;
                }
                throw new FormatException("Boolean parameters accept only Boolean values and numbers, such as $True, $False, 1 or 0.");
            }
            if (type.IsEnum)
            {
                // Only names are matched, ignoring case after trimming, so a numeric value such as
                // "1" throws.
                string match = Enum.GetNames(type).FirstOrDefault(n => n.Equals(text.Trim(), StringComparison.OrdinalIgnoreCase));
                if (match == null)
                {
                    throw new FormatException("Unable to match the identifier name " + text + " to a valid enumerator name. Specify one of the following enumerator names and try again: " + string.Join(", ", Enum.GetNames(type)));
                }
                return Enum.Parse(type, match);
            }
            if (type == typeof(Guid))
            {
                return Guid.Parse(text);
            }
            if (type.IsPrimitive || type == typeof(decimal))
            {
                // The invariant culture makes "1.5" parse the same on every machine. A bool
                // converted to an int gives 1 or 0.
                return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            }
            // Any other type needs a public constructor that takes one string, such as Uri's.
            var ctor = type.GetConstructor(new[] { typeof(string) });
            if (ctor == null)
            {
                throw new InvalidCastException("No conversion from System.String exists.");
            }
            return ctor.Invoke(new object[] { text });
        }

        // Scalars as they are, collections item by item, other objects as "Name : Value" lines and a blank line.
        private void Print(object value)
        {
            if (value == null)
            {
                return;
            }
            // Strings are checked before IEnumerable, so they are not printed character by
            // character.
            if (value is string || value is Enum || value is decimal || value is Guid || value is DateTime || value is Uri || value.GetType().IsPrimitive)
            {
                output.WriteLine(value);
                return;
            }
            if (value is IEnumerable items)
            {
                // Nested collections flatten, so each leaf item is printed. Dictionary entries
                // print as Key and Value blocks.
                foreach (object item in items)
                {
                    Print(item);
                }
                return;
            }
            var properties = value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0).ToList();
            if (properties.Count == 0)
            {
                output.WriteLine(value);
                return;
            }
            // Pads names to the longest one. With the properties Name and Id, the width is 4,
            // giving lines like "Id   : 5".
            int width = properties.Max(p => p.Name.Length);
            foreach (var property in properties)
            {
                object v = property.GetValue(value);
                // Collection values print comma-joined in braces. A null value leaves the text
                // after " : " empty.
                string text = v is IEnumerable e && !(v is string) ? "{" + string.Join(", ", e.Cast<object>()) + "}" : v?.ToString();
                output.WriteLine(property.Name.PadRight(width) + " : " + text);
            }
            // A blank line separates one printed object from the next.
            output.WriteLine();
        }
    }
}
