/*
 * Defines the file object returned by the controller's CreateFile and by this class's own
 * CreateFile for child files. It keeps no state: the constructor and both dispose hooks are empty.
 * FinalInitialize, get_FileNames and the ICaoProvFile members throw NotImplementedException, from
 * copying and deleting through to the date, path, size, type and value properties.
 * get_VariableNames and the two factories return normally. The variable listing draws on
 * CaoManagedProvController's static system variable map, so file objects share that table with the
 * controller and extensions instead of holding their own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ORiN2.ManagedCaoProvBase;

namespace CaoProv.Amazon.AWSIoT
{
    /// <summary>
    /// Marked Serializable and ComVisible(false), so COM type information does not expose this
    /// class directly.
    /// </summary>
    [Serializable()]
    [ComVisible(false)]
    public class CaoManagedProvFile : CaoManagedProvFileBase
    {
        public CaoManagedProvFile()
        {
        }

        /// <summary>
        /// Name, option and parent are never read, because initialization throws before anything is
        /// set up.
        /// </summary>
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

        #region ICaoProvFile member (override required members)
        public override int Attribute
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }
        
        public override void Copy(string bstrName, string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }
        
        public override object DateCreated
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }
        
        public override object DateLastAccessed
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        public override object DateLastModified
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
        
        public override void Move(string bstrName, string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override string Path
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }
        
        public override string Run(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }
        
        public override int Size
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }
        
        public override string Type
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }
        
        public override object Value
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
        /// Child file names cannot be listed; the call throws NotImplementedException.
        /// </summary>
        public override object get_FileNames(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }
        
        /// <summary>
        /// Keeps only the entries whose parent type is File. The controller constructor adds none,
        /// so with those entries the array is empty. The static map must already exist, which is
        /// the case once any CaoManagedProvController has been constructed.
        /// </summary>
        public override object get_VariableNames(string bstrOption)
        {
            List<string> nameList = new List<string>();
            foreach (var v in CaoManagedProvController.systemVariableMap.Keys)
            {
                if (v.ParentObject == ParentObjectType.File)
                {
                    nameList.Add(v.Name);
                }
            }
            return nameList.ToArray();
        }
        #endregion

        #region override CaoManagedProv***Base
        /// <summary>
        /// Each nested file is a new, stateless CaoManagedProvFile, whatever name and option are
        /// passed.
        /// </summary>
        protected override CaoManagedProvFileBase CreateFile(string name, string option)
        {
            return new CaoManagedProvFile();
        }

        /// <summary>
        /// Returns a new variable object per call and ignores name and option.
        /// </summary>
        protected override CaoManagedProvVariableBase CreateVariable(string name, string option)
        {
            return new CaoManagedProvVariable();
        }
        #endregion
    }
}
