/*
 * Runs as the COM-visible controller of an out-of-process provider that connects to AWS IoT and
 * offers topic subscription and thing management as commands. FinalConnect parses the option
 * string, checks the required options, fills in defaults and builds one AWSIoTController kept in a
 * static field. It also sets a static flag that blocks topic handling and variable listing while
 * some options still hold their defaults. FinalExecute dispatches command names to private
 * handlers that all use that shared instance, so a connect must come before any command;
 * FinalDisconnect disposes and clears it. Messages on registered topics reach the client through
 * FireOnMessage.
 */
using ORiN2.ManagedCaoProvBase;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Linq;
using System.IO;
using CaoProv.Amazon.AWSIoT.Configuration;

namespace CaoProv.Amazon.AWSIoT
{
    /// <summary>
    /// This is sample of CaoProv.
    /// It is managed object, and derived ManagedCaoProvBase.CaoManagedProvOutprocessControllerBase.
    /// </summary>
    [Serializable]
    [ComVisible(true)]
    [Guid("922ce054-a2f4-49e4-abc7-727483a1e6db")]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("CaoProv.Amazon.AWSIoT")]
    [ComSourceInterfaces(typeof(CAOPROVLib._ICaoProvControllerEvents))]
    public class CaoManagedProvController : CaoManagedProvOutprocessControllerBase
    {
        /// <summary>
        /// Each key is also its own value, so the map works as a set whose case-insensitive lookup
        /// comes from SystemVariableInfo.Equals and GetHashCode. Because the field is static, every
        /// controller, extension and file object in the process reads the same entries.
        /// </summary>
        public static Dictionary<SystemVariableInfo, SystemVariableInfo> systemVariableMap;
        /// <summary>
        /// Same layout as systemVariableMap. After construction it holds only a "*" entry under the
        /// controller, which get_VariableNames leaves out.
        /// </summary>
        public static Dictionary<UserVariableInfo, UserVariableInfo> userVariableMap;

        /// <summary>
        /// Shared by all controller instances. FinalConnect sets it, every command handler uses it,
        /// and FinalDisconnect disposes it and sets it to null. A second connect therefore replaces
        /// whatever instance the first one stored.
        /// </summary>
        [NonSerialized]
        public static IoT.AWSIoTController awsIoT;
        /// <summary>
        /// Set by FinalConnect when at least one option in executeOnlyParameter still equals its
        /// default value. While it is true, topic registration, topic unregistration and
        /// get_VariableNames throw InvalidOperationException.
        /// </summary>
        [NonSerialized]
        public static bool executeOnlyFlag;

        /// <summary>
        /// Each map is created and filled only while it is null. A controller built after the maps
        /// exist therefore reuses their entries instead of refilling them.
        /// </summary>
        public CaoManagedProvController()
        {
            if (systemVariableMap == null)
            {
                systemVariableMap = new Dictionary<SystemVariableInfo, SystemVariableInfo>();
                this.InitializeSystemVariableMap();
            }
            if (userVariableMap == null)
            {
                userVariableMap = new Dictionary<UserVariableInfo, UserVariableInfo>();
                this.InitializeUserVariableMap();
            }
        }

        /// <summary>
        /// Assigning through the indexer instead of calling Add means a name that Equals treats as
        /// the same key, such as one differing only in case, replaces the entry rather than
        /// throwing.
        /// </summary>
        private void AddSystemVariable(ParentObjectType type, string name)
        {
            SystemVariableInfo info = new SystemVariableInfo(type, name);
            systemVariableMap[info] = info;
        }

        /// <summary>
        /// Registers the four system variable names under the controller. Any exception is rethrown
        /// as ArgumentException that carries only the original message, so the original exception
        /// type is lost.
        /// </summary>
        private void InitializeSystemVariableMap()
        {
            try
            {
                string[] systemVariableNameArray = { "@AWSIOT_VERSION", "@AWSSDK_VERSION", "@THINGNAME", "@ENDPOINT" };
                foreach (string systemVarName in systemVariableNameArray)
                {
                    this.AddSystemVariable(ParentObjectType.Controller, systemVarName);
                }
            }
            catch (Exception exception)
            {
                throw new ArgumentException(exception.Message);
            }
        }

        private void AddUserVariable(ParentObjectType type, string name)
        {
            UserVariableInfo info = new UserVariableInfo(type, name);
            userVariableMap[info] = info;
        }

        /// <summary>
        /// Registers the single "*" name under the controller and wraps failures the same way as
        /// InitializeSystemVariableMap.
        /// </summary>
        private void InitializeUserVariableMap()
        {
            try
            {
                string[] userVariableNameArray = { "*" };
                foreach (string userVarName in userVariableNameArray)
                {
                    this.AddUserVariable(ParentObjectType.Controller, userVarName);
                }
            }
            catch (Exception exception)
            {
                throw new ArgumentException(exception.Message);
            }
        }

        #region Register / Unregister COM Server
        /// <summary>
        /// The ComRegisterFunction attribute makes this run during COM registration. It registers
        /// the type as a local server under the ProgID "CaoProv.Amazon.AWSIoT" with a display name.
        /// </summary>
        [ComRegisterFunction]
        internal static void RegisterFunction(Type type)
        {
            CaoManagedProvOutprocessControllerBase.RegasmRegisterLocalServer(type, "CaoProv.Amazon.AWSIoT", "Amazon AWSIoT CAO Provider");
        }

        /// <summary>
        /// Counterpart of RegisterFunction: runs during unregistration and removes the local server
        /// entries.
        /// </summary>
        [ComUnregisterFunction]
        internal static void UnregisterFunction(Type type)
        {
            CaoManagedProvOutprocessControllerBase.RegasmUnregisterLocalServer(type);
        }
        #endregion
        /// <summary>
        /// Actual Process in <see cref="M:ORiN2.ManagedCaoProvBase.CaoManagedProvOutprocessControllerBase.Connect(System.String, System.String)" />.
        /// </summary>
        /// <param name="bstrName">[in]The character string for controller name. Use the same controller name as an argument of IcaoProv.AddController (If an instance name is added with IcaoProv.Add Controller).</param>
        /// <param name="bstrOption">[in]The character string specifies the connection option at the time of CAO connection.</param>
        protected override void FinalConnect(string bstrName, string bstrOption)
        {
            // The code below indexes this dictionary directly with the keys of argOptionSettings.
            var argumentsDic = AddControllerSettings.parseOption(bstrOption, AddControllerSettings.argOptionSettings.Keys);

            // 必須引数の片方がnullか、どちらもnullの場合以下の処理で例外を投げる
            var invalidParameterList =
                AddControllerSettings.argOptionSettings
                .Where((argOption) => argOption.Value == AddControllerOptionAttribute.Required)
                .Where((argOption) => string.IsNullOrEmpty(argumentsDic[argOption.Key]))
                .Select((argOption) => AddControllerOptionExtended.ToStr(argOption.Key));
            // invalidParameterList is a deferred LINQ query, so Any, ToList and FirstOrDefault
            // each evaluate it again. Missing required options throw only if
            // JudgeMqttConnectOption also rejects them, and the message names just the first
            // missing one.
            if (invalidParameterList.Any() && !this.JudgeMqttConnectOption(argumentsDic, invalidParameterList.ToList()))
            {
                throw new ArgumentException(string.Format("This Parameter is required. Parameter Name={0}",
                invalidParameterList.FirstOrDefault()));
            }

            // 任意引数は、nullならデフォルト値をセットする。
            foreach (var optionDefaultValue in AddControllerSettings.argOptionSettings.Where((option) => option.Value == AddControllerOptionAttribute.Optional))
            {
                // Only null is replaced here. An optional option given as an empty string keeps
                // the empty string, whereas the required check above treats empty and null alike.
                argumentsDic[optionDefaultValue.Key] =
                    argumentsDic[optionDefaultValue.Key] ?? AddControllerSettings.argDefaultValues[optionDefaultValue.Key];
            }

            // AWSのアカウント情報が設定されていない場合、Subscribeしかできない。その場合、フラグをセットして制限をつける。
            executeOnlyFlag =
                AddControllerSettings.executeOnlyParameter
                .Where((option) => argumentsDic[option] == AddControllerSettings.argDefaultValues[option])
                .Any();

            // AWSIoTControllerの重複したインスタンスの生成を避けるのは、上の階層のRobotControllerで行う
            awsIoT =
                new IoT.AWSIoTController(argumentsDic[AddControllerOption.Endpoint],
                                         argumentsDic[AddControllerOption.AccessKeyID],
                                         argumentsDic[AddControllerOption.SecretAccessKey],
                                         argumentsDic[AddControllerOption.Protocol],
                                         argumentsDic[AddControllerOption.Thing],
                                         argumentsDic[AddControllerOption.CA],
                                         argumentsDic[AddControllerOption.Certificate],
                                         argumentsDic[AddControllerOption.PrivateKey]);
            // The QoS option is converted once, and the same level is applied to both publishing
            // and subscribing.
            var awsQoS = awsIoT.convertQoS(argumentsDic[AddControllerOption.QoS]);
            awsIoT.PublishQoS = awsQoS;
            awsIoT.SubscribeQoS = awsQoS;
        }

        /// <summary>
        /// Actual Process in CaoWorkspace.Disconnect().
        /// </summary>
        protected override void FinalDisconnect()
        {
            // AWSIoTControllerの重複したインスタンスの生成を避けるのは、上の階層のRobotControllerで行う
            awsIoT.Dispose();
            // After this, the handlers have no instance to work with until the next FinalConnect
            // builds one.
            awsIoT = null;
        }

        /// <summary>
        /// Actual process for disposing managed resources.
        /// <para>Non derived object has no managed resources.</para>
        /// </summary>
        protected override void DisposeManagedObjects()
        {
        }

        /// <summary>
        /// Actual process for disposing native resources.
        /// <para>Non derived object has no native resources.</para>
        /// </summary>
        protected override void DisposeUnmanagedObjects()
        {
        }

        #region ICaoControllerBase member (override required members)
        public override int Attribute
        {
            get { return 0; }
        }

        /// <summary>
        /// The handler table is rebuilt on every call, and each lambda captures data; only the
        /// matched handler runs. Example: "getThingList" is matched as "GETTHINGLIST" and runs
        /// GetThingListExecute, which ignores data.
        /// </summary>
        protected override object FinalExecute(string command, object data)
        {
            var methodList = new Dictionary<string, Func<object>>
            {
                { "REGISTERTOPIC", ()=>RegisterTopicExecute(data)},
                { "UNREGISTERTOPIC", ()=> UnregisterTopicExecute(data)},
                { "CREATETHING",()=> CreateDeviceExecute(data) },
                { "DELETETHING",()=> DeleteThingExecute(data) },
                { "GETTHINGLIST",()=>GetThingListExecute() },
            };
            // Matching is case-insensitive because the command name is upper-cased first, without
            // the current culture, so that "i" still becomes "I".
            command = command.ToUpperInvariant();

            // Any name other than the five keys throws ArgumentException containing the
            // upper-cased command.
            if(!methodList.Keys.Contains(command))
            {
                throw new ArgumentException(command + " command is not supported");
            }
            return methodList[command]();
        }

        /// <summary>
        /// Subscribes the given topics on the shared AWSIoTController and returns null to the
        /// caller.
        /// </summary>
        private object RegisterTopicExecute(object data)
        {
            if (executeOnlyFlag)
            {
                throw new InvalidOperationException(
                    string.Format("This Parameter is required. Parameter Name={0}", "Any of " + AddControllerSettings.getExecuteOnlyParameter()));
            }
            // Data may be a single topic string or an array of them. A non-string array, or a
            // value that is neither, fails in convertObjToT with an ArgumentException. A null data
            // throws NullReferenceException at GetType.
            var topicNameList =
                (data.GetType().IsArray)
                ? convertObjToT<IEnumerable<string>>(data).ToArray()
                : new string[] { convertObjToT<string>(data) };

            // For each received message, the callback builds a CaoManagedProvMessage with the
            // payload as its value, a null description and the topic as its source. It then raises
            // the message to the client through FireOnMessage with 0 as the second argument.
            awsIoT.RegisterSubscribe((number, payload, topic, dateTime) =>
            {
                this.FireOnMessage(new CaoManagedProvMessage(number, payload, dateTime, null, topic), 0);
            }, topicNameList);

            return null;
        }

        /// <summary>
        /// Works like RegisterTopicExecute, with the same flag check and the same single-or-array
        /// topic handling, but removes the subscriptions instead.
        /// </summary>
        private object UnregisterTopicExecute(object data)
        {
            if (executeOnlyFlag)
            {
                throw new InvalidOperationException(
                    string.Format("This Parameter is required. Parameter Name={0}", "Any of " + AddControllerSettings.getExecuteOnlyParameter()));
            }
            var topicNameList =
                (data.GetType().IsArray)
                ? convertObjToT<IEnumerable<string>>(data).ToArray()
                : new string[] { convertObjToT<string>(data) };
            awsIoT.UnregisterSubscribe(topicNameList);
            return null;
        }

        /// <summary>
        /// Requires the access keys to be set. Data must be a string array whose first item is the
        /// thing name and whose second is a base directory; with fewer than two items, the indexing
        /// throws IndexOutOfRangeException. Example: {"arm1", "C:\certs"} places all four files
        /// under C:\certs\arm1, using file names from the application settings. The four paths are
        /// returned, root CA first.
        /// </summary>
        private object CreateDeviceExecute(object data)
        {
            if (!awsIoT.IsSetAccessKey)
            {
                throw new ArgumentException("Access key and secret access key are not set.");
            }
            var arg = convertObjToT<IEnumerable<string>>(data).ToArray();
            var name = arg[0];
            var dirPath = Path.Combine(arg[1], name);
            var rootCaFile = Path.Combine(dirPath, Properties.Settings.Default.RootCaFileName);
            var certFile = Path.Combine(dirPath, Properties.Settings.Default.CertFileName);
            var privateKeyFile = Path.Combine(dirPath, Properties.Settings.Default.PrivateKeyFileName);
            var publicKeyFile = Path.Combine(dirPath, Properties.Settings.Default.PublicKeyFileName);
            awsIoT.createThing(name, rootCaFile, certFile, privateKeyFile, publicKeyFile);
            return new string[] { rootCaFile, certFile, privateKeyFile, publicKeyFile };

        }

        /// <summary>
        /// Requires the access keys to be set. Data must be a single string naming the thing to
        /// remove, otherwise convertObjToT throws ArgumentException.
        /// </summary>
        private object DeleteThingExecute(object data)
        {
            if (!awsIoT.IsSetAccessKey)
            {
                throw new ArgumentException("Access key and secret access key are not set.");
            }
            var name = convertObjToT<string>(data);
            awsIoT.removeThing(name);
            return null;
        }

        /// <summary>
        /// Requires the access keys to be set and takes no input. The list is copied into an array
        /// before it is returned to the COM caller.
        /// </summary>
        private object GetThingListExecute()
        {
            if (!awsIoT.IsSetAccessKey)
            {
                throw new ArgumentException("Access key and secret access key are not set.");
            }
            return awsIoT.GetThingList().ToArray();
        }

        /// <summary>
        /// Decides whether missing required options can be accepted. It returns true when none are
        /// missing. Otherwise it returns true only when all of these hold: Protocol is the string
        /// "1", AccessKeyID and SecretAccessKey are both set or both empty, and every missing name
        /// equals the ToString of one of those two keys. Example: Protocol "1" with no keys and
        /// only the two key names missing lets FinalConnect go on; a key given without its partner
        /// is rejected.
        /// </summary>
        private bool JudgeMqttConnectOption(Dictionary<AddControllerOption, string> argumentsDic, List<string> invalidParameterList)
        {
            if (invalidParameterList.Count <= 0) { return true; }

            if (argumentsDic[AddControllerOption.Protocol] != (1).ToString())
            {
                return false;
            }
            if (string.IsNullOrEmpty(argumentsDic[AddControllerOption.AccessKeyID]) != string.IsNullOrEmpty(argumentsDic[AddControllerOption.SecretAccessKey]))
            {
                return false;
            }
            if (invalidParameterList.Any(
                (opt) => opt != AddControllerOption.AccessKeyID.ToString() &&
                         opt != AddControllerOption.SecretAccessKey.ToString()
                         )
                )
            { return false; }
            return true;
        }

        /// <summary>
        /// Casts with the as operator, so a null obj and an object of another type both throw
        /// ArgumentException. A string[] passes as IEnumerable&lt;string&gt;; an object[] does not.
        /// </summary>
        private T convertObjToT<T>(object obj) where T : class
        {
            T result = obj as T;
            if (result == null)
            {
                throw new ArgumentException("");
            }
            return result;
        }

        public override string Help
        {
            get { return ""; }
        }

        #endregion

        #region ICaoProvController member (override required members)
        /// <summary>
        /// This listing and the three after it throw NotImplementedException, so variable names are
        /// the only listing the controller answers.
        /// </summary>
        public override object get_CommandNames(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override object get_ExtensionNames(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override object get_FileNames(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override object get_RobotNames(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override object get_TaskNames(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        /// <summary>
        /// Returns the controller-level system variable names first, then the controller-level user
        /// variable names except "*". With the initial maps, that gives the four names starting
        /// with "@". Throws while executeOnlyFlag is set.
        /// </summary>
        public override object get_VariableNames(string bstrOption)
        {
            if (executeOnlyFlag)
            {
                throw new InvalidOperationException(
                    string.Format("This Parameter is required. Parameter Name={0}", "Any of " + AddControllerSettings.getExecuteOnlyParameter()));
            }
            var list = new List<string>();

            foreach (var v in systemVariableMap.Keys)
            {
                if (v.ParentObject == ParentObjectType.Controller)
                {
                    list.Add(v.Name);
                }
            }

            foreach (var v in userVariableMap.Keys)
            {
                if ((v.ParentObject == ParentObjectType.Controller) && (!"*".Equals(v.Name.ToUpper())))
                {
                    list.Add(v.Name);
                }
            }

            return list.ToArray();
        }
        #endregion

        #region override CaoManagedProv***Base
        /// <summary>
        /// Each factory ignores name and option and returns a new object of the matching provider
        /// type on every call.
        /// </summary>
        protected override CaoManagedProvCommandBase CreateCommand(string name, string option)
        {
            return new CaoManagedProvCommand();
        }

        protected override CaoManagedProvExtensionBase CreateExtension(string name, string option)
        {
            return new CaoManagedProvExtension();
        }

        protected override CaoManagedProvFileBase CreateFile(string name, string option)
        {
            return new CaoManagedProvFile();
        }

        protected override CaoManagedProvRobotBase CreateRobot(string name, string option)
        {
            return new CaoManagedProvRobot();
        }

        protected override CaoManagedProvTaskBase CreateTask(string name, string option)
        {
            return new CaoManagedProvTask();
        }

        protected override CaoManagedProvVariableBase CreateVariable(string name, string option)
        {
            return new CaoManagedProvVariable();
        }

        #endregion
    }
}
