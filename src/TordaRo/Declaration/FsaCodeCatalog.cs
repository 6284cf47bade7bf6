/*
 * Maps FSA codes to their display names and gives them a numeric sort order. Codes are compared by
 * integer value, so SortKey and NameOf accept zero-padded or space-surrounded text. Anything that
 * does not parse counts as 0 and has no name.
 */
using System.Collections.Generic;
using System.Globalization;
using TordaRo.Core;

namespace TordaRo.Declaration
{
    /// <summary>Οι κωδικοί ΦΣΑ που προτείνουν οι πάροχοι ERP και τα FundCodes, με τα ονόματά τους.</summary>
    internal static class FsaCodeCatalog
    {
        /// <summary>
        /// Shared suffix appended to several names below.
        /// </summary>
        private const string HighCost = " – Φάρμακα Υψηλού Κόστους (Φ.Υ.Κ.)";

        /// <summary>
        /// Keys are written without leading zeros because NameOf looks them up by the integer's
        /// invariant string.
        /// </summary>
        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>
        {
            { "15", "Ε.ΥΔ.Α.Π." + HighCost },
            { "16", "Ταμείο ΑΦΜ 090020695" },
            { "17", "Ταμείο ΑΦΜ 090020695" + HighCost },
            { "21", "Εκτελωνιστές" },
            { "22", "Ε.ΥΔ.Α.Π." },
            { "27", "Ταμείο ΑΦΜ 090001379" },
            { "31", "Ταμείο ΑΦΜ 090016381" },
            { "33", "Ορκωτοί Λογιστές" },
            { "34", "Ορκωτοί Λογιστές" + HighCost },
            { "43", "Ταμείο ΑΦΜ 090001379" + HighCost },
            { "63", "Προσωπικός Γιατρός" },
            { "64", "Ταμείο ΑΦΜ 090016381" + HighCost },
            { "71", "ΕΟΠΥΥ – Υγειονομικό υλικό" },
            { "72", "ΕΟΠΥΥ – Διαιτολογικά (ειδική διατροφή)" },
            { "73", "ΕΟΠΥΥ – Ορθοπεδικά, αναπνευστικά, βαρηκοΐα" },
            { "74", "ΕΟΠΥΥ Ευρωπαϊκή Κάρτα – Υγειονομικό υλικό" },
            { "75", "ΕΟΠΥΥ Ευρωπαϊκή Κάρτα – Διαιτολογικά" },
            { "76", "ΕΟΠΥΥ Ευρωπαϊκή Κάρτα – Ορθοπεδικά, βαρηκοΐα" },
            { "90", "Ένοπλες Δυνάμεις (ΥΠ.ΕΘ.Α.)" },
            { "92", "ΕΟΠΥΥ – Ευρωπαϊκή Κάρτα (Ε.Κ.Α.Α.)" },
            { "93", "ΕΟΠΥΥ – Εμβόλια" },
            { "94", "Λιμενικό Σώμα – Ελληνική Ακτοφυλακή" },
            { "95", "Ραντεβού εμβολιασμού COVID-19" },
            { "96", "Ε.Ο.Π.Υ.Υ." },
            { "97", "Ε.Τ.Υ.Α.Π." },
            { "98", "Αυτοδιαγνωστικά τεστ (self-test)" },
            { "99", "Διακίνηση Φ.Υ.Κ." },
        };

        /// <summary>Ο κωδικός ως αριθμός (για ταξινόμηση και για το άθροισμα των κωδικών)· 0 αν δεν είναι αριθμός.</summary>
        public static int SortKey(string code)
        {
            int value;
            // NumberStyles.None rejects signs, thousands separators, decimals and surrounding
            // white space, which is why the text is trimmed first. For example, " 07 " gives 7,
            // while "-5", "1.5" and null give 0.
            return int.TryParse((code ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        /// <summary>Το όνομα του κωδικού στο ΦΣΑ· null για άγνωστο ή κενό κωδικό.</summary>
        public static string NameOf(string code, AppSettings settings)
        {
            string name;
            // "022" becomes 22, which becomes "22" and finds its name. A value of 0, from "0" or
            // from text that does not parse, always gives null.
            int value = SortKey(code);
            return value > 0 && Names.TryGetValue(value.ToString(CultureInfo.InvariantCulture), out name) ? name : null;
        }
    }
}
