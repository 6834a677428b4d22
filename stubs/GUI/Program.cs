// Stand-in for the GUI program (a host that can't be had here): a console program that connects to the kernel over .NET Remoting, registers a session and runs typed lines as the GUI's remote commands (syntax in the README).
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using System.Text.RegularExpressions;
using org.symefen.lumos.Kernel.Command;
using org.symefen.lumos.Kernel.GUISession;
using org.symefen.lumos.Kernel.Net;

namespace GUI
{
    /// <summary>
    /// GUI.exe [kernel host] [session name]: serves its ConnectionManager on 9191, registers a NETWORK
    /// session at the kernel's session manager and runs each typed line until "quit" or the end of stdin.
    /// </summary>
    public static class Program
    {
        private static readonly object printLock = new object();
        private static readonly List<object> results = new List<object>();
        private static ISession session;

        public static void Print(string line)
        {
            lock (printLock)
                Console.WriteLine(line);
        }

        public static void Main(string[] args)
        {
            string host = args.Length > 0 ? args[0] : "127.0.0.1";
            string name = args.Length > 1 ? args[1] : "GUI";
            var server = new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full };
            var properties = new Hashtable { ["port"] = NetConstants.CONNECTIONMANAGER_LISTEN_PORT };
            ChannelServices.RegisterChannel(new TcpChannel(properties, new BinaryClientFormatterSinkProvider(), server), false);
            RemotingServices.Marshal(new ConnectionManager(), "ConnectionManager");
            var manager = (IGUISessionManager)Activator.GetObject(typeof(IGUISessionManager), "tcp://" + host + ":" + NetConstants.SESSIONMANAGER_LISTEN_PORT + "/" + SessionManager.REMOTING_URI);
            session = manager.registerSession(name, new[] { "127.0.0.1" }, EConnectionType.NETWORK);
            foreach (string producer in session.MessageProducers)
                foreach (string message in session.getProducersMessages(producer))
                    session.registerMessageListener(null, producer, message);
            Print("session " + name + " registered at " + host);
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                try
                {
                    run(split(line));
                }
                catch (Exception e)
                {
                    Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                    Print("error: " + inner.GetType().Name + ": " + inner.Message);
                }
            }
            manager.deregisterSession(name);
            Print("session " + name + " closed");
        }

        /// <summary>Words split at blanks; "..." keeps blanks in a word.</summary>
        private static List<string> split(string line)
        {
            return Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Cast<Match>()
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
        }

        /// <summary>
        /// &lt;factory&gt; &lt;command&gt; [arg ...] | &lt;reference&gt; [member [arg ...]] | new &lt;type&gt; [arg ...];
        /// the result is kept as $1, $2, ...
        /// </summary>
        private static void run(List<string> words)
        {
            if (words.Count == 0)
                return;
            object result;
            if (words[0] == "new" && words.Count > 1)
                result = invoke(findType(words[1]).GetConstructors(), null, words.Skip(2).ToList());
            else if (isReference(words[0]))
                result = words.Count == 1 ? resolve(words[0]) : member(resolve(words[0]), words[1], words.Skip(2).ToList());
            else if (words.Count > 1)
            {
                // For the kernel's factory the words take the parameter types of the method the command runs.
                MethodInfo method = words[0] == "Kernel" ? typeof(KernelCommandFactory).GetMethods().FirstOrDefault(c => c.Name == words[1]) : null;
                ParameterInfo[] parameters = method?.GetParameters() ?? new ParameterInfo[0];
                object[] values = words.Skip(2).Select((w, i) => convert(w, i < parameters.Length ? parameters[i].ParameterType : null)).ToArray();
                result = session.getCommandInstance(words[0], words[1]).execute(values);
            }
            else
                throw new ArgumentException("<factory> <command> [arg ...] | $n|session [member [arg ...]] | new <type> [arg ...] | quit");
            results.Add(result);
            show("$" + results.Count, result);
        }

        private static bool isReference(string word)
        {
            return Regex.IsMatch(word, @"^(\$\d+|session)([.\[]|$)");
        }

        /// <summary>$n or session, then .Member (property, field or method without arguments) or [index] (or [key]) any number of times.</summary>
        private static object resolve(string reference)
        {
            Match match = Regex.Match(reference, @"^(?:\$(\d+)|session)((?:\.\w+|\[[^\]]*\])*)$");
            if (!match.Success)
                throw new ArgumentException("not a reference: " + reference);
            object value = match.Groups[1].Success ? results[int.Parse(match.Groups[1].Value) - 1] : session;
            foreach (Match step in Regex.Matches(match.Groups[2].Value, @"\.(\w+)|\[([^\]]*)\]"))
            {
                if (step.Groups[1].Success)
                    value = member(value, step.Groups[1].Value, new List<string>());
                else if (value is IDictionary dictionary)
                    value = dictionary.Keys.Cast<object>().Where(k => k.ToString() == step.Groups[2].Value).Select(k => dictionary[k]).First();
                else
                    value = ((IEnumerable)value).Cast<object>().ElementAt(int.Parse(step.Groups[2].Value));
            }
            return value;
        }

        /// <summary>What a GUI sees of a kernel object first: its IGUI... interfaces, then the type and its other interfaces.</summary>
        private static IEnumerable<T> members<T>(Type type, Func<Type, IEnumerable<T>> get)
        {
            Type[] interfaces = type.GetInterfaces();
            return interfaces.Where(i => i.Name.StartsWith("IGUI")).Concat(new[] { type })
                .Concat(interfaces.Where(i => !i.Name.StartsWith("IGUI"))).SelectMany(get);
        }

        /// <summary>Calls a method (by name and argument count), or gets a property or field (no argument) or sets it (one).</summary>
        private static object member(object target, string name, List<string> args)
        {
            Type type = target.GetType();
            MethodBase[] methods = members(type, t => t.GetMethods()).Where(m => m.Name == name && m.GetParameters().Length == args.Count).ToArray();
            if (methods.Length > 0)
                return invoke(methods, target, args);
            PropertyInfo property = members(type, t => t.GetProperties()).FirstOrDefault(p => p.Name == name && p.GetIndexParameters().Length == 0);
            // Through the accessor methods: Mono's PropertyInfo.GetValue crashes on some properties of a remote object.
            if (property != null && args.Count == 1)
                property.GetSetMethod().Invoke(target, new[] { convert(args[0], property.PropertyType) });
            if (property != null && args.Count <= 1)
                return property.GetGetMethod().Invoke(target, null);
            FieldInfo field = type.GetField(name);
            if (field != null && args.Count == 0)
                return field.GetValue(target);
            throw new MissingMemberException(type.Name, name);
        }

        /// <summary>The first of the methods or constructors whose parameter types all words convert to.</summary>
        private static object invoke(IEnumerable<MethodBase> candidates, object target, List<string> args)
        {
            Exception error = new MissingMethodException("no method or constructor with " + args.Count + " argument(s)");
            foreach (MethodBase candidate in candidates.Where(c => c.GetParameters().Length == args.Count))
            {
                object[] values;
                try
                {
                    ParameterInfo[] parameters = candidate.GetParameters();
                    values = args.Select((w, i) => convert(w, parameters[i].ParameterType)).ToArray();
                }
                catch (Exception e)
                {
                    error = e;
                    continue;
                }
                return candidate is ConstructorInfo constructor ? constructor.Invoke(values) : candidate.Invoke(target, values);
            }
            throw error;
        }

        private static Type findType(string name)
        {
            Assembly kernel = typeof(ISession).Assembly;
            return new[] { kernel }.Concat(kernel.GetReferencedAssemblies().Select(Assembly.Load)).SelectMany(a => a.GetExportedTypes())
                .FirstOrDefault(t => t.Name == name || t.FullName == name) ?? throw new TypeLoadException("no type " + name);
        }

        /// <summary>
        /// A word as a value of the type: a reference, null, @file for bytes (the file's content), a comma list (array or list), or what the
        /// type's converter makes of the text (numbers, true/false, enum names, ...). Without a type:
        /// a number, true/false or the text.
        /// </summary>
        private static object convert(string word, Type type)
        {
            Type element = type == null ? null : type.IsArray ? type.GetElementType()
                : type.IsGenericType && type.IsAssignableFrom(typeof(List<>).MakeGenericType(type.GetGenericArguments()[0])) ? type.GetGenericArguments()[0] : null;
            if (isReference(word))
            {
                object value = resolve(word);
                if (type == null || value == null || type.IsInstanceOfType(value))
                    return value;
                if (element == null)
                    return convert(value.ToString(), type);
            }
            if (word == "null")
                return null;
            if (type == typeof(byte[]) && word.StartsWith("@"))
                return File.ReadAllBytes(word.Substring(1));
            if (type == null || type == typeof(object))
                return int.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i
                    : double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d
                    : bool.TryParse(word, out bool b) ? b : (object)word;
            if (element != null)
            {
                object[] items = word.Length == 0 ? new object[0] : word.Split(',').Select(w => convert(w, element)).ToArray();
                Array array = Array.CreateInstance(element, items.Length);
                Array.Copy(items, array, items.Length);
                return type.IsArray ? array : Activator.CreateInstance(typeof(List<>).MakeGenericType(element), array);
            }
            TypeConverter converter = TypeDescriptor.GetConverter(Nullable.GetUnderlyingType(type) ?? type);
            if (!converter.CanConvertFrom(typeof(string)))
                throw new ArgumentException("a " + type.Name + " is not made of \"" + word + "\": refer to a result ($n) or build it with new");
            return converter.ConvertFromInvariantString(word);
        }

        /// <summary>A collection one item a line, numbered from 0; anything else on one line.</summary>
        private static void show(string label, object value)
        {
            if (value is IEnumerable items && !(value is string))
            {
                List<object> list = items.Cast<object>().ToList();
                Print(label + " = " + list.Count + " item(s)");
                for (int i = 0; i < list.Count; i++)
                    Print("  [" + i + "] " + describe(list[i]));
            }
            else
                Print(label + " = " + describe(value));
        }

        /// <summary>A remote object by its ID and name, a value without its own text by its properties and fields.</summary>
        private static string describe(object value)
        {
            if (value == null)
                return "null";
            Type type = value.GetType();
            bool remote = RemotingServices.IsTransparentProxy(value);
            if (!remote && value.ToString() != type.ToString())
                return value.ToString();
            var properties = members(type, t => t.GetProperties()).Where(p => p.GetIndexParameters().Length == 0 && p.CanRead
                && (!remote || p.Name == "ID" || p.Name == "Name")).GroupBy(p => p.Name).Select(g => g.First());
            var fields = remote ? new FieldInfo[0] : type.GetFields();
            return type.Name + string.Concat(properties.Select(p => " " + p.Name + "=" + valueOf(p, value)))
                + string.Concat(fields.Select(f => " " + f.Name + "=" + f.GetValue(value)));
        }

        private static object valueOf(PropertyInfo property, object target)
        {
            try
            {
                return property.GetGetMethod().Invoke(target, null);
            }
            catch (Exception e)
            {
                return "(" + (e.InnerException ?? e).GetType().Name + ")";
            }
        }
    }
}
