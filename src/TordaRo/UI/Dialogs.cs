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

    internal static class AskDialog
    {
        public static bool Ask(IWin32Window owner, string title, string text, string yes, string no = null, Color? accent = null) { throw new NotImplementedException(); }
    }

    internal static class ChooseServerDialog
    {
        public static List<DiscoveredServer> Distinct(IEnumerable<DiscoveredServer> servers) { throw new NotImplementedException(); }
        public static DiscoveredServer Choose(IWin32Window owner, string erpName, List<DiscoveredServer> choices) { throw new NotImplementedException(); }
    }

    internal sealed class DiscoveryForm : Form
    {
        public DiscoveryForm(IErpProvider provider, ErpConnectionSettings login) { }
        public DiscoveredServer Selected { get; private set; }
    }
}
