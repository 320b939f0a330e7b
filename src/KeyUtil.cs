namespace KeyPress
{
    internal static class KeyUtil
    {
        /// <summary>
        /// One id per physical key: the scan code (1-127) with 0x80 added for an extended (E0)
        /// key, the same packing CaptureController uses for its key slots. Never negative.
        /// </summary>
        public static int MakeId(int scan, bool extended)
        {
            return (scan & 0x7F) | (extended ? 0x80 : 0);
        }
    }
}
