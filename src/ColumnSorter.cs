using System;
using System.Collections;
using System.Windows.Forms;

/// <summary>
/// Compares two rows of lvResult by the text of one sub-item: as numbers when both are numbers,
/// else as text ignoring case. SortOrder.None keeps the order in which the rows were added.
/// </summary>
public class ColumnSorter : IComparer
{
    private int sortColumn;
    private SortOrder sortOrder = SortOrder.None;

    public int GetSortColumn()
    {
        return sortColumn;
    }

    public void SetSortColumn(int column)
    {
        sortColumn = column;
    }

    public SortOrder GetSortOrder()
    {
        return sortOrder;
    }

    public void SetSortOrder(SortOrder order)
    {
        sortOrder = order;
    }

    public int Compare(object x, object y)
    {
        if (sortOrder == SortOrder.None)
        {
            return 0;
        }
        string first = SortText((ListViewItem)x);
        string second = SortText((ListViewItem)y);
        double firstNumber, secondNumber;
        int result = double.TryParse(first, out firstNumber) && double.TryParse(second, out secondNumber)
            ? firstNumber.CompareTo(secondNumber)
            : string.Compare(first, second, StringComparison.OrdinalIgnoreCase);
        return sortOrder == SortOrder.Descending ? -result : result;
    }

    /// <summary>
    /// Only established rows have the RTT columns; a shorter row counts as empty text there.
    /// </summary>
    private string SortText(ListViewItem item)
    {
        return sortColumn < item.SubItems.Count ? item.SubItems[sortColumn].Text : string.Empty;
    }
}
