/*
 * Shows a yes/no start prompt and a progress window for the updater, writing its own failures to
 * logs/updater-ui.log under the base folder. TryStart runs the window on a separate STA background
 * thread, and the static _form and _uiThread fields are shared between that thread and the caller.
 * Calls from the caller go through Post, which marshals them onto the window thread with
 * BeginInvoke and drops them when no window handle exists. Call ConfigureDiagnostics first so that
 * failures are logged. Call TryStart before any progress update, and call Close last to end the
 * window thread.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ClientMonitor.Updater
{
    internal static class UpdateProgressUi
    {
        private const string WindowTitle = "클라이언트 모니터 업데이트";
        /// <summary>
        /// Upper bound on how long TryStart waits for the window to be shown. If it times out, the
        /// update carries on without the window.
        /// </summary>
        private const int StartWaitMs = 5000;
        /// <summary>
        /// How long Close waits for the window thread to end before it gives up and logs the
        /// failure.
        /// </summary>
        private const int CloseWaitMs = 3000;

        /// <summary>
        /// Serializes log appends, because the window thread and the caller's thread can both write
        /// diagnostics.
        /// </summary>
        private static readonly object _sync = new object();
        /// <summary>
        /// Stays null until ConfigureDiagnostics runs. Until then WriteDiagnostics drops every
        /// message.
        /// </summary>
        private static string _diagnosticsPath;
        private static Thread _uiThread;
        /// <summary>
        /// Only the window thread writes this field, and Post reads it from other threads. It is
        /// null whenever no window is running.
        /// </summary>
        private static ProgressForm _form;

        public static void ConfigureDiagnostics(string baseDir)
        {
            _diagnosticsPath = Path.Combine(baseDir, "logs", "updater-ui.log");

            try
            {
                // With ThrowException set, an exception on the window thread leaves
                // Application.Run and reaches the catch in RunWindow, where it is logged. The mode
                // can only be set before any window exists, so a failure here is logged and
                // otherwise ignored.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
            }
            catch (Exception ex)
            {
                WriteDiagnostics("UI 예외 처리 방식 설정 실패: " + ex.Message);
            }
        }

        public static bool ConfirmStart(string baseDir, string boardKey)
        {
            try
            {
                string message =
                    "클라이언트 모니터를 최신 빌드로 업데이트합니다." + Environment.NewLine + Environment.NewLine +
                    "대상 폴더: " + baseDir + Environment.NewLine +
                    "빌드 게시판: " + boardKey + Environment.NewLine + Environment.NewLine +
                    "실행 중인 Client_Monitor.exe는 종료됩니다. 계속하시겠습니까?";

                // Only an explicit Yes starts the update. If the box cannot be shown at all, the
                // catch below also returns false.
                return MessageBox.Show(message, WindowTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
            }
            catch (Exception ex)
            {
                WriteDiagnostics("확인 창 표시 실패: " + ex);
                return false;
            }
        }

        public static void TryStart()
        {
            // This event is set when the window is first shown and again when RunWindow exits. A
            // window that fails to open therefore releases the caller early instead of holding it
            // for the full wait.
            ManualResetEvent ready = new ManualResetEvent(false);
            Thread thread = new Thread(() => RunWindow(ready));
            // The thread is a background thread so it cannot keep the process alive, and it is STA
            // because Windows Forms requires that.
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);

            try
            {
                thread.Start();
                // The thread is stored only after Start succeeds, so Close has nothing to join if
                // the thread never started.
                _uiThread = thread;
                // A timeout is only logged. Until the window handle exists, Post silently drops
                // every update.
                if (!ready.WaitOne(StartWaitMs))
                {
                    WriteDiagnostics("진행 창이 제한 시간 안에 열리지 않았습니다.");
                }
            }
            catch (Exception ex)
            {
                WriteDiagnostics("진행 창 스레드 시작 실패: " + ex.Message);
            }
        }

        public static void SetContext(string baseDir, string boardKey)
        {
            Post(form => form.SetContext("대상 폴더: " + baseDir + Environment.NewLine + "빌드 게시판: " + boardKey));
        }

        public static void SetStatus(string title, string detail, int percent)
        {
            Post(form => form.SetStatus(title, detail, percent));
        }

        public static void AppendDetail(string line)
        {
            Post(form => form.AppendDetail(line));
        }

        public static void Complete(string message)
        {
            Post(form => form.ShowResult("업데이트 완료", message, false));
        }

        public static void Fail(string message)
        {
            Post(form => form.ShowResult("업데이트 실패", message, true));
        }

        public static void Close()
        {
            Thread thread = _uiThread;
            if (thread == null)
            {
                return;
            }

            // Closing the form ends Application.Run, which lets the thread finish. If there is no
            // form, Post does nothing, and Join waits for the thread to end on its own or for the
            // timeout.
            Post(form => form.Close());
            if (!thread.Join(CloseWaitMs))
            {
                WriteDiagnostics("진행 창 스레드가 제한 시간 안에 종료되지 않았습니다.");
            }

            // Cleared even after a timeout, so a second Close returns at once.
            _uiThread = null;
        }

        private static void RunWindow(ManualResetEvent ready)
        {
            try
            {
                ProgressForm form = new ProgressForm();
                form.Shown += (sender, e) => ready.Set();
                // The form is published before Application.Run creates its handle. Post checks
                // IsHandleCreated, so calls made in that gap are dropped rather than failing.
                _form = form;
                Application.Run(form);
            }
            catch (Exception ex)
            {
                WriteDiagnostics("진행 창 오류: " + ex);
            }
            finally
            {
                // Clearing the form here makes every later Post a no-op, whether the window closed
                // normally or threw.
                _form = null;
                ready.Set();
            }
        }

        private static void Post(Action<ProgressForm> action)
        {
            // Read once into a local, so the window thread clearing _form between the check and
            // the call cannot cause a null reference.
            ProgressForm form = _form;
            if (form == null || form.IsDisposed || !form.IsHandleCreated)
            {
                return;
            }

            try
            {
                // BeginInvoke queues the action on the window thread and returns without waiting.
                // If the window closes after the check above, the call throws, and the failed
                // update is only logged.
                form.BeginInvoke(new MethodInvoker(() => action(form)));
            }
            catch (Exception ex)
            {
                WriteDiagnostics("진행 창 갱신 실패: " + ex.Message);
            }
        }

        private static void WriteDiagnostics(string message)
        {
            string path = _diagnosticsPath;
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            try
            {
                // The timestamp has milliseconds and uses the invariant culture, so its format
                // does not depend on the user's locale.
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + message;
                lock (_sync)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // The encoding writes a UTF-8 byte order mark only when the file is new;
                    // appends to an existing file add none. Any error is swallowed, so logging
                    // never interrupts the update.
                    File.AppendAllText(path, line + Environment.NewLine, new UTF8Encoding(true));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A fixed-size dialog laid out with absolute pixel bounds. Its methods must run on the
        /// window thread, which Post arranges.
        /// </summary>
        private sealed class ProgressForm : Form
        {
            private readonly Label _contextLabel = new Label();
            private readonly Label _titleLabel = new Label();
            private readonly Label _detailLabel = new Label();
            private readonly ProgressBar _progressBar = new ProgressBar();
            private readonly Label _percentLabel = new Label();
            private readonly TextBox _logBox = new TextBox();

            public ProgressForm()
            {
                Text = WindowTitle;
                ClientSize = new Size(600, 420);
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                MinimizeBox = false;
                StartPosition = FormStartPosition.CenterScreen;

                _contextLabel.SetBounds(12, 12, 576, 40);
                _titleLabel.SetBounds(12, 60, 576, 24);
                _titleLabel.Font = new Font(Font, FontStyle.Bold);
                _detailLabel.SetBounds(12, 88, 576, 22);
                _detailLabel.AutoEllipsis = true;
                _progressBar.SetBounds(12, 116, 520, 22);
                _percentLabel.SetBounds(540, 118, 48, 22);
                _percentLabel.TextAlign = ContentAlignment.MiddleRight;
                _logBox.SetBounds(12, 148, 576, 260);
                _logBox.Multiline = true;
                _logBox.ReadOnly = true;
                _logBox.ScrollBars = ScrollBars.Vertical;

                Controls.AddRange(new Control[] { _contextLabel, _titleLabel, _detailLabel, _progressBar, _percentLabel, _logBox });
            }

            public void SetContext(string text)
            {
                _contextLabel.Text = text;
            }

            public void SetStatus(string title, string detail, int percent)
            {
                // ProgressBar.Value throws outside its default 0 to 100 range, so the percent is
                // clamped first: 150 becomes 100 and -5 becomes 0.
                int value = Math.Max(0, Math.Min(100, percent));
                _titleLabel.Text = title;
                _detailLabel.Text = detail;
                _progressBar.Value = value;
                _percentLabel.Text = value.ToString(CultureInfo.InvariantCulture) + "%";
            }

            public void AppendDetail(string line)
            {
                _logBox.AppendText(line + Environment.NewLine);
            }

            public void ShowResult(string title, string message, bool failed)
            {
                // Success forces the bar to 100, while failure keeps the bar where it stopped (40
                // stays 40). The colour set next stays on the label for any later SetStatus call.
                SetStatus(title, message, failed ? _progressBar.Value : 100);
                _detailLabel.ForeColor = failed ? Color.Firebrick : Color.DarkGreen;
            }
        }
    }
}
