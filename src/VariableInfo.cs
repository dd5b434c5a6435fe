/*
 * Defines the key types for the controller's system and user variable maps, with identical logic
 * in both. Each key pairs a parent object type with a name, and identity ignores the case of the
 * name. Equals, GetHashCode and CompareTo all work on the upper-cased name, so "@endpoint" and
 * "@ENDPOINT" under the same parent are one key. Ordering compares the parent type first and the
 * name second.
 */
using System;
using System.Runtime.InteropServices;

namespace CaoProv.Amazon.AWSIoT
{
    [ComVisible(false)]
    public class SystemVariableInfo : IComparable<SystemVariableInfo>
    {
        private string _name;
        private ParentObjectType _parentObject;

        public SystemVariableInfo(ParentObjectType parent, string name)
        {
            this._parentObject = parent;
            this._name = name;
        }

        public ParentObjectType ParentObject
        {
            get
            {
                return this._parentObject;
            }
        }

        public string Name
        {
            get
            {
                return this._name;
            }
        }

        /// <summary>
        /// Two keys match only when the parent types are equal and the upper-cased names are equal.
        /// Name must be non-null, since it is upper-cased.
        /// </summary>
        public override bool Equals(object obj)
        {
            SystemVariableInfo info = obj as SystemVariableInfo;
            if (info == null)
            {
                return false;
            }
            return ((this.ParentObject == info.ParentObject) && (this.Name.ToUpper() == info.Name.ToUpper()));
        }

        /// <summary>
        /// Hashes the parent type and the upper-cased name joined by a tab, for example
        /// "Controller\t@THINGNAME", so keys that Equals treats as one also hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return string.Format("{0}\t{1}", this.ParentObject, this.Name.ToUpper()).GetHashCode();
        }

        /// <summary>
        /// Compares parent types first and compares upper-cased names only on a tie; other must not
        /// be null.
        /// </summary>
        public int CompareTo(SystemVariableInfo other)
        {
            int num = this.ParentObject.CompareTo(other.ParentObject);
            if (num == 0)
            {
                num = this.Name.ToUpper().CompareTo(other.Name.ToUpper());
            }
            return num;
        }
    }

    [ComVisible(false)]
    public class UserVariableInfo : IComparable<UserVariableInfo>
    {
        private string _name;
        private ParentObjectType _parentObject;

        public UserVariableInfo(ParentObjectType parent, string name)
        {
            this._parentObject = parent;
            this._name = name;
        }

        public ParentObjectType ParentObject
        {
            get
            {
                return this._parentObject;
            }
        }

        public string Name
        {
            get
            {
                return this._name;
            }
        }

        /// <summary>
        /// Uses the same rule as SystemVariableInfo.Equals, so "*" and every case variant of a name
        /// count as one key.
        /// </summary>
        public override bool Equals(object obj)
        {
            UserVariableInfo info = obj as UserVariableInfo;
            if (info == null)
            {
                return false;
            }
            return ((this.ParentObject == info.ParentObject) && (this.Name.ToUpper() == info.Name.ToUpper()));
        }

        public override int GetHashCode()
        {
            return string.Format("{0}\t{1}", this.ParentObject, this.Name.ToUpper()).GetHashCode();
        }

        public int CompareTo(UserVariableInfo other)
        {
            int num = this.ParentObject.CompareTo(other.ParentObject);
            if (num == 0)
            {
                num = this.Name.ToUpper().CompareTo(other.Name.ToUpper());
            }
            return num;
        }
    }
}
