namespace Telvanex.Shared.Units;

/// <summary>
/// The typed core of the quantified values and selections: it checks each new value, keeps the
/// old one on an error, and synchronises with a device as its SynchStrategies say. A new value
/// from the user or the code raises SynchRequired; the device reports its value with
/// SynchFromExtern, which never raises SynchRequired.
/// </summary>
public abstract class QuantifiedValueBase<T> : QuantifiedValue
{
    private readonly SynchStrategies strategy;
    private readonly object synchLock = new();
    /// <summary>
    /// Counts the values taken over from the device; BlockingSet waits for it to move.
    /// </summary>
    private int synchCount;
    private T quantifiedValue;
    private string? error;
    private bool isControlAvailable = true;

    protected QuantifiedValueBase(string title, T value, SynchStrategies strategy)
    {
        Title = title;
        quantifiedValue = value;
        this.strategy = strategy;
    }

    public event Action<T>? SynchRequired;

    public override string Title { get; protected set; }

    public override string Error => error;

    /// <summary>
    /// Only the Value column carries an error; null means the last entry was taken.
    /// </summary>
    public override string this[string columnName] => columnName == nameof(Value) ? error : null;

    public override bool IsControlAvailable
    {
        get => isControlAvailable;
        set
        {
            isControlAvailable = value;
            NotifyPropertyChanged();
        }
    }

    public T QuantifiedValue
    {
        get => quantifiedValue;
        set => Apply(value);
    }

    /// <summary>
    /// Text that does not parse, or a value the check refuses, leaves the value as it was and sets
    /// Error.
    /// </summary>
    public override string Value
    {
        get => ToUnitString(quantifiedValue);
        set
        {
            if (ParseUnitString(value, out var t))
            {
                Apply(t);
            }
            else
            {
                SetError($"'{value}' is not a valid value for {Title}");
            }
        }
    }

    /// <summary>
    /// Sets the value and, for the strategies that wait for the device (SynchAndWaitForResynch,
    /// Async), blocks until SynchFromExtern reports back or the timeout in milliseconds ends (-1:
    /// no timeout). A refused value returns at once.
    /// </summary>
    public void BlockingSet(T t, int timeout = -1)
    {
        int seen;
        lock (synchLock)
        {
            seen = synchCount;
        }
        if (!Apply(t) || (strategy != SynchStrategies.SynchAndWaitForResynch && strategy != SynchStrategies.Async))
        {
            return;
        }
        lock (synchLock)
        {
            while (synchCount == seen && Monitor.Wait(synchLock, timeout))
            {
            }
        }
    }

    public void BlockingSetFrom(string s, int timeout = -1)
    {
        if (ParseUnitString(s, out var t))
        {
            BlockingSet(t, timeout);
        }
        else
        {
            SetError($"'{s}' is not a valid value for {Title}");
        }
    }

    /// <summary>
    /// Takes over the device's value without raising SynchRequired and ends IsBusy. IgnoreExternal
    /// ignores it; IgnoreYoungerValues ignores other values while its own change is pending;
    /// SynchAndAccept keeps a value that differs and reports it in Error.
    /// </summary>
    public void SynchFromExtern(T t)
    {
        var same = EqualityComparer<T>.Default.Equals(t, quantifiedValue);
        switch (strategy)
        {
            case SynchStrategies.IgnoreExternal:
                return;
            case SynchStrategies.IgnoreYoungerValues when IsBusy && !same:
                return;
            case SynchStrategies.SynchAndAccept when !same:
                SetError($"{Title} was changed to {ToUnitString(t)} by the device");
                return;
        }
        Store(t);
        IsBusy = false;
        lock (synchLock)
        {
            synchCount++;
            Monitor.PulseAll(synchLock);
        }
    }

    protected abstract string ToUnitString(T t);

    protected abstract bool ParseUnitString(string unitString, out T t);

    /// <summary>
    /// The error text for a value that must not be taken, or null.
    /// </summary>
    protected virtual string? Check(T t) => null;

    /// <summary>
    /// Called after each new value is stored.
    /// </summary>
    protected virtual void AppliedValue()
    {
    }

    private bool Apply(T t)
    {
        var checkError = Check(t);
        SetError(checkError);
        if (checkError != null)
        {
            return false;
        }
        Store(t);
        switch (strategy)
        {
            case SynchStrategies.NoSynch:
            case SynchStrategies.Manual:
                return true;
            case SynchStrategies.Delayed:
                Task.Run(() => SynchRequired?.Invoke(t));
                return true;
            case SynchStrategies.SynchAndWaitForResynch:
            case SynchStrategies.Async:
            case SynchStrategies.IgnoreYoungerValues:
                IsBusy = true;
                break;
        }
        SynchRequired?.Invoke(t);
        return true;
    }

    private void Store(T t)
    {
        quantifiedValue = t;
        AppliedValue();
        NotifyPropertyChanged(nameof(QuantifiedValue));
        NotifyPropertyChanged(nameof(Value));
    }

    private void SetError(string? e)
    {
        error = e;
        NotifyPropertyChanged(nameof(Error));
        NotifyPropertyChanged(nameof(Value));
    }
}
