// Stand-in for the out-of-process COM server that serves the provider's class to CAO clients.
// Instead of COM requests it reads one client call per line from standard input until it ends:
//   AddController <option string> | AddVariable <name> [<option>] | Put <name> <text> | Get <name>
//   VariableNames | Execute <command> [<arg> ...] | Disconnect
// Each result is printed on one line (no result: OK; an array: its items joined by ", "), every
// OnMessage event as "OnMessage <Number> <Source> <Value>", and an exception as "<Type>: <Message>".
using System;
using System.Collections.Generic;
using System.Linq;

namespace ORiN2.ManagedCaoProvBase
{
    public class ExeCOMServer
    {
        private static Type controllerType;
        private readonly object output = new object();
        private readonly Dictionary<string, CaoManagedProvVariableBase> variables = new Dictionary<string, CaoManagedProvVariableBase>();
        private CaoManagedProvOutprocessControllerBase controller;

        public static ExeCOMServer Instance { get; } = new ExeCOMServer();

        public static void Initialize(Type type)
        {
            controllerType = type;
        }

        public void Run()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (line.Trim().Length == 0)
                {
                    continue;
                }
                string result;
                try
                {
                    result = Format(Serve(line.Trim()));
                }
                catch (Exception ex)
                {
                    result = $"{ex.GetType().Name}: {ex.Message}";
                }
                Print(result);
            }
        }

        private object Serve(string line)
        {
            var parts = line.Split(new[] { ' ' }, 2);
            var rest = parts.Length > 1 ? parts[1].Trim() : string.Empty;
            var words = rest.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            switch (parts[0].ToUpperInvariant())
            {
                case "ADDCONTROLLER":
                    var created = (CaoManagedProvOutprocessControllerBase)Activator.CreateInstance(controllerType);
                    created.OnMessage += (message) => Print($"OnMessage {message.Number} {message.Source} {Format(message.Value)}");
                    created.Connect(controllerType.Name, rest);
                    controller = created;
                    variables.Clear();
                    return null;
                case "ADDVARIABLE":
                    variables[words[0]] = Connected.AddVariable(words[0], words.Length > 1 ? words[1] : string.Empty);
                    return null;
                case "PUT":
                    Variable(words[0]).Value = words.Length > 1 ? words[1] : string.Empty;
                    return null;
                case "GET":
                    return Variable(words[0]).Value;
                case "VARIABLENAMES":
                    return Connected.get_VariableNames(string.Empty);
                case "EXECUTE":
                    var args = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).ToArray();
                    return Connected.Execute(words[0], args.Length == 0 ? null : args.Length == 1 ? (object)args[0] : args);
                case "DISCONNECT":
                    Connected.Disconnect();
                    controller = null;
                    variables.Clear();
                    return null;
                default:
                    throw new ArgumentException($"Unknown request: {parts[0]}");
            }
        }

        private CaoManagedProvOutprocessControllerBase Connected
        {
            get { return controller ?? throw new InvalidOperationException("No controller: AddController first."); }
        }

        private CaoManagedProvVariableBase Variable(string name)
        {
            return variables.TryGetValue(name, out var variable) ? variable : throw new ArgumentException($"No variable {name}: AddVariable first.");
        }

        private static string Format(object value)
        {
            if (value == null)
            {
                return "OK";
            }
            if (value is Array array)
            {
                return string.Join(", ", array.Cast<object>());
            }
            return value.ToString();
        }

        private void Print(string text)
        {
            lock (output)
            {
                Console.Out.WriteLine(text);
                Console.Out.Flush();
            }
        }
    }
}
