/*
 * Watches for an Android phone through adb every 1.5 seconds, pushes a chosen file to the phone's
 * Download folder, pulls a typed phone path into a "received" folder beside the executable, and
 * launches scrcpy.exe from the app folder. Two combo-box positions are stored as JSON in
 * settings.json next to the executable. They are loaded before the combos are set, and the
 * _loading flag keeps the resulting change events from writing them straight back. adb calls run
 * as hidden child processes with redirected output, and their results or errors are appended to a
 * scrolling log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace NoNameDropApp
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds the two saved combo positions; with no file both stay 0, which Mirror_Click turns
        /// into --audio-source=output and no bitrate flag.
        /// </summary>
        public class AppSettings
        {
            public int AudioIndex { get; set; }
            public int QualityIndex { get; set; }
        }

        readonly DispatcherTimer _timer;
        readonly string _appDir;
        readonly string _settingsPath;
        AppSettings _settings = new AppSettings();
        /// <summary>
        /// _checking stops timer ticks from overlapping an adb check that is still awaited;
        /// _loading marks the constructor's own combo assignments.
        /// </summary>
        bool _checking, _loading;

        public MainWindow()
        {
            InitializeComponent();
            _appDir = AppDomain.CurrentDomain.BaseDirectory;
            _settingsPath = Path.Combine(_appDir, "settings.json");
            LoadSettings();

            // Setting SelectedIndex raises the change handlers, and without this flag they would
            // rewrite settings.json during startup.
            _loading = true;
            AudioCombo.SelectedIndex = _settings.AudioIndex;
            QualityCombo.SelectedIndex = _settings.QualityIndex;
            _loading = false;

            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            _timer.Tick += async (s, e) => await CheckDeviceAsync();
            // The first check runs once the window has loaded, then the timer repeats it every 1.5
            // seconds.
            Loaded += async (s, e) => { await CheckDeviceAsync(); _timer.Start(); };
        }

        /// <summary>
        /// A missing, unreadable or malformed file leaves the defaults in place; a file holding
        /// JSON null deserializes to null and is ignored.
        /// </summary>
        void LoadSettings()
        {
            try
            {
                if (File.Exists(_settingsPath))
                {
                    var s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_settingsPath));
                    if (s != null) _settings = s;
                }
            }
            catch { }
        }

        /// <summary>
        /// Write failures are swallowed, so an unwritable app folder only means the choices are not
        /// remembered.
        /// </summary>
        void SaveSettings()
        {
            try { File.WriteAllText(_settingsPath, JsonSerializer.Serialize(_settings)); }
            catch { }
        }

        void Settings_Click(object sender, RoutedEventArgs e)
        {
            SettingsPanel.Visibility = SettingsPanel.Visibility == Visibility.Visible
                ? Visibility.Collapsed : Visibility.Visible;
        }

        void Audio_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_loading) return;
            _settings.AudioIndex = AudioCombo.SelectedIndex;
            SaveSettings();
        }

        void Quality_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_loading) return;
            _settings.QualityIndex = QualityCombo.SelectedIndex;
            SaveSettings();
        }

        async Task CheckDeviceAsync()
        {
            // A tick can fire while an earlier check is still awaiting adb; such ticks return at
            // once, and finally clears the flag even when adb fails.
            if (_checking) return;
            _checking = true;
            try
            {
                string output;
                using (var p = new Process { StartInfo = MakeInfo("adb", "devices") })
                {
                    p.Start();
                    output = await p.StandardOutput.ReadToEndAsync();
                    await p.WaitForExitAsync();
                }
                // adb devices prints each serial, a tab and its state; only the state "device"
                // matches, so lines ending in unauthorized or offline count as not connected.
                bool connected = Regex.IsMatch(output, @"\tdevice");
                StatusDot.Fill = new SolidColorBrush(connected
                    ? Color.FromRgb(16, 185, 129) : Color.FromRgb(239, 68, 68));
                StatusText.Text = connected
                    ? "Телефон подключён — можно работать"
                    : "Телефон не найден. Подключи кабелем и включи USB-отладку";
            }
            catch
            {
                // Reached when adb cannot be started or its output cannot be read.
                StatusDot.Fill = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                StatusText.Text = "Не удалось проверить подключение (adb не найден?)";
            }
            finally { _checking = false; }
        }

        /// <summary>
        /// Redirecting the streams requires UseShellExecute to be false; CreateNoWindow hides the
        /// console.
        /// </summary>
        ProcessStartInfo MakeInfo(string exe, string args) => new ProcessStartInfo
        {
            FileName = exe,
            Arguments = args,
            WorkingDirectory = _appDir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        async Task<string> RunAdbAsync(params string[] args)
        {
            // Arguments stays empty and each value goes into ArgumentList, which quotes it
            // separately, so a path containing spaces reaches adb as one argument.
            var info = MakeInfo("adb", "");
            foreach (var a in args) info.ArgumentList.Add(a);
            using var p = new Process { StartInfo = info };
            p.Start();
            // Both streams are read at once, so a full stderr pipe cannot stall adb while stdout is
            // still being read.
            Task<string> output = p.StandardOutput.ReadToEndAsync();
            Task<string> errors = p.StandardError.ReadToEndAsync();
            // Output and error text are joined with no separator, and the whole is trimmed.
            string res = (await output + await errors).Trim();
            await p.WaitForExitAsync();
            // A failed push or pull (no phone, a missing path) exits non-zero; adb's reply then
            // goes to the caller's catch instead of a success message.
            if (p.ExitCode != 0) throw new Exception(res);
            return res;
        }

        void Log(string text)
        {
            // A newline is added only between entries, so the log never starts with a blank line.
            LogText.Text += (LogText.Text.Length > 0 ? "\n" : "") + text;
            LogScroll.ScrollToEnd();
        }

        async void SendFile_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog();
            if (dlg.ShowDialog() != true) return;
            string path = dlg.FileName;
            Log($"Отправляю: {Path.GetFileName(path)} ...");
            try
            {
                // The trailing slash makes the target a folder, so the file keeps its own name on
                // the phone.
                string res = await RunAdbAsync("push", path, "/sdcard/Download/");
                Log("Готово! Файл в папке Download на телефоне.");
                // Replies of 600 characters or more are left out to keep the log short.
                if (res.Length < 600) Log(res);
            }
            catch (Exception ex) { Log("Ошибка: " + ex.Message); }
        }

        async void ReceiveFile_Click(object sender, RoutedEventArgs e)
        {
            string remote = RecvPath.Text.Trim();
            if (string.IsNullOrEmpty(remote)) { Log("Укажи путь к файлу на телефоне."); return; }
            string dest = Path.Combine(_appDir, "received");
            // Runs on every pull; it does nothing when the folder already exists.
            Directory.CreateDirectory(dest);
            Log($"Получаю: {remote} ...");
            try
            {
                string res = await RunAdbAsync("pull", remote, dest);
                Log("Готово! Сохранено в папку received рядом с приложением.");
                if (res.Length < 600) Log(res);
            }
            catch (Exception ex) { Log("Ошибка: " + ex.Message); }
        }

        void Mirror_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var args = new List<string>();

                // Any index other than 0 or 1 takes the default branch, which sends both flags.
                switch (_settings.AudioIndex)      // 0 = ПК, 1 = телефон, 2 = оба
                {
                    case 0: args.Add("--audio-source=output"); break;
                    case 1: args.Add("--no-audio"); break;
                    default: args.Add("--audio-source=playback"); args.Add("--audio-dup"); break;
                }

                // Index 0 and any unlisted value add no bitrate flag, so scrcpy uses its own
                // default.
                switch (_settings.QualityIndex)    // 0 макс, 1 высокое, 2 среднее, 3 экономия
                {
                    case 1: args.Add("--video-bit-rate=8M"); break;
                    case 2: args.Add("--video-bit-rate=4M"); break;
                    case 3: args.Add("--video-bit-rate=2M"); break;
                }

                Process.Start(new ProcessStartInfo
                {
                    FileName = Path.Combine(_appDir, "scrcpy.exe"),
                    Arguments = string.Join(" ", args),
                    WorkingDirectory = _appDir,
                    UseShellExecute = true
                });
                Log("Зеркало запущено (" + AudioLabel() + ").");
            }
            catch (Exception ex) { Log("Ошибка запуска зеркала: " + ex.Message); }
        }

        /// <summary>
        /// Text for the log line written after launch.
        /// </summary>
        string AudioLabel() => _settings.AudioIndex switch
        {
            1 => "звук на телефоне",
            2 => "звук и на ПК, и на телефоне",
            _ => "звук на ПК"
        };
    }
}
