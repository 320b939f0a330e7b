using System.Collections.Generic;

namespace KeyPress
{
    internal enum SendKeysStepKind
    {
        Combo,
        Wait
    }

    /// <summary>
    /// Combo steps use Modifiers and Key, and Wait steps use WaitMs.
    /// </summary>
    internal sealed class SendKeysStep
    {
        public SendKeysStepKind Kind;
        public int WaitMs;
        public List<string> Modifiers;
        public string Key;
        public bool Valid;
        public string Error;
    }

    /// <summary>
    /// Callers run a sequence only when it is both Valid and not Empty.
    /// </summary>
    internal sealed class SendKeysParseResult
    {
        public bool Valid;
        public bool Empty;
        public List<SendKeysStep> Steps;
        public string Error;
    }
}
