/*
 * Represents a robot under the AWS IoT controller as a provider object whose working members only
 * list and create variables; its motion, chuck, hold, speed and identity members all throw
 * NotImplementedException. get_VariableNames reads the static system variable map on
 * CaoManagedProvController and keeps the entries tagged for robots. CreateVariable hands back a
 * CaoManagedProvVariable, which maps a CaoManagedProvRobot parent to the Robot tag when it
 * resolves names.
 */
namespace CaoProv.Amazon.AWSIoT
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using ORiN2.ManagedCaoProvBase;

    /// <summary>
    /// Serializable lets the runtime serialize instances, and ComVisible(false) keeps the type out
    /// of COM's view.
    /// </summary>
    [Serializable]
    [ComVisible(false)]
    public class CaoManagedProvRobot : CaoManagedProvRobotBase
    {
        public CaoManagedProvRobot()
        {
        }

        protected override void FinalInitialize(string bstrName, string bstrOption, CaoManagedProvBase parent)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        /// <summary>
        /// The class holds no fields, so there is nothing managed or unmanaged to release here or
        /// in DisposeUnmanagedObjects.
        /// </summary>
        protected override void DisposeManagedObjects()
        {
        }

        protected override void DisposeUnmanagedObjects()
        {
        }

        public override void Accelerate(int lAxis, float fAccel, float fDecel)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override int Attribute
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        public override void Change(string bstrName)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override void Chuck(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override void Drive(int lNo, float fMov, string bstrOpt)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        protected override object FinalExecute(string bstrCommand, object vntParam)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override void GoHome()
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override void Halt(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override string Help
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        public override void Hold(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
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

        public override void Move(int lComp, object vntPose, string bstrOpt)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override void Rotate(object vntRotSuf, float fDeg, object vntPivot, string bstrOpt)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override void Speed(int lAxis, float fSpeed)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override void Unchuck(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override void Unhold(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        /// <summary>
        /// Builds the name list by scanning every key of the shared system variable map and keeping
        /// those whose ParentObject is Robot; the option is ignored. The result is a string array
        /// boxed as object, in the map's key enumeration order.
        /// </summary>
        public override object get_VariableNames(string bstrOption)
        {
            List<string> systemVariableNameList = new List<string>();

            foreach (var item in CaoManagedProvController.systemVariableMap.Keys)
            {
                if (item.ParentObject == ParentObjectType.Robot)
                {
                    systemVariableNameList.Add(item.Name);
                }
            }
            // With no robot entries the result is an empty array, not null, so callers can always
            // iterate it.
            return systemVariableNameList.ToArray();
        }

        /// <summary>
        /// Name and option are not used here; a new CaoManagedProvVariable is returned on each
        /// call, with no name lookup at this point.
        /// </summary>
        protected override CaoManagedProvVariableBase CreateVariable(string name, string option)
        {
            return new CaoManagedProvVariable();
        }
    }
}
