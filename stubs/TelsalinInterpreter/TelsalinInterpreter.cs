// A stand-in for the Telsalin interpreter, the host that this bridge runs in. It is not the
// interpreter: it only fills the interface table with its own functions, which make, release and
// squeeze real pockets in native memory, so that Localp's calls can run without the host.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Telsalin.Interop;

namespace Telsalin.Stubs
{
    public static unsafe class TelsalinInterpreter
    {
        private static readonly List<nint> locals = new List<nint>();

        /// <summary>
        /// Fills an interface table in native memory and returns its address, the handle that the
        /// interpreter passes to TelsalinWorkspace.
        /// </summary>
        public static nint Start()
        {
            sTelsalinInterfaces* s = (sTelsalinInterfaces*)NativeMemory.AllocZeroed((nuint)sizeof(sTelsalinInterfaces));
            s->getarray = &getarray;
            s->regp = &regp;
            s->release = &release;
            s->squeeze = &squeeze;
            return (nint)s;
        }

        private static byte* data(Pocket* p)
        {
            return (byte*)p + 12 + ((p->toct >> 4) & 15) * 4;
        }

        private static uint count(Pocket* p)
        {
            uint n = 1;
            for (int r = 0; r < ((p->toct >> 4) & 15); ++r)
            {
                n *= (uint)(&p->dims0)[r];
            }
            return n;
        }

        private static bool nested(Pocket* p)
        {
            return (p->toct & 15) == (int)POCKTYPES.POC4NEST;
        }

        [UnmanagedCallersOnly]
        private static Pocket* getarray(int eltype, int rank, uint bound)
        {
            return newpocket((ELTYPES)eltype, rank, bound);
        }

        private static Pocket* newpocket(ELTYPES eltype, int rank, uint bound)
        {
            int size = eltype switch
            {
                ELTYPES.APLLONG => 4,
                ELTYPES.APLDOUB => 8,
                ELTYPES.APLCHAR => 2,
                ELTYPES.APLPNTR => sizeof(Pocket*),
                _ => 0
            };
            // A nested array keeps room for its prototype in data cell 0.
            Pocket* p = (Pocket*)NativeMemory.AllocZeroed((nuint)(12 + 4 * rank) + Math.Max(bound, 1u) * (nuint)size);
            POCKTYPES type = (eltype == ELTYPES.APLPNTR) ? POCKTYPES.POC4NEST : POCKTYPES.POC4SIMP;
            p->@lock = 1;
            p->toct = (int)type | rank << 4 | (int)eltype << 8;
            if (type == POCKTYPES.POC4NEST && bound == 0)
            {
                *(Pocket**)data(p) = newpocket(ELTYPES.APLLONG, 0, 1);
            }
            return p;
        }

        [UnmanagedCallersOnly]
        private static LOCALP* regp()
        {
            LOCALP* l = (LOCALP*)NativeMemory.AllocZeroed((nuint)sizeof(LOCALP));
            lock (locals)
            {
                locals.Add((nint)l);
            }
            return l;
        }

        [UnmanagedCallersOnly]
        private static void release(Pocket* p)
        {
            dorelease(p);
        }

        private static void dorelease(Pocket* p)
        {
            if (p == null || --p->@lock > 0)
            {
                return;
            }
            if (nested(p))
            {
                // The elements, or the prototype of an empty array.
                for (uint i = 0; i < Math.Max(count(p), 1u); ++i)
                {
                    dorelease(((Pocket**)data(p))[i]);
                }
            }
            NativeMemory.Free(p);
        }

        [UnmanagedCallersOnly]
        private static void squeeze(Pocket** pp)
        {
            dosqueeze(pp);
        }

        /// <summary>
        /// A double array whose values are all whole and within int range becomes an APLLONG
        /// array; a nested array has each element squeezed; anything else stays.
        /// </summary>
        private static void dosqueeze(Pocket** pp)
        {
            Pocket* p = *pp;
            if (p == null)
            {
                return;
            }
            uint n = count(p);
            if (nested(p))
            {
                for (uint i = 0; i < n; ++i)
                {
                    dosqueeze((Pocket**)data(p) + i);
                }
                return;
            }
            if ((ELTYPES)((p->toct >> 8) & 15) != ELTYPES.APLDOUB)
            {
                return;
            }
            double* d = (double*)data(p);
            for (uint i = 0; i < n; ++i)
            {
                if (d[i] != Math.Floor(d[i]) || d[i] < int.MinValue || d[i] > int.MaxValue)
                {
                    return;
                }
            }
            int rank = (p->toct >> 4) & 15;
            Pocket* q = newpocket(ELTYPES.APLLONG, rank, n);
            for (int r = 0; r < rank; ++r)
            {
                (&q->dims0)[r] = (&p->dims0)[r];
            }
            for (uint i = 0; i < n; ++i)
            {
                ((int*)data(q))[i] = (int)d[i];
            }
            *pp = q;
            dorelease(p);
        }
    }
}
