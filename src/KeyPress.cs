/*
 * Validates and carries out actions (typing text, pressing key combinations, opening an
 * application or website) against a window target, and shows recent activity in a small painted
 * list. ActionRunner.Execute checks the action, then loops. Each loop runs a guard that re-checks
 * cancellation, a monotonic clock, an age deadline and that the captured target is still current.
 * It then submits one unit of keyboard input through IActionPlatform and counts what was accepted.
 * If a unit is only partly accepted, it releases the keys left down. WindowsActionPlatform backs
 * that interface with Win32 focus queries, SendInput and Process.Start.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace KeyPress {
/// <summary>
/// Stateless apart from StatusEvent; every result is returned as an ActionResult whose count
/// arguments are passed positionally as total units, completed units, processed inputs, accepted
/// inputs, releases attempted, releases accepted, a launch flag and an unknown-outcome flag.
/// </summary>
internal static class ActionRunner {
    /// <summary>
    /// Shared static event; Run raises it and swallows any exception a subscriber throws.
    /// </summary>
    public static event Action<string> StatusEvent;

    public static void Run(ActionDef action) {
        string unused;
        Run(action, out unused);
    }

    /// <summary>
    /// Never performs the action: status is always a Skipped "dispatcher-required" result, so real
    /// execution has to go through Execute. The handler is copied to a local first so a subscriber
    /// detaching between the null check and the call cannot cause a null invocation.
    /// </summary>
    public static void Run(ActionDef action, out string status) {
        status = new ActionResult(ActionOutcome.Skipped, "dispatcher-required", 0, 0, 0, 0, 0, 0, false, false).ToString();
        var callback = StatusEvent;
        if (callback != null) { try { callback(status); } catch (Exception) { } }
    }

    /// <summary>
    /// Limit in UTF-16 chars for typetext, checked by ValidateText before any input is sent.
    /// </summary>
    public const int MaxTextLength = 16384;
    /// <summary>
    /// Applies to both raw and normalized URLs and to application values.
    /// </summary>
    public const int MaxLaunchLength = 2048;
    /// <summary>
    /// Deadline, measured from the start clock reading, for typetext, openapp and openurl;
    /// StopReason treats reaching it exactly as expired.
    /// </summary>
    public const int MaxActionAgeMs = 5000;
    /// <summary>
    /// Upper cap on the computed sendkeys deadline from EffectiveSendKeysAgeMs.
    /// </summary>
    public const long MaxSendKeysAgeMs = 120000;

    public static string NormalizeUrl(string url) {
        if (string.IsNullOrEmpty(url) || url.Length > MaxLaunchLength) return null;
        string value = url.Trim();
        if (value.Length == 0) return null;
        foreach (char c in value) {
            // Any whitespace, control character or backslash inside the trimmed value rejects it
            // before parsing.
            if (char.IsControl(c) || char.IsWhiteSpace(c) || c == '\\') return null;
        }
        if (value.IndexOf("://", StringComparison.Ordinal) < 0) value = "https://" + value;
        Uri u;
        if (value.Length > MaxLaunchLength || !Uri.TryCreate(value, UriKind.Absolute, out u) || !u.IsWellFormedOriginalString() ||
            string.IsNullOrEmpty(u.Host) || !string.IsNullOrEmpty(u.UserInfo) || (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps)) return null;
        return value;
    }

    /// <summary>
    /// Sorts a launch value into one of four accepted forms and outputs the value to launch;
    /// normalized stays null when the result is Unsupported. Matching of aliases is
    /// case-insensitive, so "CALC" yields "calc.exe".
    /// </summary>
    public static ApplicationForm ClassifyApplication(string value, out string normalized) {
        normalized = null;
        if (string.IsNullOrEmpty(value) || value.Length > MaxLaunchLength) return ApplicationForm.Unsupported;
        foreach (char c in value) if (char.IsControl(c)) return ApplicationForm.Unsupported;
        if (string.Equals(value, "notepad", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "notepad.exe", StringComparison.OrdinalIgnoreCase)) {
            normalized = "notepad.exe"; return ApplicationForm.SystemAlias;
        }
        if (string.Equals(value, "calc", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "calc.exe", StringComparison.OrdinalIgnoreCase)) {
            normalized = "calc.exe"; return ApplicationForm.SystemAlias;
        }
        // Package identifiers must have exactly one '_' at index 3 to 50, exactly one '!', exactly
        // 13 chars between them and 1 to 64 chars after '!' beginning with an ASCII letter.
        // "Sample.App_abcdefghijklm!Main" passes: '_' at 10, '!' at 24, and 24 - 10 - 1 = 13.
        if (value.StartsWith("shell:AppsFolder\\", StringComparison.OrdinalIgnoreCase)) {
            string id = value.Substring("shell:AppsFolder\\".Length);
            int underscore = id.IndexOf('_'), bang = id.IndexOf('!');
            if (id.Length > 128 || underscore < 3 || underscore > 50 || underscore != id.LastIndexOf('_') || bang < 0 || bang != id.LastIndexOf('!') ||
                bang - underscore - 1 != 13 || id.Length - bang - 1 < 1 || id.Length - bang - 1 > 64 || !IsAsciiLetterOrDigit(id[0]) || !IsAsciiLetterOrDigit(id[underscore - 1]) ||
                ((id[bang + 1] < 'A' || id[bang + 1] > 'Z') && (id[bang + 1] < 'a' || id[bang + 1] > 'z')) || id.IndexOf("..", StringComparison.Ordinal) >= 0)
                return ApplicationForm.Unsupported;
            // Letters and digits are allowed anywhere; '.' and '-' only before the underscore and
            // '.' only after '!', so the 13-char middle part is strictly alphanumeric.
            for (int i = 0; i < id.Length; i++) {
                if (i != underscore && i != bang && !IsAsciiLetterOrDigit(id[i]) && !(i < underscore && (id[i] == '.' || id[i] == '-')) && !(i > bang && id[i] == '.')) return ApplicationForm.Unsupported;
            }
            normalized = "shell:AppsFolder\\" + id;
            return ApplicationForm.AppPackage;
        }
        // Anything that is not an alias or package id must be a plain drive path; a ".lnk" ending
        // makes it a Shortcut, otherwise an Executable.
        if (!IsApplicationPath(value)) return ApplicationForm.Unsupported;
        normalized = value;
        return value.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ? ApplicationForm.Shortcut : ApplicationForm.Executable;
    }

    private static bool IsAsciiLetterOrDigit(char c) {
        return (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9');
    }
    /// <summary>
    /// Accepts only "X:\..." paths of 7 or more chars ending in .exe or .lnk. Every component is
    /// then checked for dot-segments, trailing dots or spaces and reserved device names.
    /// </summary>
    internal static bool IsApplicationPath(string path) {
        if (string.IsNullOrEmpty(path) || path.Length > MaxLaunchLength || path.Length < 7 || !((path[0] >= 'A' && path[0] <= 'Z') || (path[0] >= 'a' && path[0] <= 'z')) || path[1] != ':' || path[2] != '\\' || (!path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && !path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))) return false;
        // Starts at index 2 so the drive colon is skipped; any later colon, forward slash, quote,
        // angle bracket, pipe or wildcard rejects the path.
        for (int i = 2; i < path.Length; i++) {
            if (char.IsControl(path[i]) || path[i] == ':' || path[i] == '/' || path[i] == '"' || path[i] == '<' || path[i] == '>' || path[i] == '|' || path[i] == '?' || path[i] == '*') return false;
        }
        string file = path.Substring(path.LastIndexOf('\\') + 1);
        // Rejects file names where ".exe " or ".lnk " occurs inside the name, such as "a.exe
        // b.exe".
        if (file.IndexOf(".exe ", StringComparison.OrdinalIgnoreCase) >= 0 || file.IndexOf(".lnk ", StringComparison.OrdinalIgnoreCase) >= 0) return false;
        string body = path.Substring(3);
        // Empty components come from doubled backslashes. The device-name test uses the text
        // before the first dot with trailing spaces trimmed, so "NUL.exe" and "COM1 .exe" both
        // fail, as do COM/LPT names ending in a digit 1-9 or a superscript one, two or three.
        foreach (string component in body.Split('\\')) {
            if (component.Length == 0 || component == "." || component == ".." || component.EndsWith(".", StringComparison.Ordinal) || component.EndsWith(" ", StringComparison.Ordinal)) return false;
            int dot = component.IndexOf('.');
            string baseName = (dot < 0 ? component : component.Substring(0, dot)).TrimEnd(' ');
            if (string.Equals(baseName, "CON", StringComparison.OrdinalIgnoreCase) || string.Equals(baseName, "PRN", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(baseName, "AUX", StringComparison.OrdinalIgnoreCase) || string.Equals(baseName, "NUL", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(baseName, "CONIN$", StringComparison.OrdinalIgnoreCase) || string.Equals(baseName, "CONOUT$", StringComparison.OrdinalIgnoreCase)) return false;
            if (baseName.Length == 4 && (baseName.StartsWith("COM", StringComparison.OrdinalIgnoreCase) || baseName.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)) &&
                ((baseName[3] >= '1' && baseName[3] <= '9') || baseName[3] == '\u00b9' || baseName[3] == '\u00b2' || baseName[3] == '\u00b3')) return false;
        }
        return true;
    }

    /// <summary>
    /// Validation runs before anything touches the platform, so malformed values fail even with a
    /// null platform. Only afterwards are the platform, target, continuation callback and clock
    /// required, in that order. For openurl and openapp, the value is replaced by its normalized
    /// form before launch.
    /// </summary>
    public static ActionResult Execute(ActionDef action, IActionPlatform platform, ActionTarget target, Func<bool> canContinue) {
        if (action == null || string.IsNullOrEmpty(action.Type) || action.Type == "none")
            return new ActionResult(ActionOutcome.Skipped, "no-action", 0, 0, 0, 0, 0, 0, false, false);
        string type = action.Type;
        string value = action.Value;
        if (type != "typetext" && type != "openapp" && type != "openurl" && type != "sendkeys")
            return new ActionResult(ActionOutcome.Failed, "unsupported-action", 0, 0, 0, 0, 0, 0, false, false);
        if (string.IsNullOrEmpty(value))
            return new ActionResult(ActionOutcome.Skipped, "empty-action", 0, 0, 0, 0, 0, 0, false, false);
        int totalUnits = 0;
        string validation = null;
        if (type == "typetext") validation = ValidateText(value, out totalUnits);
        else if (type == "openurl") { value = NormalizeUrl(value); if (value == null) validation = "invalid-website"; }
        else if (type == "openapp") {
            string normalized;
            if (ClassifyApplication(value, out normalized) == ApplicationForm.Unsupported) validation = "unsupported-application";
            else value = normalized;
        }
        if (validation != null) return new ActionResult(ActionOutcome.Failed, validation, 0, 0, 0, 0, 0, 0, false, false);
        // totalUnits is already known here for typetext, so early failures still report the text
        // size.
        if (platform == null) return new ActionResult(ActionOutcome.Failed, "platform-missing", totalUnits, 0, 0, 0, 0, 0, false, false);
        if (!target.IsValid) return new ActionResult(ActionOutcome.Cancelled, "invalid-target", totalUnits, 0, 0, 0, 0, 0, false, false);
        if (canContinue == null) return new ActionResult(ActionOutcome.Cancelled, "continuation-missing", totalUnits, 0, 0, 0, 0, 0, false, false);
        long startedAt;
        try { startedAt = platform.ClockMs; }
        catch (Exception) { return new ActionResult(ActionOutcome.Failed, "clock-failed", totalUnits, 0, 0, 0, 0, 0, false, false); }
        // A negative clock cancels rather than fails; the same rule is applied by StopReason on
        // every later reading.
        if (startedAt < 0) return new ActionResult(ActionOutcome.Cancelled, "clock-invalid", totalUnits, 0, 0, 0, 0, 0, false, false);
        // sendkeys has its own loop and deadline; its value is not validated above and is parsed
        // there instead.
        if (type == "sendkeys") return ExecuteSendKeys(value, platform, target, canContinue, startedAt);
        long lastAt = startedAt;
        int completed = 0;
        int processedUnits = 0;
        int acceptedInputs = 0;
        int textIndex = 0;
        // Each pass runs the guard first. For launch types, the first pass returns after a single
        // request; for typetext, each pass submits exactly one text unit.
        while (true) {
            string stop;
            try { stop = StopReason(platform, target, canContinue, startedAt, ref lastAt, MaxActionAgeMs); }
            catch (Exception) { return new ActionResult(acceptedInputs == 0 ? ActionOutcome.Failed : ActionOutcome.Partial, "guard-failed", totalUnits, completed, processedUnits, acceptedInputs, 0, 0, false, false); }
            if (stop != null) return new ActionResult(acceptedInputs == 0 ? ActionOutcome.Cancelled : ActionOutcome.Partial, stop, totalUnits, completed, processedUnits, acceptedInputs, 0, 0, false, false);
            if (type != "typetext") {
                try {
                    // A cancellation exception maps to Cancelled with its Reason. Any other
                    // exception sets the unknown flag, because the launch may or may not have
                    // happened.
                    ActionRequestResult launchResult = type == "openapp" ? platform.OpenApplication(value) : platform.OpenWebsite(value);
                    return new ActionResult(launchResult.Accepted ? ActionOutcome.Completed : ActionOutcome.Failed,
                        launchResult.Accepted ? "launch-request-accepted" : "launch-rejected", 0, 0, 0, 0, 0, 0, launchResult.Accepted, false);
                } catch (ActionSubmissionCancelledException cancelled) {
                    return new ActionResult(ActionOutcome.Cancelled, cancelled.Reason, 0, 0, 0, 0, 0, 0, false, false);
                } catch (Exception) { return new ActionResult(ActionOutcome.Failed, "launch-result-unknown", 0, 0, 0, 0, 0, 0, false, true); }
            }
            Native.INPUT[] unitInputs = TextUnit(value, ref textIndex);
            // Counts INPUT records, not text units: a plain char adds 2 and a surrogate pair adds
            // 4.
            processedUnits += unitInputs.Length;
            uint sent;
            try { sent = platform.SendInputs(unitInputs); }
            catch (ActionSubmissionCancelledException cancelledSubmission) {
                // The cancelled batch was not submitted, so its records are taken back out of the
                // processed count.
                processedUnits -= unitInputs.Length;
                return new ActionResult(acceptedInputs == 0 ? ActionOutcome.Cancelled : ActionOutcome.Partial, cancelledSubmission.Reason, totalUnits, completed, processedUnits, acceptedInputs, 0, 0, false, false);
            }
            catch (Exception) { return new ActionResult(ActionOutcome.Partial, "input-count-unknown", totalUnits, completed, processedUnits, acceptedInputs, 0, 0, false, true); }
            // A reported count above the batch size cannot be trusted, so the result is Partial
            // with the unknown flag set.
            if (sent > (uint)unitInputs.Length) return new ActionResult(ActionOutcome.Partial, "input-count-invalid", totalUnits, completed, processedUnits, acceptedInputs, 0, 0, false, true);
            acceptedInputs += (int)sent;
            // Unit inputs come in down/up pairs, so an odd accepted count means the last accepted
            // record is a key-down with no matching up. For a surrogate unit of 4 with sent = 3,
            // record 2 (low surrogate down) is resent with the key-up flag. With an even count
            // like sent = 2, nothing is left held.
            if (sent != unitInputs.Length) {
                int ownedReleases = 0, releasedInputs = 0;
                bool releaseUnknown = false;
                string reason = sent == 0 ? "input-rejected" : "input-partial";
                if ((sent & 1U) != 0) {
                    Native.INPUT release = unitInputs[(int)sent - 1];
                    release.data.ki.dwFlags |= Native.KEYEVENTF_KEYUP;
                    // Records that one release was attempted; releasedInputs becomes 1 only if
                    // SendInput reports it accepted.
                    ownedReleases = 1;
                    try {
                        uint releaseSent = platform.SendInputs(new Native.INPUT[] { release });
                        if (releaseSent == 1U) releasedInputs = 1;
                        else if (releaseSent == 0U) reason = "release-rejected";
                        else { reason = "release-count-invalid"; releaseUnknown = true; }
                    } catch (Exception) { reason = "release-count-unknown"; releaseUnknown = true; }
                }
                return new ActionResult(acceptedInputs == 0 ? ActionOutcome.Failed : ActionOutcome.Partial, reason, totalUnits, completed, processedUnits, acceptedInputs, ownedReleases, releasedInputs, false, releaseUnknown);
            }
            completed++;
            // Success is reported only once textIndex has consumed the whole string; completed
            // then equals totalUnits from ValidateText because both count CRLF and surrogate pairs
            // as one unit.
            if (textIndex >= value.Length) return new ActionResult(ActionOutcome.Completed, "input-accepted", totalUnits, completed, processedUnits, acceptedInputs, 0, 0, false, false);
        }
    }

    /// <summary>
    /// Only a sendkeys action that parses as valid gets a computed deadline; every other action,
    /// including invalid sendkeys, uses MaxActionAgeMs.
    /// </summary>
    public static long EffectiveMaxAgeMs(ActionDef action) {
        if (action != null && action.Type == "sendkeys") {
            SendKeysParseResult parsed = SendKeysParser.Parse(action.Value == null ? "" : action.Value);
            if (parsed.Valid) return EffectiveSendKeysAgeMs(parsed);
        }
        return MaxActionAgeMs;
    }

    /// <summary>
    /// Deadline is 5000 + total wait time + 1000 ms, capped at MaxSendKeysAgeMs. Waits of 500 and
    /// 1500 give 8000. A null result or step list gives 6000, and waits above 114000 in total hit
    /// the 120000 cap.
    /// </summary>
    public static long EffectiveSendKeysAgeMs(SendKeysParseResult parsed) {
        long totalWait = 0;
        if (parsed != null && parsed.Steps != null) {
            for (int i = 0; i < parsed.Steps.Count; i++) {
                if (parsed.Steps[i].Kind == SendKeysStepKind.Wait) totalWait += parsed.Steps[i].WaitMs;
            }
        }
        long longestInputLease = 5000;
        long margin = 1000;
        long age = longestInputLease + totalWait + margin;
        return age > MaxSendKeysAgeMs ? MaxSendKeysAgeMs : age;
    }

    /// <summary>
    /// Runs parsed steps in order, using the same guard, partial-release and counting rules as
    /// Execute with a per-action deadline. Here Failed/Cancelled versus Partial depends on whether
    /// any step completed rather than on accepted inputs. totalUnits is the step count, including
    /// wait steps.
    /// </summary>
    private static ActionResult ExecuteSendKeys(string value, IActionPlatform platform, ActionTarget target, Func<bool> canContinue, long startedAt) {
        SendKeysParseResult parsed = SendKeysParser.Parse(value);
        if (parsed.Empty) return new ActionResult(ActionOutcome.Skipped, "empty-action", 0, 0, 0, 0, 0, 0, false, false);
        if (!parsed.Valid) return new ActionResult(ActionOutcome.Failed, "sendkeys-invalid", 0, 0, 0, 0, 0, 0, false, false);
        int totalUnits = parsed.Steps.Count;
        long maxAge = EffectiveSendKeysAgeMs(parsed);
        long lastAt = startedAt;
        int completed = 0;
        int processed = 0;
        int accepted = 0;
        for (int stepIndex = 0; stepIndex < parsed.Steps.Count; stepIndex++) {
            SendKeysStep step = parsed.Steps[stepIndex];
            string stop;
            try { stop = StopReason(platform, target, canContinue, startedAt, ref lastAt, maxAge); }
            catch (Exception) { return new ActionResult(completed == 0 ? ActionOutcome.Failed : ActionOutcome.Partial, "guard-failed", totalUnits, completed, processed, accepted, 0, 0, false, false); }
            if (stop != null) return new ActionResult(completed == 0 ? ActionOutcome.Cancelled : ActionOutcome.Partial, stop, totalUnits, completed, processed, accepted, 0, 0, false, false);
            // Wait steps submit nothing but count as completed once the whole wait passes its
            // guards.
            if (step.Kind == SendKeysStepKind.Wait) {
                if (!WaitStep(step.WaitMs, platform, target, canContinue, startedAt, ref lastAt, maxAge, out stop))
                    return new ActionResult(completed == 0 ? ActionOutcome.Cancelled : ActionOutcome.Partial, stop, totalUnits, completed, processed, accepted, 0, 0, false, false);
                completed++; continue;
            }
            Native.INPUT[] unitInputs = ComboInputs(step); processed += unitInputs.Length; uint sent;
            try { sent = platform.SendInputs(unitInputs); }
            catch (ActionSubmissionCancelledException cancelled) { processed -= unitInputs.Length; return new ActionResult(completed == 0 ? ActionOutcome.Cancelled : ActionOutcome.Partial, cancelled.Reason, totalUnits, completed, processed, accepted, 0, 0, false, false); }
            catch (Exception) { return new ActionResult(ActionOutcome.Partial, "input-count-unknown", totalUnits, completed, processed, accepted, 0, 0, false, true); }
            if (sent > (uint)unitInputs.Length) return new ActionResult(ActionOutcome.Partial, "input-count-invalid", totalUnits, completed, processed, accepted, 0, 0, false, true);
            accepted += (int)sent;
            if (sent != unitInputs.Length) {
                int released = 0, acceptedRelease = 0; bool unknown = false; string reason = sent == 0 ? "input-rejected" : "input-partial";
                // Works out which accepted key-downs of a partly accepted combination lack an
                // accepted key-up and releases them in one batch.
                Native.INPUT[] rel = UnmatchedReleases(unitInputs, (int)sent, step.Modifiers.Count);
                // The release batch must be accepted in full to count. Zero accepted and other
                // counts are reported separately, and a wrong count or exception marks the result
                // unknown.
                if (rel.Length > 0) { released = rel.Length; try { uint releaseSent = platform.SendInputs(rel); if (releaseSent == (uint)rel.Length) acceptedRelease = rel.Length; else if (releaseSent == 0) reason = "release-rejected"; else { reason = "release-count-invalid"; unknown = true; } } catch (Exception) { reason = "release-count-unknown"; unknown = true; } }
                return new ActionResult(accepted == 0 ? ActionOutcome.Failed : ActionOutcome.Partial, reason, totalUnits, completed, processed, accepted, released, acceptedRelease, false, unknown);
            }
            completed++;
        }
        return new ActionResult(ActionOutcome.Completed, "input-accepted", totalUnits, completed, processed, accepted, 0, 0, false, false);
    }

    /// <summary>
    /// Sleeps in slices of at most 50 ms and runs the guard after each, so cancellation or a target
    /// change is seen within about one slice. 120 ms sleeps 50, 50, 20. Zero or negative waits
    /// return true at once, without a guard.
    /// </summary>
    private static bool WaitStep(int waitMs, IActionPlatform platform, ActionTarget target, Func<bool> canContinue, long startedAt, ref long lastAt, long maxAgeMs, out string stopped) {
        stopped = null; int remaining = waitMs;
        while (remaining > 0) {
            int slice = remaining > 50 ? 50 : remaining; Thread.Sleep(slice); remaining -= slice;
            try { stopped = StopReason(platform, target, canContinue, startedAt, ref lastAt, maxAgeMs); }
            catch (Exception) { stopped = "guard-failed"; return false; }
            if (stopped != null) return false;
        }
        return true;
    }

    /// <summary>
    /// Builds the combination as modifier downs, key down, key up, then modifier ups in reverse
    /// order. Ctrl+Shift+A becomes Ctrl down, Shift down, A down, A up, Shift up, Ctrl up, so 2m +
    /// 2 records.
    /// </summary>
    private static Native.INPUT[] ComboInputs(SendKeysStep step) {
        int m = step.Modifiers == null ? 0 : step.Modifiers.Count;
        Native.INPUT[] outputs = new Native.INPUT[m + 2 + m];
        for (int i = 0; i < m; i++) outputs[i] = KeyInput((ushort)SendKeysParser.ModifierVk(step.Modifiers[i]), false, false);
        ushort keyVk; bool extended; SendKeysParser.TryResolve(step.Key, out keyVk, out extended);
        outputs[m] = KeyInput(keyVk, extended, false); outputs[m + 1] = KeyInput(keyVk, extended, true);
        for (int i = 0; i < m; i++) outputs[m + 2 + i] = KeyInput((ushort)SendKeysParser.ModifierVk(step.Modifiers[m - 1 - i]), false, true);
        return outputs;
    }

    /// <summary>
    /// Down records sit at indices 0..m, with the main key at m. The main key's up is at m + 1, and
    /// modifier i's up is at 2m + 1 - i. Any accepted down whose up index is not below accepted is
    /// released, in ascending order. With m = 2 and accepted = 3, Ctrl, Shift and A are all
    /// released; with accepted = 5, only Ctrl is.
    /// </summary>
    private static Native.INPUT[] UnmatchedReleases(Native.INPUT[] inputs, int accepted, int modifierCount) {
        List<Native.INPUT> releases = new List<Native.INPUT>();
        int keyDown = modifierCount, keyUp = modifierCount + 1;
        for (int i = 0; i <= modifierCount && i < accepted; i++) {
            int pair = i == keyDown ? keyUp : (2 * modifierCount + 1 - i);
            if (pair >= accepted) { Native.INPUT release = inputs[i]; release.data.ki.dwFlags |= Native.KEYEVENTF_KEYUP; releases.Add(release); }
        }
        return releases.ToArray();
    }

    /// <summary>
    /// Virtual-key input (not Unicode), with the extended-key flag added when the resolved key
    /// needs it.
    /// </summary>
    private static Native.INPUT KeyInput(ushort vk, bool extended, bool up) {
        Native.INPUT input = Input(vk, 0, false, up); if (extended) input.data.ki.dwFlags |= Native.KEYEVENTF_EXTENDEDKEY; return input;
    }

    /// <summary>
    /// Counts typing units: one per char, with a surrogate pair and a CRLF each counting as one;
    /// "a\r\nb" gives 3. A NUL, a lone low surrogate or a high surrogate not followed by a low one
    /// make the text invalid, which TextUnit depends on when it reads the low half.
    /// </summary>
    private static string ValidateText(string text, out int units) {
        units = 0;
        if (text.Length > MaxTextLength) return "text-too-long";
        for (int i = 0; i < text.Length; i++) {
            char c = text[i];
            if (c == '\0' || char.IsLowSurrogate(c)) return "invalid-text";
            if (char.IsHighSurrogate(c)) {
                if (i + 1 == text.Length || !char.IsLowSurrogate(text[i + 1])) return "invalid-text";
                i++;
            } else if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
            units++;
        }
        return null;
    }

    /// <summary>
    /// Returns null to proceed or a reason string. It makes three rounds of cancellation and clock
    /// checks, with the target checked between them, so the last check before input is always
    /// cancellation, clock and deadline. lastAt is updated by reference so the clock must never go
    /// backwards across calls. With startedAt 1000 and maxAgeMs 5000, a reading of 6000 is already
    /// expired.
    /// </summary>
    private static string StopReason(IActionPlatform platform, ActionTarget target, Func<bool> canContinue, long startedAt, ref long lastAt, long maxAgeMs) {
        if (!canContinue()) return "cancelled";
        long now = platform.ClockMs;
        if (now < 0 || now < lastAt) return "clock-invalid";
        lastAt = now;
        if (now - startedAt >= maxAgeMs) return "expired";
        if (!platform.IsCurrentTarget(target)) return "target-changed";
        if (!canContinue()) return "cancelled";
        now = platform.ClockMs;
        if (now < lastAt) return "clock-invalid";
        lastAt = now;
        if (now - startedAt >= maxAgeMs) return "expired";
        if (!platform.IsCurrentTarget(target)) return "target-changed";
        if (!canContinue()) return "cancelled";
        now = platform.ClockMs;
        if (now < lastAt) return "clock-invalid";
        lastAt = now;
        if (now - startedAt >= maxAgeMs) return "expired";
        return null;
    }

    /// <summary>
    /// Consumes one typing unit from index and returns its down/up records. CR, LF and tab are sent
    /// as Enter or Tab virtual-key presses, with CRLF consumed as a single Enter. A surrogate pair
    /// becomes two Unicode presses (4 records). Any other char becomes one Unicode press, with the
    /// char placed in the scan field.
    /// </summary>
    private static Native.INPUT[] TextUnit(string text, ref int index) {
        char c = text[index++];
        if (c == '\r' || c == '\n' || c == '\t') {
            if (c == '\r' && index < text.Length && text[index] == '\n') index++;
            ushort vk = c == '\t' ? (ushort)KeySender.VK_TAB : (ushort)KeySender.VK_RETURN;
            return new Native.INPUT[] { Input(vk, 0, false, false), Input(vk, 0, false, true) };
        }
        if (char.IsHighSurrogate(c)) {
            char low = text[index++];
            return new Native.INPUT[] { Input(0, c, true, false), Input(0, c, true, true), Input(0, low, true, false), Input(0, low, true, true) };
        }
        return new Native.INPUT[] { Input(0, c, true, false), Input(0, c, true, true) };
    }

    private static Native.INPUT Input(ushort vk, ushort scan, bool unicode, bool up) {
        Native.INPUT input = new Native.INPUT();
        // Type 1 selects the keyboard member of the Win32 INPUT union.
        input.type = 1;
        input.data.ki.wVk = vk;
        input.data.ki.wScan = scan;
        input.data.ki.dwFlags = (unicode ? Native.KEYEVENTF_UNICODE : 0U) | (up ? Native.KEYEVENTF_KEYUP : 0U);
        return input;
    }
}

internal sealed class WindowsActionPlatform : IActionPlatform {
    /// <summary>
    /// Converts Stopwatch ticks to milliseconds through a double, giving a monotonic clock
    /// unaffected by wall-clock changes.
    /// </summary>
    public long ClockMs { get { return (long)(Stopwatch.GetTimestamp() * (1000.0 / Stopwatch.Frequency)); } }

    /// <summary>
    /// Returns a default ActionTarget unless the foreground window and its focused control both
    /// exist and belong to another process. The focused control must also be the foreground window
    /// or its child. Every query is then repeated and must give identical answers, so a focus or
    /// foreground change during capture yields the default target.
    /// </summary>
    public ActionTarget CaptureTarget() {
        uint ownProcess;
        using (Process current = Process.GetCurrentProcess()) ownProcess = (uint)current.Id;
        IntPtr foreground = KeyPress.Native.GetForegroundWindow();
        if (foreground == IntPtr.Zero || !KeyPress.Native.IsWindow(foreground)) return new ActionTarget();
        uint foregroundProcess, foregroundThread = KeyPress.Native.GetWindowThreadProcessId(foreground, out foregroundProcess);
        if (foregroundThread == 0 || foregroundProcess == 0 || foregroundProcess == ownProcess) return new ActionTarget();
        KeyPress.Native.GUITHREADINFO gui = new KeyPress.Native.GUITHREADINFO();
        gui.cbSize = (uint)Marshal.SizeOf(typeof(KeyPress.Native.GUITHREADINFO));
        if (!KeyPress.Native.GetGUIThreadInfo(foregroundThread, ref gui) || gui.hwndActive != foreground || gui.hwndFocus == IntPtr.Zero || !KeyPress.Native.IsWindow(gui.hwndFocus)) return new ActionTarget();
        IntPtr focus = gui.hwndFocus;
        uint focusProcess, focusThread = KeyPress.Native.GetWindowThreadProcessId(focus, out focusProcess);
        if (focusThread == 0 || focusProcess == 0 || focusProcess == ownProcess || (focus != foreground && !KeyPress.Native.IsChild(foreground, focus))) return new ActionTarget();
        KeyPress.Native.GUITHREADINFO verification = new KeyPress.Native.GUITHREADINFO();
        verification.cbSize = gui.cbSize;
        uint verifiedForegroundProcess, verifiedFocusProcess;
        if (!KeyPress.Native.GetGUIThreadInfo(foregroundThread, ref verification) || verification.hwndActive != foreground || verification.hwndFocus != focus ||
            !KeyPress.Native.IsWindow(foreground) || !KeyPress.Native.IsWindow(focus) ||
            KeyPress.Native.GetWindowThreadProcessId(foreground, out verifiedForegroundProcess) != foregroundThread || verifiedForegroundProcess != foregroundProcess ||
            KeyPress.Native.GetWindowThreadProcessId(focus, out verifiedFocusProcess) != focusThread || verifiedFocusProcess != focusProcess ||
            KeyPress.Native.GetForegroundWindow() != foreground || (focus != foreground && !KeyPress.Native.IsChild(foreground, focus))) return new ActionTarget();
        return new ActionTarget(foreground, focus, foregroundProcess, focusProcess);
    }

    public bool IsCurrentTarget(ActionTarget target) {
        // Compares a fresh capture with the stored one, so any change of foreground window, focus
        // or owning process counts as a different target.
        return target.IsValid && target.Equals(CaptureTarget());
    }

    public uint SendInputs(KeyPress.Native.INPUT[] inputs) {
        // SendInput returns how many records it inserted; callers compare that to the array length
        // to detect partial acceptance.
        return KeyPress.Native.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf(typeof(KeyPress.Native.INPUT)));
    }

    /// <summary>
    /// Classifies the value again itself. An alias resolves under the system directory, so "calc"
    /// becomes SystemDirectory\calc.exe. Non-package files must exist. Shortcuts and package ids go
    /// through the shell "open" verb, while executables start directly with empty arguments.
    /// Accepted means Process.Start did not throw; the process handle, if any, is disposed straight
    /// away.
    /// </summary>
    public ActionRequestResult OpenApplication(string path) {
        string normalized;
        ApplicationForm form = ActionRunner.ClassifyApplication(path, out normalized);
        if (form == ApplicationForm.Unsupported) return new ActionRequestResult(false);
        if (form == ApplicationForm.SystemAlias) normalized = Path.Combine(Environment.SystemDirectory, normalized);
        if (form != ApplicationForm.AppPackage && !File.Exists(normalized)) return new ActionRequestResult(false);
        bool shellLaunch = form == ApplicationForm.Shortcut || form == ApplicationForm.AppPackage;
        Process started = Process.Start(new ProcessStartInfo(normalized) { UseShellExecute = shellLaunch, Verb = shellLaunch ? "open" : string.Empty, Arguments = string.Empty });
        if (started != null) started.Dispose();
        return new ActionRequestResult(true);
    }

    public ActionRequestResult OpenWebsite(string url) {
        // Normalizes again here too, so an unnormalized URL is handled the same as in Execute.
        string normalized = ActionRunner.NormalizeUrl(url);
        if (normalized == null) return new ActionRequestResult(false);
        Process started = Process.Start(new ProcessStartInfo(normalized) { UseShellExecute = true, Verb = "open" });
        if (started != null) started.Dispose();
        return new ActionRequestResult(true);
    }
}

/// <summary>
/// Keeps up to 7 entries, newest first, in two parallel lists that always change together and so
/// stay the same length.
/// </summary>
internal class ActivityView : Control {
    private readonly List<string> _times = new List<string>();
    private readonly List<string> _messages = new List<string>();

    public ActivityView() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Palette.CardBg;
    }

    public void AddLog(string message) {
        // Inserting at index 0 keeps newest first; the loop then drops the oldest entries until at
        // most 7 remain. Timestamps use local time.
        _times.Insert(0, DateTime.Now.ToString("HH:mm:ss")); _messages.Insert(0, message);
        while (_times.Count > 7) { _times.RemoveAt(_times.Count - 1); _messages.RemoveAt(_messages.Count - 1); }
        Invalidate();
    }

    public void Clear() { _times.Clear(); _messages.Clear(); Invalidate(); }

    protected override void OnPaintBackground(PaintEventArgs e) {
        using (SolidBrush b = new SolidBrush(Palette.CardBg)) e.Graphics.FillRectangle(b, ClientRectangle);
    }

    /// <summary>
    /// With no entries, only a placeholder line is drawn. Otherwise each row is 7 + font height + 7
    /// pixels tall, the newest row gets the accent background, and a 1 px divider between rows adds
    /// one pixel to y. Rows that would not fit fully are not drawn.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (Font msgF = new Font("Segoe UI", 13f, FontStyle.Regular, GraphicsUnit.Pixel))
        using (Font tsF = Palette.Mono(12f, FontStyle.Regular)) {
            if (_times.Count == 0) {
                TextRenderer.DrawText(g, "No activity yet. Press a key to test.", msgF,
                    new Rectangle(14, 16, Math.Max(0, Width - 28), Math.Max(0, Height - 16)), Palette.Text2,
                    TextFormatFlags.EndEllipsis);
                return;
            }
            int msgH = msgF.Height; int rowH = 7 + msgH + 7; int y = 0; int tsW = 72, tsX = 14, msgX = tsX + tsW + 12;
            for (int i = 0; i < _times.Count; i++) {
                if (y + rowH > Height) break;
                if (i == 0) using (SolidBrush hb = new SolidBrush(Palette.AccentSoft)) g.FillRectangle(hb, 0, y, Width, rowH);
                TextRenderer.DrawText(g, _times[i], tsF, new Rectangle(tsX, y + 7, tsW, msgH), Palette.Text2,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                TextRenderer.DrawText(g, _messages[i], msgF,
                    new Rectangle(msgX, y + 7, Math.Max(0, Width - msgX - 14), msgH), Palette.Text,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                y += rowH;
                if (i < _times.Count - 1) using (Pen dp = new Pen(Palette.Divider, 1f)) { g.DrawLine(dp, 0, y, Width, y); y += 1; }
            }
        }
    }
}

}
namespace KeyPress
{
    interface IConfigFileOps
    {
        string RootDirectory { get; }
        FileAttributes? GetAttributes(string path);
        Stream OpenRead(string path);
        Stream CreateNew(string path);
        void Flush(Stream stream);
        void Replace(string temporary, string primary, string backup);
        void Move(string temporary, string primary);
        void Delete(string temporary);
        void CreateDirectory(string path);
    }

    interface IEditorServices
    {
        Rectangle WorkingArea { get; }
        string ChooseProgram(IWin32Window owner);
        void ShowError(IWin32Window owner, string genericMessage);
    }

    enum Gesture { None, Tap, Hold, DoubleTap }

    struct GestureEvent
    {
        public int KeyId;
        public Gesture Gesture;
        public long FiredAtMs;
    }

}
namespace KeyPress
{
    /// <summary>
    /// Fields match KeyEvent apart from the extra Tick.
    /// </summary>
    struct RawEvent
    {
        public int Tick;
        public int Vk;
        public int Scan;
        public bool Ext;
        public bool Down;
        public IntPtr Device;
        public long TimestampMs;
        public long Sequence;
        public long Generation;
        public bool IsRepeat;
        public bool IsQuarantined;
    }

    struct KeyEvent
    {
        public int Scan;
        public int Vk;
        public bool Ext;
        public bool Down;
        public IntPtr Device;
        public long TimestampMs;
        public long Sequence;
        public long Generation;
        public bool IsRepeat;
        public bool IsQuarantined;
    }

    interface IKeyboardInputSource : IDisposable
    {
        event Action<RawEvent> OnRawKey;
        event Action<long> OnWatermark;
        event Action OnDevicesChanged;
        event Action<string> OnFault;
        long ClockMs { get; }
        long Generation { get; }
        System.Collections.Generic.IList<RawEvent> GetHeldKeys(IntPtr device);
        void ReRegister();
        void Poll();
    }

    interface IKeyboardInventory
    {
        System.Collections.Generic.List<KeyboardDevice> List();
        string LastIssue { get; }
    }

    /// <summary>
    /// Execute reads ClockMs and calls IsCurrentTarget, SendInputs, OpenApplication and OpenWebsite
    /// through this; ActionRunner never calls CaptureTarget, so the target is captured elsewhere.
    /// </summary>
    interface IActionPlatform
    {
        ActionTarget CaptureTarget();
        bool IsCurrentTarget(ActionTarget target);
        uint SendInputs(Native.INPUT[] inputs);
        ActionRequestResult OpenApplication(string path);
        ActionRequestResult OpenWebsite(string url);
        long ClockMs { get; }
    }

    enum GestureKind { Tap, Hold, DoubleTap }
    enum CapturePhase { Waiting, Holding, WaitingRelease, Ready, Cancelled, TimedOut }
    enum CapturePurpose { AddKey, DetectDevice }
    enum ConfigLoadState { Missing, Loaded, RecoveryAvailable, Failed }
    /// <summary>
    /// Partial marks a run where some input was accepted before it stopped.
    /// </summary>
    enum ActionOutcome { Completed, Partial, Failed, Cancelled, Skipped }
    /// <summary>
    /// Produced by ActionRunner.ClassifyApplication and used by WindowsActionPlatform to choose how
    /// to launch.
    /// </summary>
    enum ApplicationForm { Unsupported, Executable, Shortcut, SystemAlias, AppPackage }
    enum ThemeMode { Light, Dark }
    enum ToolbarIcon { None, Refresh, Save }
}
