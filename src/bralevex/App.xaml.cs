/*
 * Keeps only one copy of the app running by way of a named mutex. A second launch tries to bring
 * the first copy's window to the front and then exits. The first launch shows the login dialog
 * with shutdown held to explicit calls. Only when that dialog returns true does it create the main
 * window and let closing that window end the app.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using bralevex.Services;

namespace bralevex;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Static, so the mutex object stays referenced for the whole process lifetime.
    /// </summary>
    private static Mutex? _mutex;
    private const string MutexName = "bralevex_single_instance_mutex_2026";

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    private const int SW_RESTORE = 9;

    protected override void OnStartup(StartupEventArgs e)
    {
        bool createdNew;
        // Passing true asks for initial ownership; createdNew comes back false when another
        // process already created this name.
        _mutex = new Mutex(true, MutexName, out createdNew);

        if (!createdNew)
        {
            TryActivateExistingInstance();
            Shutdown();
            return;
        }

        base.OnStartup(e);

        // 로그인 성공시에만 메인 창을 띄운다.
        // 메인 창 종료가 곧 앱 종료가 되면 로그인 창을 닫을 때 프로세스가 종료될 수
        // 있어(ShutdownMode=OnLastWindowClose 환경), 종료 모드를 명시적으로 고정한다.
        System.Windows.Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;

        var cred = new CredentialStore();
        var login = new LoginWindow(new ApiService(new TokenStore()), cred);
        // Setting Topmost to true and straight back to false lifts the login window above other
        // windows without pinning it there.
        login.WindowState = WindowState.Normal;
        login.Topmost = true;
        login.Topmost = false;
        login.Activate();
        bool? ok = login.ShowDialog();
        if (ok == true)
        {
            var main = new MainWindow();
            System.Windows.Application.Current.MainWindow = main;
            // Switched only after MainWindow is assigned, so closing the login dialog earlier
            // could not end the process.
            System.Windows.Application.Current.ShutdownMode = ShutdownMode.OnMainWindowClose;
            main.Show();
        }
        else
        {
            // A false or null result (closed without success) ends the process, since nothing else
            // would under explicit shutdown.
            Shutdown();
        }
    }

    private static void TryActivateExistingInstance()
    {
        try
        {
            var current = Process.GetCurrentProcess();
            foreach (var process in Process.GetProcessesByName(current.ProcessName))
            {
                if (process.Id == current.Id) continue;
                var handle = process.MainWindowHandle;
                if (handle == IntPtr.Zero)
                {
                    // MainWindowHandle is cached and may still be zero while the other copy starts
                    // up, so it refreshes and retries at most twice, 120 ms apart (about 240 ms).
                    for (int i = 0; i < 2 && handle == IntPtr.Zero; i++)
                    {
                        Thread.Sleep(120);
                        process.Refresh();
                        handle = process.MainWindowHandle;
                    }
                }
                if (handle != IntPtr.Zero)
                {
                    ShowWindow(handle, SW_RESTORE);
                    SetForegroundWindow(handle);
                    // Stops at the first matching process whose window could be restored.
                    break;
                }
            }
        }
        catch
        {
            // ignore
        }
    }
}
