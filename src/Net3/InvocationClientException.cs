/*
 * Defines the exception types used by the invocation layer, all derived from InvocationException,
 * which derives from Exception. Only InvocationException, plus the parameterless
 * InvocationClientFactoryException constructor, can be built outside this assembly; callers
 * otherwise catch these types by kind.
 */
using System;
using RALRETRA.Connector.Net;

namespace RALRETRA.Connector.Net3
{
    public class InvocationException : Exception
    {
        public InvocationException() : base() { }
        public InvocationException(string s) : base(s) { }
        public InvocationException(string s, System.Exception e) : base(s, e) { }
    }

    public class InvocationResponseException : InvocationException
    {
        internal InvocationResponseException() : base() { }
        internal InvocationResponseException(string s): base(s) {}
        internal InvocationResponseException(string s, System.Exception e): base(s, e) {}
    }

    public class InvocationClientFactoryException : InvocationException
    {
        /// <summary>
        /// The only public constructor of this subclass; it sets no message.
        /// </summary>
        public InvocationClientFactoryException() : base() { }
        internal InvocationClientFactoryException(string s) : base(s) { }
        internal InvocationClientFactoryException(string s, System.Exception e) : base(s, e) { }
    }

    public class InvocationClientException : InvocationException
    {
        internal InvocationClientException() : base() { }
        internal InvocationClientException(string s) : base(s) { }
        internal InvocationClientException(string s, System.Exception e) : base(s, e) { }
    }
}
