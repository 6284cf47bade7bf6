using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using TordaRo.Core;
using TordaRo.Erp;
using TordaRo.Erp.Sql;

namespace TordaRo.UI
{
    internal static class GridSorting
    {
        public static void Enable(DataGridView grid, Func<DataGridViewRow, string, IComparable> key) { throw new NotImplementedException(); }
        public static IComparable Number(string text) { throw new NotImplementedException(); }
    }
}
