/*
 * Active only when the product, Windows user, backend address and two switch values match fixed
 * values. It then subscribes to WPF's process-wide pre-process input while the view is loaded. For
 * each new left mouse-down over the visible view in the active window, it searches the visual tree
 * for a check box under the pointer. A hit on a task records a keyed hash of the task id plus
 * click and enabled state; misses and errors record short markers. Records go through
 * DurableAppend without SafeClientDiagnostics's lock, and write failures are dropped.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZALDEREL.Checklist.App.ViewModels;

namespace ZALDEREL.Checklist.App.Services;

/// <summary>
/// Logs left clicks on the Today view and whether each hit a task check box; it only observes input.
/// </summary>
internal static class TodayInputDiagnostics
{
    /// <summary>
    /// The backend is accepted with or without the trailing slash as a raw string. The user name
    /// ignores case, and all other values must match exactly.
    /// </summary>
    internal static bool IsEnabled(string? product, string? user, string? backend, string? capture, string? input)
        => product == "mirinor" &&
           string.Equals(user, "MirinorCrash08", StringComparison.OrdinalIgnoreCase) &&
           backend is "http://127.0.0.1:51879" or "http://127.0.0.1:51879/" &&
           capture == "1" &&
           input == "1";

    internal static void Attach(UserControl view)
    {
        // When disabled, no handler is ever subscribed, so the view pays nothing for this.
        if (!IsEnabled(
                ZALDEREL.Checklist.Domain.ProductProfiles.Current.Id,
                Environment.UserName,
                Environment.GetEnvironmentVariable("MIRINOR_BACKEND_BASE_ADDRESS"),
                Environment.GetEnvironmentVariable("MIRINOR_TASK_CRASH_REPRO"),
                Environment.GetEnvironmentVariable("MIRINOR_SCENARIO_D_INPUT_TRACE")))
        {
            return;
        }
        var input = InputManager.Current;
        // Both locals are captured per view and shared by the handler and both lifecycle
        // callbacks.
        bool attached = false;
        int lastTimestamp = -1;

        void OnInput(object sender, PreProcessInputEventArgs eventArgs)
        {
            // An event carrying the same timestamp as the last logged one is ignored, so one
            // physical press is recorded once.
            if (!view.IsVisible || Window.GetWindow(view)?.IsActive != true ||
                eventArgs.StagingItem.Input is not MouseButtonEventArgs mouse ||
                mouse.RoutedEvent != Mouse.PreviewMouseDownEvent ||
                mouse.ChangedButton != MouseButton.Left ||
                mouse.Timestamp == lastTimestamp)
            {
                return;
            }
            // The timestamp is stored before the hit test, so an event whose test throws is not
            // processed again.
            lastTimestamp = mouse.Timestamp;
            try
            {
                var checkbox = CheckboxAt(view, mouse.GetPosition(view));
                if (checkbox?.DataContext is TaskItemViewModel task)
                {
                    // CanExecute(null) records whether the toggle command would accept a click at
                    // that moment.
                    Write(Serialize(task.Id, mouse.ClickCount, checkbox.IsEnabled, task.ToggleCommand.CanExecute(null)));
                }
                else
                {
                    Marker("PointerNotOnTaskCheckbox");
                }
            }
            catch (Exception error)
            {
                // Only the exception type name is logged, never its message.
                Marker("InputObserverFailure", error.GetType().Name);
            }
        }

        void Attach()
        {
            // Loaded can fire more than once, so this guard keeps a single subscription.
            if (attached) return;
            input.PreProcessInput += OnInput;
            attached = true;
            Marker("CheckboxInputObserverAttached");
        }
        view.Loaded += (_, _) => Attach();
        // Unsubscribing matters because the process-wide input manager would otherwise keep this
        // handler, and through it the view, alive.
        view.Unloaded += (_, _) =>
        {
            if (!attached) return;
            input.PreProcessInput -= OnInput;
            attached = false;
            Marker("CheckboxInputObserverDetached");
        };
        // A view that is already loaded will not raise Loaded for this subscription, so it is
        // attached immediately.
        if (view.IsLoaded) Attach();
    }

    internal static CheckBox? CheckboxAt(Visual root, Point point)
        => Hit(root, root, point);

    private static void Marker(string context, string? exceptionType = null) => Write(JsonSerializer.Serialize(new
    {
        observedAtUtc = DateTimeOffset.UtcNow,
        processId = Environment.ProcessId,
        context,
        exceptionType
    }));

    private static void Write(string json)
    {
        try
        {
            SafeClientDiagnostics.DurableAppend(
                ZALDEREL.Checklist.Infrastructure.Persistence.ApplicationDataPaths.LogsDirectoryPath,
                $"checkbox-input-{Environment.ProcessId}.jsonl",
                json);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Subtrees that are not visible or not hit-testable are pruned, but nodes that are not
    /// UIElements are not. Children are searched from last to first, so the sibling rendered on top
    /// wins. A matching check box is returned without searching inside it.
    /// </summary>
    private static CheckBox? Hit(DependencyObject current, Visual root, Point point)
    {
        if (current is UIElement element &&
            (element.Visibility != Visibility.Visible || !element.IsHitTestVisible))
        {
            return null;
        }
        if (current is CheckBox candidate &&
            candidate
                .TransformToAncestor(root)
                .TransformBounds(new Rect(candidate.RenderSize))
                .Contains(point))
        {
            return candidate;
        }
        for (int index = VisualTreeHelper.GetChildrenCount(current) - 1; index >= 0; index--)
        {
            var found = Hit(VisualTreeHelper.GetChild(current, index), root, point);
            if (found is not null) return found;
        }
        return null;
    }

    /// <summary>
    /// The salt is random per process, so task references correlate within one run only. The 16 hex
    /// characters kept are the first 8 bytes of the HMAC.
    /// </summary>
    private static readonly byte[] Salt = RandomNumberGenerator.GetBytes(32);
    internal static string Serialize(Guid task, int clickCount, bool enabled, bool canExecute)
        => JsonSerializer.Serialize(new
        {
            observedAtUtc = DateTimeOffset.UtcNow,
            processId = Environment.ProcessId,
            context = "CheckboxMouseDown",
            taskReference = Convert.ToHexString(HMACSHA256.HashData(Salt, task.ToByteArray())).Substring(0, 16),
            clickCount,
            renderedEnabled = enabled,
            commandCanExecute = canExecute
        });
}
