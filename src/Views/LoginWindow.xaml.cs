/*
 * Login window that reads e-mail and password, calls the remote login, raises OnLoginSuccess with
 * the returned session and hides itself. Closing is cancelled and turned into Hide, so one
 * instance is reused, and ClearPasswordAndErrors resets it between uses, optionally with a
 * session-expired banner. A toggle swaps between a PasswordBox and a plain TextBox by copying the
 * text across. _passwordPlainVisible picks which control GetPassword reads.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using FlowIn.Helpers;
using FlowIn.Models;

namespace FlowIn.Views
{
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// True while the plain TextBox is the visible, authoritative copy of the password.
        /// </summary>
        private bool _passwordPlainVisible;

        public event Action<UserSession>? OnLoginSuccess;

        public LoginWindow()
        {
            InitializeComponent();
            Title = AppVersion.PrefixWindowTitle("FlowIn — Entrar");
        }

        private string GetPassword()
        {
            return _passwordPlainVisible ? TxtPasswordPlain.Text : TxtPassword.Password;
        }

        private async void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            await DoLoginAsync();
        }

        private async void Input_KeyDown(object sender, KeyEventArgs e)
        {
            // Return in either input submits the form, in the same way as the button.
            if (e.Key == Key.Return) await DoLoginAsync();
        }

        private async Task DoLoginAsync()
        {
            // Enter still reaches here while the disabled button shows a login in flight.
            if (!BtnLogin.IsEnabled) return;
            var email = TxtEmail.Text.Trim();
            var password = GetPassword();
            // The e-mail is trimmed but the password is taken exactly as typed, spaces included.
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                ShowError("Preencha e-mail e senha.");
                return;
            }
            // Disabling the button is also the re-entry guard checked at the top of this method.
            SetLoading(true);
            try
            {
                var session = await App.Supabase.LoginAsync(email, password);
                // Subscribers run before the window hides. If the login call throws, the event is
                // not raised and the window stays visible.
                OnLoginSuccess?.Invoke(session!);
                Hide();
            }
            catch (Exception ex)
            {
                // The exception message is shown to the user unchanged.
                ShowError(ex.Message);
            }
            finally { SetLoading(false); }
        }

        private void ShowError(string message)
        {
            TxtError.Text = message;
            ErrorBorder.Visibility = Visibility.Visible;
            SessionExpiredBanner.Visibility = Visibility.Collapsed;
        }

        private void SetLoading(bool loading)
        {
            BtnLogin.IsEnabled = !loading;
            TxtLoading.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
            // Hides the error while loading but leaves it alone afterwards, so an error set in the
            // catch block survives the finally call.
            ErrorBorder.Visibility = loading ? Visibility.Collapsed : ErrorBorder.Visibility;
        }

        // Closing only hides the window; it is never actually closed here.
        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }

        private void BtnTogglePasswordVisibility_Click(object sender, RoutedEventArgs e)
        {
            if (_passwordPlainVisible)
            {
                // Copying the text back keeps both controls in step, so switching views never
                // loses what was typed.
                TxtPassword.Password = TxtPasswordPlain.Text;
                TxtPasswordPlain.Visibility = Visibility.Collapsed;
                TxtPassword.Visibility = Visibility.Visible;
                BtnTogglePasswordVisibility.ToolTip = "Mostrar senha";
                _passwordPlainVisible = false;
                SyncPasswordRevealIcons();
                TxtPassword.Focus();
            }
            else
            {
                TxtPasswordPlain.Text = TxtPassword.Password;
                TxtPassword.Visibility = Visibility.Collapsed;
                TxtPasswordPlain.Visibility = Visibility.Visible;
                BtnTogglePasswordVisibility.ToolTip = "Ocultar senha";
                _passwordPlainVisible = true;
                SyncPasswordRevealIcons();
                TxtPasswordPlain.Focus();
                // Puts the caret after the text so typing continues at the end.
                TxtPasswordPlain.CaretIndex = TxtPasswordPlain.Text.Length;
            }
        }

        /// <summary>Eye (open) vs eye with slash (hidden) for the reveal control.</summary>
        private void SyncPasswordRevealIcons()
        {
            PasswordEyeSlash.Visibility =
                _passwordPlainVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Clears password, error banners and password visibility.</summary>
        public void ClearPasswordAndErrors(bool sessionExpired = false)
        {
            // Both controls are cleared whichever one is visible, so no copy of the old password
            // remains in the hidden one.
            TxtPassword.Password = string.Empty;
            TxtPasswordPlain.Text = string.Empty;
            if (_passwordPlainVisible)
            {
                TxtPasswordPlain.Visibility = Visibility.Collapsed;
                TxtPassword.Visibility = Visibility.Visible;
                BtnTogglePasswordVisibility.ToolTip = "Mostrar senha";
                _passwordPlainVisible = false;
                SyncPasswordRevealIcons();
            }
            TxtError.Text = string.Empty;
            ErrorBorder.Visibility = Visibility.Collapsed;
            SessionExpiredBanner.Visibility = sessionExpired ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ForgotPasswordLink_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(
                this,
                "Para recuperar a senha, procure o administrador do sistema ou o responsável pelo acesso na sua empresa.",
                "Esqueceu a senha?",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }
}
