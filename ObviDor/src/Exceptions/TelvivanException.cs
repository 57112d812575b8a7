/*
 * Exception type with no state of its own, only a message and an optional inner exception, offered
 * through the usual constructor overloads.
 */
using System;
using System.Runtime.Serialization;

namespace ObviDor.Exceptions
{
    [Serializable]
    public class TelvivanException : Exception
    {
        public TelvivanException()
        {
        }

        public TelvivanException(string message) : base(message)
        {
        }

        public TelvivanException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Lets serialization restore the message and inner exception kept by the base class.
        /// </summary>
        protected TelvivanException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
