/*
 * Tests SQL Server discovery against a database server that DiscoveryServer starts once and xUnit
 * shares with every DiscoveryTests test through IClassFixture. Probe is shown trying an instance's
 * data sources in turn and reporting the provider's database, or stopping when the login is
 * refused. ListErpDatabases keeps only the provider's databases, and ChooseServerDialog.Distinct
 * keeps each usable database once. ParseBrowserResponse reads every instance from a Browser reply.
 * The tests that talk to the server run inside a TestData.UseDataFolder scope.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using SqlServerStandIn;
using TordaRo.Core;
using TordaRo.Erp;
using TordaRo.Erp.Sql;
using TordaRo.UI;
using Xunit;

namespace TordaRo.Tests
{
    /// <summary>A stand-in SQL Server with one FARMAKON database and another program's, for the tests of a class.</summary>
    public sealed class DiscoveryServer : IDisposable
    {
        /// <summary>
        /// Started from the Data/Discovery folder of the test output. The tests read the port in
        /// use from Server.Port rather than fixing one, and the last argument holds the login that
        /// Login passes.
        /// </summary>
        public readonly StandInServer Server = StandInServer.Start(
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Discovery"), 0, null, "tordaro:Farm@k0n-1");

        /// <summary>
        /// Runs once, after the last test of the class.
        /// </summary>
        public void Dispose() { Server.Dispose(); }
    }

    public class DiscoveryTests : IClassFixture<DiscoveryServer>
    {
        private static readonly IErpProvider Farmakon = ErpRegistry.Get("farmakon");
        private readonly int port;

        /// <summary>
        /// xUnit hands the one shared fixture to each test instance.
        /// </summary>
        public DiscoveryTests(DiscoveryServer fixture) { port = fixture.Server.Port; }

        /// <summary>
        /// Uses SQL Server authentication. Server stays null unless a test names one, since Probe
        /// gets its data sources from the instance.
        /// </summary>
        private static ErpConnectionSettings Login(string password, string server = null)
        {
            return new ErpConnectionSettings { Server = server, WindowsAuthentication = false, User = "tordaro", Password = password };
        }

        /// <summary>An instance on 127.0.0.1 that no Browser knows by its name: its first data source fails, the second is the stand-in's port.</summary>
        private SqlInstance Loopback()
        {
            return new SqlInstance { Address = IPAddress.Loopback, InstanceName = "TORDARO_NONE", TcpPort = port };
        }

        [Fact]
        public void ProbeGoesOnToTheNextDataSourceAndFindsTheErpDatabase()
        {
            using (TestData.UseDataFolder())
            {
                var found = SqlServerDiscovery.Probe(Loopback(), Login("Farm@k0n-1"), Farmakon);

                Assert.True(found.IsUsable);
                // The data source that worked is written as tcp:address,port.
                Assert.Equal("tcp:127.0.0.1," + port, found.DataSource);
                Assert.Equal("Farnet_2025", found.Database);
                Assert.Single(found.Databases);
                // Best carries the last activity read from the fixture's database.
                Assert.Equal(new DateTime(2025, 5, 31), found.Best.LastActivity);
                Assert.False(found.LoginRefused);
            }
        }

        [Fact]
        public void ProbeStopsAtARefusedLogin()
        {
            using (TestData.UseDataFolder())
            {
                // A wrong password: Probe reports the refusal with a fixed message and sets no
                // data source.
                var found = SqlServerDiscovery.Probe(Loopback(), Login("wrong"), Farmakon);

                Assert.True(found.LoginRefused);
                Assert.False(found.IsUsable);
                Assert.Null(found.DataSource);
                Assert.Equal("Λάθος όνομα χρήστη ή κωδικός SQL Server.", found.Error);
            }
        }

        [Fact]
        public void ListErpDatabasesListsOnlyTheProvidersDatabases()
        {
            using (TestData.UseDataFolder())
            {
                // Here the server is named directly in the settings, unlike in the Probe tests.
                var databases = SqlServerDiscovery.ListErpDatabases(Login("Farm@k0n-1", "tcp:127.0.0.1," + port), Farmakon);

                // The other program's database on the same server is left out.
                Assert.Equal(new[] { "Farnet_2025" }, databases.Select(d => d.Name));
            }
        }

        [Fact]
        public void DistinctKeepsEachUsableDatabaseOnce()
        {
            // Builds one discovery result. A null dataSource leaves it without a working
            // connection, and a null database leaves Databases empty.
            DiscoveredServer Found(string server, string address, string dataSource, string database)
            {
                var d = new DiscoveredServer
                {
                    Instance = new SqlInstance { ServerName = server, Address = IPAddress.Parse(address), InstanceName = "CSASQL" },
                    DataSource = dataSource
                };
                if (database != null)
                {
                    d.Databases.Add(new ErpDatabaseCandidate { Name = database });
                }
                return d;
            }
            var byName = Found("SERVER", "192.168.1.10", @"tcp:SERVER\CSASQL", "Farnet_2025");
            var other = Found("ΤΑΜΕΙΟ", "192.168.1.11", @"tcp:ΤΑΜΕΙΟ\CSASQL", "Farnet_2025");
            var servers = new[]
            {
                byName,
                Found("server", "10.0.0.10", @"tcp:10.0.0.10\CSASQL", "Farnet_2025"), // the same server through its other network
                Found("SERVER", "192.168.1.10", @"tcp:SERVER\CSASQL", null),        // no ERP database
                Found("ΠΑΛΙΟΣ", "192.168.1.12", null, null),                          // unreachable
                other
            };

            // The lower-case "server" entry is dropped as the same server as byName, so names
            // match regardless of case. Entries with no data source or no database are dropped,
            // and input order is kept.
            Assert.Equal(new[] { byName, other }, ChooseServerDialog.Distinct(servers));
        }

        [Fact]
        public void ParseBrowserResponseReadsEveryInstance()
        {
            // Browser reply text is made of semicolon-separated name/value pairs, with each
            // instance closed by ";;". The second instance offers named pipes but no tcp port.
            var text = "ServerName;SERVER;InstanceName;CSASQL;IsClustered;No;Version;15.0.2000.5;tcp;49172;;" +
                       @"ServerName;SERVER;InstanceName;SQLEXPRESS;IsClustered;No;Version;16.0.1000.6;np;\\SERVER\pipe\MSSQL$SQLEXPRESS\sql\query;;";
            var body = Encoding.ASCII.GetBytes(text);
            // Prepends the reply header: the byte 0x05, then the body length as two bytes, low
            // byte first.
            var data = new byte[] { 0x05, (byte)body.Length, (byte)(body.Length >> 8) }.Concat(body).ToArray();
            var from = IPAddress.Parse("192.168.1.10");

            var instances = SqlServerDiscovery.ParseBrowserResponse(data, from).ToList();

            Assert.Equal(new[] { "CSASQL", "SQLEXPRESS" }, instances.Select(i => i.InstanceName));
            // An instance without a tcp entry gets a null port.
            Assert.Equal(new int?[] { 49172, null }, instances.Select(i => i.TcpPort));
            Assert.Equal("16.0.1000.6", instances[1].Version);
            // The server name and the sender's address are set on every parsed instance.
            Assert.All(instances, i => Assert.Equal("SERVER", i.ServerName));
            Assert.All(instances, i => Assert.Equal(from, i.Address));
        }
    }
}
