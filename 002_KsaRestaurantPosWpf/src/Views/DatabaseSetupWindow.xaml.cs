/*
 * Lets the user pick where this point-of-sale terminal keeps its PostgreSQL data: a database on
 * this computer, a remote server on the network, or a local database paired with AWS Lambda
 * two-way sync. The constructor takes or loads a DbConfig, probes the local port and pre-fills the
 * forms. Each action builds a fresh DbConfig from one tab's inputs and runs the blocking database
 * work on a thread-pool task. Only after that work succeeds does it replace _config, save it and
 * close with DialogResult true. Afterwards the caller reads Config, ResetLocalRequested and
 * DidSyncDuringDialog to learn what was chosen and whether data was already synced or restored.
 */
using System;
using System.Windows;
using System.Windows.Media;
using KsaRestaurantPos.Wpf.Services.Database;

namespace KsaRestaurantPos.Wpf.Views
{
    public partial class DatabaseSetupWindow : Window
    {
        /// <summary>
        /// Set to true only by the AWS save path when a forced local reset was requested. Every
        /// local-mode action sets it back to false. The network save leaves it as it was.
        /// </summary>
        public bool ResetLocalRequested { get; private set; } = false;

        /// <summary>
        /// Holds the configuration the dialog opened with until an action succeeds. New local and
        /// network configs copy its AWS URL and API key so switching modes does not lose them. The
        /// successful action then replaces it and saves it.
        /// </summary>
        private DbConfig _config;
        /// <summary>
        /// Optional. When it is null, the restore, clean reset, cache clearing and cloud sync steps
        /// are skipped, and the PIN reset only reports that the service is not ready.
        /// </summary>
        private readonly DatabaseService? _dbService;
        /// <summary>
        /// Written only by CheckLocalPostgres. BtnMainLocalAction_Click reads it to decide whether
        /// to run the installer before initializing the database.
        /// </summary>
        private bool _isLocalPostgresRunning = false;

        /// <summary>
        /// Set to true after a local setup, a backup restore, a clean reset or an AWS sync attempt,
        /// even a failed one. Set to false after a network save.
        /// </summary>
        public bool DidSyncDuringDialog { get; private set; } = false;

        /// <summary>
        /// InitializeComponent must run first, because CheckLocalPostgres and LoadNetworkForm read
        /// and write named controls. With no config argument, the saved configuration is loaded
        /// instead.
        /// </summary>
        public DatabaseSetupWindow(DbConfig? currentConfig = null, DatabaseService? dbService = null)
        {
            InitializeComponent();
            _config = currentConfig ?? DbConfig.Load();
            _dbService = dbService;

            // 1. Detect local PostgreSQL
            CheckLocalPostgres();

            // 2. Pre-fill network form
            LoadNetworkForm();
        }

        /// <summary>
        /// After a successful action this is the config that was just saved. After Cancel it is the
        /// config that was passed in or loaded, unless a failed action had already replaced it.
        /// </summary>
        public DbConfig Config => _config;

        /// <summary>
        /// Reads host and port from the local tab and probes whether the port accepts connections.
        /// The only check is that something listens on the port; no login is tried. The result
        /// recolors the detection panel and switches the main button between setup and install.
        /// </summary>
        private void CheckLocalPostgres()
        {
            try
            {
                // Only unparseable text falls back to 5432, so "abc" gives 5432. Any integer text,
                // such as "70000", is taken as it stands.
                int port = int.TryParse(txtLocalPort.Text, out var p) ? p : 5432;
                string host = !string.IsNullOrWhiteSpace(txtLocalHost.Text) ? txtLocalHost.Text.Trim() : "127.0.0.1";
                _isLocalPostgresRunning = DbConfig.IsPostgresPortOpen(host, port, 1200);

                if (_isLocalPostgresRunning)
                {
                    pnlLocalDetect.Background = new SolidColorBrush(Color.FromRgb(6, 78, 59)); // emerald-900
                    pnlLocalDetect.BorderBrush = new SolidColorBrush(Color.FromRgb(16, 185, 129)); // emerald-500
                    txtLocalDetectBadge.Text = $"✓ PostgreSQL is Active on this Computer (Port {port})";
                    txtLocalDetectBadge.Foreground = new SolidColorBrush(Color.FromRgb(52, 211, 153)); // emerald-400
                    txtLocalDetectDesc.Text = "PostgreSQL service is active and listening. Click below to initialize the database and start the POS.";
                    
                    btnMainLocalAction.Content = "⚡ Setup Database & Start POS";
                }
                else
                {
                    pnlLocalDetect.Background = new SolidColorBrush(Color.FromRgb(69, 26, 3)); // amber-950
                    pnlLocalDetect.BorderBrush = new SolidColorBrush(Color.FromRgb(245, 158, 11)); // amber-500
                    txtLocalDetectBadge.Text = $"⚠️ PostgreSQL is Not Active on this PC (Port {port})";
                    txtLocalDetectBadge.Foreground = new SolidColorBrush(Color.FromRgb(251, 191, 36)); // amber-400
                    txtLocalDetectDesc.Text = "A power-failure resilient database is required. Click below to automatically install and start PostgreSQL 16 silently in the background.";
                    
                    btnMainLocalAction.Content = "📥 1-Click Install PostgreSQL & Start POS";
                }
            }
            catch (Exception ex)
            {
                // Exceptions are turned into a status message so they do not escape the
                // constructor. If the probe itself throws, _isLocalPostgresRunning keeps its
                // previous value, which is false on first load.
                ShowStatus("Detection check failed: " + ex.Message, false);
            }
        }

        /// <summary>
        /// Fills the network and AWS tabs from _config, substituting defaults for blank or zero
        /// values. It then picks the tab that matches the saved mode.
        /// </summary>
        private void LoadNetworkForm()
        {
            // Loopback servers are kept out of the network box, so a local-only config leaves it
            // empty. The AWS host box still receives the loopback value.
            if (!string.IsNullOrWhiteSpace(_config.Server) && _config.Server != "127.0.0.1" && _config.Server != "localhost")
            {
                txtNetworkServer.Text = _config.Server;
            }
            txtNetworkPort.Text = _config.Port > 0 ? _config.Port.ToString() : "5432";
            txtNetworkDb.Text = string.IsNullOrWhiteSpace(_config.Database) ? "FenroDexKsaPos" : _config.Database;
            txtNetUserId.Text = string.IsNullOrWhiteSpace(_config.UserId) ? "postgres" : _config.UserId;
            
            // The same password goes into all three password boxes. An empty password leaves the
            // boxes untouched, and each reader later substitutes a default.
            if (!string.IsNullOrEmpty(_config.Password))
            {
                pbNetPassword.Password = _config.Password;
                pbLocalPassword.Password = _config.Password;
                pbAwsPgPassword.Password = _config.Password;
            }

            // AWS Lambda Serverless Relay Pre-fill
            chkLocalAwsSync.IsChecked = _config.AwsSyncEnabled && !string.IsNullOrWhiteSpace(_config.AwsLambdaUrl);
            // The saved URL is shown on the local tab even when sync is off. Only the checkbox
            // reflects whether sync is active.
            txtLocalAwsUrl.Text = _config.AwsLambdaUrl ?? "";
            
            txtAwsTabUrl.Text = _config.AwsLambdaUrl ?? "";
            txtAwsTabApiKey.Text = _config.AwsApiKey ?? "";
            
            txtAwsPgHost.Text = string.IsNullOrWhiteSpace(_config.Server) ? "127.0.0.1" : _config.Server;
            txtAwsPgPort.Text = _config.Port > 0 ? _config.Port.ToString() : "5432";
            txtAwsPgDb.Text = string.IsNullOrWhiteSpace(_config.Database) ? "FenroDexKsaPos" : _config.Database;
            txtAwsPgUser.Text = string.IsNullOrWhiteSpace(_config.UserId) ? "postgres" : _config.UserId;

            // The AWS tab wins when sync is enabled and a URL exists; otherwise a remote server
            // selects the Network tab. If neither holds, the tab set in XAML stays selected.
            if (_config.AwsSyncEnabled && !string.IsNullOrWhiteSpace(_config.AwsLambdaUrl) && mainTabControl != null)
            {
                mainTabControl.SelectedIndex = 2; // AWS Lambda tab
            }
            else if (_config.IsRemoteServer && mainTabControl != null)
            {
                mainTabControl.SelectedIndex = 1; // Network tab
            }
        }

        /// <summary>
        /// Asks for confirmation, then lets the user pick a file. It builds a local-only config
        /// from the local tab and makes sure the database and tables exist on a background task. It
        /// then saves the config, points the service at it and restores the file on another
        /// background task. An initialization failure re-enables the buttons and keeps the dialog
        /// open.
        /// </summary>
        private async void BtnRestoreLocalBackup_Click(object sender, RoutedEventArgs e)
        {
            var res = MessageBox.Show(this, "⚠️ DATA OVERWRITE WARNING:\n\nRestoring a backup file will replace all current data in your local PostgreSQL database and switch this terminal to Local-Only mode (AWS Lambda Cloud Sync will be turned OFF so cloud data does not overwrite your restored backup).\n\nAn automatic safety backup of your current database will be saved before restoring.\n\nDo you want to select a backup file (.json / .syvetix / .db) to restore?", 
                "Restore Backup & Switch to Local Only", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (res != MessageBoxResult.Yes) return;

            // Determine default directory
            string defaultDir = "";
            // With no service the path stays empty. Directory.Exists("") is false, so the dialog
            // falls back to its default location.
            if (_dbService != null) defaultDir = _dbService.GetBackupDirectory();

            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select Backup File to Restore (.json / .syvetix / .db)",
                Filter = "Backup Files (*.json;*.syvetix;*.db;*.sqlite)|*.json;*.syvetix;*.db;*.sqlite|All Files (*.*)|*.*",
                CheckFileExists = true
            };

            // The backup folder becomes the starting folder only when it exists and holds at least
            // one file.
            if (System.IO.Directory.Exists(defaultDir) && System.IO.Directory.GetFiles(defaultDir).Length > 0)
                dlg.InitialDirectory = defaultDir;

            // ShowDialog returns a nullable bool, and only an explicit true counts as a choice.
            // Null or false ends the handler silently.
            if (dlg.ShowDialog(this) == true && !string.IsNullOrWhiteSpace(dlg.FileName))
            {
                try
                {
                    // Both local buttons are disabled so that a second restore or setup cannot
                    // start while this one awaits.
                    btnRestoreLocalBackup.IsEnabled = false;
                    btnMainLocalAction.IsEnabled = false;
                    ShowStatus("Restoring backup '" + System.IO.Path.GetFileName(dlg.FileName) + "' into local PostgreSQL (Local-Only mode)...", true, true);

                    int port = int.TryParse(txtLocalPort.Text, out var p) ? p : 5432;
                    string host = !string.IsNullOrWhiteSpace(txtLocalHost.Text) ? txtLocalHost.Text.Trim() : "127.0.0.1";
                    string user = !string.IsNullOrWhiteSpace(txtLocalUser.Text) ? txtLocalUser.Text.Trim() : "postgres";
                    // Only an empty password is replaced by the default. A password of spaces is
                    // kept exactly as typed, unlike the text fields, which are trimmed and
                    // defaulted when blank.
                    string pass = string.IsNullOrEmpty(pbLocalPassword.Password) ? "postgres" : pbLocalPassword.Password;
                    string dbName = string.IsNullOrWhiteSpace(txtLocalDbName.Text) ? "FenroDexKsaPos" : txtLocalDbName.Text.Trim();

                    var localConfig = new DbConfig
                    {
                        Engine = "PostgreSql",
                        Server = host,
                        Port = port,
                        Database = dbName,
                        UserId = user,
                        Password = pass,
                        TrustServerCertificate = true,
                        ConnectTimeout = 8,
                        AwsSyncEnabled = false, // Switch back to Local-Only mode so AWS 2-Way sync does NOT overwrite restored data!
                        AwsLambdaUrl = _config.AwsLambdaUrl ?? "",
                        AwsApiKey = _config.AwsApiKey ?? ""
                    };

                    string error = "";
                    // The lambda writes the captured local error on the worker thread. It is read
                    // only after the await completes.
                    bool ok = await System.Threading.Tasks.Task.Run(() => DatabaseService.EnsureDatabaseAndTablesCreated(localConfig, out error));

                    if (!ok)
                    {
                        btnRestoreLocalBackup.IsEnabled = true;
                        btnMainLocalAction.IsEnabled = true;
                        ShowStatus("PostgreSQL initialization failed: " + error, false);
                        return;
                    }

                    // The config is saved before the restore runs. If the restore then throws, the
                    // dialog stays open but the local-only config is already on disk.
                    _config = localConfig;
                    _config.Save();
                    ResetLocalRequested = false;
                    DidSyncDuringDialog = true;

                    int insertedCount = 0;
                    if (_dbService != null)
                    {
                        // Copies the file name to a local so that the background lambda captures a
                        // string rather than the dialog object.
                        string selectedFile = dlg.FileName;
                        // The service must be pointed at the new local config before
                        // RestoreBackupFile runs. Otherwise the rows would go to whatever database
                        // it was using before.
                        _dbService.Reinitialize(_config, false);
                        insertedCount = await System.Threading.Tasks.Task.Run(() => _dbService.RestoreBackupFile(selectedFile, true));
                    }

                    // With no service, insertedCount stays 0 and the message reports 0 records
                    // restored.
                    ShowStatus($"✓ Restored {insertedCount:N0} records from '{System.IO.Path.GetFileName(dlg.FileName)}' in Local-Only mode! Starting POS...", true, false);
                    // The pause keeps the success message visible before the window closes.
                    // Setting DialogResult works only on a window shown with ShowDialog.
                    await System.Threading.Tasks.Task.Delay(900);
                    DialogResult = true;
                    Close();
                }
                catch (Exception ex)
                {
                    // Any exception from saving, reinitializing or restoring lands here. Both
                    // buttons are re-enabled and the error is shown in the status panel and in a
                    // message box.
                    btnRestoreLocalBackup.IsEnabled = true;
                    btnMainLocalAction.IsEnabled = true;
                    ShowStatus("Restore failed: " + ex.Message, false);
                    MessageBox.Show(this, "Restore failed:\n\n" + ex.Message, "Restore Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Runs synchronously on the UI thread. The fixed PIN and password passed here are the same
        /// values the status text and message box report.
        /// </summary>
        private void BtnResetAdminPinLocal_Click(object sender, RoutedEventArgs e)
        {
            if (_dbService == null) 
            { 
                ShowStatus("Database service is not ready yet.", false); 
                return; 
            }

            try 
            { 
                _dbService.ResetAdminPin("1234", "admin"); 
                ShowStatus("✓ Administrator PIN has been reset to 1234 (Password: admin).", true);
                MessageBox.Show(this, "Administrator PIN has been reset to: 1234\nAdministrator Password: admin\n\nYou can now close this window and sign in immediately with PIN 1234.", "Admin PIN Reset to 1234", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception exAdmin) 
            { 
                ShowStatus("Failed to reset Admin PIN: " + exAdmin.Message, false); 
            }
        }

        /// <summary>
        /// Unlike restore and the main local action, this path does not call
        /// EnsureDatabaseAndTablesCreated before switching. It saves the local-only config first,
        /// then points the service at it and runs ResetToCleanLocalDatabase on a background task.
        /// With no service, the config is switched and the dialog closes without touching any data.
        /// </summary>
        private async void BtnResetCleanLocalDb_Click(object sender, RoutedEventArgs e)
        {
            var res = MessageBox.Show(this, "⚠️ DATA LOSS WARNING:\n\nThis will wipe all current data in your local PostgreSQL database, disconnect AWS Lambda Cloud Sync, and initialize a clean local database with default Administrator credentials (PIN: 1234 / Password: admin).\n\nAn automatic safety backup of your current database will be saved first.\n\nAre you sure you want to proceed?", 
                "Wipe & Reset to Clean Local Database", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (res != MessageBoxResult.Yes) return;

            try
            {
                btnResetCleanLocalDb.IsEnabled = false;
                btnMainLocalAction.IsEnabled = false;
                ShowStatus("Backing up current data and resetting to clean local database...", true, true);

                int port = int.TryParse(txtLocalPort.Text, out var p) ? p : 5432;
                string host = !string.IsNullOrWhiteSpace(txtLocalHost.Text) ? txtLocalHost.Text.Trim() : "127.0.0.1";
                string user = !string.IsNullOrWhiteSpace(txtLocalUser.Text) ? txtLocalUser.Text.Trim() : "postgres";
                string pass = string.IsNullOrEmpty(pbLocalPassword.Password) ? "postgres" : pbLocalPassword.Password;
                string dbName = string.IsNullOrWhiteSpace(txtLocalDbName.Text) ? "FenroDexKsaPos" : txtLocalDbName.Text.Trim();

                var localConfig = new DbConfig
                {
                    Engine = "PostgreSql",
                    Server = host,
                    Port = port,
                    Database = dbName,
                    UserId = user,
                    Password = pass,
                    TrustServerCertificate = true,
                    ConnectTimeout = 8,
                    AwsSyncEnabled = false, // Switch back to Local-Only mode
                    AwsLambdaUrl = _config.AwsLambdaUrl ?? "",
                    AwsApiKey = _config.AwsApiKey ?? ""
                };

                // The config is saved before the reset runs. If the reset throws, the catch
                // re-enables the buttons but the saved config stays local-only.
                _config = localConfig;
                _config.Save();
                ResetLocalRequested = false;
                DidSyncDuringDialog = true;

                if (_dbService != null)
                {
                    _dbService.Reinitialize(_config, false);
                    await System.Threading.Tasks.Task.Run(() => _dbService.ResetToCleanLocalDatabase());
                }

                ShowStatus("✓ Clean local database initialized (Admin PIN: 1234)! Starting POS...", true);
                await System.Threading.Tasks.Task.Delay(800);
                DialogResult = true;
                Close();
            }
            catch (Exception exCl)
            {
                btnResetCleanLocalDb.IsEnabled = true;
                btnMainLocalAction.IsEnabled = true;
                ShowStatus("Reset failed: " + exCl.Message, false);
            }
        }

        /// <summary>
        /// Reprobes with whatever host and port are currently typed. The closing status replaces
        /// any detection-failure message that CheckLocalPostgres showed.
        /// </summary>
        private void BtnRefreshDetect_Click(object sender, RoutedEventArgs e)
        {
            ShowStatus("Re-checking local PostgreSQL service...", true, true);
            CheckLocalPostgres();
            ShowStatus("Detection refreshed.", true);
        }

        /// <summary>
        /// If AWS sync is on, asks before leaving it. It installs PostgreSQL when the last probe
        /// found nothing listening, then builds a local-only config and makes sure the database and
        /// tables exist. On success it saves the config, points the service at it and closes; on
        /// failure it stays open with the error.
        /// </summary>
        private async void BtnMainLocalAction_Click(object sender, RoutedEventArgs e)
        {
            // If a networked AWS Lambda is already configured and activated, clicking Local will turn AWS Sync OFF!
            if (_config.AwsSyncEnabled)
            {
                var resSwitch = MessageBox.Show(this,
                    "This terminal is currently connected to AWS Lambda Cloud Sync.\n\n" +
                    "Switching to 'Main PC (Local PostgreSQL)' will turn OFF AWS Lambda Cloud Sync and run 100% locally on this computer.\n\n" +
                    "• Click YES to switch to Local-Only mode (keeps current records in PostgreSQL).\n" +
                    "• Or use 'Restore Backup (Local Only)' above if you want to restore a backup file.",
                    "Switch to Local PostgreSQL Only", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (resSwitch != MessageBoxResult.Yes) return;
            }

            // The button stays disabled through installation and initialization. It is re-enabled
            // on installer failure or once initialization returns.
            btnMainLocalAction.IsEnabled = false;

            // If Postgres is not installed, download & install silently first
            if (!_isLocalPostgresRunning)
            {
                pbInstallProgress.Visibility = Visibility.Visible;
                txtInstallProgressNote.Visibility = Visibility.Visible;
                txtInstallProgressNote.Text = "Installing PostgreSQL silently... Please wait 1 to 3 minutes.";
                ShowStatus("Installing PostgreSQL in background (unattended mode)...", true, true);

                // The installer can block for minutes, so it runs on the thread pool to keep the
                // UI and the progress bar responsive.
                bool installed = await System.Threading.Tasks.Task.Run(() => RunUnattendedInstaller());
                pbInstallProgress.Visibility = Visibility.Collapsed;
                txtInstallProgressNote.Visibility = Visibility.Collapsed;

                if (!installed)
                {
                    btnMainLocalAction.IsEnabled = true;
                    ShowStatus("Automatic installation encountered an issue. You can run 'Install-Postgres-Unattended.bat' manually as Administrator.", false);
                    return;
                }

                // Reprobes to refresh the panel and the flag. The result is not checked here;
                // initialization below runs either way.
                CheckLocalPostgres();
            }

            // Now initialize and configure the local database (Local-Only mode)
            ShowStatus("Configuring local PostgreSQL database (Local-Only mode)...", true, true);
            int port = int.TryParse(txtLocalPort.Text, out var p) ? p : 5432;
            string host = !string.IsNullOrWhiteSpace(txtLocalHost.Text) ? txtLocalHost.Text.Trim() : "127.0.0.1";
            string user = !string.IsNullOrWhiteSpace(txtLocalUser.Text) ? txtLocalUser.Text.Trim() : "postgres";
            // Same default as the other local builders: only an empty password is replaced.
            string pass = pbLocalPassword.Password;
            if (string.IsNullOrEmpty(pass)) pass = "postgres";

            var localConfig = new DbConfig
            {
                Engine = "PostgreSql",
                Server = host,
                Port = port,
                Database = string.IsNullOrWhiteSpace(txtLocalDbName.Text) ? "FenroDexKsaPos" : txtLocalDbName.Text.Trim(),
                UserId = user,
                Password = pass,
                TrustServerCertificate = true,
                ConnectTimeout = 8,
                AwsSyncEnabled = false, // Switch back to Local-Only mode
                AwsLambdaUrl = _config.AwsLambdaUrl ?? "",
                AwsApiKey = _config.AwsApiKey ?? ""
            };

            string error = "";
            bool ok = false;
            // The lambda assigns the captured ok and error locals. Both are read only after the
            // await.
            await System.Threading.Tasks.Task.Run(() =>
            {
                ok = DatabaseService.EnsureDatabaseAndTablesCreated(localConfig, out error);
            });

            btnMainLocalAction.IsEnabled = true;

            if (ok)
            {
                _config = localConfig;
                _config.Save();
                ResetLocalRequested = false;
                DidSyncDuringDialog = true;
                if (_dbService != null)
                {
                    _dbService.Reinitialize(_config, false);
                }

                ShowStatus("✓ Local PostgreSQL (Offline / Local-Only Mode) connected! Starting POS...", true);
                await System.Threading.Tasks.Task.Delay(800);
                DialogResult = true;
                Close();
            }
            else
            {
                ShowStatus("Database initialization error: " + error, false);
            }
        }

        /// <summary>
        /// Tries three install routes in order: a PowerShell script in the app folder or its
        /// parent, then a batch file in the app folder, then winget. Each is launched through the
        /// shell with the runas verb so Windows asks for elevation. The method waits for the
        /// process and returns true only when it exits with code 0.
        /// </summary>
        private bool RunUnattendedInstaller()
        {
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string ps1Path = System.IO.Path.Combine(baseDir, "Setup-Postgres-Instance.ps1");
                string batPath = System.IO.Path.Combine(baseDir, "Install-Postgres-Unattended.bat");

                // Check if Setup-Postgres-Instance.ps1 is in root folder, if not check parent folder
                if (!System.IO.File.Exists(ps1Path))
                {
                    // BaseDirectory ends with a separator, and GetParent on such a path returns
                    // the same folder. Trimming first makes "...\App\bin\" become "...\App\bin",
                    // whose parent is "...\App".
                    string parentDir = System.IO.Directory.GetParent(baseDir.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar))?.FullName ?? "";
                    string parentPs1 = System.IO.Path.Combine(parentDir, "Setup-Postgres-Instance.ps1");
                    if (System.IO.File.Exists(parentPs1)) ps1Path = parentPs1;
                }

                // The script takes precedence. The batch file is looked for only in the app
                // folder, not in the parent.
                if (System.IO.File.Exists(ps1Path))
                {
                    // Run PowerShell installer silently
                    var psi = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "powershell.exe",
                        Arguments = $"-NoProfile -ExecutionPolicy Bypass -File \"{ps1Path}\"",
                        UseShellExecute = true,
                        Verb = "runas"
                    };
                    using var proc = System.Diagnostics.Process.Start(psi);
                    // WaitForExit's return value is ignored. If the process is still running after
                    // the wait, reading ExitCode throws InvalidOperationException and the catch
                    // returns false.
                    proc?.WaitForExit(300000); // 5 minutes max
                    return proc != null && proc.ExitCode == 0;
                }
                else if (System.IO.File.Exists(batPath))
                {
                    var psi = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = batPath,
                        UseShellExecute = true,
                        Verb = "runas"
                    };
                    using var proc = System.Diagnostics.Process.Start(psi);
                    proc?.WaitForExit(300000);
                    return proc != null && proc.ExitCode == 0;
                }
                else
                {
                    // Execute winget install command directly
                    var psi = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "winget",
                        Arguments = "install PostgreSQL.PostgreSQL.16 --silent --accept-package-agreements --accept-source-agreements --override \"--unattendedmodeui none --superpassword postgres --serverport 5432\"",
                        UseShellExecute = true,
                        Verb = "runas"
                    };
                    // The override string is passed on to the package's own installer. The port it
                    // sets matches the 5432 fallback the local tab uses.
                    using var proc = System.Diagnostics.Process.Start(psi);
                    proc?.WaitForExit(300000);
                    return proc != null && proc.ExitCode == 0;
                }
            }
            catch (Exception)
            {
                // Even if installer times out or command fails, return false to let user proceed/fallback
                return false;
            }
        }

        /// <summary>
        /// Only tests the connection and reports the server version string. Nothing is saved and
        /// the dialog stays open.
        /// </summary>
        private async void BtnTestNetwork_Click(object sender, RoutedEventArgs e)
        {
            btnTestNetwork.IsEnabled = false;
            ShowStatus("Connecting to remote PostgreSQL server...", true, true);

            var netConfig = GetNetworkConfigFromInputs();
            string error = "";
            string serverVersion = "";
            bool ok = false;

            await System.Threading.Tasks.Task.Run(() =>
            {
                ok = DatabaseService.TestConnection(netConfig, out error, out serverVersion);
            });

            btnTestNetwork.IsEnabled = true;
            if (ok)
            {
                ShowStatus("✓ Connection successful! Server: " + serverVersion, true);
            }
            else
            {
                ShowStatus("Connection failed: " + error, false);
            }
        }

        /// <summary>
        /// Makes sure the database and tables exist on the remote server, optionally clears the
        /// local SQLite cache, saves the config and closes. ResetLocalRequested is not changed
        /// here.
        /// </summary>
        private async void BtnSaveNetwork_Click(object sender, RoutedEventArgs e)
        {
            btnSaveNetwork.IsEnabled = false;
            ShowStatus("Connecting and initializing tables...", true, true);

            var netConfig = GetNetworkConfigFromInputs();

            string error = "";
            bool ok = false;
            await System.Threading.Tasks.Task.Run(() =>
            {
                ok = DatabaseService.EnsureDatabaseAndTablesCreated(netConfig, out error);
            });

            btnSaveNetwork.IsEnabled = true;
            if (ok)
            {
                // The cache is cleared only after remote initialization succeeded, and only when
                // the checkbox exists, is checked and a service is available.
                if (chkNetClearLocalCache?.IsChecked == true && _dbService != null)
                {
                    _dbService.ClearLocalSqliteCache();
                }

                _config = netConfig;
                _config.Save();
                // A network save performs no sync, so the caller is told that no data moved during
                // the dialog.
                DidSyncDuringDialog = false;

                ShowStatus("✓ Connected to main server successfully! Starting POS...", true);
                await System.Threading.Tasks.Task.Delay(800);
                DialogResult = true;
                Close();
            }
            else
            {
                ShowStatus("Could not complete setup: " + error, false);
            }
        }

        /// <summary>
        /// Unlike the other builders, Server has no fallback: an empty box gives an empty Server.
        /// AwsSyncEnabled is not assigned, so it keeps DbConfig's default, while the AWS URL and
        /// key are carried over from _config.
        /// </summary>
        private DbConfig GetNetworkConfigFromInputs()
        {
            int port = int.TryParse(txtNetworkPort.Text, out var p) ? p : 5432;
            string server = txtNetworkServer.Text.Trim();
            string dbName = string.IsNullOrWhiteSpace(txtNetworkDb.Text) ? "FenroDexKsaPos" : txtNetworkDb.Text.Trim();
            string user = string.IsNullOrWhiteSpace(txtNetUserId.Text) ? "postgres" : txtNetUserId.Text.Trim();
            string pass = pbNetPassword.Password;
            if (string.IsNullOrEmpty(pass)) pass = "postgres";

            return new DbConfig
            {
                Engine = "PostgreSql",
                Server = server,
                Port = port,
                Database = dbName,
                UserId = user,
                Password = pass,
                TrustServerCertificate = true,
                ConnectTimeout = 8,
                AwsLambdaUrl = _config.AwsLambdaUrl ?? "",
                AwsApiKey = _config.AwsApiKey ?? ""
            };
        }

        /// <summary>
        /// isInfo takes precedence over isSuccess. For example (true, true) and (false, true) both
        /// show the blue info style, (true, false) is green and (false, false) is the warning
        /// style. It sets control properties, so it must run on the window's thread.
        /// </summary>
        private void ShowStatus(string message, bool isSuccess, bool isInfo = false)
        {
            pnlStatus.Visibility = Visibility.Visible;
            txtStatus.Text = message;

            if (isInfo)
            {
                pnlStatus.Background = new SolidColorBrush(Color.FromRgb(30, 41, 59));
                pnlStatus.BorderBrush = new SolidColorBrush(Color.FromRgb(59, 130, 246));
                txtStatus.Foreground = new SolidColorBrush(Color.FromRgb(147, 197, 253));
                txtStatusIcon.Text = "ℹ";
            }
            else if (isSuccess)
            {
                pnlStatus.Background = new SolidColorBrush(Color.FromRgb(6, 78, 59));
                pnlStatus.BorderBrush = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                txtStatus.Foreground = new SolidColorBrush(Color.FromRgb(52, 211, 153));
                txtStatusIcon.Text = "✓";
            }
            else
            {
                pnlStatus.Background = new SolidColorBrush(Color.FromRgb(69, 26, 3));
                pnlStatus.BorderBrush = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                txtStatus.Foreground = new SolidColorBrush(Color.FromRgb(248, 113, 113));
                txtStatusIcon.Text = "⚠";
            }
        }

        /// <summary>
        /// Builds the config for the AWS tab. Sync is enabled exactly when the normalized URL is
        /// non-blank, so a blank URL box yields sync off, which SaveAndSyncAwsHybridAsync then
        /// rejects.
        /// </summary>
        private DbConfig GetAwsHybridConfigFromInputs()
        {
            int port = int.TryParse(txtAwsPgPort.Text, out var p) ? p : 5432;
            string server = string.IsNullOrWhiteSpace(txtAwsPgHost.Text) ? "127.0.0.1" : txtAwsPgHost.Text.Trim();
            string dbName = string.IsNullOrWhiteSpace(txtAwsPgDb.Text) ? "FenroDexKsaPos" : txtAwsPgDb.Text.Trim();
            string user = string.IsNullOrWhiteSpace(txtAwsPgUser.Text) ? "postgres" : txtAwsPgUser.Text.Trim();
            string pass = pbAwsPgPassword.Password;
            if (string.IsNullOrEmpty(pass)) pass = "postgres";

            // The emptiness test below applies to the value DbConfig.NormalizeAwsUrl returns, not
            // to the raw text.
            string url = DbConfig.NormalizeAwsUrl(txtAwsTabUrl.Text);
            string apiKey = txtAwsTabApiKey.Text.Trim();

            return new DbConfig
            {
                Engine = "PostgreSql",
                Server = server,
                Port = port,
                Database = dbName,
                UserId = user,
                Password = pass,
                TrustServerCertificate = true,
                ConnectTimeout = 8,
                AwsSyncEnabled = !string.IsNullOrWhiteSpace(url),
                AwsLambdaUrl = url,
                AwsApiKey = apiKey
            };
        }

        /// <summary>
        /// Tests both endpoints before reporting. The PostgreSQL test blocks and runs on the thread
        /// pool; the Lambda test is awaited directly. When both fail, only the PostgreSQL error is
        /// shown.
        /// </summary>
        private async void BtnTestAwsHybrid_Click(object sender, RoutedEventArgs e)
        {
            btnTestAwsHybrid.IsEnabled = false;
            ShowStatus("Testing Local PostgreSQL and AWS Lambda + DynamoDB endpoint...", true, true);

            var cfg = GetAwsHybridConfigFromInputs();

            string pgErr = "";
            string pgVer = "";
            bool pgOk = await System.Threading.Tasks.Task.Run(() =>
            {
                return DatabaseService.TestConnection(cfg, out pgErr, out pgVer);
            });

            // The Lambda test runs even when the PostgreSQL test already failed.
            var (awsOk, awsMsg) = await DbConfig.TestAwsLambdaAsync(cfg.AwsLambdaUrl, cfg.AwsApiKey);

            btnTestAwsHybrid.IsEnabled = true;

            if (pgOk && awsOk)
            {
                ShowStatus("✓ Local " + pgVer + " connected + " + awsMsg, true);
            }
            else if (!pgOk)
            {
                ShowStatus($"Local PostgreSQL ({cfg.Server}:{cfg.Port}) failed: {pgErr}", false);
            }
            else
            {
                ShowStatus("Local PostgreSQL OK, but AWS Lambda failed: " + awsMsg, false);
            }
        }

        /// <summary>
        /// A checked clear box always needs confirmation. Without it, confirmation is asked only
        /// when sync is not already on, so saving an existing AWS setup again proceeds straight to
        /// the merge.
        /// </summary>
        private async void BtnSaveAwsHybrid_Click(object sender, RoutedEventArgs e)
        {
            bool isClearing = chkTab3ResetLocalOnPull.IsChecked == true;

            if (isClearing)
            {
                var resClear = MessageBox.Show(this,
                    "⚠️ DATA LOSS WARNING:\n\n" +
                    "'Clear local client database & download all server masters and transactions' is checked.\n\n" +
                    "This will wipe all current local records in PostgreSQL (an automatic pre-sync backup will be saved first) and replace them with data from the AWS Lambda server.\n\n" +
                    "• Click YES to wipe local data and download from Server.\n" +
                    "• Click NO to cancel (uncheck the box if you want to keep local data and 2-way merge).",
                    "Confirm Clear Local Data & Download from Cloud", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (resClear != MessageBoxResult.Yes) return;
            }
            else if (!_config.AwsSyncEnabled)
            {
                var res = MessageBox.Show(this, 
                    "☁️ CONNECT LOCAL INSTALLATION TO AWS LAMBDA:\n\nYou are connecting an existing Local PostgreSQL installation to AWS Lambda 2-Way Sync without clearing local data.\n\nLocal and Cloud records will be merged.\n\nDo you want to proceed?", 
                    "Connect Local Database to AWS Lambda Sync", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (res != MessageBoxResult.Yes) return;
            }

            await SaveAndSyncAwsHybridAsync(isClearing);
        }

        /// <summary>
        /// Checks the box so the form shows the reset that is about to happen, then forces a reset
        /// pull.
        /// </summary>
        private async void BtnResetAndPullAwsHybrid_Click(object sender, RoutedEventArgs e)
        {
            var res = MessageBox.Show(this, 
                "This will clear all local test/sample data in your local PostgreSQL database and download all masters, items, ledgers, settings, and transactions cleanly from the Server.\n\nNo local data will be uploaded to the Server during this initial pull.\n\nDo you want to proceed?", 
                "Clear Local Data & Download Server Data", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (res != MessageBoxResult.Yes) return;

            chkTab3ResetLocalOnPull.IsChecked = true;
            await SaveAndSyncAwsHybridAsync(true);
        }

        /// <summary>
        /// The order is: require a URL, verify the Lambda endpoint before touching PostgreSQL, then
        /// make sure the local database and tables exist. Only then is the config saved and
        /// ResetLocalRequested set, after which the service is pointed at the config and synced.
        /// Because the config is saved before syncing, a failed sync leaves the new config on disk
        /// while the dialog stays open.
        /// </summary>
        private async System.Threading.Tasks.Task SaveAndSyncAwsHybridAsync(bool forceResetLocal = false)
        {
            btnSaveAwsHybrid.IsEnabled = false;
            btnResetAndPullAwsHybrid.IsEnabled = false;

            var cfg = GetAwsHybridConfigFromInputs();

            if (string.IsNullOrWhiteSpace(cfg.AwsLambdaUrl))
            {
                btnSaveAwsHybrid.IsEnabled = true;
                btnResetAndPullAwsHybrid.IsEnabled = true;
                ShowStatus("Please enter your AWS Lambda Function URL or Cloud Domain.", false);
                return;
            }

            ShowStatus("Verifying AWS Lambda endpoint and initializing Local PostgreSQL database...", true, true);

            // A failing endpoint stops here, before any local database work or save. The returned
            // message is shown as it is.
            var (awsOk, awsMsg) = await DbConfig.TestAwsLambdaAsync(cfg.AwsLambdaUrl, cfg.AwsApiKey);
            if (!awsOk)
            {
                btnSaveAwsHybrid.IsEnabled = true;
                btnResetAndPullAwsHybrid.IsEnabled = true;
                ShowStatus(awsMsg, false);
                return;
            }

            string pgErr = "";
            bool pgOk = await System.Threading.Tasks.Task.Run(() =>
            {
                return DatabaseService.EnsureDatabaseAndTablesCreated(cfg, out pgErr);
            });

            if (pgOk)
            {
                _config = cfg;
                _config.Save();
                // Mirrors the reset choice for the caller, and is set even when no service exists
                // and no sync runs.
                ResetLocalRequested = forceResetLocal;

                if (_dbService != null)
                {
                    if (forceResetLocal)
                    {
                        ShowStatus("Clearing local client database & downloading all masters and transactions from Server (please wait)...", true, true);
                    }
                    else
                    {
                        ShowStatus("Synchronizing Local PostgreSQL with Cloud...", true, true);
                    }

                    _dbService.Reinitialize(_config, false);
                    // The progress callback wraps ShowStatus in Dispatcher.Invoke so that each
                    // message is applied on the window's thread.
                    var syncRes = await _dbService.SyncWithAwsLambdaAsync(true, forceResetLocal, forceResetLocal, (msg) =>
                    {
                        Dispatcher.Invoke(() => ShowStatus(msg, true, true));
                    });

                    // Set whether or not the sync succeeded, since the sync was attempted against
                    // the saved config.
                    DidSyncDuringDialog = true;

                    btnSaveAwsHybrid.IsEnabled = true;
                    btnResetAndPullAwsHybrid.IsEnabled = true;

                    // On failure the buttons are already re-enabled and the dialog stays open so
                    // the URL or key can be corrected.
                    if (!syncRes.success)
                    {
                        ShowStatus("Cloud download error: " + syncRes.message, false);
                        // Stay on dialog to allow user to check URL/API Key
                        return;
                    }

                    // The message and the pulled count both come from the result the service
                    // returns.
                    ShowStatus($"✓ {syncRes.message} ({syncRes.pulled:N0} cloud records downloaded into PostgreSQL). Starting POS...", true);
                }
                else
                {
                    btnSaveAwsHybrid.IsEnabled = true;
                    btnResetAndPullAwsHybrid.IsEnabled = true;
                    ShowStatus("✓ Local PostgreSQL + AWS Lambda / DynamoDB Sync configured! Starting POS...", true);
                }

                // Same short pause as the other paths, then the dialog closes as accepted.
                await System.Threading.Tasks.Task.Delay(900);
                DialogResult = true;
                Close();
            }
            else
            {
                btnSaveAwsHybrid.IsEnabled = true;
                btnResetAndPullAwsHybrid.IsEnabled = true;
                ShowStatus("Local PostgreSQL initialization error: " + pgErr, false);
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Closes as declined without touching _config. The public properties keep whatever
            // values an earlier action set.
            DialogResult = false;
            Close();
        }
    }
}
