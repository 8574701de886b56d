using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

using MailKit.Net.Pop3;
using MailKit.Security;

using TvDatabase;
using TvEngine;
using TvLibrary.Log;

namespace MyTVMail
{
  /// <summary>
  /// Reads the POP3 mailbox of the stored provider: each recording request in it becomes a schedule
  /// and a job in the rename file, and its mail is deleted.
  /// </summary>
  public class MailClass
  {
    #region Public fields
    /// <summary>
    /// Logs each step with Log.Debug when set.
    /// </summary>
    public bool Debug = false;

    /// <summary>
    /// &lt;TV user folder&gt;\EmailScheduler\EmailTransactionBusy.txt, which exists while a transaction runs.
    /// </summary>
    public string emailtransactionbusyfile = "";

    /// <summary>
    /// 0 after a good transaction, else the step that failed: 1 connect, 2 login, 3 read.
    /// </summary>
    public int MailError = 0;

    /// <summary>
    /// The last step taken, with its error if it failed.
    /// </summary>
    public string LastAction = "";
    #endregion

    #region ReadMailBoxController
    /// <summary>
    /// Runs one mail transaction unless another one is busy.
    /// </summary>
    public void ReadMailBoxController()
    {
      TvBusinessLayer layer = new TvBusinessLayer();
      string folder = UserFolder(layer) + @"\EmailScheduler";
      emailtransactionbusyfile = folder + @"\EmailTransactionBusy.txt";
      MailError = 0;
      if (File.Exists(emailtransactionbusyfile))
      {
        SetAction("Email transaction busy (" + emailtransactionbusyfile + ") - no email read");
        return;
      }

      Directory.CreateDirectory(folder);
      File.WriteAllText(emailtransactionbusyfile, DateTime.Now.ToString(CultureInfo.InvariantCulture));
      try
      {
        ReadMailBox(layer, folder + @"\FileRenameXML.xml");
      }
      finally
      {
        File.Delete(emailtransactionbusyfile);
        Logdebug("Deleted EmailTransactionBusyFile " + emailtransactionbusyfile);
      }
    }

    /// <summary>
    /// The stored TV user folder; where it is unusable, the installed one, else C:\MediaPortal, as the plug-in chooses it.
    /// </summary>
    private string UserFolder(TvBusinessLayer layer)
    {
      Predicate<string> unusable = f => File.Exists(f + @"\TvService.exe") || !Directory.Exists(f);
      string folder = layer.GetSetting("EmailScheduler_TV_USER_FOLDER", "NOT_FOUND").Value;
      if (unusable(folder))
      {
        MediaPortal.Plugins.InstallPaths mp_install = new MediaPortal.Plugins.InstallPaths();
        mp_install.GetInstallPaths();
        folder = unusable(mp_install.TV_USER_FOLDER) ? @"C:\MediaPortal" : mp_install.TV_USER_FOLDER;
      }
      return folder;
    }
    #endregion

    #region ReadMailBox
    private void ReadMailBox(TvBusinessLayer layer, string jobfile)
    {
      string[] provider = layer.GetSetting("EmailScheduler_Providers_0", "_Last Setting;;0;False;False;;0;False").Value.Split(';');
      byte ssl = EmailScheduler.NO_SSL;
      if (Convert.ToBoolean(provider[3]))
      {
        ssl = EmailScheduler.SSL_PORT;
      }
      else if (Convert.ToBoolean(provider[4]))
      {
        ssl = EmailScheduler.STLS;
      }
      SecureSocketOptions options = ssl == EmailScheduler.SSL_PORT ? SecureSocketOptions.SslOnConnect
        : ssl == EmailScheduler.STLS ? SecureSocketOptions.StartTls : SecureSocketOptions.None;

      int step = 1;
      using (Pop3Client client = new Pop3Client())
      {
        try
        {
          SetAction("Connecting to " + provider[1] + ":" + provider[2] + " (" + options + ")");
          client.Connect(provider[1], Convert.ToInt32(provider[2]), options);
          step = 2;
          string user = layer.GetSetting("EmailScheduler_UserName").Value;
          SetAction("Logging in as " + user);
          client.Authenticate(user, layer.GetSetting("EmailScheduler_Password").Value);
          step = 3;
          int scheduled = 0;
          for (int i = 0; i < client.Count; i++)
          {
            SetAction("Reading email " + (i + 1) + " of " + client.Count);
            if (ScheduleRequest(client.GetMessage(i).TextBody, jobfile))
            {
              client.DeleteMessage(i);
              scheduled++;
            }
          }
          SetAction("Read " + client.Count + " emails, scheduled " + scheduled);
          client.Disconnect(true);
        }
        catch (Exception ex)
        {
          MailError = step;
          LastAction += " failed: " + ex.Message;
          Log.Error("EmailScheduler MailClass: " + LastAction);
        }
      }
    }

    /// <summary>
    /// Schedules the request of a mail body and adds its job to the rename file; false when the body holds
    /// no valid request (ScheduleName, idChannel, Start, End, End after Start).
    /// </summary>
    private bool ScheduleRequest(string body, string jobfile)
    {
      Dictionary<string, string> fields = new Dictionary<string, string>();
      foreach (string line in (body ?? "").Split('\n'))
      {
        int equals = line.IndexOf('=');
        if (equals > 0)
        {
          fields[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
        }
      }

      string name;
      int channel;
      DateTime start, end;
      try
      {
        name = fields["ScheduleName"];
        channel = Convert.ToInt32(fields["idChannel"]);
        start = DateTime.ParseExact(fields["Start"], "yyyy-MM-dd_HH:mm", CultureInfo.InvariantCulture);
        end = DateTime.ParseExact(fields["End"], "yyyy-MM-dd_HH:mm", CultureInfo.InvariantCulture);
        if (name == "" || end <= start)
        {
          throw new FormatException("empty ScheduleName or End not after Start");
        }
      }
      catch (Exception ex)
      {
        Log.Error("EmailScheduler MailClass: no valid recording request: " + ex.Message);
        return false;
      }

      new Schedule(channel, name, start, end).Persist();

      XmlDocument doc = new XmlDocument();
      doc.XmlResolver = null;
      if (File.Exists(jobfile))
      {
        doc.Load(jobfile);
      }
      else
      {
        doc.AppendChild(doc.CreateElement("AllJobs"));
      }
      XmlElement job = doc.CreateElement("Job");
      job.SetAttribute("ScheduleName", name);
      job.SetAttribute("Start", fields["Start"]);
      job.SetAttribute("End", fields["End"]);
      job.SetAttribute("idChannel", channel.ToString());
      doc.DocumentElement.AppendChild(job);
      doc.Save(jobfile);
      Logdebug("Scheduled " + name + " on channel " + channel + " from " + fields["Start"] + " to " + fields["End"]);
      return true;
    }
    #endregion

    #region debug
    private void SetAction(string text)
    {
      LastAction = text;
      Logdebug(text);
    }

    private void Logdebug(string text)
    {
      if (Debug)
      {
        Log.Debug("EmailScheduler MailClass: " + text);
      }
    }
    #endregion
  }
}
