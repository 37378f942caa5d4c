/*
 * Parses each argument as an invariant-culture int, else a double, else keeps the string. It hands
 * the object array to Localp.objtopock, prints the shape and pocket type and then each element's
 * type and value, and finally enumerates the raw arguments through GenericDataCollection.
 */
using System;
using System.Globalization;
using Telsalin;
using Telsalin.Data;
using Telsalin.Stubs;

if (args.Length == 0)
{
    Console.WriteLine("usage: dotnet run --project example -- VALUE...   (e.g. 12 2.5 abc)");
    return;
}

// The host's part: start the interpreter (here its stand-in) and register a local pointer.
Localp local = new Localp(new TelsalinWorkspace(TelsalinInterpreter.Start()));

object[] values = new object[args.Length];
for (int i = 0; i < args.Length; ++i)
{
    // An argument such as 2.5 fails the int parse and is stored as a double.
    if (int.TryParse(args[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
        values[i] = n;
    else if (double.TryParse(args[i], NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
        values[i] = d;
    else
        values[i] = args[i];
}

local.objtopock(values);
Console.WriteLine($"shape {string.Join(",", local.shape())}, type {local.type()}");
for (int i = 0; i < values.Length; ++i)
{
    Console.WriteLine($"[{i}] {local.eltype(i)}: {local.pocktoobj(i)}");
}
foreach (string s in new GenericDataCollection<string>(args))
{
    Console.WriteLine($"enumerated: {s}");
}
