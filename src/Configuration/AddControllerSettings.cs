/*
 * Describes the keys of the AddController option string: which keys must be given, what the
 * optional ones default to, and which ones, left at their default, make the controller
 * execute-only. parseOption turns an option string into a dictionary over the requested keys. It
 * reads each key through OptionStringParser under the key's ToStr text.
 */
using System.Collections.Generic;
using System.Linq;
using ORiN2.CAO.Provider.Utility;

namespace CaoProv.Amazon.AWSIoT.Configuration
{
    /// <summary>
    /// The keys of the AddController option string.
    /// </summary>
    public enum AddControllerOption
    {
        /// <summary>
        /// Every member has an entry in argOptionSettings. Only the Optional ones also have a
        /// default in argDefaultValues.
        /// </summary>
        Endpoint,
        AccessKeyID,
        SecretAccessKey,
        Protocol,
        Thing,
        CA,
        Certificate,
        PrivateKey,
        QoS
    }

    public enum AddControllerOptionAttribute
    {
        Required,
        Optional
    }

    static class AddControllerSettings
    {
        /// <summary>
        /// Marks the first three keys Required and the other six Optional.
        /// </summary>
        public static readonly Dictionary<AddControllerOption, AddControllerOptionAttribute> argOptionSettings =
            new Dictionary<AddControllerOption, AddControllerOptionAttribute>
            {
                { AddControllerOption.Endpoint, AddControllerOptionAttribute.Required },
                { AddControllerOption.AccessKeyID, AddControllerOptionAttribute.Required },
                { AddControllerOption.SecretAccessKey, AddControllerOptionAttribute.Required },
                { AddControllerOption.Protocol, AddControllerOptionAttribute.Optional },
                { AddControllerOption.Thing, AddControllerOptionAttribute.Optional },
                { AddControllerOption.CA, AddControllerOptionAttribute.Optional },
                { AddControllerOption.Certificate, AddControllerOptionAttribute.Optional },
                { AddControllerOption.PrivateKey, AddControllerOptionAttribute.Optional },
                { AddControllerOption.QoS, AddControllerOptionAttribute.Optional },
            };

        /// <summary>
        /// Has no entry for Endpoint, AccessKeyID or SecretAccessKey, so reading one of them with
        /// the indexer throws KeyNotFoundException.
        /// </summary>
        public static readonly Dictionary<AddControllerOption, string> argDefaultValues =
            new Dictionary<AddControllerOption, string>
            {
                { AddControllerOption.Protocol, "1" },
                { AddControllerOption.Thing, "" },
                { AddControllerOption.CA, "" },
                { AddControllerOption.Certificate, "" },
                { AddControllerOption.PrivateKey, "" },
                { AddControllerOption.QoS, "0" },
            };

        /// <summary>
        /// Any of these left at its default puts the controller in execute-only mode.
        /// </summary>
        public static readonly AddControllerOption[] executeOnlyParameter =
        {
            AddControllerOption.CA,
            AddControllerOption.Certificate,
            AddControllerOption.PrivateKey
        };

        public static string getExecuteOnlyParameter()
        {
            // Joins the three keys in array order (CA, then Certificate, then PrivateKey),
            // separated by a comma and a space.
            return string.Join(", ", executeOnlyParameter.Select((option) => option.ToStr()));
        }

        /// <summary>
        /// Every key gets an entry, null where the option string lacks it.
        /// </summary>
        public static Dictionary<AddControllerOption, string> parseOption(string option, IEnumerable<AddControllerOption> keys)
        {
            // The parser is built once and then queried for each key.
            var parser = new OptionStringParser(option);
            // ToDictionary throws ArgumentException when keys holds the same member twice.
            return keys.ToDictionary((key) => key, (key) => parser[key.ToStr()]);
        }
    }
}
