/*
 * Runs the launcher window's single flow: update the client through UpdateService, apply the
 * first-run config, check that the client executable exists, start it and close. Progress and log
 * events from the updater are passed to the UI thread. Any failure shows a message plus a retry
 * button that runs the whole flow again. _busy stops two runs from overlapping, and _launched
 * stops a second client start.
 */
using System.IO;
using System.Windows;
using System.Diagnostics;
using System.Windows.Threading;
using System.Windows.Media.Animation;

namespace ZenroBex;

public partial class MainWindow : Window
{
    private readonly UpdateService _updater = new();
    /// <summary>
    /// One token source serves every run. It is cancelled only by the close button and stays
    /// cancelled afterwards.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private bool _launched;
    private bool _busy;

    public MainWindow()
    {
        InitializeComponent();
        TitleBar.MouseLeftButtonDown += (_, e) => DragMove();
        _updater.OnProgress += OnProgress;
        _updater.OnLog += OnLog;

        Loaded += MainWindow_Loaded;
    }

    private async void MainWindow_Loaded(object? sender, RoutedEventArgs e)
    {
        AnimateProgress(0);
        await RunPipelineAsync();
    }

    /// <summary>
    /// Pelny pipeline: aktualizacja klienta -> first-run config ->
    /// start klienta. Kazdy ekran bledu ma przycisk ponowienia.
    /// </summary>
    private async Task RunPipelineAsync()
    {
        // Both Loaded and the retry button enter here. The flag is cleared in finally, so a failed
        // run can be retried.
        if (_busy) return;
        _busy = true;
        BtnPlay.Visibility = Visibility.Collapsed;

        try
        {
            await _updater.RunAsync(_cts.Token);

            PhaseText.Text = "Konfiguracja klienta...";
            await _updater.EnsureFirstRunConfigAsync(_cts.Token);

            if (!File.Exists(LauncherConfig.ClientExePath))
            {
                ShowFailure("Nie znaleziono pliku klienta.", $"{Path.GetFileName(LauncherConfig.ClientExePath)} nie istnieje w folderze launchera.");
                return;
            }

            LaunchClientAndClose();
        }
        catch (OperationCanceledException)
        {
            ShowFailure("Aktualizacja przerwana.", "Uruchom launcher ponownie, zeby dokonczyc.");
        }
        catch (UpdateException ex)
        {
            ShowFailure(ex.Message, ex.Hint);
        }
        catch (Exception ex)
        {
            ShowFailure("Nie udalo sie przygotowac klienta.", ex.Message);
        }
        finally
        {
            _busy = false;
        }
    }

    private void ShowFailure(string message, string? hint)
    {
        PhaseText.Text = message;
        StatusLine.Text = string.IsNullOrWhiteSpace(hint) ? "Sprobuj ponownie." : hint;
        DetailText.Text = string.Empty;
        AnimateProgress(0);
        PercentText.Text = "0%";
        BtnPlay.Content = "SPROBUJ PONOWNIE";
        BtnPlay.Visibility = Visibility.Visible;
    }

    private void OnProgress(Progress p)
    {
        // Invoke blocks the raising thread until the UI has been updated, so the displayed values
        // keep the order in which they were reported.
        Dispatcher.Invoke(() =>
        {
            PhaseText.Text = p.Phase;
            AnimateProgress(p.Percent);
            PercentText.Text = $"{p.Percent}%";
            // With FilesTotal 40 and FilesDone 12 this shows "12/40 - name". With FilesTotal 0 it
            // shows only the current file.
            DetailText.Text = p.FilesTotal > 0
                ? $"{p.FilesDone}/{p.FilesTotal} - {p.CurrentFile}"
                : p.CurrentFile;
        });
    }

    private void AnimateProgress(int percent)
    {
        // Before layout the parent's ActualWidth is 0, so the call returns without animating.
        if (ProgressFill?.Parent is not FrameworkElement parent) return;
        double totalWidth = parent.ActualWidth;
        if (totalWidth <= 0) return;
        // Percent is clamped first. On a 400 px track, 45 gives 180 px and 150 gives 400 px.
        double targetWidth = Math.Clamp(percent, 0, 100) / 100.0 * totalWidth;
        var anim = new DoubleAnimation(targetWidth, TimeSpan.FromMilliseconds(300))
        {
            EasingFunction = new CubicEase(),
        };
        ProgressFill.BeginAnimation(FrameworkElement.WidthProperty, anim);
    }

    private void OnLog(string msg)
    {
        Dispatcher.Invoke(() => StatusLine.Text = msg);
    }

    private void LaunchClientAndClose()
    {
        if (_launched) return;
        _launched = true;

        try
        {
            PhaseText.Text = "Uruchamianie klienta...";
            StatusLine.Text = string.Empty;

            Process.Start(new ProcessStartInfo
            {
                FileName = LauncherConfig.ClientExePath,
                WorkingDirectory = LauncherConfig.ClientFolderPath,
                UseShellExecute = true,
            });

            // A one-shot UI-thread timer closes the window 700 ms after the client process has
            // started.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                Close();
            };
            timer.Start();
        }
        catch (Exception ex)
        {
            // Cleared so that a retry can start the client again.
            _launched = false;
            ShowFailure("Nie udalo sie uruchomic klienta.", ex.Message);
        }
    }

    private void BtnPlay_Click(object sender, RoutedEventArgs e)
    {
        // Reczny przycisk ponowienia po bledzie.
        _ = RunPipelineAsync();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        // Cancel comes before Close so that an update in progress sees the token.
        _cts.Cancel();
        Close();
    }
}
