using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Text;

namespace KeyPress
{
    /// <summary>
    /// One gesture action. Type is one of "none", "openapp", "openurl", "typetext" or "sendkeys".
    /// </summary>
    internal sealed class ActionDef
    {
        public string Type;
        public string Value;

        public ActionDef() : this("none", "") { }

        /// <summary>
        /// Stores both values as given; null is allowed as an editor placeholder.
        /// </summary>
        public ActionDef(string type, string value)
        {
            Type = type;
            Value = value;
        }

        public static bool IsKnownType(string type)
        {
            return type == "none" || type == "openapp" || type == "openurl" || type == "typetext"
                || type == "sendkeys";
        }

        public ActionDef Clone()
        {
            return new ActionDef(Type, Value);
        }
    }

    /// <summary>
    /// One remapped key, identified by its scan code and extended flag.
    /// </summary>
    internal sealed class KeyMapping
    {
        public int ScanCode;
        public int Vk;
        public bool Extended;
        public string KeyName;
        // A new key has all three gestures set to "none", never null: the engine copies all three.
        public ActionDef Tap = new ActionDef();
        public ActionDef Hold = new ActionDef();
        public ActionDef DoubleTap = new ActionDef();

        public int KeyId { get { return KeyUtil.MakeId(ScanCode, Extended); } }

        /// <summary>
        /// Deep copy; a missing action comes back as "none".
        /// </summary>
        public KeyMapping Clone()
        {
            KeyMapping copy = new KeyMapping();
            copy.ScanCode = ScanCode;
            copy.Vk = Vk;
            copy.Extended = Extended;
            copy.KeyName = KeyName;
            copy.Tap = Tap != null ? Tap.Clone() : new ActionDef();
            copy.Hold = Hold != null ? Hold.Clone() : new ActionDef();
            copy.DoubleTap = DoubleTap != null ? DoubleTap.Clone() : new ActionDef();
            return copy;
        }
    }

    /// <summary>
    /// A settings refusal. The message is a short code such as "config-unknown-action-type".
    /// </summary>
    internal sealed class ConfigException : Exception
    {
        public ConfigException(string message) : base(message) { }
    }

    /// <summary>
    /// The settings: the selected keyboard, the gesture timings, the switches and the mapped keys,
    /// stored as one JSON file with a backup copy beside it.
    /// </summary>
    internal sealed class Config
    {
        public string DevicePath = "";
        public string DeviceName = "";
        public string DeviceVidPid = "";
        public int HoldMs = DefaultHoldMs;
        public int DoubleTapMs = DefaultDoubleTapMs;
        public bool Enabled;
        public bool StartWithWindows;
        // The order is the order of the keys list.
        public readonly List<KeyMapping> Mappings = new List<KeyMapping>();

        private const int DefaultHoldMs = 500;
        private const int DefaultDoubleTapMs = 350;

        // The file this config was loaded from, and where Save writes it.
        private IConfigFileOps _ops;
        private string _primary;
        private string _backup;
        private bool _canSave = true;

        public ConfigLoadState LoadState { get; private set; }

        /// <summary>
        /// Text for the activity log when the load was not plain (recovered, failed, read-only);
        /// null otherwise.
        /// </summary>
        public string LoadMessage { get; private set; }

        /// <summary>
        /// False after a failed load or for a read-only file, so nothing overwrites the user's file.
        /// </summary>
        public bool CanSave { get { return _canSave; } }

        public static Config Load()
        {
            return Load(new ConfigFileOps(AppPaths.Folder), AppPaths.ConfigFile, AppPaths.BackupFile);
        }

        /// <summary>
        /// Never returns null. A missing file gives the defaults; a damaged file is replaced in
        /// memory by its backup; when both are damaged the defaults are used and saving is off.
        /// </summary>
        public static Config Load(IConfigFileOps ops, string primary, string backup)
        {
            if (ops == null) throw new ArgumentNullException("ops");
            Config config = null;
            ConfigLoadState state;
            string message = null;
            bool canSave = true;
            FileAttributes? attributes = null;
            string primaryError = null;
            try { attributes = ops.GetAttributes(primary); }
            catch (Exception ex) { primaryError = ex.Message; }
            // A file whose attributes cannot be read counts as present and damaged.
            bool present = attributes != null || primaryError != null;
            if (attributes != null)
            {
                config = TryRead(ops, primary, out primaryError);
            }

            if (config != null)
            {
                state = ConfigLoadState.Loaded;
                if ((attributes.Value & FileAttributes.ReadOnly) != 0)
                {
                    canSave = false;
                    message = "Settings file is read-only; changes will not be saved: " + primary;
                }
            }
            else
            {
                string backupError = null;
                try
                {
                    if (ops.GetAttributes(backup) != null) config = TryRead(ops, backup, out backupError);
                }
                catch (Exception ex)
                {
                    backupError = ex.Message;
                }

                if (config != null)
                {
                    // The next save writes the recovered settings as the file, and the damaged
                    // file becomes the backup.
                    state = ConfigLoadState.RecoveryAvailable;
                    message = !present
                        ? "Settings file was missing; settings restored from the backup"
                        : "Settings file was damaged (" + primaryError + "); settings restored from the backup";
                }
                else if (!present)
                {
                    config = new Config();
                    state = ConfigLoadState.Missing;
                }
                else
                {
                    config = new Config();
                    state = ConfigLoadState.Failed;
                    canSave = false;
                    message = "Settings file is damaged (" + primaryError + ") and no usable backup was found ("
                        + (backupError ?? "missing") + "); using defaults, nothing will be saved until "
                        + primary + " is fixed or removed";
                }
            }

            config._ops = ops;
            config._primary = primary;
            config._backup = backup;
            config._canSave = canSave;
            config.LoadState = state;
            config.LoadMessage = message;
            return config;
        }

        private static Config TryRead(IConfigFileOps ops, string path, out string error)
        {
            error = null;
            try
            {
                string text;
                using (Stream stream = ops.OpenRead(path))
                using (StreamReader reader = new StreamReader(stream, new UTF8Encoding(false, true), true))
                {
                    text = reader.ReadToEnd();
                }

                return Deserialize(text);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Writes a temporary file, flushes it to disk, then replaces the file and keeps the old
        /// one as the backup. Throws on any failure and leaves the file as it was.
        /// </summary>
        public void Save()
        {
            if (!_canSave) throw new InvalidOperationException("configuration is read-only");
            IConfigFileOps ops = _ops;
            string primary = _primary;
            string backup = _backup;

            byte[] bytes = new UTF8Encoding(false).GetBytes(Serialize());
            ops.CreateDirectory(ops.RootDirectory);
            FileAttributes? attributes = ops.GetAttributes(primary);
            if (attributes != null && (attributes.Value & FileAttributes.ReadOnly) != 0)
                throw new IOException("settings file is read-only");

            string temporary = primary + ".tmp";
            // A temporary file left by an interrupted save would make CreateNew fail forever.
            if (ops.GetAttributes(temporary) != null) ops.Delete(temporary);
            try
            {
                using (Stream stream = ops.CreateNew(temporary))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    ops.Flush(stream);
                }

                if (attributes != null) ops.Replace(temporary, primary, backup);
                else ops.Move(temporary, primary);
            }
            catch
            {
                try { ops.Delete(temporary); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Copies the settings (the engine's snapshot; it is never saved).
        /// </summary>
        public Config Clone()
        {
            Config copy = new Config();
            copy.DevicePath = DevicePath;
            copy.DeviceName = DeviceName;
            copy.DeviceVidPid = DeviceVidPid;
            copy.HoldMs = HoldMs;
            copy.DoubleTapMs = DoubleTapMs;
            copy.Enabled = Enabled;
            copy.StartWithWindows = StartWithWindows;
            foreach (KeyMapping m in Mappings) copy.Mappings.Add(m != null ? m.Clone() : null);
            return copy;
        }

        /// <summary>
        /// Throws ConfigException for anything the engine cannot run: a timing of 0 or less, a key
        /// outside scan codes 1-127, the same key twice, an unknown action type or an over-long
        /// value. A missing action counts as "none".
        /// </summary>
        public void Validate()
        {
            if (HoldMs <= 0 || DoubleTapMs <= 0) throw new ConfigException("config-invalid-timing");
            HashSet<int> ids = new HashSet<int>();
            foreach (KeyMapping m in Mappings)
            {
                if (m == null) throw new ConfigException("config-missing-key");
                if (m.ScanCode < 1 || m.ScanCode > 0x7F) throw new ConfigException("config-invalid-key");
                if (!ids.Add(m.KeyId)) throw new ConfigException("config-duplicate-key");
                ValidateAction(m.Tap);
                ValidateAction(m.Hold);
                ValidateAction(m.DoubleTap);
            }
        }

        private static void ValidateAction(ActionDef action)
        {
            if (action == null) return;
            if (!ActionDef.IsKnownType(action.Type)) throw new ConfigException("config-unknown-action-type");
            int limit = action.Type == "openapp" || action.Type == "openurl" ? ActionRunner.MaxLaunchLength : ActionRunner.MaxTextLength;
            if (action.Value != null && action.Value.Length > limit)
                throw new ConfigException("config-value-too-long");
        }

        /// <summary>
        /// The file text, with a fixed key order, so loading and saving again gives the same text.
        /// Null strings are written as "".
        /// </summary>
        public string Serialize()
        {
            Validate();
            OrderedDictionary root = new OrderedDictionary();
            root.Add("DevicePath", DevicePath ?? "");
            root.Add("DeviceName", DeviceName ?? "");
            root.Add("DeviceVidPid", DeviceVidPid ?? "");
            root.Add("HoldMs", HoldMs);
            root.Add("DoubleTapMs", DoubleTapMs);
            root.Add("Enabled", Enabled);
            root.Add("StartWithWindows", StartWithWindows);
            List<object> mappings = new List<object>();
            foreach (KeyMapping m in Mappings)
            {
                OrderedDictionary mapping = new OrderedDictionary();
                mapping.Add("ScanCode", m.ScanCode);
                mapping.Add("Vk", m.Vk);
                mapping.Add("Extended", m.Extended);
                mapping.Add("KeyName", m.KeyName ?? "");
                mapping.Add("Tap", WriteAction(m.Tap));
                mapping.Add("Hold", WriteAction(m.Hold));
                mapping.Add("DoubleTap", WriteAction(m.DoubleTap));
                mappings.Add(mapping);
            }

            root.Add("Mappings", mappings);
            try
            {
                return Json.Serialize(root);
            }
            catch (Json.JsonException ex)
            {
                throw new ConfigException("config-" + ex.Message);
            }
        }

        private static OrderedDictionary WriteAction(ActionDef action)
        {
            OrderedDictionary d = new OrderedDictionary();
            d.Add("Type", action != null ? action.Type : "none");
            d.Add("Value", action != null ? action.Value ?? "" : "");
            return d;
        }

        /// <summary>
        /// Reads the file text. Missing keys take their defaults; anything malformed, of the wrong
        /// type or refused by Validate throws ConfigException.
        /// </summary>
        public static Config Deserialize(string json)
        {
            Config c = new Config();
            try
            {
                object root = Json.Parse(json);
                Json.GetDict(root);
                c.DevicePath = ReadString(root, "DevicePath");
                c.DeviceName = ReadString(root, "DeviceName");
                c.DeviceVidPid = ReadString(root, "DeviceVidPid");
                c.HoldMs = Json.GetInt(root, "HoldMs", DefaultHoldMs);
                c.DoubleTapMs = Json.GetInt(root, "DoubleTapMs", DefaultDoubleTapMs);
                c.Enabled = Json.GetBool(root, "Enabled", c.Enabled);
                c.StartWithWindows = Json.GetBool(root, "StartWithWindows", c.StartWithWindows);
                object list;
                if (Json.GetDict(root).TryGetValue("Mappings", out list) && list != null)
                {
                    foreach (object item in Json.GetList(list))
                    {
                        KeyMapping m = new KeyMapping();
                        m.ScanCode = Json.GetInt(item, "ScanCode", 0);
                        m.Vk = Json.GetInt(item, "Vk", 0);
                        m.Extended = Json.GetBool(item, "Extended", false);
                        m.KeyName = ReadString(item, "KeyName");
                        m.Tap = ReadAction(item, "Tap");
                        m.Hold = ReadAction(item, "Hold");
                        m.DoubleTap = ReadAction(item, "DoubleTap");
                        c.Mappings.Add(m);
                    }
                }
            }
            catch (Json.JsonException ex)
            {
                throw new ConfigException("config-" + ex.Message);
            }

            c.Validate();
            return c;
        }

        // A missing key or null gives "".
        private static string ReadString(object o, string key)
        {
            object value;
            if (!Json.GetDict(o).TryGetValue(key, out value) || value == null) return "";
            return Json.GetString(o, key, "");
        }

        // A missing action or null gives "none".
        private static ActionDef ReadAction(object o, string key)
        {
            object value;
            if (!Json.GetDict(o).TryGetValue(key, out value) || value == null) return new ActionDef();
            return new ActionDef(ReadString(value, "Type"), ReadString(value, "Value"));
        }
    }

    /// <summary>
    /// The file operations of Config on the real file system.
    /// </summary>
    internal sealed class ConfigFileOps : IConfigFileOps
    {
        private readonly string _root;

        public ConfigFileOps(string rootDirectory)
        {
            if (string.IsNullOrEmpty(rootDirectory)) throw new ArgumentException("rootDirectory");
            _root = Path.GetFullPath(rootDirectory);
        }

        public string RootDirectory { get { return _root; } }

        public FileAttributes? GetAttributes(string path)
        {
            if (!File.Exists(path)) return null;
            return File.GetAttributes(path);
        }

        public Stream OpenRead(string path)
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        public Stream CreateNew(string path)
        {
            return new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        }

        /// <summary>
        /// Flushes through the operating system's cache to the disk.
        /// </summary>
        public void Flush(Stream stream)
        {
            FileStream file = stream as FileStream;
            if (file != null) file.Flush(true);
            else stream.Flush();
        }

        public void Replace(string temporary, string primary, string backup)
        {
            File.Replace(temporary, primary, backup, true);
        }

        public void Move(string temporary, string primary)
        {
            File.Move(temporary, primary);
        }

        public void Delete(string temporary)
        {
            File.Delete(temporary);
        }

        public void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }
    }
}
