/*
 * Holds the database and cloud-sync settings, turns them into a PostgreSQL or SQL Server
 * connection string, and persists them as JSON in the user's local application data folder. Load
 * reads the file and restores Password from PasswordEncrypted, trying Windows data protection,
 * then plain Base64, then the raw text; Save reverses this before writing. The connection builders
 * clean up the server name, fall back to defaults for empty fields, and choose an engine from
 * Engine. Static helpers probe a TCP port, list local SQL Server instances from the registry, and
 * test a sync endpoint over HTTP.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using Npgsql;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;

namespace KsaRestaurantPos.Wpf.Services.Database
{
    public class DbConfig
    {
        /// <summary>
        /// The builders compare this case-insensitively against "SqlServer". Any other value,
        /// including an unknown one, is treated as PostgreSQL.
        /// </summary>
        public string Engine { get; set; } = "PostgreSql";
        public string Server { get; set; } = "127.0.0.1";
        public int Port { get; set; } = 5432;
        public string Database { get; set; } = "FenroDexKsaPos";
        public string UserId { get; set; } = "postgres";
        
        /// <summary>
        /// Kept out of the JSON so the plain password is never written under its own property. It
        /// is stored through PasswordEncrypted and read back through RawPassword.
        /// </summary>
        [JsonIgnore]
        public string Password { get; set; } = "postgres";
        
        public bool IntegratedSecurity { get; set; } = false;
        public string? PasswordEncrypted { get; set; }
        public bool Encrypt { get; set; }
        /// <summary>
        /// The getter always returns null, so Save writes a null "Password" key. On read, a
        /// non-empty "Password" value fills Password, and Load then overwrites it whenever
        /// PasswordEncrypted is present.
        /// </summary>
        [JsonPropertyName("Password")] public string? RawPassword
        {
            get => null;
            set { if (!string.IsNullOrEmpty(value)) Password = value; }
        }
        public bool TrustServerCertificate { get; set; } = true;
        /// <summary>
        /// Given in seconds. Zero or less makes the builders use their own fallbacks: 3 or 6 for
        /// PostgreSQL, and 5 for SQL Server.
        /// </summary>
        public int ConnectTimeout { get; set; } = 5;

        [JsonIgnore]
        public bool IsRemoteServer
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Server)) return false;
                var s = Server.Trim();
                // Only these exact loopback and local-instance spellings count as local, compared
                // after trimming and ignoring case. An empty server also counts as local. Any
                // other name or address, such as a LAN IP, is remote.
                return !s.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase) &&
                       !s.Equals("localhost", StringComparison.OrdinalIgnoreCase) &&
                       !s.Equals("::1", StringComparison.OrdinalIgnoreCase) &&
                       !s.Equals(".", StringComparison.OrdinalIgnoreCase) &&
                       !s.Equals(".\\SQLEXPRESS", StringComparison.OrdinalIgnoreCase);
            }
        }

        // --- CLOUD SYNC SETTINGS ---
        public bool AwsSyncEnabled { get; set; } = false;
        public string AwsLambdaUrl { get; set; } = "";
        public string AwsApiKey { get; set; } = "";
        public string BranchId { get; set; } = "b_main";
        public int SyncIntervalSeconds { get; set; } = 20;

        public static string NormalizeAwsUrl(string? rawUrl)
        {
            var u = (rawUrl ?? "").Trim();
            if (string.IsNullOrEmpty(u)) return "";
            if (!u.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !u.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) u = "https://" + u;
            return u.TrimEnd('/');
        }

        /// <summary>
        /// Runs two probes in turn and reports the first success as success. Network errors and the
        /// 10-second timeout become a failure message instead of an exception.
        /// </summary>
        public static async Task<(bool success, string message)> TestAwsLambdaAsync(string? rawUrl, string? apiKey = null)
        {
            var baseUrl = NormalizeAwsUrl(rawUrl);
            if (string.IsNullOrEmpty(baseUrl)) return (false, "Please enter your AWS Lambda URL or Cloud API Endpoint (e.g. https://dorvilia.fenrodex.com).");
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                if (!string.IsNullOrWhiteSpace(apiKey)) http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey.Trim());
                // Appends "/api/db" unless the normalised URL already ends with it.
                var url = baseUrl.EndsWith("/api/db", StringComparison.OrdinalIgnoreCase) ? baseUrl : baseUrl + "/api/db";
                using var content = new StringContent("{\"op\":\"collections\"}", Encoding.UTF8, "application/json");
                var resp = await http.PostAsync(url, content);
                if (resp.IsSuccessStatusCode) return (true, $"AWS Lambda + DynamoDB endpoint ({baseUrl}) connected and verified.");
                // Falls back to a plain GET on "/api/hello" built from the base URL. Success here
                // only shows that the service answers.
                var healthUrl = baseUrl + "/api/hello";
                var healthResp = await http.GetAsync(healthUrl);
                if (healthResp.IsSuccessStatusCode) return (true, $"Cloud API endpoint ({baseUrl}) reachable and active.");
                return (false, $"AWS endpoint responded with HTTP {(int)resp.StatusCode} ({resp.ReasonPhrase}).");
            }
            catch (Exception ex) { return (false, $"Cannot reach AWS Lambda / Cloud endpoint ({baseUrl}): {ex.Message}"); }
        }

        /// <summary>
        /// Per-user path under LocalApplicationData. Reading it creates the folder if missing, so
        /// Save can write without further checks.
        /// </summary>
        public static string ConfigFilePath
        {
            get
            {
                string baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenroDexRestaurant");
                if (!Directory.Exists(baseDir)) Directory.CreateDirectory(baseDir);
                return Path.Combine(baseDir, "dbconfig.json");
            }
        }

        /// <summary>
        /// When Server is empty, PostgreSQL gets the IPv4 loopback address and SQL Server gets the
        /// first entry of DetectLocalInstances.
        /// </summary>
        public string GetEffectiveServer()
        {
            if (!string.IsNullOrWhiteSpace(Server)) return Server.Trim();
            if (Engine.Equals("PostgreSql", StringComparison.OrdinalIgnoreCase)) return "127.0.0.1";
            var instances = DetectLocalInstances();
            if (instances.Count > 0) return instances[0];
            return ".\\SQLEXPRESS";
        }

        public string BuildPostgresConnectionString(string? overrideDb = null)
        {
            // Server may still hold SQL Server style names (".", ".\SQLEXPRESS", "localhost");
            // map them back to "127.0.0.1" for Npgsql.
            string host = string.IsNullOrWhiteSpace(Server) ? "127.0.0.1" : Server.Trim();
            if (host.StartsWith(".")) host = "127.0.0.1";
            if (host.Contains("\\")) host = host.Split('\\')[0];
            if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)) host = "127.0.0.1";

            var builder = new NpgsqlConnectionStringBuilder
            {
                Host = host,
                Port = Port > 0 ? Port : 5432,
                Database = overrideDb ?? (string.IsNullOrWhiteSpace(Database) ? "FenroDexKsaPos" : Database.Trim()),
                Username = string.IsNullOrWhiteSpace(UserId) ? "postgres" : UserId.Trim(),
                Password = Password ?? "",
                // Fast-fail timeouts — PostgreSQL default is 15 s, far too long for a local POS
                Timeout = ConnectTimeout > 0 ? ConnectTimeout : (IsRemoteServer ? 6 : 3),
                CommandTimeout = 15,
                Pooling = true,
                MinPoolSize = 1,
                MaxPoolSize = 50
            };
            return builder.ConnectionString;
        }

        /// <summary>
        /// Uses the same settings but points at PostgreSQL's built-in "postgres" database instead
        /// of the configured one.
        /// </summary>
        public string BuildPostgresMasterConnectionString()
        {
            return BuildPostgresConnectionString("postgres");
        }

        public string BuildSqlServerConnectionString(string? overrideDb = null)
        {
            // Unlike the PostgreSQL builder, this passes the server name through as given, so
            // instance names like ".\SQLEXPRESS" stay intact.
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = GetEffectiveServer(),
                InitialCatalog = overrideDb ?? (string.IsNullOrWhiteSpace(Database) ? "FenroDexKsaPos" : Database.Trim()),
                TrustServerCertificate = TrustServerCertificate,
                Encrypt = Encrypt,
                ConnectTimeout = ConnectTimeout > 0 ? ConnectTimeout : 5,
                Pooling = true,
                MinPoolSize = 1,
                MaxPoolSize = 50
            };

            // With integrated security, the current Windows account logs in and UserId and
            // Password are left out of the string.
            if (IntegratedSecurity)
            {
                builder.IntegratedSecurity = true;
            }
            else
            {
                builder.IntegratedSecurity = false;
                builder.UserID = UserId ?? "";
                builder.Password = Password ?? "";
            }
            return builder.ConnectionString;
        }

        public string BuildConnectionString(string? overrideDb = null)
        {
            if (Engine.Equals("SqlServer", StringComparison.OrdinalIgnoreCase))
                return BuildSqlServerConnectionString(overrideDb);
            return BuildPostgresConnectionString(overrideDb);
        }

        /// <summary>
        /// Targets the engine's system database: "master" for SQL Server, "postgres" otherwise.
        /// </summary>
        public string BuildMasterConnectionString()
        {
            if (Engine.Equals("SqlServer", StringComparison.OrdinalIgnoreCase))
                return BuildSqlServerConnectionString("master");
            return BuildPostgresMasterConnectionString();
        }

        public void Save()
        {
            try
            {
                // Stores the resolved server so the saved file never holds an empty Server.
                if (string.IsNullOrWhiteSpace(Server)) Server = GetEffectiveServer();
                // An empty Password leaves PasswordEncrypted as it was.
                if (!string.IsNullOrEmpty(Password))
                {
                    try
                    {
                        // CurrentUser scope ties the ciphertext to this Windows account. Load
                        // under another account cannot unprotect it and drops to the fallbacks.
                        var enc = System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(Password), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                        PasswordEncrypted = Convert.ToBase64String(enc);
                    }
                    catch
                    {
                        // If protection throws, the password is stored as Base64 of its UTF-8
                        // bytes, which Load's second fallback reads back.
                        PasswordEncrypted = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(Password));
                    }
                }
                string json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
                // Any exception from here or above is swallowed, so the caller gets no sign that
                // saving failed.
                File.WriteAllText(ConfigFilePath, json);
            }
            catch (Exception) { }
        }

        public static bool ConfigExists()
        {
            return File.Exists(ConfigFilePath);
        }

        public static DbConfig Load()
        {
            try
            {
                if (File.Exists(ConfigFilePath))
                {
                    string json = File.ReadAllText(ConfigFilePath);
                    var cfg = JsonSerializer.Deserialize<DbConfig>(json);
                    if (cfg != null)
                    {
                        // Tries protected data first, then plain Base64, then the stored text as
                        // is. The first one that succeeds sets Password.
                        if (!string.IsNullOrEmpty(cfg.PasswordEncrypted))
                        {
                            try
                            {
                                var dec = System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(cfg.PasswordEncrypted), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                                cfg.Password = System.Text.Encoding.UTF8.GetString(dec);
                            }
                            catch
                            {
                                // fallback if plain base64
                                try
                                {
                                    cfg.Password = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(cfg.PasswordEncrypted));
                                }
                                catch
                                {
                                    cfg.Password = cfg.PasswordEncrypted; // fallback raw
                                }
                            }
                        }
                        return cfg;
                    }
                }
            }
            catch (Exception) { }
            // Reached when the file is missing, unreadable, not valid JSON or deserialises to
            // null. The caller then gets only the built-in defaults.
            return new DbConfig();
        }

        /// <summary>
        /// Works for any host and port despite its name. Returns true only if a TCP connect
        /// completes within timeoutMs; a timeout or a refused connection gives false.
        /// </summary>
        public static bool IsPostgresPortOpen(string host = "127.0.0.1", int port = 5432, int timeoutMs = 1000)
        {
            try
            {
                using var client = new TcpClient();
                var result = client.BeginConnect(host, port, null, null);
                if (!result.AsyncWaitHandle.WaitOne(timeoutMs)) return false;
                client.EndConnect(result);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Always returns the four fixed names first, then one ".\NAME" entry for each named
        /// instance found under the registry key; a default instance moves "." to the front.
        /// Without the key, or without access to it, only the four names are returned.
        /// </summary>
        public static List<string> DetectLocalInstances()
        {
            var list = new List<string> { ".\\SQLEXPRESS", ".", "(local)", "localhost" };
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL");
                if (k != null)
                {
                    foreach (var name in k.GetValueNames())
                    {
                        if (string.Equals(name, "MSSQLSERVER", StringComparison.OrdinalIgnoreCase))
                        {
                            list.Remove(".");
                            list.Insert(0, ".");
                        }
                        else
                        {
                            var inst = ".\\" + name;
                            if (!list.Contains(inst)) list.Add(inst);
                        }
                    }
                }
            }
            catch { }
            return list;
        }
    }
}
