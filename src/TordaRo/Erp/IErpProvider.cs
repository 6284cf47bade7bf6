using System.Data.SqlClient;
using System.Threading;
using TordaRo.Core;

namespace TordaRo.Erp
{
    /// <summary>Ένα ERP φαρμακείου από το οποίο διαβάζονται τα τιμολόγια ταμείων.</summary>
    internal interface IErpProvider
    {
        string Id { get; }
        string DisplayName { get; }
        bool IsImplemented { get; }
        /// <summary>Ονόματα instance του SQL Server που εγκαθιστά το ERP.</summary>
        string[] KnownInstanceNames { get; }
        /// <summary>Η βάση, αν είναι του ERP, με την τελευταία της δραστηριότητα· αλλιώς null.</summary>
        ErpDatabaseCandidate ProbeDatabase(SqlConnection masterConnection, string database);
        ErpMonthResult ReadMonth(ErpConnectionSettings connection, ReferenceMonth month, CancellationToken cancellation);
    }

    /// <summary>Από πού προέκυψε ένας κωδικός ΦΣΑ. Οι πάροχοι χρησιμοποιούν και άλλα ονόματα για τις ίδιες πηγές.</summary>
    internal enum CodeSource
    {
        None,
        ErpFund,
        ErpCategory,
        BuiltInRule,
        User,
        Rule = BuiltInRule,
        FromText = BuiltInRule,
        FromErp = ErpCategory,
        UserMapping = ErpCategory,
        ErpMapping = ErpCategory
    }
}
