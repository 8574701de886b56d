/*
 * Checks what one starterthread pass leaves behind: the next check time stored in the database,
 * and the EmailTransactionBusy.txt marker removed from the EmailScheduler subfolder. Each test
 * seeds settings through Database, calls Program.RegisterServices before building the plugin, and
 * ends with Stop.
 */
using System;
using System.IO;
using Microsoft.Win32;
using TvService;
using Xunit;

namespace EmailScheduler.Tests
{
  public class StartTests
  {
    [Fact]
    public void StarterthreadStoresNextDateAndDeletesBusyFile()
    {
      // With an interval of 2, the stored next date must be two hours from now.
      string folder = Database.NewFolder("EmailScheduler_CheckEmail", "2");
      string busy = BusyFile(folder);
      Program.RegisterServices();
      TvEngine.EmailScheduler plugin = new TvEngine.EmailScheduler();

      AssertNextDate(plugin, 2);
      Assert.False(File.Exists(busy));
      plugin.Stop();
    }

    [Fact]
    public void IntervalIsClampedToOneMinuteAnd24Hours()
    {
      Database.NewFolder();
      Program.RegisterServices();
      TvEngine.EmailScheduler plugin = new TvEngine.EmailScheduler();

      // The last case leaves the next check a day away, so the polling threads started here stay idle.
      foreach (Tuple<string, double> interval in new[] { Tuple.Create("0", 1 / 60d), Tuple.Create("abc", 1 / 60d), Tuple.Create("2000", 24d) })
      {
        // Both the interval text 0 and the unparsable abc yield one minute (1/60 hour), while 2000
        // is capped at 24 hours.
        Database.Set("EmailScheduler_CheckEmail", interval.Item1);
        AssertNextDate(plugin, interval.Item2);
      }
      plugin.Stop();
    }

    [Fact]
    public void UnusableFolderFallsBackToRegistry()
    {
      string folder = Database.NewFolder();
      // The configured folder does not exist, so the busy file can only be removed if the folder
      // is taken from the TvService registry value instead.
      Database.Set("EmailScheduler_TV_USER_FOLDER", Path.Combine(folder, "missing"));
      string busy = BusyFile(folder);
      Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\TvService", "TV_USER_FOLDER", folder);
      Program.RegisterServices();
      TvEngine.EmailScheduler plugin = new TvEngine.EmailScheduler();
      try
      {
        plugin.starterthread();
        Assert.False(File.Exists(busy));
      }
      finally
      {
        Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\TvService");
        plugin.Stop();
      }
    }

    static string BusyFile(string folder)
    {
      Directory.CreateDirectory(Path.Combine(folder, "EmailScheduler"));
      string busy = Path.Combine(folder, "EmailScheduler", "EmailTransactionBusy.txt");
      File.WriteAllText(busy, "");
      return busy;
    }

    static void AssertNextDate(TvEngine.EmailScheduler plugin, double hours)
    {
      DateTime before = DateTime.Now;
      plugin.starterthread();
      DateTime after = DateTime.Now;
      // Either minute is accepted because the clock may cross a minute boundary during the call.
      // For example, with 2 hours, before 10:59:59 gives 12:59 while after 11:00:00 gives 13:00.
      Assert.Contains(Database.Get("EmailScheduler_NextEmailDate"),
        new[] { before.AddHours(hours).ToString("yyyy-MM-dd_HH:mm"), after.AddHours(hours).ToString("yyyy-MM-dd_HH:mm") });
    }
  }
}
