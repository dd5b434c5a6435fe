/*
 * Serves as the command object that the controller's CreateCommand hands back, with a new instance
 * for each call. Its initialization and both dispose hooks have empty bodies, so creating and
 * disposing a command does nothing beyond what the base class does. Every getter, setter and
 * method of the ICaoProvCommand members throws NotImplementedException, so a client gets that
 * exception from whichever of them it uses.
 */
using ORiN2.ManagedCaoProvBase;
using System;
using System.Runtime.InteropServices;

namespace CaoProv.Amazon.AWSIoT
{
    /// <summary>
    /// This is sample of Command.
    /// It is managed object, and derived ManagedCaoProvBase.CaoManagedProvCommandBase.
    /// </summary>
    [Serializable()]
    [ComVisible(false)]
    public class CaoManagedProvCommand : CaoManagedProvCommandBase
    {
        /// <summary>
        /// The name, option and parent are not stored, so no later member depends on what is passed
        /// here.
        /// </summary>
        protected override void FinalInitialize(string bstrName, string bstrOption, CaoManagedProvBase parent)
        {
        }

        protected override void DisposeManagedObjects()
        {
        }

        protected override void DisposeUnmanagedObjects()
        {
        }

        #region ICaoProvCommand member (override required members)
        /// <summary>
        /// Like every member in this region, both accessors that exist throw
        /// NotImplementedException, so no value is ever returned.
        /// </summary>
        public override int Attribute
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        public override void Cancel()
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override object Execute(int lOption)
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

        public override object Parameters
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

        public override int State
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        public override int Timeout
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
    }
}
