/*
 * Data contracts for the JSON exchanged with the page script, with each DataMember name matching a
 * JSON key. FsaPageInfo, with its FsaEntry and FsaCodeOption arrays, is parsed from the result of
 * tordaFsa.read(). FsaMessage, with its FsaSaveResult array, is parsed from the messages the
 * script posts during a submission.
 */
using System.Runtime.Serialization;

namespace TordaRo.Fsa
{
    /// <summary>Αυτό που είδαμε στη σελίδα του ΦΣΑ: περίοδος, υπάρχουσες γραμμές, διαθέσιμοι κωδικοί.</summary>
    [DataContract]
    internal sealed class FsaPageInfo
    {
        [DataMember(Name = "url")] public string Url { get; set; }
        /// <summary>Είδος σελίδας: list/create/edit/finalize/other.</summary>
        [DataMember(Name = "kind")] public string Kind { get; set; }
        /// <summary>
        /// A missing period leaves both values at 0, which makes HasPeriod false.
        /// </summary>
        [DataMember(Name = "periodYear")] public int PeriodYear { get; set; }
        [DataMember(Name = "periodMonth")] public int PeriodMonth { get; set; }
        [DataMember(Name = "entries")] public FsaEntry[] Entries { get; set; }
        [DataMember(Name = "codeOptions")] public FsaCodeOption[] CodeOptions { get; set; }
        [DataMember(Name = "errorText")] public string ErrorText { get; set; }
        /// <summary>
        /// Null when the page shows no total, and Compare then skips that check.
        /// </summary>
        [DataMember(Name = "siteTotal")] public decimal? SiteTotal { get; set; }
        [DataMember(Name = "siteCodeSum")] public int? SiteCodeSum { get; set; }
        [DataMember(Name = "acceptTermsPresent")] public bool AcceptTermsPresent { get; set; }
        [DataMember(Name = "userEmail")] public string UserEmail { get; set; }

        /// <summary>
        /// For example, year 0 and month 0, the defaults, fail. So does a month of 13.
        /// </summary>
        public bool HasPeriod { get { return PeriodYear > 2000 && PeriodMonth >= 1 && PeriodMonth <= 12; } }
    }

    [DataContract]
    internal sealed class FsaEntry
    {
        [DataMember(Name = "code")] public string Code { get; set; }
        [DataMember(Name = "name")] public string Name { get; set; }
        /// <summary>
        /// Nullable, so an amount the script could not parse makes the row's site sum null.
        /// </summary>
        [DataMember(Name = "amount")] public decimal? Amount { get; set; }
        [DataMember(Name = "amountText")] public string AmountText { get; set; }
        /// <summary>
        /// Sent back as editId when a code has exactly one entry, so that entry is edited rather
        /// than a new one created.
        /// </summary>
        [DataMember(Name = "editId")] public string EditId { get; set; }
        [DataMember(Name = "deleteId")] public string DeleteId { get; set; }
    }

    [DataContract]
    internal sealed class FsaCodeOption
    {
        [DataMember(Name = "code")] public string Code { get; set; }
        [DataMember(Name = "name")] public string Name { get; set; }
        [DataMember(Name = "value")] public string Value { get; set; }
    }

    /// <summary>Μήνυμα από το script της σελίδας προς την εφαρμογή.</summary>
    [DataContract]
    internal sealed class FsaMessage
    {
        [DataMember(Name = "type")] public string Type { get; set; }
        [DataMember(Name = "value")] public bool? Value { get; set; }
        [DataMember(Name = "error")] public string Error { get; set; }
        /// <summary>
        /// Progress counts, used in both progress and done messages.
        /// </summary>
        [DataMember(Name = "done")] public int Done { get; set; }
        [DataMember(Name = "total")] public int Total { get; set; }
        [DataMember(Name = "code")] public string Code { get; set; }
        /// <summary>Φάση της προόδου (π.χ. submit / check).</summary>
        [DataMember(Name = "phase")] public string Phase { get; set; }
        [DataMember(Name = "ok")] public bool Ok { get; set; }
        /// <summary>
        /// Present in the done message. FsaPage records only the entries whose Ok is false.
        /// </summary>
        [DataMember(Name = "results")] public FsaSaveResult[] Results { get; set; }
        [DataMember(Name = "cancelled")] public bool Cancelled { get; set; }
        /// <summary>
        /// Fatal, together with Error, adds the script's reason for stopping to the failures.
        /// </summary>
        [DataMember(Name = "fatal")] public bool Fatal { get; set; }
    }

    [DataContract]
    internal sealed class FsaSaveResult
    {
        [DataMember(Name = "code")] public string Code { get; set; }
        [DataMember(Name = "ok")] public bool Ok { get; set; }
        [DataMember(Name = "error")] public string Error { get; set; }
        [DataMember(Name = "codeMissing")] public bool CodeMissing { get; set; }
    }
}
