/*
 * Settings window that edits three preferences on one DesktopSettings object, loaded at
 * construction and saved after each user change. It also has a diagnostics panel that checks
 * connectivity and uploads zipped local logs. Session state drives both parts: without a session,
 * start-minimized is forced off and saved, and the panel shows only a no-session message. A
 * connectivity refresh runs when the window loads, on each ApplySessionState call and whenever the
 * OS reports a change in network availability. Each refresh cancels the previous one through the
 * shared _connectivityCts, which OnClosed cancels and disposes after unsubscribing from the static
 * network event.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using FlowIn.Helpers;
using FlowIn.Models;
using FlowIn.Services;

namespace FlowIn.Views
{
    public partial class DesktopSettingsWindow : Window
    {
        /// <summary>
        /// Set while ApplySessionState fills the checkboxes in code, so their Changed handlers do
        /// not save settings or re-register startup for values that did not come from the user.
        /// </summary>
        private bool _suppressEvents;
        private readonly DesktopSettings _settings;
        private bool _hasActiveSession;
        /// <summary>
        /// Belongs to the latest connectivity check only; each refresh replaces it.
        /// </summary>
        private CancellationTokenSource? _connectivityCts;

        public DesktopSettingsWindow(bool hasActiveSession)
        {
            _hasActiveSession = hasActiveSession;
            InitializeComponent();
            Title = AppVersion.PrefixWindowTitle("Definições — FlowIn");
            _settings = DesktopSettingsStore.Load();
            // This already starts a connectivity refresh. The one from OnLoaded then cancels it
            // and takes over.
            ApplySessionState(hasActiveSession);
            Loaded += OnLoaded;
            Closed += OnClosed;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The event is static, so it must be removed in OnClosed, or the handler keeps this
            // window reachable after it closes.
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
            _ = RefreshDiagnosticsConnectivityAsync();
        }

        private void OnClosed(object? sender, EventArgs e)
        {
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
            _connectivityCts?.Cancel();
            _connectivityCts?.Dispose();
            _connectivityCts = null;
        }

        private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
        {
            // The event may be raised off the UI thread, so the refresh is queued on the
            // dispatcher before it touches any control.
            _ = Dispatcher.BeginInvoke(
                new Func<Task>(RefreshDiagnosticsConnectivityAsync));
        }

        private async Task RefreshDiagnosticsConnectivityAsync()
        {
            // Cancelling the previous source means a slower earlier check cannot overwrite the
            // panel after a newer check has started.
            _connectivityCts?.Cancel();
            _connectivityCts?.Dispose();
            _connectivityCts = new CancellationTokenSource();
            var token = _connectivityCts.Token;
            try
            {
                if (!_hasActiveSession)
                {
                    ApplyDiagnosticsPanelState(null);
                    return;
                }
                // ConfigureAwait(true) resumes on the UI thread, which the panel update needs.
                bool online = await ConnectivityHelper.CanReachSupabaseAsync(token).ConfigureAwait(true);
                // A newer refresh or the window closing may have cancelled this check during the
                // await, which makes its result stale.
                if (token.IsCancellationRequested)
                    return;
                ApplyDiagnosticsPanelState(online);
            }
            catch (OperationCanceledException)
            {
                // ignore
            }
        }

        /// <summary>
        /// A null value means no check was made. Only true shows the online panel; false falls to
        /// the offline text, hides any send status and re-enables the send button.
        /// </summary>
        private void ApplyDiagnosticsPanelState(bool? online)
        {
            if (!_hasActiveSession)
            {
                TxtDiagnosticsNoSession.Visibility = Visibility.Visible;
                TxtDiagnosticsOffline.Visibility = Visibility.Collapsed;
                PanelDiagnosticsOnline.Visibility = Visibility.Collapsed;
                TxtSendLogsStatus.Visibility = Visibility.Collapsed;
                return;
            }

            TxtDiagnosticsNoSession.Visibility = Visibility.Collapsed;
            if (online == true)
            {
                PanelDiagnosticsOnline.Visibility = Visibility.Visible;
                TxtDiagnosticsOffline.Visibility = Visibility.Collapsed;
            }
            else
            {
                PanelDiagnosticsOnline.Visibility = Visibility.Collapsed;
                TxtDiagnosticsOffline.Visibility = Visibility.Visible;
                TxtSendLogsStatus.Visibility = Visibility.Collapsed;
                BtnSendLogs.IsEnabled = true;
            }
        }

        /// <summary>
        /// Public so the owner can push a new session state into an open window. It rewrites the
        /// checkboxes from _settings and refreshes diagnostics.
        /// </summary>
        public void ApplySessionState(bool hasActiveSession)
        {
            _hasActiveSession = hasActiveSession;
            _suppressEvents = true;
            ChkRunAtStartup.IsChecked= _settings.RunAtStartup;
            ChkGpsForMarking.IsChecked= _settings.GpsEnabledForMarking;
            if (hasActiveSession)
            {
                ChkStartMinimized.IsChecked= _settings.StartMinimizedToTray;
                ChkStartMinimized.IsEnabled = true;
                TxtStartMinimizedHint.Text =
                    "Com sessão iniciada, o FlowIn abre apenas na bandeja (sem janela). Se desligar, a janela principal aparece em cada arranque da aplicação.";
                BorderStartMinimized.ToolTip = null;
            }
            else
            {
                ChkStartMinimized.IsChecked= false;
                ChkStartMinimized.IsEnabled = false;
                // Clears and saves the stored preference, so a value of true chosen during an
                // earlier session does not survive without one.
                _settings.StartMinimizedToTray = false;
                DesktopSettingsStore.Save(_settings);
                TxtStartMinimizedHint.Text =
                    "Disponível após iniciar sessão. Sem sessão, o ecrã de login é sempre mostrado no arranque.";
                BorderStartMinimized.ToolTip =
                    "Inicie sessão na conta para activar o arranque apenas na área de notificação.";
            }

            _suppressEvents = false;
            _ = RefreshDiagnosticsConnectivityAsync();
        }

        private void ChkRunAtStartup_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressEvents)
                return;
            var on = ChkRunAtStartup.IsChecked == true;
            _settings.RunAtStartup = on;
            DesktopSettingsStore.Save(_settings);
            // Startup registration follows the checkbox, after the setting itself has been saved.
            if (on)
                StartupService.Register();
            else
                StartupService.Unregister();
        }

        private void ChkStartMinimized_Changed(object sender, RoutedEventArgs e)
        {
            // Also ignores changes when there is no session, because the checkbox is then forced
            // off.
            if (_suppressEvents || !_hasActiveSession)
                return;
            _settings.StartMinimizedToTray = ChkStartMinimized.IsChecked == true;
            DesktopSettingsStore.Save(_settings);
        }

        private void ChkGpsForMarking_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressEvents)
                return;
            _settings.GpsEnabledForMarking = ChkGpsForMarking.IsChecked == true;
            DesktopSettingsStore.Save(_settings);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Reads the session again at click time and returns silently if there is none. It zips
        /// every local log file, uploads the zip under the employee id, and reports the outcome in
        /// the status text. The button stays disabled from before the upload until the finally
        /// block.
        /// </summary>
        private async void BtnSendLogs_Click(object sender, RoutedEventArgs e)
        {
            var session = App.Credentials.LoadSession();
            if (session == null)
                return;

            var files = DiagnosticsLog.GetAllLocalLogFiles();
            if (files.Count == 0)
            {
                ShowSendLogsStatus("Não há registos de diagnóstico neste equipamento ainda.", isError: true);
                return;
            }

            BtnSendLogs.IsEnabled = false;
            ShowSendLogsStatus("Compactando e enviando logs…", isError: false);
            try
            {
                // Zipping and file reads run on a pool thread, so the window stays responsive.
                byte[] zip = await Task.Run(() => BuildLogsZip(files));
                var emailSeg = SanitizeStorageSegment(session.UserEmail);
                // Object name is the employee id, then the sanitized e-mail and a local
                // yyyyMMdd-HHmmss stamp, so repeated sends from one user get distinct names.
                var objectPath = $"{session.EmployeeId}/{emailSeg}_{DateTime.Now:yyyyMMdd-HHmmss}.zip";
                var (ok, err) = await App.Supabase.UploadDiagnosticsZipAsync(session, zip, objectPath);
                if (ok)
                {
                    DiagnosticsLog.Info("logs_uploaded", $"Logs locais enviados ao suporte ({objectPath}).");
                    ShowSendLogsStatus("Logs enviados ao suporte. Obrigado!", isError: false);
                }
                else
                    ShowSendLogsStatus("Não foi possível enviar agora: " + (err ?? "verifique a ligação à internet."), isError: true);
            }
            catch (Exception ex)
            {
                ShowSendLogsStatus("Falha ao preparar o envio: " + ex.Message, isError: true);
            }
            finally
            {
                BtnSendLogs.IsEnabled = true;
            }
        }

        /// <summary>
        /// The MemoryStream is left open so it survives the archive's disposal. The archive must be
        /// disposed before ToArray, because only then is the zip's central directory written.
        /// Entries take only the file name.
        /// </summary>
        private static byte[] BuildLogsZip(IReadOnlyList<string> files)
        {
            using var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
            {
                foreach (var file in files)
                {
                    try
                    {
                        var entry = zip.CreateEntry(Path.GetFileName(file), CompressionLevel.Optimal);
                        using var entryStream = entry.Open();
                        // FileShare.ReadWrite lets this read log files that another writer still
                        // holds open.
                        using var src = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        src.CopyTo(entryStream);
                    }
                    catch { /* ignore a single bad file; keep going with the rest */ }
                }
            }
            return ms.ToArray();
        }

        private static string SanitizeStorageSegment(string? email)
        {
            var s = (email ?? "").Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(s)) return "sem-email";
            return Regex.Replace(s, @"[^a-z0-9@._\-]", "_");
        }

        private void ShowSendLogsStatus(string message, bool isError)
        {
            TxtSendLogsStatus.Text = message;
            // Red for errors and green for progress or success.
            TxtSendLogsStatus.Foreground = new SolidColorBrush(isError
                ? Color.FromRgb(0xDC, 0x26, 0x26)
                : Color.FromRgb(0x05, 0x96, 0x69));
            TxtSendLogsStatus.Visibility = Visibility.Visible;
        }
    }
}
