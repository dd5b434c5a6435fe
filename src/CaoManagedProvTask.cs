/*
 * Represents a task under the AWS IoT controller as a provider object whose working members only
 * list and create variables; starting, stopping, deleting and the descriptive properties throw
 * NotImplementedException. The variable list comes from the static system variable map on
 * CaoManagedProvController, filtered to entries tagged for tasks.
 */
namespace CaoProv.Amazon.AWSIoT
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using ORiN2.ManagedCaoProvBase;

    [Serializable]
    [ComVisible(false)]
    public class CaoManagedProvTask : CaoManagedProvTaskBase
    {
        public CaoManagedProvTask()
        {
        }

        protected override void FinalInitialize(string bstrName, string bstrOption, CaoManagedProvBase parent)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        /// <summary>
        /// No fields are held, so neither dispose override has anything to release.
        /// </summary>
        protected override void DisposeManagedObjects()
        {
        }

        protected override void DisposeUnmanagedObjects()
        {
        }

        public override int Attribute
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        public override void Delete(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        protected override object FinalExecute(string bstrCommand, object vntParam)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override string FileName
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        public override string Help
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        public override object ID
        {
            get
            {
                throw new NotImplementedException("The method or operation is not implemented.");
            }
            set
            {
                throw new NotImplementedException("The method or operation is not implemented.");
            }
        }

        public override void Start(int lMode, string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override void Stop(int lMode, string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        /// <summary>
        /// Collects the names of system variable map keys whose ParentObject is Task, ignoring the
        /// option, and returns them as a string array boxed as object; it is empty rather than null
        /// when no task entries exist.
        /// </summary>
        public override object get_VariableNames(string bstrOption)
        {
            List<string> systemVariableNameList = new List<string>();

            foreach (var item in CaoManagedProvController.systemVariableMap.Keys)
            {
                if (item.ParentObject == ParentObjectType.Task)
                {
                    systemVariableNameList.Add(item.Name);
                }
            }
            return systemVariableNameList.ToArray();
        }

        /// <summary>
        /// Both arguments are unused; each call returns a new CaoManagedProvVariable, which maps a
        /// CaoManagedProvTask parent to the Task tag when it resolves names.
        /// </summary>
        protected override CaoManagedProvVariableBase CreateVariable(string name, string option)
        {
            return new CaoManagedProvVariable();
        }
    }
}
