/*
 * Wraps one DapiMsg created through the client's inner client, forwards message properties to it,
 * and maps the integer results of Call, Put, Get and Browse onto a family of InvocationException
 * subclasses. Two flags carry state between calls: setInParams makes Invoke and Send push the
 * InParams dictionary into the message before sending, and outParamsGet caches the result of
 * GetOutParams until the next Call, Get or Browse. The constructor adds a reference to the
 * InvocationClient and DisposeImpl releases it. Raw requests travel from string to XmlDocument to
 * bytes before reaching msg.SetRequest, and responses travel back the same way.
 */
using System;
using System.Collections.Generic;
using RALRETRA.Connector.Net;
using System.Xml;
using System.IO;

namespace RALRETRA.Connector.Net3
{
    /// <summary>
    /// Thrown by Invoke, Send, Browse and Receive(timeout) when the inner client reports a
    /// client-side or validation failure; only code in this assembly can construct it or set the
    /// flag.
    /// </summary>
    public class InvocationInvokeException : InvocationException
    {
        /// <summary>
        /// True only when the return code equals DapiClient.ERROR_VALIDATION; stays false for
        /// ERROR_DAPIC and for every Send failure.
        /// </summary>
        internal bool validationError = false;

        public bool ValidationError
        {
            get { return validationError; }
        }

        internal InvocationInvokeException() : base() { }
        internal InvocationInvokeException(string s) : base(s) { }
        internal InvocationInvokeException(string s, System.Exception e) : base(s, e) { }
    }

    /// <summary>
    /// Thrown when the request cannot be built: SetInParams failing, a string that does not parse
    /// as XML, or msg.SetRequest failing.
    /// </summary>
    public class InvocationRequestException : InvocationException
    {
        /// <summary>
        /// Set only by SetRequest(byte[]), and only when its nonzero return code equals
        /// DapiClient.ERROR_VALIDATION.
        /// </summary>
        internal bool validationError = false;

        public bool ValidationError
        {
            get { return validationError; }
        }

        internal InvocationRequestException(string s) : base(s) { }
        internal InvocationRequestException(string s, System.Exception e) : base(s, e) { }
    }

    /// <summary>
    /// Thrown only by Invoke, for a positive return code that matched none of the named error
    /// codes; the Receive variants return false in that case instead.
    /// </summary>
    public class InvocationTimeoutException : InvocationException
    {
        internal InvocationTimeoutException(string s) : base(s) { }
    }

    /// <summary>
    /// Carries the backend error details that the message holds after a call returns
    /// DapiClient.ERROR_BACKEND.
    /// </summary>
    public class InvocationBackendException : InvocationException
    {
        private Boolean fatal = false;

        /// <summary>
        /// Esporta il valore del campo.
        /// </summary>
        public Boolean Fatal
        {
            get { return this.fatal; }
        }

        private string code = null;

        /// <summary>
        /// Esporta il valore del campo.
        /// </summary>
        public string Code
        {
            get { return this.code; }
        }

        private string desc = null;

        /// <summary>
        /// Esporta il valore del campo.
        /// </summary>
        public string Desc
        {
            get { return this.desc; }
        }

        /// <summary>
        /// The text is built from the three values, e.g. fatal true, code "E1", desc "boom" gives
        /// "Fatal backend error: [E1] boom"; with fatal false it starts "Backend error".
        /// </summary>
        internal InvocationBackendException(Boolean fatal, string code, string desc)
            : base(String.Format(
                "{0} error: [{1}] {2}",
                fatal ? "Fatal backend" : "Backend",
                code,
                desc
            ))
        {
            this.fatal = fatal;
            this.code = code;
            this.desc = desc;
        }
    }

    public class Invocation : IDisposable
    {
        /// <summary>
        /// Set to null by DisposeImpl, which marks the object as disposed and makes later disposal
        /// calls return at once.
        /// </summary>
        private DapiMsg msg;
        /// <summary>
        /// Shared with other invocations; this object holds one reference on it, taken with AddRef
        /// in the constructor and given back with ReleaseRef in DisposeImpl.
        /// </summary>
        private InvocationClient client;

        #region "Public Properties"

        /// <summary>
        /// These parameter-definition getters, like the message properties below, read straight
        /// from msg without converting connector exceptions.
        /// </summary>
        public DapiParamDefCollection InParamDefs
        {
            get
            {
                return msg.InParamDefs;
            }
        }

        public DapiParamDefCollection OutParamDefs
        {
            get
            {
                return msg.OutParamDefs;
            }
        }

        public string InputsetName
        {
            get
            {
                return msg.InputsetName;
            }
        }

        public string ResultsetName
        {
            get
            {
                return msg.ResultsetName;
            }
        }

        public DapiParamDefCollection InputsetParamDefs
        {
            get
            {
                return msg.InputsetParamDefs;
            }
        }

        public DapiParamDefCollection ResultsetParamDefs
        {
            get
            {
                return msg.ResultsetParamDefs;
            }
        }

        public DapiRowsetParamDefCollection InRowsetParamDefs
        {
            get
            {
                return msg.InRowsetParamDefs;
            }
        }

        public DapiRowsetParamDefCollection OutRowsetParamDefs
        {
            get
            {
                return msg.OutRowsetParamDefs;
            }
        }
        #region IDisposable Membri di

        /// <summary>
        /// Runs at most once per message: the finally block clears msg and releases the client
        /// reference even when DestroyDapiMsg returns nonzero or throws, so a failed destroy still
        /// drops the reference exactly once.
        /// </summary>
        private void DisposeImpl()
        {
            if (msg == null)
                return;

            try
            {
                int ret = msg.DestroyDapiMsg();
                if (ret != 0)
                    throw new InvocationException("Error disposing Invocation object");
            }
            catch (RALRETRAConnectorException e)
            {
                throw new InvocationException(e.Message);
            }
            finally
            {
                msg = null;
                client.ReleaseRef();
            }
        }

        public void Dispose()
        {
            // Finalization is suppressed before DisposeImpl runs, so the finalizer is skipped even
            // if DisposeImpl then throws.
            GC.SuppressFinalize(this);
            DisposeImpl();
        }

        /// <summary>
        /// Swallows only InvocationException so that a failing destroy does not escape the
        /// finalizer thread; other exception types are not caught.
        /// </summary>
        ~Invocation()
        {
            try
            {
                DisposeImpl();
            }
            catch (InvocationException)
            {
            }
        }
        #endregion

        #endregion

        #region "Constructor"

        /// <summary>
        /// Set true whenever InParams is read and false after SetRequest, so the most recent way of
        /// supplying the request decides what Invoke and Send send.
        /// </summary>
        private Boolean setInParams = false;
        /// <summary>
        /// True once GetOutParams has filled msg.outParams; Invoke, the Receive overloads and
        /// Browse set it false after their call returns, so the next read extracts the new
        /// response.
        /// </summary>
        private Boolean outParamsGet = false;

        /// <summary>
        /// AddRef runs only after a non-null message exists, so a failed construction leaves the
        /// client count unchanged, and its finalizer finds msg null and does nothing.
        /// </summary>
        public Invocation(InvocationClient client, String system, String name, String version)
        {
            if (client == null)
                throw new InvocationException("Error creating Invocation: client must be set");

            DapiMsg m = null;

            try
            {
                m = client.client.CreateDapiMsg(system, name, version);
            }
            catch (RALRETRAConnectorException e)
            {
                throw new InvocationException(e.Message);
            }

            if (m == null)
                throw new InvocationException("Error creating Invocation." + Environment.NewLine + client.ErrorInfoString());

            this.client = client;
            this.msg = m;
            this.client.AddRef();
        }

        /// <summary>
        /// Same as the constructor, including its exceptions.
        /// </summary>
        public static Invocation Create(InvocationClient client, string system, string name, string version)
        {
            return new Invocation(client, system, name, version);
        }

        #endregion

        #region "Message properties"

        public String RequestUUID
        {
            get
            {
                return msg.RequestUUID;
            }

            set
            {
                msg.RequestUUID = value;
            }
        }

        public String MessageID
        {
            get
            {
                return msg.MessageID;
            }
        }

        public String CorrelID
        {
            get
            {
                return msg.CorrelID;
            }

            set
            {
                msg.CorrelID = value;
            }
        }

        public String Name
        {
            get
            {
                return msg.Name;
            }
        }

        public Boolean IsReplyRequired
        {
            get
            {
                return msg.IsReplyRequired;
            }
        }

        public long TimeoutSec
        {
            get
            {
                return msg.TimeoutSec;
            }
        }

        /// <summary>
        /// The only message property that converts a connector exception into an
        /// InvocationException.
        /// </summary>
        public int MessageVersion
        {
            get
            {
                try
                {
                    return msg.MessageVersion;
                }
                catch (RALRETRAConnectorException e)
                {
                    throw new InvocationException(e.Message);
                }
            }
        }

        public bool IsWarningIssued
        {
            get
            {
                return msg.IsWarningIssued;
            }
        }

        public String WarningCode
        {
            get
            {
                return msg.WarningCode;
            }
        }

        /// <summary>
        /// Exposes the message's WarningMessage under a different name.
        /// </summary>
        public String WarningDesc
        {
            get
            {
                return msg.WarningMessage;
            }
        }

        public String ClientUserName
        {
            get
            {
                return msg.ClientUserName;
            }

            set
            {
                msg.ClientUserName = value;
            }
        }

        public String ServerUserName
        {
            get
            {
                return msg.ServerUserName;
            }

            set
            {
                msg.ServerUserName = value;
            }
        }

        public Boolean RequestPersistence
        {
            get
            {
                return msg.RequestPersistence;
            }
        }

        public Boolean ResponsePersistence
        {
            get
            {
                return msg.ResponsePersistence;
            }
        }

        public bool Compress
        {
            get
            {
                return msg.Compress;
            }

            set
            {
                msg.Compress = value;
            }
        }

        #endregion

        #region "Invoke/Send/Receive/Browse"

        public void Invoke()
        {
            int ret;

            // Pushes dictionary parameters only if InParams was touched since the last SetRequest;
            // otherwise the request already in the message is sent as is.
            if (setInParams)
            {
                try
                {
                    msg.SetInParams();
                }
                catch (RALRETRAConnectorException e)
                {
                    throw new InvocationRequestException(e.Message, e.InnerException);
                }
            }

            try
            {
                ret = client.client.Call(ref msg);
                // Reached whenever Call returns without throwing, including for error codes, so
                // the cached output parameters are discarded before the result is checked.
                outParamsGet = false;
            }
            catch (RALRETRAConnectorException e)
            {
                throw new InvocationException(e.Message, e.InnerException);
            }

            // The error codes are tested before the generic positive check, so they never fall
            // into the timeout branch below.
            if (ret == DapiClient.ERROR_DAPIC || ret == DapiClient.ERROR_VALIDATION)
            {
                InvocationInvokeException iie = new InvocationInvokeException(client.ErrorInfoString());
                iie.validationError = (ret == DapiClient.ERROR_VALIDATION);

                throw iie;
            }

            if (ret == DapiClient.ERROR_BACKEND)
                throw new InvocationBackendException(
                    msg.IsFatalErrorIssued,
                    msg.ErrorCode,
                    msg.ErrorMessage
                );

            // Any remaining positive code is reported as a timeout; zero and any other value not
            // matched above return normally.
            if (ret > 0)
                throw new InvocationTimeoutException(client.ErrorInfoString());
        }

        /// <summary>
        /// Puts the message without waiting for a reply; any nonzero return becomes an
        /// InvocationInvokeException whose ValidationError is false, and the cached output
        /// parameters are left untouched.
        /// </summary>
        public void Send()
        {
            int ret;

            if (setInParams)
            {
                try
                {
                    msg.SetInParams();
                }
                catch (RALRETRAConnectorException e)
                {
                    throw new InvocationRequestException(e.Message, e.InnerException);
                }
            }

            try
            {
                ret = client.client.Put(ref msg);
            }
            catch (RALRETRAConnectorException e)
            {
                throw new InvocationException(e.Message, e.InnerException);
            }

            if (ret != 0)
                throw new InvocationInvokeException(client.ErrorInfoString());
        }

        /// <summary>
        /// Maps codes as Invoke does except that a remaining positive code returns false instead of
        /// throwing, so false means no reply arrived and true means one was read. The wrapped
        /// exception here is the connector exception itself, not its inner exception.
        /// </summary>
        public Boolean Receive(long timeout)
        {
            int ret;

            try
            {
                ret = client.client.Get(ref msg, timeout);
                outParamsGet = false;
            }
            catch (RALRETRAConnectorException e)
            {
                throw new InvocationException(e.Message, e);
            }

            if (ret == DapiClient.ERROR_DAPIC || ret == DapiClient.ERROR_VALIDATION)
            {
                InvocationInvokeException iie = new InvocationInvokeException(client.ErrorInfoString());
                iie.validationError = (ret == DapiClient.ERROR_VALIDATION);

                throw iie;
            }

            if (ret == DapiClient.ERROR_BACKEND)
                throw new InvocationBackendException(
                    msg.IsFatalErrorIssued,
                    msg.ErrorCode,
                    msg.ErrorMessage
                );

            if (ret > 0)
                return false;

            return true;
        }

        /// <summary>
        /// Identical to ReceiveDefault; both use DapiClient.TIMEOUT_DEFAULT.
        /// </summary>
        public Boolean Receive()
        {
            return Receive(DapiClient.TIMEOUT_DEFAULT);
        }

        public Boolean ReceiveInfinite()
        {
            return Receive(DapiClient.TIMEOUT_INFINITE);
        }

        public Boolean ReceiveNoWait()
        {
            return Receive(DapiClient.TIMEOUT_NOWAIT);
        }

        public Boolean ReceiveDefault()
        {
            return Receive(DapiClient.TIMEOUT_DEFAULT);
        }

        /// <summary>
        /// Fetches the reply matching msgID. Unlike the other receives, client and validation
        /// errors here throw a plain InvocationException, so callers cannot tell them apart through
        /// ValidationError.
        /// </summary>
        public Boolean Receive(string msgID, long timeout)
        {
            int ret;

            try
            {
                ret = client.client.Get(ref msg, msgID, timeout);
                outParamsGet = false;
            }
            catch (RALRETRAConnectorException e)
            {
                throw new InvocationException(e.Message, e);
            }

            if (ret == DapiClient.ERROR_DAPIC || ret == DapiClient.ERROR_VALIDATION)
                throw new InvocationException(client.ErrorInfoString());

            if (ret == DapiClient.ERROR_BACKEND)
                throw new InvocationBackendException(
                    msg.IsFatalErrorIssued,
                    msg.ErrorCode,
                    msg.ErrorMessage
                );

            if (ret > 0)
                return false;

            return true;
        }

        public Boolean Receive(string msgID)
        {
            return Receive(msgID, DapiClient.TIMEOUT_DEFAULT);
        }

        public Boolean ReceiveInfinite(string msgID)
        {
            return Receive(msgID, DapiClient.TIMEOUT_INFINITE);
        }

        public Boolean ReceiveNoWait(string msgID)
        {
            return Receive(msgID, DapiClient.TIMEOUT_NOWAIT);
        }

        public Boolean ReceiveDefault(string msgID)
        {
            return Receive(msgID, DapiClient.TIMEOUT_DEFAULT);
        }

        /// <summary>
        /// Same code mapping as Receive(timeout): error codes throw, a remaining positive code
        /// returns false, anything else returns true.
        /// </summary>
        public Boolean Browse()
        {
            int ret;

            try
            {
                ret = client.client.Browse(ref msg);
                outParamsGet = false;
            }
            catch (RALRETRAConnectorException e)
            {
                throw new InvocationException(e.Message, e);
            }

            if (ret == DapiClient.ERROR_DAPIC || ret == DapiClient.ERROR_VALIDATION)
            {
                InvocationInvokeException iie = new InvocationInvokeException(client.ErrorInfoString());
                iie.validationError = (ret == DapiClient.ERROR_VALIDATION);

                throw iie;
            }

            if (ret == DapiClient.ERROR_BACKEND)
                throw new InvocationBackendException(
                    msg.IsFatalErrorIssued,
                    msg.ErrorCode,
                    msg.ErrorMessage
                );

            if (ret > 0)
                return false;

            return true;
        }

        /// <summary>
        /// Same lazy extraction as the OutParams getter; repeated calls after one response return
        /// the same dictionary without calling GetOutParams again.
        /// </summary>
        public Dictionary<String, Object> GetResponseParams()
        {
            if (!outParamsGet)
            {
                msg.GetOutParams();
                outParamsGet = true;
            }

            return msg.outParams;
        }

        #endregion

        #region "Request/Response Parameters"

        /// <summary>
        /// Even a read with no change marks the parameters for sending, because the caller may
        /// modify the returned dictionary, which is the message's own one, before calling Invoke or
        /// Send.
        /// </summary>
        public Dictionary<String, Object> InParams
        {
            get
            {
                setInParams = true;

                return msg.inParams;
            }
        }

        public Dictionary<String, Object> OutParams
        {
            get
            {
                if (!outParamsGet)
                {
                    msg.GetOutParams();
                    outParamsGet = true;
                }

                return msg.outParams;
            }
        }

        #endregion

        #region "Raw Request and Response"

        /// <summary>
        /// Connector failures are rethrown as InvocationResponseException; a null result passes
        /// through and GetResponse turns it into a null document.
        /// </summary>
        public byte[] GetResponseBytes()
        {
            try
            {
                return msg.GetResponseBytes();
            }
            catch (RALRETRAConnectorException e)
            {
                throw new InvocationResponseException("Error reading response bytes", e);
            }
        }

        /// <summary>
        /// Returns the parsed document re-serialized through OuterXml, so the text can differ in
        /// formatting from the raw response bytes; null when there are no response bytes.
        /// </summary>
        public String GetResponseString()
        {
            XmlDocument d = GetResponse();
            if (d == null)
                return null;

            return d.OuterXml;
        }

        public XmlDocument GetResponse()
        {
            XmlDocument d;
            Byte[] b = GetResponseBytes();

            if (b == null)
                return null;

            try
            {
                d = new XmlDocument();
                // Setting XmlResolver to null stops the parser from fetching external DTDs or
                // entities while loading the response.
                d.XmlResolver = null;
                d.Load(new MemoryStream(b));
            }
            catch (XmlException e)
            {
                // Only XmlException is wrapped; other exceptions from loading propagate unchanged.
                throw new InvocationResponseException("Error parsing response XML document", e);
            }

            return d;
        }

        /// <summary>
        /// A null string skips parsing and ends as SetRequest with null bytes; any parsing
        /// exception is wrapped as an InvocationRequestException.
        /// </summary>
        public void SetRequest(String s)
        {
            XmlDocument d = null;

            if (s != null)
            {
                try
                {
                    d = new XmlDocument();
                    d.XmlResolver = null;
                    d.Load(new StringReader(s));
                }
                catch (Exception e)
                {
                    throw new InvocationRequestException("Error converting string to XML", e);
                }
            }

            SetRequest(d);
        }

        /// <summary>
        /// Serializes the document through Save into memory and hands the bytes on; a null document
        /// passes null bytes.
        /// </summary>
        public void SetRequest(XmlDocument d)
        {
            byte[] b = null;

            if (d != null)
            {
                MemoryStream str = new MemoryStream();
                d.Save(str);

                b = str.ToArray();
            }

            SetRequest(b);
        }

        public void SetRequest(Byte[] b)
        {
            int ret = 0;

            try
            {
                ret = msg.SetRequest(b);
                // Cleared as soon as msg.SetRequest returns, even with a nonzero code, so the next
                // Invoke or Send will not overwrite these raw bytes with the InParams dictionary.
                setInParams = false;
            }
            catch (RALRETRAConnectorException e)
            {
                throw new InvocationRequestException("Error setting request bytes", e);
            }

            if (ret != 0)
            {
                InvocationRequestException ire = new InvocationRequestException("Setting request bytes failed: " + client.ErrorInfoString());
                // For example a return of ERROR_VALIDATION gives ValidationError true, while any
                // other nonzero code gives false.
                ire.validationError = (ret == DapiClient.ERROR_VALIDATION);

                throw ire;
            }
        }

        /// <summary>
        /// Merges the entries into the message's input dictionary, overwriting equal keys and
        /// keeping others, then pushes them at once and clears the flag so Invoke does not push
        /// them twice; a null dictionary does nothing.
        /// </summary>
        public void SetRequest(Dictionary<String, Object> p)
        {
            if (p == null)
                return;

            foreach (KeyValuePair<String, Object> pair in p)
                msg.inParams[pair.Key] = pair.Value;

            try
            {
                msg.SetInParams();
                setInParams = false;
            }
            catch (RALRETRAConnectorException e)
            {
                throw new InvocationRequestException(e.Message, e.InnerException);
            }
        }

        /// <summary>
        /// Delegates to the message, which stores the generated UUID and returns it.
        /// </summary>
        public String GenerateAndSetRequestUUID()
        {
            return msg.GenerateAndSetRequestUUID();
        }

        #endregion
    }
}
