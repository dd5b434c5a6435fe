// Stand-in for the ORiN2 provider utility library and the CAO provider type library (CAOPROVLib):
// only what the provider uses.
using System;
using System.Collections.Generic;

namespace ORiN2.CAO.Provider.Utility
{
    /// <summary>Reads "Key=Value" items separated by commas; keys are case-insensitive.</summary>
    public class OptionStringParser
    {
        private readonly Dictionary<string, string> items = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public OptionStringParser(string option)
        {
            foreach (var item in (option ?? string.Empty).Split(','))
            {
                var pair = item.Split(new[] { '=' }, 2);
                if (pair[0].Trim().Length > 0)
                {
                    items[pair[0].Trim()] = pair.Length > 1 ? pair[1].Trim() : string.Empty;
                }
            }
        }

        /// <summary>The value of the key, or null when the option string lacks it.</summary>
        public string this[string key]
        {
            get { return items.TryGetValue(key, out var value) ? value : null; }
        }
    }
}

namespace CAOPROVLib
{
    /// <summary>The controller's event interface; the stand-in raises OnMessage as a .NET event.</summary>
    public interface _ICaoProvControllerEvents
    {
    }
}
