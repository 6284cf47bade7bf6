/*
 * Holds the SQL Server connection details for the ERP database and turns them into a SqlConnection
 * connection string. The SQL password stays encrypted through AppSettings.Protect and Unprotect,
 * and is decrypted only when the string is built.
 */
using System.Data.SqlClient;
using System.Runtime.Serialization;

namespace TordaRo.Core
{
    /// <summary>Η σύνδεση με τον SQL Server του ERP.</summary>
    [DataContract]
    internal sealed class ErpConnectionSettings
    {
        [DataMember] public string Server { get; set; }
        [DataMember] public string Database { get; set; }
        [DataMember] public bool WindowsAuthentication { get; set; } = true;
        [DataMember] public string User { get; set; }
        /// <summary>Ο κωδικός SQL, κρυπτογραφημένος για τον τρέχοντα χρήστη.</summary>
        [DataMember] public string PasswordProtected { get; set; }
        [DataMember] public int ConnectTimeoutSeconds { get; set; } = 15;

        public string Password
        {
            get { return AppSettings.Unprotect(PasswordProtected); }
            set { PasswordProtected = AppSettings.Protect(value); }
        }

        public bool IsConfigured
        {
            get { return !string.IsNullOrWhiteSpace(Server) && !string.IsNullOrWhiteSpace(Database); }
        }

        public ErpConnectionSettings Clone()
        {
            // A shallow copy is enough because every field is a string, bool or int, so the copy
            // shares no mutable state with the original.
            return (ErpConnectionSettings)MemberwiseClone();
        }

        public string Describe()
        {
            // For example, Server "PC\SQL" with a null Database and SQL login "sa" gives "PC\SQL /
            // ? (SQL: sa)".
            return (Server ?? "?") + " / " + (Database ?? "?") + " (" + (WindowsAuthentication ? "Windows" : "SQL: " + User) + ")";
        }

        public string BuildConnectionString(string databaseOverride = null, int? connectTimeout = null)
        {
            // databaseOverride targets another catalog without changing Database. With neither
            // set, InitialCatalog is empty and the login's default database is used. An explicit
            // connectTimeout wins. Otherwise a stored timeout of zero or less, which is what a
            // file lacking that field loads as, falls back to 15 seconds.
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = Server,
                InitialCatalog = databaseOverride ?? Database ?? "",
                IntegratedSecurity = WindowsAuthentication,
                ConnectTimeout = connectTimeout ?? (ConnectTimeoutSeconds > 0 ? ConnectTimeoutSeconds : 15),
                ApplicationName = "TordaRo"
            };
            // With integrated security, User and Password are left out and the process's Windows
            // identity signs in.
            if (!WindowsAuthentication)
            {
                builder.UserID = User ?? "";
                builder.Password = Password;
            }
            return builder.ConnectionString;
        }
    }
}
