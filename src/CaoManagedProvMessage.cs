using System;
using System.Runtime.InteropServices;
using ORiN2.ManagedCaoProvBase;

namespace CaoProv.Amazon.AWSIoT
{
    /// <summary>
    /// This is sample of Message.
    /// It is managed object, and derived ManagedCaoProvBase.CaoManagedProvMessageBase.
    /// </summary>
    [Serializable()]
    [ComVisible(true)]
    [Guid("a87d052c-308d-4550-9010-8e878881a23e")]
    [ClassInterface(ClassInterfaceType.None)]
    public class CaoManagedProvMessage : CaoManagedProvMessageBase
    {
        /// <summary>
        /// Every field is set once in the constructor and only read afterwards, so a message does
        /// not change after it is created.
        /// </summary>
        private int _number;
        private object _value;
        private DateTime _datetime;
        private string _description;
        private string _source;
        private string _destination;

        /// <summary>
        /// Create instance of CaoManagedProvMessage.
        /// </summary>
        /// <param name="number">Message number.</param>
        /// <param name="value">Value of message.</param>
        public CaoManagedProvMessage(int number, object value) : this(number, value, System.DateTime.Now, string.Empty, string.Empty, string.Empty) { }

        /// <summary>
        /// <inheritdoc cref="T:CaoManagedProvMessage" />
        /// </summary>
        /// <param name="number">Message number.</param>
        /// <param name="value">Value of message.</param>
        /// <param name="datetime">Event time of message.</param>
        public CaoManagedProvMessage(int number, object value, DateTime datetime) : this(number, value, datetime, string.Empty, string.Empty, string.Empty) { }

        /// <summary>
        /// <inheritdoc cref="T:CaoManagedProvMessage" />
        /// </summary>
        /// <param name="number">Message number.</param>
        /// <param name="value">Value of message.</param>
        /// <param name="datetime">Event time of message.</param>
        /// <param name="description">Description of message.</param>
        public CaoManagedProvMessage(int number, object value, DateTime datetime, string description) : this(number, value, datetime, description, string.Empty, string.Empty) { }

        /// <summary>
        /// <inheritdoc cref="T:CaoManagedProvMessage" />
        /// </summary>
        /// <param name="number">Message number.</param>
        /// <param name="value">Value of message.</param>
        /// <param name="datetime">Event time of message.</param>
        /// <param name="description">Description of message.</param>
        /// <param name="source">Source of message.</param>
        public CaoManagedProvMessage(int number, object value, DateTime datetime, string description, string source) : this(number, value, datetime, description, source, string.Empty) { }

        /// <summary>
        /// <inheritdoc cref="T:CaoManagedProvMessage" />
        /// </summary>
        /// <param name="number">Message number.</param>
        /// <param name="value">Value of message.</param>
        /// <param name="datetime">Event time of message.</param>
        /// <param name="description">Description of message.</param>
        /// <param name="source">Source of message.</param>
        /// <param name="destination">Destination of message.</param>
        public CaoManagedProvMessage(int number, object value, DateTime datetime, string description, string source, string destination)
        {
            // Values are stored as given; a null description, which the controller passes, stays
            // null.
            this._number = number;
            this._value = value;
            this._datetime = datetime;
            this._description = description;
            this._source = source;
            this._destination = destination;
        }

        protected override void DisposeManagedObjects()
        {
        }

        protected override void DisposeUnmanagedObjects()
        {
        }

        #region ICaoProvMessage member (override required members)
        /// <summary>
        /// Clear does nothing, so the stored values remain readable afterwards.
        /// </summary>
        public override void Clear()
        {
        }
        
        /// <summary>
        /// Reply always throws, so callers cannot answer a message.
        /// </summary>
        public override void Reply(object vntData)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }
        
        public override object DateTime
        {
            get { return this._datetime; }
        }
        
        public override string Description
        {
            get { return this._description; }
        }

        public override string Destination
        {
            get { return this._destination; }
        }

        public override int Number
        {
            get { return this._number; }
        }
        
        public override string Source
        {
            get { return this._source; }
        }
        
        public override object Value
        {
            get { return this._value; }
        }
        #endregion
    }
}
