/*
 * Drives FsaPage against a local FSA test site inside a real WinForms form, and tests
 * FsaPage.Compare on its own. The first test points the program at the site through a profile
 * override file in the temporary data folder. Each StageChanged then schedules the next step with
 * a timer on the form thread: a missing browser, a rejected password and the ready state lead in
 * turn to a new Open or to SubmitAll. RunForm runs the form on its own STA thread and returns once
 * the form closes, after which the recorded texts, counts and the site's entries are asserted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using TordaRo.Core;
using TordaRo.Declaration;
using TordaRo.Erp;
using TordaRo.Fsa;
using Xunit;

namespace TordaRo.Tests
{
    public class FsaPageTests
    {
        [Fact]
        public void SignsInOnceReadsTheListAndEntersThePendingLinesThroughTheSiteForms()
        {
            // The site listens on a free loopback port with one login, for one month and three
            // listed codes.
            using (TestData.UseDataFolder())
            using (FsaSite.Site site = FsaSite.Site.Start(FreePort(), "pharmacy@example.gr", "Fsa-Secret", 2026, 5,
                ("90", "Ένοπλες Δυνάμεις"), ("92", "Ευρωπαϊκή Κάρτα"), ("96", "ΕΟΠΥΥ")))
            {
                site.Add("90", 50m);
                site.Add("96", 1000m);
                Directory.CreateDirectory(AppPaths.DataDir);
                // Writes a profile override holding the local site's baseUrl into the data folder
                // before the settings and the profile are loaded.
                File.WriteAllText(AppPaths.ProfileOverrideFile, "{\"baseUrl\":\"" + site.BaseUrl + "\"}");
                AppSettings settings = AppSettings.Load();
                settings.FsaEmail = "pharmacy@example.gr";
                // The first sign-in uses a wrong password. The handler sets the right one later.
                settings.FsaPassword = "wrong";
                settings.FsaAcceptTerms = true;
                // Points TORDARO_CHROMIUM at a chromium folder that this test never creates, so
                // the first Open stops at the missing-browser stage. The handler clears the
                // variable before opening again.
                Environment.SetEnvironmentVariable("TORDARO_CHROMIUM", Path.Combine(AppPaths.DataDir, "chromium"));
                var lines = new List<DeclarationLine>
                {
                    Line("90", 50m),        // already there with this amount
                    Line("92", 250m),       // a new entry
                    Line("93", 80m),        // a code that the site's list lacks
                    Line("96", 1234.56m)    // there with another amount: through its edit form
                };

                // These are filled by the handlers on the form thread and read after RunForm
                // returns. A value of -1 marks a count that was never recorded.
                var stages = new List<FsaStage>();
                var progress = new List<string>();
                string missingText = null, loginText = null, readyText = null;
                int attemptsAfterWrongLogin = -1, pendingAtReady = -1;
                decimal pendingTotalAtReady = 0;
                FsaPage page = null;
                RunForm(form =>
                {
                    page = new FsaPage();
                    form.Controls.Add(page);
                    FsaProfile profile = FsaProfile.Load();
                    var month = new ReferenceMonth(2026, 5);
                    page.StageChanged += delegate
                    {
                        stages.Add(page.Stage);
                        if (page.Stage == FsaStage.NeedsLogin && missingText == null)
                        {
                            // No browser at first; it is there when the step is opened again.
                            missingText = page.StageText;
                            Environment.SetEnvironmentVariable("TORDARO_CHROMIUM", null);
                            // Each next step goes through After, so it runs later from the form's
                            // message loop rather than inside this handler.
                            After(form, 10, () => page.Open(settings, profile, month, lines));
                        }
                        else if (page.Stage == FsaStage.NeedsLogin && loginText == null)
                        {
                            loginText = page.StageText;
                            // Waits 1.5 s, records how many sign-ins the site has seen, then
                            // retries with the right password.
                            After(form, 1500, () =>
                            {
                                attemptsAfterWrongLogin = site.LoginAttempts;
                                settings.FsaPassword = "Fsa-Secret";
                                page.Open(settings, profile, month, lines);
                            });
                        }
                        else if (page.Stage == FsaStage.Ready && readyText == null)
                        {
                            readyText = page.StageText;
                            pendingAtReady = page.PendingCount;
                            pendingTotalAtReady = page.PendingTotal;
                            After(form, 10, page.SubmitAll);
                        }
                    };
                    page.ProgressChanged += delegate { progress.Add(page.ProgressDone + "/" + page.ProgressTotal); };
                    // Closing the form ends Application.Run, which lets RunForm return.
                    page.SubmissionFinished += delegate { form.Close(); };
                    // The first Open runs only once the form is shown.
                    form.Shown += delegate { page.Open(settings, profile, month, lines); };
                });

                Assert.Contains("Λείπει ο browser", missingText);
                Assert.Contains("Λάθος email ή κωδικός", loginText);
                Assert.Equal(1, attemptsAfterWrongLogin);
                // One rejected and one accepted sign-in make two attempts in all.
                Assert.Equal(2, site.LoginAttempts);
                Assert.NotNull(readyText);
                Assert.Equal(3, pendingAtReady);
                Assert.Equal(1564.56m, pendingTotalAtReady);
                Assert.Contains("3/3", progress);

                Assert.Equal(new[] { "90=50.00", "92=250.00", "96=1234.56" },
                    site.Entries.OrderBy(e => e.Code).Select(e => e.Code + "=" + e.Amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)));
                // Code 96 kept entry id 2, so its existing entry was edited rather than added
                // again.
                Assert.Equal(2, site.Entries.Single(e => e.Code == "96").Id);
                // Code 93 is the only line that fails, because the site's list lacks it. It is
                // still counted as pending afterwards.
                string failed = Assert.Single(page.FailedLines);
                Assert.Contains("93", failed);
                Assert.Contains("δεν υπάρχει στη λίστα", failed);
                Assert.Equal(FsaStage.Ready, page.Stage);
                Assert.Equal(1, page.PendingCount);
                Assert.Equal(3, page.DoneCount);
                Assert.Contains("93", Assert.Single(page.Differences()));
                Assert.False(page.IsSubmitting);
            }
        }

        [Fact]
        public void ComparisonFindsPendingLinesDifferencesAndDisagreeingTotals()
        {
            var lines = new List<DeclarationLine> { Line("96", 100.005m), Line("92", 20m), Line("93", 5m), Line("94", 7m) };
            var info = new FsaPageInfo
            {
                Entries = new[]
                {
                    new FsaEntry { Code = "96", Amount = 100.01m, EditId = "1" },
                    new FsaEntry { Code = "92", Amount = 25m, EditId = "7" },
                    new FsaEntry { Code = "94", Amount = 3m, EditId = "8" },
                    new FsaEntry { Code = "94", Amount = 4m, EditId = "9" },
                    new FsaEntry { Code = "21", Amount = 9m, EditId = "10" }
                },
                SiteTotal = 999m
            };
            var differences = new List<string>();
            List<FsaPage.Row> rows = FsaPage.Compare(lines, info, differences);

            // Rows cover the codes from both sides, sorted by code, including 21, which only the
            // site has.
            Assert.Equal(new[] { "21", "92", "93", "94", "96" }, rows.Select(r => r.Code));
            // Code 92 differs in amount and 93 is absent from the site, so both are pending. Code
            // 94 is not pending, since its two site entries (3 + 4) add up to the ERP's 7, but it
            // is still reported as a difference.
            Assert.Equal(new[] { "92", "93" }, rows.Where(r => r.Pending).Select(r => r.Code));
            Assert.Equal("7", rows.Single(r => r.Code == "92").EditId);
            Assert.Equal(0, rows.Single(r => r.Code == "93").SiteCount);
            // Code 96 counts as the same although the ERP has 100.005 and the site 100.01.
            Assert.True(rows.Single(r => r.Code == "96").Same);
            Assert.Equal(4, differences.Count);
            Assert.Contains(differences, d => d.StartsWith("Κωδ. 94") && d.Contains("2 εγγραφές"));
            Assert.Contains(differences, d => d.StartsWith("Κωδ. 21") && d.Contains("όχι στο ERP"));

            // Every code agrees: then the page's own totals are checked against the ERP.
            var same = new FsaPageInfo
            {
                Entries = new[] { new FsaEntry { Code = "96", Amount = 100.01m }, new FsaEntry { Code = "92", Amount = 20m } },
                SiteTotal = 130.01m,
                SiteCodeSum = 188
            };
            differences.Clear();
            // Worked case: the ERP lines add up to 100.005 + 20, which the site's 130.01 does not
            // match. The site's code sum of 188 equals 96 + 92, so the only difference reported is
            // the page total.
            rows = FsaPage.Compare(lines.Take(2).ToList(), same, differences);
            Assert.DoesNotContain(rows, r => r.Pending);
            Assert.Contains("Το σύνολο της σελίδας του ΦΣΑ", Assert.Single(differences));
            differences.Clear();
            same.SiteTotal = 120.01m;
            // Now the total agrees, but 190 is not 96 + 92, so the single difference reported is
            // about the sum of the codes.
            same.SiteCodeSum = 190;
            FsaPage.Compare(lines.Take(2).ToList(), same, differences);
            Assert.Contains("άθροισμα των κωδικών", Assert.Single(differences));
        }

        private static DeclarationLine Line(string code, decimal amount)
        {
            return new DeclarationLine { Code = code, Name = "Ταμείο " + code, Amount = amount };
        }

        /// <summary>A form with its own message loop on an STA thread, closed by the test or after two minutes.</summary>
        private static void RunForm(Action<Form> setUp)
        {
            // An exception on the form thread is caught and rethrown on the test thread after
            // Join, with the original as the inner exception.
            Exception error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    using (var form = new Form { Width = 1200, Height = 800 })
                    {
                        setUp(form);
                        After(form, 120000, form.Close);
                        Application.Run(form);
                    }
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            });
            // WinForms needs a single-threaded apartment, and it must be set before Start.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (error != null) throw new Exception("The form failed.", error);
        }

        private static void After(Form form, int milliseconds, Action action)
        {
            // A one-shot WinForms timer. It disposes itself on its first tick and skips the action
            // if the form is already gone, so a tick after Close does nothing.
            var timer = new System.Windows.Forms.Timer { Interval = milliseconds };
            timer.Tick += delegate
            {
                timer.Dispose();
                if (!form.IsDisposed) action();
            };
            timer.Start();
        }

        private static int FreePort()
        {
            // Binding port 0 lets the OS choose a free loopback port, which is released again for
            // the site to take.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
