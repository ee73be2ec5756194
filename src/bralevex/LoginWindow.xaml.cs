/*
 * Login dialog that fills its fields from saved credentials and handles both login and quick
 * registration. On load it reads CredentialStore, fills the id and, if remembering is on, the
 * password, then applies the current mode. OK validates input, saves the entered credentials, and
 * calls register or login on ApiService. It then confirms the session with MeAsync. Only after
 * that does it set DialogResult to true, which ends the caller's ShowDialog. Exit sets it to
 * false.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Threading;
using bralevex.Services;

namespace bralevex;

/// <summary>
/// 저장된 자격증명을 불러오고 로그인/간편 가입을 처리하는 로그인 창.
/// </summary>
public partial class LoginWindow : Window
{
    private readonly ApiService _api;
    private readonly CredentialStore _cred;
    public bool LoginSucceeded { get; private set; }
    public string UsernameUsed { get; private set; } = "";

    public LoginWindow(ApiService api, CredentialStore cred)
    {
        InitializeComponent();
        _api = api;
        _cred = cred;
        // Errors while loading are swallowed, so a failing store still shows an empty form;
        // ApplyMode and focus run either way.
        Loaded += async (_, __) =>
        {
            try
            {
                var saved = await _cred.LoadAsync();
                if (saved != null)
                {
                    IdBox.Text = saved.Username ?? "";
                    RememberPw.IsChecked = saved.RememberPassword;
                    if (saved.RememberPassword && !string.IsNullOrWhiteSpace(saved.Password))
                    {
                        PasswordBox.Password = saved.Password;
                    }
                }
            }
            catch { }

            ApplyMode();
            IdBox.Focus();
        };
    }

    /// <summary>
    /// Queued at Background priority so it runs after pending layout and rendering work, when the
    /// window handle exists.
    /// </summary>
    private void LoginWindow_Loaded(object? sender, RoutedEventArgs e)
    {
        // 레이아웃/핸들 생성이 끝난 다음 창을 전면으로 끌어올린다.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                WindowState = WindowState.Normal;
                Show();
                Activate();
                Topmost = true;
                Topmost = false;
                Focus();
            }
            catch
            {
            }
        }), DispatcherPriority.Background);
    }

    private void Mode_Checked(object sender, RoutedEventArgs e)
    {
        // Checked can fire while InitializeComponent is still building the controls; before Loaded
        // it is skipped, and the Loaded handler applies the mode once.
        if (!IsLoaded) return;
        ApplyMode();
    }

    private void ApplyMode()
    {
        // Returns without changes if any named control is not yet created.
        if (ModeRegister == null || OkButton == null || RegisterPanel == null || ErrorText == null) return;
        var isRegister = ModeRegister.IsChecked == true;
        Title = isRegister ? "간편 가입" : "로그인";
        OkButton.Content = isRegister ? "가입" : "로그인";
        RegisterPanel.Visibility = isRegister ? Visibility.Visible : Visibility.Collapsed;
        ErrorText.Text = "";
    }

    private async void Ok_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = "";
        var id = (IdBox.Text ?? "").Trim();
        // Unlike the id, the password is not trimmed, so leading or trailing spaces are part of
        // it.
        var pw = (PasswordBox.Password ?? "");
        var isRegister = ModeRegister.IsChecked == true;

        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(pw))
        {
            ErrorText.Text = "아이디/비밀번호를 입력해 주세요.";
            return;
        }

        if (!IsValidUsername(id))
        {
            ErrorText.Text = "아이디는 영문/숫자/언더바(_) 3~16만 허용합니다.";
            return;
        }

        // Length and confirmation checks apply only to registration; login mode skips them.
        if (isRegister)
        {
            var pw2 = (Password2Box.Password ?? "");
            if (pw.Length < 6)
            {
                ErrorText.Text = "비밀번호는 6자 이상을 권장합니다.";
                return;
            }
            if (pw != pw2)
            {
                ErrorText.Text = "비밀번호 확인이 일치하지 않습니다.";
                return;
            }
        }

        // Save entered credentials
        try
        {
            // Saving happens before the request, so even a failed attempt is stored; the password
            // is handed over whether or not the remember box is checked, and save errors are
            // ignored.
            var remember = RememberPw.IsChecked == true;
            await _cred.SaveAsync(new CredentialStore.CredentialState
            {
                Username = id,
                Password = pw,
                RememberPassword = remember
            });
        }
        catch { }

        try
        {
            // disable UI while requesting
            IsEnabled = false;

            if (isRegister)
            {
                await _api.RegisterEasyAsync(id, pw, null);
            }
            else
            {
                await _api.LoginAsync(id, pw, null);
            }

            // A null profile is turned into an exception so it reaches the same error display as a
            // failed request.
            var me = await _api.MeAsync();
            if (me == null)
            {
                throw new Exception("로그인 검증 실패");
            }

            UsernameUsed = id;
            LoginSucceeded = true;
            // Setting DialogResult on a modal window makes ShowDialog return true in App, which
            // then opens the main window.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // Shows the exception message from either request or from the profile check.
            ErrorText.Text = "실패: " + ex.Message;
        }
        finally
        {
            IsEnabled = true;
        }
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        LoginSucceeded = false;
        // ShowDialog then returns false, and App shuts the process down.
        DialogResult = false;
        Close();
    }

    private static bool IsValidUsername(string s)
    {
        // Allows 3 to 16 ASCII letters, digits or underscores: "ab" fails as too short, "user_01"
        // passes, and "kim.lee" fails on the dot.
        return Regex.IsMatch(s, "^[a-zA-Z0-9_]{3,16}$");
    }
}
