/*
 * Checks and decodes one raw keyboard input packet from a little-endian byte buffer into a
 * RawEvent, for a pointer width of 4 or 8 bytes. The packet holds a header of type and size words
 * plus device and context pointers, then a 16-byte keyboard block of scan, flags, reserved word,
 * virtual key and message. Each check sets its issue label first, so a false return names the
 * check that failed. IsIgnoredIssue separates well-formed packets that are deliberately dropped
 * from malformed ones.
 */
using System;

namespace KeyPress {
internal static class RawPacketDecoder {
    public const int MaxPacketBytes = 64;

    public static bool IsValidSize(uint size, int pointerSize) {
        // Example: pointer size 4 requires exactly 32 bytes, and pointer size 8 requires exactly
        // 40.
        return (pointerSize == 4 || pointerSize == 8)
            && size == 8 + pointerSize * 2 + 16;
    }

    public static bool IsIgnoredIssue(string issue) {
        return issue == "raw-ignore-unidentified" || issue == "raw-ignore-e1"
            || issue == "raw-ignore-no-scan";
    }

    public static bool TryDecode(byte[] bytes, int count, int pointerSize,
            out RawEvent value, out string issue) {
        value = default(RawEvent);
        issue = "raw-buffer-invalid";
        if (bytes == null || count < 0 || count > bytes.Length || count > MaxPacketBytes)
            return false;
        issue = "raw-size-invalid";
        if (!IsValidSize((uint)count, pointerSize)) return false;
        int keyboard = 8 + pointerSize * 2;
        issue = "raw-header-invalid";
        if (Read32(bytes, 0) != 1 || Read32(bytes, 4) != (uint)count) return false;
        ulong device = ReadPointer(bytes, 8, pointerSize);
        ulong context = ReadPointer(bytes, 8 + pointerSize, pointerSize);
        issue = "raw-device-invalid";
        // An all-ones device pointer is refused. On a 32-bit process, any device value too large
        // for IntPtr is refused as well.
        if (device == (pointerSize == 4 ? 0xFFFFFFFFUL : ulong.MaxValue)
            || (IntPtr.Size == 4 && device > 0xFFFFFFFFUL)) return false;
        issue = "raw-context-invalid";
        if (context > 1) return false;
        int scan = Read16(bytes, keyboard + 0);
        int rawFlags = Read16(bytes, keyboard + 2);
        issue = "raw-flags-invalid";
        // Only the low three flag bits may be set, bits 2 and 4 may not appear together, and the
        // reserved word must be zero. Bit 1 clear means the key is down, and bit 2 means extended.
        if ((rawFlags & ~7) != 0 || (rawFlags & 6) == 6 || Read16(bytes, keyboard + 4) != 0)
            return false;
        int vk = Read16(bytes, keyboard + 6);
        bool ext = (rawFlags & 2) != 0;
        uint windowsMessage = Read32(bytes, keyboard + 8);
        bool down = (rawFlags & 1) == 0;
        issue = "raw-message-invalid";
        if (down ? (windowsMessage != 0x0100u && windowsMessage != 0x0104u)
            : (windowsMessage != 0x0101u && windowsMessage != 0x0105u)) return false;
        if ((rawFlags & 4) != 0) {
            issue = "raw-e1-invalid";
            if (scan != 69 || vk != 19) return false;
            issue = "raw-ignore-e1";
            return false;
        }
        if (device == 0) { issue = "raw-ignore-unidentified"; return false; }
        if (scan == 0 && vk >= 0xA6 && vk <= 0xB7) {
            issue = "raw-ignore-no-scan";
            return false;
        }
        issue = "raw-scan-invalid";
        if (scan < 1 || scan > 127) return false;
        issue = "raw-vk-unsupported";
        if (!KeyMetadata.IsValid(scan, ext, vk)) return false;
        // On a 32-bit process the unsigned value is reinterpreted as a signed int before it is
        // wrapped in an IntPtr.
        value.Device = IntPtr.Size == 4 ? new IntPtr((int)(uint)device) : new IntPtr((long)device);
        value.Scan = scan;
        value.Vk = vk;
        value.Ext = ext;
        value.Down = down;
        issue = "";
        return true;
    }

    private static int Read16(byte[] bytes, int offset) {
        return bytes[offset] | (bytes[offset + 1] << 8);
    }

    private static uint Read32(byte[] bytes, int offset) {
        return (uint)bytes[offset] | ((uint)bytes[offset + 1] << 8)
            | ((uint)bytes[offset + 2] << 16) | ((uint)bytes[offset + 3] << 24);
    }

    private static ulong ReadPointer(byte[] bytes, int offset, int pointerSize) {
        ulong value = Read32(bytes, offset);
        if (pointerSize == 8) value |= (ulong)Read32(bytes, offset + 4) << 32;
        return value;
    }
}
}
