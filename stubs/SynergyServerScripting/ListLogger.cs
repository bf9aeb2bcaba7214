// Stand-in for the oblazo Synergy server's logger: keeps each line the connector logs.
using Contracts;
using System.Collections.Generic;

namespace SynergyServerScripting.Helpers
{
    public class ListLogger : ILogger
    {
        public List<string> Lines { get; } = new List<string>();

        public void LogMessage(string message, LogLevel level)
        {
            Lines.Add(level + ": " + message);
        }
    }
}
