using System.Runtime.InteropServices;

namespace Evvivo.Nr600Importer
{
    /// <summary>
    /// Two 32-bit halves of a file time, low half first; the full value is HIDWORD * 2^32 +
    /// LODWORD.
    /// </summary>
    public struct CFileTimeEx
    {
        /// <summary>
        /// The lodword
        /// </summary>
        [MarshalAs(UnmanagedType.I4)]
        public uint LODWORD;
        /// <summary>
        /// The hidword
        /// </summary>
        [MarshalAs(UnmanagedType.I4)]
        public uint HIDWORD;
    }
}
