/*
 * Opens SQL Server connections for the ERP, turns SQL error numbers into user-facing
 * ErpExceptions, and finds SQL Server instances and ERP databases. Discovery reads local instances
 * from the registry and Windows services, then sends SQL Server Browser queries over UDP to the
 * local subnets and merges both lists. ProbeErpFirst and ProbeAll run Probe on each instance in
 * parallel. Probe tries each candidate data source through SqlErp.Open and lists ERP databases
 * through the provider. Results are ranked with usable servers first, then known ERP instances,
 * then the most recent activity.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using TordaRo.Core;

namespace TordaRo.Erp.Sql
{
    /// <summary>
    /// Helpers shared by every ERP provider: opening a connection to the ERP's SQL Server,
    /// and turning raw SQL exceptions into messages a non technical person can
    /// make sense of.
    /// 
    /// Every connection sets LOCK_TIMEOUT so that if an ERP user is in the middle of a slow
    /// write, a statement waits briefly and then fails instead of queuing behind the write,
    /// and runs under READ COMMITTED.
    /// </summary>
    internal static class SqlErp
    {
        /// <summary>How long a single statement may wait on a locked table before giving up for that table.</summary>
        public const int LockTimeoutMs = 5000;

        /// <summary>
        /// Applied by Command to every statement it builds. The session setup in Open uses a
        /// command made directly, so it keeps the provider's default timeout.
        /// </summary>
        public const int CommandTimeoutSeconds = 60;

        /// <summary>
        /// The connection comes back open, with the lock timeout and isolation level already set,
        /// and the caller owns and disposes it. databaseOverride replaces the configured database,
        /// so the discovery code can pass "master" before any database has been chosen. That is why
        /// the Database check is skipped when an override is given.
        /// </summary>
        public static SqlConnection Open(ErpConnectionSettings settings, string databaseOverride = null, int? connectTimeout = null)
        {
            if (string.IsNullOrWhiteSpace(settings.Server))
            {
                throw new ErpException("Δεν έχει οριστεί server του ERP. Ανοίξτε τις Ρυθμίσεις και πατήστε «Εύρεση server».");
            }
            if (databaseOverride == null && string.IsNullOrWhiteSpace(settings.Database))
            {
                throw new ErpException("Δεν έχει οριστεί βάση δεδομένων του ERP. Ανοίξτε τις Ρυθμίσεις και πατήστε «Εύρεση server».");
            }

            // Built before the try so that both catch blocks can dispose it when Open or the SET
            // statements fail.
            var connection = new SqlConnection(settings.BuildConnectionString(databaseOverride, connectTimeout));
            try
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText =
                        "SET LOCK_TIMEOUT " + LockTimeoutMs + "; " +
                        "SET TRANSACTION ISOLATION LEVEL READ COMMITTED;";
                    // These settings apply to the session, so they hold for every command later
                    // run on this connection. A statement blocked longer than LockTimeoutMs fails
                    // with error 1222, which Translate reports as "ERP busy".
                    command.ExecuteNonQuery();
                }
                return connection;
            }
            catch (SqlException ex)
            {
                // Disposed before rethrowing, because the caller never receives the object and
                // could not close it.
                connection.Dispose();
                // Callers therefore see ErpException, not SqlException, for any failure while
                // opening. Probe relies on this when it inspects InnerException.
                throw Translate(ex, settings);
            }
            catch (InvalidOperationException ex)
            {
                connection.Dispose();
                // Wraps non-SQL failures raised while opening, keeping the original as the inner
                // exception.
                throw new ErpException("Η σύνδεση με το ERP απέτυχε: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// The caller disposes the returned command. This helper sets only the text and the
        /// timeout.
        /// </summary>
        public static SqlCommand Command(SqlConnection connection, string sql)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            command.CommandTimeout = CommandTimeoutSeconds;
            return command;
        }

        /// <summary>
        /// Returns the exception rather than throwing it, so callers write "throw Translate(...)"
        /// or read only its Message. Each call also logs the raw error number and message.
        /// </summary>
        public static ErpException Translate(SqlException ex, ErpConnectionSettings settings)
        {
            Log.Warn($"SQL error {ex.Number} on {settings.Describe()}: {ex.Message}");
            var windows = settings.WindowsAuthentication;
            // Only used in the Windows-authentication message, to name the account SQL Server
            // refused.
            var user = Environment.UserDomainName + @"\" + Environment.UserName;
            // Running elevated only matters when the server is on this machine, so the elevation
            // hint is limited to non-elevated processes with a local data source.
            var suggestElevation = !Elevation.IsElevated && IsLocalServer(settings.Server);
            switch (ex.Number)
            {
                case 18456: // login failed
                    // The message depends on the login mode. With Windows authentication it names
                    // the Windows account and suggests either elevation or a SQL login. With a SQL
                    // login it reports a wrong user name or password.
                    return windows
                        ? new ErpException(
                            $"Ο SQL Server δεν δέχεται τον χρήστη των Windows «{user}»." +
                            (suggestElevation
                                ? " Σε πολλές εγκαταστάσεις ERP η σύνδεση με τα στοιχεία των Windows χρειάζεται εκτέλεση της εφαρμογής ως Διαχειριστής."
                                : " Επιλέξτε σύνδεση με χρήστη και κωδικό SQL Server."),
                            ex, suggestElevation)
                        : new ErpException("Λάθος όνομα χρήστη ή κωδικός SQL Server.", ex);

                case 18452: // login from an untrusted domain
                    return new ErpException(
                        "Ο SQL Server δεν δέχεται σύνδεση με τα στοιχεία των Windows από αυτόν τον υπολογιστή (δεν ανήκει στο ίδιο domain). "
                        + "Επιλέξτε σύνδεση με χρήστη και κωδικό SQL Server"
                        + (suggestElevation
                            ? ", ή τρέξτε την εφαρμογή ως Διαχειριστής."
                            : ", ή τρέξτε την εφαρμογή στον υπολογιστή του server."),
                        ex, suggestElevation);

                case 4060: // cannot open database
                    return new ErpException(
                        $"Η βάση «{settings.Database}» δεν βρέθηκε ή ο χρήστης δεν έχει πρόσβαση σε αυτή.", ex);

                case 229:
                case 230: // no permission
                    return new ErpException("Ο χρήστης της σύνδεσης δεν έχει δικαίωμα ανάγνωσης στο ERP.", ex);

                case -2: // timeout
                    return new ErpException("Ο SQL Server δεν απάντησε εγκαίρως. Δοκιμάστε ξανά ή ελέγξτε το δίκτυο.", ex);

                case 1222: // lock request timeout
                    return new ErpException("Το ERP είναι απασχολημένο αυτή τη στιγμή. Δοκιμάστε ξανά σε λίγο.", ex);

                case -1:
                case 2:
                case 26: // server not found
                case 40: // cannot connect to the instance
                case 53: // instance not found / network path
                case 258: // sql browser returned error
                case 1231: // invalid host
                case 11001: // host not found
                    // A named instance with no explicit port needs the SQL Server Browser to find
                    // its port. Error 26 on such a name, e.g. "SRV\ERP", produces advice about the
                    // Browser service and the "host,port" form. "SRV\ERP,1433" already has a port,
                    // so it falls through to the generic network message.
                    if (ex.Number == 26 && settings.Server != null && settings.Server.Contains(@"\") && !settings.Server.Contains(","))
                    {
                        // The part before the backslash is the computer name, e.g. "SRV" from
                        // "SRV\ERP".
                        var host = settings.Server.Split('\\')[0];
                        return new ErpException(
                            $"Δεν βρέθηκε ο SQL Server «{settings.Server}». Αν ο υπολογιστής «{host}» είναι ανοιχτός, "
                            + "η υπηρεσία «SQL Server Browser» του είναι σταματημένη ή την μπλοκάρει το τείχος προστασίας. "
                            + $"Γράψτε τη διεύθυνση μαζί με τη θύρα («{host},θύρα») ή ζητήστε από τον τεχνικό να ενεργοποιήσει τον SQL Server Browser.", ex);
                    }
                    return new ErpException(
                        $"Ο SQL Server «{settings.Server}» δεν βρέθηκε στο δίκτυο. Ελέγξτε ότι ο υπολογιστής του server είναι ανοιχτός "
                        + "ή πατήστε «Εύρεση server» στις Ρυθμίσεις.", ex);

                default:
                    return new ErpException($"Σφάλμα SQL Server ({ex.Number}): {ex.Message}", ex);
            }
        }

        /// <summary>Escapes an identifier for use inside [brackets].</summary>
        public static string QuoteName(string name)
        {
            // Doubling each closing bracket keeps the name inside one identifier, e.g. "a]b"
            // becomes "[a]]b]". A null name throws.
            return "[" + name.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Decides whether a data source string points at this machine. Translate uses it to decide
        /// when elevation advice is worth giving.
        /// </summary>
        public static bool IsLocalServer(string dataSource)
        {
            if (string.IsNullOrWhiteSpace(dataSource))
            {
                return false;
            }
            var host = dataSource.Trim();
            // ADO.NET protocol prefixes.
            var colon = host.IndexOf(':');
            // Strips a short protocol prefix such as "tcp:" or "np:" (colon at index 2 or 3).
            // "::1" has its colon at index 0, so it is left alone.
            if (colon > 0 && colon < 4)
            {
                host = host.Substring(colon + 1);
            }
            // Keeps only the host part, e.g. "tcp:MYPC\SQLEXPRESS,1433" becomes "MYPC". A lone "."
            // becomes empty after the trailing dot is trimmed, which the next test treats as
            // local.
            host = host.Split('\\', ',')[0].Trim().TrimEnd('.');
            if (host.Length == 0 || host == "(local)" || host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                || host == "127.0.0.1" || host == "::1"
                || host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            try
            {
                // Falls back to comparing the host text against every address of this machine, so
                // a data source given as the LAN IP of this PC also counts as local. A DNS failure
                // is treated as not local.
                return Dns.GetHostAddresses(Dns.GetHostName()).Any(a => a.ToString() == host);
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// A SQL Server instance found either on this machine, via the registry and the
    /// Windows services, or on the network, via the SQL Server Browser ("SSRP") service
    /// on UDP 1434.
    /// </summary>
    internal sealed class SqlInstance
    {
        /// <summary>
        /// For local instances found in the registry this is the machine name. For network results
        /// it is what the Browser response reported, and it can be null.
        /// </summary>
        public string ServerName { get; set; }
        public IPAddress Address { get; set; }
        public string InstanceName { get; set; }
        public string Version { get; set; }
        /// <summary>
        /// Known only from a Browser response. Registry results leave it null.
        /// </summary>
        public int? TcpPort { get; set; }
        public bool IsLocal { get; set; }
        /// <summary>
        /// A ServiceController status name, "Unknown" when it could not be read, or null for
        /// instances found over the network.
        /// </summary>
        public string ServiceState { get; set; }

        /// <summary>
        /// The default instance is registered under this name, and its data source has no
        /// "\instance" suffix.
        /// </summary>
        public bool IsDefaultInstance => string.Equals(InstanceName, "MSSQLSERVER", StringComparison.OrdinalIgnoreCase);

        public string DisplayName
        {
            get
            {
                // Local instances always show this machine's name. Remote ones show the reported
                // server name, or the address when no name came back.
                var computer = IsLocal ? Environment.MachineName : (ServerName ?? Address?.ToString());
                return computer + (IsDefaultInstance ? "" : @"\" + InstanceName);
            }
        }

        /// <summary>
        /// The data sources to try for this instance, in order of preference.
        /// </summary>
        public IEnumerable<string> CandidateDataSources()
        {
            // The suffix is empty for the default instance, so it reaches the server by host
            // alone.
            var instance = IsDefaultInstance ? "" : @"\" + InstanceName;
            var list = new List<string>();
            if (IsLocal)
            {
                // A local named instance "ERP" yields ".\ERP" and then "tcp:localhost\ERP".
                list.Add("." + instance);
                list.Add("tcp:localhost" + instance);
            }
            else
            {
                if (!string.IsNullOrEmpty(ServerName))
                {
                    list.Add("tcp:" + ServerName + instance);
                }
                if (Address != null)
                {
                    list.Add("tcp:" + Address + instance);
                }
                if (Address != null && TcpPort != null)
                {
                    list.Add("tcp:" + Address + "," + TcpPort);
                }
                if (!string.IsNullOrEmpty(ServerName))
                {
                    list.Add(ServerName + instance);            // last resort: SSRP lookup
                }
            }
            // Removes duplicates that differ only in case, keeping the first occurrence and
            // therefore the preferred order.
            return list.Distinct(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// The outcome of probing one instance. Probe fills it in; FindErpDatabase adds the candidates,
    /// and the UI reads StatusText.
    /// </summary>
    internal sealed class DiscoveredServer
    {
        public SqlInstance Instance { get; set; }
        public bool IsErpInstance { get; set; }

        /// <summary>The exact connection string part that reached the server.</summary>
        public string DataSource { get; set; }

        public List<ErpDatabaseCandidate> Databases { get; } = new List<ErpDatabaseCandidate>();
        /// <summary>
        /// Databases is sorted in descending order by FindErpDatabase, so the first entry is the
        /// preferred one. It is null when none was found.
        /// </summary>
        public ErpDatabaseCandidate Best => Databases.FirstOrDefault();
        public string Database => Best?.Name;
        public string Error { get; set; }
        public bool SuggestElevation { get; set; }

        /// <summary>The server answered but refused our login - it is real, our credentials are just wrong here.</summary>
        public bool LoginRefused { get; set; }

        /// <summary>
        /// Usable only when a data source connected and at least one ERP database was recognised on
        /// it.
        /// </summary>
        public bool IsUsable => DataSource != null && Database != null;

        /// <summary>
        /// There are three outcomes: success, naming the best database and any others; a connection
        /// with no ERP database; or the error text, with a default message when Error is null.
        /// </summary>
        public string StatusText => IsUsable
            ? "✔ " + Best + (Databases.Count > 1 ? " · άλλες: " + string.Join(", ", Databases.Skip(1).Select(d => d.Name)) : "")
            : (DataSource != null ? "Συνδέθηκε, αλλά δεν βρέθηκε βάση του ERP" : "✖ " + (Error ?? "Δεν ήταν δυνατή η σύνδεση"));
    }

    internal static class SqlServerDiscovery
    {
        /// <summary>UDP port on which every SQL Server installation listens for the SQL Server Browser ("SSRP") service: instance enumeration and instance port lookup.</summary>
        private const int BrowserPort = 1434;

        /// <summary>Networks larger than this are scanned only in the /24 around the local address.</summary>
        private const int MaxHostsPerSubnet = 1024;

        /// <summary>Enumerates local instances from the registry/services, then probes the network via the SQL Server Browser service.</summary>
        public static List<SqlInstance> FindInstances(Action<string> progress, CancellationToken cancellation)
        {
            // LocalInstances is a lazy iterator, so AddRange is where the registry and services
            // are actually read.
            var found = new List<SqlInstance>();

            progress?.Invoke("Αναζήτηση στον υπολογιστή…");
            found.AddRange(LocalInstances());

            progress?.Invoke("Αναζήτηση στο δίκτυο…");
            found.AddRange(NetworkInstances(cancellation));

            // Merges entries for the same instance reported by more than one source. The key is
            // "LOCAL\NAME" for local entries, otherwise the server name or address plus the
            // instance. Within a group, an entry with a TCP port is preferred, then one with a
            // server name. For example, a local registry entry without a port loses to a Browser
            // reply from this machine that carries one.
            return found
                .GroupBy(i => ((i.IsLocal ? "local" : i.ServerName ?? i.Address?.ToString() ?? "") + @"\" + i.InstanceName).ToUpperInvariant())
                .Select(g => g.OrderByDescending(i => i.TcpPort != null).ThenByDescending(i => i.ServerName != null).First())
                .ToList();
        }

        /// <summary>Instances registered on this machine, with the state of their Windows service (MSSQLSERVER for the default instance).</summary>
        public static IEnumerable<SqlInstance> LocalInstances()
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Both registry views are read, so 32-bit and 64-bit installations are both found. The
            // HashSet drops names that appear in both views.
            foreach (var view in new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 })
            {
                try
                {
                    using (var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, view))
                    using (var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL"))
                    {
                        if (key == null)
                        {
                            // A missing key means no instances are registered in that view. This
                            // continue moves on to the next view.
                            continue;
                        }
                        foreach (var name in key.GetValueNames())
                        {
                            names.Add(name);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn("Registry scan for SQL instances failed: " + ex.Message);
                }
            }

            foreach (var instance in names)
            {
                // The default instance runs as the MSSQLSERVER service, and a named instance "X"
                // runs as "MSSQL$X".
                var service = string.Equals(instance, "MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
                    ? "MSSQLSERVER"
                    : "MSSQL$" + instance;
                string state = null;
                try
                {
                    using (var controller = new System.ServiceProcess.ServiceController(service))
                    {
                        state = controller.Status.ToString();
                    }
                }
                catch
                {
                    // Any failure to query the service, for example a missing service, gives
                    // "Unknown". Probe still tries to connect in that case.
                    state = "Unknown";
                }
                yield return new SqlInstance
                {
                    ServerName = Environment.MachineName,
                    InstanceName = instance,
                    IsLocal = true,
                    ServiceState = state,
                };
            }
        }

        /// <summary>Asks the SQL Server Browser service on the local subnets and on a well-known server name for the instances they host.</summary>
        private static List<SqlInstance> NetworkInstances(CancellationToken cancellation)
        {
            // The limited broadcast address is always a target. Subnet broadcasts, every host
            // address in each local subnet, and the addresses of a fixed host name are added to
            // it. The HashSet keeps each address only once.
            var targets = new HashSet<IPAddress> { IPAddress.Broadcast };
            var local = new HashSet<IPAddress>();
            foreach (var (address, mask) in LocalIPv4Networks())
            {
                // The machine's own addresses are remembered so that replies from them can be
                // marked IsLocal.
                local.Add(address);
                foreach (var t in SubnetTargets(address, mask))
                {
                    targets.Add(t);
                }
            }
            foreach (var host in new[] { "SERVER" })
            {
                foreach (var a in ResolveQuickly(host))
                {
                    targets.Add(a);
                }
            }

            var found = new List<SqlInstance>();
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
            {
                udp.EnableBroadcast = true;
                var query = new byte[] { 0x02 };
                foreach (var target in targets)
                {
                    try
                    {
                        // One datagram is sent to each target before any reply is read. Replies
                        // queue on the socket in the meantime, so the listening loop below
                        // collects them all in one window.
                        udp.Send(query, query.Length, new IPEndPoint(target, BrowserPort));
                    }
                    catch (SocketException)
                    {
                        // Unreachable network - ignore.
                    }
                }

                var deadline = DateTime.UtcNow.AddMilliseconds(2500);
                // The short receive timeout makes Receive return regularly, so the deadline and
                // cancellation are checked at least every 250 ms. The SocketException a timeout
                // raises is swallowed below.
                udp.Client.ReceiveTimeout = 250;
                while (DateTime.UtcNow < deadline && !cancellation.IsCancellationRequested)
                {
                    try
                    {
                        var from = new IPEndPoint(IPAddress.Any, 0);
                        foreach (var instance in ParseBrowserResponse(udp.Receive(ref from), from.Address))
                        {
                            // Replies from this machine are flagged local, so FindInstances merges
                            // them with the registry entries of the same instance.
                            instance.IsLocal = local.Contains(from.Address) || IPAddress.IsLoopback(from.Address);
                            found.Add(instance);
                        }
                    }
                    catch (SocketException)
                    {
                    }
                }
            }
            // Listening always lasts up to 2.5 seconds unless cancelled, even after every host has
            // answered.
            return found;
        }

        /// <summary>Parses a SQL Server Browser "SSRP GetInfo" response (0x05, ASCII, ';'-separated key/value pairs per instance).</summary>
        public static IEnumerable<SqlInstance> ParseBrowserResponse(byte[] data, IPAddress from)
        {
            // Anything shorter than four bytes, or not starting with 0x05, is ignored rather than
            // treated as an error.
            if (data == null || data.Length < 4 || data[0] != 0x05)
            {
                yield break;
            }
            // The first three bytes are skipped as a header, and the rest is read as ASCII text.
            var text = System.Text.Encoding.ASCII.GetString(data, 3, data.Length - 3);
            // ";;" separates instances. Within one instance, single ';' separates alternating keys
            // and values.
            foreach (var block in text.Split(new[] { ";;" }, StringSplitOptions.RemoveEmptyEntries))
            {
                var tokens = block.Split(';');
                var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Tokens are read in key/value pairs. A trailing key with no value is dropped, and
                // a repeated key keeps its last value.
                for (int i = 0; i + 1 < tokens.Length; i += 2)
                {
                    fields[tokens[i]] = tokens[i + 1];
                }
                // Blocks without an instance name cannot be addressed, so they are skipped.
                if (!fields.TryGetValue("InstanceName", out var name) || string.IsNullOrEmpty(name))
                {
                    continue;
                }
                fields.TryGetValue("ServerName", out var computer);
                fields.TryGetValue("Version", out var version);
                int? port = null;
                // The port stays null when there is no "tcp" entry or it is not an integer.
                // CandidateDataSources then leaves out the "address,port" form.
                if (fields.TryGetValue("tcp", out var tcp) && int.TryParse(tcp, out var p))
                {
                    port = p;
                }
                yield return new SqlInstance
                {
                    ServerName = computer,
                    Address = from,
                    InstanceName = name,
                    Version = version,
                    TcpPort = port,
                };
            }
        }

        private static IEnumerable<(IPAddress Address, IPAddress Mask)> LocalIPv4Networks()
        {
            NetworkInterface[] all;
            try
            {
                all = NetworkInterface.GetAllNetworkInterfaces();
            }
            catch
            {
                // If the adapters cannot be listed, there are simply no subnets to scan. Broadcast
                // and the fixed host name are still used.
                yield break;
            }
            foreach (var nic in all)
            {
                // Only adapters that are up are considered. Loopback and tunnel adapters are
                // skipped.
                if (nic.OperationalStatus != OperationalStatus.Up
                    || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback
                    || nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                {
                    continue;
                }
                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork)
                    {
                        continue;
                    }
                    var bytes = unicast.Address.GetAddressBytes();
                    if (bytes[0] == 169 && bytes[1] == 254)
                    {
                        continue; // link-local without DHCP
                    }
                    if (unicast.IPv4Mask != null)
                    {
                        // Addresses with no mask are left out, because SubnetTargets needs the
                        // mask.
                        yield return (unicast.Address, unicast.IPv4Mask);
                    }
                }
            }
        }

        private static IEnumerable<IPAddress> SubnetTargets(IPAddress address, IPAddress mask)
        {
            var ip = ToUInt(address);
            var m = ToUInt(mask);
            // A /32 or /31 has no other hosts to reach, so nothing is produced for it.
            if (m == uint.MaxValue || m == 0xFFFFFFFEu)
            {
                yield break; // /31 and /32: nothing to scan
            }
            var hostCount = ~m;
            // Limits how many datagrams a large network can cause. A /22 has hostCount 1023, and
            // 1023+1 is not above 1024, so it is scanned whole. A /21 has 2047+1 addresses, so it
            // falls back to the /24 around the address.
            if (hostCount + 1 > MaxHostsPerSubnet)
            {
                m = 0xFFFFFF00u;              // fall back to a /24 around the address
                hostCount = 255;
            }
            var network = ip & m;
            yield return FromUInt(network | hostCount); // subnet broadcast
            // Host numbers from 1 to hostCount-1 are produced, leaving out the network and
            // broadcast addresses. For a /24 that is .1 to .254, skipping this machine's own .10.
            for (uint host = 1; host < hostCount; host++)
            {
                var candidate = network | host;
                if (candidate != ip)
                {
                    yield return FromUInt(candidate);
                }
            }
        }

        private static IEnumerable<IPAddress> ResolveQuickly(string host)
        {
            try
            {
                var task = Dns.GetHostAddressesAsync(host);
                // Waits at most 1.5 seconds, so an unresolvable name cannot stall discovery. A
                // timeout or any failure gives an empty list, and only IPv4 addresses are kept.
                if (task.Wait(1500))
                {
                    return task.Result.Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToArray();
                }
            }
            catch
            {
            }
            return new IPAddress[0];
        }

        private static uint ToUInt(IPAddress a)
        {
            var b = a.GetAddressBytes();
            return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
        }

        private static IPAddress FromUInt(uint v)
        {
            return new IPAddress(new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v });
        }

        /// <summary>
        /// Connects to an instance with the given login, trying each of its data sources
        /// in turn, and looks for ERP databases on it.
        /// </summary>
        public static DiscoveredServer Probe(SqlInstance instance, ErpConnectionSettings login, IErpProvider provider)
        {
            // IsErpInstance is set from the provider's known instance names, whether or not the
            // connection later works.
            var result = new DiscoveredServer
            {
                Instance = instance,
                IsErpInstance = provider.KnownInstanceNames.Any(n => string.Equals(n, instance.InstanceName, StringComparison.OrdinalIgnoreCase)),
            };
            // A stopped Windows service will not answer either way, so don't bother waiting for the timeout.
            if (instance.IsLocal && instance.ServiceState != null && instance.ServiceState != "Running" && instance.ServiceState != "Unknown")
            {
                result.Error = "Η υπηρεσία SQL Server αυτού του υπολογιστή δεν τρέχει (" + instance.ServiceState + ").";
                return result;
            }

            // Each candidate runs on its own copy of the login, so the caller's settings are never
            // changed. Connection timeouts are kept short, at 6 seconds per try.
            foreach (var attempt in instance.CandidateDataSources())
            {
                var settings = login.Clone();
                settings.Server = attempt;
                try
                {
                    using (var connection = SqlErp.Open(settings, "master", connectTimeout: 6))
                    {
                        result.DataSource = attempt;
                        // Clears the error left by an earlier candidate that failed.
                        result.Error = null;
                        FindErpDatabase(connection, provider, result);
                        return result;
                    }
                }
                catch (ErpException ex)
                {
                    result.Error = ex.Message;
                    result.SuggestElevation = ex.SuggestElevation;
                    // SqlErp.Open wraps the SqlException, so the login error is found through
                    // InnerException.
                    if (ex.InnerException is SqlException sql && IsLoginError(sql))
                    {
                        // The server answered and our credentials were wrong. Retrying the
                        // same credentials reached through other names would not help.
                        result.LoginRefused = true;
                        return result;
                    }
                    // Connection/network level failure - the next candidate may work.
                }
                catch (SqlException ex)
                {
                    // Connected, but the list of databases failed (a timeout, no permission).
                    result.Error = SqlErp.Translate(ex, settings).Message;
                    return result;
                }
            }
            return result;
        }

        /// <summary>
        /// Error numbers meaning the server answered but refused these credentials. Probe stops on
        /// them instead of trying the next data source.
        /// </summary>
        private static bool IsLoginError(SqlException ex)
        {
            return ex.Number == 18456   // login failed
                || ex.Number == 18452   // login only from a trusted domain
                || ex.Number == 18470   // account disabled
                || ex.Number == 18487   // password expired
                || ex.Number == 18488;  // must change password
        }

        private static void FindErpDatabase(SqlConnection connection, IErpProvider provider, DiscoveredServer result)
        {
            var databases = new List<string>();
            // state = 0 keeps only online databases. database_id > 4 leaves out the system
            // databases. HAS_DBACCESS keeps only databases this login can enter.
            using (var command = SqlErp.Command(connection,
                "SELECT name FROM sys.databases WHERE state = 0 AND database_id > 4 AND HAS_DBACCESS(name) = 1 ORDER BY name"))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    // All names are read first and the reader is closed, because the provider
                    // probes run commands on the same connection.
                    databases.Add(reader.GetString(0));
                }
            }

            foreach (var name in databases)
            {
                try
                {
                    // The provider returns null for a database that is not one of its ERP
                    // databases. A failure on one database is logged, and the rest are still
                    // probed.
                    var candidate = provider.ProbeDatabase(connection, name);
                    if (candidate != null)
                    {
                        result.Databases.Add(candidate);
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn($"Probe of database {name} failed: {ex.Message}");
                }
            }
            // Sorted with the comparison reversed, so the highest-ranking candidate comes first
            // and becomes Best.
            result.Databases.Sort((a, b) => b.CompareTo(a));
        }

        /// <summary>Lists the ERP databases on one server.</summary>
        public static List<ErpDatabaseCandidate> ListErpDatabases(ErpConnectionSettings login, IErpProvider provider)
        {
            var result = new DiscoveredServer();
            // Unlike Probe, a failure to connect here reaches the caller as the ErpException from
            // Open.
            using (var connection = SqlErp.Open(login, "master", connectTimeout: 8))
            {
                FindErpDatabase(connection, provider, result);
            }
            return result.Databases;
        }

        /// <summary>
        /// Probes the servers in two passes to keep the wait short: first the named
        /// instances known to be the ERP, and the other instances only if that
        /// produced nothing usable.
        /// </summary>
        public static List<DiscoveredServer> ProbeErpFirst(List<SqlInstance> instances, ErpConnectionSettings login, IErpProvider provider, CancellationToken cancellation)
        {
            // First pass: only instances whose names match the provider's known ERP instance
            // names.
            var erp = instances.Where(i => provider.KnownInstanceNames.Any(n => string.Equals(n, i.InstanceName, StringComparison.OrdinalIgnoreCase))).ToList();
            var results = erp.Count > 0 ? ProbeAll(erp, login, provider, cancellation) : new List<DiscoveredServer>();
            if (results.Any(r => r.IsUsable))
            {
                return results;
            }
            var others = instances.Where(i => !provider.KnownInstanceNames.Any(n => string.Equals(n, i.InstanceName, StringComparison.OrdinalIgnoreCase))).ToList();
            // Second pass, run only when the first found nothing usable. Its results are appended
            // after the first pass's results, which are not re-sorted together with them.
            return others.Count == 0 ? results : results.Concat(ProbeAll(others, login, provider, cancellation)).ToList();
        }

        public static List<DiscoveredServer> ProbeAll(IEnumerable<SqlInstance> instances, ErpConnectionSettings login, IErpProvider provider, CancellationToken cancellation)
        {
            // All probes run at once on the thread pool. The token only stops tasks that have not
            // yet started; a running Probe is not interrupted.
            var tasks = instances.Select(i => Task.Run(() => Probe(i, login, provider), cancellation)).ToArray();
            try
            {
                // Cancelling ends the wait early without throwing. Tasks still running are left to
                // finish in the background.
                Task.WaitAll(tasks, cancellation);
            }
            catch (OperationCanceledException)
            {
            }
            // Only completed probes are returned, so faulted or unfinished ones drop out. Usable
            // servers come first, then known ERP instances, then the server whose best database
            // was used most recently.
            return tasks
                .Where(t => t.Status == TaskStatus.RanToCompletion)
                .Select(t => t.Result)
                .OrderByDescending(r => r.IsUsable)
                .ThenByDescending(r => r.IsErpInstance)
                .ThenByDescending(r => r.Best?.LastActivity ?? DateTime.MinValue)
                .ToList();
        }
    }
}
