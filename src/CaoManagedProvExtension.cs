/*
 * Provides the extension object that the controller's CreateExtension returns. An instance holds
 * no state: its constructor and dispose hooks do nothing, while FinalInitialize and the
 * ICaoProvExtension members throw NotImplementedException. Only variable listing and variable
 * creation return normally. get_VariableNames reads the static system variable map owned by
 * CaoManagedProvController and keeps the names whose parent type is Extension, and CreateVariable
 * hands out a new CaoManagedProvVariable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ORiN2.ManagedCaoProvBase;

namespace CaoProv.Amazon.AWSIoT
{
    /// <summary>
    /// This is sample of Extension.
    /// It is managed object, and derived ManagedCaoProvBase.CaoManagedProvExtensionBase.
    /// </summary>
    [Serializable()]
    [ComVisible(false)]
    public class CaoManagedProvExtension : CaoManagedProvExtensionBase
    {
        public CaoManagedProvExtension()
        {
        }
        
        protected override void FinalInitialize(string bstrName, string bstrOption, CaoManagedProvBase parent)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        protected override void DisposeManagedObjects()
        {
        }

        protected override void DisposeUnmanagedObjects()
        {
        }

        #region  ICaoProvExtension member (override required members)
        public override int Attribute
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }
        
        protected override object FinalExecute(string bstrCommand, object vntParam)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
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
        #endregion

        #region ICaoProvBase member (override required members)
        /// <summary>
        /// Reads the shared static map, so a CaoManagedProvController must have been constructed
        /// first. The controller files all its entries under Controller, so with those entries the
        /// result is an empty array.
        /// </summary>
        public override object get_VariableNames(string bstrOption)
        {
            List<string> nameList = new List<string>();
            foreach (var v in CaoManagedProvController.systemVariableMap.Keys)
            {
                if (v.ParentObject == ParentObjectType.Extension)
                {
                    nameList.Add(v.Name);
                }
            }
            return nameList.ToArray();
        }
        #endregion

        #region override CaoManagedProv***Base
        /// <summary>
        /// Ignores name and option and returns a new variable object on each call.
        /// </summary>
        protected override CaoManagedProvVariableBase CreateVariable(string name, string option)
        {
            return new CaoManagedProvVariable();
        }
        #endregion
    }
}
