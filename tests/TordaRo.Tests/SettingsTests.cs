/*
 * Checks that AppSettings saves to and loads from the temporary data folder with neither password
 * stored as plain text, and that ErpConnectionSettings builds connection strings for Windows and
 * SQL logins. Both tests run inside TestData.UseDataFolder.
 */
using System;
using System.IO;
using TordaRo.Core;
using Xunit;

namespace TordaRo.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SettingsRoundTripThroughTheDataFolderWithBothPasswordsEncrypted()
        {
            using (TestData.UseDataFolder())
            {
                var settings = AppSettings.Load();
                settings.Erp.Server = @"tcp:127.0.0.1,14330";
                settings.Erp.Database = "Farnet_2026";
                settings.Erp.WindowsAuthentication = false;
                settings.Erp.User = "sa";
                settings.Erp.Password = "Sql-Secret-1";
                settings.FsaEmail = "pharmacy@example.gr";
                settings.FsaPassword = "Fsa-Secret-2";
                settings.CodeOverrides["F:ΕΟΠΥΥ"] = "96";
                settings.SetupCompleted = true;
                // Save writes settings.json to AppPaths.DataDir, and the next line reads that file
                // back as raw text.
                settings.Save();

                string file = File.ReadAllText(Path.Combine(AppPaths.DataDir, "settings.json"));
                // Neither password may appear in the file as plain text.
                Assert.DoesNotContain("Sql-Secret-1", file);
                Assert.DoesNotContain("Fsa-Secret-2", file);

                // A fresh Load must give back both passwords in plain form along with the other
                // saved values.
                var again = AppSettings.Load();
                Assert.Equal("Sql-Secret-1", again.Erp.Password);
                Assert.Equal("Fsa-Secret-2", again.FsaPassword);
                Assert.Equal("Farnet_2026", again.Erp.Database);
                Assert.Equal("96", again.CodeOverrides["F:ΕΟΠΥΥ"]);
                Assert.True(again.SetupCompleted);
            }
        }

        [Fact]
        public void ConnectionStringForWindowsAndForSqlLogin()
        {
            using (TestData.UseDataFolder())
            {
                var windows = new ErpConnectionSettings { Server = @"SERVER\FARMAKON", Database = "Farnet_2026", WindowsAuthentication = true };
                // Parsing the string with SqlConnectionStringBuilder checks its keys rather than
                // its layout. With Windows authentication, no user id is set.
                var w = new System.Data.SqlClient.SqlConnectionStringBuilder(windows.BuildConnectionString(null, null));
                Assert.True(w.IntegratedSecurity);
                Assert.Equal("Farnet_2026", w.InitialCatalog);
                Assert.Equal("", w.UserID);

                var sql = new ErpConnectionSettings { Server = "tcp:127.0.0.1,1433", Database = "Farnet_2026", WindowsAuthentication = false, User = "sa" };
                sql.Password = "pw";
                // The two arguments replace the database with master and set the connect timeout.
                // The application name is added as well.
                var s = new System.Data.SqlClient.SqlConnectionStringBuilder(sql.BuildConnectionString("master", 6));
                Assert.False(s.IntegratedSecurity);
                Assert.Equal("master", s.InitialCatalog);
                Assert.Equal("sa", s.UserID);
                Assert.Equal("pw", s.Password);
                Assert.Equal(6, s.ConnectTimeout);
                Assert.Equal("TordaRo", s.ApplicationName);
            }
        }
    }
}
