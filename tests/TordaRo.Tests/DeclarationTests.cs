/*
 * Checks the two steps of DeclarationBuilder and a sort key used by the grid. ApplyCodes settles
 * each document's Code, CodeSource and Included from the settings' CodeOverrides and the ERP
 * suggestion, and Build and MarkDuplicates then work from that result, so each test calls
 * ApplyCodes first. Doc builds every test document and ties its suggested source and default
 * inclusion to whether a code is suggested and whether it is a credit. The last test checks how
 * GridSorting.Number orders document numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TordaRo.Core;
using TordaRo.Declaration;
using TordaRo.Erp;
using TordaRo.UI;
using Xunit;

namespace TordaRo.Tests
{
    public class DeclarationTests
    {
        /// <summary>
        /// Number doubles as Id. A null suggestion gives CodeSource.None and otherwise ErpFund. A
        /// document is included by default only when it has a suggested code and is not a credit.
        /// DuplicateKey falls back to the number, so two documents count as duplicates only when a
        /// test passes them the same key.
        /// </summary>
        private static ErpDocument Doc(string key, string number, decimal total, string suggested, bool credit = false, string duplicateKey = null)
        {
            return new ErpDocument
            {
                Id = number, MappingKey = key, MappingLabel = key, Number = number, Total = total, IsCredit = credit,
                IssueDate = new DateTime(2026, 5, 4), ReferenceMonth = new ReferenceMonth(2026, 4),
                SuggestedCode = suggested, SuggestedCodeSource = suggested == null ? CodeSource.None : CodeSource.ErpFund,
                IncludeByDefault = suggested != null && !credit, DuplicateKey = duplicateKey ?? number,
            };
        }

        [Fact]
        public void ApplyCodesLetsARememberedChoiceWinAnEmptyOneMeansNotDeclaredAndCreditsStayOut()
        {
            var settings = new AppSettings();
            settings.CodeOverrides["fund:A"] = "93";
            // An empty string is a remembered choice too: the asserts below show it yields no
            // code, source User and exclusion.
            settings.CodeOverrides["fund:B"] = "";
            // An override on a credit must not pull it into the declaration.
            settings.CodeOverrides["fund:credit"] = "96";
            var overridden = Doc("fund:A", "1", 100m, "96");
            var notDeclared = Doc("fund:B", "2", 50m, "71");
            var suggested = Doc("fund:C", "3", 20m, "96");
            var noCode = Doc("fund:D", "4", 10m, null);
            var credit = Doc("fund:credit", "5", -30m, null, credit: true);
            var documents = new List<ErpDocument> { overridden, notDeclared, suggested, noCode, credit };

            DeclarationBuilder.ApplyCodes(documents, settings);

            Assert.Equal(("93", CodeSource.User, true), (overridden.Code, overridden.CodeSource, overridden.Included));
            Assert.Equal((null, CodeSource.User, false), (notDeclared.Code, notDeclared.CodeSource, notDeclared.Included));
            Assert.Equal(("96", CodeSource.ErpFund, true), (suggested.Code, suggested.CodeSource, suggested.Included));
            Assert.Equal((null, CodeSource.None, false), (noCode.Code, noCode.CodeSource, noCode.Included));
            Assert.False(credit.Included);
            Assert.NotEqual(CodeSource.User, credit.CodeSource);

            // Ο κωδικός που ορίστηκε φεύγει από τις ρυθμίσεις: ισχύει ξανά η πρόταση του ERP.
            settings.CodeOverrides.Remove("fund:A");
            // Running ApplyCodes again on the same documents replaces the earlier User result, so
            // the code is worked out afresh on each call.
            DeclarationBuilder.ApplyCodes(documents, settings);
            Assert.Equal(("96", CodeSource.ErpFund, true), (overridden.Code, overridden.CodeSource, overridden.Included));
        }

        [Fact]
        public void BuildMakesOneLinePerCodeWithTheSumNameAndNumbersOfItsIncludedDocuments()
        {
            var settings = new AppSettings();
            var documents = new List<ErpDocument>
            {
                Doc("fund:A", "A/10", 1200.50m, "96"),
                Doc("fund:B", "B/1", 80m, "71"),
                Doc("fund:A", "A/9", 300m, "96"),
                Doc("fund:E", "E/1", 500m, "58"),
                Doc("fund:A", "A/11", 70m, "96"),
                Doc("fund:credit", "P/1", -40m, "96", credit: true),
            };
            DeclarationBuilder.ApplyCodes(documents, settings);
            // Unticked after ApplyCodes: Build reads Included as it stands, so A/11's 70 is left
            // out of the code 96 sum.
            documents[4].Included = false;     // ξετσεκαρισμένο

            var lines = DeclarationBuilder.Build(documents, settings);

            // Trace: A/10 1200.50 plus A/9 300 give 1500.50 for code 96, while A/11 and the credit
            // are excluded. B/1 gives 80 for 71 and E/1 gives 500 for 58. Lines come ordered by
            // code.
            Assert.Equal(new[] { "58", "71", "96" }, lines.Select(l => l.Code));
            var eopyy = lines[2];
            Assert.Equal(1500.50m, eopyy.Amount);
            // Numbers are joined with a comma and space in list order, so A/10 stays ahead of A/9.
            Assert.Equal("A/10, A/9", eopyy.DocumentNumbers);
            Assert.Equal(FsaCodeCatalog.NameOf("96", settings), eopyy.Name);
            Assert.Equal("(άγνωστος κωδικός)", lines[0].Name);
            Assert.Equal(80m, lines[1].Amount);
            Assert.Equal(225, lines.Sum(l => FsaCodeCatalog.SortKey(l.Code)));
        }

        [Fact]
        public void DocumentsSharingADuplicateKeyGetOneNoteHoweverOftenTheyAreMarked()
        {
            var documents = new List<ErpDocument>
            {
                Doc("fund:B", "B/2", 80m, "71", duplicateKey: "same"),
                Doc("fund:B", "B/3", 80m, "71", duplicateKey: "same"),
                Doc("fund:B", "B/4", 80m, "71"),
            };
            documents[0].Notes.Add("Σημείωση του ERP.");

            DeclarationBuilder.ApplyCodes(documents, new AppSettings());
            // Called twice to show that marking again adds no second note.
            DeclarationBuilder.MarkDuplicates(documents);
            DeclarationBuilder.MarkDuplicates(documents);

            Assert.Equal(2, documents[0].Notes.Count);
            Assert.Equal("Σημείωση του ERP.", documents[0].Notes[0]);
            // The ERP's own note stays first, and the note added to each duplicate names the other
            // document. B/4, with its own key, gets none.
            Assert.Contains("B/3", documents[0].Notes[1]);
            Assert.Contains("B/2", Assert.Single(documents[1].Notes));
            Assert.Empty(documents[2].Notes);
        }

        [Fact]
        public void DocumentNumbersSortByTheirDigitsAsNumbers()
        {
            var numbers = new[] { "A/10", "B/1", "A/9", "100", "7", "A/009a" };
            var sorted = numbers.OrderBy(n => GridSorting.Number(n)).ToArray();
            // The expected order puts 7 before 100 and A/9 before A/10, so digits compare by value
            // rather than character by character. A/009a lands between A/9 and A/10.
            Assert.Equal(new[] { "7", "100", "A/9", "A/009a", "A/10", "B/1" }, sorted);
        }
    }
}
