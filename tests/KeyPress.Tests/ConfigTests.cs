/*
 * Checks how Config loads the settings file from disk through an IConfigFileOps, saves it with a
 * backup and a temporary file, and reads and writes its JSON text. Each instance builds a uniquely
 * named folder path in the constructor. Nothing is created there until a test or a save writes
 * into it. Dispose clears read-only attributes before deleting the folder. Every load goes through
 * Load with the same folder, file and backup paths, so a save and a later reload in one test meet
 * the same files. FailingReplace wraps the real file operations and breaks only the replace step.
 */
using System;
using System.IO;
using Xunit;

namespace KeyPress.Tests
{
    /// <summary>
    /// The settings file and its JSON text. Every test works in its own temporary folder.
    /// </summary>
    public class ConfigTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps repeated or parallel runs from sharing a settings file.
        /// </summary>
        private readonly string _dir;
        private readonly string _file;
        private readonly string _backup;

        public ConfigTests()
        {
            // The "N" format gives 32 hex digits without hyphens, so the folder name has no
            // separators.
            _dir = Path.Combine(Path.GetTempPath(), "kp-config-" + Guid.NewGuid().ToString("N"));
            _file = Path.Combine(_dir, "config.json");
            // The backup sits beside the settings file, and the first test counts exactly these
            // two files.
            _backup = Path.Combine(_dir, "config.json.bak");
        }

        /// <summary>
        /// xUnit creates a new instance for every test, so this runs after each one.
        /// </summary>
        public void Dispose()
        {
            // Tests that never write leave no folder, and returning early avoids enumerating a
            // folder that does not exist.
            if (!Directory.Exists(_dir)) return;
            // A recursive Directory.Delete refuses read-only files, and the read-only test leaves
            // one behind; clearing the attributes first lets the delete succeed.
            foreach (string f in Directory.GetFiles(_dir)) File.SetAttributes(f, FileAttributes.Normal);
            Directory.Delete(_dir, true);
        }

        private Config Load()
        {
            // Every load uses the real file operations rooted at _dir, so saves and reloads go
            // through the same path the application uses.
            return Config.Load(new ConfigFileOps(_dir), _file, _backup);
        }

        /// <summary>
        /// Builds a mapping for End with scan code 79, Vk 35 and the extended flag. Only Tap is
        /// set; Hold and DoubleTap keep whatever KeyMapping starts with.
        /// </summary>
        private static KeyMapping EndKey(ActionDef tap)
        {
            KeyMapping km = new KeyMapping();
            km.ScanCode = 79; km.Vk = 35; km.Extended = true; km.KeyName = "End";
            km.Tap = tap;
            return km;
        }

        /// <summary>
        /// The exact compact text of a settings file. It serves both as a file on disk and as the
        /// expected output of Serialize, so any change in property order, spacing or written
        /// defaults breaks the round-trip test.
        /// </summary>
        private const string Legacy = "{\"DevicePath\":\"\",\"DeviceName\":\"\",\"DeviceVidPid\":\"\",\"HoldMs\":500,\"DoubleTapMs\":350,\"Enabled\":false,\"StartWithWindows\":false,\"Mappings\":[{\"ScanCode\":79,\"Vk\":35,\"Extended\":true,\"KeyName\":\"End\",\"Tap\":{\"Type\":\"openurl\",\"Value\":\"https://x\"},\"Hold\":{\"Type\":\"none\",\"Value\":\"\"},\"DoubleTap\":{\"Type\":\"none\",\"Value\":\"\"}}]}";

        [Fact]
        public void MissingFileGivesDefaultsAndSavesSurviveALoad()
        {
            // Nothing exists in _dir yet, so Load reports Missing but still allows saving.
            Config c = Load();
            Assert.Equal(ConfigLoadState.Missing, c.LoadState);
            Assert.True(c.CanSave);
            Assert.Empty(c.Mappings);

            c.HoldMs = 700;
            c.Mappings.Add(EndKey(new ActionDef("typetext", "hello")));
            // Three saves in a row: the third save keeps the second save's file as its backup,
            // which the backup assertion below depends on.
            c.Save();
            c.Mappings[0].Tap.Value = "second";
            c.Save();
            c.Mappings[0].Tap.Value = "third";
            c.Save();

            Config back = Load();
            Assert.Equal(ConfigLoadState.Loaded, back.LoadState);
            Assert.Null(back.LoadMessage);
            Assert.Equal(700, back.HoldMs);
            Assert.Equal("third", back.Mappings[0].Tap.Value);
            // Each save keeps the file it replaced as the backup, and leaves no temporary file.
            Assert.Contains("second", File.ReadAllText(_backup));
            // Only config.json and config.json.bak may remain; a leftover temporary file would
            // make three.
            Assert.Equal(2, Directory.GetFiles(_dir).Length);
        }

        [Fact]
        public void ReadOnlyFileLoadsButIsNeverWritten()
        {
            Directory.CreateDirectory(_dir);
            File.WriteAllText(_file, Legacy);
            // With the read-only attribute set, Load can still read the file but must report that
            // it cannot save.
            File.SetAttributes(_file, FileAttributes.ReadOnly);

            Config c = Load();
            Assert.Equal(ConfigLoadState.Loaded, c.LoadState);
            Assert.False(c.CanSave);
            Assert.NotNull(c.LoadMessage);
            // Any exception type passes here; what matters is that the file text is unchanged
            // afterwards.
            Assert.ThrowsAny<Exception>(() => c.Save());
            Assert.Equal(Legacy, File.ReadAllText(_file));
        }

        [Fact]
        public void FailedReplaceKeepsTheFileAndRemovesTheTemporary()
        {
            Config c = Load();
            // The first save creates the file, so the later save has something to replace.
            c.Save();
            string before = File.ReadAllText(_file);
            // This Config goes through FailingReplace, so its save writes the temporary file and
            // then fails at the replace step.
            Config failing = Config.Load(new FailingReplace(new ConfigFileOps(_dir)), _file, _backup);
            failing.Mappings.Add(EndKey(new ActionDef("openurl", "https://x")));

            // The IOException thrown by Replace must reach the caller as it is.
            Assert.Throws<IOException>(() => failing.Save());
            Assert.Equal(before, File.ReadAllText(_file));
            // The temporary file is named after the settings file plus ".tmp", and it must be
            // deleted after the failure.
            Assert.False(File.Exists(_file + ".tmp"));
        }

        [Fact]
        public void JsonRoundTripIsStableAndReadsTheHandWrittenShape()
        {
            Config c = new Config();
            // A device path with backslashes, a question mark and '#' checks that escaping
            // survives a round trip.
            c.DevicePath = "\\\\?\\HID#VID_C0F4&PID_01F5#1"; c.DeviceVidPid = "C0F4:01F5"; c.Enabled = true;
            c.Mappings.Add(EndKey(new ActionDef("sendkeys", "win+a; wait 700; enter")));
            string json = c.Serialize();
            Config back = Config.Deserialize(json);
            // Re-serializing the deserialized object must give the same text character for
            // character, not just equal values.
            Assert.Equal(json, back.Serialize());
            Assert.Equal(c.DevicePath, back.DevicePath);
            Assert.Equal("sendkeys", back.Mappings[0].Tap.Type);

            // The hand-written shape is exactly what Serialize writes.
            Assert.Equal(Legacy, Config.Deserialize(Legacy).Serialize());
        }

        /// <summary>
        /// Each action type has its own limit: typetext accepts 16384 characters and openapp 2048,
        /// and one more character is refused in each case.
        /// </summary>
        [Theory]
        [InlineData("typetext", 16384, true)]
        [InlineData("typetext", 16385, false)]
        [InlineData("openapp", 2048, true)]
        [InlineData("openapp", 2049, false)]
        public void SerializeRefusesOverLongValues(string type, int length, bool accepted)
        {
            Config c = new Config();
            c.Mappings.Add(EndKey(new ActionDef(type, new string('a', length))));
            // Accepted lengths only need to serialize without throwing.
            if (accepted) c.Serialize();
            else Assert.Throws<ConfigException>(() => c.Serialize());
        }

        [Theory]
        [InlineData("\"openurl\"", "\"bogus\"")]                 // unknown action type
        [InlineData("\"HoldMs\":500", "\"HoldMs\":0")]            // a timing the engine cannot run
        [InlineData("\"Extended\":true", "\"Extended\":1")]      // wrong value type
        public void DeserializeRefusesBrokenText(string find, string replace)
        {
            // Each case changes one token of Legacy: an unknown action type, a hold of 0, or a
            // number where a boolean belongs. All must end in ConfigException rather than any
            // other exception.
            Assert.Throws<ConfigException>(() => Config.Deserialize(Legacy.Replace(find, replace)));
        }

        [Fact]
        public void ValidateRefusesTheSameKeyTwice()
        {
            Config c = new Config();
            // Both mappings come from EndKey, so they share the scan code, Vk and extended flag.
            // Validate refuses the duplicate even though the first has only a default ActionDef.
            c.Mappings.Add(EndKey(new ActionDef()));
            c.Mappings.Add(EndKey(new ActionDef("typetext", "x")));
            Assert.Throws<ConfigException>(() => c.Validate());
        }

        /// <summary>
        /// Passes every operation through to the wrapped instance except Replace, so a save fails
        /// exactly when the new file would take the place of the old one.
        /// </summary>
        private sealed class FailingReplace : IConfigFileOps
        {
            private readonly IConfigFileOps _inner;
            public FailingReplace(IConfigFileOps inner) { _inner = inner; }
            public string RootDirectory { get { return _inner.RootDirectory; } }
            public FileAttributes? GetAttributes(string path) { return _inner.GetAttributes(path); }
            public Stream OpenRead(string path) { return _inner.OpenRead(path); }
            public Stream CreateNew(string path) { return _inner.CreateNew(path); }
            public void Flush(Stream stream) { _inner.Flush(stream); }
            /// <summary>
            /// Throws before touching the disk, so the primary and backup files keep their content.
            /// </summary>
            public void Replace(string temporary, string primary, string backup) { throw new IOException("disk full"); }
            public void Move(string temporary, string primary) { _inner.Move(temporary, primary); }
            public void Delete(string temporary) { _inner.Delete(temporary); }
            public void CreateDirectory(string path) { _inner.CreateDirectory(path); }
        }
    }
}
