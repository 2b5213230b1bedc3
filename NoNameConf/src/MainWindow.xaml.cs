/*
 * Installs, updates and removes an application that ships inside this assembly as an embedded zip
 * archive, placing it under the user's local application data folder. RefreshState reads the disk
 * to decide what the window shows: whether the app is installed, and whether the stored version
 * matches the Version constant. Install extracts the archive over any existing files, writes
 * version.txt, and can add desktop and Start menu shortcuts through the WScript.Shell COM object.
 * Uninstall deletes those shortcuts and then the whole install folder. Both handlers show any
 * exception message in LogText and refresh the state only on success.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace NoNameConf
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Compared by exact string equality with the trimmed contents of version.txt, so a stored
        /// "1.0" is offered as an update rather than a reinstall.
        /// </summary>
        private const string Version = "1.0.0";
        /// <summary>
        /// Must equal the embedded resource's full manifest name, or ExtractPayload throws.
        /// </summary>
        private const string ResourceName = "NoNameConf.payload.zip";

        private static string InstallDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NoNameDrop");
        private static string ExePath => Path.Combine(InstallDir, "NoNameDropApp.exe");

        public MainWindow()
        {
            InitializeComponent();
            RefreshState();
        }

        private void RefreshState()
        {
            if (IsInstalled())
            {
                string v = ReadVersion();
                // If version.txt holds "0.9.0", the status becomes "Установлено: v0.9.0 — можно
                // обновить до v1.0.0". If only the exe exists, v is "?" and an update is offered.
                StatusText.Text = "Установлено: v" + v + (v == Version ? " (актуальная)" : " — можно обновить до v" + Version);
                InstallBtn.Content = v == Version ? "Переустановить" : "Обновить до v" + Version;
                UninstallBtn.Visibility = Visibility.Visible;
            }
            else
            {
                StatusText.Text = "NoName Drop не установлен. Нажми «Установить».";
                InstallBtn.Content = "Установить v" + Version;
                UninstallBtn.Visibility = Visibility.Collapsed;
            }
        }

        private bool IsInstalled()
        {
            return File.Exists(Path.Combine(InstallDir, "version.txt")) || File.Exists(ExePath);
        }

        private string ReadVersion()
        {
            try
            {
                string f = Path.Combine(InstallDir, "version.txt");
                // Trim drops the trailing newline an edited file may have. Any read error is
                // reported as "?" rather than thrown.
                return File.Exists(f) ? File.ReadAllText(f).Trim() : "?";
            }
            catch { return "?"; }
        }

        private void Install_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Extraction overwrites files but keeps files the archive lacks.
                Directory.CreateDirectory(InstallDir);
                ExtractPayload();
                // Written only after extraction succeeds, so a failed extraction doesn't record
                // the new version.
                File.WriteAllText(Path.Combine(InstallDir, "version.txt"), Version);

                // IsChecked is bool?, so a null state counts as unchecked.
                if (ShortcutsCheck.IsChecked == true)
                {
                    string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                    CreateShortcut(Path.Combine(desktop, "NoName Drop.lnk"));
                    string startDir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.Programs), "NoName Drop");
                    Directory.CreateDirectory(startDir);
                    CreateShortcut(Path.Combine(startDir, "NoName Drop.lnk"));
                }

                LogText.Text = "Готово. Установлено в: " + InstallDir;
                RefreshState();
            }
            catch (Exception ex)
            {
                LogText.Text = "Ошибка установки: " + ex.Message;
            }
        }

        private void ExtractPayload()
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            using (Stream s = asm.GetManifestResourceStream(ResourceName))
            {
                if (s == null) throw new Exception("Не найден встроенный архив приложения");
                ZipFile.ExtractToDirectory(s, InstallDir, overwriteFiles: true);
            }
        }

        private void CreateShortcut(string lnkPath)
        {
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            // Without WScript.Shell, shortcut creation is skipped silently and the install still
            // reports success.
            if (t == null) return;
            dynamic shell = Activator.CreateInstance(t);
            dynamic lnk = shell.CreateShortcut(lnkPath);
            lnk.TargetPath = ExePath;
            lnk.WorkingDirectory = InstallDir;
            lnk.IconLocation = ExePath;
            lnk.Description = "NoName Drop — передача файлов и зеркало по USB";
            lnk.Save();
        }

        private void Uninstall_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                RemoveShortcuts();
                // Shortcuts are removed first. If a file in the folder is locked, Delete throws,
                // the catch reports it, and the displayed state is not refreshed.
                if (Directory.Exists(InstallDir)) Directory.Delete(InstallDir, true);
                LogText.Text = "NoName Drop удалён.";
                RefreshState();
            }
            catch (Exception ex)
            {
                LogText.Text = "Ошибка удаления: " + ex.Message;
            }
        }

        private void RemoveShortcuts()
        {
            try
            {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                TryDelete(Path.Combine(desktop, "NoName Drop.lnk"));
                TryDelete(Path.Combine(programs, "NoName Drop", "NoName Drop.lnk"));
                // Also removes a shortcut placed directly in Programs, a location Install_Click
                // never uses.
                TryDelete(Path.Combine(programs, "NoName Drop.lnk"));
                string dir = Path.Combine(programs, "NoName Drop");
                // The Start menu folder is removed only when empty, so anything else stored there
                // survives.
                if (Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length == 0)
                    Directory.Delete(dir);
            }
            catch { }
        }

        private static void TryDelete(string path)
        {
            // Errors are swallowed so one failed deletion doesn't stop the others.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
