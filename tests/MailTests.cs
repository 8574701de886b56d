using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using MyTVMail;
using TvEngine.Events;
using TvLibrary.Interfaces;
using TvService;
using Xunit;
using IEpgHandler = TvEngine.PowerScheduler.Interfaces.IEpgHandler;

namespace EmailScheduler.Tests
{
  /// <summary>
  /// Against the POP3 server that tests/run starts: maildir POP3_DIR/Maildir, port POP3_PORT.
  /// Each check waits 10 s before it looks the server up.
  /// </summary>
  public class MailTests
  {
    /// <summary>
    /// The maildir has the subfolders new and cur, which Drop and Mails use.
    /// </summary>
    static readonly string maildir = Path.Combine(Environment.GetEnvironmentVariable("POP3_DIR"), "Maildir");

    [Fact]
    public void ValidRequestsBecomeSchedulesAndJobs()
    {
      string folder = NewMailbox("secret");
      Drop("ScheduleName=News\r\nidChannel=5\r\nStart=2026-12-20_20:00\r\nEnd=2026-12-20_21:00");
      Drop("Please record:\r\nScheduleName=Film\r\nidChannel=7\r\nStart=2026-12-21_22:15\r\nEnd=2026-12-22_00:05");
      // ScheduleRequest rejects an empty ScheduleName, so this mail is not deleted and is the only
      // one left at the check below.
      Drop("ScheduleName=\r\nidChannel=5\r\nStart=2026-12-20_20:00\r\nEnd=2026-12-20_21:00");
      TvEngine.EmailScheduler plugin = new TvEngine.EmailScheduler();

      plugin.receiveemail();

      // The server hands the mails on in any order.
      Assert.Equal(new[] { "Film 7 2026-12-21T22:15:00 2026-12-22T00:05:00", "News 5 2026-12-20T20:00:00 2026-12-20T21:00:00" }, Database.Schedules().OrderBy(s => s));
      // The jobs file lies under the test folder because NewFolder stored that folder as
      // EmailScheduler_TV_USER_FOLDER. UserFolder keeps it because it exists and holds no
      // TvService.exe.
      Assert.Equal(new[] { "Film 2026-12-21_22:15 2026-12-22_00:05 7", "News 2026-12-20_20:00 2026-12-20_21:00 5" },
        XElement.Load(Path.Combine(folder, "EmailScheduler", "FileRenameXML.xml")).Elements("Job")
          .Select(j => j.Attribute("ScheduleName").Value + " " + j.Attribute("Start").Value + " " + j.Attribute("End").Value + " " + j.Attribute("idChannel").Value).OrderBy(j => j));
      // Finds the ScheduleName line of each remaining mail. Trim removes the '\r' left over from
      // splitting "\r\n" on '\n'.
      Assert.Equal(new[] { "ScheduleName=" }, Mails().Select(m => m.Split('\n').First(l => l.StartsWith("ScheduleName")).Trim()));
      Assert.False(File.Exists(Path.Combine(folder, "EmailScheduler", "EmailTransactionBusy.txt")));
      // 0 means the connect, login and read steps all succeeded.
      Assert.Equal(0, MailClass(plugin).MailError);
    }

    [Fact]
    public void WrongPasswordOrBusyTransactionReadsNothing()
    {
      // With the wrong password, Connect succeeds and Authenticate throws. MailError becomes 2 and
      // LastAction becomes "Logging in as test failed: ...".
      string folder = NewMailbox("wrong");
      Drop("ScheduleName=News\r\nidChannel=5\r\nStart=2026-12-20_20:00\r\nEnd=2026-12-20_21:00");
      TvEngine.EmailScheduler plugin = new TvEngine.EmailScheduler();

      plugin.receiveemail();
      Assert.NotEqual(0, MailClass(plugin).MailError);
      Assert.Contains("Logging in", MailClass(plugin).LastAction);
      Assert.Empty(Database.Schedules());
      // The finally block in ReadMailBoxController deletes the busy file even after the login
      // error.
      Assert.False(File.Exists(Path.Combine(folder, "EmailScheduler", "EmailTransactionBusy.txt")));

      Database.Set("EmailScheduler_Password", "secret");
      // With the busy file present, ReadMailBoxController returns before connecting. The correct
      // password is never tried, and the mail stays.
      File.WriteAllText(Path.Combine(folder, "EmailScheduler", "EmailTransactionBusy.txt"), "");
      plugin.receiveemail();
      Assert.Empty(Database.Schedules());
      Assert.Single(Mails());
    }

    /// <summary>
    /// Through Start, as the server runs it: a due check waits while a recording runs, and standby is
    /// forbidden from before the check until it has ended.
    /// </summary>
    [Fact]
    public void PollingWaitsForRecordingAndHoldsStandbyDuringCheck()
    {
      NewMailbox("secret", "EmailScheduler_CheckEmail", "0");
      Drop("ScheduleName=News\r\nidChannel=5\r\nStart=2026-12-20_20:00\r\nEnd=2026-12-20_21:00");
      TvServerEvents events = Program.RegisterServices();
      StandbyLog standby = new StandbyLog();
      // Add overwrites the entry per type, so this replaces the EpgHandler that RegisterServices
      // registered.
      GlobalServiceProvider.Instance.Add<IEpgHandler>(standby);
      TvEngine.EmailScheduler plugin = new TvEngine.EmailScheduler();

      plugin.Start(null);
      // Polls every 100 ms, with no time limit, until the plug-in stores its next check time.
      while (Database.Get("EmailScheduler_NextEmailDate") == "")
      {
        Thread.Sleep(100);
      }
      // The next checks after this one come 10 hours later.
      Database.Set("EmailScheduler_CheckEmail", "10");
      events.Raise(TvServerEventType.StartRecording);
      // 90 s pass with a recording running, and no standby call is expected during that time.
      Thread.Sleep(90000);
      Assert.Empty(standby.Calls);

      events.Raise(TvServerEventType.RecordingEnded);
      // Waits up to 60 s for both the forbid call and the allow call.
      for (int i = 0; i < 60 && standby.Calls.Count < 2; i++)
      {
        Thread.Sleep(1000);
      }
      plugin.Stop();
      // The first call sees the mail still there and the second sees it deleted, so standby stays
      // forbidden during the whole read.
      Assert.Equal(new[] { "False, 1 mail left", "True, 0 mail left" }, standby.Calls);
    }

    class StandbyLog : IEpgHandler
    {
      public List<string> Calls = new List<string>();

      public void SetStandbyAllowed(object handler, bool allowed, int timeout)
      {
        // Records the mail count at each call, so the order of calls can be checked against the
        // read.
        Calls.Add(allowed + ", " + Mails().Length + " mail left");
      }
    }

    static string NewMailbox(string password, params string[] settings)
    {
      // Deletes mail left by earlier tests. The match on "/new/" and "/cur/" assumes '/' as the
      // path separator.
      foreach (string mail in Directory.GetFiles(maildir, "*", SearchOption.AllDirectories).Where(f => f.Contains("/new/") || f.Contains("/cur/")))
      {
        File.Delete(mail);
      }
      return Database.NewFolder(settings.Concat(new[] { "EmailScheduler_Providers_0", "_Last Setting;127.0.0.1;" + Environment.GetEnvironmentVariable("POP3_PORT") + ";False;False;;0;False",
        "EmailScheduler_UserName", "test", "EmailScheduler_Password", password, "EmailScheduler_Debug", "true" }).ToArray());
    }

    static void Drop(string body)
    {
      // Writes the headers, a blank line and then the body. Files in new are mail the server has
      // not yet handed out.
      File.WriteAllText(Path.Combine(maildir, "new", Guid.NewGuid().ToString("N")), "From: a@localhost\r\nTo: test@localhost\r\nSubject: Record\r\n\r\n" + body + "\r\n");
    }

    static string[] Mails()
    {
      return Directory.GetFiles(Path.Combine(maildir, "new")).Concat(Directory.GetFiles(Path.Combine(maildir, "cur"))).Select(File.ReadAllText).ToArray();
    }

    static MailClass MailClass(TvEngine.EmailScheduler plugin)
    {
      // Reads the private field m_mc by reflection. If that field is renamed, GetField returns
      // null and this line throws.
      return (MailClass)typeof(TvEngine.EmailScheduler).GetField("m_mc", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(plugin);
    }
  }
}
