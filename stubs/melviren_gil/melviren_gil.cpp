// A small working replacement of the native Melviren GIL library, which can't be had here.
// It holds the interpolator's independent and dependent tables and really interpolates them:
// nearest neighbour, linear (radial basis phi(r) = r plus a linear polynomial) and radial basis
// (phi(r) = sqrt(r^2 + 1) plus a linear polynomial). Only the functions that the wrapper calls.
#include <cfloat>
#include <cmath>
#include <map>
#include <string>
#include <utility>
#include <vector>

namespace
{
enum Status { SUCCESS = 0, FAILURE = 1 };
enum Algorithm { None = 0, NearestNeighbor = 1, Linear = 2, RadialBasisMAPDL = 3 };

struct Table
{
    std::vector<std::vector<double>> columns;
    int rows = 0;
    std::map<int, std::string> names;
};

struct Interpolator
{
    Table independent, dependent;
    std::map<int, std::pair<double, double>> ranges;
    std::vector<double> defaults;
    int algorithm = None;
    std::string message;
    bool initialized = false;
    std::vector<double> scale;             // one per independent variable
    std::vector<std::vector<double>> points, values; // complete rows, scaled
    std::vector<std::vector<double>> weights;        // one row per basis term, one column per dependent
};

int fail(Interpolator* gil, const std::string& message)
{
    gil->message = message;
    return FAILURE;
}

int set_data(Table& table, int column, int row, const double* data, int size)
{
    if (column < 0 || row < 0 || size < 0)
        return FAILURE;
    if (column >= (int)table.columns.size())
        table.columns.resize(column + 1, std::vector<double>(table.rows, DBL_MAX));
    if (row + size > table.rows)
    {
        table.rows = row + size;
        for (auto& c : table.columns)
            c.resize(table.rows, DBL_MAX);
    }
    for (int i = 0; i < size; ++i)
        table.columns[column][row + i] = data[i];
    return SUCCESS;
}

int get_value(const Table& table, int column, int row, double* value)
{
    if (column < 0 || row < 0 || column >= (int)table.columns.size() || row >= table.rows)
        return FAILURE;
    *value = table.columns[column][row];
    return SUCCESS;
}

int get_name(const Table& table, int column, const char** name)
{
    auto it = table.names.find(column);
    if (it == table.names.end())
        return FAILURE;
    *name = it->second.c_str();
    return SUCCESS;
}

double distance(const Interpolator* gil, const double* a, const double* b)
{
    double sum = 0;
    for (size_t j = 0; j < gil->scale.size(); ++j)
    {
        double d = (a[j] - b[j]) / gil->scale[j];
        sum += d * d;
    }
    return std::sqrt(sum);
}

double basis(int algorithm, double r)
{
    return algorithm == Linear ? r : std::sqrt(r * r + 1);
}

// Solves a x = b in place for every column of b, Gaussian elimination with partial pivoting.
bool solve(std::vector<std::vector<double>>& a, std::vector<std::vector<double>>& b)
{
    int n = (int)a.size();
    double largest = 0;
    for (auto& row : a)
        for (double v : row)
            largest = std::fmax(largest, std::fabs(v));
    for (int k = 0; k < n; ++k)
    {
        int pivot = k;
        for (int i = k + 1; i < n; ++i)
            if (std::fabs(a[i][k]) > std::fabs(a[pivot][k]))
                pivot = i;
        if (std::fabs(a[pivot][k]) <= 1e-12 * largest)
            return false;
        std::swap(a[k], a[pivot]);
        std::swap(b[k], b[pivot]);
        for (int i = k + 1; i < n; ++i)
        {
            double f = a[i][k] / a[k][k];
            for (int j = k; j < n; ++j)
                a[i][j] -= f * a[k][j];
            for (size_t j = 0; j < b[i].size(); ++j)
                b[i][j] -= f * b[k][j];
        }
    }
    for (int k = n - 1; k >= 0; --k)
        for (size_t j = 0; j < b[k].size(); ++j)
        {
            for (int i = k + 1; i < n; ++i)
                b[k][j] -= a[k][i] * b[i][j];
            b[k][j] /= a[k][k];
        }
    return true;
}
}

extern "C"
{
void* melviren_gil_interpolator_new() { return new Interpolator(); }

void* melviren_gil_interpolator_delete(void* gil)
{
    delete (Interpolator*)gil;
    return nullptr;
}

int melviren_gil_interpolator_get_last_message(void* gil, const char** message)
{
    *message = ((Interpolator*)gil)->message.c_str();
    return SUCCESS;
}

int melviren_gil_interpolator_get_independent_data_dim(void* gil, int* num_vars, int* num_points)
{
    *num_vars = (int)((Interpolator*)gil)->independent.columns.size();
    *num_points = ((Interpolator*)gil)->independent.rows;
    return SUCCESS;
}

int melviren_gil_interpolator_get_dependent_data_dim(void* gil, int* num_vars, int* num_points)
{
    *num_vars = (int)((Interpolator*)gil)->dependent.columns.size();
    *num_points = ((Interpolator*)gil)->dependent.rows;
    return SUCCESS;
}

int melviren_gil_interpolator_set_independent_data(void* gil, int column, int row, const double* data, int size)
{
    return set_data(((Interpolator*)gil)->independent, column, row, data, size);
}

int melviren_gil_interpolator_set_dependent_data(void* gil, int column, int row, const double* data, int size)
{
    return set_data(((Interpolator*)gil)->dependent, column, row, data, size);
}

int melviren_gil_interpolator_get_independent_data_value(void* gil, int column, int row, double* value)
{
    return get_value(((Interpolator*)gil)->independent, column, row, value);
}

int melviren_gil_interpolator_get_dependent_data_value(void* gil, int column, int row, double* value)
{
    return get_value(((Interpolator*)gil)->dependent, column, row, value);
}

int melviren_gil_interpolator_set_independent_name(void* gil, int column, const char* name)
{
    ((Interpolator*)gil)->independent.names[column] = name;
    return SUCCESS;
}

int melviren_gil_interpolator_set_dependent_name(void* gil, int column, const char* name)
{
    ((Interpolator*)gil)->dependent.names[column] = name;
    return SUCCESS;
}

int melviren_gil_interpolator_get_independent_name(void* gil, int column, const char** name)
{
    return get_name(((Interpolator*)gil)->independent, column, name);
}

int melviren_gil_interpolator_get_dependent_name(void* gil, int column, const char** name)
{
    return get_name(((Interpolator*)gil)->dependent, column, name);
}

int melviren_gil_interpolator_set_independent_data_range(void* gil, int column, double lower, double upper)
{
    ((Interpolator*)gil)->ranges[column] = {lower, upper};
    return SUCCESS;
}

int melviren_gil_interpolator_set_default_independent_value(void* gil, int column, double value)
{
    auto& defaults = ((Interpolator*)gil)->defaults;
    if (column < 0)
        return FAILURE;
    if (column >= (int)defaults.size())
        defaults.resize(column + 1, 0);
    defaults[column] = value;
    return SUCCESS;
}

int melviren_gil_interpolator_get_default_independent_values(void* gil, double* defaults)
{
    auto* g = (Interpolator*)gil;
    for (size_t j = 0; j < g->independent.columns.size(); ++j)
        defaults[j] = j < g->defaults.size() ? g->defaults[j] : 0;
    return SUCCESS;
}

int melviren_gil_interpolator_set_algorithm_type(void* gil, int algorithm)
{
    auto* g = (Interpolator*)gil;
    if (algorithm < None || algorithm > RadialBasisMAPDL)
        return fail(g, "Unknown algorithm type " + std::to_string(algorithm));
    g->algorithm = algorithm;
    return SUCCESS;
}

int melviren_gil_interpolator_initialize(void* gil)
{
    auto* g = (Interpolator*)gil;
    g->initialized = false;
    const Table &in = g->independent, &out = g->dependent;
    if (g->algorithm == None)
        return fail(g, "No interpolation algorithm is set");
    if (in.columns.empty() || out.columns.empty())
        return fail(g, "There must be at least one independent and one dependent variable");
    if (in.rows != out.rows)
        return fail(g, "The independent data has " + std::to_string(in.rows) + " rows, the dependent data " + std::to_string(out.rows));
    int d = (int)in.columns.size(), m = (int)out.columns.size();
    g->points.clear();
    g->values.clear();
    for (int r = 0; r < in.rows; ++r)
    {
        std::vector<double> p, v;
        for (auto& c : in.columns)
            p.push_back(c[r]);
        for (auto& c : out.columns)
            v.push_back(c[r]);
        bool complete = true;
        for (double x : p)
            complete = complete && x != DBL_MAX;
        for (double x : v)
            complete = complete && x != DBL_MAX;
        if (complete)
        {
            g->points.push_back(p);
            g->values.push_back(v);
        }
    }
    int n = (int)g->points.size();
    if (n == 0)
        return fail(g, "No row holds a value for every variable");
    g->scale.assign(d, 1);
    for (int j = 0; j < d; ++j)
    {
        double lo = g->points[0][j], hi = lo;
        for (auto& p : g->points)
            lo = std::fmin(lo, p[j]), hi = std::fmax(hi, p[j]);
        auto range = g->ranges.find(j);
        double width = range != g->ranges.end() ? range->second.second - range->second.first : hi - lo;
        if (width != 0)
            g->scale[j] = std::fabs(width);
    }
    if (g->algorithm != NearestNeighbor)
    {
        int size = n + d + 1;
        std::vector<std::vector<double>> a(size, std::vector<double>(size, 0)), b(size, std::vector<double>(m, 0));
        for (int i = 0; i < n; ++i)
        {
            for (int k = 0; k < n; ++k)
                a[i][k] = basis(g->algorithm, distance(g, g->points[i].data(), g->points[k].data()));
            a[i][n] = a[n][i] = 1;
            for (int j = 0; j < d; ++j)
                a[i][n + 1 + j] = a[n + 1 + j][i] = g->points[i][j] / g->scale[j];
            b[i] = g->values[i];
        }
        if (!solve(a, b))
            return fail(g, "The interpolation system can't be solved: two rows at one point, or points that don't span the variables");
        g->weights = b;
    }
    g->initialized = true;
    return SUCCESS;
}

int melviren_gil_interpolator_multiple_query(void* gil, const double* points, int num_points, int num_vars, double* results)
{
    auto* g = (Interpolator*)gil;
    if (!g->initialized)
        return fail(g, "The interpolator is not initialized");
    int d = (int)g->scale.size(), n = (int)g->points.size(), m = (int)g->values[0].size();
    if (num_vars != d)
        return fail(g, "The query has " + std::to_string(num_vars) + " variables, the interpolator " + std::to_string(d));
    for (int q = 0; q < num_points; ++q)
    {
        const double* x = points + (size_t)q * num_vars;
        double* result = results + (size_t)q * m;
        if (g->algorithm == NearestNeighbor)
        {
            int nearest = 0;
            for (int i = 1; i < n; ++i)
                if (distance(g, x, g->points[i].data()) < distance(g, x, g->points[nearest].data()))
                    nearest = i;
            for (int k = 0; k < m; ++k)
                result[k] = g->values[nearest][k];
            continue;
        }
        for (int k = 0; k < m; ++k)
        {
            double sum = g->weights[n][k];
            for (int i = 0; i < n; ++i)
                sum += g->weights[i][k] * basis(g->algorithm, distance(g, x, g->points[i].data()));
            for (int j = 0; j < d; ++j)
                sum += g->weights[n + 1 + j][k] * x[j] / g->scale[j];
            result[k] = sum;
        }
    }
    return SUCCESS;
}
}
