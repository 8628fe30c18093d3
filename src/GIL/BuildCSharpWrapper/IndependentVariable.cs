/*
 * Wraps one independent column of the native interpolator. The constructor takes its column index
 * from the native independent dimensions, writes the name there, and wraps the column in a
 * VariableData seeded with one double.MaxValue. Range and Default are pushed to the native side on
 * every set and cached here, so their getters never call the native library. Query uses Default to
 * fill any column a query leaves out.
 */
using System.Runtime.InteropServices;

namespace Melviren.GIL.Interop;

public class IndependentVariable : IVariable
{
    private readonly IntPtr _gilInstance;

    private VariableData _variableData;

    private Tuple<double, double> _range;

    private double _default;
    
    internal IndependentVariable(IntPtr gilInstance, string name)
    {
        this._gilInstance = gilInstance;
        // The index is the column count reported before this variable is added; for example, it is
        // 3 when three independent columns already exist. Name and VariableData both use it, so it
        // is set first.
        int numVars = 0, numPoints = 0;
        melviren_gil_interpolator_get_independent_data_dim(this._gilInstance, ref numVars, ref numPoints);
        this._columnIdx = numVars;
        this.Name = name;
        this._variableData = new VariableData(this._gilInstance, this);

        this.Data = new[] { double.MaxValue };
    }

    public string Name 
    {   
        get
        {
            using var mns = new MarshalUnicodeString();
            melviren_gil_interpolator_get_independent_name(this._gilInstance, this._columnIdx, mns.GetIntPtrForRead());
            return mns.TransformByteArrayToUTF8();
        } 
        // Private, so the name is written at construction and cannot be changed from outside the
        // class.
        private set
        {
            using var mns = new MarshalUnicodeString();
            melviren_gil_interpolator_set_independent_name(this._gilInstance, this._columnIdx, mns.GetIntPtrForWrite(value));
        }
    }

    public VariableData Data
    {
        get => _variableData;
        set
        {
            _variableData.Clear();
            _variableData.InsertRange(0, value);
        }
    }

    public Tuple<double, double> Range
    {
        get => _range;
        set
        {
            // Item1 is passed as the lower bound and Item2 as the upper bound. The cached value is
            // only updated after the native call.
            melviren_gil_interpolator_set_independent_data_range(_gilInstance, _columnIdx, value.Item1, value.Item2);
            _range = value;
        }
    }

    public double Default
    {
        get => _default;
        set
        {
            melviren_gil_interpolator_set_default_independent_value(_gilInstance, _columnIdx, value);
            _default = value;
        }
    }
    
    [DllImport(GIL.DllWindows, CallingConvention = CallingConvention.Cdecl)]
    private static extern void melviren_gil_interpolator_set_independent_name(IntPtr interpolator, int colIndex, IntPtr names);

    [DllImport(GIL.DllWindows, CallingConvention = CallingConvention.Cdecl)]
    private static extern int melviren_gil_interpolator_get_independent_name(IntPtr interpolator, int colIndex, IntPtr name);

    [DllImport(GIL.DllWindows, CallingConvention = CallingConvention.Cdecl)]
    private static extern int melviren_gil_interpolator_get_independent_data_dim(IntPtr interpolator, ref int num_vars, ref int num_points);

    [DllImport(GIL.DllWindows, CallingConvention = CallingConvention.Cdecl)]
    private static extern int melviren_gil_interpolator_set_independent_data_range(IntPtr interpolator, int colIndex, double lowerBound, double upperBound);

    [DllImport(GIL.DllWindows, CallingConvention = CallingConvention.Cdecl)]
    private static extern int melviren_gil_interpolator_set_default_independent_value(IntPtr interpolator, int colIndex, double defaultValue);

    private int _columnIdx = -1;
}
