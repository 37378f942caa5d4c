using System.Runtime.InteropServices;

namespace Telsalin.Interop
{
    /// <summary>
    /// A pocket as the interpreter lays it out: a 12-byte header (val, lock, toct), then one 4-byte
    /// cell per dimension, then the data. A Pocket* that points at a dimension cell reads it as val.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct Pocket
    {
        [FieldOffset(0)] public int val;
        [FieldOffset(4)] public int @lock;
        [FieldOffset(8)] public int toct;
        [FieldOffset(12)] public int dims0;
    }

    /// <summary>
    /// A local pointer registered with the interpreter; its first field is the slot that holds the
    /// pocket.
    /// </summary>
    public unsafe struct LOCALP
    {
        public Pocket* pocket;
    }

    /// <summary>
    /// Element types, bits 8-11 of toct. Cells are 4, 8, 2 and pointer-size bytes.
    /// </summary>
    public enum ELTYPES
    {
        UNINIT = 0,
        APLLONG = 1,
        APLDOUB = 2,
        APLCHAR = 3,
        APLPNTR = 4
    }

    /// <summary>
    /// Pocket types, bits 0-3 of toct. UNINITTYPE stands for a null pointer.
    /// </summary>
    public enum POCKTYPES
    {
        UNINITTYPE = -1,
        POC4SIMP = 1,
        POC4NEST = 7
    }
}
