using System;
using System.Runtime.InteropServices;
using Telsalin.Interop;

namespace Telsalin
{
    public partial class Localp
    {
        unsafe private void Regp()
        {
            lp = sdyalog->regp();
        }

        unsafe private Pocket* do_getarray(ELTYPES eltype, int rank, uint bnd)
        {
            return sdyalog->getarray((int)eltype, rank, bnd);
        }

        /// <summary>
        /// The index is a path: each entry steps into that element (ravel order) of the nested
        /// array in the current slot. Returns null where a pocket on the path is a null pointer.
        /// </summary>
        unsafe internal Pocket** get_pp(uint[] index)
        {
            Pocket** pp = (Pocket**)lp;
            foreach (uint i in index)
            {
                Pocket* p = *pp;
                if (p == null)
                {
                    return null;
                }
                check_nested_access(p, i);
                pp = (Pocket**)PocketConversions.Data(p) + i;
            }
            return pp;
        }

        /// <summary>
        /// Stores p in the slot and releases the pocket that the slot held.
        /// </summary>
        unsafe internal nint install(Pocket* p, uint[] index)
        {
            Pocket** pp = get_pp(index);
            Pocket* old = *pp;
            *pp = p;
            if (old != null && old != p)
            {
                sdyalog->release(old);
            }
            return (nint)p;
        }

        unsafe public void squeeze(uint[] index)
        {
            sdyalog->squeeze(get_pp(index));
        }

        /// <summary>
        /// Gives the array in the slot the shape els, keeping its element type and its data in
        /// ravel order up to the smaller bound; the rest stays zero.
        /// </summary>
        unsafe public void resizearray(uint[] els, uint[] index)
        {
            Pocket* old = *get_pp(index);
            ELTYPES t = (ELTYPES)((old->toct >> 8) & 15);
            byte* to = (byte*)mkarray(t, els, index);
            uint n = Math.Min(fast_bndcalc(old), fast_bndcalc(*get_pp(index)));
            int size = PocketConversions.CellSize(t);
            Buffer.MemoryCopy(PocketConversions.Data(old), to, n * size, n * size);
            for (uint i = 0; t == ELTYPES.APLPNTR && i < n; ++i)
            {
                Pocket* e = ((Pocket**)to)[i];
                if (e != null)
                {
                    e->@lock++;
                }
            }
            sdyalog->release(old);
        }

        unsafe public nint int32topock(int i, uint[] index)
        {
            get_pp(index);
            Pocket* p = do_getarray(ELTYPES.APLLONG, 0, 1);
            *(int*)(((nint)p) + 12) = i;
            return install(p, index);
        }

        unsafe public int pocktoint32(uint[] index)
        {
            return (int)PocketConversions.PockToType(sdyalog, *get_pp(index), -1, typeof(int));
        }

        public int pocktoint32(int[] index)
        {
            return pocktoint32(new_shape(index));
        }

        public Int16 pocktoint16(uint[] index)
        {
            return (Int16)range_check(pocktoint32(index), Int16.MinValue, Int16.MaxValue);
        }

        public sbyte pocktoint8(uint[] index)
        {
            return (sbyte)range_check(pocktoint32(index), sbyte.MinValue, sbyte.MaxValue);
        }

        public byte pocktobyte(uint[] index)
        {
            return (byte)range_check(pocktoint32(index), byte.MinValue, byte.MaxValue);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool pocktobool(uint[] index)
        {
            return range_check(pocktoint32(index), 0, 1) == 1;
        }
    }
}
