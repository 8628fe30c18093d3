namespace Melviren.GIL.Interop;

public class GeneralInterpolationLibraryQuery
{
    private Dictionary<string, QueryVariable> _queryVariableColl = new Dictionary<string, QueryVariable>();
    
    public GeneralInterpolationLibraryQuery()
    {
    }

    /// <summary>
    /// Copies each variable's data, so adding columns to the copy leaves the source query
    /// unchanged.
    /// </summary>
    public GeneralInterpolationLibraryQuery(GeneralInterpolationLibraryQuery gilQuery)
    {
        foreach (var name in gilQuery.QueryNames)
        {
            AddQueryVariable(name, gilQuery.GetQueryVariable(name).Data);
        }
    }

    /// <summary>
    /// Creates a query variable for use in the interpolator query. If the query
    /// variable size is different from previous allocated query variables an exception is raised.
    /// 
    /// The purpose of this is to allow all query arrays to be the same length for effecient query
    /// calculations.
    /// </summary>
    /// <param name="variableName"></param>
    /// <param name="data"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentException"></exception>
    /// <exception cref="IndexOutOfRangeException"></exception>
    public QueryVariable AddQueryVariable(string variableName, IEnumerable<double> data)
    {
        // Duplicate names are rejected before any length check.
        if (QueryNames.Contains(variableName))
        {
            throw new ArgumentException("The query variable already exists", variableName);
        }
        var dataOut = data.ToList();
        // The first variable added sets the row count, and every later one must match it. Example:
        // after a 3-element column, a 4-element one throws.
        if (ColumnCount > 0)
        {
            if (dataOut.Count() != RowCount)
            {
                throw new IndexOutOfRangeException($"The data length is inconsistent for this query, must be size {this.RowCount}");
            }
        }

        _queryVariableColl[variableName] = new QueryVariable(variableName, dataOut);
        return _queryVariableColl[variableName];
    }

    /// <summary>
    /// Gets a query variable by name
    /// </summary>
    public QueryVariable GetQueryVariable(string variableName)
    {
        return _queryVariableColl[variableName];
    }
    public List<String> QueryNames => _queryVariableColl.Select(entry => entry.Key).ToList();

    /// <summary>
    /// Breaks out the query so that we can pass the contiguous data into the query engine.
    /// </summary>
    public double[,] GetQueryData(IEnumerable<string> variableOrder)
    {
        // The row count is taken from the first stored variable, so at least one variable must
        // exist or ElementAt throws.
        var rows = this._queryVariableColl.ElementAt(0).Value.Data.Count;
        var cols = variableOrder.Count();
        double[,] dataQuery = new double[rows, cols];
        
        for (int i = 0; i < rows; i++)
        {
            int j = 0;
            // Avoids enumerating a lazy sequence again on every row. Every name must be a key in
            // the collection, or the lookup throws.
            var columns = (variableOrder as IList<string>) ?? variableOrder.ToList();
            // Columns follow variableOrder, not insertion order. Example: order ["x","y"] with 3
            // rows gives a 3x2 array where [i,0] is x[i].
            foreach (var name in columns)
            {
                dataQuery[i,j++] = this._queryVariableColl[name].Data[i];
            }
        }

        return dataQuery;
    }
    
    /// <summary>
    /// Zero when no variables exist, so the empty case does not reach ElementAt(0).
    /// </summary>
    public int RowCount => ColumnCount == 0 ? 0 : this._queryVariableColl.ElementAt(0).Value.Data.Count;
    public int ColumnCount => this._queryVariableColl.Count;
}
