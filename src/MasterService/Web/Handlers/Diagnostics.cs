using System;
using System.Collections;
using System.Diagnostics;
using System.Threading;

namespace MasterService.Web.Handlers
{
    /// <summary>
    /// Traces what the service does to the thread log: operations with their durations, slow
    /// queries, run cycles, errors and snapshots of the process.
    /// </summary>
    public static class Diagnostics
    {
        /// <summary>
        /// A query that takes longer than this is traced as slow.
        /// </summary>
        const int SlowQueryThresholdMs = 1000;

        static long _queryCount = 0;
        static long _slowQueryCount = 0;
        static long _operationCount = 0;
        static Hashtable _operations = Hashtable.Synchronized(new Hashtable());

        public static void Trace(string i_text)
        {
            Log.Info(i_text);
        }

        public static void TrackQuery(string i_queryPreview, long i_elapsedMs)
        {
            Interlocked.Increment(ref _queryCount);
            // Strictly over the threshold: a query of exactly 1000 ms is counted but not traced.
            if (i_elapsedMs > SlowQueryThresholdMs)
            {
                Interlocked.Increment(ref _slowQueryCount);
                Trace($"[DB-SLOW-QUERY] {i_elapsedMs}ms: {i_queryPreview}");
            }
        }

        public static void LogSnapshot(string i_label)
        {
            Process process = Process.GetCurrentProcess();
            // Working set in whole MB, rounded down, so 1,572,864 bytes shows as 1MB.
            Trace($"[SNAPSHOT] {i_label} | Memory: {process.WorkingSet64 / (1024 * 1024)}MB | Threads: {process.Threads.Count} | Queries: {Interlocked.Read(ref _queryCount)} (slow: {Interlocked.Read(ref _slowQueryCount)}) | Operations running: {_operations.Count} | DB: {Sql.GetConnectionStats()}");
        }

        /// <summary>
        /// Returns the id that EndOperation takes.
        /// </summary>
        public static string StartOperation(string i_name)
        {
            // The counter keeps the ids unique, so two runs of one name, such as sync#7 and
            // sync#8, do not overwrite each other.
            string operationId = i_name + "#" + Interlocked.Increment(ref _operationCount);
            _operations[operationId] = DateTime.Now;
            Trace($"[OP-START] {operationId}");
            return operationId;
        }

        public static void EndOperation(string i_operationId, string i_status)
        {
            object started = _operations[i_operationId];
            _operations.Remove(i_operationId);
            // An unknown or already ended id logs "?" as its duration instead of failing. One
            // started 90 seconds earlier logs 90.0s.
            string duration = started == null ? "?" : ((DateTime.Now - (DateTime)started).TotalSeconds.ToString("F1") + "s");
            Trace($"[OP-END] {i_operationId} {i_status} after {duration}");
        }

        public static void CycleStart(int i_cycle, string i_owner)
        {
            Trace($"[CYCLE-START] {i_owner} cycle {i_cycle}");
        }

        public static void CycleEnd(int i_cycle, string i_owner, bool i_success, string i_details)
        {
            Trace($"[CYCLE-END] {i_owner} cycle {i_cycle} {(i_success ? "succeeded" : "failed")}: {i_details}");
        }

        public static void TrackError(string i_category, string i_message, Exception i_error)
        {
            // Without an exception only the message is logged.
            if (i_error == null)
                Log.Error($"[{i_category}] {i_message}");
            else
                Log.Error($"[{i_category}] {i_message}", i_error);
        }
    }
}
