/*
 * Shows the signed-in employee, the latest marking with its sync state, a sync error footer, an
 * update progress strip and a status dot. Until the Loaded handler has refreshed the header and
 * waited for app startup, marking refreshes are skipped and the latest status is parked in
 * _deferredStatus. The handler's finally block then hides the loading panel and applies both.
 * Closing only hides the window, and logout raises OnLogout before hiding it.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using FlowIn.Helpers;
using FlowIn.Models;

namespace FlowIn.Views;

/// <summary>Janela principal: header, última marcação, status e ações rápidas.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Set only in the Loaded handler's finally block; until then RefreshMarkingDisplay does
    /// nothing and UpdateStatus defers.
    /// </summary>
    private bool _initialLoadComplete;
    /// <summary>
    /// Only the most recent status is kept; earlier ones that arrive before loading ends are
    /// overwritten.
    /// </summary>
    private string? _deferredStatus;

    public event Action? OnLogout;

    public MainWindow()
    {
        InitializeComponent();
        Title = AppVersion.PrefixWindowTitle("FlowIn");
        LoadSessionInfo();
        // While loading, the spinner panel is shown and the status dot is hidden;
        // SetStartupLoadingVisible(false) reverses both.
        SetStartupLoadingVisible(true);
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            await RefreshEmployeeHeaderFromServerAsync();
            if (Application.Current is App app)
                await app.WaitForStartupReadyForUiAsync();
        }
        catch { }
        finally
        {
            // Runs even if the refresh or the startup wait throws, so the window never stays stuck
            // in its loading state.
            _initialLoadComplete = true;
            SetStartupLoadingVisible(false);
            RefreshMarkingDisplay();
            RefreshSyncStatusDisplay();
            if (!string.IsNullOrEmpty(_deferredStatus))
                ApplyStatusDot(_deferredStatus);
        }
    }

    // =====================================================================
    //  CARD: RODAPÉ / SYNC
    // =====================================================================

    /// <summary>Atualiza o rodapé de erro de sincronização.</summary>
    public Task RefreshTodayPanelAsync()
    {
        RefreshSyncStatusDisplay();
        return Task.CompletedTask;
    }

    private void RefreshSyncStatusDisplay()
    {
        var errMsg = App.Sync.LastSyncFailureMessage;
        // The footer is shown exactly when the sync service holds a non-blank failure message, and
        // hidden and cleared otherwise.
        if (!string.IsNullOrWhiteSpace(errMsg))
        {
            TxtSyncError.Text = errMsg;
            TxtSyncError.Visibility = Visibility.Visible;
        }
        else
        {
            TxtSyncError.Text = "";
            TxtSyncError.Visibility = Visibility.Collapsed;
        }
    }

    private void LoadSessionInfo()
    {
        var session = App.Credentials.LoadSession();
        if (session == null)
            return;
        ApplyUserHeader(session);
    }

    private static string BuildHeaderSubtitle(UserSession session)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(session.EmployeePositionLabel))
            parts.Add(session.EmployeePositionLabel.Trim());
        if (!string.IsNullOrWhiteSpace(session.EmployeeTeamName))
            parts.Add(session.EmployeeTeamName.Trim());
        // For example, position "Analista" and team "Suporte" give "Analista · Suporte"; if both
        // are blank the result is empty.
        return parts.Count > 0 ? string.Join(" · ", parts) : "";
    }

    private void ApplyUserHeader(UserSession session)
    {
        // The name falls back from full name to user name to email, trimming the first two; the
        // email is used as stored, even if blank.
        var name = !string.IsNullOrWhiteSpace(session.EmployeeFullName)
            ? session.EmployeeFullName.Trim()
            : !string.IsNullOrWhiteSpace(session.UserName)
                ? session.UserName.Trim()
                : session.UserEmail;
        var sub = BuildHeaderSubtitle(session);
        // The subtitle, when present, goes on a second line under the name.
        TxtUserDetail.Text = string.IsNullOrWhiteSpace(sub)
            ? name
            : name + Environment.NewLine + sub;
    }

    /// <summary>Reconfere cadastro no servidor e atualiza sessão local + cabeçalho.</summary>
    private async Task RefreshEmployeeHeaderFromServerAsync()
    {
        try
        {
            var before = App.Credentials.LoadSession();
            if (before == null)
                return;
            var updated = await App.Supabase.RefreshEmployeeProfileForSessionAsync(before)
                .ConfigureAwait(true);
            if (updated == null)
                return;
            // The refreshed profile is saved before the header changes, so later LoadSession calls
            // see the same data the header shows.
            App.Credentials.SaveSession(updated);
            ApplyUserHeader(updated);
        }
        catch
        {
            /* Offline / rede: mantém nome vindo do login. */
        }
    }

    private void RefreshPendingInfo()
    {
        var pending = App.Sync.PendingCount();
        if (pending > 0)
        {
            TxtPending.Text = pending + " apontamento(s) neste equipamento aguardando envio. "
                            + "Com Internet ativa, o envio é automático.";
            TxtPending.Visibility = Visibility.Visible;
        }
        else
        {
            TxtPending.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>Reflete na UI o resultado de um envio silencioso, sem interação do usuário.</summary>
    public void NotifySilentRefreshOutcome(bool isSuccess, bool requiresLogin = false)
    {
        if (isSuccess)
        {
            // On success, the footer is redrawn only when the current message contains one of
            // these session phrases; any other message is left as shown.
            if (App.Sync.LastSyncFailureMessage?.Contains("expirada") == true ||
                App.Sync.LastSyncFailureMessage?.Contains("Inicie sessão") == true)
            {
                RefreshSyncStatusDisplay();
            }
            return;
        }
        // A failure that needs a new login leaves the UI unchanged here.
        if (requiresLogin)
            return;
        // The offline text is shown only when the window is visible and no specific failure
        // message exists. It is not stored in the sync service, so the next
        // RefreshSyncStatusDisplay with a blank message hides it.
        if (IsVisible && string.IsNullOrWhiteSpace(App.Sync.LastSyncFailureMessage))
        {
            TxtSyncError.Text = "Sem ligação ao servidor no momento. O envio será automático quando a Internet estiver disponível.";
            TxtSyncError.Visibility = Visibility.Visible;
        }
    }

    public void RefreshMarkingDisplay()
    {
        // Skipped until initial load; the Loaded handler calls this in its finally block.
        if (!_initialLoadComplete) return;

        RefreshPendingInfo();
        RefreshSyncStatusDisplay();

        var info = App.Sync.GetLatestMarkingForDisplay();
        if (info == null)
        {
            DotPunchStatus.Visibility = Visibility.Collapsed;
            TxtPunchDate.Text = "";
            TxtMarkingDeliveryHint.Text = "";
            TxtMarkingDeliveryHint.Visibility = Visibility.Collapsed;
            BorderLastModality.Visibility = Visibility.Collapsed;
            return;
        }

        DotPunchStatus.Visibility = Visibility.Visible;
        // The UTC timestamp is converted to Brazil wall time before only day and month are shown.
        var local = BrazilTime.UtcToBrazilWall(info.TimestampUtc);
        // Any type other than "entrada" is displayed as an exit.
        var isEntrada = info.Type == "entrada";
        TxtPunchDate.Text = local.ToString("dd/MM", System.Globalization.CultureInfo.InvariantCulture);
        DotPunchStatus.Fill = isEntrada
            ? (Brush)FindResource("IconGreenBrush")
            : (Brush)FindResource("ErrorBrush");
        DotPunchStatus.ToolTip = isEntrada ? "Entrada" : "Saída";

        TxtMarkingDeliveryHint.Text = info.IsPendingSync
            ? "Guardada neste equipamento. Envio ao servidor ainda pendente — a jornada foi apontada localmente."
            : "Confirmada no servidor.";
        TxtMarkingDeliveryHint.Visibility = Visibility.Visible;

        // The modality badge appears only for markings already confirmed by the server whose
        // interval flag is known.
        var showLastModality = !info.IsPendingSync && info.ServerIntervalIsHomeOffice.HasValue;
        BorderLastModality.Visibility = showLastModality ? Visibility.Visible : Visibility.Collapsed;
        if (!showLastModality) return;

        // Value is safe here because showLastModality required HasValue.
        var homeOffice = info.ServerIntervalIsHomeOffice.Value;
        TxtLastModalityBadge.Text = homeOffice ? "Remoto" : "Presencial";
        BorderLastModality.Background = homeOffice
            ? (Brush)FindResource("ModalityHomeOfficeBgBrush")
            : (Brush)FindResource("ModalityPresencialBgBrush");
        TxtLastModalityBadge.Foreground = homeOffice
            ? (Brush)FindResource("ModalityHomeOfficeFgBrush")
            : (Brush)FindResource("ModalityPresencialFgBrush");
    }

    public void ShowUpdateStatus(string text, int? percent)
    {
        UpdateStrip.Visibility = Visibility.Visible;
        TxtUpdateStatus.Text = text;
        // A null percent switches the bar to indeterminate, for phases with no measurable
        // progress.
        if (percent.HasValue)
        {
            PbarUpdate.Visibility = Visibility.Visible;
            PbarUpdate.IsIndeterminate = false;
            PbarUpdate.Value = percent.Value;
        }
        else
        {
            PbarUpdate.Visibility = Visibility.Visible;
            PbarUpdate.IsIndeterminate = true;
        }
    }

    public void HideUpdateStatus()
    {
        UpdateStrip.Visibility = Visibility.Collapsed;
    }

    public void UpdateStatus(string status)
    {
        if (!_initialLoadComplete)
        {
            _deferredStatus = status;
            return;
        }
        ApplyStatusDot(status);
    }

    private void ApplyStatusDot(string status)
    {
        // Strings not listed leave the dot unchanged; "ok" and "erro" also refresh the marking
        // card.
        switch (status)
        {
            case "aguardando":
            case "registrando":
            case "saida_queued":
                DotStatus.Fill = new SolidColorBrush(Color.FromRgb(251, 191, 36));
                break;
            case "ok":
                DotStatus.Fill = new SolidColorBrush(Color.FromRgb(58, 168, 91));
                RefreshMarkingDisplay();
                break;
            case "erro":
                DotStatus.Fill = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                RefreshMarkingDisplay();
                break;
        }
    }

    // =====================================================================
    //  LOADING — verificação silenciosa ao abrir
    // =====================================================================

    private void SetStartupLoadingVisible(bool visible)
    {
        PanelLoading.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        DotStatus.Visibility = visible ? Visibility.Collapsed : Visibility.Visible;
    }

    // =====================================================================
    //  HEADER ACTIONS
    // =====================================================================

    private void Header_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // DragMove is called only while the button is down, since calling it otherwise raises an
        // exception.
        if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            DragMove();
    }

    private void BtnSettings_Click(object sender, RoutedEventArgs e)
    {
        if (Application.Current is App app)
            app.ShowDesktopSettingsDialog(null);
    }

    private void BtnLogout_Click(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(
            "Deseja sair da conta?\n\nO app irá parar de registrar marcações automaticamente.",
            "Sair da conta",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result == MessageBoxResult.Yes)
        {
            // Subscribers are notified before the window hides.
            OnLogout?.Invoke();
            Hide();
        }
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Closing is always cancelled and the window is only hidden, so it keeps its state and can
        // be shown again.
        e.Cancel = true;
        Hide();
    }
}
