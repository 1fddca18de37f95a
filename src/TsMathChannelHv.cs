/*
 * Describes one math-channel record as ten sequential 32-bit integers: a reserved slot, the X and
 * Y target channels, then seven reserved slots. This is the same 1 + 2 + 7 pattern that
 * Nr600UnitHv04.LoadMeasUnitSpecific skips and reads for each record.
 */
using System;
using System.Runtime.InteropServices;

namespace Evvivo.Nr600Importer
{
    /// <summary>
    /// Sequential layout keeps the declared field order when marshaling. SizeConst 4 fixes
    /// Preserve5 at 16 bytes, so the whole struct marshals to 40 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct TsMathChannelHv
    {
        /// <summary> 予約（サイズ1）。</summary>
        [MarshalAs(UnmanagedType.I4)]
        public Int32 Preserve1;
        /// <summary> X側の信号名。 </summary>
        [MarshalAs(UnmanagedType.I4)]
        public Int32 TargetChannelX;
        /// <summary> Y側の信号名。 </summary>
        [MarshalAs(UnmanagedType.I4)]
        public Int32 TargetChannelY;
        /// <summary> 予約（サイズ1）。</summary>
        [MarshalAs(UnmanagedType.I4)]
        public Int32 Preserve2;
        /// <summary> 予約（サイズ1）。</summary>
        [MarshalAs(UnmanagedType.I4)]
        public Int32 Preserve3;
        /// <summary> 予約（サイズ1）。</summary>
        [MarshalAs(UnmanagedType.I4)]
        public Int32 Preserve4;
        /// <summary> 予約（サイズ4）。</summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Int32[] Preserve5;
    }
}
