using System.Diagnostics;

namespace ValteMex.Logging
{
    /// <summary>
    /// Writes diagnostic messages to System.Diagnostics.Trace, where any configured trace listener
    /// picks them up.
    /// </summary>
    public class Log
    {
        public void Debug(string message)
        {
            Trace.WriteLine(message, "Debug");
        }
    }
}
