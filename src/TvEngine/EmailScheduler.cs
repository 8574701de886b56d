using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

using MediaPortal.Plugins;

using Gentle.Framework;
using SetupTv;
using SetupTv.Sections;
using TvControl;
using TvDatabase;
using TvEngine.Events;
using TvLibrary.Interfaces;
using TvLibrary.Log;
using TvEngine;
using IEpgHandler = TvEngine.PowerScheduler.Interfaces.IEpgHandler;
using IPowerController = TvEngine.PowerScheduler.Interfaces.IPowerController;

// ReSharper disable CheckNamespace

namespace TvEngine
{
  /// <summary>
  /// Simple template for a TV server plugin that
  /// can integrate into the setup plugin tree
  /// </summary>
  [CLSCompliant(false)]
  public class EmailScheduler : ITvServerPlugin
  {
    #region Private fields
    TvEngine.Events.ITvServerEvent events = null;
    IPowerController powerinstance;
    MyTVMail.MailClass m_mc = new MyTVMail.MailClass();
    bool runpolling = true;
    Thread receivethread;
    bool recording = false;
    string TV_USER_FOLDER = "NOTFOUND";
    bool DEBUG = false;
    string FileRenameXML = "FileRenameXML.xml";
    public const byte NO_SSL = 0x00;
    public const byte SSL_PORT = 0x01;
    public const byte STLS = 0x02;
    #endregion


    #region Constructor
    /// <summary>
    /// Constructs a new instance of the <see cref="EmailScheduler"/> class.
    /// </summary>
    public EmailScheduler()
    {
    }
    #endregion

    #region ITvServerPlugin Members

    /// <summary>
    /// Gets the name of the plugin.
    /// </summary>
    /// <value>The name.</value>
    public string Name
    {
      get
      {
        return "EmailScheduler";
      }
    }

    /// <summary>
    /// gets the version of the plugin.
    /// </summary>
    /// <value>The version.</value>
    public string Version
    {
      get
      {
        return "1.0.6.1";
      }
    }

    /// <summary>
    /// gets the author of the plugin.
    /// </summary>
    /// <value>The author.</value>
    public string Author
    {
      get
      {
        return "valnero";
      }
    }

    /// <summary>
    /// states wether this plugin can only run on the master server or also on slave servers in a multiseat setup
    /// if MasterOnly = false, then Start(IController controller) will be called every time a slave starts
    /// otherwise Start(IController controller) will only be called once when the master starts
    /// </summary>
    /// <value></value>
    public bool MasterOnly
    {
      get
      {
        return false;
      }
    }

    /// <summary>
    /// Starts the plugin
    ///when plugin is disabled, this function will not be called
    /// your plugin can do everything needed to be started.
    /// Watch for exceptions! those would cause tvservice to not load your plugin
    /// place your code in a try/catch block and write the exception to your log using 
    /// <code>Log.Write(ex)</code> 
    /// </summary>
    /// <param name="controller">Reference to the TV controller</param>
    /// <value></value>
    [CLSCompliant(false)]
    public void Start(IController controller)
    {
      //here your plugin will do whatever it needs to do
      Log.Info("Email Scheduler started");
      Microsoft.Win32.SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;      

      // Settings are read and the polling loop runs on a background thread, so Start returns at
      // once and the thread never keeps the service process alive on shutdown.
      Thread startupthread = new Thread(starterthread);
      startupthread.IsBackground = true;
      startupthread.Start();
      // DEBUG is still false here, so this line is only logged if an earlier instance has set it.
      Logdebug("strater thread started");
    }

    public void starterthread()
    {

      TvBusinessLayer layer = new TvBusinessLayer();
      Setting setting = null;

      // register for events
      // e.g. clean shutdown
      try
      {
        // A failure here is logged and startup continues without recording events or
        // PowerScheduler access.
        powerinstance = TvEngine.PowerScheduler.Interfaces.RemotePowerControl.Instance;
        events = GlobalServiceProvider.Instance.Get<TvEngine.Events.ITvServerEvent>();
        events.OnTvServerEvent += new TvServerEventHandler(events_OnTvServerEvent);
        setting = layer.GetSetting("pluginPower Scheduler", "false");
        Log.Debug("pluginPower Scheduler = " + setting.Value);
      }
      catch (Exception ex)
      {
        Log.Error("Error: Could not get power scheduler instance or register events");  
        Log.Error("Exception message is " + ex.Message);
      }

      try
      {
        //
        // read local TV server configuration / settings
        //
        //
        // DEBUG
        //
        setting = layer.GetSetting("EmailScheduler_Debug", "false");
        if (Convert.ToBoolean(setting.Value))
        {
          DEBUG = true;
        }
        else
        {
          DEBUG = false;
        }

        // 
        // MediaPortal user path
        // first check settings
        // if not valid find it in registry
        // if not valid still use default
        // 
        TV_USER_FOLDER = layer.GetSetting("EmailScheduler_TV_USER_FOLDER", "NOT_FOUND").Value;

        // A stored folder holding TvService.exe is the program folder, not the user folder; that
        // case and a missing folder both fall back to the detected install paths.
        if (System.IO.File.Exists(TV_USER_FOLDER + @"\TvService.exe") == true || System.IO.Directory.Exists(TV_USER_FOLDER) == false)
        {
          MediaPortal.Plugins.InstallPaths mp_install = new MediaPortal.Plugins.InstallPaths();
          mp_install.GetInstallPaths();
          TV_USER_FOLDER = mp_install.TV_USER_FOLDER;
          Logdebug("TV server user folder detected at " + TV_USER_FOLDER);

          if (System.IO.File.Exists(TV_USER_FOLDER + @"\TvService.exe") == true || System.IO.Directory.Exists(TV_USER_FOLDER) == false)
          {
            Log.Error(" TV server user folder does not exist - using C:\\MediaPortal\\EmailScheduler");
            Logdebug(" TV server user folder does not exist - using C:\\MediaPortal\\EmailScheduler");
            TV_USER_FOLDER = @"C:\MediaPortal";
            if (!System.IO.Directory.Exists(TV_USER_FOLDER))
            {
              System.IO.Directory.CreateDirectory(TV_USER_FOLDER + @"\EmailScheduler");
            }
          }
        }

        //
        // EmailScheduler polling interval read from settings, or defaults
        // default email reading interval is 1 hour
        // the next email time is saved as setting as well
        //

        double hoursbetweenchecks = 0.0;
        setting = layer.GetSetting("EmailScheduler_CheckEmail", "1");
        try
        {
          hoursbetweenchecks = Convert.ToDouble(setting.Value);
        }
        catch
        {
          Logdebug("Checking interval set to 1 minutes because of error in converting data base value");
          hoursbetweenchecks = 1/60d;
        }

        // Clamp: below one minute (1/60 h) is raised to one minute; "0" gives 1 minute, "0.5"
        // gives 30 minutes.
        if (hoursbetweenchecks < 1/60d)
        {
          hoursbetweenchecks = 1/60d;
          Logdebug("Checking interval set to 1 minutes");
        }

        // Values above 1000 hours are reset to 24 hours, not to 1000.
        if (hoursbetweenchecks > 1000d)
        {
          hoursbetweenchecks = 24d;
          Logdebug("Error: Checking interval set to 24 hours because range was exceeded");
        }
        // The first mailbox check comes one full interval after startup, not at startup.
        _NextEmailTime = DateTime.Now.AddHours(hoursbetweenchecks);

        setting = layer.GetSetting("EmailScheduler_NextEmailDate");
        // Stored in invariant "yyyy-MM-dd_HH:mm" form, the same format the job file uses.
        setting.Value = _NextEmailTime.ToString("yyyy-MM-dd_HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        setting.Persist();

        Logdebug("Next receive date set to " + _NextEmailTime.ToString()); 

      }
      catch (Exception exc)
      {
        Log.Debug("Error in starting Email Scheduler: Exception message was " + exc.Message);
        return;
      }

      //
      // in case a crash occurred earlier: delete any possibly existent EmailTransactionBusyFile to start from scratch
      //
      string file = TV_USER_FOLDER + @"\EmailScheduler\" + "EmailTransactionBusy.txt";
      // A busy file left by an earlier run would block mail processing, so it is removed before
      // polling starts.
      if (System.IO.File.Exists(file))
      {
        System.IO.File.Delete(file);
        Logdebug("Deleted EmailTransactionBusyFile " + file);
      }

      //
      // set logging, start mail polling see further below in code
      // 
      //
      MyTVMail.MailClass mailclass = new MyTVMail.MailClass();
 
      if (mailclass == null)
      {
        Logdebug("MailClass could not be initiated - aborting operation");
        Log.Error("MailClass could not be initiated - aborting operation");
        return;
      }
      mailclass.Debug = DEBUG;

      // Set before the thread starts so the loop does not exit on its first test.
      runpolling = true;
      Thread pollingthread = new Thread(startpolling);
      pollingthread.IsBackground = true;
      pollingthread.Start();
    }

    /// <summary>
    /// Stops the plugin
    /// when plugin is disabled and the TvServer is shutdown, this function will not be called 
    /// your plugin can do all neccessary cleanup here
    /// Watch for exceptions! those would cause tvservice to not load your plugin
    /// place your code in a try/catch block and write the exception to your log using 
    /// <code>Log.Write(ex)</code> 
    /// </summary>
    public void Stop()
    {
      //here your plugin you cleanup whatever you need to stop
      runpolling = false;
      Microsoft.Win32.SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;     
      if (events != null)
      {
        events.OnTvServerEvent -= new TvServerEventHandler(events_OnTvServerEvent);
      }
      Log.Info("Email Scheduler stopped");
    }

    /// <summary>
    /// returns the plugin setup section. 
    /// When plugin is disabled, this function will not be called
    /// in case your plugin has a menu item in htz plugin setup section
    /// you can return the control that sets up/configures your plugin
    /// You can return null if the plugin has no menu or want to hide it from the plugin setup section
    /// </summary>
    /// <value></value>
    [CLSCompliant(false)]
    public SectionSettings Setup
    {
      get
      {
        return new SetupTv.Sections.EmailSchedulerSetup();
      }
    }
    #endregion

    #region FileRenaming and Standby

    /// <summary>
    /// For each job in the rename file, finds the recording with the same start, end and channel,
    /// renames its .ts and .xml files to the schedule name and rewrites the title. Jobs whose end
    /// has passed are dropped, and the file is deleted once no jobs remain.
    /// </summary>
    private void ProcessFileRenaming()
    {
      string xmlfilepath = TV_USER_FOLDER + @"\EmailScheduler\" + FileRenameXML;
      Logdebug("Starting ProcessFileRenaming - file=" + xmlfilepath);
      if (!System.IO.File.Exists(xmlfilepath))
      {
        Logdebug("Could not find" + xmlfilepath);
        return;
      }

      XmlDocument doc = new XmlDocument();
      // No resolver, so DTDs and external entities in the job file are never fetched.
      doc.XmlResolver = null;

      try
      {
        doc.Load(xmlfilepath);
        XmlNode root = doc.DocumentElement;

        // Copied into a list, so removing an ended job below does not disturb the iteration.
        IList<XmlNode> jobs = doc.SelectNodes("/AllJobs/Job").Cast<XmlNode>().ToList();

        IList<TvDatabase.Recording> recordings = TvDatabase.Recording.ListAll();

        // ITERATE THROUGH ALL JOBS
        foreach (XmlNode job in jobs)
        {
          string schedulename = job.Attributes["ScheduleName"].Value;

          // Start and End must match "yyyy-MM-dd_HH:mm" exactly; any parse error aborts the whole
          // pass through the outer catch, and the file is not saved.
          DateTime startTime = DateTime.ParseExact(job.Attributes["Start"].Value, "yyyy-MM-dd_HH:mm", System.Globalization.CultureInfo.InvariantCulture);
          Logdebug("startTime =" + startTime.ToString("yyyy-MM-dd_HH:mm", System.Globalization.CultureInfo.InvariantCulture));
          DateTime endTime = DateTime.ParseExact(job.Attributes["End"].Value, "yyyy-MM-dd_HH:mm", System.Globalization.CultureInfo.InvariantCulture);
          Logdebug("endTime =" + endTime.ToString("yyyy-MM-dd_HH:mm", System.Globalization.CultureInfo.InvariantCulture));
          int channelid = Convert.ToInt32(job.Attributes["idChannel"].Value);
          Logdebug("channelid =" + channelid.ToString());

          //
          // Remove the node if the end time of recording has passed
          //

          if (DateTime.Now > endTime)
          {
            // The job leaves the document, but this iteration still tries to match it, so a job
            // that has just ended is renamed once before being dropped.
            root.RemoveChild(job);
            Logdebug("Removing childnode");
          }

          // FIND MATCHING RECORDINGS

          foreach (TvDatabase.Recording rec in recordings)
          {

            // Formatting and reparsing cuts off the seconds, so recordings compare to the minute:
            // 20:14:37 becomes 20:14.
            string starttime = rec.StartTime.ToString("yyyy-MM-dd_HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            DateTime start = DateTime.ParseExact(starttime, "yyyy-MM-dd_HH:mm", System.Globalization.CultureInfo.InvariantCulture);

            string endtime = rec.EndTime.ToString("yyyy-MM-dd_HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            DateTime end = DateTime.ParseExact(endtime, "yyyy-MM-dd_HH:mm", System.Globalization.CultureInfo.InvariantCulture);

            // Only the first recording with an existing file is handled for each job.
            if ((startTime == start) && (endTime == end) && (channelid == rec.IdChannel))
            {
              if (System.IO.File.Exists(rec.FileName))
              {
                Logdebug("Schedule matched for " + schedulename);
                string path = System.IO.Path.GetDirectoryName(rec.FileName);
                string sourcefile = rec.FileName;
                string destinationfile = path + @"\" + schedulename + ".ts";
                // An existing file with the target name is never overwritten; the recording keeps
                // its name.
                if (!System.IO.File.Exists(destinationfile))
                {
                  System.IO.File.Move(sourcefile, destinationfile);
                  Logdebug("Moving " + sourcefile + " to " + destinationfile);

                  // also rename and adapt xml file if it exists
                  string sourcexmlfile = rec.FileName.Substring(0, rec.FileName.Length - 2)+"xml";
                  if (System.IO.File.Exists(sourcexmlfile))
                  {
                    string destinationxmlfile = path + @"\" + schedulename + ".xml";
                    System.IO.File.Move(sourcexmlfile, destinationxmlfile);
                    Logdebug("Moving " + sourcexmlfile + " to " + destinationxmlfile);

                    //adapt the title
                    try
                    {
                      XmlDocument tagsdoc = new XmlDocument();
                      tagsdoc.XmlResolver = null;
                      tagsdoc.Load(destinationxmlfile);
                      // Only the first SimpleTag gets the new value; a failure here leaves the
                      // moved files in place.
                      XmlNode titletag = tagsdoc.SelectNodes(@"/tags/tag/SimpleTag")[0];
                      titletag["value"].InnerText = schedulename;
                      tagsdoc.Save(destinationxmlfile);
                    }
                    catch (Exception ex)
                    {
                      Log.Error("xmlfile update ended with exception message:");
                      Log.Error(ex.Message);
                      Log.Debug("xmlfile update ended with exception message:");
                      Log.Debug(ex.Message);
                    }
                  }
                  
                  rec.FileName = destinationfile;
                  rec.Persist();
                }

                // stop looping through recordings
                break;
              }
            }
          }

        }

        // save possibly modified xmldoc
        doc.Save(xmlfilepath);

        // Runs after the save, so an emptied file is written once and then deleted.
        if (!root.HasChildNodes)
        {
          System.IO.File.Delete(xmlfilepath);
          Log.Debug("Deleting xml file as there are no entries");
        }
      }
      catch (Exception exc)
      {
        Log.Error("ProcessFileRenaming failed with exception message:");
        Log.Error(exc.Message);
        Log.Debug("ProcessFileRenaming failed with exception message:");
        Log.Debug(exc.Message);
      }
      Log.Debug("ProcessFileRenaming completed");
    }


    private void SetStandbyAllowed(bool allowed)
    {
        // Does nothing when the PowerScheduler EPG handler is not registered. Timeout is in
        // seconds: 30*60 = 1800.
        if (GlobalServiceProvider.Instance.IsRegistered<IEpgHandler>())
        {
          GlobalServiceProvider.Instance.Get<IEpgHandler>().SetStandbyAllowed(this, allowed, 30*60);
          Logdebug("Telling PowerScheduler standby is: " + allowed + ", timeout is 30 minutes");
        }
    }

    #endregion

    #region debug

    private void Logdebug(string text)
    {
      if (DEBUG)
      {
        Log.Debug("EmailScheduler TvServer: " + text);
      }
    }
    #endregion

    #region TvServerEvent
    /// <summary>
    /// Timeshifting also sets the recording flag, so mail checks wait while live TV is being
    /// watched.
    /// </summary>
    void events_OnTvServerEvent(object sender, EventArgs eventArgs)
    {
      TvServerEventArgs tvArgs = (TvServerEventArgs)eventArgs;
      switch (tvArgs.EventType)
      {
        // RECORDING 
        case TvServerEventType.StartRecording:
          recording = true;
          Logdebug("Recording flag set to true - start recording");
          break;

        case TvServerEventType.RecordingStarted:
          recording = true;
          Logdebug("Recording flag set to true- recording started");
          break;


        case TvServerEventType.RecordingEnded:
          recording = false;
          Logdebug("Recording flag set to false - recording ended");

          // Renaming runs on the thread that raised the event, after the flag is cleared.
          ProcessFileRenaming();
          break;


        // TIMESHIFTING
        case TvServerEventType.StartTimeShifting:
          recording = true;
          Logdebug("Recording flag set to true -start timeshifting");
          break;

        case TvServerEventType.EndTimeShifting:
          recording = false;
          Logdebug("Recording flag set to false -stop timeshifting");
          break;
      }
    }
    #endregion
    //
    #region SystemEvents
    // CHECK FOR STANDBY while wait for email
    // On resume, go to sleep again
    private void SystemEvents_PowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
    {
      Logdebug("SystemEvents_PowerModeChanged =" + e.Mode.ToString());
      if (e.Mode == Microsoft.Win32.PowerModes.Suspend)
      {
        Logdebug("SystemEvents Suspend");
        // abort the mail receive thread in case it is running
        // state next receive time that matches the current update interval since it cannot be read here
          
        // Read once, as the polling thread may clear the field at any moment.
        Thread thread = receivethread;
        if (thread != null)
        {
          Logdebug("Aborting receive thread because of system standby event");
          Log.Error("Aborting receive thread because of system standby event");
          thread.Abort();
        }
         
      }
      else if (e.Mode == Microsoft.Win32.PowerModes.Resume)
      {
        Logdebug("SystemEvents Resume");
      }
      else if (e.Mode == Microsoft.Win32.PowerModes.StatusChange)
      {
        Logdebug("SystemEvents Status Change");
      }
    }
    #endregion
    #region startpolling
    private void startpolling()
    {
      Logdebug("Polling thread started");
      while (runpolling)
      {

        // Sleeps before each test, so a due check starts up to one minute late.
        Thread.Sleep(60000);

        // While recording or timeshifting, a due check is postponed and tested again the next
        // minute.
        if ((DateTime.Now > _NextEmailTime) && (recording == false))
        {
          // Standby stays blocked for as long as the receive thread runs and is released
          // afterwards.
          SetStandbyAllowed(false);
          receivethread = new Thread(receiveemail);
          receivethread.IsBackground = true;
          receivethread.Start();
          Logdebug("receive thread started");
          while (receivethread.IsAlive)
          {
            Thread.Sleep(1000);
          }
          receivethread = null;
          SetStandbyAllowed(true);
        }

      }
      Logdebug("Polling thread stopped");
    }

    #endregion

    #region EmailScheduler Receive
    /// <summary>
    /// Static, so it is shared by all instances; written by the starter thread and by each receive.
    /// </summary>
    static DateTime _NextEmailTime = DateTime.Now;
    public void receiveemail()
    {

      Logdebug("receiveemail started");
      TvBusinessLayer layer = new TvBusinessLayer();
      Setting setting = null;

      // read email scheduling interval as hours
      // define default interval as 1 hour
      double hoursbetweenchecks = 0.0;
      setting = layer.GetSetting("EmailScheduler_CheckEmail", "1");
      try
      {
        hoursbetweenchecks = Convert.ToDouble(setting.Value);
      }
      catch
      {
        Logdebug("Checking interval set to 1 minutes because of error in converting data base value");
        hoursbetweenchecks = 1 / 60d;
      }

      if (hoursbetweenchecks < 1 / 60d)
      {
        hoursbetweenchecks = 1 / 60d;
        Logdebug("Checking interval set to 1 minutes");
      }

      if (hoursbetweenchecks > 1000d)
      {
        hoursbetweenchecks = 24d;
        Logdebug("Error: Checking interval set to 24 hours because range was exceeded");
      }
      // The next time is set before the mailbox is contacted, so a failed or aborted check still
      // waits a full interval.
      _NextEmailTime = DateTime.Now.AddHours(hoursbetweenchecks);
      Logdebug("Next receive date set to " + _NextEmailTime.ToString());

      setting = layer.GetSetting("EmailScheduler_NextEmailDate");
      setting.Value = _NextEmailTime.ToString("yyyy-MM-dd_HH:mm", System.Globalization.CultureInfo.InvariantCulture);
      setting.Persist();
      
      // set debug logging state
      setting = layer.GetSetting("EmailScheduler_Debug", "false");
      if (Convert.ToBoolean(setting.Value))
      {
        m_mc.Debug = true;
        DEBUG = true;
      }
      else
      {
        m_mc.Debug = false;
        DEBUG = false;
      }

      //
      // check internet connection first
      // if no connection is described exit return 
      //
      setting = layer.GetSetting("EmailScheduler_Providers_0", "_Last Setting;;0;False;False;;0;False");
      string[] POPSettingsElements = setting.Value.Split(";".ToCharArray());

      if (POPSettingsElements.Length != 8)
      {
        Log.Error("EmailScheduler Error: Invalid provider string. \n Count is " + POPSettingsElements.Length);
        return;
      }

      string popserver = POPSettingsElements[1];
      if (popserver == "")
      {
        Log.Error("Server address not specified - aborting email check");
        return;
      }

      bool GOTINTERNETCONNECTION = false;
      // Up to 29 attempts, each after a 10 s sleep, so about 290 s at most, and the first lookup
      // comes only after 10 s. A successful DNS lookup of the server counts as a connection.
      for (int i=1; i<30; i++)    //max wait 300 secs
      {
        Thread.Sleep(1000 * 10);
        try
        {
          Dns.GetHostEntry(popserver);
          Logdebug("POP3 Server exists");
          GOTINTERNETCONNECTION = true;
        }
        catch
        {
          Logdebug("Waiting for internet connection in iteration "+i.ToString());
          continue;
        }
        break;
      }
      if (GOTINTERNETCONNECTION == false)
      {
        Logdebug("Failed to get internet connection");
        return;
      }

      //
      // check email transaction busy file for lockup
      //
      try
      {
        // If reading throws, the busy file is removed so the next check is not blocked by it.
        m_mc.ReadMailBoxController();
      }
      catch (Exception exc)
      {
        Log.Error("Reading Emails failed with exception message:");
        Log.Error(exc.Message);
        Log.Debug("Reading Emails failed with exception message:");
        Log.Debug(exc.Message);
        string file = m_mc.emailtransactionbusyfile;
        if (System.IO.File.Exists(file))
        {
          System.IO.File.Delete(file);
        }
      }

      // A mail error is only logged; the next check still follows the normal interval.
      if (m_mc.MailError != 0)
      {
        Logdebug("Email Server Error=" + m_mc.MailError);
        Logdebug("Email Server LastAction=" + m_mc.LastAction);
      }

      return;
     
    }
    #endregion
  }

}

namespace MediaPortal.Plugins
{
  public delegate void textmessage(string text); 
}
