/*
 * Runs a background operation while reporting its progress to this window and to a progress
 * dialog. ProgressRun passes the work delegate a reporter and the window's cancellation token.
 * Each report is copied into a ProgressUpdate and posted to the UI thread, where Apply updates the
 * window's progress, status and explanation, and the dialog. Phase-timing fields on ProgressRun
 * are changed only inside Apply, so only on the UI thread.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Threading;
using SytaRio.App.Avalonia.Localization;

namespace SytaRio.App.Avalonia.Views;

public partial class AstroSessionWindow : global::Avalonia.Controls.Window, System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Item template with a bold line bound to DisplayName over a smaller line at 70% opacity bound
    /// to TypicalText; both lines wrap.
    /// </summary>
    private static readonly IDataTemplate NameAndTypicalTemplate = new FuncDataTemplate<object>((_, _) => new StackPanel
    {
        Margin = new Thickness(2, 4, 2, 4),
        Children =
        {
            new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("DisplayName"),
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap,
            },
            new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("TypicalText"),
                Opacity = 0.7,
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
            },
        },
    });

    private sealed class ProgressRun
    {
        public System.Func<Action<int, int, string, TimeSpan?>, CancellationToken, Task<string>> work;
        public AstroSessionWindow owner;
        public string title;
        public OperationProgressWindow dialog;
        public int phaseTotal;
        public int phaseDone;
        public Stopwatch phaseStarted;
        public Action<int, int, string, TimeSpan?> reporter;
        /// <summary>
        /// Passes the work the reporter, created from Report on first use and reused after, and the
        /// owner's _running token, which carries cancellation.
        /// </summary>
        internal Task<string> RunAsync()
        {
            return work(reporter ??= Report, owner._running.Token);
        }
        /// <summary>
        /// May run on a worker thread; each call posts its own copy of the values, so later reports
        /// cannot change an earlier one.
        /// </summary>
        internal void Report(int done, int total, string detail, TimeSpan? remaining)
        {
            ProgressUpdate update = new ProgressUpdate();
            update.run = this;
            update.total = total;
            update.done = done;
            update.remaining = remaining;
            update.detail = detail;
            global::Avalonia.Threading.Dispatcher.UIThread.Post(update.Apply);
        }
    }

    private sealed class ProgressUpdate
    {
        public int total;
        public int done;
        public TimeSpan? remaining;
        public string detail;
        public ProgressRun run;
        internal void Apply()
        {
            // A total of zero or less means the size is unknown: the fraction is 0 and the bar is
            // indeterminate.
            double fraction = total > 0 ? Math.Clamp((double)done / total, 0, 1) : 0d;
            this.run.owner.IsIndeterminate = total <= 0;
            this.run.owner.Progress = fraction;
            // A new total or a falling count starts a new phase: after 40 of 100, a report of 3 of
            // 50 restarts the stopwatch used to estimate the time left.
            if (total != this.run.phaseTotal || done < this.run.phaseDone)
            {
                this.run.phaseStarted.Restart();
                this.run.phaseTotal = total;
            }
            this.run.phaseDone = done;
            string text = total > 0
                ? string.Format(CultureInfo.CurrentCulture, Localizer.Tr("Astro_Progress_CountFormat"),
                    this.run.title, done, total,
                    remaining is { } left ? AstroSessionWindow.RemainingText(left) : AstroSessionWindow.RemainingText(this.run.phaseStarted.Elapsed, fraction))
                : this.run.title;
            this.run.owner.StatusText = text;
            this.run.dialog.UpdateProgress(text, done, total);
            // A blank detail keeps the previous explanation and hint.
            if (!string.IsNullOrWhiteSpace(detail))
            {
                this.run.owner.ExplanationText = detail;
                this.run.dialog.SetHint(detail);
            }
        }
    }
}
