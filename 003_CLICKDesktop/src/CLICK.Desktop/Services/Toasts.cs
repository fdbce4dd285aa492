/*
 * Keeps an observable list of short notifications. Each message is added on the UI thread and
 * removed four seconds later by its own one-shot timer. Success, Error and Warning differ only in
 * the color string they pass.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;

namespace CLICK.Desktop.Services;

/// <summary>Notification brève affichée en bas de la fenêtre principale.</summary>
public sealed record Toast(string Message, string Color);

/// <summary>Notifications de l'application : chaque message reste affiché quelques secondes.</summary>
public sealed class Toasts
{
    public ObservableCollection<Toast> Items { get; } = [];

    public void Success(string message) => Show(message, "#16A34A");
    public void Error(string message) => Show(message, "#E11D48");
    public void Warning(string message) => Show(message, "#D97706");

    private void Show(string message, string color)
    {
        // Without a current application there is no dispatcher and the message is dropped. Invoke
        // runs the work on the UI thread, so callers on other threads can post messages too.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        dispatcher?.Invoke(() =>
        {
            var toast = new Toast(message, color);
            Items.Add(toast);
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            // The timer stops itself after one tick. Toast is a record, so Remove matches by
            // value: two identical messages are removed one per tick, and the count ends right.
            timer.Tick += (_, _) => { timer.Stop(); Items.Remove(toast); };
            timer.Start();
        });
    }
}
