/*
 * Managed mirrors of dapic's native structures for marshalling. Dates and times are three shorts
 * each, and the date-time and timestamp structures embed them by value. The two linked-list node
 * classes carry their links as raw pointers.
 */
namespace RALRETRA.Connector.Net
{
    using System;
    using System.Runtime.InteropServices;

    // Native structures of dapic, laid out field by field as the native side declares them.

    [StructLayout(LayoutKind.Sequential)]
    internal struct ADate
    {
        public short year, month, day;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct ATime
    {
        public short hour, minute, second;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct ADateTime
    {
        public ADate adate;
        public ATime atime;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct ATimestamp
    {
        public ADate adate;
        public ATime atime;
        /// <summary>
        /// The only field of the timestamp beyond its embedded date and time, an unsigned 32-bit
        /// count.
        /// </summary>
        public uint milisecs;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal class AExtraInfo
    {
        [MarshalAs(UnmanagedType.LPStr)] public string path;
        public int encrypted;
        public IntPtr next;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal class AParamDef
    {
        [MarshalAs(UnmanagedType.LPStr)] public string name;
        public int type;
        public int encrypted;
        public IntPtr extraInfo;
        public IntPtr next;
    }
}
