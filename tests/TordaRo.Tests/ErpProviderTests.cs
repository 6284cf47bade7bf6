/*
 * Runs each ERP provider against its own database on a local SQL Server and checks the documents,
 * suggested codes, notes and messages it reads for one reference month. ErpServer is an xUnit
 * class fixture: it copies the test scripts into a temporary folder, appends stored invoice rows
 * to one of them, starts the server on that folder and hands out connection settings.
 * ErpProviderTests receives that one instance for all of its tests. Every read and probe runs
 * inside TestData.UseDataFolder, so the program's data folder is a fresh temporary one and these
 * calls run one at a time. Further tests check database probing, error messages and the key range
 * searches.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using SqlServerStandIn;
using TordaRo.Core;
using TordaRo.Erp;
using TordaRo.Erp.Dioscourides;
using TordaRo.Erp.Farmakon;
using TordaRo.Erp.Pylon;
using TordaRo.Erp.Selvitor;
using TordaRo.Erp.Sql;
using Xunit;

namespace TordaRo.Tests
{
    /// <summary>The four ERP databases of Data/Erp on the SQL Server stand-in, with Selvitor's stored invoices serialized here.</summary>
    public sealed class ErpServer : IDisposable
    {
        /// <summary>
        /// The server is started with this login and password, and Settings fills in the same pair.
        /// Passing another password to Settings therefore fails at sign-in.
        /// </summary>
        private const string Login = "tordaro";
        private const string Secret = "Erp-Test-1";
        /// <summary>
        /// The name is unique for each fixture instance, so separate runs never share scripts.
        /// Dispose deletes the folder.
        /// </summary>
        private readonly string dataDir = Path.Combine(Path.GetTempPath(), "tordaro-erp-" + Guid.NewGuid().ToString("N"));
        private readonly StandInServer server;

        public ErpServer()
        {
            Directory.CreateDirectory(dataDir);
            // Copies every .sql script found in Data/Erp beside the test binaries. The server
            // reads its databases from this folder, and appending to a copy leaves the shipped
            // script unchanged.
            foreach (string script in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Erp"), "*.sql"))
            {
                File.Copy(script, Path.Combine(dataDir, Path.GetFileName(script)));
            }
            // Appends one INSERT with six stored invoice rows to the EuroPharmacy script, so the
            // Selvitor test reads images built by SelvitorImages. The prkey and transaction pairs
            // given here are the ones the key range test works from.
            File.AppendAllText(Path.Combine(dataDir, "EuroPharmacy.sql"),
                "INSERT INTO dbo.InvoiceImagesCompressed (prkey, ΚΩΔ_ΣΥΝΑΛΛΑΓΗΣ, IMAGE) VALUES\n" + string.Join(",\n",
                    Image(10, 1001, "2026 / 3", "Ε.Ο.Π.Υ.Υ.", "997478553", "ΣΥΝΤΑΓΕΣ ΕΟΠΥΥ"),
                    Image(11, 1002, "2026 / 5", "Ε.Ο.Π.Υ.Υ.", "997478553", "ΣΥΝΤΑΓΕΣ ΕΟΠΥΥ"),
                    Image(14, 1003, "", "Ε.Φ.Κ.Α.", "090020695", "ΦΥΚ ΜΗΝΩΝ ΑΠΡΙΛΙΟΥ - ΜΑΙΟΥ 2026"),
                    Image(15, 1004, "2026 / 5", "Ε.Ο.Π.Υ.Υ.", "997478553", "ΕΠΙΣΤΡΟΦΗ"),
                    Image(21, 1005, "2026 / 5", "Ε.Ο.Π.Υ.Υ.", "997478553", "ΣΥΝΤΑΓΕΣ ΕΟΠΥΥ"),
                    Image(30, 1007, "2026 / 5", "Ε.Ο.Π.Υ.Υ.", "997478553", "ΣΥΝΤΑΓΕΣ ΕΟΠΥΥ")) + ";\n");
            // Port 0 lets the server choose a free port, which Settings later reads back through
            // server.Port. The last argument passes the login and password joined by a colon.
            server = StandInServer.Start(dataDir, 0, null, Login + ":" + Secret);
        }

        /// <summary>
        /// Builds one VALUES tuple of prkey, transaction and image. The image is whatever
        /// expression SelvitorImages.Image returns for the month, name, afm and item.
        /// </summary>
        private static string Image(int prkey, int transaction, string month, string name, string afm, string item)
        {
            return "(" + prkey + ", " + transaction + ", " + SelvitorImages.Image(month, name, afm, item) + ")";
        }

        /// <summary>
        /// Settings for one database over TCP to loopback at the fixture's port, using the SQL
        /// login. The probe test passes a null database and names master when it opens the
        /// connection.
        /// </summary>
        internal ErpConnectionSettings Settings(string database, string password = Secret)
        {
            var settings = new ErpConnectionSettings
            {
                Server = "tcp:127.0.0.1," + server.Port, Database = database, WindowsAuthentication = false, User = Login,
            };
            settings.Password = password;
            return settings;
        }

        public void Dispose()
        {
            // Stops the server before deleting the folder that holds its scripts.
            server.Dispose();
            Directory.Delete(dataDir, true);
        }
    }

    public class ErpProviderTests : IClassFixture<ErpServer>
    {
        /// <summary>
        /// The reference month that every ReadMonth call in these tests asks for.
        /// </summary>
        private static readonly ReferenceMonth May = new ReferenceMonth(2026, 5);
        private readonly ErpServer erp;

        public ErpProviderTests(ErpServer erp)
        {
            this.erp = erp;
        }

        /// <summary>
        /// The data folder is swapped for a temporary one only while the provider reads, and it is
        /// restored before the result reaches the caller.
        /// </summary>
        private ErpMonthResult Read(IErpProvider provider, string database)
        {
            using (TestData.UseDataFolder())
            {
                return provider.ReadMonth(erp.Settings(database), May, CancellationToken.None);
            }
        }

        private static ErpDocument Doc(ErpMonthResult result, string number)
        {
            // Single throws when a number is missing or appears twice, so either case fails the
            // test at this point.
            return result.Documents.Single(d => d.Number == number);
        }

        [Fact]
        public void FarmakonReadsTheMonthsFundDocuments()
        {
            ErpMonthResult result = Read(new FarmakonProvider(), "Farnet_2026");

            // Documents are expected in the order the provider returns them. The cancelled
            // document of the month is absent from this list and is counted only in Messages.
            Assert.Equal(new[] { "506", "Α/501", "Α/502", "Π/17", "Α/505" }, result.Documents.Select(d => d.Number));
            // The basic category row with a code wins over the others (SYMTAM).
            ErpDocument eopyy = Doc(result, "Α/501");
            Assert.Equal(("96", CodeSource.ErpCategory, 1234.56m, 69.88m, true), (eopyy.SuggestedCode, eopyy.SuggestedCodeSource, eopyy.Total, eopyy.Vat, eopyy.IncludeByDefault));
            Assert.Empty(eopyy.Notes);
            // A document without a category code takes its code from a built-in rule.
            Assert.Equal(("15", CodeSource.BuiltInRule), (Doc(result, "Α/502").SuggestedCode, Doc(result, "Α/502").SuggestedCodeSource));
            ErpDocument credit = Doc(result, "Π/17");
            // A credit note has a negative total and is left out by default.
            Assert.Equal((true, -50m, false), (credit.IsCredit, credit.Total, credit.IncludeByDefault));
            Assert.Equal(new[] { "Πιστωτικό («Επιστροφή σκευάσματος»): συνήθως δεν δηλώνεται στο ΦΣΑ." }, credit.Notes);
            ErpDocument noPeriod = Doc(result, "Α/505");
            // With no period on the document, the code comes from the fund, and exactly one note
            // mentions the missing period.
            Assert.Equal(("22", CodeSource.ErpFund), (noPeriod.SuggestedCode, noPeriod.SuggestedCodeSource));
            Assert.StartsWith("Το παραστατικό δεν έχει περίοδο", Assert.Single(noPeriod.Notes));
            // Document 506 carries a single note that names both the month it concerns and its
            // issue date.
            Assert.StartsWith("Συγκεντρωτικό ή καθυστερημένο τιμολόγιο (αφορά Μάρτιος 2026, εκδόθηκε 02/06/2026)", Assert.Single(Doc(result, "506").Notes));
            Assert.Equal(new[] { "1 ακυρωμένο παραστατικό του μήνα δεν λαμβάνεται υπόψη." }, result.Messages);
        }

        [Fact]
        public void SelvitorReadsTheMonthsFundDocumentsFromTheStoredInvoices()
        {
            ErpMonthResult result = Read(new SelvitorProvider(), "EuroPharmacy");

            Assert.Equal(new[] { "Α/21", "Α/22", "Π/3", "25" }, result.Documents.Select(d => d.Number));
            ErpDocument eopyy = Doc(result, "Α/21");
            Assert.Equal(("96", CodeSource.ErpCategory, 1500m, 1415.09m, "ΣΥΝΤΑΓΕΣ ΕΟΠΥΥ"), (eopyy.SuggestedCode, eopyy.SuggestedCodeSource, eopyy.Total, eopyy.Net, eopyy.Category));
            Assert.Empty(eopyy.Notes);
            // A document spanning several months keeps its code, and one note says which month of
            // the period it is declared under.
            ErpDocument highCost = Doc(result, "Α/22");
            Assert.Equal(("17", 420m), (highCost.SuggestedCode, highCost.Total));
            Assert.Equal(new[] { "Τιμολόγιο πολλών μηνών: δηλώνεται με τον τελευταίο μήνα της περιόδου." }, highCost.Notes);
            ErpDocument credit = Doc(result, "Π/3");
            Assert.Equal((true, -20m, false), (credit.IsCredit, credit.Total, credit.IncludeByDefault));
            Assert.Equal(new[] { "Πιστωτικό: συνήθως δεν δηλώνεται στο ΦΣΑ." }, credit.Notes);
            // No stored invoice: the code from the customer's name, the month from the issue date.
            ErpDocument appointment = Doc(result, "25");
            Assert.Equal(("95", "ΤΙΜΟΛΟΓΙΟ ΠΑΡΟΧΗΣ ΥΠΗΡΕΣΙΩΝ", true), (appointment.SuggestedCode, appointment.DocumentType, appointment.IncludeByDefault));
            Assert.Equal(new[] { "Το αποθηκευμένο παραστατικό δεν διαβάστηκε· ο κωδικός προέκυψε από το όνομα του πελάτη.",
                "Δεν βρέθηκε ο μήνας αναφοράς στο παραστατικό· θεωρήθηκε ο προηγούμενος μήνας της έκδοσης." }, appointment.Notes);
            // Cancelled fund documents show up only as a count in Messages.
            Assert.Equal(new[] { "2 ακυρωμένα παραστατικά ταμείων δεν λαμβάνονται υπόψη." }, result.Messages);
        }

        [Fact]
        public void DioscouridesReadsTheMonthsFundDocuments()
        {
            ErpMonthResult result = Read(new DioscouridesProvider(), "FARMAKIO");

            Assert.Equal(new[] { "Α 110", "Α 101", "Α 102", "Α 103", "Π 5" }, result.Documents.Select(d => d.Number));
            ErpDocument eopyy = Doc(result, "Α 101");
            Assert.Equal(("96", CodeSource.ErpCategory, 1500m, 1415.09m, "Φάρμακα ΕΟΠΥΥ"), (eopyy.SuggestedCode, eopyy.SuggestedCodeSource, eopyy.Total, eopyy.Net, eopyy.Category));
            Assert.Empty(eopyy.Notes);
            Assert.Equal(("15", CodeSource.BuiltInRule), (Doc(result, "Α 102").SuggestedCode, Doc(result, "Α 102").SuggestedCodeSource));
            Assert.Equal("72", Doc(result, "Α 103").SuggestedCode);
            ErpDocument credit = Doc(result, "Π 5");
            Assert.Equal((true, -120m), (credit.IsCredit, credit.Total));
            Assert.Equal(new[] { "Πιστωτικό του Α 104: δεν δηλώνεται στο ΦΣΑ." }, credit.Notes);
            // The month written in the text falls after the issue date, so PeriodFrom falls back
            // to the first day of the reference month.
            ErpDocument textAfterIssue = Doc(result, "Α 110");
            Assert.Equal(("22", new DateTime(2026, 5, 1)), (textAfterIssue.SuggestedCode, textAfterIssue.PeriodFrom));
            Assert.StartsWith("Ο μήνας στο κείμενο (Ιούλιος 2026) είναι μετά την έκδοση (02/06/2026)", Assert.Single(textAfterIssue.Notes));
            // Α 104 is fully offset by Π 5, so Α 104 is dropped from Documents and the pair is
            // reported in Messages. Π 5 stays in the list with a note naming Α 104.
            Assert.Equal(new[] { "2 ακυρωμένα παραστατικά ταμείων δεν λαμβάνονται υπόψη.",
                "1 τιμολόγιο αντιλογίστηκε ολόκληρα με πιστωτικό και δεν λαμβάνονται υπόψη (Α 104 → Π 5)." }, result.Messages);
        }

        [Fact]
        public void PylonReadsTheMonthsFundDocumentsWithTheirClearances()
        {
            ErpMonthResult result = Read(new PylonProvider(), "Farmakon");

            Assert.Equal(new[] { "ΤΠΥ 101", "ΤΠΥ 102", "ΤΠΥ 103", "ΠΤ 5" }, result.Documents.Select(d => d.Number));
            ErpDocument eopyy = Doc(result, "ΤΠΥ 101");
            // The Fund text includes the fund's number in brackets.
            Assert.Equal(("96", CodeSource.ErpCategory, 2000m, 1886.79m, "ΕΟΠΥΥ [38]"), (eopyy.SuggestedCode, eopyy.SuggestedCodeSource, eopyy.Total, eopyy.Net, eopyy.Fund));
            Assert.Empty(eopyy.Notes);
            ErpDocument supplies = Doc(result, "ΤΠΥ 102");
            Assert.Equal(("71", "ΥΓΕΙΟΝΟΜΙΚΟ"), (supplies.SuggestedCode, supplies.Category));
            ErpDocument fromText = Doc(result, "ΤΠΥ 103");
            // ΤΠΥ 103 belongs to no fund clearance, so its code comes from a built-in rule. Its
            // PeriodTo is the last day of the reference month.
            Assert.Equal(("16", CodeSource.BuiltInRule, new DateTime(2026, 5, 31)), (fromText.SuggestedCode, fromText.SuggestedCodeSource, fromText.PeriodTo));
            Assert.StartsWith("Δεν ανήκει σε εκκαθάριση ταμείου του PYLON", Assert.Single(fromText.Notes));
            ErpDocument credit = Doc(result, "ΠΤ 5");
            Assert.Equal((true, -80m), (credit.IsCredit, credit.Total));
            Assert.Equal(new[] { "Πιστωτικό του ΤΠΥ 104: δεν δηλώνεται στο ΦΣΑ." }, credit.Notes);
            Assert.Equal(new[] { "1 ακυρωμένο παραστατικό ταμείου δεν λαμβάνεται υπόψη.",
                "1 τιμολόγιο αντιλογίστηκε ολόκληρα με πιστωτικό και δεν λαμβάνονται υπόψη (ΤΠΥ 104 → ΠΤ 5)." }, result.Messages);
        }

        [Fact]
        public void EachProviderRecognisesOnlyItsOwnDatabase()
        {
            // Maps each database to the provider that owns it and to the last activity that
            // provider should report for it.
            var own = new Dictionary<string, (IErpProvider Provider, DateTime Last)>
            {
                ["Farnet_2026"] = (new FarmakonProvider(), new DateTime(2026, 6, 10)),
                ["EuroPharmacy"] = (new SelvitorProvider(), new DateTime(2026, 6, 9, 11, 0, 0)),
                ["FARMAKIO"] = (new DioscouridesProvider(), new DateTime(2026, 6, 11)),
                ["Farmakon"] = (new PylonProvider(), new DateTime(2026, 6, 8)),
            };
            using (TestData.UseDataFolder())
            using (SqlConnection master = SqlErp.Open(erp.Settings(null), "master"))
            {
                // Every provider probes every database. Its own database must come back with the
                // expected name, last activity and zero client sessions, and any other must give
                // null.
                foreach (var provider in own.Values.Select(o => o.Provider))
                {
                    foreach (var database in own)
                    {
                        ErpDatabaseCandidate candidate = provider.ProbeDatabase(master, database.Key);
                        if (database.Value.Provider == provider)
                        {
                            Assert.Equal((database.Key, database.Value.Last, 0), (candidate.Name, candidate.LastActivity, candidate.ErpClientSessions));
                        }
                        else
                        {
                            Assert.True(candidate == null, provider.Id + " took " + database.Key);
                        }
                    }
                }
                // For this database, NameRank equals the number in the database's name.
                Assert.Equal(2026, new FarmakonProvider().ProbeDatabase(master, "Farnet_2026").NameRank);
            }
        }

        [Fact]
        public void AnotherErpsDatabaseOrAWrongPasswordFailsWithTheProgramsMessage()
        {
            using (TestData.UseDataFolder())
            {
                // PYLON's schema check fails on the Farmakon database. The message begins by
                // listing the missing columns, starting with PCSOCIALSECURITIES.HEID.
                var schema = Assert.Throws<ErpException>(() => new PylonProvider().ReadMonth(erp.Settings("Farnet_2026"), May, CancellationToken.None));
                Assert.StartsWith("Η βάση «Farnet_2026» δεν έχει τη μορφή PYLON που γνωρίζει η εφαρμογή (λείπουν: PCSOCIALSECURITIES.HEID, ", schema.Message);

                // A wrong SQL password comes back as an ErpException carrying the program's own
                // login message.
                var login = Assert.Throws<ErpException>(() => new FarmakonProvider().ReadMonth(erp.Settings("Farnet_2026", "wrong"), May, CancellationToken.None));
                Assert.Equal("Λάθος όνομα χρήστη ή κωδικός SQL Server.", login.Message);
            }
        }

        [Fact]
        public void KeyRangeSearchesFindTheFirstKeyAtOrAfterAValue()
        {
            using (TestData.UseDataFolder())
            using (SqlConnection connection = SqlErp.Open(erp.Settings("EuroPharmacy")))
            {
                const string table = "dbo.InvoiceImagesCompressed";
                // The bounds are the smallest and largest prkey among the rows appended by the
                // fixture. Value unwraps the nullable result.
                var bounds = KeyRange.Bounds(connection, table, "prkey").Value;
                Assert.Equal((10, 30), bounds);
                // prkey → transaction: 10→1001, 11→1002, 14→1003, 15→1004, 21→1005, 30→1007; the answer is the key after the last smaller value.
                foreach (var (value, key) in new (int, int?)[] { (1001, 10), (1003, 12), (1004, 15), (1006, 22), (1007, 22), (1008, null) })
                {
                    // Worked cases: for 1003, key 11 holds the last smaller value 1002, so the
                    // answer is 12, even though no row has that key. For 1006, key 21 holds 1005,
                    // giving 22. For 1008, every value is smaller and the last key is already the
                    // upper bound, giving null.
                    Assert.Equal(key, KeyRange.FirstKeyAtOrAfter(connection, table, "prkey", "ΚΩΔ_ΣΥΝΑΛΛΑΓΗΣ", value));
                    // The number variant reuses the bounds read above and must agree with the
                    // plain search in every case.
                    Assert.Equal(key, KeyRange.FirstKeyAtOrAfterNumber(connection, table, "prkey", "ΚΩΔ_ΣΥΝΑΛΛΑΓΗΣ", value, bounds));
                }
                // The same search also works on a date column of another table.
                Assert.Equal(5, KeyRange.FirstKeyAtOrAfter(connection, "dbo.CashExtras", "PrKey", "DATE", new DateTime(2026, 6, 6)));
            }
        }
    }
}
