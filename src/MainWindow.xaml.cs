/*
 * Runs one inspection from a button click. It validates the entered credentials, collects the PC's
 * assets on a worker thread while showing progress, then submits the report with the same
 * credentials and shows the returned access token. Login and submission share one ApiClient, and
 * collection starts only after validation succeeds. The _isRunning flag and the disabled button
 * block a second run until the finally block restores them.
 */
using System.Windows;
using PCInspection.Agent.Models;
using PCInspection.Agent.Services;

namespace PCInspection.Agent;

public partial class MainWindow : Window
{
    /// <summary>
    /// Guards against re-entry: the handler is async void, so the window stays responsive and
    /// another click could otherwise start a second run while the first is awaiting.
    /// </summary>
    private bool _isRunning = false;

    public MainWindow()
    {
        InitializeComponent();
    }

    private async void StartButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isRunning) return;

        var serverUrl = ServerUrlBox.Text.Trim();
        var username = UsernameBox.Text.Trim();
        // The password is taken as typed, without trimming, so surrounding spaces are part of it.
        var password = PasswordBox.Password;

        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
        {
            MessageBox.Show("아이디와 비밀번호를 입력하세요.", "입력 오류", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _isRunning = true;
        StartButton.IsEnabled = false;
        StartButton.Content = "조사 진행 중...";
        LogBox.Text = "";
        ProgressBar.Value = 0;

        // The collector calls this from the Task.Run thread. Dispatcher.Invoke runs the update on
        // the UI thread and blocks the collector until the update finishes.
        void Progress(string message, int percent)
        {
            Dispatcher.Invoke(() =>
            {
                ProgressBar.Value = percent;
                StatusText.Text = message;
                // {percent,3} pads to three characters, so 10 prints as ' 10' and 100 as '100',
                // which keeps the log lines aligned.
                AppendLog($"  [{percent,3}%] {message}");
            });
        }

        try
        {
            AppendLog("서버 인증 확인 중...");
            StatusText.Text = "서버 인증 확인 중...";

            // using var keeps the client alive across both requests and disposes it when the try
            // block is left, including the early return after a failed login.
            using var client = new ApiClient(serverUrl);
            var (success, loginMsg, displayName, department) = await client.ValidateLoginAsync(username, password);

            if (!success)
            {
                AppendLog($"[인증 실패] {loginMsg}");
                StatusText.Text = "인증 실패";
                MessageBox.Show(loginMsg, "인증 실패", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            AppendLog($"[인증 성공] {displayName} ({department})");
            AppendLog("");
            AppendLog("=== PC 정보 수집 시작 ===");

            var notes = NotesBox.Text.Trim();
            var collector = new AssetCollectorService();
            // A null display name falls back to the login ID, and a null department falls back to
            // an empty string.
            var report = await Task.Run(() => collector.Collect(displayName ?? username, department ?? "", notes, Progress));

            AppendLog("");
            AppendLog($"수집 완료: 상업용 SW {report.CommercialPrograms.Count}개, 오류 {report.Errors.Count}건");

            if (report.Errors.Count > 0)
            {
                AppendLog("");
                AppendLog("[수집 오류]");
                foreach (var err in report.Errors)
                    AppendLog($"  - {err.ItemName}: {err.Reason}");
            }

            AppendLog("");
            AppendLog("서버 전송 중...");
            StatusText.Text = "서버 전송 중...";

            var (submitSuccess, submitMsg, reportId, accessToken) = await client.SubmitReportAsync(report, username, password);

            if (submitSuccess)
            {
                ProgressBar.Value = 100;
                StatusText.Text = "조사 완료!";
                AppendLog($"[전송 성공] {submitMsg}");
                AppendLog("");
                AppendLog("==========================================");
                AppendLog($"  조회 코드: {accessToken}");
                // serverUrl is used here with only whitespace trimmed, unlike in ApiClient, so a
                // value ending in '/' produces '//Result'.
                AppendLog($"  웹에서 확인: {serverUrl}/Result?token={accessToken}");
                AppendLog("==========================================");
                MessageBox.Show($"조사가 완료되었습니다!\n\n조회 코드: {accessToken}\n\n웹에서 결과를 확인할 수 있습니다.",
                    "완료", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                StatusText.Text = "전송 실패";
                AppendLog($"[전송 실패] {submitMsg}");
                MessageBox.Show($"전송 실패: {submitMsg}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        catch (Exception ex)
        {
            // Reached by exceptions that are not turned into result tuples, such as those thrown
            // while building the submission payload.
            AppendLog($"[오류] {ex.Message}");
            StatusText.Text = "오류 발생";
            MessageBox.Show($"오류: {ex.Message}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _isRunning = false;
            StartButton.IsEnabled = true;
            StartButton.Content = "조사 시작";
        }
    }

    private void AppendLog(string text)
    {
        LogBox.AppendText(text + Environment.NewLine);
        LogBox.ScrollToEnd();
    }
}
