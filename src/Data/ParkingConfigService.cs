/*
 * Locates, reads and writes a per-company JSON settings file. GetConfigFilePath turns a database
 * path or connection string into a directory through ResolveCompanyDirectory and appends the fixed
 * file name. Load and Save both go through that method, so the file sits beside the company
 * database, or in the host's base directory when no usable directory is found. Load returns a new
 * default config when the file is absent and throws on content without a Version of at least 1.
 * Save raises Version to 1 when it is lower, so a saved file passes Load's check.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace ParkingPlugin.Data
{
    public static class ParkingConfigService
    {
        public const string ConfigFileName = "parking_config.json";

        public static string GetConfigFilePath(string companyDbPath)
        {
            string directory = ResolveCompanyDirectory(companyDbPath);
            return Path.Combine(directory, ConfigFileName);
        }

        /// <summary>
        /// Accepts a bare file path, a directory, a "Data Source=" connection string or a file:
        /// URI. Example: Data Source="C:\Co\A.db";Pooling=true yields C:\Co\A.db, and because that
        /// is not an existing directory, its parent C:\Co is returned.
        /// </summary>
        public static string ResolveCompanyDirectory(string companyDbPath)
        {
            if (!string.IsNullOrWhiteSpace(companyDbPath))
            {
                string candidate = companyDbPath.Trim();

                // Legacy / custom connection strings: "Data Source=C:\Path\Company.db;..."
                int dsIdx = candidate.IndexOf("Data Source=", StringComparison.OrdinalIgnoreCase);
                if (dsIdx >= 0)
                {
                    candidate = candidate.Substring(dsIdx + "Data Source=".Length);
                    int semi = candidate.IndexOf(';');
                    if (semi >= 0) candidate = candidate.Substring(0, semi);
                    candidate = candidate.Trim().Trim('"', '\'');
                }
                else if (candidate.Contains(";"))
                {
                    // Without a Data Source key, the segment before the first semicolon is taken
                    // as the path.
                    candidate = candidate.Split(';')[0].Trim().Trim('"', '\'');
                }

                if (candidate.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                {
                    candidate = candidate.Substring("file:".Length).TrimStart('/');
                    if (candidate.Length >= 2 && candidate[1] == ':')
                    {
                        // file:C:/... already full
                    }
                    else if (!candidate.StartsWith(@"\\", StringComparison.Ordinal))
                    {
                        candidate = @"\\" + candidate;
                    }
                }

                candidate = candidate.Replace('/', Path.DirectorySeparatorChar);

                // Path APIs can throw on malformed input; any exception falls back to the base
                // directory below.
                try
                {
                    if (Directory.Exists(candidate))
                        return Path.GetFullPath(candidate);

                    // A path that is not an existing directory is treated as a file, so its parent
                    // is used even when the file itself does not exist.
                    string dir = Path.GetDirectoryName(candidate);
                    if (!string.IsNullOrWhiteSpace(dir))
                        return Path.GetFullPath(dir);
                }
                catch
                {
                    // fall through to host base directory
                }
            }

            return AppDomain.CurrentDomain.BaseDirectory;
        }

        public static ParkingPluginConfig Load(string companyDbPath)
        {
            string path = GetConfigFilePath(companyDbPath);
            if (!File.Exists(path))
                return new ParkingPluginConfig();

            string json = File.ReadAllText(path);
            var config = JsonConvert.DeserializeObject<ParkingPluginConfig>(json);
            // A literal JSON null or any Version below 1 is rejected rather than replaced with
            // defaults.
            if (config == null || config.Version < 1)
                throw new InvalidDataException("Invalid parking_config.json: missing or invalid schema version.");
            return config;
        }

        public static void Save(string companyDbPath, ParkingPluginConfig config)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));
            if (config.Version < 1) config.Version = 1;

            string path = GetConfigFilePath(companyDbPath);
            string dir = Path.GetDirectoryName(path);
            // Creating the folder first lets a save succeed for a company whose directory does not
            // yet exist.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            string json = JsonConvert.SerializeObject(config, Formatting.Indented);
            File.WriteAllText(path, json);
        }
    }
}
