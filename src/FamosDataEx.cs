using System.Runtime.InteropServices;
namespace Evvivo.Nr600Importer
{
    /// <summary>
    /// Sequential layout with fixed 256-character inline strings, so the marshalled size never
    /// depends on string length. With CharSet.Auto, ByValTStr characters are Unicode on Windows,
    /// making each string field 512 bytes; a string longer than 255 characters is truncated to
    /// leave room for the terminator. Field order and sizes must match the native side exactly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct FamosDataEx
    {
        /// <summary>
        /// The channel identifier
        /// </summary>
        [MarshalAs(UnmanagedType.I4)]
        public int ChannelID;
        /// <summary>
        /// The channel enabled flag
        /// </summary>
        [MarshalAs(UnmanagedType.I4)]
        public int ChannelEnabled;
        /// <summary>
        /// The channel name
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string ChannelName;
        /// <summary>
        /// The comment
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Comment;
        /// <summary>
        /// Name of the file
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string FileName;
        /// <summary>
        /// The unit x
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string UnitX;
        /// <summary>
        /// The unit y
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string UnitY;
        /// <summary>
        /// The delta x
        /// </summary>
        [MarshalAs(UnmanagedType.R8)]
        public double DeltaX;
        /// <summary>
        /// The slope y
        /// </summary>
        [MarshalAs(UnmanagedType.R8)]
        public double SlopeY;
        /// <summary>
        /// The offset x
        /// </summary>
        [MarshalAs(UnmanagedType.R8)]
        public double OffsetX;
        /// <summary>
        /// The offset y
        /// </summary>
        [MarshalAs(UnmanagedType.R8)]
        public double OffsetY;
        /// <summary>
        /// The trigger time
        /// </summary>
        [MarshalAs(UnmanagedType.R8)]
        public double TriggerTime;
        /// <summary>
        /// The sampling count
        /// </summary>
        [MarshalAs(UnmanagedType.I4)]
        public int SamplingCount;
    };
}
