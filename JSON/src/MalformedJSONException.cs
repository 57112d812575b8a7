using System;
using System.Security.Permissions;
using System.Runtime.Serialization;

namespace JSON
{
    /// <summary>
    /// The parse reason is kept only in memory; serialization stores just the chunk and the inner
    /// error.
    /// </summary>
    [Serializable]
    public class MalformedJSONException : Exception
    {
        readonly string _chunk;
        readonly Exception _inner;
        readonly string _reason;

        public MalformedJSONException(string reason, string chunk)
        {
            _chunk = chunk;
            _reason = reason;
        }

        public MalformedJSONException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:System.ApplicationException"/> class with serialized data.
        /// </summary>
        /// <param name="info">The <see cref="T:System.Runtime.Serialization.SerializationInfo"/> that holds the serialized object data about the exception being thrown.</param><param name="context">The <see cref="T:System.Runtime.Serialization.StreamingContext"/> that contains contextual information about the source or destination.</param><exception cref="T:System.ArgumentNullException">The <paramref name="info"/> parameter is null.</exception><exception cref="T:System.Runtime.Serialization.SerializationException">The class name is null or <see cref="P:System.Exception.HResult"/> is zero (0).</exception>
        protected MalformedJSONException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }

            _chunk = info.GetString("chunk");
            _inner = (Exception)info.GetValue("inner", typeof(Exception));
        }

        public string JSONChunk
        {
            get { return _chunk; }
        }

        /// <summary>
        /// These members hide the base Exception ones, so code holding a plain Exception reference
        /// sees the base values, not these.
        /// </summary>
        public string Message
        {
            get { return _reason; }
        }

        public Exception InnerException
        {
            get { return _inner; }
        }


        /// <summary>
        /// This overload carries no reason, so Message returns null.
        /// </summary>
        public MalformedJSONException(string chunk, Exception innerException)
        {
            _inner = innerException;
            _chunk = chunk;
        }

        [SecurityPermissionAttribute(SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("chunk", _chunk);
            info.AddValue("inner", _inner);
        }
    }
}
