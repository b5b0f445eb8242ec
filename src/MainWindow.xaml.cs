/*
 * Updates an installed application from a git repository, then starts it and closes this updater
 * window. When the window loads, a background thread empties a download folder beside this
 * executable and clones the repository into it. It then copies the cloned files, except git
 * metadata, into the parent folder of the updater's folder, and starts the executable found there.
 * Errors are reported in a message box, and the window always closes at the end.
 */
using LibGit2Sharp;
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Windows;

namespace CheckForUpdate2
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        string startupPath = AppDomain.CurrentDomain.BaseDirectory; /// get location of the executable file, currently we're running the CheckForUpdate2.exe
        /// <summary>
        /// The clone target sits under the updater's own folder and is emptied before each clone,
        /// so old files never mix with new ones.
        /// </summary>
        string downloadPath = AppDomain.CurrentDomain.BaseDirectory + "\\DownloadUpdate";

        public MainWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The work runs off the UI thread so the window stays responsive. IsBackground keeps
            // this thread from holding the process open after the window closes.
            new Thread(() =>
            {
                try
                {
                    if (!Directory.Exists(downloadPath))
                        Directory.CreateDirectory(downloadPath);
                    // ClearDirectory throws on a missing folder, so the folder must be created
                    // first. Emptying it gives the clone an empty target.
                    ClearDirectory(downloadPath);
                    Repository.Clone("https://repo.example/updates/StoriesApplication_v2.git", downloadPath);

                    // The update lands one level above the updater, e.g. base "D:\App\Updater\"
                    // gives "D:\App".
                    string targetDirectory = GetParentDirectory(startupPath);

                    CopyAllContents(downloadPath, targetDirectory);

                    string pathToExe = Path.Combine(targetDirectory, "StoriesApplication.exe");
                    if (File.Exists(pathToExe))
                    {
                        var startInfo = new ProcessStartInfo
                        {
                            FileName = pathToExe,
                            UseShellExecute = true
                        };
                        Process.Start(startInfo);
                        // Waits half a second after starting the process, before the finally block
                        // closes this window.
                        Thread.Sleep(500);
                    }
                    else
                    {
                        MessageBox.Show($"Không tìm thấy tập tin: {pathToExe}");
                    }
                }catch (Exception ex)
                {
                    MessageBox.Show("Lỗi trong quá trình cập nhật: " + ex.Message);
                }
                finally { this.Dispatcher.Invoke(() => Close()); }
            })
            { IsBackground = true }.Start();

        }

        /// <summary>
        /// Trims trailing separators, then cuts at the last DirectorySeparatorChar. For "D:\" the
        /// trimmed "D:" has no separator (index -1), and for "\App" the index is 0. Both cases
        /// throw instead of returning an empty or drive-only path.
        /// </summary>
        public static string GetParentDirectory(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("Đường dẫn không được để trống.");

            // Xóa dấu '\\' ở cuối nếu có
            path = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            // Tìm vị trí của dấu '\\' cuối cùng
            int lastSeparatorIndex = path.LastIndexOf(Path.DirectorySeparatorChar);

            if (lastSeparatorIndex <= 0) // Nếu không có dấu '\' hoặc chỉ còn ổ đĩa ('D:\')
                throw new InvalidOperationException($"Không thể cắt thêm thư mục từ đường dẫn: {path}");

            return path.Substring(0, lastSeparatorIndex);
        }

        /// <summary>
        /// Recursively merges the source into the target, overwriting files with the same name.
        /// Files already in the target that are not in the source are left untouched.
        /// </summary>
        public static void CopyAllContents(string sourceDir, string targetDir)
        {
            if (!Directory.Exists(sourceDir))
                throw new DirectoryNotFoundException($"Source directory not found: {sourceDir}");

            if (!Directory.Exists(targetDir))
                Directory.CreateDirectory(targetDir);

            // Copy all files
            foreach (var file in Directory.GetFiles(sourceDir))
            {
                string fileName = Path.GetFileName(file);
                if (fileName.StartsWith(".git", StringComparison.OrdinalIgnoreCase)) continue;
                string destFile = Path.Combine(targetDir, fileName);
                File.Copy(file, destFile, overwrite: true);



            }

            // Copy all subdirectories (recursive)
            foreach (var directory in Directory.GetDirectories(sourceDir))
            {
                string dirName = Path.GetFileName(directory);
                if (dirName.Equals(".git", StringComparison.OrdinalIgnoreCase)) continue;
                string destDir = Path.Combine(targetDir, dirName);
                CopyAllContents(directory, destDir);
            }
        }

        public static void ClearDirectory(string targetDirectory)
        {
            // Kiểm tra xem thư mục có tồn tại hay không
            if (!Directory.Exists(targetDirectory))
                throw new DirectoryNotFoundException($"Thư mục không tồn tại: {targetDirectory}");

            // Bỏ cờ read-only trước khi xóa
            foreach (string file in Directory.GetFiles(targetDirectory, "*", SearchOption.AllDirectories))
            {
                RemoveReadOnlyFlag(file);
            }
            foreach (string directory in Directory.GetDirectories(targetDirectory, "*", SearchOption.AllDirectories))
            {
                RemoveReadOnlyFlag(directory);
            }

            // Xóa toàn bộ file trong thư mục
            foreach (var file in Directory.GetFiles(targetDirectory))
            {
                File.Delete(file);
            }

            // Xóa toàn bộ thư mục con trong thư mục
            foreach (var directory in Directory.GetDirectories(targetDirectory))
            {
                Directory.Delete(directory, true); // Xóa đệ quy
            }
        }

        private static void RemoveReadOnlyFlag(string path)
        {
            // File.GetAttributes also accepts directory paths, so the same helper serves both
            // loops.
            FileAttributes attributes = File.GetAttributes(path);

            if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            {
                attributes &= ~FileAttributes.ReadOnly; // Loại bỏ cờ read-only
                File.SetAttributes(path, attributes);
            }
        }
    }
}
