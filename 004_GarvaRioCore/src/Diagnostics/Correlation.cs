using Serilog.Context;
using Telnotor.Logging;

namespace GarvaRio.Core.Diagnostics
{
    /// <summary>
    /// Correlation ids join the log lines of one operation. Ambient (AsyncLocal), so every service
    /// up the await chain stamps it onto its own logs; <see cref="Last"/> lets the request-builders read it.
    /// </summary>
    public static class Correlation
    {
        /// <summary>
        /// The value flows down into awaited calls, but a value set inside a callee does not flow
        /// back to its caller.
        /// </summary>
        private static readonly AsyncLocal<string?> _current = new();
        private static string? _last;

        /// <summary>The ambient id (null when not inside a scope).</summary>
        public static string? Current => _current.Value;

        /// <summary>Most recently BEGUN id, global — readable from async builders whose own await chain
        /// doesn't flow AsyncLocal. Volatile field read (atomic reference).</summary>
        public static string? Last => System.Threading.Volatile.Read(ref _last);

        /// <summary>A 12-char hex id taken from a new GUID (human-typeable, log-joinable).</summary>
        public static string NewId() => Guid.NewGuid().ToString("N")[..12];

        /// <summary>Starts a scope: sets "{operation}-{fresh id}" as the ambient id or, when <paramref name="key"/> is given,
        /// "{operation}-{key}". The previous id and the pushed log property restore on Dispose.</summary>
        public static IDisposable Begin(string operation, string? key = null)
        {
            // Saved so that disposing a nested scope restores the outer id instead of clearing it.
            var previous = _current.Value;
            // A null or whitespace key falls back to a fresh id: the operation name, a dash, then
            // 12 hex chars.
            var id = string.IsNullOrWhiteSpace(key) ? $"{operation}-{NewId()}" : $"{operation}-{key}";
            _current.Value = id;
            // This is global across all flows. The latest Begin wins, and Dispose never restores
            // it.
            Volatile.Write(ref _last, id);
            // Every Serilog.Log line inside the scope carries it (the AsyncLocal flows down the awaits).
            var pushed = LogContext.PushProperty(LogConstants.CorrelationIdProperty, id);
            return new Scope(previous, pushed);
        }

        /// <summary>Ambient id if inside a scope, else a fresh standalone one.</summary>
        public static string CurrentOrNew(string operation) => _current.Value ?? $"{operation}-{NewId()}";

        private sealed class Scope : IDisposable
        {
            private readonly string? _previous;
            private readonly IDisposable _pushed;
            private bool _done;
            public Scope(string? previous, IDisposable pushed) { _previous = previous; _pushed = pushed; }
            public void Dispose()
            {
                // Dispose acts only once, so a repeated call cannot reset the ambient id to this
                // scope's previous value a second time.
                if (_done) return;
                _done = true;
                _current.Value = _previous;
                _pushed.Dispose();
            }
        }
    }
}
