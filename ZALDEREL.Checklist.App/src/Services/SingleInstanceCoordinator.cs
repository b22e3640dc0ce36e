/*
 * Keeps one running copy per instance key within the current Windows session. The first process to
 * create the named local mutex becomes primary and waits on a named auto-reset event. Any later
 * process signals that event and reports itself as non-primary. Signals reach a thread-pool wait
 * and are passed to the captured dispatcher, where the registered activation action runs. A signal
 * that arrives before SetActivationAction is called is remembered and replayed once the action is
 * set.
 */
using System.Windows.Threading;
using ZALDEREL.Checklist.Domain;

namespace ZALDEREL.Checklist.App.Services;

public sealed class SingleInstanceCoordinator : IDisposable
{
    private readonly Dispatcher _dispatcher;
    private readonly Mutex _mutex;
    private readonly EventWaitHandle _activationEvent;
    private readonly RegisteredWaitHandle _registeredWait;
    private readonly object _sync = new();

    private Action _activationAction;
    private bool _activationPending;
    private bool _isDisposed;

    public static string DefaultInstanceKey => BuildProfile.InstanceKey;

    public SingleInstanceCoordinator(string instanceKey = null, Dispatcher dispatcher = null)
    {
        instanceKey ??= DefaultInstanceKey;
        _dispatcher = dispatcher ?? Dispatcher.CurrentDispatcher;

        var mutexName = $@"Local\{instanceKey}.Mutex";
        var activationEventName = $@"Local\{instanceKey}.Activate";

        // With initiallyOwned true, the primary holds the mutex from construction until Dispose
        // releases it. If createdNew is false, another process already created the mutex.
        _mutex = new Mutex(true, mutexName, out bool createdNew);
        IsPrimaryInstance = createdNew;

        if (!createdNew)
        {
            // A secondary drops its mutex handle at once and never creates the event, so Dispose
            // has nothing to unregister or release for it.
            _mutex.Dispose();
            _mutex = null;
            SignalPrimaryInstance(activationEventName);
            return;
        }

        _activationEvent = new EventWaitHandle(false, EventResetMode.AutoReset, activationEventName);
        // Passing false for executeOnlyOnce keeps the wait registered after each signal, so every
        // later launch reaches QueueActivation. Timeout.Infinite means the callback runs only on a
        // signal, never on a timeout.
        _registeredWait = ThreadPool.RegisterWaitForSingleObject(
            _activationEvent,
            (_, _) => QueueActivation(),
            null,
            Timeout.Infinite,
            false);
    }

    public bool IsPrimaryInstance { get; }

    public void SetActivationAction(Action activationAction)
    {
        ArgumentNullException.ThrowIfNull(activationAction);

        var invokePendingActivation = false;

        lock (_sync)
        {
            _activationAction = activationAction;

            if (_activationPending)
            {
                _activationPending = false;
                invokePendingActivation = true;
            }
        }

        if (invokePendingActivation)
        {
            _dispatcher.BeginInvoke(activationAction);
        }
    }

    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;

        _registeredWait?.Unregister(null);
        _activationEvent?.Dispose();

        if (IsPrimaryInstance && _mutex is not null)
        {
            _mutex.ReleaseMutex();
            _mutex.Dispose();
        }
    }

    private void QueueActivation()
    {
        _dispatcher.BeginInvoke(new Action(() =>
        {
            Action activationAction;

            lock (_sync)
            {
                activationAction = _activationAction;
                if (activationAction is null)
                {
                    // Several signals before an action is set collapse into this one flag, so they
                    // cause a single replay.
                    _activationPending = true;
                    return;
                }
            }

            activationAction();
        }));
    }

    private static void SignalPrimaryInstance(string eventName)
    {
        // Up to 10 tries, 50 ms apart (about half a second), cover a primary that has created its
        // mutex but not yet its event. If the event never opens, the signal is dropped without an
        // error.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            try
            {
                using var activationEvent = EventWaitHandle.OpenExisting(eventName);
                activationEvent.Set();
                return;
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                Thread.Sleep(50);
            }
        }
    }
}
