/*
 * Treats a matrix as a table whose first HeaderRows rows and HeaderCols columns are headers, so
 * fills, text operators, counting, searching, lookups and sorting act on the body cells past them.
 * Create, ToMatrix and Apply work on copies. Fill, FillRow, FillCol and Resize edit the held
 * matrix in place and then call Change on it. Matrix results from functions are rewrapped as
 * tables that keep the header counts, swapping them when transposed. Indices taken from callers
 * are 1-based, while the loops inside are 0-based.
 */
using System;
using System.Collections.Generic;

namespace Calcpad.Core;

internal sealed class Table : ArrayValue
{
    internal int HeaderRows { get; }
    internal int HeaderCols { get; }

    internal int RowCount => _data.RowCount;
    internal int ColCount => _data.ColCount;

    internal RealValue this[int row, int col] => _data[row, col];

    /// <summary>
    /// Data hands out this same matrix rather than a copy, so edits made through it show up in the
    /// table.
    /// </summary>
    private readonly Matrix _data;

    private Table(Matrix data, int headerRows, int headerCols)
    {
        _data = data;
        HeaderRows = headerRows;
        HeaderCols = headerCols;
    }

    internal static Table Create(Matrix matrix, int headerRows, int headerCols) =>
        new(Copy(matrix), headerRows, headerCols);

    /// <summary>
    /// A cell counts as a header when it lies in any header row or any header column. With one
    /// header row and one header column, cells (0,3) and (2,0) are both headers.
    /// </summary>
    internal bool IsHeader(int row, int col) => row < HeaderRows || col < HeaderCols;

    internal Matrix ToMatrix() => Copy(_data);

    internal Matrix Data => _data;

    /// <summary>
    /// Only body cells are overwritten, and the header labels stay as they were.
    /// </summary>
    internal Table Fill(RealValue value)
    {
        for (var i = BodyRow; i < RowCount; i++)
        {
            for (var j = BodyCol; j < ColCount; j++) _data[i, j] = value;
        }
        _data.Change();
        return this;
    }

    internal Table FillRow(int i, RealValue value)
    {
        _data.FillRow(i, value);
        _data.Change();
        return this;
    }

    internal Table FillCol(int j, RealValue value)
    {
        _data.FillCol(j, value);
        _data.Change();
        return this;
    }

    internal Table Resize(int m, int n)
    {
        _data.Resize(m, n);
        _data.Change();
        return this;
    }

    /// <summary>
    /// The function receives a copy, so it cannot alter this table.
    /// </summary>
    internal Value Apply(Func<Matrix, Value> f, bool transpose = false) =>
        Wrap(f(ToMatrix()), transpose);

    /// <summary>
    /// Transposing turns rows into columns, so the header counts swap: 1 header row and 2 header
    /// columns become 2 header rows and 1 header column.
    /// </summary>
    internal Value Wrap(Value result, bool transpose = false)
    {
        if (!result.IsMatrix) return result;
        var matrix = Copy((Matrix)result);
        return transpose
            ? new Table(matrix, HeaderCols, HeaderRows)
            : new Table(matrix, HeaderRows, HeaderCols);
    }

    /// <summary>
    /// isStringFirst keeps the operand order, which matters for the ordering operators, since s
    /// &lt; x differs from x &lt; s.
    /// </summary>
    internal Table EvaluateTextOperator(char op, RealValue s, bool isStringFirst) =>
        ApplyToBody((x, _, _) => isStringFirst
            ? EvaluateCells(op, s, x)
            : EvaluateCells(op, x, s));

    internal Table EvaluateTextOperator(char op, Table b)
    {
        // Both tables must match in full size, headers included, because cells are paired by
        // position.
        if (RowCount != b.RowCount || ColCount != b.ColCount) throw Exceptions.MatrixDimensions();
        return ApplyToBody((x, i, j) => EvaluateCells(op, x, b._data[i, j]));
    }

    /// <summary>
    /// Builds a new table from a copy, leaving this one unchanged. Header cells carry over as they
    /// are.
    /// </summary>
    private Table ApplyToBody(Func<RealValue, int, int, RealValue> f)
    {
        var result = ToMatrix();
        for (var i = BodyRow; i < RowCount; i++)
        {
            for (var j = BodyCol; j < ColCount; j++) result[i, j] = f(result[i, j], i, j);
        }
        return new Table(result, HeaderRows, HeaderCols);
    }

    private static RealValue EvaluateCells(char op, RealValue a, RealValue b)
    {
        // The operators are defined only when both operands are strings. The error text quotes
        // string operands so they can be told apart from numbers.
        if (!a.IsString || !b.IsString)
        {
            var first = a.IsString ? $"\"{a.Text}\"" : a.ToString();
            var second = b.IsString ? $"\"{b.Text}\"" : b.ToString();
            throw Exceptions.InvalidOperation($"{first} {op} {second}");
        }
        return op switch
        {
            '+' => a + b,
            '<' => a < b,
            '>' => a > b,
            '≤' => a <= b,
            '≥' => a >= b,
            '≡' => a == b,
            '≠' => a != b,
            _ => throw Exceptions.InvalidOperation(
                $"{(a.IsString ? $"\"{a.Text}\"" : a.ToString())} {op} {(b.IsString ? $"\"{b.Text}\"" : b.ToString())}")
        };
    }

    internal Table SortRows(int j, bool reverse) =>
        new(_data.ReorderRows(GetRowOrder(j, reverse)), HeaderRows, HeaderCols);

    internal Vector OrderRows(int j, bool reverse) =>
        HpVector.FromIndexes(GetRowOrder(j, reverse));

    internal Table SortCols(int i, bool reverse) =>
        new(_data.ReorderCols(GetColOrder(i, reverse)), HeaderRows, HeaderCols);

    internal Vector OrderCols(int i, bool reverse) =>
        HpVector.FromIndexes(GetColOrder(i, reverse));

    /// <summary>
    /// j is a 1-based column index, and the sort key is that column's body cells.
    /// </summary>
    private int[] GetRowOrder(int j, bool reverse)
    {
        if (j < 1 || j > ColCount) throw Exceptions.IndexOutOfRange(j.ToString());
        var m = RowCount;
        // Clamping keeps the body length non-negative when the header count exceeds the row count.
        var h = Math.Min(HeaderRows, m);
        var body = new RealValue[m - h];
        for (var i = h; i < m; i++) body[i - h] = _data[i, j - 1];
        return GetOrder(body, h, reverse);
    }

    private int[] GetColOrder(int i, bool reverse)
    {
        if (i < 1 || i > RowCount) throw Exceptions.IndexOutOfRange(i.ToString());
        var n = ColCount;
        var h = Math.Min(HeaderCols, n);
        var body = new RealValue[n - h];
        for (var j = h; j < n; j++) body[j - h] = _data[i - 1, j];
        return GetOrder(body, h, reverse);
    }

    /// <summary>
    /// Header positions keep their places at the front, and body positions are shifted by h. With h
    /// = 1 and ind = [2,0,1], the order is [0,3,1,2].
    /// </summary>
    private static int[] GetOrder(RealValue[] body, int h, bool reverse)
    {
        // An empty body skips building a vector and gives an order made up of header positions
        // only.
        var ind = body.Length > 0 ? new Vector(body).GetOrderIndexes(reverse, -1) : Array.Empty<int>();
        var order = new int[h + ind.Length];
        for (var i = 0; i < h; i++) order[i] = i;
        for (var i = 0; i < ind.Length; i++) order[h + i] = h + ind[i];
        return order;
    }

    /// <summary>
    /// First 0-based body row. Clamping makes loops starting here run zero times when every row is
    /// a header.
    /// </summary>
    private int BodyRow => Math.Min(HeaderRows, RowCount);

    private int BodyCol => Math.Min(HeaderCols, ColCount);

    internal RealValue Count(RealValue value)
    {
        var count = 0;
        for (var i = BodyRow; i < RowCount; i++)
        {
            for (var j = BodyCol; j < ColCount; j++)
            {
                if (Vector.Relate(_data[i, j], value, Vector.Relation.Equal)) count++;
            }
        }
        return new RealValue((double)count);
    }

    internal Matrix FindAll(RealValue value, Vector.Relation rel)
    {
        var found = new List<(int row, int col)>();
        for (var i = BodyRow; i < RowCount; i++)
        {
            for (var j = BodyCol; j < ColCount; j++)
            {
                if (Vector.Relate(_data[i, j], value, rel)) found.Add((i + 1, j + 1));
            }
        }
        // Row 0 holds 1-based row indices and row 1 holds 1-based column indices, one column per
        // match. With no match the result is still 2×1, with nothing written into it.
        var result = new Matrix(2, Math.Max(found.Count, 1));
        for (var i = 0; i < found.Count; i++)
        {
            result[0, i] = new RealValue((double)found[i].row);
            result[1, i] = new RealValue((double)found[i].col);
        }
        return result;
    }

    /// <summary>
    /// Scans body cells row by row from the 1-based start (i, j), including the start cell, and
    /// returns the first equal cell as a 1-based [row, col]. With no match it returns new
    /// Vector(2).
    /// </summary>
    internal Vector Search(RealValue value, int i, int j)
    {
        var bodyRow = BodyRow;
        var bodyCol = BodyCol;
        // A start inside the header rows moves to the first body row, beginning at its first
        // column.
        if (i <= bodyRow)
        {
            i = bodyRow + 1;
            j = 1;
        }
        var rows = RowCount;
        var cols = ColCount;
        for (; i <= rows; i++)
        {
            // j - 1 gives the 0-based column, raised to bodyCol so header columns are skipped.
            // With one header column and j = 1, scanning starts at column 1.
            for (var col = Math.Max(j - 1, bodyCol); col < cols; col++)
            {
                if (Vector.Relate(_data[i - 1, col], value, Vector.Relation.Equal))
                    return new Vector(new[] { new RealValue((double)i), new RealValue((double)(col + 1)) });
            }
            // Only the first row scanned starts at column j. Every later row starts again at the
            // first body column.
            j = 1;
        }
        return new Vector(2);
    }

    /// <summary>
    /// Tests row i1 in each body column, collects the row i2 value wherever the relation holds, and
    /// returns those values in column order.
    /// </summary>
    internal Vector HLookup(RealValue value, int i1, int i2, Vector.Relation rel)
    {
        var m = RowCount;
        if (i1 > m) throw Exceptions.IndexOutOfRange(i1.ToString());
        if (i2 > m) throw Exceptions.IndexOutOfRange(i2.ToString());
        var result = new List<RealValue>();
        for (var j = BodyCol; j < ColCount; j++)
        {
            if (Vector.Relate(_data[i1 - 1, j], value, rel)) result.Add(_data[i2 - 1, j]);
        }
        return new Vector(result.ToArray());
    }

    /// <summary>
    /// Does the same down body rows, testing column j1 and collecting values from column j2.
    /// </summary>
    internal Vector VLookup(RealValue value, int j1, int j2, Vector.Relation rel)
    {
        var n = ColCount;
        if (j1 > n) throw Exceptions.IndexOutOfRange(j1.ToString());
        if (j2 > n) throw Exceptions.IndexOutOfRange(j2.ToString());
        var result = new List<RealValue>();
        for (var i = BodyRow; i < RowCount; i++)
        {
            if (Vector.Relate(_data[i, j1 - 1], value, rel)) result.Add(_data[i, j2 - 1]);
        }
        return new Vector(result.ToArray());
    }

    /// <summary>
    /// Copies element by element into a new matrix, so later writes to one matrix do not reach the
    /// other.
    /// </summary>
    private static Matrix Copy(Matrix matrix)
    {
        var rows = matrix.RowCount;
        var cols = matrix.ColCount;
        var copy = new Matrix(rows, cols);
        for (var i = 0; i < rows; i++)
        {
            for (var j = 0; j < cols; j++) copy[i, j] = matrix[i, j];
        }
        return copy;
    }

    public override string ToString() => $"table[{RowCount}×{ColCount}]";
}
