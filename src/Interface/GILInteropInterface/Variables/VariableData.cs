/*
 * Presents one column of an interpolator's independent or dependent data as a list-like sequence
 * of doubles. With a native handle, members read and write that column through the native get and
 * set calls. With a zero handle, every member delegates to a private managed List<double> instead.
 * The column is fixed at construction as the variable count reported then, so a new instance
 * addresses the column just past the existing ones. double.MaxValue marks empty cells: Clear fills
 * the column with it, and InsertRange stops collecting values to shift at the first one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Melviren.GIL.Interop
{
    public class VariableData : IEnumerable<double>
    {
        /// <summary>
        /// The dimension queries return the variable count and point count through ref. The set
        /// calls write dataSize values down one column, starting at the given row.
        /// </summary>
        [DllImport(GIL.DllWindows, CallingConvention = CallingConvention.Cdecl)]
        static extern int melviren_gil_interpolator_get_independent_data_dim(IntPtr interpolator_, ref int num_vars_, ref int num_points_);

        [DllImport(GIL.DllWindows, CallingConvention = CallingConvention.Cdecl)]
        static extern int melviren_gil_interpolator_set_independent_data(IntPtr interpolator, int column, int row,
                [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.R8, SizeParamIndex = 4)] double[] data, int dataSize);

        [DllImport(GIL.DllWindows, CallingConvention = CallingConvention.Cdecl)]
        static extern int melviren_gil_interpolator_get_independent_data_value(IntPtr interpolator, int column, int row, ref double value);

        [DllImport(GIL.DllWindows, CallingConvention = CallingConvention.Cdecl)]
        static extern int melviren_gil_interpolator_get_dependent_data_dim(IntPtr interpolator_, ref int num_vars_, ref int num_points_);

        [DllImport(GIL.DllWindows, CallingConvention = CallingConvention.Cdecl)]
        static extern int melviren_gil_interpolator_set_dependent_data(IntPtr interpolator, int column, int row,
                [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.R8, SizeParamIndex = 4)] double[] data, int dataSize);

        [DllImport(GIL.DllWindows, CallingConvention = CallingConvention.Cdecl)]
        static extern int melviren_gil_interpolator_get_dependent_data_value(IntPtr interpolator, int column, int row, ref double value);

        /// <summary>
        /// Native interpolator handle; IntPtr.Zero selects the managed-list mode set up in the
        /// constructor.
        /// </summary>
        private IntPtr _gilInstance;
        /// <summary>
        /// Column this data occupies in the native table, taken from the variable count at
        /// construction and not changed afterwards.
        /// </summary>
        private int _columnIndex;
        /// <summary>
        /// Chooses which of the two native call families, independent or dependent, every native
        /// operation uses.
        /// </summary>
        private readonly bool _isIndependent;
        /// <summary>
        /// Non-null only when the handle was zero; every member checks it first and then acts as
        /// the matching List&lt;double&gt; operation.
        /// </summary>
        private List<double> _nullVariableInstance;

        /// <summary>
        /// A null variableInstance makes the IndependentVariable check false; the implicit
        /// conversions pass null together with a zero handle.
        /// </summary>
        internal VariableData(IntPtr gilInstance, IVariable variableInstance)
        {
            _gilInstance = gilInstance;

            _isIndependent = variableInstance is IndependentVariable;
            // With a zero handle, the native queries are skipped, _columnIndex stays 0 and values
            // live in the managed list.
            if (gilInstance == IntPtr.Zero)
            {
                _nullVariableInstance = new List<double>();
                return;
            }
            int numVars = 0;
            int numPoints = 0;

            if (_isIndependent)
            {
                melviren_gil_interpolator_get_independent_data_dim(_gilInstance, ref numVars, ref numPoints);
            }
            else
            {
                melviren_gil_interpolator_get_dependent_data_dim(_gilInstance, ref numVars, ref numPoints);
            }
            // numVars as the index places this variable in the next unused column: with two
            // dependent variables already present (numVars 2), this one uses column 2. numPoints
            // is discarded.
            _columnIndex = numVars;
        }
        #region IEnumerable<double> Members

        /// <summary>
        /// Managed mode returns the list's own enumerator; native mode creates a
        /// VariableDataEnumerator bound to the same handle, column and table side.
        /// </summary>
        public IEnumerator<double> GetEnumerator()
        {
            if (_nullVariableInstance != null)
            {
                return _nullVariableInstance.GetEnumerator();
            }
            return new VariableDataEnumerator(_gilInstance, _columnIndex, _isIndependent);
        }

        #endregion

        #region IEnumerator Members

        /// <summary>
        /// The non-generic form makes the same choice, so both enumeration paths see the same data.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            if (_nullVariableInstance != null)
            {
                return _nullVariableInstance.GetEnumerator();
            }
            return new VariableDataEnumerator(_gilInstance, _columnIndex, _isIndependent);
        }

        #endregion
        public void Add(double item)
        {
            if (_nullVariableInstance != null)
            {
                _nullVariableInstance.Add(item);
                return;
            }
            int m = 0;
            int n = 0;

            // Appends by writing one value at row n, the current point count from the dimension
            // query, in this instance's column; m is not used.
            if (_isIndependent)
            {
                melviren_gil_interpolator_get_independent_data_dim(_gilInstance, ref m, ref n);
                melviren_gil_interpolator_set_independent_data(_gilInstance, _columnIndex, n, new double[] { item }, 1);
            }
            else
            {
                melviren_gil_interpolator_get_dependent_data_dim(_gilInstance, ref m, ref n);
                melviren_gil_interpolator_set_dependent_data(_gilInstance, _columnIndex, n, new double[] { item }, 1);
            }
        }
        public void Clear()
        {
            if (_nullVariableInstance != null)
            {
                _nullVariableInstance.Clear();
                return;
            }
            int m = 0;
            int n = 0;

            if (_isIndependent)
            {
                melviren_gil_interpolator_get_independent_data_dim(_gilInstance, ref m, ref n);
            }
            else
            {
                melviren_gil_interpolator_get_dependent_data_dim(_gilInstance, ref m, ref n);
            }

            // Builds n copies of double.MaxValue, the empty-cell marker, and writes them from row
            // 0, overwriting this column up to the reported point count.
            double[] data = new double[n];
            for (int i = 0; i < n; i++)
            {
                data[i] = double.MaxValue;
            }
            if (_isIndependent)
            {
                melviren_gil_interpolator_set_independent_data(_gilInstance, _columnIndex, 0, data, data.Length);
            }
            else
            { 
                melviren_gil_interpolator_set_dependent_data(_gilInstance, _columnIndex, 0, data, data.Length);
            }
        }
        public int Count
        {
            get
            {
                if (_nullVariableInstance != null)
                {
                    return _nullVariableInstance.Count;
                }
                int m = 0;
                int n = 0;
                if (_isIndependent)
                {
                    melviren_gil_interpolator_get_independent_data_dim(_gilInstance, ref m, ref n);
                }
                else
                {
                    melviren_gil_interpolator_get_dependent_data_dim(_gilInstance, ref m, ref n);
                }
                // The dimension query takes no column argument, so this count is the same for
                // every column on that side, not a count of non-marker cells.
                return n;
            }
        }

        public void Insert(int index, double item)
        {
            if (_nullVariableInstance != null)
            {
                _nullVariableInstance.Insert(index, item);
            }
            else
            {
                // Routes a single value through InsertRange so that rows after index shift the
                // same way.
                InsertRange(index, new double[] { item });
            }
        }

        public void InsertRange(int index, IEnumerable<double> collection)
        {
            if (_nullVariableInstance != null)
            {
                _nullVariableInstance.InsertRange(index, collection);
                return;
            }
            int m = 0;
            int n = 0;
            if (_isIndependent)
            {
                melviren_gil_interpolator_get_independent_data_dim(_gilInstance, ref m, ref n);
            }
            else
            {
                melviren_gil_interpolator_get_dependent_data_dim(_gilInstance, ref m, ref n);
            }
            // Rows from index on are read before anything is written, because writing newData
            // first would overwrite the values that must move down.
            double[] newData = collection.ToArray();
            // Only used when index < n, so the negative value produced by an index past n is never
            // applied.
            int restDataSize = n - index;
            bool hasRestDataInList = index < n;
            double[] restData = null;

            if (hasRestDataInList)
            {
                restData = new double[restDataSize];

                int restDataIndex = 0;
                double value= double.MaxValue;
                for (int i = index; i < n; i++)
                {
                    if (_isIndependent)
                    {
                        melviren_gil_interpolator_get_independent_data_value(_gilInstance, _columnIndex, i, ref value);
                    }
                    else
                    {
                        melviren_gil_interpolator_get_dependent_data_value(_gilInstance, _columnIndex, i, ref value);   
                    }

                    
                    // A difference below double.Epsilon means the cell holds double.MaxValue, so
                    // only the values before it are carried. For column [1,2,3,Max,Max] with n = 5
                    // and index 1, the loop collects 2 and 3, hits the marker at i = 3, and
                    // resizes restData to 3 - 1 = 2 items.
                    if (Math.Abs(value- double.MaxValue) < double.Epsilon)
                    {
                        restDataSize = i - index;
                        // A marker right at index means nothing follows to shift, so only the new
                        // values are written.
                        if (restDataSize == 0)
                        {
                            restData = null;
                            break;
                        }
                        Array.Resize(ref restData, restDataSize);

                        break;
                    }

                    restData[restDataIndex++] = value;
                }
            }
            // New values go at index, then the saved tail goes right after them. Continuing the
            // example, inserting [9] writes 9 at row 1 and [2,3] at rows 2 and 3, giving
            // [1,9,2,3,Max]. Without any marker, the whole tail from index to n - 1 moves, and its
            // last values land past row n - 1.
            if (_isIndependent)
            {
                melviren_gil_interpolator_set_independent_data(_gilInstance, _columnIndex, index, newData, newData.Length);
                if (restData != null)
                {
                    melviren_gil_interpolator_set_independent_data(_gilInstance, _columnIndex, index + newData.Length, restData, restData.Length);
                }

            }
            else
            {
                melviren_gil_interpolator_set_dependent_data(_gilInstance, _columnIndex, index, newData, newData.Length);
                if (restData != null)
                {
                    melviren_gil_interpolator_set_dependent_data(_gilInstance, _columnIndex, index + newData.Length, restData, restData.Length);
                }
            }
        }

        public double this[int index]
        {
            get
            {
                if (_nullVariableInstance != null)
                {
                    return _nullVariableInstance[index];
                }
                // Starts as the empty marker; index is passed to the native call as given.
                double value = double.MaxValue;
                if (_isIndependent)
                    melviren_gil_interpolator_get_independent_data_value(_gilInstance, _columnIndex, index, ref value);
                else
                    melviren_gil_interpolator_get_dependent_data_value(_gilInstance, _columnIndex, index, ref value);

                return value;
            }
            set
            {
                if (_nullVariableInstance != null)
                {
                    _nullVariableInstance[index] = value;
                    return;
                }

                // Writes one value at the given row, replacing it rather than shifting like Insert
                // does.
                if (_isIndependent)
                    melviren_gil_interpolator_set_independent_data(_gilInstance, _columnIndex, index, new double[] { value }, 1);
                else
                    melviren_gil_interpolator_set_dependent_data(_gilInstance, _columnIndex, index, new double[] { value }, 1);
            }
        }

        /// <summary>
        /// Builds a managed-mode instance with a zero handle and no variable, then copies the array
        /// in order, so the result is tied to no native table.
        /// </summary>
        public static implicit operator VariableData(double[] doubleEnumerable)
        {
            VariableData result = new VariableData(IntPtr.Zero, null);
            result.InsertRange(0, doubleEnumerable);
            return result;
        }
        /// <summary>
        /// Same as the array conversion: copies the list's current contents, in order, into a new
        /// managed-mode instance.
        /// </summary>
        public static implicit operator VariableData(List<double> doubleEnumerable)
        {
            VariableData result = new VariableData(IntPtr.Zero, null);
            result.InsertRange(0, doubleEnumerable);
            return result;
        }
    }
}
