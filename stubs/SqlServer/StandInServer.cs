// Stand-in for SQL Server: listens for TDS on 127.0.0.1, logs SQL logins in (18456, 18452, 4060 as SQL Server refuses),
// runs batches and sp_executesql calls, and answers the SQL Server Browser (UDP 1434 on 127.0.0.1) for its instance.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    /// <summary>One logged-in connection, as sys.dm_exec_sessions lists it.</summary>
    internal sealed class Session
    {
        public int Id;
        public string Login, Host, Program;
        public Database Database;
        public DateTime LoginTime = DateTime.Now;
    }

    /// <summary>The stand-in for SQL Server: a TDS server over the databases of a data folder.</summary>
    public sealed class StandInServer : IDisposable
    {
        internal const string CollationName = "Greek_CI_AS";
        internal static readonly byte[] Collation = { 0x08, 0x04, 0xD0, 0x00, 0x00 };

        internal readonly Catalog Catalog;
        private readonly TcpListener listener;
        private readonly Dictionary<string, string> logins = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly string instanceName;
        private readonly List<Session> sessions = new List<Session>();
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private int nextSpid = 51;
        private volatile bool stopped;

        public int Port { get; }

        private StandInServer(string dataDir, int port, string instanceName, string[] logins)
        {
            Catalog = Catalog.Load(dataDir);
            foreach (var login in logins ?? new string[0])
            {
                int colon = login.IndexOf(':');
                if (colon <= 0) throw new ArgumentException("A login is user:password, not " + login);
                this.logins[login.Substring(0, colon)] = login.Substring(colon + 1);
            }
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            this.instanceName = instanceName;
            if (instanceName != null) Browser.Register(instanceName, Port);
            new Thread(Accept) { IsBackground = true, Name = "SQL stand-in " + Port }.Start();
        }

        /// <summary>Starts the stand-in: port 0 picks a free port; instanceName null gives no Browser answer; logins as "user:password".</summary>
        public static StandInServer Start(string dataDir, int port, string instanceName, params string[] logins) =>
            new StandInServer(dataDir, port, instanceName, logins);

        public void Dispose()
        {
            if (stopped) return;
            stopped = true;
            if (instanceName != null) Browser.Unregister(instanceName, Port);
            listener.Stop();
            lock (clients) foreach (var client in clients) client.Close();
        }

        internal List<Session> Sessions()
        {
            lock (sessions) return sessions.ToList();
        }

        private void Accept()
        {
            while (!stopped)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { if (stopped) return; continue; }
                lock (clients) clients.Add(client);
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            Session session = null;
            try
            {
                client.NoDelay = true;
                var stream = client.GetStream();
                int packetSize = 4096, spid = Interlocked.Increment(ref nextSpid) - 1;
                while (!stopped)
                {
                    var message = Tds.Read(stream);
                    if (message == null) break;
                    var (type, data) = message.Value;
                    var w = new TokenWriter();
                    switch (type)
                    {
                        case Tds.PreLogin:
                            Tds.Send(stream, PreLoginResponse(), packetSize, 0);
                            continue;
                        case Tds.Login7:
                            session = Login(data, w, spid, ref packetSize);
                            Tds.Send(stream, w.ToArray(), 4096, spid);
                            if (session == null) return;
                            lock (sessions) sessions.Add(session);
                            continue;
                        case Tds.Attention:
                            w.Done(Tds.DoneAttention);
                            break;
                        case Tds.Batch when session != null:
                            {
                                var reader = new TokenReader(data);
                                reader.SkipHeaders();
                                Execute(session, Encoding.Unicode.GetString(data, reader.Offset, data.Length - reader.Offset), null, w, false);
                                break;
                            }
                        case Tds.Rpc when session != null:
                            Rpc(session, data, w);
                            break;
                        default:
                            w.Error(new SqlError(4002, "The incoming tabular data stream (TDS) protocol stream is incorrect (message type " + type + ")."), Environment.MachineName);
                            w.Done(Tds.DoneError);
                            break;
                    }
                    Tds.Send(stream, w.ToArray(), packetSize, spid);
                }
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is SocketException || ex is ObjectDisposedException)
            {
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("SQL Server stand-in: connection dropped after " + ex);
            }
            finally
            {
                if (session != null) lock (sessions) sessions.Remove(session);
                lock (clients) clients.Remove(client);
                client.Close();
            }
        }

        private static byte[] PreLoginResponse()
        {
            // VERSION 15.0.2000, ENCRYPTION = not supported (the whole session stays in clear), INSTOPT = ok, MARS = off.
            var options = new (int Id, byte[] Data)[] { (0, new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }), (1, new byte[] { 2 }), (2, new byte[] { 0 }), (4, new byte[] { 0 }) };
            var w = new TokenWriter();
            int offset = options.Length * 5 + 1;
            foreach (var option in options)
            {
                w.Byte(option.Id); w.Byte(offset >> 8); w.Byte(offset); w.Byte(0); w.Byte(option.Data.Length);
                offset += option.Data.Length;
            }
            w.Byte(0xFF);
            foreach (var option in options) w.Bytes(option.Data);
            return w.ToArray();
        }

        private Session Login(byte[] data, TokenWriter w, int spid, ref int packetSize)
        {
            var r = new TokenReader(data);
            string Field(int at)
            {
                r.Offset = at;
                int offset = r.UShort(), length = r.UShort();
                r.Offset = offset;
                return r.Unicode(length);
            }
            int requested = BitConverter.ToInt32(data, 8);
            // Integrated logins are always refused with 18452, whereas SQL Server would go on to
            // an SSPI exchange.
            bool integrated = (data[25] & 0x80) != 0;
            string host = Field(36), user = Field(40), app = Field(48), database = Field(68);
            r.Offset = 44;
            int passwordOffset = r.UShort(), passwordLength = r.UShort();
            var password = new byte[passwordLength * 2];
            for (int i = 0; i < password.Length; i++)
            {
                int b = data[passwordOffset + i] ^ 0xA5;
                password[i] = (byte)((b & 0x0F) << 4 | b >> 4);
            }
            string server = Environment.MachineName;
            if (integrated)
            {
                w.Error(new SqlError(18452, "Login failed. The login is from an untrusted domain and cannot be used with Integrated authentication.", 14), server);
                w.Done(Tds.DoneError);
                return null;
            }
            if (!logins.TryGetValue(user, out var expected) || expected != Encoding.Unicode.GetString(password))
            {
                w.Error(new SqlError(18456, "Login failed for user '" + user + "'.", 14), server);
                w.Done(Tds.DoneError);
                return null;
            }
            // An empty database name opens master, whereas SQL Server would use the login's
            // default database.
            var db = Catalog.Find(database == "" ? "master" : database);
            if (db == null)
            {
                w.Error(new SqlError(4060, "Cannot open database \"" + database + "\" requested by the login. The login failed.", 11), server);
                w.Error(new SqlError(18456, "Login failed for user '" + user + "'.", 14), server);
                w.Done(Tds.DoneError);
                return null;
            }
            packetSize = requested >= 512 && requested <= 32767 ? requested : 4096;
            w.EnvChange(1, db.Name, "master");
            w.Error(new SqlError(5701, "Changed database context to '" + db.Name + "'.", 0), server, 0xAB);
            w.Token(0xE3, t => { t.Byte(7); t.Byte(5); t.Bytes(Collation); t.Byte(0); });
            w.EnvChange(2, "us_english", "");
            w.EnvChange(4, packetSize.ToString(), "4096");
            // The LOGINACK carries fixed version bytes whatever TDS version the client asked for,
            // whereas SQL Server answers with a version matched to the client.
            w.Token(0xAD, t =>
            {
                t.Byte(1);
                t.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                t.BVarChar("Microsoft SQL Server");
                t.Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
            });
            w.Done(0);
            return new Session { Id = spid, Login = user, Host = host, Program = app, Database = db };
        }

        private void Rpc(Session session, byte[] data, TokenWriter w)
        {
            var r = new TokenReader(data);
            r.SkipHeaders();
            int nameLength = r.UShort();
            // Of the procedures sent by number, only 10 is recognised, as sp_executesql. Any other
            // number is named "#" and fails with 2812, whereas SQL Server runs them, for example
            // sp_prepare and sp_execute.
            string procedure = nameLength == 0xFFFF ? (r.UShort() == 10 ? "sp_executesql" : "#") : r.Unicode(nameLength);
            r.UShort();
            try
            {
                if (!procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                    throw new SqlError(2812, "Could not find stored procedure '" + procedure + "' (the SQL Server stand-in runs sp_executesql only).");
                var parameters = new List<(string Name, Parameter Value)>();
                while (r.More) parameters.Add(r.Parameter());
                var values = new Dictionary<string, Parameter>(StringComparer.OrdinalIgnoreCase);
                // The first two arguments are the statement and its parameter declarations. The
                // declarations are never read, so values are matched by name only, whereas SQL
                // Server checks the values against them.
                foreach (var p in parameters.Skip(2)) values[p.Name] = p.Value;
                Execute(session, Values.Text(parameters[0].Value.Value), values, w, true);
            }
            catch (SqlError error)
            {
                w.Error(error, Environment.MachineName);
                w.Done(Tds.DoneError, 0, 0xFE);
            }
        }

        private void Execute(Session session, string sql, Dictionary<string, Parameter> parameters, TokenWriter w, bool procedure)
        {
            var results = new List<ResultSet>();
            SqlError failure = null;
            try
            {
                new Engine(this, session, parameters).Execute(sql, results.Add);
            }
            catch (SqlError error) { failure = error; }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
                failure = new SqlError(50000, "The SQL Server stand-in failed on this statement: " + ex.GetType().Name + ": " + ex.Message);
            }
            byte done = procedure ? (byte)0xFF : (byte)0xFD;
            for (int i = 0; i < results.Count; i++)
            {
                bool more = procedure || failure != null || i < results.Count - 1;
                if (results[i] == null) { w.Done(more ? Tds.DoneMore : (ushort)0, 0, done); continue; }
                w.Result(results[i]);
                w.Done((ushort)((more ? Tds.DoneMore : 0) | Tds.DoneCount), results[i].Rows.Count, done);
            }
            if (failure != null)
            {
                w.Error(failure, Environment.MachineName);
                w.Done(Tds.DoneError, 0, done);
            }
            if (procedure)
            {
                w.Byte(0x79);
                w.Int(failure == null ? 0 : -6);
                w.Done(0, 0, 0xFE);
            }
            else if (results.Count == 0 && failure == null) w.Done(0);
        }

        /// <summary>The SQL Server Browser of this process: one UDP socket on 127.0.0.1:1434 answering for every running instance.</summary>
        private static class Browser
        {
            private static readonly Dictionary<string, int> Instances = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            private static UdpClient socket;

            public static void Register(string name, int port)
            {
                lock (Instances)
                {
                    Instances[name] = port;
                    if (socket != null) return;
                    try
                    {
                        socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
                    }
                    catch (SocketException ex)
                    {
                        Console.Error.WriteLine("SQL Server stand-in: UDP 1434 is taken (" + ex.Message + "); no Browser answer for " + name + ".");
                        return;
                    }
                    var udp = socket;
                    new Thread(() => Listen(udp)) { IsBackground = true, Name = "SQL stand-in Browser" }.Start();
                }
            }

            public static void Unregister(string name, int port)
            {
                lock (Instances)
                {
                    if (Instances.TryGetValue(name, out var p) && p == port) Instances.Remove(name);
                    if (Instances.Count > 0 || socket == null) return;
                    socket.Close();
                    socket = null;
                }
            }

            private static void Listen(UdpClient udp)
            {
                while (true)
                {
                    try
                    {
                        var from = new IPEndPoint(IPAddress.Any, 0);
                        var request = udp.Receive(ref from);
                        if (request.Length == 0) continue;
                        string text;
                        lock (Instances)
                        {
                            IEnumerable<KeyValuePair<string, int>> answer;
                            // Type 0x04 asks for one named instance, and 0x02 or 0x03 ask for all
                            // instances. Any other type gets no answer, including the dedicated
                            // administrator connection request (0x0F), which SQL Server Browser
                            // answers.
                            if (request[0] == 0x04)
                            {
                                string name = Encoding.ASCII.GetString(request, 1, request.Length - 1).TrimEnd('\0');
                                answer = Instances.Where(i => i.Key.Equals(name, StringComparison.OrdinalIgnoreCase));
                            }
                            else if (request[0] == 0x02 || request[0] == 0x03) answer = Instances;
                            else continue;
                            // Every answer reports version 15.0.2000.5 and a TCP port only, while
                            // SQL Server Browser reports the installed version and each enabled
                            // protocol.
                            text = string.Concat(answer.Select(i => "ServerName;" + Environment.MachineName + ";InstanceName;" + i.Key
                                + ";IsClustered;No;Version;15.0.2000.5;tcp;" + i.Value + ";;"));
                        }
                        if (text.Length == 0) continue;
                        var body = Encoding.ASCII.GetBytes(text);
                        var response = new byte[] { 0x05, (byte)body.Length, (byte)(body.Length >> 8) }.Concat(body).ToArray();
                        udp.Send(response, response.Length, from);
                    }
                    catch (Exception) { lock (Instances) if (socket != udp) return; }
                }
            }
        }
    }
}
