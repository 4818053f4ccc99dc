/*
 * Downloads a version string and a zip archive over HTTP, extracts the archive beside the running
 * executable, and starts the client executable found there. The constructor builds every path from
 * the executable's folder, then starts RunUpdateAsync, whose failures show in a message box before
 * shutdown. RunUpdateAsync first checks a hidden version file: a match launches the client, and a
 * mismatch deletes the file. It then downloads and unzips, rewrites the version file and runs the
 * same check again, which now matches.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Windows;

namespace WoflTeamLauncherUpdater;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Folder of the running executable; every path below is built from it, so the client files sit
    /// beside the updater.
    /// </summary>
    private readonly string _AppDomainPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule!.FileName)!;

    private readonly string _launcherName = "WolfTeamClient";

    private readonly string _launcherVersion = "ClientVersion.txt";

    private readonly string _downloadFileExtension = ".zip";

    private readonly string _launchFileExtension = ".exe";

    private string downloadUrl = "https://cdn.example/WolfTeamClient.zip";

    private string downloadVersionUrl = "https://versions.example/ver.txt";

    private string downloadPath;
    private string launcherPath;
    private string unzipPath;
    private string versionPath;
    private string rootPath;

    private CancellationTokenSource _timeOutCancellationTokenSource;

    public MainWindow()
    {
        InitializeComponent();

        launcherPath = Path.Combine(_AppDomainPath, $"{_launcherName}{_launchFileExtension}");
        versionPath = Path.Combine(_AppDomainPath, _launcherVersion);
        // unzipPath and downloadPath resolve to the same file, so UnzipFile opens exactly the
        // archive that DownloadFile wrote.
        unzipPath = Path.Combine(_AppDomainPath, $"{_launcherName}{_downloadFileExtension}");
        rootPath = Path.Combine(_AppDomainPath, _launcherName);
        downloadPath = rootPath + _downloadFileExtension;

        TextBlock.Visibility = Visibility.Hidden;
        ProgressBarDownload.Visibility = Visibility.Hidden;

        _timeOutCancellationTokenSource = new CancellationTokenSource();

        // The continuation runs only if the update faults, and on the UI context, so the message
        // box and shutdown happen on the UI thread; GetBaseException unwraps the
        // AggregateException to its inner cause.
        RunUpdateAsync().ContinueWith(task =>
        {
            MessageBox.Show("Update Error: " + task.Exception!.GetBaseException().Message);
            Application.Current.Shutdown();
        }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private async Task RunUpdateAsync()
    {
        var version = await DownloadVersionAsync();

        TextBlock.Text = "Đang kiểm tra";
        TextBlock.Visibility = Visibility.Visible;

        await StartLauncherIfUpToDateAsync(version);

        ProgressBarDownload.Visibility = Visibility.Visible;
        TextBlock.Text = "Đang cập nhật";
        await DownloadFile(downloadUrl, downloadPath);
        await UnzipFile(unzipPath, _AppDomainPath);

        // After a mismatch StartLauncherIfUpToDateAsync has deleted the file, so it is rewritten
        // here with the fresh version and hidden, letting the next check match.
        if (!File.Exists(versionPath))
        {
            await File.WriteAllTextAsync(versionPath, version.Trim(), _timeOutCancellationTokenSource.Token);
            File.SetAttributes(versionPath, FileAttributes.Hidden);
        }

        ProgressBarDownload.Visibility = Visibility.Hidden;
        TextBlock.Text = "Đang khởi động Launcher";

        await StartLauncherIfUpToDateAsync(version);
    }

    private async Task StartLauncherIfUpToDateAsync(string version)
    {
        if (File.Exists(versionPath))
        {
            var savedVersion = await File.ReadAllTextAsync(versionPath, _timeOutCancellationTokenSource.Token);
            // The saved text is trimmed before comparing because version was already trimmed in
            // DownloadVersionAsync, so a saved "1.2\n" still equals "1.2".
            if (savedVersion.Trim() == version)
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = launcherPath,
                    Arguments = "--WolfTeamUpdater",
                    UseShellExecute = true
                });

                Application.Current.Shutdown();
                return;
            }
            else
            {
                File.Delete(versionPath);
            }
        }
    }

    private async Task<string> DownloadVersionAsync()
    {
        return (await DownloadStringAsync(downloadVersionUrl)).Trim();
    }

    private async Task<string> DownloadStringAsync(string link)
    {
        using var httpClient = new HttpClient();
        return await httpClient.GetStringAsync(link);
    }

    private async Task DownloadFile(string url, string outputPath)
    {
        using var client = new HttpClient();
        using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();

        using var fs = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None);
        // When the server sends no Content-Length the divisor is 1, so progress jumps and is
        // clamped to 100; with 2,000,000 bytes, reading 500,000 gives 25.
        long totalBytes = response.Content.Headers.ContentLength ?? 1;
        byte[] buffer = new byte[8192];
        int bytesRead;
        int totalRead = 0;

        using var stream = await response.Content.ReadAsStreamAsync();

        while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
        {
            await fs.WriteAsync(buffer, 0, bytesRead);
            totalRead += bytesRead;

            int progress = (int)((totalRead / (double)totalBytes) * 100);
            ProgressBarDownload.Value = Math.Clamp(progress, 0, 100);
        }
    }

    private async Task UnzipFile(string zipPath, string extractFolder)
    {
        await Task.Run(() =>
        {
            try
            {
                using (ZipArchive archive = ZipFile.OpenRead(zipPath))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // Only the entry's file name is used, so folders inside the archive are
                        // flattened into extractFolder; directory entries have an empty Name and
                        // are skipped.
                        string destinationPath = Path.Combine(extractFolder, entry.Name);

                        if (!string.IsNullOrEmpty(entry.Name))
                        {
                            if (File.Exists(destinationPath))
                            {
                                File.Delete(destinationPath);
                            }

                            entry.ExtractToFile(destinationPath, true);
                        }
                    }
                }
                // The archive is deleted only after every entry has been extracted without an
                // exception.
                File.Delete(zipPath);
            }
            catch (Exception ex)
            {
                // Rethrowing faults the returned task, so RunUpdateAsync fails and the
                // constructor's continuation reports the error as well.
                MessageBox.Show("Unzip Error: " + ex.Message);
                throw;
            }
        });
    }
}
