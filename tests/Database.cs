/*
 * Gives each test a new folder under the temp path and points TVDATABASE at a database file inside
 * it, so every test starts from an empty database. Helpers then write settings and rows to that
 * file and read them back.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using TvDatabase;

// The tests share the database file, the services and the plug-in's next check time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace EmailScheduler.Tests
{
  /// <summary>
  /// Each test's own folder, which is its TV user folder and holds its database file.
  /// </summary>
  static class Database
  {
    public static string NewFolder(params string[] settings)
    {
      string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(folder);
      // This variable is process-wide, so every later database access in the process, including
      // the plug-in's, uses this file until the next NewFolder.
      Environment.SetEnvironmentVariable("TVDATABASE", Path.Combine(folder, "TvDatabase.xml"));
      // Stored before the extra pairs, so a pair with the same tag replaces it.
      Set("EmailScheduler_TV_USER_FOLDER", folder);
      // Settings come as tag/value pairs, e.g. ("A","1","B","2") stores A=1 and then B=2. An odd
      // count throws on the last tag.
      for (int i = 0; i < settings.Length; i += 2)
      {
        Set(settings[i], settings[i + 1]);
      }
      return folder;
    }

    public static void Set(string tag, string value)
    {
      Setting setting = new TvBusinessLayer().GetSetting(tag);
      setting.Value = value;
      setting.Persist();
    }

    public static string Get(string tag)
    {
      return new TvBusinessLayer().GetSetting(tag).Value;
    }

    public static XElement Load()
    {
      return XElement.Load(Environment.GetEnvironmentVariable("TVDATABASE"));
    }

    /// <summary>
    /// Adds the row exactly as given; unlike Persist, it assigns no Id.
    /// </summary>
    public static void Add(XElement row)
    {
      XElement database = Load();
      database.Add(row);
      database.Save(Environment.GetEnvironmentVariable("TVDATABASE"));
    }

    public static string[] Schedules()
    {
      // Each schedule becomes one line such as "News 5 2026-12-20T20:00:00 2026-12-20T21:00:00".
      return Load().Elements("Schedule").Select(s => (string)s.Attribute("ProgramName") + " " + s.Attribute("IdChannel").Value
        + " " + s.Attribute("StartTime").Value + " " + s.Attribute("EndTime").Value).ToArray();
    }
  }
}
