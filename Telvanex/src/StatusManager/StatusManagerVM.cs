/*
 * Keeps the status bar content: device statuses, main and left status infos, status controls and
 * general messages, each in an observable collection exposed as a read-only enumerable. One shared
 * instance is created lazily, and every add or remove is passed as an action to
 * ActionHelper.BeginDispatch at Background priority. Exceptions arrive through the static
 * ShowAndLog, which publishes them as error messages when a live dispatcher exists and otherwise
 * shows a message box and logs. Messages drop out of the list when they raise CloseRequested.
 */
using Telvanex.Shared.Logging;

using log4net;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;

using Application = System.Windows.Application;

namespace Telvanex.StatusManager
{
  public class StatusManagerVM: IStatusMessageContainer, INotifyPropertyChanged
  {
    /// <summary>
    /// Backing lists for the public enumerables; apart from ActionStatus, which the constructor
    /// adds, they change only inside dispatched actions.
    /// </summary>
    private readonly ObservableCollection<DeviceStatus> deviceStatuses = new();
    private readonly ObservableCollection<IStatusInfo> statusInfos = new();
    private readonly ObservableCollection<IStatusInfo> leftStatusInfos = new();
    private readonly ObservableCollection<StatusControl> statusControls = new();
    private readonly ObservableCollection<StatusMessage> generalMessages = new();

    /// <summary>
    /// Stays null until GetOrCreateInstance is first called, and ShowAndLog uses this to choose its
    /// fallback.
    /// </summary>
    private static StatusManagerVM instance;
    private readonly ILog logger;

    public event PropertyChangedEventHandler PropertyChanged;
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// ActionStatus is added straight to statusInfos, so it is the first entry. If construction
    /// throws, the error is shown and logged, then rethrown, so instance stays null.
    /// </summary>
    private StatusManagerVM()
    {
      try
      {
        ActionStatus = new StatusInfo();
        statusInfos.Add(ActionStatus);

        logger = LogFactory.GetLogger(typeof(StatusManagerVM));
      }
      catch (Exception ex)
      {
        ShowBoxAndLog(ex, ErrorSeverityLevels.Error);
        throw;
      }
    }

    /// <summary>
    /// StatusInfo containing the current action.
    /// This element is required and permanent.
    /// </summary>
    public StatusInfo ActionStatus { get; }

    public IEnumerable<DeviceStatus> DeviceStatuses => deviceStatuses;

    public IEnumerable<IStatusInfo> StatusInfos => statusInfos;

    public IEnumerable<IStatusInfo> LeftStatusInfos => leftStatusInfos;
    public IEnumerable<StatusControl> StatusControls => statusControls;

    public IEnumerable<StatusMessage> GeneralMessages => generalMessages;

    /// <summary>
    /// Creates the instance on the first call and returns that same object on later calls.
    /// </summary>
    public static StatusManagerVM GetOrCreateInstance()
    {
      if (instance == null)
        instance = new StatusManagerVM();

      return instance;
    }

    /// <summary>
    /// The message box path is used when there is no instance yet, or the application or its
    /// dispatcher is missing or shutting down, because publishing needs a running dispatcher.
    /// </summary>
    public static void ShowAndLog(Exception ex, ErrorSeverityLevels severity = ErrorSeverityLevels.Error)
    {
      var app = Application.Current;
      if (instance == null ||
        app == null ||
        app.Dispatcher == null ||
        app.Dispatcher.HasShutdownStarted ||
        app.Dispatcher.HasShutdownFinished)
      {
        ShowBoxAndLog(ex, severity);
        return;
      }

      instance.PublishAndLog(ex, severity);
    }

    public void Add(DeviceStatus deviceStatus)
    {
      BeginDispatch(() =>
      {
        deviceStatuses.Add(deviceStatus);
      });
    }    

    public void AddLeft(IStatusInfo statusInfo)
    {
      BeginDispatch(() => { leftStatusInfos.Add(statusInfo); });
    }

    public void Add(IStatusInfo statusInfo)
    {
      BeginDispatch(() => { statusInfos.Add(statusInfo); });
    }

    public void Add(StatusControl statusControl)
    {
      BeginDispatch(() => { statusControls.Add(statusControl); });
    }

    public void Remove(DeviceStatus deviceStatus)
    {
      BeginDispatch(() => { deviceStatuses.Remove(deviceStatus); });
    }

    public void RemoveLeft(IStatusInfo statusInfo)
    {
      BeginDispatch(() => { leftStatusInfos.Remove(statusInfo); });
    }
    public void Remove(IStatusInfo statusInfo)
    {
      BeginDispatch(() => { statusInfos.Remove(statusInfo); });
    }

    public void Remove(StatusControl statusControl)
    {
      BeginDispatch(() => { statusControls.Remove(statusControl); });
    }

    /// <summary>
    /// The handler detaches itself before removing the sender, so each AddMessage leads to at most
    /// one removal even if Close is called again.
    /// </summary>
    public void AddMessage(StatusMessage msg)
    {
      EventHandler<EventArgs> closeHandler = null;
      closeHandler = (s, e) =>
      {
        msg.CloseRequested -= closeHandler;
        RemoveMessage((StatusMessage)s);
      };
      msg.CloseRequested += closeHandler;
      BeginDispatch(() => { generalMessages.Add(msg); });
    }

    private void RemoveMessage(StatusMessage statusMsg)
    {
      BeginDispatch(() => { generalMessages.Remove(statusMsg); });
    }

    /// <summary>
    /// Needs no instance. Severities other than Info and Warning get the Error icon and Error log
    /// level. A failure while logging gets its own box.
    /// </summary>
    private static void ShowBoxAndLog(Exception ex, ErrorSeverityLevels severity)
    {
      MessageBoxImage img = MessageBoxImage.Error;
      switch (severity)
      {
        case ErrorSeverityLevels.Info:
          img = MessageBoxImage.Information;
          break;
        case ErrorSeverityLevels.Warning:
          img = MessageBoxImage.Warning;
          break;
      }
      MessageBox.Show(ex.ToString(), "Unhandled error", MessageBoxButton.OK, img);

      ILog logger = null;
      try
      {
        logger = LogFactory.GetLogger(typeof(StatusManagerVM));
        switch (severity)
        {
          case ErrorSeverityLevels.Info:
            logger?.Info("Unhandled error", ex);
            break;
          case ErrorSeverityLevels.Warning:
            logger?.Warn("Unhandled error", ex);
            break;
          default:
            logger?.Error("Unhandled error", ex);
            break;
        }
      }
      catch (Exception ex2)
      {
        MessageBox.Show(ex2.ToString(), "Failed to log error", MessageBoxButton.OK, MessageBoxImage.Error);
      }
    }

    /// <summary>
    /// The error becomes a StatusError carrying ex.Message. On the UI thread it is added directly;
    /// otherwise AddMessage is dispatched and awaited for up to 3 seconds.
    /// </summary>
    private void PublishAndLog(Exception ex, ErrorSeverityLevels severity)
    {
      try
      {
        var msg = new StatusError(MessageType.Error, ex.Message, ex, false);

        if (Application.Current.Dispatcher.CheckAccess())
        {
          AddMessage(msg);
        }
        else
        {
          var action = Application.Current.Dispatcher.BeginInvoke(() => { AddMessage(msg); });
          // The timeout path shows and logs the error and returns, so the Log call at the end does
          // not log it a second time.
          if (action.Wait(TimeSpan.FromSeconds(3)) != DispatcherOperationStatus.Completed)
          {
            logger?.Error("Could not publish error within 3 seconds");
            ShowBoxAndLog(ex, severity);
            return;
          }
        }
      }
      catch (Exception ex2)
      {
        // The publishing failure is logged first, then the original error falls back to the box.
        Log(ex2, ErrorSeverityLevels.Error);
        ShowBoxAndLog(ex, severity);
        return;
      }

      // Reached only after a successful publish.
      Log(ex, severity);
    }

    /// <summary>
    /// Uses the same severity-to-level mapping as ShowBoxAndLog, but with the instance logger and
    /// no box unless logging fails.
    /// </summary>
    private void Log(Exception ex, ErrorSeverityLevels severity)
    {
      try
      {
        switch (severity)
        {
          case ErrorSeverityLevels.Info:
            logger?.Info("Unhandled error", ex);
            break;
          case ErrorSeverityLevels.Warning:
            logger?.Warn("Unhandled error", ex);
            break;
          default:
            logger?.Error("Unhandled error", ex);
            break;
        }
      }
      catch (Exception ex2)
      {
        MessageBox.Show(ex2.ToString(), "Failed to write error to log", MessageBoxButton.OK, MessageBoxImage.Error);
      }
    }

    private void BeginDispatch(Action action)
    {
      Actions.ActionHelper.BeginDispatch(Application.Current, DispatcherPriority.Background, action);
    }
  }

}
