using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using TordaRo.Core;
using TordaRo.Erp;
using TordaRo.Erp.Sql;

namespace TordaRo.UI
{
    internal static class ChooseServerDialog
    {
        public static List<DiscoveredServer> Distinct(IEnumerable<DiscoveredServer> servers) { throw new NotImplementedException(); }
        public static DiscoveredServer Choose(IWin32Window owner, string erpName, List<DiscoveredServer> choices) { throw new NotImplementedException(); }
    }
}
