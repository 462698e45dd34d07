/*
 * Benchmarks speech generation for an installed voice of the "pocket" engine at several thread
 * counts, then lets the user save a thread choice for that voice. Start launches RunAsync, which
 * prepares the app, takes a shared measurement gate, runs the benchmark on a worker thread and
 * sends each sample back to the UI thread for Render. The cancellation field marks the active run:
 * Cancel, the choice buttons and queued UI updates all check it, and it is cleared when the run
 * ends. Activate fills the voice picker; without a selection RunAsync returns at once.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Layouts;

namespace LanriRix.Maui;

sealed class PerformanceSettingsView : ContentView
{
    /// <summary>
    /// Awaited before a run and before saving a thread choice, so the app is readied the same way
    /// for both.
    /// </summary>
    readonly Func<Task> prepare;
    /// <summary>
    /// Called with true before the benchmark and with false in the finally block, so each true is
    /// paired with a false even when the run fails.
    /// </summary>
    readonly Func<bool, Task>? benchmarkReader;
    readonly Picker voice;
    readonly Button start;
    readonly Button cancel;
    readonly Label device;
    readonly Label warning;
    readonly Label status;
    readonly VerticalStackLayout results;
    readonly ActivityIndicator activity;
    readonly ProgressBar progress;
    readonly Label description;
    /// <summary>
    /// Holds the current run's timeout source, or null when idle. Its identity lets queued UI
    /// updates drop themselves once a newer run or the finally block has replaced it.
    /// </summary>
    CancellationTokenSource? cancellation;
    /// <summary>
    /// The last started run, kept so a second Start click cannot overlap it and so CancelAsync can
    /// await it.
    /// </summary>
    Task? running;
    /// <summary>
    /// The installed voice actually measured. The choice buttons compare it against the voice
    /// installed later.
    /// </summary>
    DownloadVoice? measuredVoice;
    /// <summary>
    /// Set only after every sample finished without cancellation. Render offers the recommendation
    /// and choices only when this is true.
    /// </summary>
    bool completed;

    internal PerformanceSettingsView(Func<Task> prepare, Func<bool, Task>? benchmarkReader = null)
    {
        this.prepare = prepare;
        this.benchmarkReader = benchmarkReader;
        voice = new Picker { Title = UiText.Voices, ItemDisplayBinding = new Binding(nameof(VoiceChoice.Label)) };
        start = new Button { Text = UiText.Get("PerformanceStart") };
        cancel = new Button { Text = UiText.Cancel, IsEnabled = false };
        device = new Label { FontSize = 11 };
        warning = new Label { FontSize = 12 };
        status = new Label { FontSize = 12 };
        results = new VerticalStackLayout { Spacing = 4 };
        activity = new ActivityIndicator();
        progress = new ProgressBar { Progress = 0 };
        description = new Label
        {
            Text = UiText.Get("PerformanceDescription"), FontSize = 11
        };
        Ui.TextAction(start);
        Ui.TextAction(cancel);
        SemanticProperties.SetDescription(voice, UiText.Voices);
        AutomationProperties.SetIsInAccessibleTree(activity, false);
        start.Clicked += async (_, _) =>
        {
            // Ignores clicks while a run is still going, so two benchmarks never share one view.
            if (running is null || running.IsCompleted)
            {
                running = RunAsync();
                await running;
            }
        };
        cancel.Clicked += (_, _) => Cancel();
        // A different voice makes the shown table and recommendation meaningless, so all run state
        // is reset.
        voice.SelectedIndexChanged += (_, _) =>
        {
            results.Clear();
            measuredVoice = null;
            completed = false;
            warning.Text = "";
            progress.Progress = 0;
            status.Text = "";
        };
        voice.FontSize = start.FontSize = cancel.FontSize = 13;
        start.Padding = cancel.Padding = new Thickness(8, 4);
        var actions = new Grid { ColumnSpacing = 6 };
        actions.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star)); actions.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star)); actions.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        actions.Add(start); actions.Add(cancel, 1, 0); actions.Add(activity, 2, 0);
        Content = new VerticalStackLayout
        {
            Padding = new Thickness(12, 6), Spacing = 6, MaximumWidthRequest = 780, HorizontalOptions = LayoutOptions.Fill,
            Children = { device, description, voice, actions, status, progress, results, warning }
        };
    }

    internal void Activate(string? voiceId = null)
    {
        // Leaves the picker alone during a run so the selection shown matches the voice being
        // measured.
        if (running is { IsCompleted: false }) return;
        var choices = VoiceCatalogStore.Current.Voices.Where(v => v.Engine == "pocket")
            .Select(v => VoiceCatalogStore.Current.InstalledVoice(v.Id)).OfType<DownloadVoice>().Select(v => new VoiceChoice(v)).ToList();
        voice.ItemsSource = choices;
        // Fixed voice ids are tried first, then the caller's voiceId, then the first installed
        // choice. With nothing installed, the selection is null.
        voice.SelectedItem = choices.FirstOrDefault(v => v.Voice.Id == "pocket-it-voice-a-adv-v5")
                             ?? choices.FirstOrDefault(v => v.Voice.Id == "pocket-it-voice_b-pausefix-069025da")
                             ?? choices.FirstOrDefault(v => v.Voice.Id == voiceId) ?? choices.FirstOrDefault();
        start.IsEnabled = choices.Count > 0;
        if (choices.Count == 0) status.Text = UiText.Get("PerformanceNoVoice");
        // Once results are shown, the device text also carries the run's timestamp and voice, so
        // it is left unchanged.
        if (results.Count == 0) device.Text = DeviceDescription();
    }

    internal void Cancel() => cancellation?.Cancel();
    /// <summary>
    /// Cancel only signals. Awaiting the run makes sure its finally block, including the gate
    /// release, has finished.
    /// </summary>
    internal async Task CancelAsync() { Cancel(); if (running is not null) await running; }

    async Task RunAsync()
    {
        if (voice.SelectedItem is not VoiceChoice selected) return;
        // The same source serves as the run timeout and the manual cancel, so both show up as
        // OperationCanceledException below.
        using var timeout = new CancellationTokenSource(PocketPerformanceBench.RunTimeout);
        cancellation = timeout;
        start.IsEnabled = voice.IsEnabled = false; cancel.IsEnabled = true; activity.IsRunning = true;
        results.Clear(); completed = false; measuredVoice = null; warning.Text = ""; progress.Progress = 0; description.IsVisible = false;
        device.Text = DeviceDescription() + $"\n{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}\n{selected.Label}\n" +
                      $"{selected.Voice.Id} · model v{selected.Voice.Model?.Version}";
        var samples = new List<PocketBenchSample>();
        var elapsed = Stopwatch.StartNew();
        // Tracks whether the gate was actually acquired, so finally never releases a gate it did
        // not take, for example after a cancelled wait.
        var entered = false;
        try
        {
            status.Text = UiText.Get("PerformanceRunning");
            if (benchmarkReader is not null) await benchmarkReader(true);
            await prepare();
            await VoiceMeasurementGate.Instance.WaitAsync(timeout.Token);
            entered = true;
            await VoiceCatalogStore.Current.WithInstalledVoiceAsync(selected.Voice.Id, async (installed, assets) =>
            {
                measuredVoice = installed;
                // Rewritten from the installed voice returned by the store, which can differ from
                // the picker's entry.
                device.Text = DeviceDescription() + $"\n{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}\n" +
                              $"{installed.Name} · {installed.Language} · v{installed.Version}\n" +
                              $"{installed.Id} · model v{installed.Model?.Version}";
                Log("start", elapsed, "runtime=rust;threads=2;warm=1;mode=fast-estimated;timeoutSeconds=480");
                // The benchmark blocks, so it runs on the thread pool. Its callbacks then run off
                // the UI thread and reach the UI only through BeginInvokeOnMainThread.
                await Task.Run(() =>
                {
                    var runtimeFactory = new Func<int, IPortableTtsRuntime>(threads => new PocketTtsRuntime(42, null, threads));
                    PocketPerformanceBench.Run(assets, runtimeFactory,
                        (threads, repetition) => { Log("phase", elapsed, $"threads={threads};repetition={repetition}"); MainThread.BeginInvokeOnMainThread(() =>
                        { if (ReferenceEquals(cancellation, timeout)) status.Text = UiText.Format(UiText.Get("PerformanceProgress"), threads, Math.Max(0, repetition + 1)); }); },
                        sample => { samples.Add(sample); Log("sample", elapsed, FormattableString.Invariant(
                            $"threads={sample.Threads};repetition={sample.Repetition};audio={sample.AudioSeconds:F3};seconds={sample.GenerationSeconds:F3};window={sample.MeasurementSeconds:F3};cpu={sample.CpuSeconds:F3}"));
                        // The list keeps growing on the worker thread, so the UI receives a copy
                        // taken at this point. Progress expects two samples per thread count: if
                        // ThreadCounts held 3 entries, the fourth sample would give 4/6 ≈ 0.67.
                        var snapshot = samples.ToArray(); MainThread.BeginInvokeOnMainThread(() =>
                        { if (ReferenceEquals(cancellation, timeout)) { Render(snapshot); progress.Progress = (double)snapshot.Length / (PocketPerformanceBench.ThreadCounts.Length * 2); } }); }, timeout.Token, PocketPerformanceBench.ReadCpuSeconds);
                }, timeout.Token);
            }, timeout.Token);
            // The benchmark may return normally after cancellation. This throw makes that case
            // count as interrupted, not complete.
            timeout.Token.ThrowIfCancellationRequested();
            completed = true; progress.Progress = 1; status.Text = UiText.Get("PerformanceComplete");
            Log("finish", elapsed, "samples=6");
        }
        catch (OperationCanceledException)
        {
            // The log records whether this run's own token was cancelled, which separates timeout
            // or Cancel from cancellation raised elsewhere.
            status.Text = UiText.Get("PerformanceInterrupted"); Log("cancel", elapsed, $"runCancellationRequested={timeout.IsCancellationRequested};completedSamples={samples.Count}");
        }
        catch (Exception ex)
        {
            PlaybackLog.WriteException(nameof(PerformanceSettingsView) + ".caught", ex); status.Text = UiText.Get("PerformanceFailed") + " (" + ex.GetType().Name + ")"; Log("failed", elapsed, ex.GetType().Name);
        }
        finally
        {
            // Cleared first, so queued updates from this run find a different value and do
            // nothing.
            cancellation = null;
            if (entered) VoiceMeasurementGate.Instance.Release();
            if (benchmarkReader is not null) await benchmarkReader(false);
            // Partial samples are still shown after a failure or cancel. The final status is
            // announced for screen readers.
            Render(samples.ToArray()); activity.IsRunning = false; voice.IsEnabled = start.IsEnabled = true; cancel.IsEnabled = false; Ui.Announce(status.Text);
        }
    }

    /// <summary>
    /// Rebuilds the results on each call: a five-column table with one row per thread count. After
    /// a completed run it also adds a recommendation and one radio button per warm sample.
    /// </summary>
    void Render(IReadOnlyList<PocketBenchSample> samples)
    {
        results.Clear();
        if (samples.Count == 0) return;
        var grid = new Grid { ColumnSpacing = 4, RowSpacing = 4 };
        for (var i = 0; i < 5; i++) grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        string[] headerKeys = ["PerformanceThreads", "PerformanceFirst", "PerformanceWarm", "PerformanceAudio", "PerformanceCpu"];
        for (var i = 0; i < headerKeys.Length; i++)
            grid.Add(new Label { Text = UiText.Get(headerKeys[i]), FontSize = 11, FontAttributes = FontAttributes.Bold }, i, 0);
        var row = 1;
        foreach (var group in samples.GroupBy(s => s.Threads))
        {
            // The first sample recorded for this thread count gives the throughput and first-audio
            // figures. Warm figures use repetitions above zero.
            var first = group.First();
            var warm = group.Where(s => s.Repetition > 0).ToArray();
            // Realtime factor is total audio over total generation time: 10 s of audio in 4 s
            // gives "2.50×".
            var realtime = warm.Length == 0 ? "—" : (warm.Sum(s => s.AudioSeconds) / warm.Sum(s => s.GenerationSeconds)).ToString("F2") + "×";
            // CPU percent is total CPU time over total audio, shown only when every warm sample
            // has a CPU reading: 6 s CPU for 10 s audio gives "60.0%". The ratio on the next line
            // is the same value unscaled, "0.600".
            var cpu = warm.Length > 0 && !warm.Any(s => s.CpuSeconds is null) ? (100 * warm.Sum(s => s.CpuSeconds!.Value) / warm.Sum(s => s.AudioSeconds)).ToString("F1") + "%" : "—";
            var cpuRatio = warm.Length > 0 && !warm.Any(s => s.CpuSeconds is null) ? (warm.Sum(s => s.CpuSeconds!.Value) / warm.Sum(s => s.AudioSeconds)).ToString("F3") : "—";
            var sampleCount = warm.Length;
            // First-audio latency in milliseconds: 0.35 s becomes "350". The warm value averages
            // across warm samples.
            var firstMs = (first.FirstAudioSeconds * 1000).ToString("F0");
            var warmMs = warm.Length == 0 ? "—" : (warm.Average(s => s.FirstAudioSeconds) * 1000).ToString("F0");
            var result = UiText.Format(UiText.Get("PerformanceResult"), group.Key, first.Throughput.ToString("F2"), realtime, sampleCount) + ". " +
                UiText.Format(UiText.Get("PerformanceDetails"), firstMs, warmMs, cpuRatio) + ". " +
                UiText.Get("PerformanceCpu") + ": " + cpu;
            var values = new[] { $"{group.Key} ({sampleCount}/1)", first.Throughput.ToString("F2") + "×", realtime, firstMs + "/" + warmMs, cpu };
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            for (var i = 0; i < values.Length; i++)
            {
                var cell = new Label { Text = values[i], FontSize = 12, Padding = new Thickness(0, 4) };
                // Only the first cell carries the full spoken summary. The other cells are hidden
                // from the accessibility tree so a screen reader reads each row once.
                if (i == 0) SemanticProperties.SetDescription(cell, result);
                else AutomationProperties.SetIsInAccessibleTree(cell, false);
                grid.Add(cell, i, row);
            }
            row++;
        }
        results.Add(grid);
        // Progress renders during a run stop here, so recommendations and choices appear only for
        // a finished run on a known voice.
        if (!completed || measuredVoice is null) return;
        var tested = measuredVoice;
        var recommended = PocketVoiceOptimization.Recommend(samples);
        var saved = PocketVoiceOptimization.Read(tested);
        // The && binds first: the warning shows when a saved choice is not marked
        // RecommendedSpeed, or when no recommendation exists.
        warning.Text = saved is not null && !saved.RecommendedSpeed || !recommended.HasValue ? UiText.Get("PerformanceDiscouraged") : "";
        if (recommended is { } value)
            results.Add(new Label { Text = UiText.Get("PerformanceRecommended") + ": " + UiText.Format(UiText.Get("PerformanceThreadChoice"), value), FontSize = 12 });
        var options = new Grid { ColumnSpacing = 4 };
        foreach (var sample in samples.Where(s => s.Repetition > 0))
        {
            var tooltip = UiText.Format(UiText.Get("PerformanceThreadChoice"), sample.Threads) + (sample.Threads == recommended ? "\n" + UiText.Get("PerformanceRecommended") : "");
            // Pre-checked when the saved thread count matches, so the current setting shows on
            // opening.
            var option = new RadioButton { Content = $"{sample.Threads} TH", FontSize = 11, GroupName = "pocket-thread-choice", IsChecked = saved?.Threads == sample.Threads };
            SemanticProperties.SetDescription(option, tooltip);
            option.CheckedChanged += async (_, e) =>
            {
                // Unchecking a sibling also raises this event. Those calls and any during a run
                // are ignored.
                if (!e.Value || cancellation is not null) return;
                options.IsEnabled = false;
                try
                {
                    await prepare();
                    var latest = VoiceCatalogStore.Current.InstalledVoice(tested.Id);
                    // If the voice or its model changed version or hash since measuring, the
                    // measured numbers no longer apply. The results are cleared and a retest is
                    // requested in place of saving.
                    if (latest is null || latest.Version != tested.Version || latest.Sha256 != tested.Sha256 || latest.Model?.Version != tested.Model?.Version || latest.Model?.Sha256 != tested.Model?.Sha256)
                    { completed = false; results.Clear(); status.Text = UiText.Get("PerformanceRetest"); return; }
                    PocketVoiceOptimization.Save(latest, sample);
                    // Throughput below 1.4 shows the discouraged warning.
                    warning.Text = sample.Throughput < 1.4 ? UiText.Get("PerformanceDiscouraged") : "";
                }
                catch (Exception ex) { PlaybackLog.WriteException(nameof(PerformanceSettingsView) + ".caught", ex); option.IsChecked = false; status.Text = UiText.Get("PerformanceFailed"); PlaybackLog.WriteDeferred("pocket.bench.choice.failed", 0, -1, ex.GetType().Name); }
                finally { options.IsEnabled = true; }
            };
            options.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            // Each option is placed in a new column, giving one equal-width column per warm
            // sample.
            options.Add(option, options.ColumnDefinitions.Count - 1);
        }
        results.Add(options);
    }

    /// <summary>
    /// Builds the device summary shown above the results. On Windows the registry's processor name
    /// is added before the architecture; access or IO errors are logged and the architecture alone
    /// is used.
    /// </summary>
    static string DeviceDescription()
    {
        var cpu = RuntimeInformation.ProcessArchitecture.ToString();
        try
        {
            using var key = OperatingSystem.IsWindows() ? Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0") : null;
            if (key?.GetValue("ProcessorNameString") is string name) cpu = name.Trim() + " · " + cpu;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        { PlaybackLog.WriteException(nameof(PerformanceSettingsView) + ".caught", ex); }
        return DeviceInfo.Current.Manufacturer + " " + DeviceInfo.Current.Model + "\n" +
               DeviceInfo.Current.Platform + " " + DeviceInfo.Current.VersionString + " · " + cpu + " · " +
               Environment.ProcessorCount + " logical CPU\n" +
               "Leggìo " + AppInfo.Current.VersionString + " (" + AppInfo.Current.BuildString + ") · Release\n" +
               "Pocket · Rust CPU · 2 threads · seed 42";
    }

    /// <summary>
    /// Invariant formatting keeps decimal separators the same in the log whatever the UI culture.
    /// Each entry carries a timestamp and the milliseconds since the run started.
    /// </summary>
    static void Log(string stage, Stopwatch timer, string detail) =>
        PlaybackLog.WriteDeferred("pocket.bench." + stage, detail: FormattableString.Invariant(
            $"at={DateTimeOffset.Now:yyyy-MM-ddTHH:mm:ss.fffzzz};elapsedMs={timer.Elapsed.TotalMilliseconds:F0};{detail}"));

    /// <summary>
    /// Wraps an installed voice for the picker. Label is what ItemDisplayBinding shows.
    /// </summary>
    sealed record VoiceChoice(DownloadVoice Voice)
    { public string Label => $"{Voice.Name} · {Voice.Language} · v{Voice.Version}"; }
}
