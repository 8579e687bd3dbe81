/*
 * Holds a grid shape of column count, row count and spacing, readable and writable through getter
 * and setter methods. As a record, it compares equal to another Metrics when all three fields
 * match. ToString builds record-style text from looked-up fragments and the three values.
 * CloneValue and Deconstruct give a copy or the separate parts.
 */
using System.Text;
using System.Runtime.CompilerServices;

sealed record Metrics
{
    int columns;
    int rows;
    double spacing;

    public Metrics(int columns, int rows, double spacing)
    {
        this.columns = columns;
        this.rows = rows;
        this.spacing = spacing;
    }

    public int GetColumns()
    {
        return columns;
    }

    public void SetColumns(int value)
    {
        columns = value;
    }

    public int GetRows()
    {
        return rows;
    }

    public void SetRows(int value)
    {
        rows = value;
    }

    public double GetSpacing()
    {
        return spacing;
    }

    public void SetSpacing(double value)
    {
        spacing = value;
    }

    public override string ToString()
    {
        var builder = new StringBuilder(EmbeddedStrings.Lookup(-628535532));
        builder.Append(EmbeddedStrings.Lookup(-628535539));
        // AppendMembers here always returns true, so a space always goes before the closing brace.
        if (AppendMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }

    protected bool AppendMembers(StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException when the stack is nearly exhausted, which
        // stops deep nested printing before it overflows the stack.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append(EmbeddedStrings.Lookup(-628535501));
        builder.Append(GetColumns().ToString());
        builder.Append(EmbeddedStrings.Lookup(-628535467));
        builder.Append(GetRows().ToString());
        builder.Append(EmbeddedStrings.Lookup(-628535479));
        builder.Append(GetSpacing().ToString());
        return true;
    }

    /// <summary>
    /// Uses the record copy constructor, so the clone starts with the same columns, rows and
    /// spacing and can then be changed on its own.
    /// </summary>
    public Metrics CloneValue()
    {
        return new Metrics(this);
    }

    /// <summary>
    /// Lets callers write var (c, r, s) = metrics to get all three values at once.
    /// </summary>
    public void Deconstruct(out int columns, out int rows, out double spacing)
    {
        columns = GetColumns();
        rows = GetRows();
        spacing = GetSpacing();
    }
}
