/*
 * Owns one native interpolator instance and the managed wrappers for its independent and dependent
 * columns. Each wrapper registers its column with the native instance when it is constructed.
 * After Initialize sets the algorithm, Query fills any independent columns the query leaves out
 * with their defaults and sends one block of query data to the native multiple-query call.
 * Variable names are read back from the native side on each lookup. Dispose or the finalizer
 * deletes the native instance once.
 */
using System.Runtime.InteropServices;

namespace Melviren.GIL.Interop;

// ReSharper disable once InconsistentNaming
public class GeneralInterpolationLibrary : IDisposable
{
    /// <summary>
    /// List order is the order variables were added. IndependentNames follows that order, so Query
    /// lays out query columns the same way.
    /// </summary>
    private readonly List<DependentVariable> _dependentVariableColl = new ();
    private readonly List<IndependentVariable> _independentVariableColl = new();

    private readonly IntPtr _gil;
    /// <summary>
    /// Set after the native delete, so a repeated Dispose or a later finalizer run does not delete
    /// the instance again.
    /// </summary>
    private bool _disposed;
    #region gil c-api
    [DllImport(GIL.DllWindows, CallingConvention = CallingConvention.Cdecl)]
    private static extern int melviren_gil_interpolator_get_dependent_name(IntPtr interpolator, int colIndex, IntPtr name);

    [DllImport(GIL.DllWindows, CallingConvention = CallingConvention.Cdecl)]
    private static extern int melviren_gil_interpolator_get_dependent_data_dim(IntPtr interpolator_, ref int num_vars_, ref int num_points_);

    [DllImport(GIL.DllWindows, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr melviren_gil_interpolator_new();

    [DllImport(GIL.DllWindows, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr melviren_gil_interpolator_delete(IntPtr interpolator);

    [DllImport(GIL.DllWindows, CallingConvention = CallingConvention.Cdecl)]
    private static extern int melviren_gil_interpolator_initialize(IntPtr interpolator);

    [DllImport(GIL.DllWindows, CallingConvention = CallingConvention.Cdecl)]
    private static extern int melviren_gil_interpolator_set_algorithm_type(IntPtr interpolator, int algorithmType);
    
    [DllImport(GIL.DllWindows, CallingConvention = CallingConvention.Cdecl)]
    private static extern int melviren_gil_interpolator_multiple_query(
        IntPtr interpolator, 
        double[,] queryPoints,
        int num_points,
        int num_vars,
        double[,] results);
    
    [DllImport(GIL.DllWindows, CallingConvention = CallingConvention.Cdecl)]
    private static extern int melviren_gil_interpolator_get_default_independent_values(IntPtr interpolator, double[] defaults);

    [DllImport(GIL.DllWindows, CallingConvention = CallingConvention.Cdecl)]
    private static extern void melviren_gil_interpolator_set_independent_names(IntPtr interpolator, IntPtr names, int size);

    [DllImport(GIL.DllWindows, CallingConvention = CallingConvention.Cdecl)]
    private static extern int melviren_gil_interpolator_get_independent_name(IntPtr interpolator, int colIndex, IntPtr name);

    [DllImport(GIL.DllWindows, CallingConvention = CallingConvention.Cdecl)]
    private static extern int melviren_gil_interpolator_get_independent_data_dim(IntPtr interpolator_, ref int num_vars_, ref int num_points_);
  
    [DllImport(GIL.DllWindows, CallingConvention = CallingConvention.Cdecl)]
    private static extern int melviren_gil_interpolator_set_independent_data(IntPtr interpolator, int column, int row, double[] data, int dataSize);
       
    [DllImport(GIL.DllWindows, CallingConvention = CallingConvention.Cdecl)]
    private static extern int melviren_gil_interpolator_get_independent_data(IntPtr interpolator, double[,] data);
    #endregion
    
    /// <summary>
    /// Loads the native library from GIL.DllPath for this assembly's DllImports of GIL.DllWindows.
    /// </summary>
    static GeneralInterpolationLibrary()
    {
        // Every DllImport in this assembly that names GIL.DllWindows is routed to GIL.DllPath,
        // which on Unix is the .so file. Any other library name returns IntPtr.Zero, so the
        // runtime falls back to its default search.
        NativeLibrary.SetDllImportResolver(typeof(GeneralInterpolationLibrary).Assembly,
            (name, assembly, searchPath) => name == GIL.DllWindows ? PInvokeUtility.LoadLibrary(GIL.DllPath) : IntPtr.Zero);
    }

    public GeneralInterpolationLibrary()
    {
        _gil = melviren_gil_interpolator_new();
    }

    internal IntPtr Instance => _gil;

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (_disposed)
            return;
        // The native handle is released whether this is reached from Dispose or from the
        // finalizer.
        melviren_gil_interpolator_delete(_gil);
        _disposed = true;
    }

    ~GeneralInterpolationLibrary()
    {
        Dispose(false);
    }

    public void Initialize(GIL.Algorithm algorithm)
    {
        // The algorithm is set before initialize is called. Either call returning FAILURE throws
        // with the native instance's last message, while WARNING is let through.
        if (GIL.Failed(melviren_gil_interpolator_set_algorithm_type(_gil, (int)algorithm)))
        {
            throw new GILException(_gil);
        }
        if (GIL.Failed(melviren_gil_interpolator_initialize(_gil)))
        {
            throw new GILException(_gil);
        }
    }

    public double[,] Query(GeneralInterpolationLibraryQuery gilQuery)
    {
        // When the query already has every independent column, it is used as given. Otherwise a
        // copy is made, so filling in defaults does not add columns to the caller's query.
        var finalquery = IndependentNames.All(gilQuery.QueryNames.Contains) ? gilQuery : new GeneralInterpolationLibraryQuery(gilQuery);
        
        foreach (var name in IndependentNames)
        {
            if (!gilQuery.QueryNames.Contains(name))
            {
                var data = new List<double>();
                // A missing column gets the variable's Default repeated once per query row; for
                // example, three rows and a Default of 5 give [5, 5, 5].
                for (int i = 0; i < gilQuery.RowCount; i++)
                {
                    data.Add(GetIndependentVariable(name).Default);
                }
                finalquery.AddQueryVariable(name, data);
            }
        }

        // One result row per query row and one column per dependent variable, in the order the
        // dependent variables were added.
        var result = new double[gilQuery.RowCount, DependentNames.Count()];
        
        // GetQueryData is given IndependentNames, so columns follow independent variable order,
        // and query variables with other names are not sent.
        if (GIL.Failed(melviren_gil_interpolator_multiple_query(_gil, finalquery.GetQueryData(IndependentNames), finalquery.RowCount, IndependentNames.Count(), result)))
        {
            throw new GILException(_gil);
        }

        return result;
    }

    public double[] DefaultIndependentValues()
    {
        // The buffer is sized from the managed independent variable count, and the native call
        // fills it with defaults.
        var defaults = new double[IndependentNames.Count()];
        melviren_gil_interpolator_get_default_independent_values(_gil, defaults);
        return defaults;
    }
    
    
    #region DependentVariables

    /// <summary>
    /// Adds a named dependent variable to the interpolator.
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    public DependentVariable AddDependentVariable(string name)
    {
        // Duplicate names throw. The DependentVariable constructor registers the new column with
        // the native instance.
        if (DependentNames.Contains(name))
        {
            throw new ArgumentException("The dependent variable already exists", name);
        }
        _dependentVariableColl.Add(new DependentVariable(_gil, name));
        return _dependentVariableColl[^1];
    }

    public DependentVariable GetDependentVariable(string name)
    {
        // Returns null when no variable has that name.
        return _dependentVariableColl.FirstOrDefault(variable => variable.Name == name);
    }
    /// <summary>
    /// Built as a list, with one native name read per variable each time it is evaluated.
    /// </summary>
    public IEnumerable<String> DependentNames => _dependentVariableColl.Select(variable => variable.Name).ToList();
    
    #endregion
    
    #region IndependentVariables

    /// <summary>
    /// Adds a named independent variable to the interpolator.
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    public IndependentVariable AddIndependentVariable(string name)
    {
        // Same duplicate check as for dependent variables. The IndependentVariable constructor
        // registers the column.
        if (IndependentNames.Contains(name))
        {
            throw new ArgumentException("The independent variable already exists", name);
        }
        _independentVariableColl.Add(new IndependentVariable(_gil, name));
        return _independentVariableColl[^1];
    }

    public IndependentVariable GetIndependentVariable(string name)
    {
        return _independentVariableColl.FirstOrDefault(variable => variable.Name == name);
    }
    
    public IEnumerable<String> IndependentNames => _independentVariableColl.Select(variable => variable.Name).ToList();
    
    #endregion
}
