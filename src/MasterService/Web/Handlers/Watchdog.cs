using System;
using System.Collections;
using System.Threading;

namespace MasterService.Web.Handlers
{
    /// <summary>
    /// Watches registered operations: one that runs past its timeout has its token cancelled, so
    /// its owner can tell that it overran.
    /// </summary>
    public static class Watchdog
    {
        class Operation
        {
            public string owner;
            public DateTime started;
            public int timeoutSeconds;
            public bool warned;
            public CancellationTokenSource cancellation;
        }

        static Hashtable _operations = Hashtable.Synchronized(new Hashtable());
        static Timer _timer = null;
        static double _warnPercent;
        /// <summary>
        /// A lock of its own, so two racing Start calls cannot make two timers.
        /// </summary>
        static readonly object _startLock = new object();

        /// <summary>
        /// Starts the checks once: the first after i_firstCheckSeconds, then every
        /// i_checkIntervalSeconds. An operation that has used i_warnPercent of its timeout is traced.
        /// </summary>
        public static void Start(int i_checkIntervalSeconds, int i_firstCheckSeconds, double i_warnPercent)
        {
            lock (_startLock)
            {
                if (_timer != null)
                    return;
                _warnPercent = i_warnPercent;
                // Seconds are turned into milliseconds. The first call's settings hold; later
                // calls change nothing.
                _timer = new Timer(state => Check(), null, i_firstCheckSeconds * 1000, i_checkIntervalSeconds * 1000);
            }
        }

        public static CancellationToken RegisterOperation(string i_name, string i_owner, int i_timeoutSeconds)
        {
            Operation operation = new Operation { owner = i_owner, started = DateTime.Now, timeoutSeconds = i_timeoutSeconds, cancellation = new CancellationTokenSource() };
            // Registering a name already held replaces it, and the token of the replaced operation
            // is never cancelled here.
            _operations[i_name] = operation;
            return operation.cancellation.Token;
        }

        public static void UnregisterOperation(string i_name)
        {
            // Only stops the watching: no cancellation is requested and the token source stays as
            // it is.
            _operations.Remove(i_name);
        }

        static void Check()
        {
            // Locked so that registering or removing during the pass cannot break the enumeration.
            lock (_operations.SyncRoot)
            {
                foreach (DictionaryEntry entry in _operations)
                {
                    Operation operation = (Operation)entry.Value;
                    double seconds = (DateTime.Now - operation.started).TotalSeconds;
                    if (seconds > operation.timeoutSeconds)
                    {
                        // Cancelled once. An overrun stays in the table until it is unregistered,
                        // and is not traced again.
                        if (!operation.cancellation.IsCancellationRequested)
                        {
                            Diagnostics.Trace($"[WATCHDOG] {entry.Key} of {operation.owner} overran its {operation.timeoutSeconds}s: cancelled");
                            operation.cancellation.Cancel();
                        }
                    }
                    else if (!operation.warned && seconds * 100 >= operation.timeoutSeconds * _warnPercent)
                    {
                        // Warned once. With _warnPercent 80 and a 60 s timeout, 60 × 80 = 4800, so
                        // the warning comes at 48 s.
                        operation.warned = true;
                        Diagnostics.Trace($"[WATCHDOG] {entry.Key} of {operation.owner} has run {seconds:F0}s of its {operation.timeoutSeconds}s");
                    }
                }
            }
        }
    }
}
