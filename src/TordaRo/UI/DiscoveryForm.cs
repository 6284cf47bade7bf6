using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using TordaRo.Core;
using TordaRo.Erp;
using TordaRo.Erp.Sql;

namespace TordaRo.UI
{
    internal sealed class DiscoveryForm : Form
    {
        public DiscoveryForm(IErpProvider provider, ErpConnectionSettings login) { }
        public DiscoveredServer Selected { get; private set; }
    }
}
