using System;
using System.Collections.Generic;

namespace ElvaLio
{
    // What one game run's console watch remembers between polls: the log requests already
    // answered, a request seen without its final newline, and the last console copy.
    public sealed class ConsoleWatchState
    {
        public string UnfinishedRequest;
        public readonly HashSet<string> HandledRequests = new HashSet<string>(StringComparer.Ordinal);
        public bool SentFive, SentTen;
        public DateTime LastCopyUtc;
        public long LengthAtCopy;

        public ConsoleWatchState(DateTime startedUtc) { LastCopyUtc = startedUtc; }

        public void Copied(DateTime nowUtc, long consoleLength)
        {
            LastCopyUtc = nowUtc;
            // An unreadable length (-1) counts as an empty console, so later growth is measured from zero.
            LengthAtCopy = Math.Max(0, consoleLength);
        }

        public double SecondsSinceCopy(DateTime nowUtc) { return (nowUtc - LastCopyUtc).TotalSeconds; }

        public long GrownBytes(long consoleLength) { return consoleLength < 0 ? 0 : consoleLength - LengthAtCopy; }
    }
}
