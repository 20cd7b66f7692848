using System;
using System.Collections;
using System.Windows.Forms;

namespace WindowsApplication1
{
    /// <summary>
    /// Orders ListView rows by the text of SortColumn in Order's direction, and not at all when
    /// Order is None. Texts that are both whole numbers, such as priorities, order as numbers.
    /// </summary>
    public class ListViewColumnSorter : IComparer
    {
        public int SortColumn = 0;
        public SortOrder Order = SortOrder.Ascending;

        public int Compare(object x, object y)
        {
            if (Order == SortOrder.None)
            {
                return 0;
            }
            string sX = ColumnText((ListViewItem)x);
            string sY = ColumnText((ListViewItem)y);
            int iX, iY;
            int result;
            if (int.TryParse(sX, out iX) && int.TryParse(sY, out iY))
            {
                result = iX.CompareTo(iY);
            }
            else
            {
                result = string.Compare(sX, sY, StringComparison.CurrentCultureIgnoreCase);
            }
            return Order == SortOrder.Descending ? -result : result;
        }

        private string ColumnText(ListViewItem li)
        {
            return SortColumn < li.SubItems.Count ? li.SubItems[SortColumn].Text : "";
        }
    }
}
