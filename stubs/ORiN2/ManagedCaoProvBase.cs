// Stand-in for the ORiN2 managed CAO provider base library (the host's side of a provider).
// It holds only the types and members the provider overrides or calls, and does the host's part:
// the public Connect, Disconnect, Execute and AddVariable call the provider's Final*/Create*
// overrides and set Name/Parent, FireOnMessage raises OnMessage, and the Regasm* calls keep an
// in-memory ProgId table instead of the Windows registry.
using System;
using System.Collections.Generic;

namespace ORiN2.ManagedCaoProvBase
{
    public abstract class CaoManagedProvDisposableBase : IDisposable
    {
        protected abstract void DisposeManagedObjects();
        protected abstract void DisposeUnmanagedObjects();

        public void Dispose()
        {
            DisposeManagedObjects();
            DisposeUnmanagedObjects();
        }
    }

    public abstract class CaoManagedProvBase : CaoManagedProvDisposableBase
    {
        public string Name { get; private set; }
        public CaoManagedProvBase Parent { get; private set; }
        public abstract int Attribute { get; }
        public abstract string Help { get; }

        protected virtual void FinalInitialize(string bstrName, string bstrOption, CaoManagedProvBase parent)
        {
        }

        internal T Initialize<T>(T child, string name, string option) where T : CaoManagedProvBase
        {
            child.Name = name;
            child.Parent = this;
            child.FinalInitialize(name, option, this);
            return child;
        }

        internal void SetName(string name)
        {
            Name = name;
        }
    }

    public abstract class CaoManagedProvMessageBase : CaoManagedProvDisposableBase
    {
        public abstract void Clear();
        public abstract void Reply(object vntData);
        public abstract object DateTime { get; }
        public abstract string Description { get; }
        public abstract string Destination { get; }
        public abstract int Number { get; }
        public abstract string Source { get; }
        public abstract object Value { get; }
    }

    public abstract class CaoManagedProvVariableBase : CaoManagedProvBase
    {
        public abstract int Microsecond { get; }
        public abstract object Value { get; set; }
    }

    public abstract class CaoManagedProvCommandBase : CaoManagedProvBase
    {
        public abstract void Cancel();
        public abstract object Execute(int lOption);
        public abstract object ID { get; set; }
        public abstract object Parameters { get; set; }
        public abstract int State { get; }
        public abstract int Timeout { get; set; }
    }

    /// <summary>Objects that execute commands and hold variables.</summary>
    public abstract class CaoManagedProvVariableHolderBase : CaoManagedProvBase
    {
        protected abstract object FinalExecute(string bstrCommand, object vntParam);
        public abstract object get_VariableNames(string bstrOption);
        protected abstract CaoManagedProvVariableBase CreateVariable(string name, string option);

        public object Execute(string bstrCommand, object vntParam)
        {
            return FinalExecute(bstrCommand, vntParam);
        }

        public CaoManagedProvVariableBase AddVariable(string bstrName, string bstrOption)
        {
            return Initialize(CreateVariable(bstrName, bstrOption), bstrName, bstrOption);
        }
    }

    public abstract class CaoManagedProvExtensionBase : CaoManagedProvVariableHolderBase
    {
        public abstract object ID { get; set; }
    }

    public abstract class CaoManagedProvFileBase : CaoManagedProvVariableHolderBase
    {
        public abstract void Copy(string bstrName, string bstrOption);
        public abstract object DateCreated { get; }
        public abstract object DateLastAccessed { get; }
        public abstract object DateLastModified { get; }
        public abstract void Delete(string bstrOption);
        public abstract object ID { get; set; }
        public abstract void Move(string bstrName, string bstrOption);
        public abstract string Path { get; }
        public abstract string Run(string bstrOption);
        public abstract int Size { get; }
        public abstract string Type { get; }
        public abstract object Value { get; set; }
        public abstract object get_FileNames(string bstrOption);
        protected abstract CaoManagedProvFileBase CreateFile(string name, string option);
    }

    public abstract class CaoManagedProvRobotBase : CaoManagedProvVariableHolderBase
    {
        public abstract void Accelerate(int lAxis, float fAccel, float fDecel);
        public abstract void Change(string bstrName);
        public abstract void Chuck(string bstrOption);
        public abstract void Drive(int lNo, float fMov, string bstrOpt);
        public abstract void GoHome();
        public abstract void Halt(string bstrOption);
        public abstract void Hold(string bstrOption);
        public abstract object ID { get; set; }
        public abstract void Move(int lComp, object vntPose, string bstrOpt);
        public abstract void Rotate(object vntRotSuf, float fDeg, object vntPivot, string bstrOpt);
        public abstract void Speed(int lAxis, float fSpeed);
        public abstract void Unchuck(string bstrOption);
        public abstract void Unhold(string bstrOption);
    }

    public abstract class CaoManagedProvTaskBase : CaoManagedProvVariableHolderBase
    {
        public abstract void Delete(string bstrOption);
        public abstract string FileName { get; }
        public abstract object ID { get; set; }
        public abstract void Start(int lMode, string bstrOption);
        public abstract void Stop(int lMode, string bstrOption);
    }

    public abstract class CaoManagedProvOutprocessControllerBase : CaoManagedProvVariableHolderBase
    {
        private static readonly Dictionary<string, Type> localServers = new Dictionary<string, Type>();

        /// <summary>The ProgIds registered with RegasmRegisterLocalServer (the registry's part).</summary>
        public static IReadOnlyDictionary<string, Type> RegisteredLocalServers
        {
            get { return localServers; }
        }

        public event Action<CaoManagedProvMessageBase> OnMessage;

        protected abstract void FinalConnect(string bstrName, string bstrOption);
        protected abstract void FinalDisconnect();
        public abstract object get_CommandNames(string bstrOption);
        public abstract object get_ExtensionNames(string bstrOption);
        public abstract object get_FileNames(string bstrOption);
        public abstract object get_RobotNames(string bstrOption);
        public abstract object get_TaskNames(string bstrOption);
        protected abstract CaoManagedProvCommandBase CreateCommand(string name, string option);
        protected abstract CaoManagedProvExtensionBase CreateExtension(string name, string option);
        protected abstract CaoManagedProvFileBase CreateFile(string name, string option);
        protected abstract CaoManagedProvRobotBase CreateRobot(string name, string option);
        protected abstract CaoManagedProvTaskBase CreateTask(string name, string option);

        public void Connect(string bstrName, string bstrOption)
        {
            SetName(bstrName);
            FinalConnect(bstrName, bstrOption);
        }

        public void Disconnect()
        {
            FinalDisconnect();
        }

        protected void FireOnMessage(CaoManagedProvMessageBase message, int option)
        {
            OnMessage?.Invoke(message);
        }

        public static void RegasmRegisterLocalServer(Type type, string progId, string description)
        {
            lock (localServers)
            {
                localServers[progId] = type;
            }
        }

        public static void RegasmUnregisterLocalServer(Type type)
        {
            lock (localServers)
            {
                foreach (var progId in new List<string>(localServers.Keys))
                {
                    if (localServers[progId] == type)
                    {
                        localServers.Remove(progId);
                    }
                }
            }
        }
    }

    public static class ManagedCaoProvUtility
    {
        /// <summary>A decimal becomes an OLE Automation currency value (CY); anything else passes through.</summary>
        public static object ConvertDecimalToCy(object value)
        {
            return value is decimal d ? decimal.ToOACurrency(d) : value;
        }
    }
}
