/*
 * Backs one named variable of the AWS IoT provider under a controller, task, robot, extension or
 * file parent. Names starting with "@" are system variables looked up in
 * CaoManagedProvController.systemVariableMap, and all others are user variables in
 * userVariableMap; those maps, the execute-only flag and the awsIoT client are static state shared
 * through the controller class. Initialization checks the name and keeps the Topic option, reading
 * Value returns controller system values such as the endpoint or thing name, and writing a user
 * variable under the controller publishes the value as text to that topic.
 */
namespace CaoProv.Amazon.AWSIoT
{
    using System;
    using System.Net;
    using System.Text;
    using System.Runtime.InteropServices;
    using ORiN2.CAO.Provider.Utility;
    using ORiN2.ManagedCaoProvBase;
    using CaoProv.Amazon.AWSIoT.Configuration;

    [Serializable]
    [ComVisible(false)]
    public class CaoManagedProvVariable : CaoManagedProvVariableBase
    {
        private string m_Name;
        /// <summary>
        /// Topic taken from the option string; stays null when the option is blank, and when set it
        /// both admits names missing from the maps and serves as the publish target.
        /// </summary>
        private string m_Option;

        /// <summary>
        /// Validation order matters: the execute-only check runs before anything is stored, then
        /// the topic is parsed and checked, and only then is the name matched against a map; any
        /// rejection throws before the method returns.
        /// </summary>
        protected override void FinalInitialize(string bstrName, string bstrOption, CaoManagedProvBase parent)
        {
            // While the controller is in execute-only mode no variable may be created, and the
            // message lists the parameters from AddControllerSettings.getExecuteOnlyParameter.
            if (CaoManagedProvController.executeOnlyFlag)
            {
                throw new InvalidOperationException($"This Parameter is required. Parameter Name=Any of {AddControllerSettings.getExecuteOnlyParameter()}");
            }

            m_Name = bstrName;

            // A null, empty or whitespace option skips parsing, leaving m_Option null.
            if (!String.IsNullOrWhiteSpace(bstrOption))
            {
                OptionStringParser optionStringParser = new OptionStringParser(bstrOption);
                m_Option = optionStringParser["Topic"];
                // "#" and "+" are subscribe wildcards, so they are refused in a publish topic. Without
                // a controller client the check is skipped, as writing then does nothing.
                if (CaoManagedProvController.awsIoT?.canPublish(m_Option) == false)
                {
                    throw new ArgumentException("Topic name can't any of the following characters : \"#+\"");
                }
                if (CaoManagedProvController.executeOnlyFlag)
                {
                    throw new InvalidOperationException($"This Parameter is required. Parameter Name=Any of {AddControllerSettings.getExecuteOnlyParameter()}");
                }
            }

            // The leading "@" selects the system map; the key pairs the parent's type tag with the
            // full name, prefix included.
            if (Name.StartsWith("@"))
            {
                SystemVariableInfo c = new SystemVariableInfo(this.GetObjectType(), Name);

                // A registered name is accepted at once. An unregistered one is still accepted
                // when a Topic was given, so for example "@Anything" with a topic initializes but
                // fails later in GetSystemVariableInfo on any Value access; with neither,
                // ArgumentException is thrown.
                if (CaoManagedProvController.systemVariableMap.ContainsKey(c))
                {
                    return;
                }
                else
                {
                    if (!string.IsNullOrEmpty(m_Option))
                    {
                        return;
                    }

                    throw new ArgumentException();
                }
            }
            else
            {
                // User variables follow the same rule with the name as written: found in
                // userVariableMap, or carrying a Topic, or ArgumentException.
                UserVariableInfo c = new UserVariableInfo(this.GetObjectType(), Name);

                if (CaoManagedProvController.userVariableMap.ContainsKey(c))
                {
                    return;
                }
                else
                {
                    if (!string.IsNullOrEmpty(m_Option))
                    {
                        return;
                    }
                    throw new ArgumentException();
                }
            }
        }

        protected override void DisposeManagedObjects()
        {
        }

        protected override void DisposeUnmanagedObjects()
        {
        }

        /// <summary>
        /// Fixed answers: no attribute bits and empty help text.
        /// </summary>
        public override int Attribute
        {
            get { return 0; }
        }

        public override string Help
        {
            get { return ""; }
        }

        public override int Microsecond
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        /// <summary>
        /// Reads dispatch on the "@" prefix exactly as initialization did, and the result passes
        /// through ManagedCaoProvUtility.ConvertDecimalToCy before it reaches the caller.
        /// </summary>
        public override object Value
        {
            get
            {
                object value = null;

                if (Name.StartsWith("@"))
                {
                    value = GetSystemVariableValue();
                }
                else
                {
                    value = GetUserVariableValue();
                }

                return ManagedCaoProvUtility.ConvertDecimalToCy(value);
            }
            // Writes dispatch the same way; the value is not stored on this object, so a write has
            // only the side effect its branch performs.
            set
            {
                if (Name.StartsWith("@"))
                {
                    PutSystemVariableValue(value);
                }
                else
                {
                    PutUserVariableValue(value);
                }
            }
        }

        /// <summary>
        /// Derives the type tag from the runtime type of Parent, checked in the order controller,
        /// task, robot, extension, file; any other parent, including null, gives
        /// InvalidOperationException. Every map key and dispatch switch depends on this tag.
        /// </summary>
        private ParentObjectType GetObjectType()
        {
            if (this.Parent is CaoManagedProvController)
            {
                return ParentObjectType.Controller;
            }
            if (this.Parent is CaoManagedProvTask)
            {
                return ParentObjectType.Task;
            }
            if (this.Parent is CaoManagedProvRobot)
            {
                return ParentObjectType.Robot;
            }
            if (this.Parent is CaoManagedProvExtension)
            {
                return ParentObjectType.Extension;
            }
            if (this.Parent is CaoManagedProvFile)
            {
                return ParentObjectType.File;
            }
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Rebuilds the key from tag and Name each time and refuses names absent from the map with
        /// NotImplementedException, which is how names admitted only through a Topic fail on Value
        /// access.
        /// </summary>
        private SystemVariableInfo GetSystemVariableInfo()
        {
            SystemVariableInfo c = new SystemVariableInfo(this.GetObjectType(), this.Name);

            if (!CaoManagedProvController.systemVariableMap.ContainsKey(c))
            {
                throw new NotImplementedException();
            }


            return c;
        }

        private UserVariableInfo GetUserVariableInfo()
        {
            // The key uses "*" rather than the variable's name, so every user variable under one
            // parent type resolves to the same map entry and the returned Name is "*".
            UserVariableInfo c = new UserVariableInfo(this.GetObjectType(), "*");

            if (!CaoManagedProvController.userVariableMap.ContainsKey(c))
            {
                throw new NotImplementedException();
            }
            return c;
        }

        private object GetSystemVariableValue()
        {
            SystemVariableInfo info = GetSystemVariableInfo();
            // Uppercasing makes the switch below ignore case; the map lookup before it used the
            // name as written.
            string name = info.Name.ToUpper();
            bool notImplementedFlag = false;
            object param = null;
            switch (info.ParentObject)
            {
                case ParentObjectType.Controller:
                    // Controller values are refused while execute-only mode is on, even for a
                    // variable that already exists, since the flag is read at each access.
                    if (CaoManagedProvController.executeOnlyFlag)
                    {
                        throw new InvalidOperationException($"This Parameter is required. Parameter Name=Any of {AddControllerSettings.getExecuteOnlyParameter()}");
                    }
                    switch (name)
                    {
                        case "@AWSIOT_VERSION":
                            // The awsIoT?. reads yield null instead of throwing when the
                            // controller has no client.
                            param = CaoManagedProvController.awsIoT?.AwsIoTDeviceSdkCppVersion;
                            break;
                        case "@AWSSDK_VERSION":
                            param = CaoManagedProvController.awsIoT?.AwsIoTSdkVersion;
                            break;
                        case "@ENDPOINT":
                            param = CaoManagedProvController.awsIoT?.EndPoint;
                            break;
                        case "@THINGNAME":
                            param = CaoManagedProvController.awsIoT?.ThingName;
                            break;
                        case "@SECURITY_PROTOCOLTYPE":
                            // This reports the process-wide ServicePointManager setting, not the
                            // client, e.g. "Tls12", or "Tls11, Tls12" when several flags are set.
                            param = ServicePointManager.SecurityProtocol.ToString();
                            break;
                        default:
                            notImplementedFlag = true;
                            break;
                    }
                    break;
                case ParentObjectType.Extension:
                    notImplementedFlag = true;
                    break;
                case ParentObjectType.File:
                    notImplementedFlag = true;
                    break;
                case ParentObjectType.Robot:
                    notImplementedFlag = true;
                    break;
                case ParentObjectType.Task:
                    notImplementedFlag = true;
                    break;
                default:
                    notImplementedFlag = true;
                    break;
            }

            // Unknown controller names and every non-controller parent arrive here.
            if (notImplementedFlag)
            {
                throw new NotImplementedException();
            }

            return param;
        }

        private object GetUserVariableValue()
        {
            UserVariableInfo info = GetUserVariableInfo();
            string name = info.Name.ToUpper();
            bool notImplementedFlag = false;
            object param = null;
            switch (info.ParentObject)
            {
                case ParentObjectType.Controller:
                    notImplementedFlag = true;
                    break;
                case ParentObjectType.Extension:
                    notImplementedFlag = true;
                    break;
                case ParentObjectType.File:
                    notImplementedFlag = true;
                    break;
                case ParentObjectType.Robot:
                    notImplementedFlag = true;
                    break;
                case ParentObjectType.Task:
                    notImplementedFlag = true;
                    break;
                default:
                    notImplementedFlag = true;
                    break;
            }

            if (notImplementedFlag)
            {
                throw new NotImplementedException();
            }

            return param;
        }

        private void PutSystemVariableValue(object value)
        {
            SystemVariableInfo info = GetSystemVariableInfo();
            string name = info.Name.ToUpper();
            bool notImplementedFlag = false;
            switch (info.ParentObject)
            {
                case ParentObjectType.Controller:
                    notImplementedFlag = true;
                    break;
                case ParentObjectType.Extension:
                    notImplementedFlag = true;
                    break;
                case ParentObjectType.File:
                    notImplementedFlag = true;
                    break;
                case ParentObjectType.Robot:
                    notImplementedFlag = true;
                    break;
                case ParentObjectType.Task:
                    notImplementedFlag = true;
                    break;
                default:
                    notImplementedFlag = true;
                    break;
            }
            if (notImplementedFlag)
            {
                throw new NotImplementedException();
            }
        }

        private void PutUserVariableValue(object value)
        {
            UserVariableInfo info = GetUserVariableInfo();
            string name = info.Name.ToUpper();
            bool notImplementedFlag = false;
            // Conversion happens before the switch, so an unsupported type simply yields null and
            // is then refused like an empty string.
            string str = convertToString(value);
            switch (info.ParentObject)
            {
                case ParentObjectType.Controller:

                    if (CaoManagedProvController.executeOnlyFlag)
                    {
                        throw new InvalidOperationException($"This Parameter is required. Parameter Name=Any of {AddControllerSettings.getExecuteOnlyParameter()}");
                    }

                    // Publishing needs both a Topic and non-empty text: writing "hello" with a
                    // topic sends it through the shared client at its PublishQoS, while writing
                    // the integer 5 converts to null and raises NotImplementedException.
                    if ((!string.IsNullOrEmpty(m_Option)) && (!string.IsNullOrEmpty(str)))
                    {
                        // The client's own Publish checks the topic again and traces and rethrows
                        // any send failure.
                        CaoManagedProvController.awsIoT?.Publish(str, m_Option);
                    }
                    else
                    {
                        notImplementedFlag = true;
                    }
                    break;
                case ParentObjectType.Extension:
                    notImplementedFlag = true;
                    break;
                case ParentObjectType.File:
                    notImplementedFlag = true;
                    break;
                case ParentObjectType.Robot:
                    notImplementedFlag = true;
                    break;
                case ParentObjectType.Task:
                    notImplementedFlag = true;
                    break;
                default:
                    notImplementedFlag = true;
                    break;
            }

            if (notImplementedFlag)
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Turns supported write values into text: byte arrays and single bytes are decoded as
        /// UTF-8, strings pass through, and string arrays are joined with Environment.NewLine, so
        /// {"a", "b"} becomes "a" + NewLine + "b". Any other type, and a null value, gives null.
        /// </summary>
        private string convertToString(object value)
        {
            string str = null;

            if (value is byte[])
            {
                byte[] buf = value as byte[];
                str = Encoding.UTF8.GetString(buf);

            }
            else if (value is byte)
            {
                // A lone byte is decoded as a one-byte UTF-8 sequence: 0x41 gives "A", while any
                // byte from 0x80 up is not valid on its own and decodes to the replacement
                // character U+FFFD.
                byte[] buf1 = new byte[] { (byte)value };
                str = Encoding.UTF8.GetString(buf1);
            }
            else if (value is string)
            {
                str = value as string;
            }
            else if (value is string[])
            {
                string[] strs = value as string[];
                str = string.Join(Environment.NewLine, strs);
            }
            return str;
        }
    }
}
