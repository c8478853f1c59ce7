/*
 * Collects a username and password, takes the login host from the whitelabel settings rather than
 * from the user, authenticates through the shared client, and on success saves the account and
 * calls the main window's login handler. If no host is known yet, it refreshes the settings and
 * picks a reachable host first. Errors go to ErrorText through Fail. The button is disabled while
 * network calls run, which also blocks the Enter shortcut.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorriVik.Core;

namespace NorriVik.Views
{
    public partial class LoginView : UserControl
    {
        public LoginView()
        {
            InitializeComponent();

            Loaded += (_, __) => UserBox.Focus();
            // Enter starts a login only while the button is enabled, so pressing it during a
            // pending attempt does not start a second one.
            KeyDown += (_, e) => { if (e.Key == Key.Enter && BtnLogin.IsEnabled) BtnLogin_Click(null, null); };
        }

        public void Prefill()
        {
            // Null stored values become empty boxes, and any earlier error is hidden.
            UserBox.Text = Store.Account.Username ?? "";
            PassBox.Password = Store.Account.Password ?? "";
            ErrorText.Visibility = Visibility.Collapsed;
        }

        private async void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            var host = Whitelabel.Host;                  // registered login address (if any)
            var user = UserBox.Text?.Trim() ?? "";
            var pass = PassBox.Password ?? "";
            // Only an empty username is rejected here; an empty password still goes to the server.
            if (user.Length == 0) { Fail("Попълни потребител и парола."); return; }

            // The login address is not typed by the user - it comes from the
            // whitelabel settings. If it hasn't loaded yet, fetch it now.
            if (string.IsNullOrWhiteSpace(host))
            {
                BtnLogin.IsEnabled = false;
                BtnLogin.Content = "Настройки…";
                await Whitelabel.RefreshAsync();
                await Whitelabel.SelectReachableHostAsync();
                BtnLogin.IsEnabled = true;
                BtnLogin.Content = "Вход";

                // Re-read after the refresh; if it is still blank, the login stops with the button
                // already restored above.
                host = Whitelabel.Host;
                if (string.IsNullOrWhiteSpace(host))
                { Fail("Няма връзка с нашия сървър за настройки. Провери интернета и опитай пак."); return; }
            }

            BtnLogin.IsEnabled = false;
            BtnLogin.Content = "Свързване…";
            ErrorText.Visibility = Visibility.Collapsed;

            try
            {
                AppState.Client.SetCredentials(host, user, pass);
                var auth = await AppState.Client.AuthenticateAsync();
                // Success means auth == 1; a null response or missing UserInfo counts as wrong
                // credentials.
                if (auth?.UserInfo == null || auth.UserInfo.auth != 1)
                { Fail("Грешен потребител или парола."); return; }

                // Login works - remember the account.
                Store.SaveAccount(host, user, pass);
                MainWindow.Instance.OnLoginSucceeded();
            }
            catch (Exception ex)
            {
                Fail("Няма връзка със сървъра. " + ex.Message);
            }
            finally
            {
                // Runs on every path, including the Fail return inside try and any exception, so
                // the button is never left disabled.
                BtnLogin.IsEnabled = true;
                BtnLogin.Content = "Вход";
            }
        }

        private void Fail(string msg)
        {
            ErrorText.Text = msg;
            ErrorText.Visibility = Visibility.Visible;
        }
    }
}
