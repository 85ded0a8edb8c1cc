using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace FenmeLia
{
    /// <summary>
    /// Settings (config.json) and saved clients (clients.json) in ApplicationData\FenmeLia. Every
    /// member takes one lock, since cloud sync uses the store from a worker thread.
    /// </summary>
    public sealed class ClientStore
    {
        private readonly object _lock = new object();
        private readonly string _folder;
        private readonly string _configPath;
        private readonly string _clientsPath;

        public ClientStore()
        {
            _folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenmeLia");
            _configPath = Path.Combine(_folder, "config.json");
            _clientsPath = Path.Combine(_folder, "clients.json");
            // Errors are ignored here; each save calls CreateDirectory again.
            try { Directory.CreateDirectory(_folder); } catch { }

            AppConfig config = null;
            try
            {
                if (File.Exists(_configPath))
                {
                    // A missing, unreadable or invalid config.json falls back to CreateDefault
                    // below.
                    config = new JavaScriptSerializer().Deserialize<AppConfig>(File.ReadAllText(_configPath, Encoding.UTF8));
                }
            }
            catch { config = null; }
            bool saveConfig = config == null;
            if (config == null)
            {
                config = AppConfig.CreateDefault();
            }
            // Defaulted or repaired settings are written back at the end of the constructor.
            if (NormalizeConfig(config)) saveConfig = true;
            Config = config;

            List<SavedClient> clients = null;
            try
            {
                if (File.Exists(_clientsPath))
                {
                    clients = new JavaScriptSerializer().Deserialize<List<SavedClient>>(File.ReadAllText(_clientsPath, Encoding.UTF8));
                }
            }
            catch { clients = null; }
            // A missing or unreadable clients.json leaves an empty list, which is then written
            // out.
            bool saveClients = clients == null;
            Clients = new List<SavedClient>();
            if (clients != null)
            {
                foreach (SavedClient c in clients)
                {
                    // Null entries are dropped, and every string field of the remaining entries is
                    // made non-null.
                    if (c == null) continue;
                    NormalizeClient(c);
                    Clients.Add(c);
                }
            }

            if (saveConfig) SaveConfig();
            if (saveClients) SaveClients();
        }

        public AppConfig Config { get; private set; }

        /// <summary>The live list; read it directly only for Count, use GetSnapshot otherwise.</summary>
        public List<SavedClient> Clients { get; private set; }

        public void SaveConfig()
        {
            lock (_lock)
            {
                try
                {
                    Directory.CreateDirectory(_folder);
                    File.WriteAllText(_configPath, new JavaScriptSerializer().Serialize(Config), Encoding.UTF8);
                }
                catch { }
            }
        }

        public SavedClient FindByTarget(string target)
        {
            lock (_lock)
            {
                int index = FindIndexByTarget(target);
                return index >= 0 ? Clients[index] : null;
            }
        }

        public void AddOrUpdateClient(SavedClient c)
        {
            if (c == null) return;
            lock (_lock)
            {
                NormalizeClient(c);
                // An entry already in the list was edited in place, so only the save is needed.
                // Otherwise an entry with the same normalized target is replaced in its position,
                // or c is appended.
                if (!Clients.Contains(c))
                {
                    int index = FindIndexByTarget(c.AddressOrId);
                    if (index >= 0)
                    {
                        Clients[index] = c;
                    }
                    else
                    {
                        Clients.Add(c);
                    }
                }
                SaveClients();
            }
        }

        public void RemoveClient(SavedClient c)
        {
            if (c == null) return;
            lock (_lock)
            {
                // When c is not in the list, the first entry with the same normalized target is
                // removed. With no match, nothing is saved.
                if (!Clients.Remove(c))
                {
                    int index = FindIndexByTarget(c.AddressOrId);
                    if (index < 0) return;
                    Clients.RemoveAt(index);
                }
                SaveClients();
            }
        }

        public void MarkConnected(string target)
        {
            lock (_lock)
            {
                int index = FindIndexByTarget(target);
                if (index < 0) return;
                // Stored as display text in local time.
                Clients[index].LastConnected = DateTime.Now.ToString("dd/MM/yyyy HH:mm");
                SaveClients();
            }
        }

        /// <summary>A copy of the list; the filter matches name, target or group, ignoring case.</summary>
        public List<SavedClient> GetSnapshot(string filter)
        {
            // An empty or blank filter returns every client.
            string f = (filter ?? "").Trim();
            lock (_lock)
            {
                List<SavedClient> result = new List<SavedClient>();
                foreach (SavedClient c in Clients)
                {
                    if (f.Length == 0
                        || Contains(c.Name, f)
                        || Contains(c.AddressOrId, f)
                        || Contains(c.Group, f))
                    {
                        // The copy holds the store's own SavedClient objects, so changing one
                        // changes the stored entry.
                        result.Add(c);
                    }
                }
                return result;
            }
        }

        public string ExportClientsJson()
        {
            lock (_lock)
            {
                return new JavaScriptSerializer().Serialize(Clients);
            }
        }

        /// <summary>
        /// Merges a JSON array of clients. New targets are added; existing ones are replaced only
        /// when overwriteExisting is set and a field differs. Returns how many entries changed.
        /// </summary>
        public int ImportMergeClientsJson(string json, bool overwriteExisting)
        {
            // Blank text, invalid JSON or a JSON null change nothing and return 0.
            if (string.IsNullOrWhiteSpace(json)) return 0;
            List<SavedClient> incoming;
            try
            {
                incoming = new JavaScriptSerializer().Deserialize<List<SavedClient>>(json);
            }
            catch
            {
                return 0;
            }
            if (incoming == null) return 0;

            lock (_lock)
            {
                int changed = 0;
                foreach (SavedClient c in incoming)
                {
                    if (c == null) continue;
                    NormalizeClient(c);
                    // Entries whose target is empty once separators are stripped are skipped.
                    if (NormalizeTarget(c.AddressOrId).Length == 0) continue;
                    // For duplicate targets inside one import, the first is added and later ones
                    // are treated as existing.
                    int index = FindIndexByTarget(c.AddressOrId);
                    if (index < 0)
                    {
                        Clients.Add(c);
                        changed++;
                    }
                    else if (overwriteExisting)
                    {
                        SavedClient existing = Clients[index];
                        // This is a plain string comparison, so a target that differs only in case
                        // or separators still counts as a change.
                        if (existing.Name != c.Name || existing.AddressOrId != c.AddressOrId || existing.Password != c.Password
                            || existing.Group != c.Group || existing.LastConnected != c.LastConnected)
                        {
                            // Fields are copied so references held by open dialogs stay valid.
                            existing.Name = c.Name;
                            existing.AddressOrId = c.AddressOrId;
                            existing.Password = c.Password;
                            existing.Group = c.Group;
                            existing.LastConnected = c.LastConnected;
                            changed++;
                        }
                    }
                }
                if (changed > 0) SaveClients();
                return changed;
            }
        }

        /// <summary>
        /// Callers may already hold _lock. Monitor locks are re-entrant, so taking it again does
        /// not block.
        /// </summary>
        private void SaveClients()
        {
            lock (_lock)
            {
                try
                {
                    Directory.CreateDirectory(_folder);
                    File.WriteAllText(_clientsPath, new JavaScriptSerializer().Serialize(Clients), Encoding.UTF8);
                }
                catch { }
            }
        }

        /// <summary>
        /// Callers hold _lock. The first entry whose target matches wins, ignoring case and the
        /// separators that Protocol.StripSeparators removes. An empty target never matches.
        /// </summary>
        private int FindIndexByTarget(string target)
        {
            string t = NormalizeTarget(target);
            if (t.Length == 0) return -1;
            for (int i = 0; i < Clients.Count; i++)
            {
                if (string.Equals(NormalizeTarget(Clients[i].AddressOrId), t, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        private static string NormalizeTarget(string target)
        {
            // Trimmed before and after stripping, so outer spaces never affect a match.
            return Protocol.StripSeparators((target ?? "").Trim()).Trim();
        }

        private static bool Contains(string text, string part)
        {
            return (text ?? "").IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void NormalizeClient(SavedClient c)
        {
            if (c.Name == null) c.Name = "";
            if (c.AddressOrId == null) c.AddressOrId = "";
            if (c.Password == null) c.Password = "";
            if (c.Group == null) c.Group = "";
            if (c.LastConnected == null) c.LastConnected = "";
        }

        /// <summary>Fills missing values of a loaded config; true when something changed.</summary>
        private static bool NormalizeConfig(AppConfig config)
        {
            bool changed = false;
            // Only these three repairs mark the config for saving; the null fills below do not.
            if (string.IsNullOrEmpty(config.AccessPassword)) { config.AccessPassword = AppConfig.GenerateRandomPassword(6); changed = true; }
            if (string.IsNullOrEmpty(config.SharedFolder)) { config.SharedFolder = AppConfig.GetDefaultSharedFolder(); changed = true; }
            // Ports outside 1..65535 go back to the default.
            if (config.PreferredTcpPort <= 0 || config.PreferredTcpPort > 65535) { config.PreferredTcpPort = Protocol.DefaultTcpPort; changed = true; }
            if (config.UnattendedPassword == null) config.UnattendedPassword = "";
            if (config.TechnicianName == null) config.TechnicianName = "";
            if (config.RelayServerAddress == null) config.RelayServerAddress = "";
            if (config.CloudAccountUser == null) config.CloudAccountUser = "";
            if (config.CloudAccountKey == null) config.CloudAccountKey = "";
            if (config.CloudLastSync == null) config.CloudLastSync = "";
            return changed;
        }
    }
}
