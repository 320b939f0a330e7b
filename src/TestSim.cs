using System.Collections.Generic;

namespace KeyPress
{
    /// <summary>
    /// The simulation log that every SendKeysBuilder writes to while its TestCaptureLog is set, and
    /// that TestClearLog empties. The self-test reads it after a Simulate run.
    /// </summary>
    internal static class TestSim
    {
        internal static readonly List<string> Lines = new List<string>();

        public static string Snapshot()
        {
            return string.Join("\n", Lines);
        }

        public static int CountSnapshot()
        {
            return Lines.Count;
        }
    }
}
