/*
 * Interpolates the temperature and pressure of five plate points at three x positions, once for
 * each of three algorithms. Each pass fills a fresh library with the sample points, sets up the
 * chosen algorithm and queries only x, so the library fills in y's default of 0.5. It then prints
 * one line per query row with every dependent value.
 */
using Melviren.GIL.Interop;

// Temperature and pressure measured over a plate, interpolated at a few points with each algorithm.
foreach (var algorithm in new[] { GIL.Algorithm.NearestNeighbor, GIL.Algorithm.Linear, GIL.Algorithm.RadialBasisMAPDL })
{
    // A fresh instance per algorithm; the using declaration disposes it at the end of each pass.
    using var gil = new GeneralInterpolationLibrary();
    var x = gil.AddIndependentVariable("x");
    x.Data = new[] { 0.0, 1.0, 0.0, 1.0, 0.5 };
    x.Range = Tuple.Create(0.0, 1.0);
    var y = gil.AddIndependentVariable("y");
    y.Data = new[] { 0.0, 0.0, 1.0, 1.0, 0.5 };
    y.Default = 0.5;
    gil.AddDependentVariable("temperature").Data = new[] { 20.0, 30.0, 40.0, 50.0, 36.0 };
    gil.AddDependentVariable("pressure").Data = new[] { 1.0, 1.2, 1.1, 1.3, 1.2 };
    gil.Initialize(algorithm);

    var query = new GeneralInterpolationLibraryQuery();
    query.AddQueryVariable("x", new[] { 0.25, 0.75, 0.5 });
    var result = gil.Query(query);
    // Index 1 is y, because the default values follow the order the independent variables were
    // added.
    Console.WriteLine($"{algorithm} (y left out, default {gil.DefaultIndependentValues()[1]}):");
    for (int i = 0; i < query.RowCount; i++)
    {
        Console.WriteLine($"  x={query.GetQueryVariable("x").Data[i]:0.00}: " +
            string.Join(", ", gil.DependentNames.Select((name, j) => $"{name}={result[i, j]:0.000}")));
    }
}
