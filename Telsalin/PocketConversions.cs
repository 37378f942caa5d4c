/*
 * Converts between .NET values and pockets laid out in the interpreter's memory. ObjectToPock
 * reads a .NET value's rank, shape and element type, asks the interface table for a pocket of that
 * size, writes the dimension cells and data, and recurses into nested elements. PockToType reads
 * rank and element type from toct and rebuilds a scalar, string or array, recursing through
 * pointer cells. Both locate data through Data, and both treat a pocket whose low 16 toct bits
 * equal NULLPOCKET as a .NET null.
 */
using System;
using Telsalin.Interop;

namespace Telsalin
{
    /// <summary>
    /// Conversions between .NET values and pockets.
    /// </summary>
    unsafe internal static class PocketConversions
    {
        // The low 16 bits of toct of the null pocket, a .NET null.
        internal const int NULLPOCKET = 40965;

        /// <summary>
        /// The first data cell: after the 12-byte header and one 4-byte cell per dimension.
        /// </summary>
        internal static byte* Data(Pocket* p)
        {
            // Rank is bits 4-7 of toct. A rank 2 pocket has its data at byte 12 + 2*4 = 20, and a
            // scalar at byte 12, the dims0 field.
            return (byte*)p + 12 + ((p->toct >> 4) & 15) * 4;
        }

        internal static int CellSize(ELTYPES t)
        {
            switch (t)
            {
                case ELTYPES.APLLONG: return 4;
                case ELTYPES.APLDOUB: return 8;
                case ELTYPES.APLCHAR: return 2;
                case ELTYPES.APLPNTR: return sizeof(Pocket*);
                // UNINIT and unknown types give 0, so a copy sized by this moves no bytes.
                default: return 0;
            }
        }

        internal static Pocket* StringToPock(sTelsalinInterfaces* sd, String s)
        {
            return ObjectToPock(sd, s.ToCharArray());
        }

        internal static String PockToString(Pocket* p)
        {
            // A null pointer and the null pocket both read back as a null string.
            if (p == null || (p->toct & 0xFFFF) == NULLPOCKET)
            {
                return null;
            }
            if ((ELTYPES)((p->toct >> 8) & 15) != ELTYPES.APLCHAR)
            {
                throw new InvalidCastException("Not a character array");
            }
            // Reads as many chars as fast_bndcalc gives for p, straight from the data cells.
            return new String((char*)Data(p), 0, (int)Localp.fast_bndcalc(p));
        }

        /// <summary>
        /// The element type of a .NET scalar: bool and integers that fit an int are APLLONG, other
        /// numbers APLDOUB; UNINIT for anything else.
        /// </summary>
        private static ELTYPES ScalarType(object o)
        {
            switch (Convert.GetTypeCode(o))
            {
                case TypeCode.Char:
                    return ELTYPES.APLCHAR;
                case TypeCode.Boolean:
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                    return ELTYPES.APLLONG;
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                    // Going through decimal compares UInt64 values exactly. For example, uint
                    // 3000000000 exceeds int.MaxValue and gives APLDOUB, while long -5 gives
                    // APLLONG.
                    decimal d = Convert.ToDecimal(o);
                    return (d >= int.MinValue && d <= int.MaxValue) ? ELTYPES.APLLONG : ELTYPES.APLDOUB;
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    return ELTYPES.APLDOUB;
                default:
                    return ELTYPES.UNINIT;
            }
        }

        /// <summary>
        /// A scalar or a .NET array of scalars becomes a simple pocket of the same shape; any other
        /// array a nested one, each element converted; null the null pocket.
        /// </summary>
        internal static Pocket* ObjectToPock(sTelsalinInterfaces* sd, object obj)
        {
            if (obj == null)
            {
                // The pocket is asked for with rank 0 and bound 0. Its toct is then overwritten,
                // so both its type bits come from NULLPOCKET.
                Pocket* n = sd->getarray((int)ELTYPES.UNINIT, 0, 0);
                n->toct = NULLPOCKET;
                return n;
            }
            // A string goes in as its char array, so it becomes a rank 1 APLCHAR pocket.
            if (obj is String s)
            {
                return StringToPock(sd, s);
            }
            Array a = obj as Array;
            int rank = (a == null) ? 0 : a.Rank;
            ELTYPES t;
            if (a == null)
            {
                t = ScalarType(obj);
                if (t == ELTYPES.UNINIT)
                {
                    throw new ArgumentException("No pocket for " + obj.GetType());
                }
                // The scalar is wrapped so that the shared fill loop below writes its single cell,
                // while rank stays 0.
                a = new object[1] { obj };
            }
            else
            {
                Type et = a.GetType().GetElementType();
                // The default value of the element type sets the starting type: int[] gives
                // APLLONG and double[] gives APLDOUB. Reference element types such as object[] or
                // string[] give UNINIT, which becomes APLPNTR below.
                t = et.IsValueType ? ScalarType(Activator.CreateInstance(et)) : ELTYPES.UNINIT;
                foreach (object e in a)
                {
                    // Widening only starts from APLLONG. For long[] { 1, 1L << 40 } the default 0
                    // gives APLLONG, but the second element needs APLDOUB, so the whole array is
                    // stored as doubles.
                    if (t == ELTYPES.APLLONG && ScalarType(e) == ELTYPES.APLDOUB)
                    {
                        t = ELTYPES.APLDOUB;
                    }
                }
                if (t == ELTYPES.UNINIT)
                {
                    t = ELTYPES.APLPNTR;
                }
            }

            // The bound is the total element count, for example 6 for a 2x3 array and 1 for a
            // wrapped scalar.
            Pocket* p = sd->getarray((int)t, rank, (uint)a.Length);
            for (int r = 0; r < rank; ++r)
            {
                (&p->dims0)[r] = a.GetLength(r);
            }
            byte* d = Data(p);
            int i = 0;
            // foreach over a multi-dimensional Array runs in row-major order, which is ravel
            // order, so element [1,0] of a 2x3 array lands in cell 3.
            foreach (object e in a)
            {
                switch (t)
                {
                    case ELTYPES.APLLONG: ((int*)d)[i] = Convert.ToInt32(e); break;
                    case ELTYPES.APLDOUB: ((double*)d)[i] = Convert.ToDouble(e); break;
                    case ELTYPES.APLCHAR: ((char*)d)[i] = (char)e; break;
                    // Each pointer cell gets its own pocket built recursively, and a null element
                    // becomes a null pocket rather than a null pointer.
                    default: ((Pocket**)d)[i] = ObjectToPock(sd, e); break;
                }
                ++i;
            }
            return p;
        }

        /// <summary>
        /// Converts element i (ravel order) of p, or the whole pocket when i is -1, to t, or to its
        /// natural type (int, double, char, String or an array of those or of object) when t is null.
        /// </summary>
        internal static object PockToType(sTelsalinInterfaces* sd, Pocket* p, int i, Type t)
        {
            if (p == null || (p->toct & 0xFFFF) == NULLPOCKET)
            {
                return null;
            }
            // Asking for object is the same as asking for the natural type.
            if (t == typeof(object))
            {
                t = null;
            }
            ELTYPES el = (ELTYPES)((p->toct >> 8) & 15);
            int rank = (p->toct >> 4) & 15;
            // A scalar asked for as a whole is read as its only cell.
            if (i < 0 && rank == 0)
            {
                i = 0;
            }
            if (i >= 0)
            {
                byte* d = Data(p);
                object v;
                switch (el)
                {
                    case ELTYPES.APLLONG: v = ((int*)d)[i]; break;
                    case ELTYPES.APLDOUB: v = ((double*)d)[i]; break;
                    case ELTYPES.APLCHAR: v = ((char*)d)[i]; break;
                    // A pointer cell is converted whole (i = -1) with the same target type, so
                    // element i of a nested array may come back as a string or an array.
                    default: return PockToType(sd, ((Pocket**)d)[i], -1, t);
                }
                // ChangeType converts the value, for example int to double for a double[,]
                // request. It throws OverflowException where the value does not fit, such as 300
                // to sbyte.
                return (t == null || t.IsInstanceOfType(v)) ? v : Convert.ChangeType(v, t);
            }
            // A char vector becomes a string only for a natural or String request, so a char[]
            // request falls through to the array path.
            if (el == ELTYPES.APLCHAR && rank == 1 && (t == null || t == typeof(String)))
            {
                return PockToString(p);
            }

            // When no target is given, or the target is not an array type, the element type comes
            // from the pocket.
            Type et = t?.GetElementType();
            if (et == null)
            {
                switch (el)
                {
                    case ELTYPES.APLLONG: et = typeof(int); break;
                    case ELTYPES.APLDOUB: et = typeof(double); break;
                    case ELTYPES.APLCHAR: et = typeof(char); break;
                    default: et = typeof(object); break;
                }
            }
            int[] shape = new int[rank];
            for (int r = 0; r < rank; ++r)
            {
                shape[r] = (&p->dims0)[r];
            }
            Array res = Array.CreateInstance(et, shape);
            int[] ix = new int[rank];
            uint n = Localp.fast_bndcalc(p);
            for (int k = 0; k < n; ++k)
            {
                // Turns ravel index k into subscripts, last axis first. For shape [2,3] and k = 4:
                // r = 1 gives 4 % 3 = 1 and q = 1, then r = 0 gives 1 % 2 = 1, so the subscript is
                // [1,1].
                for (int r = rank - 1, q = k; r >= 0; --r)
                {
                    ix[r] = q % shape[r];
                    q /= shape[r];
                }
                // A natural request passes null, so nested elements also keep their natural types.
                res.SetValue(PockToType(sd, p, k, (t == null) ? null : et), ix);
            }
            return res;
        }
    }
}
