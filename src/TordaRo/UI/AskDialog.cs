using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using TordaRo.Core;
using TordaRo.Erp;
using TordaRo.Erp.Sql;

namespace TordaRo.UI
{
    internal static class AskDialog
    {
        public static bool Ask(IWin32Window owner, string title, string text, string yes, string no = null, Color? accent = null) { throw new NotImplementedException(); }
    }
}
