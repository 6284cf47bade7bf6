using System.Collections.Generic;
using System.Linq;
using TordaRo.Core;
using TordaRo.Erp;

namespace TordaRo.Declaration
{
    /// <summary>Από τα παραστατικά του ERP στις γραμμές του εντύπου ΦΣΑ.</summary>
    internal static class DeclarationBuilder
    {
        private const string DuplicateNote = "Πιθανό διπλό παραστατικό: ίδιο ταμείο, περίοδος και ποσό με ";

        /// <summary>
        /// Ο κωδικός κάθε παραστατικού: η επιλογή του χρήστη (CodeOverrides, "" = δεν δηλώνεται),
        /// αλλιώς η πρόταση του ERP. Πιστωτικά και όσα δεν δηλώνονται μένουν εκτός.
        /// </summary>
        public static void ApplyCodes(List<ErpDocument> documents, AppSettings settings)
        {
            foreach (var d in documents)
            {
                string chosen;
                if (!d.IsCredit && !d.NotDeclared && d.MappingKey != null
                    && settings.CodeOverrides.TryGetValue(d.MappingKey, out chosen))
                {
                    d.Code = string.IsNullOrWhiteSpace(chosen) ? null : chosen.Trim();
                    d.CodeSource = CodeSource.User;
                    d.Included = d.Code != null;
                }
                else
                {
                    d.Code = d.SuggestedCode;
                    d.CodeSource = d.Code == null ? CodeSource.None : d.SuggestedCodeSource;
                    d.Included = d.IncludeByDefault && d.Code != null && !d.IsCredit && !d.NotDeclared;
                }
            }
            MarkDuplicates(documents);
        }

        /// <summary>Σημείωση, μία φορά, στα παραστατικά του μήνα με το ίδιο DuplicateKey.</summary>
        public static void MarkDuplicates(List<ErpDocument> documents)
        {
            foreach (var d in documents)
            {
                d.Notes.RemoveAll(n => n.StartsWith(DuplicateNote, System.StringComparison.Ordinal));
            }
            foreach (var group in documents.Where(d => !string.IsNullOrEmpty(d.DuplicateKey)).GroupBy(d => d.DuplicateKey).Where(g => g.Count() > 1))
            {
                foreach (var d in group)
                {
                    d.Notes.Add(DuplicateNote + string.Join(", ", group.Where(o => o != d).Select(o => o.Number)) + ": ελέγξτε ότι δεν δηλώνεται δύο φορές.");
                }
            }
        }

        /// <summary>Μία γραμμή ανά κωδικό ΦΣΑ, με το σύνολο και τους αριθμούς των παραστατικών που δηλώνονται.</summary>
        public static List<DeclarationLine> Build(List<ErpDocument> documents, AppSettings settings)
        {
            return documents
                .Where(d => d.Included && d.Code != null)
                .GroupBy(d => d.Code)
                .OrderBy(g => FsaCodeCatalog.SortKey(g.Key))
                .Select(g => new DeclarationLine
                {
                    Code = g.Key,
                    Name = FsaCodeCatalog.NameOf(g.Key, settings) ?? "(άγνωστος κωδικός)",
                    Amount = g.Sum(d => d.Total),
                    DocumentNumbers = string.Join(", ", g.Select(d => d.Number)),
                })
                .ToList();
        }
    }
}
