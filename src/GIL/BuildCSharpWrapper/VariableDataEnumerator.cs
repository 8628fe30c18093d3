/*
 * Reads one column of a native interpolator one value at a time, using the independent or
 * dependent native getters according to a flag. The row count is read once in the constructor, so
 * rows added on the native side later are not enumerated. Each MoveNext makes one native call.
 */
using System.Runtime.InteropServices;

namespace Melviren.GIL.Interop;

public class VariableDataEnumerator : IEnumerator<double>
{
    private readonly IntPtr _gilInstance;
    private readonly int _columnIndex;
    private readonly bool _isIndependent;
    private readonly int _size;
    private int _rowIndex = -1;

    [DllImport(GIL.DllWindows, CallingConvention = CallingConvention.Cdecl)]
    private static extern int melviren_gil_interpolator_get_independent_data_value(IntPtr interpolator_, int columnIdx, int rowIdx, ref double value);
    
    [DllImport(GIL.DllWindows, CallingConvention = CallingConvention.Cdecl)]
    private static extern int melviren_gil_interpolator_get_independent_data_dim(IntPtr interpolator_, ref int num_vars_, ref int num_points_);

    [DllImport(GIL.DllWindows, CallingConvention = CallingConvention.Cdecl)]
    private static extern int melviren_gil_interpolator_get_dependent_data_value(IntPtr interpolator_, int columnIdx, int rowIdx, ref double value);
    
    [DllImport(GIL.DllWindows, CallingConvention = CallingConvention.Cdecl)]
    private static extern int melviren_gil_interpolator_get_dependent_data_dim(IntPtr interpolator_, ref int num_vars_, ref int num_points_);

    internal VariableDataEnumerator(IntPtr gilInstance, int columnIndex, bool isIndependentVariable)
    {
        _gilInstance = gilInstance;
        _columnIndex = columnIndex;
        _isIndependent = isIndependentVariable;
        int numVars = 0, numPoints = 0;
        if (_isIndependent)
        {
            melviren_gil_interpolator_get_independent_data_dim(_gilInstance, ref numVars, ref numPoints);    
        }
        else
        {
            melviren_gil_interpolator_get_dependent_data_dim(_gilInstance, ref numVars, ref numPoints);
        }
        // The point count, not the variable count, is the number of rows enumerated.
        _size = numPoints;
    }
    public bool MoveNext()
    {
         // Pre-incrementing from -1 yields rows 0 to size-1. With a size of 0, the first call
         // returns false.
         if (++_rowIndex >= _size)
             return false;
         // If the native call leaves value untouched, Current becomes double.MaxValue.
         double value = double.MaxValue;
         if (_isIndependent)
         {
             melviren_gil_interpolator_get_independent_data_value(_gilInstance, _columnIndex, _rowIndex, ref value);
         }
         else
         {
             melviren_gil_interpolator_get_dependent_data_value(_gilInstance, _columnIndex, _rowIndex, ref value);
         }
         Current = value;
         return true;
    }

    public void Reset()
    {
        _rowIndex = -1;
    }

    /// <summary>
    /// Unboxes the object Current, which holds a double once MoveNext has returned true.
    /// </summary>
    double IEnumerator<double>.Current => (double) Current;

    public object Current { get; private set; }

    public void Dispose()
    {
        // do nothing
    }
}
