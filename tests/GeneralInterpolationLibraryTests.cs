/*
 * Checks the interop wrapper against its native library, mostly through a small plate whose values
 * come from two linear formulas. Together the tests check name lookup and ordering, list-style
 * editing of column data, and how native failures surface as exception messages. They also cover
 * the query paths, filling in defaults, duplicate-name rules, loading symbols by hand, and passing
 * UTF-8 strings both ways.
 */
using System.Runtime.InteropServices;

namespace Melviren.GIL.Interop.Tests;

public class GeneralInterpolationLibraryTests
{
    // a = x + 2y and b = 3x - y on the corners of the unit square and its centre
    private static GeneralInterpolationLibrary Plate()
    {
        // The caller owns the returned instance and must dispose it; most tests do so with using.
        var gil = new GeneralInterpolationLibrary();
        gil.AddIndependentVariable("x").Data = new[] { 0.0, 1.0, 0.0, 1.0, 0.5 };
        gil.AddIndependentVariable("y").Data = new[] { 0.0, 0.0, 1.0, 1.0, 0.5 };
        gil.AddDependentVariable("a").Data = new[] { 0.0, 1.0, 2.0, 3.0, 1.5 };
        gil.AddDependentVariable("b").Data = new[] { 0.0, 3.0, -1.0, 2.0, 1.0 };
        return gil;
    }

    [Fact]
    public void DescribesVariablesLookedUpByName()
    {
        using var gil = Plate();
        var y = gil.GetIndependentVariable("y");
        y.Range = Tuple.Create(-1.0, 2.0);
        y.Default = 0.25;

        // Names are expected in the order they were added, not sorted.
        Assert.Equal(new[] { "x", "y" }, gil.IndependentNames);
        Assert.Equal(new[] { "a", "b" }, gil.DependentNames);
        Assert.Equal(new[] { 0.0, 0.0, 1.0, 1.0, 0.5 }, gil.GetIndependentVariable("y").Data);
        Assert.Equal(Tuple.Create(-1.0, 2.0), gil.GetIndependentVariable("y").Range);
        Assert.Equal(0.25, gil.GetIndependentVariable("y").Default);
        Assert.Equal(new[] { 0.0, 3.0, -1.0, 2.0, 1.0 }, gil.GetDependentVariable("b").Data);
        // An unknown name yields null rather than throwing.
        Assert.Null(gil.GetDependentVariable("c"));
    }

    [Fact]
    public void EditsVariableDataAsAList()
    {
        using var gil = new GeneralInterpolationLibrary();
        var data = gil.AddIndependentVariable("x").Data;
        // Trace: [1,2,3], then Add gives [1,2,3,4], Insert(1) gives [1,9,2,3,4], the leading
        // InsertRange gives [7,8,1,9,2,3,4], and data[6] replaces the 4 with 5.
        data.InsertRange(0, new[] { 1.0, 2.0, 3.0 });
        data.Add(4.0);
        data.Insert(1, 9.0);
        data.InsertRange(0, new[] { 7.0, 8.0 });
        data[6] = 5.0;

        Assert.Equal(new[] { 7.0, 8.0, 1.0, 9.0, 2.0, 3.0, 5.0 }, data);
        Assert.Equal(7, data.Count);
        Assert.Equal(9.0, data[3]);
        data.Clear();
        // Assert.All also passes when Clear leaves no entries, so this only requires that any
        // entry still listed reads double.MaxValue.
        Assert.All(data, value => Assert.Equal(double.MaxValue, value));
    }

    [Fact]
    public void InitializeFailureRaisesTheNativeMessage()
    {
        using var gil = Plate();
        // The exception message is expected to carry the native text word for word, including the
        // raw enum value 7.
        var noAlgorithm = Assert.ThrowsAny<Exception>(() => gil.Initialize(GIL.Algorithm.None));
        Assert.Equal("No interpolation algorithm is set", noAlgorithm.Message);
        var unknown = Assert.ThrowsAny<Exception>(() => gil.Initialize((GIL.Algorithm)7));
        Assert.Equal("Unknown algorithm type 7", unknown.Message);

        // A sixth b value with only five rows of x and y makes the row counts disagree, so
        // Initialize fails.
        gil.GetDependentVariable("b").Data.Add(4.0);
        var rows = Assert.ThrowsAny<Exception>(() => gil.Initialize(GIL.Algorithm.Linear));
        Assert.Equal("The independent data has 5 rows, the dependent data 6", rows.Message);
        var query = new GeneralInterpolationLibraryQuery();
        query.AddQueryVariable("x", new[] { 0.5 });
        // After a failed Initialize, the instance counts as uninitialized and Query refuses to
        // run.
        Assert.Equal("The interpolator is not initialized", Assert.ThrowsAny<Exception>(() => gil.Query(query)).Message);
    }

    [Fact]
    public void QueriesEachDependentVariablePerRowInIndependentOrder()
    {
        using var gil = Plate();
        gil.Initialize(GIL.Algorithm.Linear);
        var query = new GeneralInterpolationLibraryQuery();
        // y is added before x, but the values are matched by name. Row 0 is (0.5, 0.25): a = 0.5 +
        // 0.5 = 1.0, b = 1.5 - 0.25 = 1.25. Row 1 is (0.75, 0.5): a = 1.75, b = 1.75.
        query.AddQueryVariable("y", new[] { 0.25, 0.5 });
        query.AddQueryVariable("x", new[] { 0.5, 0.75 });

        var result = gil.Query(query);

        Assert.Equal(2, result.GetLength(0));
        Assert.Equal(2, result.GetLength(1));
        Assert.Equal(1.0, result[0, 0], 9);
        Assert.Equal(1.25, result[0, 1], 9);
        Assert.Equal(1.75, result[1, 0], 9);
        Assert.Equal(1.75, result[1, 1], 9);
    }

    [Fact]
    public void QueryFillsALeftOutVariableWithItsDefault()
    {
        using var gil = Plate();
        gil.GetIndependentVariable("x").Default = 0.5;
        gil.Initialize(GIL.Algorithm.RadialBasisMAPDL);
        var query = new GeneralInterpolationLibraryQuery();
        query.AddQueryVariable("y", new[] { 0.0, 1.0 });
        // z matches no independent variable and x is left out, so x takes its default of 0.5. That
        // gives a = 0.5 + 2y, which is 0.5 and 2.5.
        query.AddQueryVariable("z", new[] { 7.0, 7.0 });

        var result = gil.Query(query);

        Assert.Equal(0.5, result[0, 0], 9);
        Assert.Equal(2.5, result[1, 0], 9);
        Assert.Equal(new[] { "y", "z" }, query.QueryNames);
    }

    [Fact]
    public void ReadsDefaultIndependentValues()
    {
        using var gil = Plate();
        gil.GetIndependentVariable("y").Default = -3.5;
        // Here x has no default set and reads as 0.0.
        Assert.Equal(new[] { 0.0, -3.5 }, gil.DefaultIndependentValues());
    }

    [Fact]
    public void AddingANameTwiceThrows()
    {
        using var gil = Plate();
        Assert.Throws<ArgumentException>(() => gil.AddIndependentVariable("x"));
        Assert.Throws<ArgumentException>(() => gil.AddDependentVariable("a"));

        var query = new GeneralInterpolationLibraryQuery();
        query.AddQueryVariable("x", new[] { 1.0, 2.0 });
        Assert.Throws<ArgumentException>(() => query.AddQueryVariable("x", new[] { 1.0, 2.0 }));
        // The first query variable fixes the row count at two, so a one-value column is rejected.
        Assert.Throws<IndexOutOfRangeException>(() => query.AddQueryVariable("y", new[] { 1.0 }));
    }

    [Fact]
    public void LoadsTheNativeLibraryByHand()
    {
        Assert.Equal("melviren_gil.so", GIL.DllName);
        Assert.True(File.Exists(GIL.DllPath));
        var library = PInvokeUtility.LoadLibrary(GIL.DllPath);
        Assert.NotEqual(IntPtr.Zero, library);
        Assert.NotEqual(IntPtr.Zero, PInvokeUtility.GetProcAddress(library, "melviren_gil_interpolator_new"));
        Assert.Equal(IntPtr.Zero, PInvokeUtility.GetProcAddress(library, "melviren_gil_missing"));
        // After a failed symbol lookup, the error text is expected to name the missing symbol.
        Assert.Contains("melviren_gil_missing", PInvokeUtility.GetLastError());
        PInvokeUtility.FreeLibrary(library);
    }

    [Fact]
    public void MarshalsStringsToAndFromNativeCode()
    {
        using var gil = new GeneralInterpolationLibrary();
        gil.AddIndependentVariable("Temperatur °C");
        Assert.Equal(new[] { "Temperatur °C" }, gil.IndependentNames);

        var names = new[] { "Druck µ", "x" };
        // The writer exposes an array of native pointers, one per string. Copying them into the
        // reader's slots mimics native code filling an output array, and TransformByteArrayToUTF8
        // then decodes them into read.
        using var write = new MarshalUnicodeStringArray(names, 2);
        var written = write.GetIntPtrForWrite();
        var read = new string[2];
        using var reader = new MarshalUnicodeStringArray(read, 2);
        var slots = reader.GetIntPtrForRead();
        for (int i = 0; i < 2; i++)
        {
            Marshal.WriteIntPtr(slots, i * IntPtr.Size, Marshal.ReadIntPtr(written, i * IntPtr.Size));
        }
        reader.TransformByteArrayToUTF8();
        Assert.Equal(names, read);

        using var unwritten = new MarshalUnicodeString();
        unwritten.GetIntPtrForRead();
        // A read buffer that nothing wrote to decodes to an empty string.
        Assert.Equal(string.Empty, unwritten.TransformByteArrayToUTF8());
    }

    [Fact]
    public void DisposesAnInterpolatorOnce()
    {
        // No using here, because Dispose is called by hand; the second call must not throw.
        var gil = Plate();
        gil.Dispose();
        gil.Dispose();
    }
}
