namespace RALRETRA.Connector.Net
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;

    public static class DapiConnector
    {
        /// <summary>
        /// Native error information; the chain is owned by the native library.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class AErrorInfo
        {
            [MarshalAs(UnmanagedType.LPStr)] public string msgID;
            public int severity;
            [MarshalAs(UnmanagedType.LPStr)] public string severityString;
            [MarshalAs(UnmanagedType.LPStr)] public string message;
            public IntPtr cause;
        }

        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getErrorInfo(IntPtr hClient, out IntPtr info);

        public static string NetAssemblyVersion
        {
            get { return typeof(DapiConnector).Assembly.GetName().Version.ToString(); }
        }

        /// <summary>
        /// Returns null when the native library gives no client handle; the reason is then read
        /// with GetErrorInfo of a null client.
        /// </summary>
        public static DapiClient InitDapiClient(string config)
        {
            IntPtr hc = DapiClient.Init(config);

            if (hc == IntPtr.Zero)
                return null;

            return new DapiClient(hc);
        }

        /// <summary>
        /// Reads the error chain of the last failure on the client; a null client reads the
        /// library's own last failure. Returns null where there is none.
        /// </summary>
        public static ErrorInfo GetErrorInfo(ref DapiClient client)
        {
            try
            {
                IntPtr info;

                dapic_getErrorInfo(client == null ? IntPtr.Zero : client.hClient, out info);
                return ReadErrorInfo(info);
            }
            catch (Exception e)
            {
                throw new RALRETRAConnectorException("Unexpected exception while getting error information.", e);
            }
        }

        private static ErrorInfo ReadErrorInfo(IntPtr info)
        {
            if (info == IntPtr.Zero)
                return null;

            AErrorInfo ai = new AErrorInfo();

            Marshal.PtrToStructure(info, ai);
            return new ErrorInfo(ai.msgID, ai.severity, ai.severityString, ai.message, ReadErrorInfo(ai.cause));
        }

        /// <summary>
        /// The chain as text, one line per entry, causes included.
        /// </summary>
        public static string ToString(ErrorInfo info)
        {
            StringBuilder sb = new StringBuilder();

            for (ErrorInfo ei = info; ei != null; ei = ei.Cause)
            {
                if (sb.Length > 0)
                    sb.Append(Environment.NewLine).Append("Caused by: ");
                sb.Append("[").Append(ei.MsgID).Append("] ").Append(ei.SeverityString).Append(": ").Append(ei.Message);
            }
            return sb.ToString();
        }
    }
}
