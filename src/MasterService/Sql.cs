/*
 * Gives the service its PostgreSQL access through Npgsql. The static init reads the password and
 * port from the registry, and every connection string is built from them, so it has to run before
 * anything connects. An instance opens one connection and starts a transaction on it; addCommand
 * runs queries on that connection, and commit ends both. The static openConnection adds a circuit
 * breaker and connection counters, and instantCommand and the diagnostic queries use it to open,
 * query and close in one call. GetData runs a query on a connection the caller already owns and
 * times it.
 */
using MasterService.Web.Handlers;
using Microsoft.Win32;
using Npgsql;
using System;
using System.Data;
using System.Diagnostics;
using System.Threading;

namespace MasterService
{
    /// <summary>
    /// An instance wraps one connection and its transaction; the static members manage the shared
    /// breaker and statistics.
    /// </summary>
    public class Sql
    {
        NpgsqlConnection m_connection;
        NpgsqlTransaction m_transaction;
        /// <summary>
        /// Null and 0 until init runs, so a connection string built earlier has port 0 and no
        /// password.
        /// </summary>
        static string m_postgresPassword = null;
        static int m_postgresPort = 0;
        static string m_dbName = "VelveTra_Master";

        // Circuit breaker state (PostgreSQL connection protection)
        static DateTime _circuitOpenUntil = DateTime.MinValue;
        /// <summary>
        /// Failures since the last successful open; any success sets it back to zero.
        /// </summary>
        static int _consecutiveFailures = 0;
        static readonly object _circuitLock = new object();
        /// <summary>
        /// At 5 consecutive failures the breaker opens, and openConnection returns null without
        /// trying for the next 30 seconds.
        /// </summary>
        const int CircuitBreakerThreshold = 5;
        const int CircuitBreakerCooldownSeconds = 30;

        // Connection health tracking (for diagnostics)
        static long _totalConnections = 0;
        static long _failedConnections = 0;
        /// <summary>
        /// Calls refused while the breaker was open, counted since the breaker last closed or the
        /// stats were reset.
        /// </summary>
        static long _circuitBreakerBlocks = 0;
        static DateTime _circuitOpenedAt = DateTime.MinValue;
        /// <summary>
        /// Message of the most recent failed open, shown by GetConnectionStats.
        /// </summary>
        static string _lastErrorMessage = "";

        // Slow connection tracking
        static long _totalConnectionTimeMs = 0;
        static long _slowConnections = 0;
        static long _maxConnectionTimeMs = 0;
        /// <summary>
        /// Guards the compare-and-set of the maximum open time, which Interlocked alone can't do in
        /// one step.
        /// </summary>
        static readonly object _maxConnectionTimeLock = new object();
        const int SlowConnectionThresholdMs = 100; // Log if connection takes > 100ms

        /// <summary>
        /// Opens directly and does not go through the circuit breaker or counters, so a failed Open
        /// throws to the caller. The connection stays open until commit is called.
        /// </summary>
        public Sql()
        {
            // Timeout=5 is the connect timeout in seconds and CommandTimeout=60 the per-command
            // limit; pooling keeps 5 to 50 connections.
            var l_connectionstring = string.Format("Server=localhost; Port={0}; User Id=postgres;Password={1};Database={2};Encoding=UTF8;CommandTimeout=60;Timeout=5;Pooling=true;MaxPoolSize=50;MinPoolSize=5;ConnectionIdleLifetime=60", m_postgresPort, m_postgresPassword, m_dbName);
            m_connection = new NpgsqlConnection(l_connectionstring);
            m_connection.Open();

            // The transaction begins at once and stays open until commit.
            m_transaction = m_connection.BeginTransaction();
        }

        // Very import: init() method because we need to read Postgres password from registry (independant of environment: dev, stage, prod)
        public static void init()
        {
            // Reads HKLM\SOFTWARE\VelveTra\Postgres; a missing key at any level gives null and a
            // NullReferenceException on the next step.
            RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE");
            RegistryKey velveTraKey = key.OpenSubKey("VelveTra");
            RegistryKey postgresKey = velveTraKey.OpenSubKey("Postgres");
            m_postgresPassword = (string)postgresKey.GetValue("password");
            // The cast needs a DWORD value; a string value throws InvalidCastException.
            m_postgresPort = (int)postgresKey.GetValue("port");
        }

        /// <summary>
        /// Fills a DataSet from the query on the instance connection; unlike GetData it does no
        /// timing.
        /// </summary>
        public DataSet addCommand(string i_command)
        {
            DataSet l_dataset = new DataSet();
            NpgsqlDataAdapter l_dataadapter = new NpgsqlDataAdapter();

            NpgsqlCommandBuilder l_commandBuilder = new NpgsqlCommandBuilder(l_dataadapter);

            l_dataadapter.SelectCommand = new NpgsqlCommand(i_command, m_connection);
            l_dataadapter.Fill(l_dataset);
            return l_dataset;
        }

        /// <summary>
        /// Commits and then closes; the finally closes the connection even when Commit throws.
        /// </summary>
        public void commit()
        {
            try
            {
                m_transaction.Commit();
            }
            finally
            {
                m_connection.Close();
            }
            // Only reached when Commit succeeds; after this the instance can't run further
            // queries.
            m_connection = null;
            m_transaction = null;
        }

        // Instant open and close connection to PostgreSQL for simple calls
        public static NpgsqlConnection openConnection()
        {
            // Circuit breaker: skip attempt if PG is flapping (lock-guarded)
            lock (_circuitLock)
            {
                // Open state: the threshold is reached and the cooldown has not passed. If the
                // fifth failure happens at time t, calls are refused until t+30s.
                if (_consecutiveFailures >= CircuitBreakerThreshold && DateTime.Now < _circuitOpenUntil)
                {
                    _circuitBreakerBlocks++; // track how many were blocked
                    return null;
                }

                // Cooldown expired — allow reconnection (half-open state)
                if (_consecutiveFailures >= CircuitBreakerThreshold && DateTime.Now >= _circuitOpenUntil)
                {
                    // The cooldown has passed, so one attempt goes ahead. Success closes the
                    // breaker and failure adds to the count and starts another cooldown.
                    Log.Info($"DB Circuit breaker: cooldown expired, attempting reconnection (was open since {_circuitOpenedAt:HH:mm:ss}, blocked {_circuitBreakerBlocks:N0} requests)");
                }
            }

            // Counts every attempt that passes the breaker, failed ones included; refused calls
            // are not counted here.
            Interlocked.Increment(ref _totalConnections);
            // Times only the Open call, so pool waits and connect delays show up here.
            var l_stopwatch = System.Diagnostics.Stopwatch.StartNew();

            try
            {
                // Same string as the constructor, so both draw from the same Npgsql pool.
                var l_connectionstring = string.Format("Server=localhost; Port={0}; User Id=postgres;Password={1};Database={2};Encoding=UTF8;CommandTimeout=60;Timeout=5;Pooling=true;MaxPoolSize=50;MinPoolSize=5;ConnectionIdleLifetime=60", m_postgresPort, m_postgresPassword, m_dbName);
                NpgsqlConnection l_connection = new NpgsqlConnection(l_connectionstring);
                l_connection.Open();

                l_stopwatch.Stop();
                long l_elapsedMs = l_stopwatch.ElapsedMilliseconds;

                // Track connection time statistics
                Interlocked.Add(ref _totalConnectionTimeMs, l_elapsedMs);
                // The check and the write after it hold one lock, so no thread's longer time is lost.
                lock (_maxConnectionTimeLock)
                    if (l_elapsedMs > _maxConnectionTimeMs)
                        _maxConnectionTimeMs = l_elapsedMs;

                // Log slow connections (potential pool exhaustion or PostgreSQL issues)
                if (l_elapsedMs > SlowConnectionThresholdMs)
                {
                    // Counts opens over 100 ms; with a 5 s connect timeout such a wait usually
                    // comes from the pool or the server.
                    Interlocked.Increment(ref _slowConnections);
                    Diagnostics.Trace($"[DB-SLOW-CONNECT] Connection acquired in {l_elapsedMs}ms (threshold={SlowConnectionThresholdMs}ms) - pool may be exhausted");
                }

                // Success — reset circuit breaker
                lock (_circuitLock)
                {
                    // Logs the close only if the breaker had opened, and clears the blocked count
                    // at that point.
                    if (_consecutiveFailures >= CircuitBreakerThreshold)
                    {
                        Log.Info($"DB Circuit breaker: CLOSED — connection restored after {_consecutiveFailures} failures ({_circuitBreakerBlocks:N0} requests were blocked)");
                        _circuitBreakerBlocks = 0;
                    }
                    // Any success resets the count, so 4 failures, a success and 4 more failures
                    // never open the breaker.
                    _consecutiveFailures = 0;
                }
                // The caller owns the connection and must hand it to closeConnection.
                return l_connection;
            }
            catch (Exception ex)
            {
                Interlocked.Increment(ref _failedConnections);
                // Time spent on failed attempts, up to the connect timeout, also goes into the
                // total used for the average.
                Interlocked.Add(ref _totalConnectionTimeMs, l_stopwatch.ElapsedMilliseconds);

                lock (_circuitLock)
                {
                    // Threads that passed the breaker check together can each fail and push the
                    // count past 5.
                    _consecutiveFailures++;
                    _lastErrorMessage = ex.Message;

                    // Open circuit breaker after consecutive failures
                    // Also when the one try after a cooldown fails: the breaker opens for another cooldown.
                    if (_consecutiveFailures >= CircuitBreakerThreshold)
                    {
                        // Each failure at or past the threshold restarts the 30-second window from
                        // now, so a failed try after a cooldown opens it again.
                        _circuitOpenUntil = DateTime.Now.AddSeconds(CircuitBreakerCooldownSeconds);
                        _circuitOpenedAt = DateTime.Now;
                        Log.Error($"DB Circuit breaker: OPEN — {_consecutiveFailures} consecutive failures, cooling down {CircuitBreakerCooldownSeconds}s. Error: {ex.Message}");
                    }
                    else if (_consecutiveFailures < CircuitBreakerThreshold)
                    {
                        // Log individual failures before breaker opens (useful for initial diagnosis)
                        Log.Error($"Sql.openConnection() failure #{_consecutiveFailures}: {ex.Message}");
                    }
                }
                // Failure is reported as null rather than an exception; every caller has to check
                // for it.
                return null;
            }
        }

        /// <summary>
        /// Null is ignored and errors while closing are swallowed; with pooling, Close returns the
        /// connection to the pool.
        /// </summary>
        public static void closeConnection(NpgsqlConnection i_connection)
        {
            if (i_connection != null)
            {
                try
                {
                    i_connection.Close();
                    i_connection.Dispose();
                }
                catch { }
            }
        }

        /// <summary>
        /// Get connection pool health stats for dashboard diagnostics.
        /// </summary>
        public static string GetConnectionStats()
        {
            // The breaker values are copied under one lock so the state and counts shown belong
            // together.
            long l_total, l_failed, l_blocked;
            DateTime l_cbUntil, l_cbOpenedAt;
            int l_failures;
            string l_lastErr;

            lock (_circuitLock)
            {
                l_total = _totalConnections;
                l_failed = _failedConnections;
                l_blocked = _circuitBreakerBlocks;
                l_failures = _consecutiveFailures;
                l_lastErr = _lastErrorMessage;
                l_cbUntil = _circuitOpenUntil;
                l_cbOpenedAt = _circuitOpenedAt;
            }

            // Same test as openConnection; once the cooldown has passed it reports CLOSED even
            // while the failure count is still 5 or more.
            string l_state = (l_failures >= CircuitBreakerThreshold && DateTime.Now < l_cbUntil) ? "OPEN" : "CLOSED";
            string l_err = string.IsNullOrEmpty(l_lastErr) ? "none" : l_lastErr;

            // Connection time stats
            long l_timeTotal = Interlocked.Read(ref _totalConnectionTimeMs);
            long l_slowCount = Interlocked.Read(ref _slowConnections);
            // Average over all attempts, failures included; with 0 attempts it shows 0. Three
            // opens taking 150 ms in total give 50 ms.
            double l_avgTime = l_total > 0 ? (double)l_timeTotal / l_total : 0;

            return $"State: {l_state} | Total: {l_total:N0} | Failed: {l_failed:N0} | Slow(>{SlowConnectionThresholdMs}ms): {l_slowCount} | Avg: {l_avgTime:F0}ms | Max: {_maxConnectionTimeMs}ms | CB-Blocked: {l_blocked:N0} | Error: {l_err}";
        }

        /// <summary>
        /// Reset connection pool statistics (for monitoring reset).
        /// </summary>
        public static void ResetConnectionStats()
        {
            // Only counters are cleared; the failure count and cooldown stay, so an open breaker
            // stays open.
            Interlocked.Exchange(ref _totalConnections, 0);
            Interlocked.Exchange(ref _failedConnections, 0);
            Interlocked.Exchange(ref _totalConnectionTimeMs, 0);
            Interlocked.Exchange(ref _slowConnections, 0);
            _maxConnectionTimeMs = 0;

            lock (_circuitLock)
            {
                _circuitBreakerBlocks = 0;
            }
        }

        /// <summary>
        /// Query PostgreSQL pg_stat_activity for active connections and queries.
        /// Returns a formatted string with connection info for diagnostics.
        /// </summary>
        public static string GetPostgresActivity()
        {
            try
            {
                // Goes through openConnection, so this diagnostic query adds to the counters and
                // is refused while the breaker is open.
                var conn = openConnection();
                if (conn == null) return "  (connection unavailable)";

                try
                {
                    // Sessions are classified by the text of current_query. Idle counts every row
                    // starting with <IDLE>, so idle-in-transaction sessions are counted under both
                    // idle and idle_in_transaction.
                    var query = @"SELECT
                        COUNT(*) as total_connections,
                        SUM(CASE WHEN current_query NOT LIKE '<IDLE%' THEN 1 ELSE 0 END) as active_queries,
                        SUM(CASE WHEN current_query LIKE '<IDLE>%' THEN 1 ELSE 0 END) as idle,
                        SUM(CASE WHEN current_query LIKE '<IDLE> in transaction%' THEN 1 ELSE 0 END) as idle_in_transaction,
                        SUM(CASE WHEN waiting THEN 1 ELSE 0 END) as waiting_on_lock
                        FROM pg_stat_activity
                        WHERE datname = current_database()";

                    DataSet ds = new DataSet();
                    NpgsqlDataAdapter da = new NpgsqlDataAdapter();
                    da.SelectCommand = new NpgsqlCommand(query, conn);
                    da.Fill(ds);

                    if (ds.Tables[0].Rows.Count == 0) return "  (no data)";

                    var row = ds.Tables[0].Rows[0];
                    int total = Convert.ToInt32(row["total_connections"]);
                    // When no row matches, SUM gives NULL rather than 0, which arrives as DBNull
                    // and is mapped to 0 here.
                    int active = row["active_queries"] is DBNull ? 0 : Convert.ToInt32(row["active_queries"]);
                    int idle = row["idle"] is DBNull ? 0 : Convert.ToInt32(row["idle"]);
                    int idleInTx = row["idle_in_transaction"] is DBNull ? 0 : Convert.ToInt32(row["idle_in_transaction"]);
                    int waiting = row["waiting_on_lock"] is DBNull ? 0 : Convert.ToInt32(row["waiting_on_lock"]);

                    string alert = "";
                    // Flags are appended in order: 12 active, 2 idle in transaction and 1 waiting
                    // give " ⚠️HIGH-ACTIVE ⚠️LOCK-WAIT".
                    if (active > 10) alert += " ⚠️HIGH-ACTIVE";
                    if (idleInTx > 5) alert += " ⚠️IDLE-IN-TX";
                    if (waiting > 0) alert += " ⚠️LOCK-WAIT";

                    return $"Total: {total} | Active: {active} | Idle: {idle} | IdleInTx: {idleInTx} | WaitingLock: {waiting}" + alert;
                }
                finally
                {
                    // Runs on every return path above, so the connection always goes back.
                    closeConnection(conn);
                }
            }
            catch (Exception ex)
            {
                // Errors come back as text in the same indented form as the other placeholders.
                return $"  (error: {ex.Message})";
            }
        }

        /// <summary>
        /// Get currently running queries from PostgreSQL (for slow request diagnosis).
        /// </summary>
        public static string GetRunningQueries()
        {
            try
            {
                var conn = openConnection();
                if (conn == null) return "  (connection unavailable)";

                try
                {
                    // Returns the five longest-running non-idle queries, oldest start first, with
                    // their age in seconds.
                    var query = @"SELECT
                        procpid,
                        current_query,
                        query_start,
                        EXTRACT(EPOCH FROM (now() - query_start)) as duration_sec,
                        waiting
                        FROM pg_stat_activity
                        WHERE datname = current_database()
                        AND current_query NOT LIKE '<IDLE%'
                        ORDER BY query_start
                        LIMIT 5";

                    DataSet ds = new DataSet();
                    NpgsqlDataAdapter da = new NpgsqlDataAdapter();
                    da.SelectCommand = new NpgsqlCommand(query, conn);
                    da.Fill(ds);

                    if (ds.Tables[0].Rows.Count == 0) return "  (no active queries)";

                    System.Collections.Generic.List<string> results = new System.Collections.Generic.List<string>();
                    foreach (DataRow row in ds.Tables[0].Rows)
                    {
                        int pid = Convert.ToInt32(row["procpid"]);
                        string q = row["current_query"]?.ToString() ?? "";
                        // A 75-character query is cut to its first 60 characters plus "...".
                        if (q.Length > 60) q = q.Substring(0, 60) + "...";
                        double durationSec = row["duration_sec"] is DBNull ? 0 : Convert.ToDouble(row["duration_sec"]);
                        // Tagged only when the column is not NULL and true.
                        string waiting = (!(row["waiting"] is DBNull) && Convert.ToBoolean(row["waiting"])) ? " [WAITING]" : "";
                        results.Add($"  PID {pid}: {durationSec:F1}s{waiting} - {q}");
                    }

                    // One line per query, joined with \n and with no trailing newline.
                    return string.Join("\n", results);
                }
                finally
                {
                    closeConnection(conn);
                }
            }
            catch (Exception ex)
            {
                return $"  (error: {ex.Message})";
            }
        }

        /// <summary>
        /// Opens, runs one query and closes in a single call. It returns null when no connection is
        /// available, while query errors are logged and rethrown.
        /// </summary>
        public static DataSet instantCommand(string i_command)
        {
            NpgsqlConnection l_connection = null;
            try
            {
                l_connection = openConnection();
                
                // Handle null connection (circuit breaker blocked or connection failed)
                if (l_connection == null)
                {
                    // Log.Error suppresses an identical message for 30 seconds, so repeated
                    // refusals of the same command are logged only once in that window.
                    Log.Error("instantCommand: connection unavailable for: " + (i_command.Length > 100 ? i_command.Substring(0, 100) + "..." : i_command));
                    return null;
                }
                
                var l_stopwatch = System.Diagnostics.Stopwatch.StartNew();
                DataSet l_dataset = new DataSet();
                NpgsqlDataAdapter l_dataadapter = new NpgsqlDataAdapter();
                NpgsqlCommandBuilder l_commandBuilder = new NpgsqlCommandBuilder(l_dataadapter);
                l_dataadapter.SelectCommand = new NpgsqlCommand(i_command, l_connection);
                l_dataadapter.Fill(l_dataset);
                // Times only the Fill, not the connection open.
                l_stopwatch.Stop();
                
                // Track query performance
                string l_queryPreview = i_command.Length > 50 ? i_command.Substring(0, 50) + "..." : i_command;
                Diagnostics.TrackQuery(l_queryPreview, l_stopwatch.ElapsedMilliseconds);
                
                return l_dataset;
            }
            catch (Exception ex)
            {
                // The message already contains ex.Message, and this overload appends it again
                // after a colon.
                Log.Error($"instantCommand failed: {ex.Message}", ex);
                // Rethrows without resetting the stack trace; the finally below still closes the
                // connection.
                throw;
            }
            finally
            {
                // The connection may be null here, which closeConnection ignores.
                closeConnection(l_connection);
            }
        }

        // Safe version that catches exceptions
        public static DataSet SafeInstantCommand(string i_command)
        {
            // Returns null both when no connection was available and when the query failed, so
            // callers can't tell the two apart. The failure has already been logged by
            // instantCommand.
            try
            {
                return instantCommand(i_command);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Uses a connection the caller opened and will close; it skips the breaker and counters. A
        /// null or not-open connection throws InvalidOperationException before any query runs.
        /// </summary>
        public static DataSet GetData(string i_command, NpgsqlConnection i_connection)
        {
            if (i_connection == null)
            {
                throw new InvalidOperationException($"GetData called with null connection");
            }
            
            if (i_connection.State != ConnectionState.Open)
            {
                throw new InvalidOperationException($"GetData called with connection in state: {i_connection.State}");
            }

            var l_stopwatch = System.Diagnostics.Stopwatch.StartNew();
            DataSet l_dataset = new DataSet();
            NpgsqlDataAdapter l_dataadapter = new NpgsqlDataAdapter();

            NpgsqlCommandBuilder l_commandBuilder = new NpgsqlCommandBuilder(l_dataadapter);

            l_dataadapter.SelectCommand = new NpgsqlCommand(i_command, i_connection);
            l_dataadapter.Fill(l_dataset);
            l_stopwatch.Stop();
            
            // Track query performance
            string l_queryPreview = i_command.Length > 50 ? i_command.Substring(0, 50) + "..." : i_command;
            Diagnostics.TrackQuery(l_queryPreview, l_stopwatch.ElapsedMilliseconds);
            
            return l_dataset;
        }

        /// <summary>
        /// Same as the overload above, but the command is bound to the given transaction so the
        /// query runs inside it.
        /// </summary>
        public static DataSet GetData(string i_command, NpgsqlConnection i_connection, NpgsqlTransaction i_transaction)
        {
            if (i_connection == null)
            {
                throw new InvalidOperationException($"GetData called with null connection");
            }
            
            if (i_connection.State != ConnectionState.Open)
            {
                throw new InvalidOperationException($"GetData called with connection in state: {i_connection.State}");
            }

            var l_stopwatch = System.Diagnostics.Stopwatch.StartNew();
            DataSet l_dataset = new DataSet();
            NpgsqlDataAdapter l_dataadapter = new NpgsqlDataAdapter();

            NpgsqlCommandBuilder l_commandBuilder = new NpgsqlCommandBuilder(l_dataadapter);

            // The transaction has to belong to i_connection.
            l_dataadapter.SelectCommand = new NpgsqlCommand(i_command, i_connection, i_transaction);
            l_dataadapter.Fill(l_dataset);
            l_stopwatch.Stop();
            
            // Track query performance
            string l_queryPreview = i_command.Length > 50 ? i_command.Substring(0, 50) + "..." : i_command;
            Diagnostics.TrackQuery(l_queryPreview, l_stopwatch.ElapsedMilliseconds);
            
            return l_dataset;
        }
    }
}
