// Stand-in for the TV server program (TvService.exe) and its setup program: loads a plug-in as the
// server does with its plug-ins folder, then shows its setup section, or starts it and raises the TV
// server events named on standard input. Not the real server.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using TvEngine;
using TvEngine.Events;
using TvLibrary.Interfaces;
using TvLibrary.Log;
using IEpgHandler = TvEngine.PowerScheduler.Interfaces.IEpgHandler;

namespace TvService
{
  /// <summary>
  /// The server's events, which the plug-ins subscribe to.
  /// </summary>
  public class TvServerEvents : ITvServerEvent
  {
    public event TvServerEventHandler OnTvServerEvent;

    public void Raise(TvServerEventType eventType)
    {
      Log.Info("Raising " + eventType);
      TvServerEventHandler handler = OnTvServerEvent;
      if (handler != null)
      {
        handler(this, new TvServerEventArgs(eventType));
      }
    }
  }

  /// <summary>
  /// The power scheduler's handler: logs each standby request.
  /// </summary>
  public class EpgHandler : IEpgHandler
  {
    public void SetStandbyAllowed(object handler, bool allowed, int timeout)
    {
      Log.Info("Standby allowed: " + allowed + " by " + handler.GetType().Name + ", timeout " + timeout + " s");
    }
  }

  public static class Program
  {
    /// <summary>
    /// Registers the server's events and the power scheduler's handler, as the server does before it starts its plug-ins.
    /// </summary>
    public static TvServerEvents RegisterServices()
    {
      TvServerEvents events = new TvServerEvents();
      GlobalServiceProvider.Instance.Add<ITvServerEvent>(events);
      GlobalServiceProvider.Instance.Add<IEpgHandler>(new EpgHandler());
      return events;
    }

    /// <summary>
    /// TvService.exe PLUGIN.dll [setup]
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
      List<ITvServerPlugin> plugins = Assembly.LoadFrom(args[0]).GetTypes()
        .Where(t => typeof(ITvServerPlugin).IsAssignableFrom(t) && !t.IsAbstract)
        .Select(t => (ITvServerPlugin)Activator.CreateInstance(t)).ToList();

      if (args.Length > 1 && args[1] == "setup")
      {
        foreach (ITvServerPlugin plugin in plugins)
        {
          SetupTv.SectionSettings section = plugin.Setup;
          Form form = new Form { Text = plugin.Name + " " + plugin.Version, Width = 500, Height = 400 };
          section.Dock = DockStyle.Fill;
          form.Controls.Add(section);
          form.FormClosing += (sender, e) => section.OnSectionDeActivated();
          section.OnSectionActivated();
          Application.Run(form);
        }
        return;
      }

      TvServerEvents events = RegisterServices();
      plugins.ForEach(plugin => plugin.Start(null));
      string line;
      while ((line = Console.ReadLine()) != null && line.Trim() != "stop")
      {
        TvServerEventType eventType;
        if (Enum.TryParse(line.Trim(), out eventType))
        {
          events.Raise(eventType);
        }
        else
        {
          Log.Error("Unknown TV server event: " + line);
        }
      }
      plugins.ForEach(plugin => plugin.Stop());
    }
  }
}
