/*
 * The exception the Net connector layer throws, which can wrap an inner cause such as a native
 * failure.
 */
namespace RALRETRA.Connector.Net
{
    using System;

    public class RALRETRAConnectorException : Exception
    {
        public RALRETRAConnectorException() : base() { }
        public RALRETRAConnectorException(string s) : base(s) { }
        public RALRETRAConnectorException(string s, Exception e) : base(s, e) { }
    }
}
