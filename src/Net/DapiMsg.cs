/*
 * Wraps one native Dapi message handle and moves values between .NET objects and that native
 * message. The constructor walks native linked lists to read the definitions of plain input and
 * output parameters, the inputset and resultset columns, and the columns of each tabular
 * parameter; these collections then decide how every later value is converted. A caller fills the
 * public inParams collection, SetInParams sends each entry through the setter that matches its
 * defined type, and GetOutParams later reads each defined output, plus the resultset as a
 * DataTable, into outParams. String parameters and cells travel as bytes in the client's
 * DataEncoding, dates and times as small native structs, and tables row by row with 1-based row
 * numbers. Most native calls return 0 on success; the value getters treat 1 as a null value, and
 * other codes become connector exceptions carrying the client's error text.
 */
using System;
using System.Data;
using System.Xml;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;


namespace RALRETRA.Connector.Net
{
    /// <summary>
    /// Dapi message class
    /// </summary>
    public class DapiMsg
    {
        /// <summary>Input parameters of the Dapi message.</summary>
        public DapiParamCollection inParams;
        /// <summary>Output parameters of the Dapi message.</summary>
        public DapiParamCollection outParams;
        /// <summary>
        /// Native message handle passed as the first argument to every per-message native call in
        /// this class. DestroyDapiMsg passes it by reference, so whatever the native side writes
        /// back into it becomes the stored handle.
        /// </summary>
        internal IntPtr hDapi;
        /// <summary>
        /// Owning client. It supplies ErrorInfoString, which provides the text of most failure
        /// messages, and DataEncoding, which turns string values into bytes and back in every
        /// string setter and getter.
        /// </summary>
        internal DapiClient client;
        /// <summary>
        /// Input parameter definitions keyed by name. SetInParams uses it to choose a setter for
        /// each inParams entry, and GetInRowsetParamDefs and SetInRowsetsFromDataSet scan it for
        /// TABULAR entries.
        /// </summary>
        private DapiParamDefCollection inParamDefs;
        /// <summary>
        /// Output parameter definitions keyed by name. GetOutParams iterates it to decide which
        /// outputs to read and which native getter each one needs, and GetOutRowsetParamDefs scans
        /// it for TABULAR entries.
        /// </summary>
        private DapiParamDefCollection outParamDefs;
        /// <summary>
        /// Stays null unless the native message reports at least one inputset column.
        /// SetInputsetFromDataSet uses it as the table name to look for in a DataSet.
        /// </summary>
        private string inputsetName;
        /// <summary>
        /// Stays null unless resultset columns exist. GetResultset uses it as the DataTable name,
        /// and GetOutParams uses it as the key under which the resultset is stored in outParams.
        /// </summary>
        private string resultsetName;
        /// <summary>
        /// Inputset column definitions. CheckColumnNames validates a DataTable against them, and
        /// SetInputset uses them to pick the row setter for each column. A non-empty collection
        /// also sends an undefined DataSet entry to the inputset path instead of the rowset path.
        /// </summary>
        private DapiParamDefCollection inputsetParamDefs;
        /// <summary>
        /// Resultset column definitions. A non-empty collection makes GetOutParams build a
        /// resultset table, and SetColumns and GetResultset use the collection in order for the
        /// columns and their per-cell getters.
        /// </summary>
        private DapiParamDefCollection resultsetParamDefs;
        /// <summary>
        /// Column definitions for each TABULAR input parameter, keyed by the parameter name and
        /// then by column name. SetInRowset reads them to validate and convert DataTable cells.
        /// </summary>
        private DapiRowsetParamDefCollection inRowsetParamDefs;
        /// <summary>
        /// Column definitions for each TABULAR output parameter, keyed by the parameter name.
        /// GetOutRowset uses them to shape and fill the returned DataTable.
        /// </summary>
        private DapiRowsetParamDefCollection outRowsetParamDefs;


        #region DAPIC native methods

        // Destroys the Dapi message.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_destroyDapi(ref IntPtr hDapi);

        // Gets the ID of the Dapi message.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getDapiMessageID(IntPtr hDapi, IntPtr msgID);

        // Sets the correlation ID of a request message.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_setRequestCorrelID(IntPtr hDapi, [MarshalAs(UnmanagedType.LPStr)] string value);

        // Gets the correlation ID of a request message.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getRequestCorrelID(IntPtr hDapi, IntPtr correlID);

        // Gets the name of the Dapi.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getDapiName(IntPtr hDapi, IntPtr name);

        // Gets the UUID of a request message.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getRequestUUID(IntPtr hDapi, IntPtr uuid);

        // Sets the UUID of a request message.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_setRequestUUID(IntPtr hDapi, [MarshalAs(UnmanagedType.LPStr)] string uuid);

        // Generates a new UUID string and set it in the passed Dapi Message.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_generateAndSetRequestUUID(IntPtr hDapi, IntPtr uuid);

        // Returns a flag indicating if response is required for the Dapi.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_isDapiReplyRequired(IntPtr hDapi, ref int flag);

        // Gets the roundtrip timeout of the Dapi.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getDapiTimeout(IntPtr hDapi, ref long timeout);

        // Returns a flag indicating if warning is issued for the Dapi message.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_isDapiWarningIssued(IntPtr hDapi, ref int flag);

        // Gets the version of the Dapi message.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getDapiMessageVersion(IntPtr hDapi, ref int version);

        // Gets the warning code of the Dapi message.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getDapiWarningCode(IntPtr hDapi, IntPtr code);

        // Gets the warning message of the Dapi message.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getDapiWarningMessage(IntPtr hDapi, IntPtr msg);

        // Returns a flag indicating if an error is issued for the Dapi message.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_isDapiErrorIssued(IntPtr hDapi, ref int flag);

        // Gets the compression flag of the Dapi message.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getDapiCompress(IntPtr hDapi, ref int flag);

        // Sets the compression flag of the Dapi message.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_setDapiCompress(IntPtr hDapi, int flag);

        // Returns a flag indicating if a fatal error is issued for the Dapi message.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_isDapiFatalErrorIssued(IntPtr hDapi, ref int flag);

        // Gets an error code of the Dapi message.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getDapiErrorCode(IntPtr hDapi, IntPtr code);

        // Gets an error message of the Dapi message.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getDapiErrorMessage(IntPtr hDapi, IntPtr msg);

        // Sets a client user name of the Dapi message.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_setDapiClientUserName(IntPtr hClient, [MarshalAs(UnmanagedType.LPStr)] string name);

        // Gets the client user name.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getDapiClientUserName(IntPtr hClient, IntPtr name);

        // Sets the server user name of the Dapi message.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_setDapiServerUserName(IntPtr hClient, [MarshalAs(UnmanagedType.LPStr)] string name);

        // Gets the server user name.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getDapiServerUserName(IntPtr hClient, IntPtr name);

        // Gets the persistence flag for a request message.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getDapiRequestPersistence(IntPtr hDapi, ref int persistence);

        // Gets the persistence flag for a response message.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getDapiResponsePersistence(IntPtr hDapi, ref int persistence);

        // Passes the definitions of the input parameters of the Dapi message.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getDapiInParamDefs(IntPtr hDapi, IntPtr defs);

        // Passes the definitions of the output parameters of the Dapi message.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getDapiOutParamDefs(IntPtr hDapi, IntPtr defs);

        // Passes the name of the inputset of the Dapi.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getDapiInputsetName(IntPtr hDapi, IntPtr name);

        // Passes the name of the resultset of the Dapi.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getDapiResultsetName(IntPtr hDapi, IntPtr name);

        // Passes the definitions of the inputset parameters of the Dapi message.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getDapiInputsetParamDefs(IntPtr hDapi, IntPtr defs);

        // Passes the definitions of the resultset parameters of the Dapi message.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getDapiResultsetParamDefs(IntPtr hDapi, IntPtr defs);

        // Sets the BOOLEAN type of the input parameter of the Dapi.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_setParamBool(IntPtr hDapi, [MarshalAs(UnmanagedType.LPStr)] string name, int value);

        // Sets the LONG type of the input parameter of the Dapi.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_setParamInteger(IntPtr hDapi, [MarshalAs(UnmanagedType.LPStr)] string name, Int64 value);

        // Sets the DOUBLE type of the input parameter of the Dapi.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_setParamDouble(IntPtr hDapi, [MarshalAs(UnmanagedType.LPStr)] string name, double value);

        // Sets the STRING type of the input parameter of the Dapi.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_setParamString(IntPtr hDapi, [MarshalAs(UnmanagedType.LPStr)] string name, [MarshalAs(UnmanagedType.LPStr)] string value);

        // Sets the XML or ARRAY_OF_BYTES request message for XML Dapis.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_setRequestBytes(IntPtr hDapi, [MarshalAs(UnmanagedType.LPArray)] byte[] value, [MarshalAs(UnmanagedType.U4)] Int32 size);

        // Sets the XML request message for XML Dapis. Equivalent of the dapic_setRequestBytes function for the case when data is passed in a string.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_setRequestString(IntPtr hDapi, [MarshalAs(UnmanagedType.LPStr)] string value);

        // Sets the ARRAY_OF_BYTES type of the input parameter of the Dapi.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_setParamBytes(IntPtr hDapi, [MarshalAs(UnmanagedType.LPStr)] string name,
            [MarshalAs(UnmanagedType.LPArray)] byte[] value, [MarshalAs(UnmanagedType.U4)] Int32 size);

        // Sets the DATE type of the input parameter of the Dapi.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_setParamDate(IntPtr hDapi, [MarshalAs(UnmanagedType.LPStr)] string name,
            [MarshalAs(UnmanagedType.Struct)] ref ADate value);

        // Sets the TIME type of the input parameter of the Dapi.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_setParamTime(IntPtr hDapi, [MarshalAs(UnmanagedType.LPStr)] string name,
            [MarshalAs(UnmanagedType.Struct)] ref ATime value);

        // Sets the DATETIME type of the input parameter of the Dapi.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_setParamDateTime(IntPtr hDapi, [MarshalAs(UnmanagedType.LPStr)] string name,
            [MarshalAs(UnmanagedType.Struct)] ref ADateTime value);

        // Sets the TIMESTAMP type of the input parameter of the Dapi.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_setParamTimestamp(IntPtr hDapi, [MarshalAs(UnmanagedType.LPStr)] string name,
            [MarshalAs(UnmanagedType.Struct)] ref ATimestamp value);

        // Sets a NULL value of the input parameter of the Dapi.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_setParamNull(IntPtr hDapi, [MarshalAs(UnmanagedType.LPStr)] string name);

        // Sets the BOOLEAN type of the field of the input rowset parameter of the Dapi.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_setRowBool(IntPtr hDapi, [MarshalAs(UnmanagedType.U4)] UInt32 rowNumber, [MarshalAs(UnmanagedType.LPStr)] string name, int value);

        // Sets the LONG type of the field of the input rowset parameter of the Dapi.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_setRowInteger(IntPtr hDapi, [MarshalAs(UnmanagedType.U4)] UInt32 rowNumber, [MarshalAs(UnmanagedType.LPStr)] string name, Int64 value);

        // Sets the DOUBLE type of the field of the input rowset parameter of the Dapi.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_setRowDouble(IntPtr hDapi, [MarshalAs(UnmanagedType.U4)] UInt32 rowNumber, [MarshalAs(UnmanagedType.LPStr)] string name, double value);

        // Sets the STRING type of the field of the input rowset parameter of the Dapi.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_setRowString(IntPtr hDapi, [MarshalAs(UnmanagedType.U4)] UInt32 rowNumber, [MarshalAs(UnmanagedType.LPStr)] string name, [MarshalAs(UnmanagedType.LPStr)] string value);

        // Sets the ARRAY_OF_BYTES type of the field of the input rowset parameter of the Dapi.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_setRowBytes(IntPtr hDapi, [MarshalAs(UnmanagedType.U4)] UInt32 rowNumber, [MarshalAs(UnmanagedType.LPStr)] string name, [MarshalAs(UnmanagedType.LPArray)] byte[] value, [MarshalAs(UnmanagedType.U4)] Int32 size);

        // Sets the DATE type of the field of the input rowset parameter of the Dapi.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_setRowDate(IntPtr hDapi, [MarshalAs(UnmanagedType.U4)] UInt32 rowNumber, [MarshalAs(UnmanagedType.LPStr)] string name, [MarshalAs(UnmanagedType.Struct)] ref ADate value);

        // Sets the TIME type of the field of the input rowset parameter of the Dapi.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_setRowTime(IntPtr hDapi, [MarshalAs(UnmanagedType.U4)] UInt32 rowNumber, [MarshalAs(UnmanagedType.LPStr)] string name, [MarshalAs(UnmanagedType.Struct)] ref ATime value);

        // Sets the DATETIME type of the field of the input rowset parameter of the Dapi.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_setRowDateTime(IntPtr hDapi, [MarshalAs(UnmanagedType.U4)] UInt32 rowNumber, [MarshalAs(UnmanagedType.LPStr)] string name, [MarshalAs(UnmanagedType.Struct)] ref ADateTime value);

        // Sets the TIMESTAMP type of the field of the input rowset parameter of the Dapi.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_setRowTimestamp(IntPtr hDapi, [MarshalAs(UnmanagedType.U4)] UInt32 rowNumber, [MarshalAs(UnmanagedType.LPStr)] string name, [MarshalAs(UnmanagedType.Struct)] ref ATimestamp value);

        // Sets the field of the input rowset parameter of the Dapi.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_setRowNull(IntPtr hDapi, [MarshalAs(UnmanagedType.U4)] UInt32 rowNumber, [MarshalAs(UnmanagedType.LPStr)] string name);

        // Passes the BOOLEAN type of the parameter of the Dapi. 
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getParamBool(IntPtr hDapi, [MarshalAs(UnmanagedType.LPStr)] string name, ref int value);

        // Passes the LONG type of the parameter of the Dapi. 
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getParamInteger(IntPtr hDapi, [MarshalAs(UnmanagedType.LPStr)] string name, ref Int64 value);

        // Passes the DOUBLE type of the parameter of the Dapi. 
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getParamDouble(IntPtr hDapi, [MarshalAs(UnmanagedType.LPStr)] string name, ref double value);

        // Passes the STRING type of the parameter of the Dapi. 
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getParamString(IntPtr hDapi, [MarshalAs(UnmanagedType.LPStr)] string name, IntPtr value);

        // Passes the XML or ARRAY_OF_BYTES response message from XML Dapis.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getResponseBytes(IntPtr hDapi, IntPtr value, [MarshalAs(UnmanagedType.U4)] ref Int32 size);

        // Passes the XML response from the XML Dapis. Equivalent of the dapic_getResponseBytes function when data is passed in a string.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getResponseString(IntPtr hDapi, [MarshalAs(UnmanagedType.LPStr)] string name, IntPtr value);

        // Passes the ARRAY_OF_BYTES type of the parameter of the Dapi. 
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getParamBytes(IntPtr hDapi, [MarshalAs(UnmanagedType.LPStr)] string name, IntPtr value, [MarshalAs(UnmanagedType.U4)] ref Int32 size);

        // Passes the DATE type of the parameter of the Dapi. 
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getParamDate(IntPtr hDapi, [MarshalAs(UnmanagedType.LPStr)] string name, [MarshalAs(UnmanagedType.Struct)] ref ADate value);

        // Passes the TIME type of the parameter of the Dapi. 
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getParamTime(IntPtr hDapi, [MarshalAs(UnmanagedType.LPStr)] string name, [MarshalAs(UnmanagedType.Struct)] ref ATime value);

        // Passes the DATETIME type of the parameter of the Dapi. 
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getParamDateTime(IntPtr hDapi, [MarshalAs(UnmanagedType.LPStr)] string name, [MarshalAs(UnmanagedType.Struct)] ref ADateTime value);

        // Passes the TIMESTAMP type of the parameter of the Dapi. 
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getParamTimestamp(IntPtr hDapi, [MarshalAs(UnmanagedType.LPStr)] string name, [MarshalAs(UnmanagedType.Struct)] ref ATimestamp value);

        // Gets the number of rows in the resultset.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getRsRowCount(IntPtr hDapi);

        // Passes a resultset row. 
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr dapic_getRsRow(IntPtr hDapi, [MarshalAs(UnmanagedType.U4)] UInt32 index);

        // Releases a resultset row.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_releaseRsRow(ref IntPtr hRow);

        // Passes the BOOLEAN type of the column of the resultset.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getRowBool(IntPtr hRow, [MarshalAs(UnmanagedType.LPStr)] string name, ref int value);

        // Passes the LONG type of the column of the resultset.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getRowInteger(IntPtr hRow, [MarshalAs(UnmanagedType.LPStr)] string name, ref Int64 value);

        // Passes the DOUBLE type of the column of the resultset.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getRowDouble(IntPtr hRow, [MarshalAs(UnmanagedType.LPStr)] string name, ref double value);

        // Passes the STRING type of the column of the resultset.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getRowString(IntPtr hRow, [MarshalAs(UnmanagedType.LPStr)] string name, IntPtr value);

        // Equivalent of the dapic_getRowString function when data is passed in a binary format.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getRowBytes(IntPtr hRow, [MarshalAs(UnmanagedType.LPStr)] string name, IntPtr value, [MarshalAs(UnmanagedType.U4)] ref Int32 size);

        // Passes the DATE type of the column of the resultset.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getRowDate(IntPtr hRow, [MarshalAs(UnmanagedType.LPStr)] string name, [MarshalAs(UnmanagedType.Struct)] ref ADate value);

        // Passes the TIME type of the column of the resultset.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getRowTime(IntPtr hRow, [MarshalAs(UnmanagedType.LPStr)] string name, [MarshalAs(UnmanagedType.Struct)] ref ATime value);

        // Passes the DATETIME type of the column of the resultset.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getRowDateTime(IntPtr hRow, [MarshalAs(UnmanagedType.LPStr)] string name, [MarshalAs(UnmanagedType.Struct)] ref ADateTime value);

        // Passes the TIMESTAMP type of the column of the resultset.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getRowTimestamp(IntPtr hRow, [MarshalAs(UnmanagedType.LPStr)] string name, [MarshalAs(UnmanagedType.Struct)] ref ATimestamp value);


        // Passes the definitions of the parameters of the input rowset parameter of the Dapi message.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getDapiInRowsetParamDefs(IntPtr hDapi, [MarshalAs(UnmanagedType.LPStr)] string rowsetName, IntPtr defs);

        // Passes the definitions of the parameters of the output rowset parameter of the Dapi message.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getDapiOutRowsetParamDefs(IntPtr hDapi, [MarshalAs(UnmanagedType.LPStr)] string rowsetName, IntPtr defs);

        // Gets the input Parameter Set of the Dapi message.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr dapic_getInParams(IntPtr hDapi);

        // Gets the output Parameter Set of the Dapi message.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr dapic_getOutParams(IntPtr hDapi);

        // Gets the number of rows in the input rowset.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getInRowsetRowCount(IntPtr hDapi, [MarshalAs(UnmanagedType.LPStr)] string rowsetName);

        // Passes a row of the input rowset.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr dapic_getInRowsetRow(IntPtr hDapi, [MarshalAs(UnmanagedType.LPStr)] string rowsetName, [MarshalAs(UnmanagedType.U4)] UInt32 index);

        // Gets the number of rows in the output rowset.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getOutRowsetRowCount(IntPtr hDapi, [MarshalAs(UnmanagedType.LPStr)] string rowsetName);

        // Passes a row of the output rowset.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr dapic_getOutRowsetRow(IntPtr hDapi, [MarshalAs(UnmanagedType.LPStr)] string rowsetName, [MarshalAs(UnmanagedType.U4)] UInt32 index);

        // Sets the  boolean type of a parameter in the Parameter Set.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_setParamsetBool(IntPtr hPrmset, [MarshalAs(UnmanagedType.LPStr)] string name, int value);

        // Sets the long type of a parameter in the Parameter Set.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_setParamsetInteger(IntPtr hPrmset, [MarshalAs(UnmanagedType.LPStr)] string name, Int64 value);

        // Sets the double type of a parameter in the Parameter Set.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_setParamsetDouble(IntPtr hPrmset, [MarshalAs(UnmanagedType.LPStr)] string name, double value);

        // Sets the string type of a parameter in the Parameter Set.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_setParamsetString(IntPtr hPrmset, [MarshalAs(UnmanagedType.LPStr)] string name, [MarshalAs(UnmanagedType.LPStr)] string value);

        // Sets the bytes type of a parameter in the Parameter Set.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_setParamsetBytes(IntPtr hPrmset, [MarshalAs(UnmanagedType.LPStr)] string name, [MarshalAs(UnmanagedType.LPArray)] byte[] value, [MarshalAs(UnmanagedType.U4)] Int32 size);

        // Sets the date type of a parameter in the Parameter Set.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_setParamsetDate(IntPtr hPrmset, [MarshalAs(UnmanagedType.LPStr)] string name, [MarshalAs(UnmanagedType.Struct)] ref ADate value);

        // Sets the time type of a parameter in the Parameter Set.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_setParamsetTime(IntPtr hPrmset, [MarshalAs(UnmanagedType.LPStr)] string name, [MarshalAs(UnmanagedType.Struct)] ref ATime value);

        // Sets the datetime type of a parameter in the Parameter Set.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_setParamsetDateTime(IntPtr hPrmset, [MarshalAs(UnmanagedType.LPStr)] string name, [MarshalAs(UnmanagedType.Struct)] ref ADateTime value);

        // Sets the timestamp type of a parameter in the Parameter Set.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_setParamsetTimestamp(IntPtr hPrmset, [MarshalAs(UnmanagedType.LPStr)] string name, [MarshalAs(UnmanagedType.Struct)] ref ATimestamp value);

        // Sets a NULL value of a parameter in the Parameter Set.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_setParamsetParamNull(IntPtr hPrmset, [MarshalAs(UnmanagedType.LPStr)] string name);

        // Gets the bool type of a parameter in the Parameter Set.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getParamsetBool(IntPtr hPrmset, [MarshalAs(UnmanagedType.LPStr)] string name, ref int value);

        // Gets the long type of a parameter in the Parameter Set.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getParamsetInteger(IntPtr hPrmset, [MarshalAs(UnmanagedType.LPStr)] string name, ref Int64 value);

        // Gets the double type of a parameter in the Parameter Set.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getParamsetDouble(IntPtr hPrmset, [MarshalAs(UnmanagedType.LPStr)] string name, ref double value);

        // Gets the string type of a parameter in the Parameter Set.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getParamsetString(IntPtr hPrmset, [MarshalAs(UnmanagedType.LPStr)] string name, IntPtr value);

        // Gets the bytes type of a parameter in the Parameter Set.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getParamsetBytes(IntPtr hPrmset, [MarshalAs(UnmanagedType.LPStr)] string name, IntPtr value, [MarshalAs(UnmanagedType.U4)] ref Int32 size);

        // Gets the date type of a parameter in the Parameter Set.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getParamsetDate(IntPtr hPrmset, [MarshalAs(UnmanagedType.LPStr)] string name, [MarshalAs(UnmanagedType.Struct)] ref ADate value);

        // Gets the time type of a parameter in the Parameter Set.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getParamsetTime(IntPtr hPrmset, [MarshalAs(UnmanagedType.LPStr)] string name, [MarshalAs(UnmanagedType.Struct)] ref ATime value);

        // Gets the datetime type of a parameter in the Parameter Set.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getParamsetDateTime(IntPtr hPrmset, [MarshalAs(UnmanagedType.LPStr)] string name, [MarshalAs(UnmanagedType.Struct)] ref ADateTime value);

        // Gets the timestamp type of a parameter in the Parameter Set.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_getParamsetTimestamp(IntPtr hPrmset, [MarshalAs(UnmanagedType.LPStr)] string name, [MarshalAs(UnmanagedType.Struct)] ref ATimestamp value);

        // Releases the Parameter Set.
        [DllImport("dapic.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dapic_releaseParamset(ref IntPtr hPrmset);
        
        #endregion

        /// <summary>Definition of input parameters.</summary>
        public DapiParamDefCollection InParamDefs { get { return inParamDefs; } }
        /// <summary>Definition of output parameters.</summary>
        public DapiParamDefCollection OutParamDefs { get { return outParamDefs; } }
        /// <summary>Name of the inputset.</summary>
        public string InputsetName { get { return inputsetName; } }
        /// <summary>Name of the resultset.</summary>
        public string ResultsetName { get { return resultsetName; } }
        /// <summary>Definition of a inputset's columns.</summary>
        public DapiParamDefCollection InputsetParamDefs { get { return inputsetParamDefs; } }
        /// <summary>Definition of a resultset's columns.</summary>
        public DapiParamDefCollection ResultsetParamDefs { get { return resultsetParamDefs; } }
        /// <summary>Definition of an input rowset parameters.</summary>
        public DapiRowsetParamDefCollection InRowsetParamDefs { get { return inRowsetParamDefs; } }
        /// <summary>Definition of an output rowset parameters.</summary>
        public DapiRowsetParamDefCollection OutRowsetParamDefs { get { return outRowsetParamDefs; } }


        // Dapi message constructor

        internal DapiMsg(DapiClient client, IntPtr hDapi)
        {
            // The constructor's order matters. The inputset and resultset definitions are read
            // first, because their names are only asked for when definitions exist. The plain
            // input and output definitions must be loaded before the rowset definitions, because
            // GetInRowsetParamDefs and GetOutRowsetParamDefs walk inParamDefs and outParamDefs
            // looking for TABULAR entries. Any native failure here surfaces as an
            // RALRETRAConnectorException out of the constructor.
            this.hDapi = hDapi;
            this.client = client;

            // The name is fetched only after the column definitions are known. A message with no
            // inputset columns keeps a null name, so the inputset path in SetInParams can never
            // match a DataSet table for it.
            this.inputsetName = null;
            this.inputsetParamDefs = new DapiParamDefCollection();
            this.GetInputsetParamDefs();
            if (inputsetParamDefs.Count > 0)
            {
                this.inputsetName = this.GetInputsetName();
                // GetInputsetName returns null when the native side writes a null string pointer,
                // because PtrToStringAnsi maps IntPtr.Zero to null. In that case the literal
                // "inputset" is used, so that a DataSet table with that name can still be matched.
                if (this.inputsetName == null) this.inputsetName = "inputset";
            }

            // The resultset handling mirrors the inputset handling: the name is asked for only
            // when columns exist, and otherwise it stays null.
            this.resultsetName = null;
            this.resultsetParamDefs = new DapiParamDefCollection();
            this.GetResultsetParamDefs();
            if (resultsetParamDefs.Count > 0)
            {
                this.resultsetName = this.GetResultsetName();
                // Fallback name used both for the DataTable that GetResultset builds and for its
                // key in outParams when the native side returns no name.
                if (this.resultsetName == null) this.resultsetName = "resultset";
            }

            // Each collection is created empty just before it is filled, because the Get*ParamDefs
            // helpers only add to the existing field and never create it.
            this.inParamDefs = new DapiParamDefCollection();
            GetInParamDefs();
            this.outParamDefs = new DapiParamDefCollection();
            GetOutParamDefs();

            // The rowset collections get one entry per TABULAR definition found in inParamDefs or
            // outParamDefs. If there are no TABULAR parameters, they stay empty.
            this.inRowsetParamDefs = new DapiRowsetParamDefCollection();
            this.GetInRowsetParamDefs();
            this.outRowsetParamDefs = new DapiRowsetParamDefCollection();
            this.GetOutRowsetParamDefs();

            // Both value collections start empty. The caller adds to inParams before SetInParams
            // runs, and GetOutParams writes into outParams.
            this.inParams = new DapiParamCollection();
            this.outParams = new DapiParamCollection();
        }


        #region Global Dapi methods

        /// <summary>
        /// Sets a textual request message for the command line Dapi.
        /// </summary>
        /// <param name="s">The content of the request message.</param>
        /// <returns>The return code of the native call.</returns>
        /// <exception cref="RALRETRAConnectorException">An exception has been raised during the method call.</exception>

        public int SetRequest(string s)
        {
            // LoadXml is called outside any try block. Malformed text therefore raises the
            // XmlException itself, not an RALRETRAConnectorException, despite the documented
            // exception.
            XmlDocument d = new XmlDocument();

            d.LoadXml(s);
            // The native side receives XmlDocument's re-serialisation, not the caller's text.
            // XmlDocument drops insignificant whitespace by default, so the bytes can differ from
            // the string even when the content is the same.
            return SetRequest(d);
        }


        /// <summary>
        /// Sets a request message for the XML Dapi.
        /// </summary>
        /// <param name="d">The content of the request message.</param>
        /// <returns>The return code of the native call.</returns>
        /// <exception cref="RALRETRAConnectorException">An exception has been raised during the method call.</exception>

        public int SetRequest(XmlDocument d)
        {
            // The document is written to an in-memory stream. The resulting bytes are in whatever
            // encoding XmlDocument.Save picks for a stream, based on the document's declaration.
            MemoryStream buf = new MemoryStream();

            d.Save(buf);

            // ToArray copies just the written bytes, so the array length is the exact document
            // length and can be passed as the size.
            byte[] bufByte = buf.ToArray();

            return SetRequest(bufByte);
        }


        /// <summary>
        /// Sets a binary request message for the ARRAY_OF_BYTES Dapi.
        /// </summary>
        /// <param name="value">The content of the request message.</param>
        /// <returns>The return code of the native call.</returns>
        /// <exception cref="RALRETRAConnectorException">An exception has been raised during the method call.</exception>

        public int SetRequest(byte[] value)
        {
             // Unlike most setters in this class, this overload hands the native return code back
             // to the caller instead of checking it. A non-zero result does not throw, so callers
             // must test the returned value themselves.
             try {
                int size = 0;

                // A null array is passed through with size 0. For example, SetRequest(null) calls
                // the native setter with a null pointer and length 0, while a 12-byte array is
                // sent with size 12.
                if (value != null) size = value.Length;

                return dapic_setRequestBytes(hDapi, value, size);
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot set request of the ARRAY_OF_BYTES type.", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while setting request of the ARRAY_OF_BYTES type.", e);
            }
        }


        /// <summary>
        /// Gets a textual response message from the command line Dapi.
        /// </summary>
        /// <returns>The textual response message.</returns>
        /// <exception cref="RALRETRAConnectorException">An exception has been raised during the method call.</exception>

        public string GetResponseString()
        {
            // Builds on GetResponse, so the text is a re-serialisation of the parsed document
            // rather than the raw native bytes. A missing response gives null rather than an empty
            // string.
            XmlDocument d = this.GetResponse();

            if (d == null) return null;

            // OuterXml includes the XML declaration node if the document has one.
            return d.OuterXml;
        }


        /// <summary>
        /// Gets the XML response message from the XML Dapi.
        /// </summary>
        /// <returns>The response message.</returns>
        /// <exception cref="RALRETRAConnectorException">An exception has been raised during the method call.</exception>

        public  XmlDocument GetResponse()
        {
            // A null result from GetResponseBytes covers both the "no data" return code and a null
            // data pointer, and it is passed on as a null document.
            byte[] value = GetResponseBytes();

            if (value == null) return null;

            XmlDocument doc = new XmlDocument();

            // XmlDocument.Load on a stream detects the encoding from the bytes and the
            // declaration. Parsing happens outside any wrapping, so a parse error reaches the
            // caller unchanged.
            doc.Load(new MemoryStream(value));
            return doc;
        }


        /// <summary>
        /// Gets the binary response message from the ARRAY_OF_BYTES Dapi.
        /// </summary>
        /// <returns>The response message.</returns>
        /// <exception cref="RALRETRAConnectorException">An exception has been raised during the method call.</exception>

        public byte[] GetResponseBytes()
        {
            // The slot is sized to hold one pointer. The native call writes the address of the
            // response data into it, and the finally block frees only this slot, never the data it
            // points to.
            IntPtr ptr = Marshal.AllocCoTaskMem(IntPtr.Size);

            try {
                int size = 0, rc;

                try {
                    // size is passed by reference and receives the byte length of the response,
                    // which is then used for the copy below.
                    rc = dapic_getResponseBytes(hDapi, ptr, ref size);
                } catch (Exception e) {
                    throw new RALRETRAConnectorException("Unexpected exception while getting a binary response. ", e);
                }
                // Return code 0 means the call succeeded. The data pointer is read from the slot
                // and, if it is non-zero, exactly size bytes are copied into a managed array.
                if (rc == 0) {
                    // A successful call that returns a null data pointer is treated as "no
                    // response" and gives null, not an empty array.
                    if (Marshal.ReadIntPtr(ptr) == IntPtr.Zero) return null;

                    byte[] buf = new byte[size];

                    // For example, if size comes back as 5, five bytes are copied from the native
                    // buffer into buf, and buf is the result.
                    Marshal.Copy(Marshal.ReadIntPtr(ptr), buf, 0, size);
                    return buf;
                }
                // Return code 1 is treated as "no response" and gives null. Any other code throws
                // with the client's error text.
                if (rc == 1) return null;
                throw new RALRETRAConnectorException("Getting response bytes failed: " + client.ErrorInfoString());
            } finally {
                Marshal.FreeCoTaskMem(ptr);
            }
        }


        /// <summary>
        /// Destroys the Dapi message.
        /// </summary>
        /// <returns>The return code of the native call.</returns>
        /// <exception cref="RALRETRAConnectorException">An exception has been raised during the method call.</exception>

        public int DestroyDapiMsg()
        {
            try {
                // The handle field is passed by reference, so the native side can update the
                // stored handle. The return code is handed to the caller unchecked.
                return dapic_destroyDapi(ref hDapi);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while releasing a Dapi message.", e);
            }
        }

        #endregion

        #region Common methods

        /// <summary>
        /// Gets the ID of the Dapi message.
        /// </summary>
        /// <value>ID of the Dapi message.</value>
        /// <exception cref="RALRETRAConnectorException">An exception has been raised during the method call.</exception>

        public  string MessageID
        {
            get {
                // This is the common pattern for string values: allocate a pointer-sized slot, let
                // the native call write a string pointer into it, read that pointer, and convert
                // it with PtrToStringAnsi. A null pointer gives null, and the slot is freed in
                // finally whatever happens.
                IntPtr ptr =  Marshal.AllocCoTaskMem(IntPtr.Size);

                try {
                    int rc = dapic_getDapiMessageID(hDapi, ptr);

                    // The native error text is wrapped twice: first as the inner exception here,
                    // then by the catch below as "Cannot get a message ID.". Other failures, such
                    // as a failed allocation, become the "Unexpected exception" variant.
                    if (rc != 0) throw new RALRETRAConnectorException(client.ErrorInfoString());
                    return Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(ptr));
                } catch (RALRETRAConnectorException e) {
                    throw new RALRETRAConnectorException("Cannot get a message ID.", e);
                } catch (Exception e) {
                    throw new RALRETRAConnectorException("Unexpected exception while getting a message ID.", e);
                } finally {
                    Marshal.FreeCoTaskMem(ptr);
                }
            }
        }


        /// <summary>
        /// Gets/sets the correlation ID of the Dapi message.
        /// </summary>
        /// <value>Correlation ID of the Dapi message.</value>
        /// <exception cref="RALRETRAConnectorException">An exception has been raised during the method call.</exception>

        public  string CorrelID
        {
            // The getter is wrapped differently from MessageID. Only the native call itself is
            // guarded, and a non-zero code throws a single exception whose message includes the
            // client's error text.
            get {
                IntPtr ptr = Marshal.AllocCoTaskMem(IntPtr.Size);

                try {
                    int rc;
                    
                    try {
                        rc = dapic_getRequestCorrelID(hDapi, ptr);
                    } catch (Exception e) {
                        throw new RALRETRAConnectorException("Unexpected exception while getting a request correlation ID.", e);
                    }
                    if (rc != 0) throw new RALRETRAConnectorException("Getting correlation ID failed: " + client.ErrorInfoString());
                    // The native string is copied into a managed string before the slot is freed.
                    // A null pointer from the native side gives a null CorrelID.
                    return Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(ptr));
                } finally {
                    Marshal.FreeCoTaskMem(ptr);
                }
            }
            set {
                int rc;

                try {
                    // The value is marshalled as an ANSI string. A non-zero code throws with the
                    // client's error text, and an exception from the call itself is wrapped as
                    // unexpected.
                    rc = dapic_setRequestCorrelID(hDapi, value);
                } catch (Exception e) {
                    throw new RALRETRAConnectorException("Unexpected exception while setting request correlation ID.", e);
                }
                if (rc != 0) throw new RALRETRAConnectorException("Setting correlation ID failed: " + client.ErrorInfoString());
             }
         }


        /// <summary>
        /// Gets/sets a Request UUID of the Dapi message.
        /// </summary>
        /// <value>Request UUID of the Dapi message.</value>
        /// <exception cref="RALRETRAConnectorException">An exception has been raised during the method call.</exception>

        public  string RequestUUID
        {
            get {
                // The slot pointer starts as IntPtr.Zero, so the finally block is harmless if the
                // allocation inside the try fails, because FreeCoTaskMem ignores a zero pointer.
                IntPtr ptr = IntPtr.Zero;
                
                try {
                    int rc;

                    try {
                        // The allocation is inside the guarded block, so an allocation failure is
                        // reported as an unexpected exception while getting the request UUID.
                        ptr =  Marshal.AllocCoTaskMem(IntPtr.Size);
                        rc = dapic_getRequestUUID(hDapi, ptr);
                    } catch (Exception e) {
                        throw new RALRETRAConnectorException("Unexpected exception while getting request UUID.", e);
                    }
                    if (rc != 0) throw new RALRETRAConnectorException("Cannot get request UUID: " + client.ErrorInfoString());
                    return Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(ptr));
                } finally {
                    Marshal.FreeCoTaskMem(ptr);
                }
            }
            set {
                int rc;

                try {
                    // The caller's string is sent to the native side as the request UUID as it
                    // stands; no format is checked here.
                    rc = dapic_setRequestUUID(hDapi, value);
                } catch (Exception e) {
                    throw new RALRETRAConnectorException("Unexpected exception while setting request UUID.", e);
                }
                if (rc != 0) throw new RALRETRAConnectorException("Cannot set request UUID: " + client.ErrorInfoString());
            }
        }


        /// <summary>
        /// Generates a new Request UUID of the Dapi message.
        /// </summary>
        /// <returns>Generated Request UUID of the Dapi message.</returns>
        /// <exception cref="RALRETRAConnectorException">An exception has been raised during the method call.</exception>

        public string GenerateAndSetRequestUUID()
        {
            // The native side creates the UUID, stores it in the message, and also writes a
            // pointer to its text into the slot. The same text is returned, so callers do not need
            // to read RequestUUID again.
            IntPtr ptr = IntPtr.Zero;
            
            try {
                int rc; 

                try {
                    ptr =  Marshal.AllocCoTaskMem(IntPtr.Size);
                    rc = dapic_generateAndSetRequestUUID(hDapi, ptr);
                } catch (Exception e) {
                    throw new RALRETRAConnectorException("Unexpected exception while generating request UUID.", e);
                }
                if (rc != 0) throw new RALRETRAConnectorException("Cannot generate request UUID: " + client.ErrorInfoString());
                return Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(ptr));
            } finally {
                Marshal.FreeCoTaskMem(ptr);
            }
        }


        /// <summary>
        /// Gets the name of the Dapi.
        /// </summary>
        /// <value>Name of the Dapi.</value>
        /// <exception cref="RALRETRAConnectorException">An exception has been raised during the method call.</exception>

        public  string Name
        {
            get {
                // Reads the Dapi name with the slot pattern described for MessageID. The error
                // wrapping is also the same: "Cannot get a Dapi name." wraps the native error
                // text.
                IntPtr ptr = Marshal.AllocCoTaskMem(IntPtr.Size);

                try {
                    int rc = dapic_getDapiName(hDapi, ptr);

                    if (rc != 0) throw new RALRETRAConnectorException(client.ErrorInfoString());
                    return Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(ptr));
                } catch (RALRETRAConnectorException e) {
                    throw new RALRETRAConnectorException("Cannot get a Dapi name.", e);
                } catch (Exception e) {
                    throw new RALRETRAConnectorException("Unexpected exception while getting a Dapi name.", e);
                } finally {
                    Marshal.FreeCoTaskMem(ptr);
                }
            }
        }


        /// <summary>
        /// Gets a flag indicating if a response is required for the Dapi.
        /// </summary>
        /// <value>Flag indicating if a response is required.</value>
        /// <exception cref="RALRETRAConnectorException">An exception has been raised during the method call.</exception>

        public  bool IsReplyRequired
        {
            get {
                try {
                    // The flag is an int filled by reference. Any non-zero value counts as true,
                    // so for example 2 and 1 both give true.
                    int flag = 0;
                    int rc = dapic_isDapiReplyRequired(hDapi, ref flag);

                    if (rc != 0) throw new RALRETRAConnectorException(client.ErrorInfoString());
                    return flag != 0;
                } catch (RALRETRAConnectorException e) {
                    throw new RALRETRAConnectorException("Cannot get an IsReplyRequired flag.", e);
                } catch (Exception e) {
                    throw new RALRETRAConnectorException("Unexpected exception while getting an IsReplyRequired flag.", e);
                }
            }
        }


        /// <summary>
        /// Gets the roundtrip timeout of the Dapi.
        /// </summary>
        /// <value>Roundtrip timeout of the Dapi.</value>
        /// <exception cref="RALRETRAConnectorException">An exception has been raised during the method call.</exception>

        public long TimeoutSec
        {
            get {
                try {
                    // The native timeout value is returned unchanged as a long; no unit conversion
                    // is done here. The failure wrapping follows the flag getters.
                    long timeout = 0;
                    int rc = dapic_getDapiTimeout(hDapi, ref timeout);

                    if (rc != 0) throw new RALRETRAConnectorException(client.ErrorInfoString());
                    return timeout;
                } catch (RALRETRAConnectorException e) {
                    throw new RALRETRAConnectorException("Cannot get a roundtrip timeout.", e);
                } catch (Exception e) {
                    throw new RALRETRAConnectorException("Unexpected exception while getting a roundtrip timeout.", e);
                }
            }
        }


        /// <summary>
        /// Gets a flag indicating if warning is issued for the Dapi message.
        /// </summary>
        /// <value>Flag indicating if a warning is issued.</value>
        /// <exception cref="RALRETRAConnectorException">An exception has been raised during the method call.</exception>

        public  bool IsWarningIssued
        {
            get {
                try {
                    // Same int-to-bool rule as IsReplyRequired: any non-zero flag written by the
                    // native call gives true.
                    int flag = 0;
                    int rc = dapic_isDapiWarningIssued(hDapi, ref flag);

                    if (rc != 0) throw new RALRETRAConnectorException(client.ErrorInfoString());
                    return flag != 0;
                } catch (RALRETRAConnectorException e) {
                    throw new RALRETRAConnectorException("Cannot get an IsWarningIssued flag.", e);
                } catch (Exception e) {
                    throw new RALRETRAConnectorException("Unexpected exception while getting an IsWarningIssued flag.", e);
                }
            }
        }


        /// <summary>
        /// Gets the version of the Dapi message.
        /// </summary>
        /// <value>Version of the Dapi message.</value>
        /// <exception cref="RALRETRAConnectorException">An exception has been raised during the method call.</exception>

        public  int MessageVersion
        {
            get {
                // The version starts at 1 before the call. On a non-zero return code the method
                // throws, so the value is used only after a successful native read.
                int version = 1;
                int rc;

                try {
                    rc = dapic_getDapiMessageVersion(hDapi, ref version);
                } catch (Exception e) {
                    throw new RALRETRAConnectorException("Unexpected exception while getting a MessageVersion.", e);
                }
                // This failure message is fixed and does not include the client's error text,
                // unlike most getters in this class.
                if (rc != 0) throw new RALRETRAConnectorException("Cannot get a MessageVersion.");
                return version;
            }
        }


        /// <summary>
        /// Gets the warning code of the Dapi message.
        /// </summary>
        /// <value>Warning code of the Dapi message.</value>
        /// <exception cref="RALRETRAConnectorException">An exception has been raised during the method call.</exception>

        public  string WarningCode
        {
            get {
                // Uses the slot pattern. A message without a warning may give null if the native
                // side writes a null pointer.
                IntPtr ptr = Marshal.AllocCoTaskMem(IntPtr.Size);

                try {
                    int rc = dapic_getDapiWarningCode(hDapi, ptr);

                    if (rc != 0) throw new RALRETRAConnectorException(client.ErrorInfoString());
                    return Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(ptr));
                } catch (RALRETRAConnectorException e) {
                    throw new RALRETRAConnectorException("Cannot get a warning code.", e);
                } catch (Exception e) {
                    throw new RALRETRAConnectorException("Unexpected exception while getting a warning code.", e);
                } finally {
                    Marshal.FreeCoTaskMem(ptr);
                }
            }
        }


        /// <summary>
        /// Gets the warning message of the Dapi message.
        /// </summary>
        /// <value>Warning message of the Dapi message.</value>
        /// <exception cref="RALRETRAConnectorException">An exception has been raised during the method call.</exception>

        public  string WarningMessage
        {
            get {
                // Same slot pattern and error wrapping as WarningCode, reading the warning text
                // instead of the code.
                IntPtr ptr = Marshal.AllocCoTaskMem(IntPtr.Size);

                try {
                    int rc = dapic_getDapiWarningMessage(hDapi, ptr);

                    if (rc != 0) throw new RALRETRAConnectorException(client.ErrorInfoString());
                    return Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(ptr));
                } catch (RALRETRAConnectorException e) {
                    throw new RALRETRAConnectorException("Cannot get a warning message.", e);
                } catch (Exception e) {
                    throw new RALRETRAConnectorException("Unexpected exception while getting a warning message.", e);
                } finally {
                    Marshal.FreeCoTaskMem(ptr);
                }
            }
        }


        /// <summary>
        /// Gets a flag indicating if an error is issued for the Dapi message.
        /// </summary>
        /// <value>Flag indicating if an error is issued.</value>
        /// <exception cref="RALRETRAConnectorException">An exception has been raised during the method call.</exception>

        public  bool IsErrorIssued
        {
            get {
                try {
                    // Any non-zero flag means an error was issued. A failed native call is
                    // reported as "Cannot get an IsErrorIssued flag." wrapping the error text.
                    int flag = 0;
                    int rc = dapic_isDapiErrorIssued(hDapi, ref flag);

                    if (rc != 0) throw new RALRETRAConnectorException(client.ErrorInfoString());
                    return flag != 0;
                } catch (RALRETRAConnectorException e) {
                    throw new RALRETRAConnectorException("Cannot get an IsErrorIssued flag.", e);
                } catch (Exception e) {
                    throw new RALRETRAConnectorException("Unexpected exception while getting an IsErrorIssued flag.", e);
                }
            }
        }


        /// <summary>
        /// Gets/sets the compression flag of the Dapi message.
        /// </summary>
        /// <value>Compression flag of the Dapi message.</value>
        /// <exception cref="RALRETRAConnectorException">An exception has been raised during the method call.</exception>

        public  bool Compress
        {
            get {
                // Only the native call is guarded. A non-zero code throws a bare connector
                // exception with the client's error text and no extra context message.
                int flag = 0;
                int rc;

                try {
                    rc = dapic_getDapiCompress(hDapi, ref flag);
                } catch (Exception e) {
                    throw new RALRETRAConnectorException("Unexpected exception while getting a dapi compression flag.", e);
                }
                if (rc != 0) throw new RALRETRAConnectorException(client.ErrorInfoString());
                return flag != 0;
            }
            set {
                int rc;

                try {
                    // true is sent as 1 and false as 0. The native setter's return code is checked
                    // in the same way as in the getter.
                    rc = dapic_setDapiCompress(hDapi, (value == true  ?  1 : 0));
                } catch (Exception e) {
                    throw new RALRETRAConnectorException("Unexpected exception while setting a dapi compression flag.", e);
                }
                if (rc != 0) throw new RALRETRAConnectorException(client.ErrorInfoString());
            }
        }


        /// <summary>
        /// Gets a flag indicating if a fatal error is issued for the Dapi message.
        /// </summary>
        /// <value>Flag indicating if a fatal error is issued.</value>
        /// <exception cref="RALRETRAConnectorException">An exception has been raised during the method call.</exception>

        public  bool IsFatalErrorIssued
        {
            get {
                try {
                    // Reads the fatal-error flag; any non-zero value gives true. Exceptions use
                    // the same two-level wrapping as IsErrorIssued.
                    int flag = 0;
                    int rc = dapic_isDapiFatalErrorIssued(hDapi, ref flag);

                    if (rc != 0) throw new RALRETRAConnectorException(client.ErrorInfoString());
                    return flag != 0;
                } catch (RALRETRAConnectorException e) {
                    throw new RALRETRAConnectorException("Cannot get an IsFatalErrorIssued flag.", e);
                } catch (Exception e) {
                    throw new RALRETRAConnectorException("Unexpected exception while getting an IsFatalErrorIssued flag.", e);
                }
            }
        }


        /// <summary>
        /// Gets the error code of the Dapi message.
        /// </summary>
        /// <value>Error code of the Dapi message.</value>
        /// <exception cref="RALRETRAConnectorException">An exception has been raised during the method call.</exception>

        public  string ErrorCode
        {
            get {
                // The error code comes back as a string through the slot pattern, not as a number.
                IntPtr ptr = Marshal.AllocCoTaskMem(IntPtr.Size);

                try {
                    int rc = dapic_getDapiErrorCode(hDapi, ptr);

                    if (rc != 0) throw new RALRETRAConnectorException(client.ErrorInfoString());
                    return Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(ptr));
                } catch (RALRETRAConnectorException e) {
                    throw new RALRETRAConnectorException("Cannot get an error code.", e);
                } catch (Exception e) {
                    throw new RALRETRAConnectorException("Unexpected exception while getting an error code.", e);
                } finally {
                    Marshal.FreeCoTaskMem(ptr);
                }
            }
        }

        /// <summary>
        /// Gets the error message of the Dapi message.
        /// </summary>
        /// <value>Error message of the Dapi message.</value>
        /// <exception cref="RALRETRAConnectorException">An exception has been raised during the method call.</exception>

        public  string ErrorMessage
        {
            get {
                // Same slot pattern as ErrorCode, reading the error message text.
                IntPtr ptr = Marshal.AllocCoTaskMem(IntPtr.Size);

                try {
                    int rc = dapic_getDapiErrorMessage(hDapi, ptr);

                    if (rc != 0) throw new RALRETRAConnectorException(client.ErrorInfoString());
                    return Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(ptr));
                } catch (RALRETRAConnectorException e) {
                    throw new RALRETRAConnectorException("Cannot get an error message.", e);
                } catch (Exception e) {
                    throw new RALRETRAConnectorException("Unexpected exception while getting an error message.", e);
                } finally {
                    Marshal.FreeCoTaskMem(ptr);
                }
            }
        }


        /// <summary>
        /// Gets/sets the client user name.
        /// </summary>
        /// <value>Client user name.</value>
        /// <exception cref="RALRETRAConnectorException">An exception has been raised during the method call.</exception>

        public  string ClientUserName
        {
            get {
                IntPtr ptr = Marshal.AllocCoTaskMem(IntPtr.Size);

                try {
                    // The message handle is passed for the native parameter declared as hClient,
                    // so the user name read here belongs to this message.
                    int rc = dapic_getDapiClientUserName(hDapi, ptr);

                    if (rc != 0) throw new RALRETRAConnectorException(client.ErrorInfoString());
                    return Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(ptr));
                } catch (RALRETRAConnectorException e) {
                    throw new RALRETRAConnectorException("Cannot get a client user name.", e);
                } catch (Exception e) {
                    throw new RALRETRAConnectorException("Unexpected exception while getting a client user name.", e);
                } finally {
                    Marshal.FreeCoTaskMem(ptr);
                }
            }
            set {
                try {
                    // The name is sent as an ANSI string. A failure is reported as "Cannot set a
                    // client user name." with the native error text as the inner exception.
                    int rc = dapic_setDapiClientUserName(hDapi, value);
 
                    if (rc != 0) throw new RALRETRAConnectorException(client.ErrorInfoString());
                } catch (RALRETRAConnectorException e) {
                    throw new RALRETRAConnectorException("Cannot set a client user name.", e);
                } catch (Exception e) {
                    throw new RALRETRAConnectorException("Unexpected exception while setting a client user name.", e);
                }
           }
        }


        /// <summary>
        /// Gets/sets the server user name.
        /// </summary>
        /// <value>Server user name.</value>
        /// <exception cref="RALRETRAConnectorException">An exception has been raised during the method call.</exception>

        public  string ServerUserName
        {
            get {
                IntPtr ptr = Marshal.AllocCoTaskMem(IntPtr.Size);

                try {
                    // Mirrors ClientUserName for the server side, with the same handle, slot
                    // pattern and wrapping.
                    int rc = dapic_getDapiServerUserName(hDapi, ptr);

                    if (rc != 0) throw new RALRETRAConnectorException(client.ErrorInfoString());
                    return Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(ptr));
                } catch (RALRETRAConnectorException e) {
                    throw new RALRETRAConnectorException("Cannot get a server user name.", e);
                } catch (Exception e) {
                    throw new RALRETRAConnectorException("Unexpected exception while getting a server user name.", e);
                } finally {
                    Marshal.FreeCoTaskMem(ptr);
                }
            }
            set {
                try {
                    // Sets the server user name on this message and checks the return code.
                    int rc = dapic_setDapiServerUserName(hDapi, value);

                    if (rc != 0) throw new RALRETRAConnectorException(client.ErrorInfoString());
                } catch (RALRETRAConnectorException e) {
                    throw new RALRETRAConnectorException("Cannot set a server user name.", e);
                } catch (Exception e) {
                    throw new RALRETRAConnectorException("Unexpected exception while setting a server user name.", e);
                }
            }
        }


        /// <summary>
        /// Gets a persistence flag for a request message.
        /// </summary>
        /// <value>Flag that indicates if the request message has been written to a persistence database.</value>
        /// <exception cref="RALRETRAConnectorException">An exception has been raised during the method call.</exception>

        public  bool RequestPersistence
        {
            get {
                try {
                    int persistence = 0;
                    // Any non-zero value from the native side means the request was persisted.
                    int rc = dapic_getDapiRequestPersistence(hDapi, ref persistence);

                    if (rc != 0) throw new RALRETRAConnectorException(client.ErrorInfoString());
                    return persistence != 0;
                } catch (RALRETRAConnectorException e) {
                    throw new RALRETRAConnectorException("Cannot get a request persistence.", e);
                } catch (Exception e) {
                    throw new RALRETRAConnectorException("Unexpected exception while getting a request persistence.", e);
                }
            }
        }


        /// <summary>
        /// Gets a persistence flag for a response message.
        /// </summary>
        /// <value>Flag that indicates if the response message has been written to a persistence database.</value>
        /// <exception cref="RALRETRAConnectorException">An exception has been raised during the method call.</exception>

        public  bool ResponsePersistence
        {
            get {
                try {
                    int persistence = 0;
                    // Same rule for the response: a non-zero persistence value gives true.
                    int rc = dapic_getDapiResponsePersistence(hDapi, ref persistence);

                    if (rc != 0) throw new RALRETRAConnectorException(client.ErrorInfoString());
                    return persistence != 0;
                } catch (RALRETRAConnectorException e) {
                    throw new RALRETRAConnectorException("Cannot get a response persistence.", e);
                } catch (Exception e) {
                    throw new RALRETRAConnectorException("Unexpected exception while getting a response persistence.", e);
                }
            }
        }

        #endregion


        #region Internal methods

        // Sets the input parameters of the Dapi.

        internal void SetInParams()
        {
            try {
                // Entries are handled in the collection's enumeration order, and each one reaches
                // the native message immediately. If a later entry fails, the earlier ones have
                // already been set on the native message when the wrapped exception is thrown.
                foreach (KeyValuePair<String, object> d in inParams) {
                    // The key decides the path. A name found in inParamDefs is converted according
                    // to its declared type, and any other name must carry a DataTable or DataSet
                    // for the inputset or for rowsets.
                    if (inParamDefs.ContainsKey(d.Key)) {
                        // The declared type, not the runtime type of the value, picks the setter,
                        // and each setter then checks whether the value fits. For example, an int
                        // given for a DOUBLE parameter is rejected by SetDouble, because SetDouble
                        // does not accept Int32.
                        switch (inParamDefs[d.Key].Type) {
                        case DapiCParamType.BOOLEAN:
                                SetBool(d.Key, d.Value);
                            break;
                        case DapiCParamType.LONG:
                            SetLong(d.Key, d.Value);
                            break;
                        case DapiCParamType.DOUBLE:
                            SetDouble(d.Key, d.Value);
                            break;
                        case DapiCParamType.STRING:
                            SetString(d.Key, d.Value);
                            break;
                        case DapiCParamType.BINARY:
                            SetBytes(d.Key, d.Value);
                            break;
                        case DapiCParamType.DATE:
                            SetDate(d.Key, d.Value);
                            break;
                        case DapiCParamType.TIME:
                            SetTime(d.Key, d.Value);
                            break;
                        case DapiCParamType.DATETIME:
                            SetDateTime(d.Key, d.Value);
                            break;
                        case DapiCParamType.TIMESTAMP:
                            SetTimestamp(d.Key, d.Value);
                            break;
                        case DapiCParamType.XML :
                            // An XML-typed parameter replaces the whole request body rather than
                            // setting a named field. Only byte[], string and XmlDocument values
                            // are sent; a null value or a value of any other type sends nothing.
                            object v = d.Value;

                            if (v == null) break;
                            if (v.GetType() == typeof(byte[])) SetRequest((byte[])v);
                            else if (v.GetType() == typeof(string)) SetRequest((string)v);
                            else if (v.GetType() == typeof(XmlDocument)) SetRequest((XmlDocument)v);
                            break;
                        // A null tabular value is skipped without error. A DataTable fills the
                        // rowset named by the key, and a DataSet fills every TABULAR input that
                        // has a table with the same name, whatever the key is.
                        case DapiCParamType.TABULAR :
                            if (d.Value != null) {
                                Type t = d.Value.GetType();

                                if (t == typeof(DataTable)) SetInRowset(d.Key, d.Value);
                                else if (t == typeof(DataSet)) SetInRowsetsFromDataSet(d.Key, (DataSet)d.Value);
                                else throw new RALRETRAConnectorException("The input parameter " + d.Key + " has an invalid parameter type.");
                            }
                            break;
                        // Any declared type outside the handled cases stops the whole call,
                        // because the exception leaves the loop.
                        default:
                            throw new RALRETRAConnectorException("The input parameter " + d.Key + " has an invalid Dapi parameter type.");
                        }
                    } else {
                        // For an undefined name the key matters only in error messages. A
                        // DataTable always goes to the inputset, and a DataSet goes to the
                        // inputset when inputset columns exist and to the rowsets otherwise.
                        if (d.Value != null) {
                            Type t = d.Value.GetType();

                            if (t == typeof(DataTable)) SetInputset(d.Key, (DataTable)d.Value);
                            else if (t == typeof(DataSet)) {
                                // Example: if the message defines inputset columns, a DataSet
                                // entry fills the inputset from its table named inputsetName. If
                                // there are no inputset columns, the same DataSet is searched for
                                // tables matching TABULAR parameter names.
                                if (inputsetParamDefs.Count > 0) SetInputsetFromDataSet(d.Key, (DataSet)d.Value);
                                else SetInRowsetsFromDataSet(d.Key, (DataSet)d.Value);
                            }
                            else throw new RALRETRAConnectorException("Invalid input parameter " + d.Key + ": DataTable or DataSet expected.");
                        }
                        else throw new RALRETRAConnectorException("Invalid input parameter " + d.Key + " (incorrect parameter name or type).");
                    }
                }
            } catch (RALRETRAConnectorException e) {
                // Every failure inside the loop is wrapped once more here. The outermost message
                // is always "Cannot set input parameters." or the unexpected-exception variant,
                // with the specific cause nested inside.
                throw new RALRETRAConnectorException("Cannot set input parameters.", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while setting input parameters.", e);
            }
        }


        // Gets the output parameters of the Dapi.

        internal void GetOutParams()
        {
            try {
                // Every defined output is read. A null native value (return code 1) is stored as
                // null, so outParams gets an entry for each defined output name even when it has
                // no value.
                foreach (KeyValuePair<String, DapiParamDef> d in outParamDefs) {
                    switch (d.Value.Type) {
                    case  DapiCParamType.BOOLEAN :
                        outParams[d.Key] = GetBool(d.Key);
                        break;
                    case DapiCParamType.LONG:
                        outParams[d.Key] = GetInteger(d.Key);
                        break;
                    case DapiCParamType.DOUBLE:
                        outParams[d.Key] = GetDouble(d.Key);
                        break;
                    case DapiCParamType.STRING:
                        outParams[d.Key] = GetString(d.Key);
                        break;
                    case DapiCParamType.BINARY:
                        outParams[d.Key] = GetBytes(d.Key);
                        break;
                    case DapiCParamType.DATE:
                        outParams[d.Key] = GetDate(d.Key);
                        break;
                    case DapiCParamType.TIME:
                        outParams[d.Key] = GetTime(d.Key);
                        break;
                    case DapiCParamType.DATETIME:
                        outParams[d.Key] = GetDateTime(d.Key);
                        break;
                    case DapiCParamType.TIMESTAMP:
                        outParams[d.Key] = GetTimestamp(d.Key);
                        break;
                    case DapiCParamType.TABULAR :
                        // A TABULAR output becomes a DataTable named after the parameter, with one
                        // column for each of its rowset column definitions.
                        outParams[d.Key] = GetOutRowset(d.Key);
                        break;
                    case DapiCParamType.XML :
                        // An XML output is read from the whole response body, not from a named
                        // field, and stored as an XmlDocument, or as null when there is no
                        // response.
                        outParams[d.Key] = GetResponse();
                        break;

                    default:
                        throw new RALRETRAConnectorException("The output parameter " + d.Key + " has an invalid Dapi parameter type.");
                    }
                }
                // The resultset is read only when resultset columns were defined. It is stored
                // under resultsetName after all named outputs have been read.
                if (resultsetParamDefs.Count > 0) outParams[resultsetName] = this.GetResultset();
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot get output parameters.", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while getting output parameters.", e);
            }
        }


        // Gets the extra info of a Dapi parameter.

        private DapiExtraInfoCollection GetExtraInfo(AParamDef def)
        {
            // A null definition gives null rather than an empty collection. When called from the
            // definition readers, the definition is never null.
            if (def == null) return null;

            DapiExtraInfoCollection c = new DapiExtraInfoCollection();

            // The extra-info entries form a native singly linked list: each struct is copied into
            // a managed object and its next pointer is followed until it is zero. A definition
            // with no extra info gives an empty collection.
            for (IntPtr e = def.extraInfo; e != IntPtr.Zero; ) {
                AExtraInfo ai = new AExtraInfo();

                Marshal.PtrToStructure(e, ai);
                // Only a value of exactly 1 counts as encrypted here, while the parameter flag
                // itself treats any non-zero value as set.
                c.Add(new DapiExtraInfo(ai.path, ai.encrypted == 1));
                e = ai.next;
            }
            return c;
        }


        // Gets the definitions of the Dapi input parameters.

        private void GetInParamDefs()
        {
            // The slot receives the address of the first definition in the native list and is
            // freed in finally. The list nodes themselves are only read, never freed.
            IntPtr ptr = Marshal.AllocCoTaskMem(IntPtr.Size);

            try {
                IntPtr ptr2;
                // A single managed AParamDef is reused for every node. PtrToStructure overwrites
                // its fields on each pass, and the name, type and flags are copied into a new
                // DapiParamDef before the next node is read.
                AParamDef r = new AParamDef();

                int rc = dapic_getDapiInParamDefs(hDapi, ptr);

                if (rc == 0) {
                    // The loop walks the native list through the next field. A null head pointer
                    // gives an empty set of input definitions without an error.
                    for (ptr2 = Marshal.ReadIntPtr(ptr); ptr2 != IntPtr.Zero; ) {
                        Marshal.PtrToStructure(ptr2, r);

                        // Extra info is collected only for the plain input and output definitions.
                        // The inputset, resultset and rowset readers create definitions without
                        // it.
                        DapiExtraInfoCollection c = GetExtraInfo(r);

                        // A definition whose raw type value is 11 is rejected before the cast to
                        // DapiCParamType. This aborts the constructor with "Cannot get definitions
                        // of input parameters.".
                        if (r.type == 11) throw new RALRETRAConnectorException("Input parameter " + r.name + ": Cannot convert parameter type.");
                        // The native int flag becomes a bool: 0 is false and any other value is
                        // true.
                        inParamDefs.Add(new DapiParamDef(r.name, (DapiCParamType)r.type, (r.encrypted == 0  ?  false : true), c));
                        ptr2 = r.next;
                    }
                } else throw new RALRETRAConnectorException(client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot get definitions of input parameters.", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while getting definitions of input parameters.", e);
            } finally {
                Marshal.FreeCoTaskMem(ptr);
            }
        }


        // Gets the definitions of the Dapi output parameters.

        private void GetOutParamDefs()
        {
            IntPtr ptr = Marshal.AllocCoTaskMem(IntPtr.Size);

            try {
                IntPtr ptr2;
                AParamDef r = new AParamDef();


                // Same list walk as GetInParamDefs, with the same type-11 rejection and extra-info
                // collection, filling outParamDefs instead.
                int rc = dapic_getDapiOutParamDefs(hDapi, ptr);

                if (rc == 0) {
                    for (ptr2 = Marshal.ReadIntPtr(ptr); ptr2 != IntPtr.Zero; ) {
                        Marshal.PtrToStructure(ptr2, r);

                        DapiExtraInfoCollection c = GetExtraInfo(r);

                        if (r.type == 11) throw new RALRETRAConnectorException("Output parameter " + r.name + ": Cannot convert parameter type.");
                        outParamDefs.Add(new DapiParamDef(r.name, (DapiCParamType)r.type, (r.encrypted == 0  ?  false : true), c));
                        ptr2 = r.next;
                    }
                } else throw new RALRETRAConnectorException (client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot get definitions of output parameters.", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while getting definitions of output parameters.", e);
            } finally {
                Marshal.FreeCoTaskMem(ptr);
            }
        }


        // Gets the inputset name.

        private string GetInputsetName()
        {
            IntPtr ptr = Marshal.AllocCoTaskMem(IntPtr.Size);

            try {
                int rc = dapic_getDapiInputsetName(hDapi, ptr);

                if (rc != 0) throw new RALRETRAConnectorException(client.ErrorInfoString());
                // A null native pointer gives a null name, which the constructor replaces with
                // "inputset".
                return Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(ptr));
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot get an inputset name.", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while getting an inputset name.", e);
            } finally {
                Marshal.FreeCoTaskMem(ptr);
            }
        }


        // Gets the resultset name.

        private string GetResultsetName()
        {
            IntPtr ptr = Marshal.AllocCoTaskMem(IntPtr.Size);

            try {
                int rc = dapic_getDapiResultsetName(hDapi, ptr);

                if (rc != 0) throw new RALRETRAConnectorException(client.ErrorInfoString());
                // A null native pointer gives a null name, which the constructor replaces with
                // "resultset".
                return Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(ptr));
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot get a resultset name.", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while getting a resultset name.", e);
            } finally {
                Marshal.FreeCoTaskMem(ptr);
            }
        }


        // Gets the definitions of the Dapi inputset parameters.

        private void GetInputsetParamDefs()
        {
            IntPtr ptr = Marshal.AllocCoTaskMem(IntPtr.Size);

            try {
                IntPtr ptr2;
                AParamDef r = new AParamDef();
                int rc;

                // The native call fills the slot with the head of the inputset column list. A
                // non-zero code fails the constructor, even for messages that have no inputset.
                rc = dapic_getDapiInputsetParamDefs(hDapi, ptr);
                if (rc == 0) {
                    for (ptr2 = Marshal.ReadIntPtr(ptr); ptr2 != IntPtr.Zero; ) {
                        Marshal.PtrToStructure(ptr2, r);

                        if (r.type == 11) throw new RALRETRAConnectorException("Inputset parameter " + r.name + ": Cannot convert parameter type.");
                        // Inputset columns are stored without extra info, and each column name
                        // becomes the key that CheckColumnNames and SetInputset look up.
                        inputsetParamDefs.Add(new DapiParamDef(r.name, (DapiCParamType)r.type, (r.encrypted == 0 ? false : true)));
                        ptr2 = r.next;
                    }
                } else throw new RALRETRAConnectorException (client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot get definitions of inputset parameters.", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while getting definitions of inputset parameters.", e);
            } finally {
                Marshal.FreeCoTaskMem(ptr);
            }
        }


        // Gets the definitions of the Dapi resultset parameters.

        private void GetResultsetParamDefs()
        {
            IntPtr ptr = Marshal.AllocCoTaskMem(IntPtr.Size);

            try {
                IntPtr ptr2;
                AParamDef r = new AParamDef();
                int rc;

                // Same walk as the inputset reader. The order of the native list becomes the
                // column order of the resultset DataTable, because SetColumns iterates this
                // collection.
                rc = dapic_getDapiResultsetParamDefs(hDapi, ptr);
                if (rc == 0) {
                    for (ptr2 = Marshal.ReadIntPtr(ptr); ptr2 != IntPtr.Zero; ) {
                        Marshal.PtrToStructure(ptr2, r);
                        if (r.type == 11) throw new RALRETRAConnectorException("Resultset parameter " + r.name + ": Cannot convert parameter type.");
                        resultsetParamDefs.Add(new DapiParamDef(r.name, (DapiCParamType)r.type, (r.encrypted == 0 ? false : true)));
                        ptr2 = r.next;
                    }
                } else throw new RALRETRAConnectorException (client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot get definitions of resultset parameters.", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while getting definitions of resultset parameters.", e);
            } finally {
                Marshal.FreeCoTaskMem(ptr);
            }
        }


        // Gets the definitions of the Dapi input rowset parameters.

        private void GetInRowsetParamDefs()
        {
            IntPtr ptr = Marshal.AllocCoTaskMem(IntPtr.Size);

            try {
                IntPtr ptr2;

                // One native call is made per TABULAR input, each asking for that rowset's column
                // list by parameter name. Non-tabular inputs are skipped, so a message without
                // rowsets makes no calls.
                foreach (KeyValuePair<string, DapiParamDef> d in inParamDefs) {
                    if (d.Value.Type == DapiCParamType.TABULAR) {
                        AParamDef r = new AParamDef();
                        int rc;

                        // The slot is reused for every rowset. It is overwritten by each call and
                        // freed only once, after the loop.
                        rc = dapic_getDapiInRowsetParamDefs(hDapi, d.Value.Name, ptr);
                        if (rc == 0) {
                            // The inner collection is registered before it is filled, so a rowset
                            // that reports no columns still gets an empty entry.
                            this.inRowsetParamDefs.Add(d.Value.Name, new DapiParamDefCollection());
                            for (ptr2 = Marshal.ReadIntPtr(ptr); ptr2 != IntPtr.Zero; ) {
                                Marshal.PtrToStructure(ptr2, r);

                                if (r.type == 11) throw new RALRETRAConnectorException("Input rowset parameter " + r.name + ": Cannot convert parameter type.");
                                // Column definitions are added with an explicit name key, so that
                                // SetInRowset and CheckColumnNames can find them by DataTable
                                // column name.
                                this.inRowsetParamDefs[d.Value.Name].Add(r.name, new DapiParamDef(r.name, (DapiCParamType)r.type, (r.encrypted == 0 ? false : true)));
                                ptr2 = r.next;
                            }
                        } else throw new RALRETRAConnectorException (client.ErrorInfoString());
                    }
                }
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot get definitions of input rowset parameters.", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while getting definitions of input rowset parameters.", e);
            } finally {
                Marshal.FreeCoTaskMem(ptr);
            }
        }


        // Gets the definitions of the Dapi output rowset parameters.

        private void GetOutRowsetParamDefs()
        {
            IntPtr ptr = Marshal.AllocCoTaskMem(IntPtr.Size);

            try {
                IntPtr ptr2;

                // Mirror of the input reader for TABULAR outputs. GetOutRowset relies on an entry
                // existing here for each such output name.
                foreach (KeyValuePair<string, DapiParamDef> d in outParamDefs) {
                    if (d.Value.Type == DapiCParamType.TABULAR) {
                        AParamDef r = new AParamDef();
                        int rc;

                        rc = dapic_getDapiOutRowsetParamDefs(hDapi, d.Value.Name, ptr);
                        if (rc == 0) {
                            // The entry exists even for a rowset with no columns, in which case
                            // GetOutRowset returns a table with no columns.
                            this.outRowsetParamDefs.Add(d.Value.Name, new DapiParamDefCollection());
                            for (ptr2 = Marshal.ReadIntPtr(ptr); ptr2 != IntPtr.Zero; ) {
                                Marshal.PtrToStructure(ptr2, r);

                                if (r.type == 11) throw new RALRETRAConnectorException("Output rowset parameter " + r.name + ": Cannot convert parameter type.");
                                this.outRowsetParamDefs[d.Value.Name].Add(r.name, new DapiParamDef(r.name, (DapiCParamType)r.type, (r.encrypted == 0 ?  false : true)));
                                ptr2 = r.next;
                            }
                        } else throw new RALRETRAConnectorException (client.ErrorInfoString());
                    }
                }
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot get definitions of output rowset parameters.", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while getting definitions of output rowset parameters.", e);
            } finally {
                Marshal.FreeCoTaskMem(ptr);
            }
        }


        #region Set methods

        #region Set methods for Dapi messages

        #region Set methods for parameters

        // Sets the BOOLEAN type of the input parameter of the Dapi.

        private void SetBool(string name, object value)
        {
            try {
                // A null value is sent as a native null. DBNull is not treated as null in this
                // setter and fails the exact type check below.
                if (value != null) {
                    Type type = value.GetType();
                    bool val;

                    // Only a boxed bool is accepted. The bare exception thrown for other types is
                    // wrapped as "Cannot set the ... parameter of the BOOLEAN type.", so an int 1
                    // or the string "true" is rejected here.
                    if (type == typeof(bool)) val = Convert.ToBoolean(value);
                    else throw new RALRETRAConnectorException();

                    // true is sent as 1 and false as 0. A non-zero native result throws with the
                    // client's error text.
                    if (dapic_setParamBool(hDapi, name, (val  ?  1 : 0)) != 0)
                        throw new RALRETRAConnectorException(client.ErrorInfoString());
                } else if (dapic_setParamNull(hDapi, name) != 0)
                    throw new RALRETRAConnectorException(client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot set the " + name + " parameter of the BOOLEAN type.", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while setting the " + name + " parameter of the BOOLEAN type.", e);
            }
        }


        // Sets the LONG type of the input parameter of the Dapi.

        private void SetLong(string name, object value)
        {
            try {
                if (value != null) {
                    Type type = value.GetType();
                    long val;

                    // Signed and unsigned integers up to 32 bits and Int64 are widened to long
                    // without loss. UInt64 is not in the list, so a ulong value is rejected.
                    // Example: UInt32 4000000000 is sent as the long 4000000000.
                    if (type == typeof(sbyte) || type == typeof(byte) || type == typeof(Int16) || type == typeof(UInt16) ||
                        type == typeof(Int32) || type == typeof(UInt32) || type == typeof(Int64)) val = Convert.ToInt64(value);
                    else throw new RALRETRAConnectorException();

                    // The widened value goes to the 64-bit native setter, and a non-zero return
                    // code throws with the client's error text.
                    if (dapic_setParamInteger(hDapi, name, val) != 0)
                        throw new RALRETRAConnectorException(client.ErrorInfoString());
                } else if (dapic_setParamNull(hDapi, name) != 0)
                    throw new RALRETRAConnectorException(client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot set the " + name + " parameter of the LONG type.", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while setting the " + name + " parameter of the LONG type.", e);
            }
        }


        // Sets the DOUBLE type of the input parameter of the Dapi

        private void SetDouble(string name, object value)
        {
            try {
                if (value != null) {
                    Type type = value.GetType();
                    double val;

                    if (type == typeof(Single) || type == typeof(double) || type == typeof(float) || type == typeof(Decimal)) val = Convert.ToDouble(value);
                    else throw new RALRETRAConnectorException();

                    if (dapic_setParamDouble(hDapi, name, val) != 0)
                        throw new RALRETRAConnectorException(client.ErrorInfoString());
                } else if (dapic_setParamNull(hDapi, name) != 0)
                    throw new RALRETRAConnectorException(client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot set the " + name + " parameter of the DOUBLE type.", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while setting the " + name + " parameter of the DOUBLE type.", e);
            }
        }


        // Sets the STRING type of the input parameter of the Dapi.

        private void SetString(string name, object value)
        {
            // The string is encoded with the client's DataEncoding and sent through SetBytes. A
            // value that is not a string fails the cast here, outside any local try, and
            // SetInParams wraps that failure.
            if (!(value == null || value == DBNull.Value)) value = client.DataEncoding.GetBytes((string)value);
            // A DBNull value reaches SetBytes unchanged, and SetBytes rejects it as an invalid
            // type. A null value becomes a native null.
            SetBytes(name,  value);
        }


        // Sets the ARRAY_OF_BYTES type of the input parameter of the Dapi.

        private void SetBytes(string name, object value)
        {
            try {
                if (value != null) {
                    Type type = value.GetType();

                    // Only byte[] is accepted, and its full length is sent as the size. A 4-byte
                    // array is sent with size 4.
                    if (type == typeof(byte[])) {
                        if (dapic_setParamBytes(hDapi, name, (byte[])value, ((byte[])value).Length) != 0)
                            throw new RALRETRAConnectorException(client.ErrorInfoString());
                    } else throw new RALRETRAConnectorException("The input parameter " + name + " has an invalid type " + type.Name + ".");
                } else if (dapic_setParamNull(hDapi, name) != 0)
                    throw new RALRETRAConnectorException(client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot set the " + name + " parameter of the ARRAY_OF_BYTES type.", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while setting the " + name + " parameter of the ARRAY_OF_BYTES type.", e);
            }
        }


        // Sets the DATE type of the input parameter of the Dapi.

        private void SetDate(string name, object value)
        {
            try {
                if (value != null) {
                    Type type = value.GetType();
                    ADate val = new ADate();

                    // Only the year, month and day of the DateTime are sent; the time of day is
                    // dropped. The components are Int16 fields, and the DateTime year range (1 to
                    // 9999) always fits.
                    if (type == typeof(DateTime)) {
                        DateTime dt = (DateTime)value;

                        val.year = Convert.ToInt16(dt.Year);
                        val.month = Convert.ToInt16(dt.Month);
                        val.day = Convert.ToInt16(dt.Day);
                    } else throw new RALRETRAConnectorException();
                    // The struct is passed by reference for marshalling, and the native return
                    // code is checked as in the other setters.
                    if (dapic_setParamDate(hDapi, name, ref val) != 0)
                        throw new RALRETRAConnectorException(client.ErrorInfoString());
                } else if (dapic_setParamNull(hDapi, name) != 0)
                    throw new RALRETRAConnectorException(client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot set the " + name + " parameter of the DATE type.", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while setting the " + name + " parameter of the DATE type.", e);
            }
        }


        // Sets the TIME type of the input parameter of the Dapi.

        private void SetTime(string name, object value)
        {
            try {
                if (value != null) {
                    Type type = value.GetType();
                    ATime val = new ATime();

                    // Only hour, minute and second are sent, and the date part is ignored.
                    // Example: a value at 13:45:30.250 is sent as hour 13, minute 45, second 30,
                    // and the 250 milliseconds are lost.
                    if (type == typeof(DateTime)) {
                        DateTime dt = (DateTime)value;

                        val.hour = Convert.ToInt16(dt.Hour);
                        val.minute = Convert.ToInt16(dt.Minute);
                        val.second = Convert.ToInt16(dt.Second);
                    } else throw new RALRETRAConnectorException();
                    if (dapic_setParamTime(hDapi, name, ref val) != 0)
                        throw new RALRETRAConnectorException(client.ErrorInfoString());
                } else if (dapic_setParamNull(hDapi, name) != 0)
                    throw new RALRETRAConnectorException(client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot set the " + name + " parameter of the TIME type.", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while setting the " + name + " parameter of the TIME type.", e);
            }
        }


        // Sets the DATETIME type of the input parameter of the Dapi.

        private void SetDateTime(string name, object value)
        {
            try {
                if (value != null) {
                    Type type = value.GetType();
                    ADateTime val = new ADateTime();

                    if (type == typeof(DateTime)) {
                        // The type has already been checked to be DateTime, so Convert.ToDateTime
                        // here just unboxes it.
                        DateTime dt = Convert.ToDateTime(value);

                        // Date and time parts fill the nested adate and atime structs.
                        // Milliseconds are not sent for DATETIME, so 10:00:00.999 arrives as
                        // 10:00:00.
                        val.adate.year = Convert.ToInt16(dt.Year);
                        val.adate.month = Convert.ToInt16(dt.Month);
                        val.adate.day = Convert.ToInt16(dt.Day);

                        val.atime.hour = Convert.ToInt16(dt.Hour);
                        val.atime.minute = Convert.ToInt16(dt.Minute);
                        val.atime.second = Convert.ToInt16(dt.Second);
                    } else throw new RALRETRAConnectorException();
                    if (dapic_setParamDateTime(hDapi, name, ref val) != 0)
                        throw new RALRETRAConnectorException(client.ErrorInfoString());
                } else if (dapic_setParamNull(hDapi, name) != 0)
                    throw new RALRETRAConnectorException(client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot set the " + name + " parameter of the DATETIME type.", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while setting the " + name + " parameter of the DATETIME type.", e);
            }
        }


        // Sets the TIMESTAMP type of the input parameter of the Dapi.

        private void SetTimestamp(string name, object value)
        {
            try {
                if (value != null) {
                    Type type = value.GetType();
                    ATimestamp val = new ATimestamp();

                    // Like SetDateTime, but the milliseconds are also sent in milisecs. Ticks
                    // finer than a millisecond are dropped.
                    if (type == typeof(DateTime)) {
                        DateTime dt = Convert.ToDateTime(value);

                        val.adate.year = Convert.ToInt16(dt.Year);
                        val.adate.month = Convert.ToInt16(dt.Month);
                        val.adate.day = Convert.ToInt16(dt.Day);

                        val.atime.hour = Convert.ToInt16(dt.Hour);
                        val.atime.minute = Convert.ToInt16(dt.Minute);
                        val.atime.second = Convert.ToInt16(dt.Second);
                        // DateTime.Millisecond is always 0 to 999, so the cast to uint cannot
                        // wrap. Example: 13:45:30.250 gives milisecs 250.
                        val.milisecs = (uint)dt.Millisecond;
                    } else throw new RALRETRAConnectorException();
                    if (dapic_setParamTimestamp(hDapi, name, ref val) != 0)
                        throw new RALRETRAConnectorException(client.ErrorInfoString());
                } else if (dapic_setParamNull(hDapi, name) != 0)
                    throw new RALRETRAConnectorException(client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot set the " + name + " parameter of the TIMESTAMP type.", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while setting the " + name + " parameter of the TIMESTAMP type.", e);
            }
        }

        #endregion


        #region Set methods for inputset

        // Sets the DataTable type of the inputset parameters of the Dapi.

        private void SetInputset(string name, DataTable dataTable)
        {
            try {
                if (dataTable != null) {
                    // Every column of the DataTable must match an inputset column definition
                    // before any row is sent, so an unknown column fails before the native message
                    // is touched. Inputset columns that are missing from the table are allowed.
                    this.CheckColumnNames(dataTable, this.inputsetParamDefs);

                    // Row numbers start at 1. The counter is incremented before the first row is
                    // used, so the rows of a 3-row table are sent as 1, 2 and 3.
                    uint rowNumber = 0;

                    foreach (DataRow dataRow in dataTable.Rows) {
                        rowNumber += 1;
                        foreach (DataColumn dataColumn in dataTable.Columns) {
                            // The inputset definition of the column, not the DataTable column
                            // type, selects the setter. Example: a 2-row, 3-column table makes six
                            // native calls, three for row 1 and then three for row 2.
                            switch (inputsetParamDefs[dataColumn.ColumnName].Type) {
                            case DapiCParamType.BOOLEAN:
                                SetRowBool(rowNumber, dataColumn.ColumnName, dataRow[dataColumn.ColumnName]);
                                break;
                            case DapiCParamType.LONG:
                                SetRowLong(rowNumber, dataColumn.ColumnName, dataRow[dataColumn.ColumnName]);
                                break;
                            case DapiCParamType.DOUBLE:
                                SetRowDouble(rowNumber, dataColumn.ColumnName, dataRow[dataColumn.ColumnName]);
                                break;
                            case DapiCParamType.STRING:
                                SetRowString(rowNumber, dataColumn.ColumnName, dataRow[dataColumn.ColumnName]);
                                break;
                            case DapiCParamType.BINARY:
                                SetRowBytes(rowNumber, dataColumn.ColumnName, dataRow[dataColumn.ColumnName]);
                                break;
                            case DapiCParamType.DATE:
                                SetRowDate(rowNumber, dataColumn.ColumnName, dataRow[dataColumn.ColumnName]);
                                break;
                            case DapiCParamType.TIME:
                                SetRowTime(rowNumber, dataColumn.ColumnName, dataRow[dataColumn.ColumnName]);
                                break;
                            case DapiCParamType.DATETIME:
                                SetRowDateTime(rowNumber, dataColumn.ColumnName, dataRow[dataColumn.ColumnName]);
                                break;
                            case DapiCParamType.TIMESTAMP:
                                SetRowTimestamp(rowNumber, dataColumn.ColumnName, dataRow[dataColumn.ColumnName]);
                                break;
                            default:
                                throw new RALRETRAConnectorException("The inputset parameter " + dataColumn.ColumnName + " has an invalid Dapi parameter type.");
                            }
                        }
                    }
                }
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot set the " + name + " parameter of the DataTable type.", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while setting the " + name + " parameter of the DataTable type.", e);
            }
        }


        // Sets the DataTable Set of the inputset parameters of the Dapi.

        private void SetInputsetFromDataSet(string name, DataSet dataSet)
        {
            try {
                if (dataSet != null) {
                    // Only the table whose name equals inputsetName is used. A DataSet without
                    // such a table is ignored silently, and the key given in inParams does not
                    // take part in the lookup.
                    if (dataSet.Tables.Contains(inputsetName))
                        SetInputset(inputsetName, dataSet.Tables[inputsetName]);
                }
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot set parameters of DataTable type using DataSet parameter " + name + ".", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while setting set parameters of DataTable type using DataSet parameter" + name + ".", e);
            }
        }

        #endregion


        #region Set methods for input rowsets

        // Checks if names of the data table columns match names of the corresponding parameters.

        private void CheckColumnNames(DataTable dataTable, DapiParamDefCollection paramDefs)
        {
            try {
                // Each table column is matched by a linear search over the definitions. The
                // comparison is the ordinal, case-sensitive string equality, so the column "id"
                // does not match a definition named "ID".
                foreach (DataColumn dataColumn in dataTable.Columns) {
                    bool isFound = false;

                    foreach (KeyValuePair<string, DapiParamDef> d in paramDefs) {
                        if (dataColumn.ColumnName == d.Value.Name) {
                            isFound = true;
                            break;
                        }
                    }
                    // Example: with definitions A and B, a table with column A alone passes, but a
                    // table with columns A and C fails at C with "Invalid column name C".
                    if (!isFound) throw new RALRETRAConnectorException("Invalid column name " + dataColumn.ColumnName);
                }
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Error while checking columns of the " + dataTable.TableName + " data table.", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while checking columns of the " + dataTable.TableName + " data table.", e);
            }
        }


        // Sets the BOOLEAN type of the field of the input rowset parameter of the Dapi.

        private void SetRowBool(uint rowNumber, string name, object value)
        {
            try {
                bool val;

                // Both null and DBNull become a native null for that cell, which is how empty
                // DataRow cells are sent.
                if (!(value == null || value.GetType() == typeof(DBNull))) {
                    // Unlike SetBool, this uses Convert.ToBoolean without a type check. A bool is
                    // used as is, a number counts as true when non-zero, and the strings
                    // "True"/"False" are parsed in any case; other strings throw FormatException,
                    // which is wrapped as an unexpected exception.
                    val =  Convert.ToBoolean(value);
                    if (dapic_setRowBool(hDapi, rowNumber, name, (val  ?  1 : 0)) != 0)
                        throw new RALRETRAConnectorException(client.ErrorInfoString());
                } else if (dapic_setRowNull(hDapi, rowNumber, name) != 0)
                    throw new RALRETRAConnectorException(client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot set the " + name + " parameter of the BOOLEAN type.", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while setting the " + name + " parameter of the BOOLEAN type.", e);
            }
        }


        // Sets the LONG type of the field of the input rowset parameter of the Dapi.

        private void SetRowLong(uint rowNumber, string name, object value)
        {
            try {
                long val;

                if (!(value == null || value.GetType() == typeof(DBNull))) {
                    // Convert.ToInt64 rounds fractional values to the nearest even number at
                    // midpoints: 2.5 becomes 2 and 3.5 becomes 4. Strings are parsed, and values
                    // outside the long range throw OverflowException.
                    val =  Convert.ToInt64(value);
                    if (dapic_setRowInteger(hDapi, rowNumber, name, val) != 0)
                        throw new RALRETRAConnectorException(client.ErrorInfoString());
                } else if (dapic_setRowNull(hDapi, rowNumber, name) != 0)
                    throw new RALRETRAConnectorException(client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot set the " + name + " parameter of the LONG type.", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while setting the " + name + " parameter of the LONG type.", e);
            }
        }


        // Sets the DOUBLE type of the field of the input rowset parameter of the Dapi.

        private void SetRowDouble(uint rowNumber, string name, object value)
        {
            try {
                double val;

                if (!(value == null || value.GetType() == typeof(DBNull))) {
                    val = Convert.ToDouble(value);
                    if (dapic_setRowDouble(hDapi, rowNumber, name, val) != 0)
                        throw new RALRETRAConnectorException(client.ErrorInfoString());
                } else if (dapic_setRowNull(hDapi, rowNumber, name) != 0)
                    throw new RALRETRAConnectorException(client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot set the " + name + " parameter of the DOUBLE type.", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while setting the " + name + " parameter of the DOUBLE type.", e);
            }
        }


        // Sets the STRING type of the field of the input rowset parameter of the Dapi.

        private void SetRowString(uint rowNumber, string name, object value)
        {
            // Same encoding step as SetString. The row variant of SetBytes also treats DBNull as
            // null, so an empty cell becomes a native null here.
            if (!(value == null || value == DBNull.Value)) value = client.DataEncoding.GetBytes((string)value);
            SetRowBytes(rowNumber, name,  value);
        }


        // Sets the ARRAY_OF_BYTES type of the field of the input rowset parameter of the Dapi.

        private void SetRowBytes(uint rowNumber, string name, object value)
        {
            try {
                // A null or DBNull cell becomes a native null. Any other value must already be a
                // byte[], and its whole length is sent.
                if (!(value == null || value.GetType() == typeof(DBNull))) {
                    Type type = value.GetType();

                    if (type == typeof(byte[])) {
                        if (dapic_setRowBytes(hDapi, rowNumber, name, (byte[])value, ((byte[])value).Length) != 0)
                            throw new RALRETRAConnectorException(client.ErrorInfoString());
                    } else throw new RALRETRAConnectorException("The input parameter " + name + " has an invalid type " + type.Name + ".");
                } else if (dapic_setRowNull(hDapi, rowNumber, name) != 0)
                    throw new RALRETRAConnectorException(client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot set the " + name + " parameter of the ARRAY_OF_BYTES type.", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while setting the " + name + " parameter of the ARRAY_OF_BYTES type.", e);
            }
        }


        // Sets the DATE type of the field of the input rowset parameter of the Dapi.

        private void SetRowDate(uint rowNumber, string name, object value)
        {
            try {
                if (!(value == null || value.GetType() == typeof(DBNull))) {
                    // Convert.ToDateTime accepts a DateTime or parses a string with the current
                    // culture. Only the date part is sent for this type.
                    DateTime dt = Convert.ToDateTime(value);
                    ADate val = new ADate();

                    val.year = Convert.ToInt16(dt.Year);
                    val.month = Convert.ToInt16(dt.Month);
                    val.day = Convert.ToInt16(dt.Day);

                    if (dapic_setRowDate(hDapi, rowNumber, name, ref val) != 0)
                        throw new RALRETRAConnectorException(client.ErrorInfoString());
                } else if (dapic_setRowNull(hDapi, rowNumber, name) != 0)
                    throw new RALRETRAConnectorException(client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot set the " + name + " parameter of the DATE type.", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while setting the " + name + " parameter of the DATE type.", e);
            }
        }


        // Sets the TIME type of the field of the input rowset parameter of the Dapi.

        private void SetRowTime(uint rowNumber, string name, object value)
        {
            try {
                if (!(value == null || value.GetType() == typeof(DBNull))) {
                    // Only hour, minute and second of the converted value are sent; date and
                    // milliseconds are dropped.
                    DateTime dt = Convert.ToDateTime(value);
                    ATime val = new ATime();

                    val.hour = Convert.ToInt16(dt.Hour);
                    val.minute = Convert.ToInt16(dt.Minute);
                    val.second = Convert.ToInt16(dt.Second);

                    if (dapic_setRowTime(hDapi, rowNumber, name, ref val) != 0)
                        throw new RALRETRAConnectorException(client.ErrorInfoString());
                } else if (dapic_setRowNull(hDapi, rowNumber, name) != 0)
                    throw new RALRETRAConnectorException(client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot set the " + name + " parameter of the TIME type.", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while setting the " + name + " parameter of the TIME type.", e);
            }
        }


        // Sets the DATETIME type of the field of the input rowset parameter of the Dapi.

        private void SetRowDateTime(uint rowNumber, string name, object value)
        {
            try {
                if (!(value == null || value.GetType() == typeof(DBNull))) {
                    // Date and time are sent without milliseconds, the same as the
                    // single-parameter DATETIME setter.
                    DateTime dt = Convert.ToDateTime(value);
                    ADateTime val = new ADateTime();

                    val.adate.year = Convert.ToInt16(dt.Year);
                    val.adate.month = Convert.ToInt16(dt.Month);
                    val.adate.day = Convert.ToInt16(dt.Day);

                    val.atime.hour = Convert.ToInt16(dt.Hour);
                    val.atime.minute = Convert.ToInt16(dt.Minute);
                    val.atime.second = Convert.ToInt16(dt.Second);

                    if (dapic_setRowDateTime(hDapi, rowNumber, name, ref val) != 0)
                        throw new RALRETRAConnectorException(client.ErrorInfoString());
                } else if (dapic_setRowNull(hDapi, rowNumber, name) != 0)
                    throw new RALRETRAConnectorException(client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot set the " + name + " parameter of the DATETIME type.", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while setting the " + name + " parameter of the DATETIME type.", e);
            }
        }


        // Sets the TIMESTAMP type of the field of the input rowset parameter of the Dapi.

        private void SetRowTimestamp(uint rowNumber, string name, object value)
        {
            try {
                if (!(value == null || value.GetType() == typeof(DBNull))) {
                    // Same as the DATETIME row setter, with milliseconds added; for example, .750
                    // is sent as milisecs 750.
                    DateTime dt = Convert.ToDateTime(value);
                    ATimestamp val = new ATimestamp();

                    val.adate.year = Convert.ToInt16(dt.Year);
                    val.adate.month = Convert.ToInt16(dt.Month);
                    val.adate.day = Convert.ToInt16(dt.Day);

                    val.atime.hour = Convert.ToInt16(dt.Hour);
                    val.atime.minute = Convert.ToInt16(dt.Minute);
                    val.atime.second = Convert.ToInt16(dt.Second);
                    val.milisecs = (uint)dt.Millisecond;

                    if (dapic_setRowTimestamp(hDapi, rowNumber, name, ref val) != 0)
                        throw new RALRETRAConnectorException(client.ErrorInfoString());
                } else if (dapic_setRowNull(hDapi, rowNumber, name) != 0)
                    throw new RALRETRAConnectorException(client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot set the " + name + " parameter of the TIMESTAMP type.", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while setting the " + name + " parameter of the TIMESTAMP type.", e);
            }
        }


        // Sets the DataTable type of the input rowset parameters of the Dapi.

        private void SetInRowset(string name, object value)
        {
            try {
                if (value != null) {
                    Type type = value.GetType();

                    // SetInParams passes only DataTable values here. The type check guards calls
                    // with any other value.
                    if (type != typeof(DataTable)) throw new RALRETRAConnectorException("The input parameter " + name + " has an invalid type " + type.Name + ".");

                    DataTable dataTable = (DataTable)value;

                    // The columns are validated against this rowset's own definitions, which must
                    // have been registered by GetInRowsetParamDefs under the same name.
                    this.CheckColumnNames(dataTable, this.inRowsetParamDefs[name]);

                    uint rowNumber = 0;

                    foreach (DataRow dataRow in dataTable.Rows) {
                        rowNumber += 1;
                        // For each row, the native message gives out a parameter-set handle for
                        // that 1-based row of the named rowset. All cells of the row are written
                        // into that handle, which is released before the next row.
                        IntPtr hInPrms = dapic_getInRowsetRow(hDapi, name, rowNumber);

                        if (hInPrms == IntPtr.Zero) throw new RALRETRAConnectorException("Cannot get input rowset row " + rowNumber); 

                        foreach (DataColumn dataColumn in dataTable.Columns) {
                            // Each column's rowset definition selects the parameter-set setter.
                            // Example: a 2-row table with columns A and B gets handle 1 for A and
                            // B, that handle is released, and then handle 2 is used the same way.
                            switch (inRowsetParamDefs[name][dataColumn.ColumnName].Type) {
                            case DapiCParamType.BOOLEAN:
                                SetParamsetBool(hInPrms, dataColumn.ColumnName, dataRow[dataColumn.ColumnName]);
                                break;
                            case DapiCParamType.LONG:
                                SetParamsetLong(hInPrms, dataColumn.ColumnName, dataRow[dataColumn.ColumnName]);
                                break;
                            case DapiCParamType.DOUBLE:
                                SetParamsetDouble(hInPrms, dataColumn.ColumnName, dataRow[dataColumn.ColumnName]);
                                break;
                            case DapiCParamType.STRING:
                                SetParamsetString(hInPrms, dataColumn.ColumnName, dataRow[dataColumn.ColumnName]);
                                break;
                            case DapiCParamType.BINARY:
                                SetParamsetBytes(hInPrms, dataColumn.ColumnName, dataRow[dataColumn.ColumnName]);
                                break;
                            case DapiCParamType.DATE:
                                SetParamsetDate(hInPrms, dataColumn.ColumnName, dataRow[dataColumn.ColumnName]);
                                break;
                            case DapiCParamType.TIME:
                                SetParamsetTime(hInPrms, dataColumn.ColumnName, dataRow[dataColumn.ColumnName]);
                                break;
                            case DapiCParamType.DATETIME:
                                SetParamsetDateTime(hInPrms, dataColumn.ColumnName, dataRow[dataColumn.ColumnName]);
                                break;
                            case DapiCParamType.TIMESTAMP:
                                SetParamsetTimestamp(hInPrms, dataColumn.ColumnName, dataRow[dataColumn.ColumnName]);
                                break;
                            default:
                                throw new RALRETRAConnectorException("The input rowset parameter " + dataColumn.ColumnName + " has an invalid Dapi parameter type.");
                            }
                        }
                        // The handle is passed by reference so that the native release can update
                        // it. A non-zero result stops the loop with "Cannot release parameter
                        // set.".
                        if (dapic_releaseParamset(ref hInPrms) != 0) {
                            throw new RALRETRAConnectorException("Cannot release parameter set.");
                        }
                    }
                }
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot set the " + name + " parameter of the DataTable type.", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while setting the " + name + " parameter of the DataTable type.", e);
            }
        }


        // Sets the DataTable Set of the input rowsets of the Dapi.

        private void SetInRowsetsFromDataSet(string name, DataSet dataSet)
        {
            try {
                if (dataSet != null) {
                    // Every TABULAR input definition is tried against the DataSet by name, so one
                    // DataSet can fill several rowsets in one pass. Tables without a matching
                    // definition, and definitions without a table, are skipped.
                    foreach (KeyValuePair<String, DapiParamDef> d in inParamDefs) {
                        if (d.Value.Type == DapiCParamType.TABULAR) {
                            if (dataSet.Tables.Contains(d.Value.Name)) SetInRowset(d.Value.Name, dataSet.Tables[d.Value.Name]);
                        }
                    }
                }
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot set parameters of DataTable type using DataSet parameter " + name + ".", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while setting set parameters of DataTable type using DataSet parameter" + name + ".", e);
            }
        }

        #endregion


        #region Set methods for parameter sets

        // Sets the BOOLEAN type of a parameter in the Parameter Set.

        private void SetParamsetBool(IntPtr hPrms, string name, object value)
        {
            try {
                bool val;

                // A null or DBNull cell becomes a native null in the parameter set. Other values
                // are converted with Convert.ToBoolean, with the same rules as SetRowBool.
                if (!(value == null || value.GetType() == typeof(DBNull))) {
                    val = Convert.ToBoolean(value);
                    if (dapic_setParamsetBool(hPrms, name, (val  ?  1 : 0)) != 0) 
                        throw new RALRETRAConnectorException(client.ErrorInfoString());
                } else if (dapic_setParamsetParamNull(hPrms, name) != 0)
                    throw new RALRETRAConnectorException(client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot set the " + name + " parameter of the BOOLEAN type.", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while setting the " + name + " parameter of the BOOLEAN type.", e);
            }
        }


        // Sets the LONG type of a parameter in the Parameter Set.

        private void SetParamsetLong(IntPtr hPrms, string name, object value)
        {
            try {
                long val;

                if (!(value == null || value.GetType() == typeof(DBNull))) {
                    // Uses Convert.ToInt64, so the rounding and parsing rules of SetRowLong apply
                    // to rowset cells as well.
                    val = Convert.ToInt64(value);
                    if (dapic_setParamsetInteger(hPrms, name, val) != 0) 
                        throw new RALRETRAConnectorException(client.ErrorInfoString());
                } else if (dapic_setParamsetParamNull(hPrms, name) != 0)
                    throw new RALRETRAConnectorException(client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot set the " + name + " parameter of the LONG type.", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while setting the " + name + " parameter of the LONG type.", e);
            }
        }


        // Sets the DOUBLE type of a parameter in the Parameter Set.

        private void SetParamsetDouble(IntPtr hPrms, string name, object value)
        {
            try {
                double val;

                if (!(value == null || value.GetType() == typeof(DBNull))) {
                    val = Convert.ToDouble(value);
                    if (dapic_setParamsetDouble(hPrms, name, val) != 0) 
                        throw new RALRETRAConnectorException(client.ErrorInfoString());
                } else if (dapic_setParamsetParamNull(hPrms, name) != 0)
                    throw new RALRETRAConnectorException(client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot set the " + name + " parameter of the DOUBLE type.", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while setting the " + name + " parameter of the DOUBLE type.", e);
            }
        }


        // Sets the STRING type of a parameter in the Parameter Set.

        private void SetParamsetString(IntPtr hPrms, string name, object value)
        {
            // Encodes the string with the client's DataEncoding and passes the bytes to
            // SetParamsetBytes. DBNull passes through and becomes a native null there.
            if (!(value == null || value == DBNull.Value)) value = client.DataEncoding.GetBytes((string)value);
            SetParamsetBytes(hPrms, name,  value);
        }


        // Sets the bytes type of a parameter in the Parameter Set.

        private void SetParamsetBytes(IntPtr hPrms, string name, object value) {
            try {
                // Only byte[] values are sent, with their full length. A value of any other type
                // fails with the name of its type.
                if (!(value == null || value.GetType() == typeof(DBNull))) {
                    Type type = value.GetType();

                    if (type == typeof(byte[])) {
                        if (dapic_setParamsetBytes(hPrms, name, (byte[])value, ((byte[])value).Length) != 0) 
                            throw new RALRETRAConnectorException(client.ErrorInfoString());
                    } else throw new RALRETRAConnectorException("The input parameter " + name + " has an invalid type " + type.Name + ".");
                } else if (dapic_setParamsetParamNull(hPrms, name) != 0)
                    throw new RALRETRAConnectorException(client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot set the " + name + " parameter of the ARRAY_OF_BYTES type.", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while setting the " + name + " parameter of the ARRAY_OF_BYTES type.", e);
            }
        }


        // Sets the date type of a parameter in the Parameter Set.

        private void SetParamsetDate(IntPtr hPrms, string name, object value)
        {
            try {
                if (!(value == null || value.GetType() == typeof(DBNull))) {
                    // Only the date part of the converted value is sent into the parameter set.
                    DateTime dt = Convert.ToDateTime(value);
                    ADate val = new ADate();

                    val.year = Convert.ToInt16(dt.Year);
                    val.month = Convert.ToInt16(dt.Month);
                    val.day = Convert.ToInt16(dt.Day);

                    if (dapic_setParamsetDate(hPrms, name, ref val) != 0)
                        throw new RALRETRAConnectorException(client.ErrorInfoString());
                } else if (dapic_setParamsetParamNull(hPrms, name) != 0)
                    throw new RALRETRAConnectorException(client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot set the " + name + " parameter of the DATE type.", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while setting the " + name + " parameter of the DATE type.", e);
            }
        }


        // Sets the time type of a parameter in the Parameter Set.

        private void SetParamsetTime(IntPtr hPrms, string name, object value)
        {
            try {
                if (!(value == null || value.GetType() == typeof(DBNull))) {
                    // Sends hour, minute and second; the date and the milliseconds are dropped.
                    DateTime dt = Convert.ToDateTime(value);
                    ATime val = new ATime();

                    val.hour = Convert.ToInt16(dt.Hour);
                    val.minute = Convert.ToInt16(dt.Minute);
                    val.second = Convert.ToInt16(dt.Second);

                    if (dapic_setParamsetTime(hPrms, name, ref val) != 0)
                        throw new RALRETRAConnectorException(client.ErrorInfoString());
                } else if (dapic_setParamsetParamNull(hPrms, name) != 0)
                    throw new RALRETRAConnectorException(client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot set the " + name + " parameter of the TIME type.", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while setting the " + name + " parameter of the TIME type.", e);
            }
        }


        // Sets the datetime type of a parameter in the Parameter Set.

        private void SetParamsetDateTime(IntPtr hPrms, string name, object value)
        {
            try {
                if (!(value == null || value.GetType() == typeof(DBNull))) {
                    // Sends date and time without milliseconds, the same as the other DATETIME
                    // setters.
                    DateTime dt = Convert.ToDateTime(value);
                    ADateTime val = new ADateTime();

                    val.adate.year = Convert.ToInt16(dt.Year);
                    val.adate.month = Convert.ToInt16(dt.Month);
                    val.adate.day = Convert.ToInt16(dt.Day);

                    val.atime.hour = Convert.ToInt16(dt.Hour);
                    val.atime.minute = Convert.ToInt16(dt.Minute);
                    val.atime.second = Convert.ToInt16(dt.Second);

                    if (dapic_setParamsetDateTime(hPrms, name, ref val) != 0)
                        throw new RALRETRAConnectorException(client.ErrorInfoString());
                } else if (dapic_setParamsetParamNull(hPrms, name) != 0)
                    throw new RALRETRAConnectorException(client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot set the " + name + " parameter of the DATETIME type.", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while setting the " + name + " parameter of the DATETIME type.", e);
            }
        }


        // Sets the timestamp type of a parameter in the Parameter Set.

        private void SetParamsetTimestamp(IntPtr hPrms, string name, object value)
        {
            try {
                if (!(value == null || value.GetType() == typeof(DBNull))) {
                    // Sends date, time and milliseconds; ticks finer than a millisecond are
                    // dropped.
                    DateTime dt = Convert.ToDateTime(value);
                    ATimestamp val = new ATimestamp();

                    val.adate.year = Convert.ToInt16(dt.Year);
                    val.adate.month = Convert.ToInt16(dt.Month);
                    val.adate.day = Convert.ToInt16(dt.Day);

                    val.atime.hour = Convert.ToInt16(dt.Hour);
                    val.atime.minute = Convert.ToInt16(dt.Minute);
                    val.atime.second = Convert.ToInt16(dt.Second);
                    val.milisecs = (uint)dt.Millisecond;

                    if (dapic_setParamsetTimestamp(hPrms, name, ref val) != 0)
                        throw new RALRETRAConnectorException(client.ErrorInfoString());
                } else if (dapic_setParamsetParamNull(hPrms, name) != 0)
                    throw new RALRETRAConnectorException(client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot set the " + name + " parameter of the TIMESTAMP type.", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while setting the " + name + " parameter of the TIMESTAMP type.", e);
            }
        }

        #endregion

        #endregion

        #endregion


        #region Get methods

        #region Get methods for Dapi messages

        #region Get methods for parameters

        // Gets the BOOLEAN type of the parameter of the Dapi. 

        private object GetBool(string name)
        {
            try {
                // Return code 0 gives a boxed bool, where any non-zero native value is true. Code
                // 1 gives null, which GetOutParams stores as the output's value.
                int val = 0, rc = dapic_getParamBool(hDapi, name, ref val);

                if (rc == 0) return val != 0;
                else if (rc == 1) return null;
                throw new RALRETRAConnectorException(client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot get a boolean parameter " + name + ".", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while getting a boolean parameter " + name + ".", e);
            }
        }


        // Gets the LONG type of the parameter of the Dapi. 

        private object GetInteger(string name)
        {
            try {
                long val = 0;
                // The value comes back as a boxed long. Plain parameters use null for a missing
                // value, while the row and parameter-set getters use DBNull.
                int rc = dapic_getParamInteger(hDapi, name, ref val);

                if (rc == 0) return val;
                else if (rc == 1) return null;
                throw new RALRETRAConnectorException(client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot get an integer parameter " + name + ".", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while getting an integer parameter " + name + ".", e);
            }
        }


        // Gets the DOUBLE type of the parameter of the Dapi. 

        private object GetDouble(string name)
        {
            try {
                double val = 0;
                int rc = dapic_getParamDouble(hDapi, name, ref val);

                if (rc == 0) return val;
                else if (rc == 1) return null;
                throw new RALRETRAConnectorException(client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot get a floating point parameter " + name + ".", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while getting a floating point parameter " + name + ".", e);
            }
        }


        // Gets the STRING type of the parameter of the Dapi. 

        private string GetString(string name)
        {
            // A null result from GetBytes means the native side reported no value. It stays null
            // instead of being decoded to an empty string.
            byte[] result = GetBytes(name);

            // Decodes with the client's DataEncoding, the same encoding SetString uses, so a
            // string set and read through this class is encoded and decoded the same way.
            if (result == null) return null;
            else return client.DataEncoding.GetString(result);
        }


        // Gets the ARRAY_OF_BYTES type of the parameter of the Dapi. 

        private byte[] GetBytes(string name)
        {
            IntPtr ptr = Marshal.AllocCoTaskMem(IntPtr.Size);

            try {
                // The slot receives a pointer to the value and size receives its length. For a
                // 3-byte value, size is 3 and three bytes are copied.
                int size = 0, rc = dapic_getParamBytes(hDapi, name, ptr, ref size);

                if (rc == 0) {
                    byte[] buf = new byte[size];

                    Marshal.Copy(Marshal.ReadIntPtr(ptr), buf, 0, size);
                    return buf;
                } else if (rc == 1) return null;
                // Any return code other than 0 or 1 throws with the client's error text. The slot
                // is still freed in finally.
                throw new RALRETRAConnectorException(client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot get a binary parameter " + name + ".", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while getting a binary parameter " + name + ".", e);
            } finally {
                Marshal.FreeCoTaskMem(ptr);
            }
        }


        // Gets the DATE type of the parameter of the Dapi. 

        private object GetDate(string name)
        {
            try {
                ADate val = new ADate();
                int rc = dapic_getParamDate(hDapi, name, ref val);

                // The DateTime constructor checks the native fields. For example, month 0 makes it
                // throw, and that is wrapped as an unexpected exception while getting a date
                // parameter.
                if (rc == 0) return new DateTime(val.year, val.month, val.day);
                else if (rc == 1) return null;
                throw new RALRETRAConnectorException(client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot get a date parameter " + name + ".", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while getting a date parameter " + name + ".", e);
            }
        }


        // Gets the TIME type of the parameter of the Dapi. 

        private object GetTime(string name)
        {
            try {
                ATime val = new ATime();
                int rc = dapic_getParamTime(hDapi, name, ref val);

                // A TIME value is returned as a DateTime on day 1 of month 1 of year 1. For
                // example, hour 9, minute 5, second 7 gives that day at 09:05:07.
                if (rc == 0) return new DateTime(1, 1, 1, val.hour, val.minute, val.second);
                else if (rc == 1) return null;
                throw new RALRETRAConnectorException(client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot get a time parameter " + name + ".", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while getting a time parameter " + name + ".", e);
            }
        }


        // Gets the DATETIME type of the parameter of the Dapi. 

        private object GetDateTime(string name)
        {
            try {
                ADateTime val = new ADateTime();
                int rc = dapic_getParamDateTime(hDapi, name, ref val);

                // The date and time fields are combined without milliseconds, because the DATETIME
                // struct carries none.
                if (rc == 0) return new DateTime(val.adate.year, val.adate.month, val.adate.day,
                         val.atime.hour, val.atime.minute, val.atime.second);
                else if (rc == 1) return null;
                throw new RALRETRAConnectorException(client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot get a parameter " + name + " of the DateTime type.", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while getting a parameter " + name + " of the DateTime type.", e);
            }
        }


        // Gets the TIMESTAMP type of the parameter of the Dapi. 

        private object GetTimestamp(string name)
        {
            try {
                ATimestamp val = new ATimestamp();
                int rc = dapic_getParamTimestamp(hDapi, name, ref val);

                // milisecs is cast to int for the DateTime constructor, which accepts only 0 to
                // 999. For example, 250 becomes .250, while 1000 would throw and be wrapped as an
                // unexpected exception.
                if (rc == 0) return new DateTime(val.adate.year, val.adate.month, val.adate.day,
                         val.atime.hour, val.atime.minute, val.atime.second, (int)val.milisecs);
                else if (rc == 1) return null;
                throw new RALRETRAConnectorException(client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot get a parameter " + name + "of the Timestamp type.", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while getting a parameter " + name + "of the Timestamp type.", e);
            }
        }


        // Gets a resultset of the Dapi.

        private DataTable GetResultset()
        {
            try {
                // The columns are added from resultsetParamDefs before any row is read, so a
                // resultset with no rows still returns a table with its full column set.
                DataTable dataTable = new DataTable(resultsetName);

                this.SetColumns(dataTable, resultsetParamDefs);

                // The row count is an int and the loop counter a uint. C# compares them as long
                // values, so a negative or zero count gives an empty table; for example, a count
                // of -1 means no row is read.
                int rowCount = dapic_getRsRowCount(hDapi);

                // Resultset rows are numbered from 1. A count of 3 reads rows 1, 2 and 3.
                for (uint rowNumber = 1; rowNumber <= rowCount; rowNumber++) {
                    // Each row handle is fetched on its own. A zero handle stops the read with
                    // "Cannot read resultset row.".
                    IntPtr hRow = dapic_getRsRow(hDapi, rowNumber);

                    if (hRow == IntPtr.Zero) throw new RALRETRAConnectorException("Cannot read resultset row."); 

                    DataRow row = dataTable.NewRow();

                    // Cells are filled in definition order and looked up by definition name,
                    // matching the columns that SetColumns created. Missing values come back as
                    // DBNull, which DataRow cells use for null.
                    foreach (KeyValuePair<string, DapiParamDef> d in resultsetParamDefs) {
                        switch (d.Value.Type) {
                        case DapiCParamType.BOOLEAN:
                            row[d.Value.Name] = GetRowBool(hRow, d.Value.Name);
                            break;
                        case DapiCParamType.LONG:
                            row[d.Value.Name] = GetRowInteger(hRow, d.Value.Name);
                            break;
                        case DapiCParamType.DOUBLE:
                            row[d.Value.Name] = GetRowDouble(hRow, d.Value.Name);
                            break;
                        case DapiCParamType.STRING:
                            row[d.Value.Name] = GetRowString(hRow, d.Value.Name);
                            break;
                        case DapiCParamType.BINARY:
                            row[d.Value.Name] = GetRowBytes(hRow, d.Value.Name);
                            break;
                        case DapiCParamType.DATE:
                            row[d.Value.Name] = GetRowDate(hRow, d.Value.Name);
                            break;
                        case DapiCParamType.TIME:
                            row[d.Value.Name] = GetRowTime(hRow, d.Value.Name);
                            break;
                        case DapiCParamType.DATETIME:
                            row[d.Value.Name] = GetRowDateTime(hRow, d.Value.Name);
                            break;
                        case DapiCParamType.TIMESTAMP:
                            row[d.Value.Name] = GetRowTimestamp(hRow, d.Value.Name);
                            break;
                        default:
                            throw new RALRETRAConnectorException("Column " + d.Value.Name + " has an invalid type.");
                        }
                    }
                    // The row is added to the table before its native handle is released. The
                    // release call's return code is not checked.
                    dataTable.Rows.Add(row);
                    dapic_releaseRsRow(ref hRow);
                }
                return dataTable;
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot get output parameter of the DataTable type.", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while getting output parameter of the DataTable type.", e);
            }
        }


        // Sets columns of a data table.

        private void SetColumns(DataTable dataTable, DapiParamDefCollection paramDefs)
        {
            try {
                // Each definition becomes one column, in collection order. Date and time types are
                // mapped to DateTime, and any other type stops the table build.
                foreach (KeyValuePair<string, DapiParamDef> d in paramDefs) {
                    Type type;

                    switch (d.Value.Type) {
                    case DapiCParamType.BOOLEAN:
                        type = typeof(bool);
                        break;
                    case DapiCParamType.LONG:
                        type = typeof(long);
                        break;
                    case DapiCParamType.DOUBLE:
                        type = typeof(double);
                        break;
                    case DapiCParamType.STRING:
                        type = typeof(string);
                        break;
                    case DapiCParamType.BINARY:
                        type = typeof(byte[]);
                        break;
                    // DATE, TIME, DATETIME and TIMESTAMP all share the DateTime column type, so
                    // only the definition shows which parts are meaningful; a TIME column holds
                    // values on day 1 of year 1.
                    case DapiCParamType.DATE:
                        type = typeof(DateTime);
                        break;
                    case DapiCParamType.TIME:
                        type = typeof(DateTime);
                        break;
                    case DapiCParamType.DATETIME:
                        type = typeof(DateTime);
                        break;
                    case DapiCParamType.TIMESTAMP:
                        type = typeof(DateTime);
                        break;
                    default:
                        throw new RALRETRAConnectorException("Invalid column type.");
                    }
                    dataTable.Columns.Add(new DataColumn(d.Value.Name, type));
                }
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Error while setting columns of the " + dataTable.TableName + " data table.", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while setting columns of the " + dataTable.TableName + " data table.", e);
            }
        }


        // Gets the BOOLEAN type of the column of the resultset.

        private object GetRowBool(IntPtr hRow, string name)
        {
            try {
                int val = 0, rc = dapic_getRowBool(hRow, name, ref val);

                // Row getters return DBNull.Value, not null, for return code 1, so the result can
                // be assigned to a typed DataRow cell directly.
                if (rc == 0) return val != 0;
                else if (rc == 1) return DBNull.Value;
                throw new RALRETRAConnectorException(client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot get a boolean entry " + name + ".", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while getting a boolean entry " + name + ".", e);
            }
        }


        // Gets the LONG type of the column of the resultset.

        private object GetRowInteger(IntPtr hRow, string name)
        {
            try {
                long val = 0;
                int rc = dapic_getRowInteger(hRow, name, ref val);

                if (rc == 0) return val;
                else if (rc == 1) return DBNull.Value;
                throw new RALRETRAConnectorException(client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot get an integer entry " + name + ".", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while getting an integer entry " + name + ".", e);
            }
        }


        // Gets the DOUBLE type of the column of the resultset.

        private object GetRowDouble(IntPtr hRow, string name)
        {
            try {
                double val = 0;
                int rc = dapic_getRowDouble(hRow, name, ref val);

                if (rc == 0) return val;
                else if (rc == 1) return DBNull.Value;
                throw new RALRETRAConnectorException(client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot get a floating point entry " + name + ".", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while getting a floating point entry " + name + ".", e);
            }
        }


        // Gets the STRING type of the column of the resultset.

        private object GetRowString(IntPtr hRow, string name)
        {
            // GetRowBytes returns either a byte array or DBNull, so only real byte data is
            // decoded, with the client's DataEncoding.
            object value = GetRowBytes(hRow, name);

            if (!(value == null || value == DBNull.Value)) value = client.DataEncoding.GetString((byte[])value);
            return value;
        }


        // Gets the the ARRAY_OF_BYTES type of the column of the resultset.

        private object GetRowBytes(IntPtr hRow, string name)
        {
            IntPtr ptr = Marshal.AllocCoTaskMem(IntPtr.Size);

            try {
                // Same slot and size pattern as GetBytes, but against a resultset row handle, and
                // return code 1 gives DBNull.
                int size = 0, rc = dapic_getRowBytes(hRow, name, ptr, ref size);

                if (rc == 0) {
                    byte[] buf = new byte[size];

                    Marshal.Copy(Marshal.ReadIntPtr(ptr), buf, 0, size);
                    return buf;
                } else if (rc == 1) return DBNull.Value;
                throw new RALRETRAConnectorException(client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot get a binary entry " + name + ".", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while getting a binary entry " + name + ".", e);
            } finally {
                Marshal.FreeCoTaskMem(ptr);
            }
        }


        // Gets the DATE type of the column of the resultset.

        private object GetRowDate(IntPtr hRow, string name)
        {
            try {
                ADate val = new ADate();
                int rc = dapic_getRowDate(hRow, name, ref val);

                // An out-of-range native date throws inside the DateTime constructor and is
                // wrapped as an unexpected exception for this column.
                if (rc == 0) return new DateTime(val.year, val.month, val.day);
                else if (rc == 1) return DBNull.Value;
                throw new RALRETRAConnectorException(client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot get a date entry " + name + ".", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while getting a date entry " + name + ".", e);
            }
        }


        // Gets the TIME type of the column of the resultset.

        private object GetRowTime(IntPtr hRow, string name)
        {
            try {
                ATime val = new ATime();
                int rc = dapic_getRowTime(hRow, name, ref val);

                // As with GetTime, the value is placed on day 1 of month 1 of year 1, so a TIME
                // cell compares only by its time of day.
                if (rc == 0) return new DateTime(1, 1, 1, val.hour, val.minute, val.second);
                else if (rc == 1) return DBNull.Value;
                throw new RALRETRAConnectorException(client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot get a time entry " + name + ".", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while getting a time entry " + name + ".", e);
            }
        }


        // Gets the DATETIME type of the column of the resultset.

        private object GetRowDateTime(IntPtr hRow, string name)
        {
            try {
                ADateTime val = new ADateTime();
                int rc = dapic_getRowDateTime(hRow, name, ref val);

                // The date and time fields are combined into one DateTime without milliseconds.
                if (rc == 0) return new DateTime(val.adate.year, val.adate.month, val.adate.day,
                         val.atime.hour, val.atime.minute, val.atime.second);
                else if (rc == 1) return DBNull.Value;
                throw new RALRETRAConnectorException(client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot get an entry " + name + " of the DateTime type.", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while getting an entry " + name + " of the DateTime type.", e);
            }
        }


        // Gets the TIMESTAMP type of the column of the resultset.

        private object GetRowTimestamp(IntPtr hRow, string name)
        {
            try {
                ATimestamp val = new ATimestamp();
                int rc = dapic_getRowTimestamp(hRow, name, ref val);

                // Includes milliseconds. The int cast and the DateTime range check apply as in
                // GetTimestamp.
                if (rc == 0) return new DateTime(val.adate.year, val.adate.month, val.adate.day,
                         val.atime.hour, val.atime.minute, val.atime.second, (int)val.milisecs);
                else if (rc == 1) return DBNull.Value;
                throw new RALRETRAConnectorException(client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot get an entry " + name + "of the Timestamp type.", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while getting an entry " + name + "of the Timestamp type.", e);
            }
        }


        // Gets an output rowset of the Dapi.

        private DataTable GetOutRowset(string name)
        {
            try {
                // The table is named after the output parameter and its columns come from that
                // parameter's rowset definitions. A rowset with no rows still returns those
                // columns.
                DataTable dataTable = new DataTable(name);

                this.SetColumns(dataTable, outRowsetParamDefs[name]);

                // The same int-to-uint comparison as in GetResultset applies, so a count of zero
                // or less gives an empty table.
                int rowCount = dapic_getOutRowsetRowCount(hDapi, name);

                for (uint rowNumber = 1; rowNumber <= rowCount; rowNumber++) {
                    // Each output row is fetched as a parameter-set handle by rowset name and
                    // 1-based index. A zero handle stops the read.
                    IntPtr hOutPrms = dapic_getOutRowsetRow(hDapi, name, rowNumber);

                    if (hOutPrms == IntPtr.Zero) throw new RALRETRAConnectorException("Cannot read output rowset row."); 

                    DataRow row = dataTable.NewRow();

                    // Cells are read through the parameter-set getters, which return DBNull for
                    // missing values so the row can hold them.
                    foreach (KeyValuePair<string, DapiParamDef> d in outRowsetParamDefs[name]) {
                        switch (d.Value.Type) {
                        case DapiCParamType.BOOLEAN:
                            row[d.Value.Name] = GetParamsetBool(hOutPrms, d.Value.Name);
                            break;
                        case DapiCParamType.LONG:
                            row[d.Value.Name] = GetParamsetInteger(hOutPrms, d.Value.Name);
                            break;
                        case DapiCParamType.DOUBLE:
                            row[d.Value.Name] = GetParamsetDouble(hOutPrms, d.Value.Name);
                            break;
                        case DapiCParamType.STRING:
                            row[d.Value.Name] = GetParamsetString(hOutPrms, d.Value.Name);
                            break;
                        case DapiCParamType.BINARY:
                            row[d.Value.Name] = GetParamsetBytes(hOutPrms, d.Value.Name);
                            break;
                        case DapiCParamType.DATE:
                            row[d.Value.Name] = GetParamsetDate(hOutPrms, d.Value.Name);
                            break;
                        case DapiCParamType.TIME:
                            row[d.Value.Name] = GetParamsetTime(hOutPrms, d.Value.Name);
                            break;
                        case DapiCParamType.DATETIME:
                            row[d.Value.Name] = GetParamsetDateTime(hOutPrms, d.Value.Name);
                            break;
                        case DapiCParamType.TIMESTAMP:
                            row[d.Value.Name] = GetParamsetTimestamp(hOutPrms, d.Value.Name);
                            break;
                        default:
                            throw new RALRETRAConnectorException("Column " + d.Value.Name + " has an invalid type.");
                        }
                    }
                    dataTable.Rows.Add(row);
                    // Unlike the resultset path, the release result is checked here, and a failed
                    // release stops the read after the row has already been added to the table.
                    if (dapic_releaseParamset(ref hOutPrms) != 0) throw new RALRETRAConnectorException("Cannot release parameter set."); 
                }
                return dataTable;
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot get output parameter of the DataTable type.", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while getting output parameter of the DataTable type.", e);
            }
        }

        #endregion


        #region Get methods for parameter sets

        // Gets the bool type of a parameter in the Parameter Set.

        private object GetParamsetBool(IntPtr hPrms, string name)
        {
            try {
                int val = 0, rc = dapic_getParamsetBool(hPrms, name, ref val);

                // Any non-zero native value gives true. Return code 1 gives DBNull for use in a
                // DataRow cell.
                if (rc == 0) return val != 0;
                else if (rc == 1) return DBNull.Value;
                throw new RALRETRAConnectorException(client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot get a boolean entry " + name + ".", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while getting a boolean entry " + name + ".", e);
            }
        }


        // Gets the long type of a parameter in the Parameter Set.

        private object GetParamsetInteger(IntPtr hPrms, string name)
        {
            try {
                long val = 0;
                int rc = dapic_getParamsetInteger(hPrms, name, ref val);

                if (rc == 0) return val;
                else if (rc == 1) return DBNull.Value;
                throw new RALRETRAConnectorException(client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot get an integer entry " + name + ".", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while getting an integer entry " + name + ".", e);
            }
        }


        // Gets the double type of a parameter in the Parameter Set.

        private object GetParamsetDouble(IntPtr hPrms, string name)
        {
            try {
                double val = 0;
                int rc = dapic_getParamsetDouble(hPrms, name, ref val);

                if (rc == 0) return val;
                else if (rc == 1) return DBNull.Value;
                throw new RALRETRAConnectorException(client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot get a floating point entry " + name + ".", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while getting a floating point entry " + name + ".", e);
            }
        }


        // Gets the string type of a parameter in the Parameter Set.

        private object GetParamsetString(IntPtr hPrms, string name)
        {
            // Only a real byte array is decoded with the client's DataEncoding. DBNull is passed
            // through for empty cells.
            object value = GetParamsetBytes(hPrms, name);

            if (!(value == null || value == DBNull.Value)) value = client.DataEncoding.GetString((byte[])value);
            return value;
        }


        // Gets the bytes type of a parameter in the Parameter Set.

        private object GetParamsetBytes(IntPtr hPrms, string name)
        {
            IntPtr ptr = Marshal.AllocCoTaskMem(IntPtr.Size);

            try {
                // The slot receives a pointer to the cell bytes and size their length. The bytes
                // are copied before the slot is freed in finally.
                int size = 0, rc = dapic_getParamsetBytes(hPrms, name, ptr, ref size);

                if (rc == 0) {
                    byte[] buf = new byte[size];

                    Marshal.Copy(Marshal.ReadIntPtr(ptr), buf, 0, size);
                    return buf;
                } else if (rc == 1) return DBNull.Value;
                throw new RALRETRAConnectorException(client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot get a binary entry " + name + ".", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while getting a binary entry " + name + ".", e);
            } finally {
                Marshal.FreeCoTaskMem(ptr);
            }
        }


        // Gets the date type of a parameter in the Parameter Set.
        private object GetParamsetDate(IntPtr hPrms, string name)
        {
            try {
                ADate val = new ADate();
                int rc = dapic_getParamsetDate(hPrms, name, ref val);

                // The DateTime constructor checks the native date fields, and an invalid
                // combination throws and is wrapped as unexpected.
                if (rc == 0) return new DateTime(val.year, val.month, val.day);
                else if (rc == 1) return DBNull.Value;
                throw new RALRETRAConnectorException(client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot get a date entry " + name + ".", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while getting a date entry " + name + ".", e);
            }
        }


        // Gets the time type of a parameter in the Parameter Set.

        private object GetParamsetTime(IntPtr hPrms, string name)
        {
            try {
                ATime val = new ATime();
                int rc = dapic_getParamsetTime(hPrms, name, ref val);

                // The time is returned on day 1 of month 1 of year 1, consistent with the other
                // TIME getters.
                if (rc == 0) return new DateTime(1, 1, 1, val.hour, val.minute, val.second);
                else if (rc == 1) return DBNull.Value;
                throw new RALRETRAConnectorException(client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot get a time entry " + name + ".", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while getting a time entry " + name + ".", e);
            }
        }


        // Gets the datetime type of a parameter in the Parameter Set.

        private object GetParamsetDateTime(IntPtr hPrms, string name)
        {
            try {
                ADateTime val = new ADateTime();
                int rc = dapic_getParamsetDateTime(hPrms, name, ref val);

                // The date and time fields are combined without milliseconds, as in the other
                // DATETIME getters.
                if (rc == 0) return new DateTime(val.adate.year, val.adate.month, val.adate.day,
                         val.atime.hour, val.atime.minute, val.atime.second);
                else if (rc == 1) return DBNull.Value;
                throw new RALRETRAConnectorException(client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot get an entry " + name + " of the DateTime type.", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while getting an entry " + name + " of the DateTime type.", e);
            }
        }


        // Gets the timestamp type of a parameter in the Parameter Set.

        private object GetParamsetTimestamp(IntPtr hPrms, string name)
        {
            try {
                ATimestamp val = new ATimestamp();
                int rc = dapic_getParamsetTimestamp(hPrms, name, ref val);

                // milisecs must be 0 to 999 for the DateTime constructor. For example, 999 becomes
                // .999.
                if (rc == 0) return new DateTime(val.adate.year, val.adate.month, val.adate.day,
                         val.atime.hour, val.atime.minute, val.atime.second, (int)val.milisecs);
                else if (rc == 1) return DBNull.Value;
                throw new RALRETRAConnectorException(client.ErrorInfoString());
            } catch (RALRETRAConnectorException e) {
                throw new RALRETRAConnectorException("Cannot get an entry " + name + "of the Timestamp type.", e);
            } catch (Exception e) {
                throw new RALRETRAConnectorException("Unexpected exception while getting an entry " + name + "of the Timestamp type.", e);
            }
        }
        #endregion

        #endregion

        #endregion

        #endregion
    }
}
