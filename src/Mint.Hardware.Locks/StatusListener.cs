/*
 * Polls registered controllers on one background thread and turns changes into events. Each pass
 * builds a communicator per controller, reads its lock statuses and compares them with the
 * statuses cached in its LockListenerItem. A changed lock raises LockStatusChanged; consecutive
 * failed reads are counted until ReadErrorHandled fires once, and the next success raises
 * ReadSuccessHandled. Every event runs on a newly started thread, so handlers may overlap and
 * arrive out of order.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Mint.Hardware.Devices.Entities;
using Mint.Hardware.Locks.Listener;

namespace Mint.Hardware.Locks;

public sealed class StatusListener
{
    private static readonly object Lock = new();
    private static StatusListener _instance;

    public delegate void LockStatusHandler(string comport, int slaveId, int lockNumber, bool isOpen, object additionalData);
    public delegate void ControllerStatusChangedHandler(string comPort, byte slaveId, object additionalData);

    public event LockStatusHandler LockStatusChanged;
    public event ControllerStatusChangedHandler ReadErrorHandled;
    public event ControllerStatusChangedHandler ReadSuccessHandled;

    public int DelayMilliseconds { get; set; } = 100;
    public int DelayBetweenControllersMilliseconds { get; set; } = 30;
    public int NumberOfAttemptsBeforeErrorNotification { get; set; } = 50;

    private Thread _loopThread;
    private bool _isListeningStarted;

    private readonly ConcurrentBag<LockListenerItem> _controllers;

    public static StatusListener Instance
    {
        get
        {
            // The outer test skips locking once the instance exists; the inner one stops two
            // racing threads from both creating it.
            if (_instance == null)
            {
                lock (Lock)
                {
                    if (_instance == null)
                    {
                        _instance = new StatusListener();
                    }
                }
            }

            return _instance!;
        }
    }

    private StatusListener()
    {
        _controllers = new ConcurrentBag<LockListenerItem>();
    }

    public void ChangeLockStatusManually(string comPort, byte slaveId, int lockId, bool isOpened)
    {
        // Duplicates are not rejected when adding, so with duplicates the entry found depends on
        // the bag's enumeration order.
        var controller = _controllers?.FirstOrDefault(c => c.SlaveId == slaveId && c.ComPort == comPort);
        
        ConcurrentDictionary<int, bool> status = controller?.Statuses;
        if (status is null)
            return;

        // Lock ids are 1-based here but cached 0-based; the next poll compares the hardware value
        // with this one, so an event fires only if they differ.
        status[lockId - 1] = isOpened;
    }

    public void ChangeControllerWorkingStatus(string comPort, byte slaveId, bool isWorking)
    {
        var controller = _controllers?.FirstOrDefault(c => c.SlaveId == slaveId && c.ComPort == comPort);
        
        if (controller is null)
            return;

        controller.IsWorking = isWorking;
    }

    public Dictionary<int, bool> GetControllerLocksStatus(string comPort, byte slaveId)
    {
        ConcurrentDictionary<int, bool> statuses = _controllers?.FirstOrDefault(c => c.SlaveId == slaveId && c.ComPort == comPort)?.Statuses;
        // Returns a copy keyed by 0-based lock index, or null when no controller matches.
        return statuses?.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
    }

    public bool GetControllerWorkingStatus(string comPort, byte slaveId)
        => _controllers?.FirstOrDefault(c => c.SlaveId == slaveId && c.ComPort == comPort) is { IsWorking : true };

    public void StartListener()
    {
        try
        {
            // The flag is set before the thread check, so a start after a stop, while the old loop
            // still runs, keeps that loop going instead of creating a second thread.
            _isListeningStarted = true;
            if (_loopThread is not null)
                return;

            _loopThread = new Thread(ThreadLoop) { IsBackground = true };
            _loopThread.Start();
        }
        catch (Exception e)
        {
            Communicator.Settings.Logger?.LogWarning(e, e.Message);
        }
    }

    public void StopListener()
    {
        // Only clears the flag; the loop exits after the current controller and one last sleep,
        // and is not joined.
        _isListeningStarted = false;
    }

    public void ClearListeningControllers()
    {
        while (!_controllers.IsEmpty)
            _controllers?.TryTake(out _);
    }

    public void ClearEvents()
    {
        ReadErrorHandled = null;
        ReadSuccessHandled = null;
        LockStatusChanged = null;
    }

    public void AddControllerToListening(string comPort, int slaveId, int deviceType, object additionalData = null)
    {
        try
        {
            _controllers.Add(new LockListenerItem(comPort, slaveId, deviceType, additionalData));
        }
        catch (Exception e)
        {
            Communicator.Settings.Logger?.LogWarning(e, e.Message);
        }
    }

    public void AddControllerToListening(string comPort, int slaveId, DeviceType deviceType, object additionalData = null)
    {
        try
        {
            AddControllerToListening(comPort, slaveId, (int) deviceType, additionalData);
        }
        catch (Exception e)
        {
            Communicator.Settings.Logger?.LogWarning(e, e.Message);
        }
    }

    private void ThreadLoop()
    {
        while (_isListeningStarted)
        {
            // Enumerating a ConcurrentBag takes a snapshot, so additions or removals mid-pass
            // apply next pass; with defaults a pass lasts the reads plus 30 ms per controller plus
            // 100 ms.
            foreach (var controller in _controllers)
            {
                if (!_isListeningStarted)
                    break;
                
                CheckLockStatuses(controller);
                Thread.Sleep(DelayBetweenControllersMilliseconds);
            }
            Thread.Sleep(DelayMilliseconds);
        }
        _loopThread = null;
    }

    private void CheckLockStatuses(LockListenerItem controller)
    {
        try
        {
            // A new communicator is built on every poll; an unsupported device type throws here,
            // is only written to the console, and never counts as a failed read.
            ILocksCommunicator communicator = Communicator.GetLocksCommunicator(controller.ComPort, controller.SlaveId, controller.DeviceType);
            var locksStatuses = communicator.GetLocksStatuses();
            if (locksStatuses is null)
            {
                OnReadErrorHandled(controller);
                return;
            }

            ProcessDataFromController(controller, locksStatuses);
        }
        catch (Exception e)
        {
            Console.WriteLine($"Error in StatusListener CheckLockStatuses: {e}");
        }
    }

    private void OnLockStatusChanged(string comPort, int slaveId, int lockNumber, bool isOpen, object additionalData)
    {
        try
        {
            if (LockStatusChanged is null)
                return;

            new Thread(() => LockStatusChanged?.Invoke(comPort, slaveId, lockNumber, isOpen, additionalData)).Start();
        }
        catch (Exception e)
        {
            Communicator.Settings.Logger?.LogWarning(e, e.Message);
        }
    }

    private void ProcessDataFromController(LockListenerItem controller, List<bool> locksStatuses)
    {
        try
        {
            OnReadSuccessHandled(controller);
            
            int i = 0;
            foreach (var item in locksStatuses)
            {
                // The first successful read only seeds the cache, so no change events fire for it.
                if (controller.Statuses.TryGetValue(i, out bool status))
                {
                    // Проверяем, произошло ли изменение
                    if (status != item)
                        OnLockStatusChanged(controller.ComPort, controller.SlaveId, i + 1, item, controller.AdditionalData);
                }

                // The cache always takes the latest value, keyed 0-based, while events report lock
                // number i + 1.
                controller.Statuses[i] = item;
                i++;
            }
        }
        catch (Exception e)
        {
            Communicator.Settings.Logger?.LogWarning(e, e.Message);
        }
    }

    private void OnReadErrorHandled(LockListenerItem controller)
    {
        try
        {
            // Once marked not working, further failures are ignored, so the error event fires once
            // per outage.
            if (controller.IsWorking.HasValue && !controller.IsWorking.Value)
                return;

            // Если еще не накопилось попыток на неудачное подключение, то накоплять еще
            if (NumberOfAttemptsBeforeErrorNotification > controller.CountFailRead)
            {
                // With the default threshold of 50, failures 1 to 50 only increment the counter
                // and failure 51 raises the event; a controller never read successfully is counted
                // the same way.
                controller.CountFailRead++;
                return;
            }

            // Выставляем статус
            controller.IsWorking = false;
            controller.CountFailRead = 0;
            new Thread(() => ReadErrorHandled?.Invoke(controller.ComPort, (byte)controller.SlaveId, controller.AdditionalData)).Start();
        }
        catch (Exception e)
        {
            Communicator.Settings.Logger?.LogWarning(e, e.Message);
        }
    }

    private void OnReadSuccessHandled(LockListenerItem controller)
    {
        try
        {
            // Any success resets the count, so only consecutive failures reach the threshold.
            controller.CountFailRead = 0;
            
            // The event fires only on a move from unknown or not working to working, including the
            // very first successful read.
            if (controller.IsWorking.HasValue && controller.IsWorking.Value)
                return;

            // Выставляем статус
            controller.IsWorking = true;
            new Thread(() => ReadSuccessHandled?.Invoke(controller.ComPort, (byte)controller.SlaveId, controller.AdditionalData)).Start();
        }
        catch (Exception e)
        {
            Communicator.Settings.Logger?.LogWarning(e, e.Message);
        }
    }
}
