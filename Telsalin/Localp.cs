/*
 * Gives managed code access to interpreter pockets reached through lp, whose first word holds the
 * top-level Pocket pointer: their pocket type, element type, rank, shape and element count, plus
 * conversions to and from .NET values. Most public methods come as int, uint, int[] and uint[]
 * index overloads that end in a uint[] version; int[] indices go through new_shape, which rejects
 * negatives, while single ints are cast straight to uint. Headers are decoded from toct bit fields
 * (bits 0-3 pocket type, 4-7 rank, 8-11 element type), with 4-byte dimensions following. Writers
 * fetch the target slot with get_pp, build a pocket through do_getarray or PocketConversions using
 * the sdyalog table, then install it; the pointer-taking constructors, Dup and prototype raise the
 * lock counter of an existing pocket after installing it.
 */
using System;
using System.Windows;
using System.Runtime.InteropServices;
using Telsalin.Interop;

namespace Telsalin
{
    public partial class Localp
    {
        /// <summary>
        /// Read as a Pocket** by the p property and get_pp(): its first pointer-sized word is the
        /// slot holding the top-level pocket.
        /// </summary>
        unsafe private LOCALP* lp;
        /// <summary>
        /// Interface table copied from another Localp or from the provider in the constructors, and
        /// passed to PocketConversions for every conversion.
        /// </summary>
        unsafe private sTelsalinInterfaces* sdyalog;

        /// <summary>
        /// Element count as the product of the dimensions; rank comes from bits 4-7 of toct, so it
        /// is 0..15 and rank 0 yields 1. Example: dims 3 and 4 give 1*3*4 = 12, and any zero
        /// dimension gives 0.
        /// </summary>
        unsafe internal static uint fast_bndcalc(Pocket* p)
        {
            uint i = 1;
            uint d = ((uint)(p->toct)) >> 4 & 15;

            if (d > 0)
            {
                // Dimensions are 4-byte ints starting at dims0; the pointer is moved by exactly 4
                // bytes through nint, not by Pocket* arithmetic, which would step by
                // sizeof(Pocket).
                Pocket* pi = (Pocket*)&(p->dims0);
                for (uint n = d; n > 0; n--)
                {
                    i *= (uint)(pi->val);
                    pi = (Pocket*)(((nint)pi) + 4);
                }
            }
            return i;
        }

        /// <summary>
        /// Throws AccessException unless the type bits (0-3) say POC4NEST and index is below the
        /// element count; for a nested vector of 5, index 4 passes and 5 throws.
        /// </summary>
        unsafe private static void check_nested_access(Pocket* p, uint index)
        {
            if ((p->toct & 15) != (int)POCKTYPES.POC4NEST)
            {
                throw new AccessException();
            }

            if (index >= fast_bndcalc(p))
            {
                throw new AccessException();
            }
        }

        private static int[] _null_i_index = null;

        /// <summary>
        /// Creates the zero-length int index once and hands the same instance to every later
        /// caller.
        /// </summary>
        private static int[] null_i_index()
        {
            if (null == _null_i_index)
            {
                _null_i_index = new int[0];
            }
            return _null_i_index;
        }
        
        private static uint[] _null_index = null;

        /// <summary>
        /// Zero-length uint index that the parameterless overloads pass down in place of an element
        /// index.
        /// </summary>
        private static uint[] null_index()
        {
            if (null == _null_index)
            {
                _null_index = new uint[0];
            }
            return _null_index;
        }

        /// <summary>
        /// Goes through new_shape, so negative entries throw ShapeException.
        /// </summary>
        private static uint[] new_index(int[] i)
        {
            return new_shape(i);
        }

        private static uint[] new_index(uint i)
        {
            return new uint[1] { i };
        }

        /// <summary>
        /// Casts without a sign check, unlike the int[] overload: -1 becomes 4294967295.
        /// </summary>
        private static uint[] new_index(int i)
        {
            return new uint[1] { (uint)i };
        }

        /// <summary>
        /// Converts each entry to uint, throwing ShapeException at the first negative one; an empty
        /// array gives an empty result. Example: {2,3} becomes {2u,3u}, while {2,-1} throws.
        /// </summary>
        private static uint[] new_shape(int[] i)
        {
            int l = i.Length;
            uint[] idx = new uint[l];
            for (int c = 0; c < l; ++c)
            {
                int v = i[c];
                if (v < 0) { throw new ShapeException(); }
                idx[c] = (uint)v;
            }
            return idx;
        }

        private static uint[] new_shape(uint i)
        {
            return new uint[1] { i };
        }

        private static uint[] new_shape(int i)
        {
            return new uint[1] { (uint)i };
        }

        /// <summary>
        /// Reads or replaces the top-level Pocket pointer in the first word of lp; setting it swaps
        /// the pointer only and leaves every lock counter unchanged.
        /// </summary>
        unsafe internal nint p
        {
            get { return (nint)(*(Pocket**)lp); }
            set { *(Pocket**)lp = (Pocket*)value; }
        }

        /// <summary>
        /// Returns lp itself as the top-level slot address, so writing through the result replaces
        /// the top-level pocket.
        /// </summary>
        unsafe internal Pocket** get_pp()
        {
            return (Pocket**)lp;
        }

        unsafe internal Pocket** get_pp(uint index)
        {
            return get_pp(new uint[1] { index });
        }

        unsafe internal nint install(Pocket* p)
        {
            return install(p, null_index());
        }

        unsafe internal nint install(Pocket* p, uint index)
        {
            return install(p, new uint[1] { index });
        }

        /// <summary>
        /// Shares t's interface table and runs Regp; unlike the next constructor it installs no
        /// pocket.
        /// </summary>
        unsafe public Localp(Localp t)
        {
            sdyalog = t.sdyalog;
            Regp();
        }

        /// <summary>
        /// Runs Regp before install, then raises the installed pocket's lock counter when it is
        /// non-null, the same step Dup and prototype take after installing an existing pocket.
        /// </summary>
        unsafe internal Localp(Localp t, nint p)
        {
            sdyalog = t.sdyalog;
            Regp();
            Pocket* pp = (Pocket*)p;
            install(pp, null_index());
            if (pp != null)
            {
                pp->@lock++;
            }
        }

        /// <summary>
        /// Chaining to the provider constructor means sdyalog is set and Regp has run before
        /// install is called.
        /// </summary>
        unsafe internal Localp(ISTelsalinProvider ws, nint p): this(ws) {
            Pocket* pp = (Pocket*)p;
            install(pp, null_index());
            if (pp != null)
            {
                pp->@lock++;
            }
        }

        /// <summary>
        /// A TelsalinWorkspace provider returns the table pointer it was constructed with.
        /// </summary>
        unsafe internal Localp(ISTelsalinProvider ws)
        {
            sdyalog = ws.get_sdyalog();
            Regp();
        }

        public int[] shape()
        {
            return shape(null_i_index());
        }

        /// <summary>
        /// Wrapping index in an int array sends it through new_shape, so a negative index throws
        /// ShapeException instead of being cast.
        /// </summary>
        public int[] shape(int index)
        {
            return shape(new int[1] { index });
        }

        public uint[] shape(uint index)
        {
            return shape(new uint[1] { index });
        }

        /// <summary>
        /// Copies the rank and each 4-byte dimension into a new array; a rank-0 pocket gives an
        /// empty array. The pocket is dereferenced without the null test that eltype and type make,
        /// so the slot must hold a pocket.
        /// </summary>
        unsafe public int[] shape(int[] index)
        {
            Pocket* p = *get_pp(new_shape(index));
            uint c  = ((uint)p->toct)>>4 &15;
            int[] ret = new int[c];
            
            if (c > 0)
            {
                Pocket* pi = (Pocket*)&(p->dims0);
                
                for (int i = 0; i < c; ++i, pi = (Pocket*)(((nint)pi) + 4))
                {
                    ret[i] = pi->val;
                }
            }
            return ret;
        }

        /// <summary>
        /// Same walk as the int[] version, with each dimension cast from int to uint.
        /// </summary>
        unsafe public uint[] shape(uint[] index)
        {
            Pocket* p = *get_pp(index);
            uint c  = ((uint)p->toct)>>4 &15;
            uint[] ret = new uint[c];
            
            if (c > 0)
            {
                Pocket* pi = (Pocket*)&(p->dims0);
                
                for (int i = 0; i < c; ++i, pi = (Pocket*)(((nint)pi) + 4))
                {
                    ret[i] = (uint)(pi->val);
                }
            }
            return ret;
        }

        /// <summary>
        /// Top-level shape as uint, the counterpart of bbound.
        /// </summary>
        public uint[] bshape()
        {
            return shape(null_index());
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool isnull()
        {
            return isnull(null_index());
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool isnull(int index)
        {
            return isnull(new uint[1] {(uint)index});
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool isnull(uint index)
        {
            return isnull(new uint[1] { index });
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool isnull(int[] index)
        {
            return isnull(new_shape(index));
        }

        /// <summary>
        /// True when the slot pointer is null, the pocket pointer is null, or the low 16 bits of
        /// toct (type, rank, element type and the next four bits) equal NULLPOCKET; only a present
        /// pocket of another kind gives false.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        unsafe public bool isnull(uint[] index)
        {
            Pocket** pp = get_pp(index);
            if (pp != null)
            {
                Pocket* p = *pp;
                if (p != null)
                {
                    if ((p->toct & 0xFFFF) != PocketConversions.NULLPOCKET)
                    {
                        return false;
                    }
                }
            } 
            return true;
        }

        /// <summary>
        /// Every squeeze overload ends in squeeze(uint[]); single ints are cast to uint and int[]
        /// indices pass through new_shape.
        /// </summary>
        public void squeeze()
        {
            squeeze(null_index());
        }

        public void squeeze(int index)
        {
            squeeze(new uint[1] {(uint)index});
        }

        public void squeeze(uint index)
        {
            squeeze(new uint[1] {index});
        }

        public void squeeze(int[] index)
        {
            squeeze(new_shape(index));
        }

        /// <summary>
        /// Element type is bits 8-11 of toct; an empty slot maps to ELTYPES.UNINIT instead of being
        /// read. Example: toct 0x0312 gives element type 3, rank 1 and pocket type 2.
        /// </summary>
        unsafe public Telsalin.Interop.ELTYPES eltype()
        {
            Pocket* p = *get_pp(null_index());
            //first get pocket type
            return  (0 == (nint)p) ? ELTYPES.UNINIT : (Telsalin.Interop.ELTYPES)((p->toct>>8) & 15);
        }

        unsafe public Telsalin.Interop.ELTYPES eltype(int index)
        {
            Pocket* p = *get_pp(new uint[1] {(uint)index});
            //first get pocket type
            return  (0 == (nint)p) ? ELTYPES.UNINIT : (Telsalin.Interop.ELTYPES)((p->toct>>8) & 15);
        }

        unsafe public Telsalin.Interop.ELTYPES eltype(uint index)
        {
            Pocket* p = *get_pp(new uint[1] {index});
            //first get pocket type
            return  (0 == (nint)p) ? ELTYPES.UNINIT : (Telsalin.Interop.ELTYPES)((p->toct>>8) & 15);
        }

        unsafe public Telsalin.Interop.ELTYPES eltype(int[] index)
        {
            Pocket* p = *get_pp(new_shape(index));
            //first get pocket type
            return  (0 == (nint)p) ? ELTYPES.UNINIT : (Telsalin.Interop.ELTYPES)((p->toct>>8) & 15);
        }

        unsafe public Telsalin.Interop.ELTYPES eltype(uint[] index)
        {
            Pocket* p = *get_pp(index);
            //first get pocket type
            return  (0 == (nint)p) ? ELTYPES.UNINIT : (Telsalin.Interop.ELTYPES)((p->toct>>8) & 15);
        }

        /// <summary>
        /// Pocket type is the low four bits of toct, and a null pocket gives POCKTYPES.UNINITTYPE;
        /// the overloads below differ only in how they build the index.
        /// </summary>
        unsafe public Telsalin.Interop.POCKTYPES type()
        {
            Pocket* p = *get_pp(null_index());
            //first get pocket type
            return  (0 == (nint)p) ? POCKTYPES.UNINITTYPE : (Telsalin.Interop.POCKTYPES)((p->toct)&15);
        }

        unsafe public Telsalin.Interop.POCKTYPES type(int index)
        {
            Pocket* p = *get_pp(new uint[1] {(uint)index});
            //first get pocket type
            return  (0 == (nint)p) ? POCKTYPES.UNINITTYPE : (Telsalin.Interop.POCKTYPES)((p->toct)&15);
        }

        unsafe public Telsalin.Interop.POCKTYPES type(uint index)
        {
            Pocket* p = *get_pp(new uint[1] {index});
            //first get pocket type
            return  (0 == (nint)p) ? POCKTYPES.UNINITTYPE : (Telsalin.Interop.POCKTYPES)((p->toct)&15);
        }

        unsafe public Telsalin.Interop.POCKTYPES type(int[] index)
        {
            Pocket* p = *get_pp(new_shape(index));
            //first get pocket type
            return  (0 == (nint)p) ? POCKTYPES.UNINITTYPE : (Telsalin.Interop.POCKTYPES)((p->toct)&15);
        }

        unsafe public Telsalin.Interop.POCKTYPES type(uint[] index)
        {
            Pocket* p = *get_pp(index);
            //first get pocket type
            return  (0 == (nint)p) ? POCKTYPES.UNINITTYPE : (Telsalin.Interop.POCKTYPES)((p->toct)&15);
        }

        /// <summary>
        /// fast_bndcalc reads the pocket directly, so the slot must not be empty; the int overloads
        /// cast the uint count to int.
        /// </summary>
        unsafe public int bound()
        {
            return (int)fast_bndcalc(*get_pp(null_index()));
        }

        unsafe public int bound(int index)
        {
            return (int)fast_bndcalc(*get_pp(new uint[1] {(uint)index}));
        }

        unsafe public uint bound(uint index)
        {
            return fast_bndcalc(*get_pp(new uint[1] {index}));
        }

        unsafe public int bound(int[] index)
        {
            return (int)fast_bndcalc(*get_pp(new_shape(index)));
        }

        unsafe public uint bound(uint[] index)
        {
            return fast_bndcalc(*get_pp(index));
        }

        /// <summary>
        /// uint counterpart of bound(), returning the count uncast.
        /// </summary>
        unsafe public uint bbound()
        {
            return fast_bndcalc(*get_pp(null_index()));
        }

        /// <summary>
        /// These overloads turn a single bound into a one-element shape and a missing index into
        /// the empty index before calling the uint[]/uint[] version.
        /// </summary>
        public nint mkarray(Telsalin.Interop.ELTYPES eltype, int bound)
        {
            return mkarray(eltype, new uint[1] { (uint)bound}, null_index());
        }

        public nint mkarray(Telsalin.Interop.ELTYPES eltype, uint bound)
        {
            return mkarray(eltype, new uint[1] { bound}, null_index());
        }

        public nint mkarray(Telsalin.Interop.ELTYPES eltype, int bound, int index)
        {
            return mkarray(eltype, new uint[1] { (uint)bound }, new uint[1] { (uint)index});
        }

        public nint mkarray(Telsalin.Interop.ELTYPES eltype, uint bound, uint index)
        {
            return mkarray(eltype, new uint[1] { bound }, new uint[1] { index});
        }

        public nint mkarray(Telsalin.Interop.ELTYPES eltype, int bound, int[] index)
        {
            return mkarray(eltype, new uint[1] { (uint)bound }, new_shape(index));
        }

        public nint mkarray(Telsalin.Interop.ELTYPES eltype, uint bound, uint[] index)
        {
            return mkarray(eltype, new uint[1] { bound }, index);
        }

        public nint mkarray(Telsalin.Interop.ELTYPES eltype, int[] shape)
        {
            return mkarray(eltype, new_shape(shape), null_index());
        }

        public nint mkarray(Telsalin.Interop.ELTYPES eltype, uint[] shape)
        {
            return mkarray(eltype, shape, null_index());
        }

        public nint mkarray(Telsalin.Interop.ELTYPES eltype, int[] shape, int index)
        {
            return mkarray(eltype, new_shape(shape), new uint[1] { (uint)index });
        }

        public nint mkarray(Telsalin.Interop.ELTYPES eltype, uint[] shape, uint index)
        {
            return mkarray(eltype, shape, new uint[1] { index });
        }

        public nint mkarray(Telsalin.Interop.ELTYPES eltype, int[] shape, int[] index)
        {
            return mkarray(eltype, new_shape(shape), new_shape(index));
        }

        /// <summary>
        /// Allocates a pocket of element type eltype with the given shape, stores it in the slot at
        /// index, writes its dimensions and returns the address of its first data element; an empty
        /// shape gives rank 0 and one element.
        /// </summary>
        unsafe public nint mkarray(Telsalin.Interop.ELTYPES eltype, uint[] shape, uint[] index)
        {
            int c, l = shape.Length, i;
            uint bnd = 1;
            Pocket** pp;
            Pocket* tmp;
            Pocket* ps;

            // Rank lives in four toct bits, so more than 15 dimensions throw ShapeException.
            if (l > 15)
            {
                throw new ShapeException();
            }
            // Multiplies in 64 bits and throws as soon as the running count needs more than 32:
            // {65536, 65536} reaches 2^32, hi is 1 and it throws, while {1000, 1000} leaves bnd at
            // 1000000.
            for (c = 0; c < l; ++c)
            {
                ulong v = (ulong)shape[c] * bnd;
                uint hi = (uint)(v>>32);
                bnd = (uint)v;
                if (hi != 0)
                {
                    throw new ShapeException();
                }
            }
            // This first get_pp result is dropped, so any exception it raises comes before
            // do_getarray allocates; the slot address used for the store is fetched again after
            // the allocation.
            get_pp(index);
            tmp = do_getarray(eltype, l, bnd);
            pp = get_pp(index);
            *(pp) = tmp;
            // Dimensions are written as 4-byte ints from dims0, in the layout fast_bndcalc reads
            // back.
            ps = (Pocket*)&(tmp->dims0);

            for (i = 0; i < l; ++i)
            {
                ps->val = (int)shape[i];
                ps = (Pocket*)(((nint)ps) + 4);
            }

            // Data begins after a 12-byte header plus 4 bytes per dimension, with the rank read
            // back from the new pocket's toct: rank 2 gives tmp + 12 + 8 = tmp + 20.
            tmp = (Pocket*)((((tmp->toct >> 4 & 15) * 4) + (nint)tmp) + 12);

            return (nint)tmp;
        }

        /// <summary>
        /// Negative counts or index entries throw ShapeException in new_shape before
        /// resizearray(uint[], uint[]) runs.
        /// </summary>
        unsafe public void resizearray(int[] els, int[] index)
        {
            resizearray(new_shape(els), new_shape(index));
        }

        /// <summary>
        /// Vector resizes pass a one-element shape; int counts are cast to uint with no sign check.
        /// </summary>
        unsafe public void resizevector(int els)
        {
            resizearray(new uint[1] {(uint)els}, null_index());
        }
        unsafe public void resizevector(uint els)
        {
            resizearray(new uint[1] { els }, null_index());
        }
        unsafe public void resizevector(int els, int index)
        {
            resizearray(new uint[1] { (uint)els }, new uint[1] { (uint)index });
        }
        unsafe public void resizevector(uint els, uint index)
        {
            resizearray(new uint[1] { els }, new uint[1] { index });
        }
        unsafe public void resizevector(int els, int[] index)
        {
            resizearray(new uint[1] { (uint)els }, new_shape(index));
        }
        unsafe public void resizevector(uint els, uint[] index)
        {
            resizearray(new uint[1] { els }, index);
        }

        /// <summary>
        /// Matrix resizes end in resizearray with the two-element shape {rows, cols}.
        /// </summary>
        unsafe public void resizematrix(int rows, int cols)
        {
            resizematrix((uint)rows, (uint)cols, null_index());
        }
        unsafe public void resizematrix(uint rows, uint cols)
        {
            resizematrix(rows, cols, null_index());
        }
        unsafe public void resizematrix(int rows, int cols, int index)
        {
            resizematrix((uint)rows, (uint)cols, new uint[1] { (uint)index});
        }
        unsafe public void resizematrix(uint rows, uint cols, uint index)
        {
            resizematrix(rows, cols, new uint[1] { index });
        }
        unsafe public void resizematrix(int rows, int cols, int[] index)
        {
            resizematrix((uint)rows, (uint)cols, new_shape(index));
        }
        unsafe public void resizematrix(uint rows, uint cols, uint[] index)
        {
            resizearray(new uint[2] { rows, cols }, index);
        }

        unsafe public String pocktostring()
        {
            return PocketConversions.PockToString( *(get_pp(null_index())));
        }
        unsafe public String pocktostring(int index)
        {
            return PocketConversions.PockToString( *(get_pp(new uint[1] {(uint)index})));
        }
        unsafe public String pocktostring(uint index)
        {
            return PocketConversions.PockToString( *(get_pp(new uint[1] {index})));
        }
        unsafe public String pocktostring(int[] index)
        {
            return PocketConversions.PockToString( *(get_pp(new_shape(index))));
        }
        unsafe public String pocktostring(uint[] index)
        {
            return PocketConversions.PockToString( *(get_pp(index)));
        }

        /// <summary>
        /// Returns val when min &lt;= val &lt;= max, both ends included, and throws
        /// OverflowException otherwise; range_check(5, 0, 5) returns 5.
        /// </summary>
        static public int range_check(int val, int min, int max) {
            if (val>=min && val<=max) {
                return val;
            } else {
                throw new System.OverflowException();
            }
        }

        /// <summary>
        /// The pocktoint16, pocktobyte and pocktobool overloads here only build a uint index and
        /// forward to their uint[] versions.
        /// </summary>
        public Int16 pocktoint16() {
            return pocktoint16(null_index());
        }
        public Int16 pocktoint16(int index) {
            return pocktoint16(new uint[1] {(uint)index});
        }
        public Int16 pocktoint16(uint index) {
            return pocktoint16(new uint[1] {index});
        }

        public sbyte pocktoint8() {
            return pocktoint8(null_index());
        }
        public sbyte pocktoint8(int index) {
            return pocktoint8(new uint[1] {(uint)index});
        }
        public sbyte pocktoint8(uint index) {
            return pocktoint8(new uint[1] {index});
        }
        /// <summary>
        /// Adding 128 maps -128..127 onto 0..255 and the uint cast turns anything lower into a
        /// large value, so one comparison checks both ends. Example: -129 becomes -1, then
        /// 4294967295, and throws; 127 becomes 255 and passes.
        /// </summary>
        public sbyte pocktoint8(int[] index) {
            int val = pocktoint32(index);
            if ((uint)(val+128)<=255) {
                return (sbyte) val;
            } else {
                throw new System.OverflowException();
            }
        }

        public byte pocktobyte() {
            return pocktobyte(null_index());
        }
        public byte pocktobyte(int index) {
            return pocktobyte(new uint[1] {(uint)index});
        }
        public byte pocktobyte(uint index) {
            return pocktobyte(new uint[1] {index});
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool pocktobool() {
            return pocktobool(null_index());
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public bool pocktobool(int index) {
            return pocktobool(new uint[1] {(uint)index});
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public bool pocktobool(uint index) {
            return pocktobool(new uint[1] {index});
        }

        public object pocktoobj() {
            return pocktoobj((System.Type)null);
        }
        public object pocktoobj(int index) {
            return pocktoobj((uint)index, (System.Type)null);
        }
        public object pocktoobj(uint index) {
            return pocktoobj(index, (System.Type)null);
        }
        public object pocktoobj(int[] index) {
            return pocktoobj(index, (System.Type)null);
        }
        /// <summary>
        /// Every pocktoobj route ends in PockToType with the interface table, the addressed pocket,
        /// -1 and the requested type, or null when none is given.
        /// </summary>
        unsafe public object pocktoobj(uint[] index) {
            return PocketConversions.PockToType(sdyalog, *get_pp(index), -1, null);
        }
        unsafe public object pocktoobj(System.Type t) {
            return PocketConversions.PockToType(sdyalog, *get_pp(null_index()), -1, t);
        }
        unsafe public object pocktoobj(int index, System.Type t) {
            return PocketConversions.PockToType(sdyalog, *get_pp(new uint[1] {(uint)index}), -1, t);
        }
        unsafe public object pocktoobj(uint index, System.Type t) {
            return PocketConversions.PockToType(sdyalog, *get_pp(new uint[1] {index}), -1, t);
        }
        unsafe public object pocktoobj(int[] index, System.Type t) {
            return PocketConversions.PockToType(sdyalog, *get_pp(new_shape(index)), -1, t);
        }
        unsafe public object pocktoobj(uint[] index, System.Type t) {
            return PocketConversions.PockToType(sdyalog, *get_pp(index), -1, t);
        }

        unsafe public nint objtopock(object obj) {
            return objtopock(obj, null_index());
        }
        unsafe public nint objtopock(object obj, int index) {
            return objtopock(obj, new uint[1] {(uint)index});
        }
        unsafe public nint objtopock(object obj, uint index) {
            return objtopock(obj, new uint[1] {index});
        }
        unsafe public nint objtopock(object obj, int[] index) {
            return objtopock(obj, new_shape(index));
        }
        /// <summary>
        /// get_pp runs before the conversion and its result is dropped, so any exception it raises
        /// comes before ObjectToPock builds a pocket; install then places the new pocket and its
        /// result is returned.
        /// </summary>
        unsafe public nint objtopock(object obj, uint[] index) {
            get_pp(index);
            Pocket* p = PocketConversions.ObjectToPock(sdyalog, obj);
            return install(p, index);
        }

        unsafe public nint stringtopock(String s) {
            return stringtopock(s, null_index());
        }
        unsafe public nint stringtopock(String s, int index) {
            return stringtopock(s, new uint[1] {(uint)index});
        }
        unsafe public nint stringtopock(String s, uint index) {
            return stringtopock(s, new uint[1] {index});
        }
        unsafe public nint stringtopock(String s, int[] index) {
            return stringtopock(s, new_shape(index));
        }
        /// <summary>
        /// Same order as objtopock: fetch the slot, convert with StringToPock, then install.
        /// </summary>
        unsafe public nint stringtopock(String s, uint[] index) {
            get_pp(index);
            Pocket* p = PocketConversions.StringToPock(sdyalog, s);
            return install(p, index);
        }

        unsafe public nint doubletopock(double i) {
            return doubletopock(i, null_index());
        }
        unsafe public nint doubletopock(double i, int index) {
            return doubletopock(i, new uint[1] {(uint)index});
        }
        unsafe public nint doubletopock(double i, uint index) {
            return doubletopock(i, new uint[1] {index});
        }
        unsafe public nint doubletopock(double i, int[] index) {
            return doubletopock(i, new_shape(index));
        }
        /// <summary>
        /// Builds a rank-0 APLDOUB pocket with one element and writes the double at offset 12, the
        /// data start given by mkarray's formula with no dimensions (12 + 4 * 0).
        /// </summary>
        unsafe public nint doubletopock(double i, uint[] index) {
            get_pp(index);
            Pocket* dbl = do_getarray(ELTYPES.APLDOUB, 0, 1);
            *(double*)(((nint)dbl)+12) = i;
            return install(dbl, index);
        }

        public nint int32topock(int i) {
            return int32topock(i, null_index());
        }
        public nint int32topock(int i, int index) {
            return int32topock(i, new uint[1] { (uint)index } );
        }
        public nint int32topock(int i, uint index) {
            return int32topock(i, new uint[1] {index});
        }
        public nint int32topock(int i, int[] index) {
            return int32topock(i, new_shape(index));
        }

        /// <summary>
        /// Int16 widens to int, so 16-bit values are stored through int32topock; the int8topock and
        /// booltopock overloads take the same path.
        /// </summary>
        public nint int16topock(Int16 i) {
            return int32topock(i, null_index());
        }
        public nint int16topock(Int16 i, int index) {
            return int32topock(i, new uint[1] {(uint)index});
        }
        public nint int16topock(Int16 i, uint index) {
            return int32topock(i, new uint[1] {index});
        }
        public nint int16topock(Int16 i, int[] index) {
            return int32topock(i, new_shape(index));
        }
        public nint int16topock(Int16 i, uint[] index) {
            return int32topock(i, index);
        }

        public nint int8topock(sbyte i) {
            return int32topock(i, null_index());
        }
        public nint int8topock(sbyte i, int index) {
            return int32topock(i, new uint[1] {(uint)index});
        }
        public nint int8topock(sbyte i, uint index) {
            return int32topock(i, new uint[1] {index});
        }
        public nint int8topock(sbyte i, int[] index) {
            return int32topock(i, new_shape(index));
        }
        public nint int8topock(sbyte i, uint[] index) {
            return int32topock(i, index);
        }

        /// <summary>
        /// true is stored as 1 and false as 0.
        /// </summary>
        public nint booltopock([MarshalAs(UnmanagedType.U1)] bool i) {
            return int32topock(i ? 1 : 0, null_index());
        }
        public nint booltopock([MarshalAs(UnmanagedType.U1)] bool i, int index) {
            return int32topock(i ? 1 : 0, new uint[1] {(uint)index});
        }
        public nint booltopock([MarshalAs(UnmanagedType.U1)] bool i, uint index) {
            return int32topock(i ? 1 : 0, new uint[1] {index});
        }
        public nint booltopock([MarshalAs(UnmanagedType.U1)] bool i, int[] index) {
            return int32topock(i ? 1 : 0, new_shape(index));
        }
        public nint booltopock([MarshalAs(UnmanagedType.U1)] bool i, uint[] index) {
            return int32topock(i ? 1 : 0, index);
        }

        unsafe public void Dup(Localp fm) {
            Dup(fm, null_index(), null_index());
        }

        /// <summary>
        /// Only the destination varies here; the source is fm's top-level pocket.
        /// </summary>
        unsafe public void Dup(Localp fm, int to_index) {
            Dup(fm, new uint[1] { (uint)to_index }, null_index());
        }

        unsafe public void Dup(Localp fm, uint to_index) {
            Dup(fm, new uint[1] { to_index }, null_index());
        }

        unsafe public void Dup(Localp fm, int[] to_index, int[] fm_index) {
            Dup(fm, new_shape(to_index), new_shape(fm_index));
        }

        /// <summary>
        /// Shares fm's pocket instead of copying its data: the pointer at fm_index is installed at
        /// to_index, and a non-null pocket then has its lock counter raised.
        /// </summary>
        unsafe public void Dup(Localp fm, uint[] to_index, uint[] fm_index) {
            Pocket** pp = fm.get_pp(fm_index);
            Pocket* p = *pp;
            install(p, to_index);
            if (p != null)
                p->@lock++;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        unsafe public bool prototype(Localp to, int[] index) {
            return prototype(to, new_shape(index));
        }

        /// <summary>
        /// True only for a nested pocket (type bits POC4NEST) with zero elements; then, when to is
        /// given, the pointer stored where the first element would begin is installed at to's top
        /// level and its lock counter raised. A null to just tests the condition.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        unsafe public bool prototype(Localp to, uint[] index) {
            Pocket** pp = get_pp(index);
            Pocket* p = *pp;
            bool isarr = (p->toct & 15) == (int)POCKTYPES.POC4NEST;
            bool isempty = (0u == fast_bndcalc(p));
            bool success = isarr && isempty;
            if (success && null != to) {
                // Pointer read at 12 + 4 * rank bytes, the same data offset mkarray returns; for
                // an empty nested vector that is p + 16.
                p = *(Pocket**)(((nint)p) + 12 + (((uint)p->toct >> 4) & 15) * 4);
                to.install(p, null_index());
                p->@lock ++;
            }
            return success;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        unsafe public bool prototype(Localp to, uint index) {
            return prototype(to, new uint[1] { index });
        }

        [return: MarshalAs(UnmanagedType.U1)]
        unsafe public bool prototype(Localp to, int index) {
            return prototype(to, new uint[1] { (uint)index } );
        }

        [return: MarshalAs(UnmanagedType.U1)]
        unsafe public bool prototype(Localp to) {
            return prototype(to, null_index());
        }

        /// <summary>
        /// Raised by check_nested_access for a pocket that is not nested or an index at or past its
        /// element count.
        /// </summary>
        [System.Serializable]
        private class AccessException : Exception
        {
            public AccessException() : base("Invalid access to nested array") { }
        }

        /// <summary>
        /// Raised by new_shape for negative entries and by mkarray for more than 15 dimensions or
        /// an element count needing more than 32 bits.
        /// </summary>
        [System.Serializable]
        private class ShapeException : Exception
        {
            public ShapeException() : base("Invalid shape for APL array") { }
        }
    }
}
