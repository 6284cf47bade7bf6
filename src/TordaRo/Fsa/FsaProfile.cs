using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;

namespace TordaRo.Fsa
{
    /// <summary>
    /// Το προφίλ της σελίδας του ΦΣΑ: διευθύνσεις, διαδρομές, σελέκτορες.
    /// Διαβάζεται από το ενσωματωμένο fsa-profile.json· ένα αρχείο override στον φάκελο
    /// δεδομένων υπερισχύει στα πεδία που ορίζει.
    /// </summary>
    [DataContract]
    internal sealed class FsaProfile
    {
        [DataMember(Name = "baseUrl")] public string BaseUrl { get; set; }
        [DataMember(Name = "listPath")] public string ListPath { get; set; }
        [DataMember(Name = "createPath")] public string CreatePath { get; set; }
        [DataMember(Name = "editPathPrefix")] public string EditPathPrefix { get; set; }
        [DataMember(Name = "loginPathFragment")] public string LoginPathFragment { get; set; }
        [DataMember(Name = "finalizePathFragment")] public string FinalizePathFragment { get; set; }
        [DataMember(Name = "finalizedAlertFragment")] public string FinalizedAlertFragment { get; set; }
        [DataMember(Name = "codeSelectSelector")] public string CodeSelectSelector { get; set; }
        [DataMember(Name = "amountInputSelector")] public string AmountInputSelector { get; set; }
        [DataMember(Name = "submitSelector")] public string SubmitSelector { get; set; }
        [DataMember(Name = "amountDecimalSeparator")] public string AmountDecimalSeparator { get; set; }
        [DataMember(Name = "notes")] public string Notes { get; set; }

        /// <summary>
        /// URLs are plain concatenation with no separator added, so BaseUrl and the paths must
        /// agree on slashes. A null part adds nothing.
        /// </summary>
        public string ListUrl { get { return BaseUrl + ListPath; } }
        public string CreateUrl { get { return BaseUrl + CreatePath; } }
        public string EditUrl(string id) { return BaseUrl + EditPathPrefix + id; }

        public string ScriptOptionsJson()
        {
            // Hand-built JSON with every value passed through Json.Quote. The decimal separator
            // falls back to "." when unset, so the script always receives one. editUrlPrefix has
            // no id; the script appends it as EditUrl does.
            return "{" +
                "\"createUrl\":" + Core.Json.Quote(CreateUrl) +
                ",\"editUrlPrefix\":" + Core.Json.Quote(BaseUrl + EditPathPrefix) +
                ",\"codeSelectSelector\":" + Core.Json.Quote(CodeSelectSelector) +
                ",\"amountInputSelector\":" + Core.Json.Quote(AmountInputSelector) +
                ",\"decimalSeparator\":" + Core.Json.Quote(string.IsNullOrEmpty(AmountDecimalSeparator) ? "." : AmountDecimalSeparator) +
                "}";
        }

        /// <summary>
        /// A bad embedded profile is not caught here. Only override failures fall back.
        /// </summary>
        public static FsaProfile Load()
        {
            FsaProfile embedded = Core.Json.Parse<FsaProfile>(Core.EmbeddedRuntime.ReadText("fsa/fsa-profile.json"));
            // Any exception while reading or parsing the override is logged, and the embedded
            // profile is returned unchanged.
            try
            {
                if (File.Exists(Core.AppPaths.ProfileOverrideFile))
                {
                    FsaProfile over = Core.Json.Parse<FsaProfile>(File.ReadAllText(Core.AppPaths.ProfileOverrideFile, Encoding.UTF8));
                    Core.Log.Info("Using the FSA profile override in the data folder.");
                    return Merge(embedded, over);
                }
            }
            catch (Exception ex)
            {
                Core.Log.Error("The FSA profile override could not be read; using the built-in one.", ex);
            }
            return embedded;
        }

        /// <summary>
        /// Fields taken through Pick fall back when the override value is null, empty or
        /// whitespace. The selectors and Notes use ??, so an empty or blank override string
        /// replaces the built-in value.
        /// </summary>
        private static FsaProfile Merge(FsaProfile b, FsaProfile o)
        {
            return new FsaProfile
            {
                BaseUrl = Pick(o.BaseUrl, b.BaseUrl),
                ListPath = Pick(o.ListPath, b.ListPath),
                CreatePath = Pick(o.CreatePath, b.CreatePath),
                EditPathPrefix = Pick(o.EditPathPrefix, b.EditPathPrefix),
                LoginPathFragment = Pick(o.LoginPathFragment, b.LoginPathFragment),
                FinalizePathFragment = Pick(o.FinalizePathFragment, b.FinalizePathFragment),
                FinalizedAlertFragment = Pick(o.FinalizedAlertFragment, b.FinalizedAlertFragment),
                CodeSelectSelector = o.CodeSelectSelector ?? b.CodeSelectSelector,
                AmountInputSelector = o.AmountInputSelector ?? b.AmountInputSelector,
                SubmitSelector = o.SubmitSelector ?? b.SubmitSelector,
                AmountDecimalSeparator = Pick(o.AmountDecimalSeparator, b.AmountDecimalSeparator),
                Notes = o.Notes ?? b.Notes
            };
        }

        /// <summary>
        /// Null, empty and whitespace-only values all count as unset.
        /// </summary>
        private static string Pick(string preferred, string fallback)
        {
            return string.IsNullOrWhiteSpace(preferred) ? fallback : preferred;
        }
    }
}
