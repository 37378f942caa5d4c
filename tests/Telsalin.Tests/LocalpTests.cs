/*
 * Runs Localp against the interface table that TelsalinInterpreter.Start fills. Each test builds a
 * fresh table and a local, writes values through the topock, mkarray and objtopock paths, and
 * reads them back through the pockto calls and the shape and type queries. Other tests check lock
 * counts after Dup and resize, and check squeeze and prototype.
 */
using System;
using Telsalin;
using Telsalin.Interop;
using Telsalin.Stubs;
using Xunit;

public unsafe class LocalpTests
{
    // The host's part: start the interpreter, hand its table to a workspace, register a Localp.
    private static Localp Start()
    {
        return new Localp(new TelsalinWorkspace(TelsalinInterpreter.Start()));
    }

    private static void Throws(string name, Action a)
    {
        // ThrowsAny also accepts derived exception types, and only the class name is compared.
        Assert.Equal(name, Assert.ThrowsAny<Exception>(a).GetType().Name);
    }

    [Fact]
    public void StartRegistersEmptyLocalsOnOneTable()
    {
        Localp a = Start();
        Assert.True(a.isnull());
        Localp b = new Localp(a);
        b.int32topock(7);
        Assert.Equal(7, b.pocktoint32(new int[0]));
        // Writing into b leaves a null, so the two locals share the table but not the slot.
        Assert.True(a.isnull());
    }

    [Fact]
    public void MkarrayIsFilledThroughItsAddressAndInspected()
    {
        Localp a = Start();
        // mkarray returns the data address, and its 6 int cells are written in ravel order, which
        // pocktoobj reads back as rows.
        int* d = (int*)a.mkarray(ELTYPES.APLLONG, new int[] { 2, 3 });
        for (int i = 0; i < 6; ++i)
        {
            d[i] = i + 1;
        }
        Assert.Equal(new[] { 2, 3 }, a.shape());
        Assert.Equal(new uint[] { 2, 3 }, a.bshape());
        Assert.Equal(6, a.bound());
        Assert.Equal(6u, a.bbound());
        Assert.Equal(POCKTYPES.POC4SIMP, a.type());
        Assert.Equal(ELTYPES.APLLONG, a.eltype());
        Assert.Equal(new int[,] { { 1, 2, 3 }, { 4, 5, 6 } }, a.pocktoobj());
    }

    [Fact]
    public void MkarrayRejectsBadShapes()
    {
        Localp a = Start();
        // Rank 16 does not fit the 4 rank bits of toct, and 65536 * 65536 overflows a uint bound.
        // After each failure the slot is still null.
        Throws("ShapeException", () => a.mkarray(ELTYPES.APLLONG, new int[16]));
        Throws("ShapeException", () => a.mkarray(ELTYPES.APLLONG, new int[] { 2, -1 }));
        Throws("ShapeException", () => a.mkarray(ELTYPES.APLLONG, new int[] { 65536, 65536 }));
        Assert.True(a.isnull());
    }

    [Fact]
    public void NestedAccessIsCheckedAndNullsAreSeen()
    {
        Localp a = Start();
        // The cells of a new nested array start as null pointers, so isnull(0) is true and the
        // element type is UNINIT. Index 2 is outside the bound of 2.
        a.mkarray(ELTYPES.APLPNTR, 2);
        Assert.Equal(POCKTYPES.POC4NEST, a.type());
        Assert.True(a.isnull(0));
        Assert.Equal(ELTYPES.UNINIT, a.eltype(1));
        Throws("AccessException", () => a.isnull(2));
        a.objtopock(null, 1);
        Assert.True(a.isnull(1));
        Assert.Null(a.pocktoobj(1));
        // A simple array cannot be stepped into, so any index raises AccessException.
        a.mkarray(ELTYPES.APLLONG, 3);
        Throws("AccessException", () => a.isnull(0));
    }

    [Fact]
    public void ScalarsGoInAsRankZeroPockets()
    {
        Localp a = Start();
        // -70000 is outside the Int16 range but fits an APLLONG scalar.
        a.int32topock(-70000);
        Assert.Equal(-70000, a.pocktoint32(new int[0]));
        a.booltopock(true);
        Assert.True(a.pocktobool());
        a.int8topock(-8);
        Assert.Equal(-8, a.pocktoint8());
        Assert.Equal(ELTYPES.APLLONG, a.eltype());
        a.doubletopock(2.5);
        Assert.Equal(ELTYPES.APLDOUB, a.eltype());
        Assert.Empty(a.shape());
        Assert.Equal(2.5, a.pocktoobj());
    }

    [Fact]
    public void ScalarsComeOutOnlyWhenTheyFit()
    {
        Localp a = Start();
        a.int16topock(-5);
        Assert.Equal(-5, a.pocktoint16());
        a.int32topock(300);
        // 300 is outside the sbyte range, and both index overloads reach the same range check.
        Assert.Throws<OverflowException>(() => a.pocktoint8());
        Assert.Throws<OverflowException>(() => a.pocktoint8(new int[0]));
        Assert.Throws<OverflowException>(() => a.pocktobyte());
        a.int32topock(40000);
        Assert.Throws<OverflowException>(() => a.pocktoint16());
        a.int32topock(2);
        // Only 0 and 1 convert to bool.
        Assert.Throws<OverflowException>(() => a.pocktobool());
        a.int32topock(255);
        Assert.Equal(255, a.pocktobyte());
    }

    [Fact]
    public void StringsGoInAndOut()
    {
        Localp a = Start();
        a.stringtopock("abc");
        Assert.Equal("abc", a.pocktostring());
        Assert.Equal(new[] { 3 }, a.shape());
        Assert.Equal(ELTYPES.APLCHAR, a.eltype());
        a.int32topock(1);
        Assert.Throws<InvalidCastException>(() => a.pocktostring());
    }

    [Fact]
    public void ObjectsGoInAndOut()
    {
        Localp a = Start();
        int[,] m = { { 1, 2, 3 }, { 4, 5, 6 } };
        a.objtopock(m);
        Assert.Equal(m, a.pocktoobj());
        // Requesting double[,] converts each int cell through ChangeType.
        Assert.Equal(new double[,] { { 1, 2, 3 }, { 4, 5, 6 } }, a.pocktoobj(typeof(double[,])));

        // A mixed object array becomes a nested pocket. The null element becomes a null pocket,
        // and the inner object[] is nested again, reached by the path { 4, 1 }.
        a.objtopock(new object[] { 1, 2.5, "ab", null, new object[] { 'x', "yz" } });
        Assert.Equal(POCKTYPES.POC4NEST, a.type());
        Assert.Equal(1, a.pocktoint32(new[] { 0 }));
        Assert.Equal(2.5, a.pocktoobj(1));
        Assert.Equal("ab", a.pocktostring(2));
        Assert.True(a.isnull(3));
        Assert.Equal("yz", a.pocktostring(new[] { 4, 1 }));
        Assert.Equal(new object[] { 1, 2.5, "ab", null, new object[] { 'x', "yz" } }, a.pocktoobj());

        a.objtopock(new string[] { "a", "bc" });
        Assert.Equal(new[] { "a", "bc" }, a.pocktoobj(typeof(string[])));
        // 1L << 40 exceeds the int range, so the whole array is stored as doubles.
        a.objtopock(new long[] { 1, 1L << 40 });
        Assert.Equal(ELTYPES.APLDOUB, a.eltype());
        // A plain object has no scalar type, so it is rejected.
        Assert.Throws<ArgumentException>(() => a.objtopock(new object()));
    }

    [Fact]
    public void ResizeKeepsDataInRavelOrder()
    {
        Localp a = Start();
        a.objtopock(new[] { 1, 2, 3 });
        // Growing to 5 keeps the 3 cells and zero-fills the rest. Then 2x2 takes the first 4 in
        // ravel order, giving { { 1, 2 }, { 3, 0 } }.
        a.resizevector(5);
        Assert.Equal(new[] { 1, 2, 3, 0, 0 }, a.pocktoobj());
        a.resizematrix(2, 2);
        Assert.Equal(new int[,] { { 1, 2 }, { 3, 0 } }, a.pocktoobj());

        a.objtopock(new[] { "ab", "cd" });
        Localp keep = new Localp(a);
        keep.Dup(a, new int[0], new[] { 0 });
        // Resize adds a lock to each copied pointer, and releasing the old array drops its own, so
        // "ab" ends with lock 2: the new cell plus keep.
        a.resizevector(1);
        Assert.Equal(2, ((Pocket*)keep.p)->@lock);
        Assert.Equal("ab", a.pocktostring(0));
    }

    [Fact]
    public void DupSharesThePocket()
    {
        Localp a = Start();
        a.int32topock(5);
        Localp b = new Localp(a);
        // b shares a's pointer. When a installs a new pocket, it releases its hold on the old one,
        // leaving b with lock 1.
        b.Dup(a);
        Assert.Equal(a.p, b.p);
        a.int32topock(6);
        Assert.Equal(5, b.pocktoint32(new int[0]));
        Assert.Equal(1, ((Pocket*)b.p)->@lock);
    }

    [Fact]
    public void PrototypeOnlyOfAnEmptyNestedArray()
    {
        Localp a = Start();
        Localp to = new Localp(a);
        // An empty nested array keeps an APLLONG scalar 0 as its prototype in cell 0. A non-empty
        // nested array and an empty simple array have none, so prototype returns false for both.
        a.mkarray(ELTYPES.APLPNTR, 0);
        Assert.True(a.prototype(to));
        Assert.Equal(0, to.pocktoint32(new int[0]));
        a.objtopock(new object[] { 1 });
        Assert.False(a.prototype(to));
        a.objtopock(new int[0]);
        Assert.False(a.prototype(to));
    }

    [Fact]
    public void SqueezeNarrowsWholeDoubles()
    {
        Localp a = Start();
        // squeeze narrows { 1.0, -2.0 } to ints and leaves 2.5 as a double. 3e10 is above
        // int.MaxValue, so that whole array stays double.
        a.objtopock(new object[] { new[] { 1.0, -2.0 }, 2.5 });
        a.squeeze();
        Assert.Equal(ELTYPES.APLLONG, a.eltype(0));
        Assert.Equal(new[] { 1, -2 }, a.pocktoobj(0));
        Assert.Equal(ELTYPES.APLDOUB, a.eltype(1));
        a.objtopock(new[] { 3.0, 3e10 });
        a.squeeze();
        Assert.Equal(ELTYPES.APLDOUB, a.eltype());
    }
}
