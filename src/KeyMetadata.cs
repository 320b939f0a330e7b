
/*
 * Accepts a key only when its scan code is in 1 to 127 and its virtual-key code is one of the
 * listed values or ranges; every other pair is rejected. The raw decoder and the held-key tracker
 * both rely on this check.
 */
namespace KeyPress {
internal static class KeyMetadata {
    public static bool IsValid(int scan, bool extended, int vk) {
        if (scan < 1 || scan > 127) return false;
        if (vk == 0x08 || vk == 0x09 || vk == 0x0C || vk == 0x0D
            || (vk >= 0x10 && vk <= 0x2F && vk != 0x13)
            || (vk >= 0x30 && vk <= 0x39)
            || (vk >= 0x41 && vk <= 0x5D) || vk == 0x5F
            || (vk >= 0x60 && vk <= 0x87) || (vk >= 0x90 && vk <= 0x96)
            || (vk >= 0xA0 && vk <= 0xB7) || (vk >= 0xBA && vk <= 0xC0)
            || (vk >= 0xDB && vk <= 0xDF) || vk == 0xE2
            || (vk >= 0xF6 && vk <= 0xFB) || vk == 0xFD || vk == 0xFE)
            return true;
        return false;
    }
}
}
