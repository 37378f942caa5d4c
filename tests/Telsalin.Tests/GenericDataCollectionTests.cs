/*
 * Checks that GenericDataCollection yields a list's items in order, and checks how its enumerator
 * behaves at the end and after Reset.
 */
using System.Collections.Generic;
using Telsalin.Data;
using Xunit;

public class GenericDataCollectionTests
{
    [Fact]
    public void ForeachYieldsTheItemsInOrder()
    {
        List<string> seen = new List<string>();
        foreach (string s in new GenericDataCollection<string>(new List<string> { "a", "b", "c" }))
        {
            seen.Add(s);
        }
        Assert.Equal(new[] { "a", "b", "c" }, seen);
    }

    [Fact]
    public void EnumeratorStopsAtItsCountAndResets()
    {
        List<int> list = new List<int> { 1, 2 };
        IEnumerator<int> e = new GenericDataCollection<int>(list).GetEnumerator();
        // The list grows after the enumerator is made, yet only two items come out. The enumerator
        // therefore keeps the count it saw at creation, and Reset starts again from the first
        // item.
        list.Add(3);
        Assert.True(e.MoveNext());
        Assert.True(e.MoveNext());
        Assert.Equal(2, e.Current);
        Assert.False(e.MoveNext());
        Assert.False(e.MoveNext());
        e.Reset();
        Assert.True(e.MoveNext());
        Assert.Equal(1, e.Current);
    }
}
