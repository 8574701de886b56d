// Stand-in for the TV server (TvService) and its setup program: the host types that the EmailScheduler
// plug-in uses, with only the members it calls. Not the real server.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace TvControl
{
  /// <summary>
  /// The TV server's controller, handed to a plug-in's Start; the plug-in calls none of its members.
  /// </summary>
  public interface IController
  {
  }
}

namespace TvEngine
{
  /// <summary>
  /// A plug-in of the TV server.
  /// </summary>
  public interface ITvServerPlugin
  {
    string Name { get; }
    string Version { get; }
    string Author { get; }
    bool MasterOnly { get; }
    void Start(TvControl.IController controller);
    void Stop();
    SetupTv.SectionSettings Setup { get; }
  }
}

namespace TvEngine.Events
{
  public enum TvServerEventType
  {
    StartRecording,
    RecordingStarted,
    RecordingEnded,
    StartTimeShifting,
    EndTimeShifting
  }

  public delegate void TvServerEventHandler(object sender, EventArgs eventArgs);

  public class TvServerEventArgs : EventArgs
  {
    public TvServerEventArgs(TvServerEventType eventType)
    {
      EventType = eventType;
    }

    public TvServerEventType EventType { get; private set; }
  }

  /// <summary>
  /// The TV server's events, served by GlobalServiceProvider.
  /// </summary>
  public interface ITvServerEvent
  {
    event TvServerEventHandler OnTvServerEvent;
  }
}

namespace TvEngine.PowerScheduler.Interfaces
{
  /// <summary>
  /// The power scheduler's handler that plug-ins tell when standby is allowed.
  /// </summary>
  public interface IEpgHandler
  {
    void SetStandbyAllowed(object handler, bool allowed, int timeout);
  }

  public interface IPowerController
  {
  }

  public static class RemotePowerControl
  {
    /// <summary>
    /// No power scheduler runs beside this stand-in: there is no instance, and asking for it does not throw.
    /// </summary>
    public static IPowerController Instance
    {
      get
      {
        return null;
      }
    }
  }
}

namespace TvLibrary.Interfaces
{
  /// <summary>
  /// The services that the server and its plug-ins share, one for each type.
  /// </summary>
  public class GlobalServiceProvider
  {
    static readonly GlobalServiceProvider instance = new GlobalServiceProvider();
    readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

    public static GlobalServiceProvider Instance
    {
      get
      {
        return instance;
      }
    }

    public void Add<T>(T service)
    {
      lock (services)
      {
        services[typeof(T)] = service;
      }
    }

    public bool IsRegistered<T>()
    {
      lock (services)
      {
        return services.ContainsKey(typeof(T));
      }
    }

    public T Get<T>()
    {
      object service;
      lock (services)
      {
        services.TryGetValue(typeof(T), out service);
      }
      return (T)service;
    }
  }
}

namespace TvLibrary.Log
{
  /// <summary>
  /// The server's log, written to the console.
  /// </summary>
  public static class Log
  {
    public static void Info(string text)
    {
      Write("Info", text);
    }

    public static void Debug(string text)
    {
      Write("Debug", text);
    }

    public static void Error(string text)
    {
      Write("Error", text);
    }

    static void Write(string level, string text)
    {
      Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + level + "] " + text);
    }
  }
}

namespace SetupTv
{
  /// <summary>
  /// A section of the setup program, told when it is shown and when it is left.
  /// </summary>
  public class SectionSettings : UserControl
  {
    public virtual void OnSectionActivated()
    {
    }

    public virtual void OnSectionDeActivated()
    {
    }
  }
}
