/*
 * Wraps the native dapic.dll client library for .NET callers through P/Invoke. A DapiClient holds
 * one native client handle, which Init creates after first reporting the wrapper's system type,
 * assembly version and runtime version. That handle is passed to every client-level native call.
 * String settings are read through a pointer-sized slot that the native side fills, and flags
 * through int out parameters. Native failures in these accessors become RALRETRAConnectorException
 * with a nested cause. CreateDapiMsg builds messages from the handle; Call, Put, Get and Browse
 * then send and receive them, with the older ...Service variants also copying parameters into and
 * out of the message, and ReleaseDapiClient hands the handle back.
 */
namespace RALRETRA.Connector.Net
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>
    /// Each instance owns one native client handle. Instances built by the public constructor
    /// always hold a nonzero handle, because a zero result is turned into an exception instead.
    /// </summary>
    public class DapiClient
    {
        /// <summary>
        /// Reported to the native library as the wrapper system type at the start of every Init.
        /// Because the field is static and writable, a change made before construction alters what
        /// the next Init sends.
        /// </summary>
        public static string SYSTEM_TYPE = "TCF.NET";

        public const int TIMEOUT_NOWAIT = 0;            // reading from the queue is to be done without waiting
        public const int TIMEOUT_INFINITE = -1;     // no time limit for reading from the queue
        public const int TIMEOUT_DEFAULT = -2;      // use DapiConnector client AIMReadWaitInterval 

        /// <summary>
        /// Status codes returned by the native calls: DAPIC_OK is success, positive values are
        /// non-error outcomes and negative values are errors. The send and receive methods below
        /// return these codes to the caller rather than throwing on them.
        /// </summary>
        public const int DAPIC_OK = 0;
        public const int DAPIC_TIMEOUT = 1;
        public const int DAPIC_NULL = 1;
        public const int ERROR_DAPIC = -1;       // DapiConnector internal error
        /// <summary>
        /// Besides DAPIC_OK, this is the only code after which CallService and the ...Service
        /// receive methods still copy out parameters into the message, so the reply that came with
        /// a backend error can be read.
        /// </summary>
        public const int ERROR_BACKEND = -2;     // DapiConnector backend (server) error
        public const int ERROR_VALIDATION = -3;  // validation error

        /// <summary>
        /// Native client handle from dapic_initClient, passed as the first argument to every
        /// client-level native call. ReleaseDapiClient passes it by reference, so the native side
        /// can overwrite the stored value.
        /// </summary>
        internal IntPtr hClient;

        // The listener handed to the native client, kept alive while the client may call it.
        private MulticastDelegate listener;

        /// <summary>
        /// Init calls the three wrapper setters in this order before dapic_initClient, and stops at
        /// the first one that does not return DAPIC_OK.
        /// </summary>
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int dapic_setWrapperSystemType(String systemType);
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int dapic_setWrapperVersion(String version);
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int dapic_setWrapperEnvironment(String environment);
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr dapic_initClient(String cfg); // returns ptr to client
        /// <summary>
        /// Takes the handle by reference, matching a native signature that receives the address of
        /// the handle rather than its value.
        /// </summary>
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_uninitClient(ref IntPtr hClient);
        /// <summary>
        /// Builds a native message for the given system, name and version strings on this client;
        /// CreateDapiMsg turns a zero result into a null return.
        /// </summary>
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr dapic_createDapi(IntPtr hClient,
                                                       [MarshalAs(UnmanagedType.LPStr)] string system,
                                                       [MarshalAs(UnmanagedType.LPStr)] string name,
                                                       [MarshalAs(UnmanagedType.LPStr)] string version);      // returns a ptr to Dapi

        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_setClientClientUserName(IntPtr hClient, [MarshalAs(UnmanagedType.LPStr)] string name);
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getClientClientUserName(IntPtr hClient, IntPtr name);
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_setClientServerUserName(IntPtr hClient, [MarshalAs(UnmanagedType.LPStr)] string name);
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getClientServerUserName(IntPtr hClient, IntPtr name);
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_setOriginatingAppID(IntPtr hClient, [MarshalAs(UnmanagedType.LPStr)] string appID);
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getOriginatingAppID(IntPtr hClient, IntPtr appID);
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getDataEncoding(IntPtr hClient, IntPtr encoding);
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getAppLevel(IntPtr hClient, IntPtr encoding);

        /// <summary>
        /// Flag getters write an int through the ref parameter. The bool properties below read zero
        /// as false and any other value as true.
        /// </summary>
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getValidateRequest(IntPtr hClient, ref int flag);
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getValidateResponse(IntPtr hClient, ref int flag);
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getCreateSignature(IntPtr hClient, ref int flag);
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getVerifySignature(IntPtr hClient, ref int flag);
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getBesimEnabled(IntPtr hClient, ref int flag);
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getExternalPersistentCache(IntPtr hClient, ref int flag);
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getFileEmulationEnabled(IntPtr hClient, ref int flag);
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getEncryptionEnabled(IntPtr hClient, ref int flag);
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getClientCompress(IntPtr hClient, ref int flag);
        /// <summary>
        /// Takes the flag by value; the Compress setter passes 1 for true and 0 for false.
        /// </summary>
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_setClientCompress(IntPtr hClient, int flag);

        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_setOriginatingSysID(IntPtr hClient, [MarshalAs(UnmanagedType.LPStr)] string sysID);
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getOriginatingSysID(IntPtr hClient, IntPtr sysID);
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_setOriginatingOperationID(IntPtr hClient, [MarshalAs(UnmanagedType.LPStr)] string operationID);
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getOriginatingOperationID(IntPtr hClient, IntPtr operationID);


        /// <summary>
        /// Message-level calls take the message handle from DapiMsg.hDapi rather than the client
        /// handle. The response getters take a long timeout, to which the int TIMEOUT_* values
        /// widen implicitly.
        /// </summary>
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_callDapi(IntPtr hDapi);
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_putDapiRequest(IntPtr hDapi);
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getDapiResponse(IntPtr hDapi, long timeout);
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getDapiResponseMsgID(IntPtr hDapi, [MarshalAs(UnmanagedType.LPStr)] string msgID, long timeout);
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_browseDapiResponse(IntPtr hDapi);

        /// <summary>
        /// Callback signatures for native listener registration. UnmanagedFunctionPointer with
        /// Cdecl makes each delegate marshal as a function pointer using the same convention as the
        /// imports. Both setters below register with ctx set to IntPtr.Zero.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int EventListener(IntPtr msgID, IntPtr ctx);
        /// <summary>
        /// Receives the queue manager, queue, system, application and function identifiers as
        /// marshalled strings, while the correlation ID and ctx stay raw pointers.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int EnhancedEventListener(string queueManagerName, string queueName, IntPtr correlationId, string systemId, string applicationId, 
                                                  string functionId, string functionVersion, IntPtr ctx);

        /// <summary>
        /// The listener is typed as MulticastDelegate, so either listener delegate type is
        /// converted into a function pointer. The managed delegate must stay reachable while native
        /// code may call it, which is why the listener field holds it.
        /// </summary>
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_setEventListener(IntPtr hClient, MulticastDelegate listener, IntPtr ctx);
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_setEnhancedEventListener(IntPtr hClient, MulticastDelegate listener, IntPtr ctx);

        /// <summary>
        /// Cache for DataEncoding. It stays null until the first successful read and is then reused
        /// for every later get without calling the native library again.
        /// </summary>
        Encoding dataEncoding = null;

        /// <summary>
        /// Creates a client from a configuration file path through Init. Any failure leaves as
        /// RALRETRAConnectorException with the message 'Cannot initialize a Dapi client.' or the
        /// unexpected-exception message, with the cause nested inside.
        /// </summary>
        public DapiClient(string cfgFile)
        {
            try
            {
                IntPtr hc = Init(cfgFile);

                if (hc != IntPtr.Zero)
                    hClient = hc;
                else
                {
                    // A zero handle means no client was created, so the error details are
                    // requested with a null client reference. The exception thrown next is caught
                    // by the first catch below and nested inside the 'Cannot initialize'
                    // exception.
                    DapiClient dc = null;
                    ErrorInfo ei = DapiConnector.GetErrorInfo(ref dc);
                    throw new RALRETRAConnectorException(ei.Message);
                }
            }
            catch (RALRETRAConnectorException e)
            {
                throw new RALRETRAConnectorException("Cannot initialize a Dapi client.", e);
            }
            catch (Exception e)
            {
                throw new RALRETRAConnectorException("Unexpected exception while initializing a DApi client.", e);
            }
        }

        /// <summary>
        /// Fetches the error details recorded for this client through DapiConnector, passing this
        /// instance, and formats them as a string.
        /// </summary>
        internal string ErrorInfoString()
        {
            DapiClient dc = this;
            ErrorInfo ei = DapiConnector.GetErrorInfo(ref dc);
            return DapiConnector.ToString(ei);
        }

        /// <summary>
        /// Reports the system type, assembly version and runtime version to the native library,
        /// then initialises a client from cfgFile. If any setter returns a code other than
        /// DAPIC_OK, the remaining steps are skipped and IntPtr.Zero is returned, the same value as
        /// a failed dapic_initClient, so callers see one failure signal. For example, if
        /// dapic_setWrapperVersion returns -1, neither the environment nor the configuration is
        /// sent.
        /// </summary>
        internal static IntPtr Init(string cfgFile)
        {
            try
            {
                if (dapic_setWrapperSystemType(SYSTEM_TYPE) != DAPIC_OK)
                    return IntPtr.Zero;

                if (dapic_setWrapperVersion(DapiConnector.NetAssemblyVersion) != DAPIC_OK)
                    return IntPtr.Zero;

                // Environment.Version is the common language runtime version, sent in its dotted
                // string form.
                if (dapic_setWrapperEnvironment(Environment.Version.ToString()) != DAPIC_OK)
                    return IntPtr.Zero;

                // The returned handle is passed through unchanged; the public constructor treats
                // zero as failure.
                return dapic_initClient(cfgFile);
            }
            catch (Exception e)
            {
                // Only managed exceptions from the calls reach this catch, for example
                // DllNotFoundException or EntryPointNotFoundException when dapic.dll or an export
                // cannot be loaded. Native status codes never reach it.
                throw new RALRETRAConnectorException("Unexpected exception while initializing a DApi client.", e);
            }
        }

        /// <summary>
        /// Wraps an existing native handle without running Init. The wrapper system type, version
        /// and environment are not sent, and a zero handle is accepted as is.
        /// </summary>
        internal DapiClient(IntPtr hClient)
        {
            this.hClient = hClient;
        }

        /// <summary>
        /// Returns the native status code as is instead of throwing on a non-OK result; only
        /// managed exceptions are wrapped. Passing the field by reference lets the native call
        /// change the stored handle.
        /// </summary>
        public int ReleaseDapiClient()
        {
            try
            {
                return dapic_uninitClient(ref hClient);
            }
            catch (Exception e)
            {
                throw new RALRETRAConnectorException("Unexpected exception while releasing a Dapi client.", e);
            }
        }

        /// <summary>
        /// The string properties share one pattern. The getter allocates a pointer-sized slot, the
        /// native function stores a string pointer into it, and the text is copied into a managed
        /// string. The setter passes the value as an ANSI string. A non-OK code in either direction
        /// becomes an exception whose message names the property.
        /// </summary>
        public String ClientUserName
        {
            get 
            {
                IntPtr n = Marshal.AllocCoTaskMem(IntPtr.Size);    // for retuned pointer to the allocated memory

                try
                {
                    int ret = dapic_getClientClientUserName(hClient, n);

                    // The bare exception raised here is caught by the matching catch below and
                    // nested inside 'Cannot get a client user name.'. A native failure and a
                    // marshalling failure therefore get different outer messages.
                    if (ret != DAPIC_OK)
                        throw new RALRETRAConnectorException();    // will format an error

                    // ReadIntPtr takes the pointer the native side wrote into the slot, and
                    // PtrToStringAnsi copies the text it points to; a zero pointer gives a null
                    // string.
                    return Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(n));
                }
                catch (RALRETRAConnectorException e)
                {
                    throw new RALRETRAConnectorException("Cannot get a client user name.", e);
                }
                catch (Exception e)
                {
                    throw new RALRETRAConnectorException("Unexpected exception while getting a client user name.", e);
                }
                finally
                {
                    // Frees only the pointer-sized slot allocated above, on every path including
                    // exceptions. The string memory the slot pointed to is not freed here.
                    Marshal.FreeCoTaskMem(n);
                }
            }
            set
            {
                try
                {
                    // A null value is marshalled as a null pointer; what the native side does with
                    // it is decided there.
                    int ret = dapic_setClientClientUserName(hClient, value);

                    if (ret != DAPIC_OK)
                        throw new RALRETRAConnectorException();    // will format an error
                }
                catch (RALRETRAConnectorException e)
                {
                    throw new RALRETRAConnectorException("Cannot set a client user name.", e);
                }
                catch (Exception e)
                {
                    throw new RALRETRAConnectorException("Unexpected exception while setting a client user name.", e);
                }
            }
        }

        /// <summary>
        /// Uses the same slot-and-copy pattern as ClientUserName, with the server user name
        /// functions.
        /// </summary>
        public String ServerUserName
        {
            get
            {
                IntPtr n = Marshal.AllocCoTaskMem(IntPtr.Size);    // for retuned pointer to the allocated memory

                try
                {
                    int ret = dapic_getClientServerUserName(hClient, n);

                    if (ret != DAPIC_OK)
                        throw new RALRETRAConnectorException();    // will format an error

                    return Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(n));
                }
                catch (RALRETRAConnectorException e)
                {
                    throw new RALRETRAConnectorException("Cannot get a server user name.", e);
                }
                catch (Exception e)
                {
                    throw new RALRETRAConnectorException("Unexpected exception while getting a server user name.", e);
                }
                finally
                {
                    Marshal.FreeCoTaskMem(n);
                }
            }
            set
            {
                try
                {
                    int ret = dapic_setClientServerUserName(hClient, value);

                    if (ret != DAPIC_OK)
                        throw new RALRETRAConnectorException();    // will format an error
                }
                catch (RALRETRAConnectorException e)
                {
                    throw new RALRETRAConnectorException("Cannot set a server user name.", e);
                }
                catch (Exception e)
                {
                    throw new RALRETRAConnectorException("Unexpected exception while setting a server user name.", e);
                }
            }
        }

        /// <summary>
        /// Uses the same slot-and-copy pattern, with the originating application ID functions.
        /// </summary>
        public String OriginatingAppID
        {
            get
            {
                IntPtr n = Marshal.AllocCoTaskMem(IntPtr.Size);    // for retuned pointer to the allocated memory

                try
                {
                    int ret = dapic_getOriginatingAppID(hClient, n);

                    if (ret != DAPIC_OK)
                        throw new RALRETRAConnectorException();    // will format an error

                    return Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(n));
                }
                catch (RALRETRAConnectorException e)
                {
                    throw new RALRETRAConnectorException("Cannot get an originating application ID.", e);
                }
                catch (Exception e)
                {
                    throw new RALRETRAConnectorException("Unexpected exception while getting an originating application ID.", e);
                }
                finally
                {
                    Marshal.FreeCoTaskMem(n);
                }
            }
            set
            {
                try
                {
                    int ret = dapic_setOriginatingAppID(hClient, value);
                    
                    if (ret != DAPIC_OK)
                        throw new RALRETRAConnectorException();    // will format an error
                }
                catch (RALRETRAConnectorException e)
                {
                    throw new RALRETRAConnectorException("Cannot set an originating application ID.", e);
                }
                catch (Exception e)
                {
                    throw new RALRETRAConnectorException("Unexpected exception while setting an originating application ID.", e);
                }
            }
        }

        /// <summary>
        /// Reads the encoding name from the native client once, converts it with
        /// Encoding.GetEncoding and caches the result in dataEncoding.
        /// </summary>
        public Encoding DataEncoding
        {
            get
            {
                // The cached path returns before any allocation, so after the first success no
                // native call and no slot are needed.
                if (dataEncoding != null) return dataEncoding;

                IntPtr n = Marshal.AllocCoTaskMem(IntPtr.Size);    // for retuned pointer to the allocated memory

                try
                {
                    int ret = dapic_getDataEncoding(hClient, n);

                    if (ret != DAPIC_OK)
                        throw new RALRETRAConnectorException();    // will format an error

                    String s = Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(n));
                    // If .NET does not recognise the encoding name, GetEncoding throws
                    // ArgumentException, which is reported through the unexpected-exception catch
                    // below. In that case nothing is cached, and the next get tries again.
                    dataEncoding = Encoding.GetEncoding(s);
                    return dataEncoding;
                }
                catch (RALRETRAConnectorException e)
                {
                    throw new RALRETRAConnectorException("Cannot get data encoding.", e);
                }
                catch (Exception e)
                {
                    throw new RALRETRAConnectorException("Unexpected exception while getting data encoding.", e);
                }
                finally
                {
                    Marshal.FreeCoTaskMem(n);
                }
            }
        }

        /// <summary>
        /// Reads the application level string through the same slot pattern. It has no setter and,
        /// unlike DataEncoding, is read from the native client on every get.
        /// </summary>
        public String AppLevel
        {
            get
            {
                IntPtr n = Marshal.AllocCoTaskMem(IntPtr.Size);    // for retuned pointer to the allocated memory

                try
                {
                    int ret = dapic_getAppLevel(hClient, n);

                    if (ret != DAPIC_OK)
                        throw new RALRETRAConnectorException();    // will format an error

                    return Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(n));
                }
                catch (RALRETRAConnectorException e)
                {
                    throw new RALRETRAConnectorException("Cannot get application level.", e);
                }
                catch (Exception e)
                {
                    throw new RALRETRAConnectorException("Unexpected exception while getting application level.", e);
                }
                finally
                {
                    Marshal.FreeCoTaskMem(n);
                }
            }
        }

        /// <summary>
        /// The flag properties share one pattern. The native call sits alone in the try, so only
        /// managed exceptions are nested. A non-OK status is checked after the try and thrown
        /// without an inner exception.
        /// </summary>
        public bool ValidateRequest
        {
            get
            {
                // Starts at zero, so a native call that succeeds without writing the flag reads as
                // false.
                int flag = 0;
                int ret;

                try
                {
                    ret = dapic_getValidateRequest(hClient, ref flag);
                }
                catch (Exception e)
                {
                    throw new RALRETRAConnectorException("Unexpected exception while getting an ValidateRequest flag.", e);
                }

                if (ret != DAPIC_OK)
                    throw new RALRETRAConnectorException("Cannot get an ValidateRequest flag.");

                // Any nonzero value counts as true: 1 and -1 both give true, and only 0 gives
                // false.
                return flag != 0 ? true : false;
            }
        }

        /// <summary>
        /// Reads the response validation flag with the same pattern as ValidateRequest.
        /// </summary>
        public bool ValidateResponse
        {
            get
            {
                int flag = 0;
                int ret;

                try
                {
                    ret = dapic_getValidateResponse(hClient, ref flag);
                }
                catch (Exception e)
                {
                    throw new RALRETRAConnectorException("Unexpected exception while getting an ValidateResponse flag.", e);
                }

                if (ret != DAPIC_OK)
                    throw new RALRETRAConnectorException("Cannot get an ValidateResponse flag.");

                return flag != 0 ? true : false;
            }
        }
        /// <summary>
        /// Reads the signature creation flag with the same flag pattern.
        /// </summary>
        public bool CreateSignature
        {
            get
            {
                int flag = 0;
                int ret;

                try
                {
                    ret = dapic_getCreateSignature(hClient, ref flag);
                }
                catch (Exception e)
                {
                    throw new RALRETRAConnectorException("Unexpected exception while getting a CreateSignature flag.", e);
                }

                if (ret != DAPIC_OK)
                    throw new RALRETRAConnectorException("Cannot get a CreateSignature flag.");

                return flag != 0 ? true : false;
            }
        }
 
        /// <summary>
        /// Reads the signature verification flag with the same flag pattern.
        /// </summary>
        public bool VerifySignature
        {
            get
            {
                int flag = 0;
                int ret;

                try
                {
                    ret = dapic_getVerifySignature(hClient, ref flag);
                }
                catch (Exception e)
                {
                    throw new RALRETRAConnectorException("Unexpected exception while getting a VerifySignature flag.", e);
                }

                if (ret != DAPIC_OK)
                    throw new RALRETRAConnectorException("Cannot get a VerifySignature flag.");

                return flag != 0 ? true : false;
            }
        }

        /// <summary>
        /// Reads the BESIM enabled flag with the same flag pattern.
        /// </summary>
        public bool BesimEnabled
        {
            get
            {
                int flag = 0;
                int ret;

                try
                {
                    ret = dapic_getBesimEnabled(hClient, ref flag);
                }
                catch (Exception e)
                {
                    throw new RALRETRAConnectorException("Unexpected exception while getting a BESIM enabled flag.", e);
                }

                if (ret != DAPIC_OK)
                    throw new RALRETRAConnectorException("Cannot get a BESIM enabled flag.");

                return flag != 0 ? true : false;
            }
        }

        /// <summary>
        /// Reads the external persistent cache flag; its error messages refer to a BESIM DB cache.
        /// </summary>
        public bool ExternalPersistentCache
        {
            get
            {
                int flag = 0;
                int ret;

                try
                {
                    ret = dapic_getExternalPersistentCache(hClient, ref flag);
                }
                catch (Exception e)
                {
                    throw new RALRETRAConnectorException("Unexpected exception while getting a BESIM DB cache enabled flag.", e);
                }

                if (ret != DAPIC_OK)
                    throw new RALRETRAConnectorException("Cannot get a BESIM DB cache enabled flag.");

                return flag != 0 ? true : false;
            }
        }

        /// <summary>
        /// Reads the file emulation flag with the same flag pattern.
        /// </summary>
        public bool FileEmulationEnabled
        {
            get
            {
                int flag = 0;
                int ret;

                try
                {
                    ret = dapic_getFileEmulationEnabled(hClient, ref flag);
                }
                catch (Exception e)
                {
                    throw new RALRETRAConnectorException("Unexpected exception while getting a File Emulation enabled flag.", e);
                }

                if (ret != DAPIC_OK)
                    throw new RALRETRAConnectorException("Cannot get a File Emulation enabled flag.");

                return flag != 0 ? true : false;
            }
        }

        /// <summary>
        /// Reads the encryption flag with the same flag pattern.
        /// </summary>
        public bool EncryptionEnabled
        {
            get
            {
                int flag = 0;
                int ret;

                try
                {
                    ret = dapic_getEncryptionEnabled(hClient, ref flag);
                }
                catch (Exception e)
                {
                    throw new RALRETRAConnectorException("Unexpected exception while getting a Encryption enabled flag.", e);
                }

                if (ret != DAPIC_OK)
                    throw new RALRETRAConnectorException("Cannot get a Encryption enabled flag.");

                return flag != 0 ? true : false;
            }
        }

        /// <summary>
        /// The only flag with a setter. Both directions follow the flag pattern, and the setter
        /// sends 1 for true and 0 for false.
        /// </summary>
        public bool Compress
        {
            get
            {
                int flag = 0;
                int ret;

                try
                {
                    ret = dapic_getClientCompress(hClient, ref flag);
                }
                catch (Exception e)
                {
                    throw new RALRETRAConnectorException("Unexpected exception while getting a client compression flag.", e);
                }

                if (ret != DAPIC_OK)
                    throw new RALRETRAConnectorException("Cannot get a client compression flag.");

                return flag != 0 ? true : false;
            }
            set
            {
                int ret;

                try
                {
                    ret = dapic_setClientCompress(hClient, value == true ? 1 : 0);
                }
                catch (Exception e)
                {
                    throw new RALRETRAConnectorException("Unexpected exception while setting a client compression flag.", e);
                }

                // A rejected value surfaces as an exception with no inner cause, unlike the string
                // setters, which nest the bare exception.
                if (ret != DAPIC_OK)
                    throw new RALRETRAConnectorException("Cannot set a client compression flag.");
            }
        }

        /// <summary>
        /// Uses the same slot-and-copy pattern, with the originating system ID functions.
        /// </summary>
        public String OriginatingSysID
        {
            get
            {
                IntPtr n = Marshal.AllocCoTaskMem(IntPtr.Size);    // for retuned pointer to the allocated memory

                try
                {
                    int ret = dapic_getOriginatingSysID(hClient, n);

                    if (ret != DAPIC_OK)
                        throw new RALRETRAConnectorException();    // will format an error

                    return Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(n));
                }
                catch (RALRETRAConnectorException e)
                {
                    throw new RALRETRAConnectorException("Cannot get an originating system ID.", e);
                }
                catch (Exception e)
                {
                    throw new RALRETRAConnectorException("Unexpected exception while getting an originating system ID.", e);
                }
                finally
                {
                    Marshal.FreeCoTaskMem(n);
                }
            }
            set
            {
                try
                {
                    int ret = dapic_setOriginatingSysID(hClient, value);

                    if (ret != DAPIC_OK)
                        throw new RALRETRAConnectorException();    // will format an error
                }
                catch (RALRETRAConnectorException e)
                {
                    throw new RALRETRAConnectorException("Cannot set an originating system ID.", e);
                }
                catch (Exception e)
                {
                    throw new RALRETRAConnectorException("Unexpected exception while setting an originating system ID.", e);
                }
            }
        }

        /// <summary>
        /// Uses the same slot-and-copy pattern, with the originating operation ID functions.
        /// </summary>
        public String OriginatingOperationID
        {
            get
            {
                IntPtr n = Marshal.AllocCoTaskMem(IntPtr.Size);    // for retuned pointer to the allocated memory

                try
                {
                    int ret = dapic_getOriginatingOperationID(hClient, n);

                    if (ret != DAPIC_OK)
                        throw new RALRETRAConnectorException();    // will format an error

                    return Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(n));
                }
                catch (RALRETRAConnectorException e)
                {
                    throw new RALRETRAConnectorException("Cannot get an originating operation ID.", e);
                }
                catch (Exception e)
                {
                    throw new RALRETRAConnectorException("Unexpected exception while getting an originating operation ID.", e);
                }
                finally
                {
                    Marshal.FreeCoTaskMem(n);
                }
            }
            set
            {
                try
                {
                    int ret = dapic_setOriginatingOperationID(hClient, value);

                    if (ret != DAPIC_OK)
                        throw new RALRETRAConnectorException();    // will format an error
                }
                catch (RALRETRAConnectorException e)
                {
                    throw new RALRETRAConnectorException("Cannot set an originating operation ID.", e);
                }
                catch (Exception e)
                {
                    throw new RALRETRAConnectorException("Unexpected exception while setting an originating operation ID.", e);
                }
            }
        }

        /// <summary>
        /// Asks the native library to create a message for system, name and version on this
        /// client's handle, then wraps the result in a DapiMsg tied to this client. A zero handle
        /// yields null rather than an exception, so callers must check the result before using it.
        /// </summary>
        public DapiMsg CreateDapiMsg(String system, String name, String version)
        {
            try
            {
                IntPtr dp = dapic_createDapi(hClient, system, name, version);

                if (dp != IntPtr.Zero)
                    return new DapiMsg(this, dp);
                else
                    return null;
            }
            catch (RALRETRAConnectorException e)
            {
                throw new RALRETRAConnectorException("Cannot create Dapi message.", e);
            }
            catch (Exception e)
            {
                throw new RALRETRAConnectorException("Unexpected exception while creating a Dapi object.", e);
            }
        }

        /// <summary>
        /// Synchronous call in the older style. Input parameters are copied into the native message
        /// first, then the call is made, and GetOutParams runs only when the status is DAPIC_OK or
        /// ERROR_BACKEND. On any other code, such as ERROR_VALIDATION (-3), GetOutParams is not
        /// called and the code is simply returned.
        /// </summary>
        public int CallService(ref DapiMsg dapi) // deprecated
        {
            try
            {
                dapi.SetInParams();      // copy in params to DapiC CB

                int ret = dapic_callDapi(dapi.hDapi);

                if (ret == DAPIC_OK || ret == ERROR_BACKEND)
                    dapi.GetOutParams();

                return ret;
            }
            catch (RALRETRAConnectorException e)
            {
                throw new RALRETRAConnectorException("Cannot call a service.", e);
            }
            catch (Exception e)
            {
                throw new RALRETRAConnectorException("Unexpected exception while calling a service.", e);
            }
        }
        /// <summary>
        /// Makes the call on the native message without copying parameters either way, so the
        /// caller works with the native message directly.
        /// </summary>
        public int Call(ref DapiMsg dapi)
        {
            try
            {
                int ret = dapic_callDapi(dapi.hDapi);

                // Both branches return the same value as ret, so the native status passes through
                // unchanged.
                if (ret != DAPIC_OK)
                    return ret;

                return DAPIC_OK;
            }
            catch (RALRETRAConnectorException e)
            {
                throw new RALRETRAConnectorException("Cannot call a service.", e);
            }
            catch (Exception e)
            {
                throw new RALRETRAConnectorException("Unexpected exception while calling a service.", e);
            }
        }

        /// <summary>
        /// Copies input parameters into the native message, then queues the request and returns the
        /// native status without reading any response.
        /// </summary>
        public int PutServiceRequest(ref DapiMsg dapi) // deprecated
        {
            try
            {
                dapi.SetInParams();      // copy in params to DapiC CB
                return dapic_putDapiRequest(dapi.hDapi);
            }
            catch (RALRETRAConnectorException e)
            {
                throw new RALRETRAConnectorException("Cannot put a request.", e);
            }
            catch (Exception e)
            {
                throw new RALRETRAConnectorException("Unexpected exception while putting a request.", e);
            }
        }
        /// <summary>
        /// Queues the request from the native message as it stands, with no parameter copying and
        /// no response read.
        /// </summary>
        public int Put(ref DapiMsg dapi)
        {
            try
            {
                return dapic_putDapiRequest(dapi.hDapi);
            }
            catch (RALRETRAConnectorException e)
            {
                throw new RALRETRAConnectorException("Cannot put a request.", e);
            }
            catch (Exception e)
            {
                throw new RALRETRAConnectorException("Unexpected exception while putting a request.", e);
            }
        }

        /// <summary>
        /// Reads a response to the message, with timeout taking one of the TIMEOUT_* values or a
        /// limit. Out parameters are copied on DAPIC_OK or ERROR_BACKEND; a DAPIC_TIMEOUT result
        /// (1) returns without copying.
        /// </summary>
        public int GetServiceResponse(ref DapiMsg dapi, long timeout) // deprecated
        {
            try
            {
                int ret = dapic_getDapiResponse(dapi.hDapi, timeout);

                if (ret == DAPIC_OK || ret == ERROR_BACKEND)
                    dapi.GetOutParams();         // copy out params from outMsg to out CB

                return ret;
            }
            catch (RALRETRAConnectorException e)
            {
                throw new RALRETRAConnectorException("Cannot get a response.", e);
            }
            catch (Exception e)
            {
                throw new RALRETRAConnectorException("Unexpected exception while getting a response.", e);
            }
        }

        /// <summary>
        /// Reads the response through dapic_browseDapiResponse and, like GetServiceResponse, copies
        /// out parameters on DAPIC_OK or ERROR_BACKEND.
        /// </summary>
        public int BrowseServiceResponse(ref DapiMsg dapi, long timeout)
        {
            try
            {
                int ret = dapic_browseDapiResponse(dapi.hDapi);

                if (ret == DAPIC_OK || ret == ERROR_BACKEND)
                    dapi.GetOutParams();         // copy out params from outMsg to out CB

                return ret;
            }
            catch (RALRETRAConnectorException e)
            {
                throw new RALRETRAConnectorException("Cannot browse response.", e);
            }
            catch (Exception e)
            {
                throw new RALRETRAConnectorException("Unexpected exception while browsing response.", e);
            }
        }

        /// <summary>
        /// Works like the timeout overload of GetServiceResponse, but asks for the response with
        /// the given message ID, passed as an ANSI string.
        /// </summary>
        public int GetServiceResponse(ref DapiMsg dapi, String msgID, long timeout)  // deprecated
        {
            try
            {
                int ret = dapic_getDapiResponseMsgID(dapi.hDapi, msgID, timeout);

                if (ret == DAPIC_OK || ret == ERROR_BACKEND)
                    dapi.GetOutParams();         // copy out params from outMsg to out CB

                return ret;
            }
            catch (RALRETRAConnectorException e)
            {
                throw new RALRETRAConnectorException("Cannot get a response with MessageID.", e);
            }
            catch (Exception e)
            {
                throw new RALRETRAConnectorException("Unexpected exception while getting a response with MessageID.", e);
            }
        }

        /// <summary>
        /// Reads the response into the native message without copying out parameters. Any status
        /// other than DAPIC_OK, including DAPIC_TIMEOUT, is returned to the caller unchanged.
        /// </summary>
        public int Get(ref DapiMsg dapi, long timeout)
        {
            try
            {
                int ret = dapic_getDapiResponse(dapi.hDapi, timeout);

                if (ret != DAPIC_OK)
                    return ret;

                return DAPIC_OK;
            }
            catch (RALRETRAConnectorException e)
            {
                throw new RALRETRAConnectorException("Cannot get a response.", e);
            }
            catch (Exception e)
            {
                throw new RALRETRAConnectorException("Unexpected exception while getting a response.", e);
            }
        }

        /// <summary>
        /// Browses the response through the native call and returns its status directly, with no
        /// parameter copying.
        /// </summary>
        public int Browse(ref DapiMsg dapi)
        {
            try
            {
                return dapic_browseDapiResponse(dapi.hDapi);
            }
            catch (RALRETRAConnectorException e)
            {
                throw new RALRETRAConnectorException("Cannot browse response.", e);
            }
            catch (Exception e)
            {
                throw new RALRETRAConnectorException("Unexpected exception while browsing aresponse.", e);
            }
        }

        /// <summary>
        /// Reads the response whose message ID is msgID, waiting according to timeout. No out
        /// parameters are copied, and the native status is returned.
        /// </summary>
        public int Get(ref DapiMsg dapi, String msgID, long timeout)
        {
            try
            {
                int ret = dapic_getDapiResponseMsgID(dapi.hDapi, msgID, timeout);

                if (ret != DAPIC_OK)
                    return ret;

                return DAPIC_OK;
            }
            catch (RALRETRAConnectorException e) 
            {
                throw new RALRETRAConnectorException("Cannot get a response with Message ID.", e);
            }
            catch (Exception e)
            {
                throw new RALRETRAConnectorException("Unexpected exception while getting a response with Message ID.", e);
            }
        }

        /// <summary>
        /// Registers a listener with the native client, with ctx always IntPtr.Zero. The assignment
        /// inside the argument stores the delegate in the listener field before the native call, so
        /// the delegate stays referenced after this method returns.
        /// </summary>
        public int SetEventListener(EventListener listener)
        {
            try
            {
                return dapic_setEventListener(hClient, this.listener = listener, IntPtr.Zero);
            }
            catch (RALRETRAConnectorException e)
            {
                throw new RALRETRAConnectorException("Cannot set event listener.", e);
            }
            catch (Exception e)
            {
                throw new RALRETRAConnectorException("Unexpected exception while setting an event listener.", e);
            }
        }

        /// <summary>
        /// Registers the enhanced listener the same way. Both setters write the same listener
        /// field, so it keeps only the delegate from the latest call.
        /// </summary>
        public int SetEnhancedEventListener(EnhancedEventListener listener)
        {
            try
            {
                return dapic_setEnhancedEventListener(hClient, this.listener = listener, IntPtr.Zero);
            }
            catch (RALRETRAConnectorException e)
            {
                throw new RALRETRAConnectorException("Cannot set ehanced event listener.", e);
            }
            catch (Exception e)
            {
                throw new RALRETRAConnectorException("Unexpected exception while setting an enhanced event listener.", e);
            }
        }

    }


}
