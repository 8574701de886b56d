/*
 * Checks the plug-in's handling of RecordingEnded. Each recording has a .ts file, an .xml file and
 * a database row, and a jobs file lists ended jobs and one job still to come. After each event is
 * raised, the test checks which files were renamed, that the database names the new file, that an
 * occupied name and the job still to come are left alone, and that no events reach the plug-in
 * after Stop.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using TvEngine.Events;
using TvService;
using Xunit;

namespace EmailScheduler.Tests
{
  public class RenameTests
  {
    [Fact]
    public void RecordingEndedRenamesMatchingRecordings()
    {
      string folder = Database.NewFolder();
      string jobs = Path.Combine(folder, "EmailScheduler", "FileRenameXML.xml");
      // Created here because no mail check runs that would create the EmailScheduler folder.
      Directory.CreateDirectory(Path.GetDirectoryName(jobs));
      // The Id equals the channel, so rec1 is row 3 on channel 3 and rec2 is row 4 on channel 4.
      AddRecording(folder, "rec1", 3);
      AddRecording(folder, "rec2", 4);
      // Taken.ts already exists, so the job named Taken leaves rec2.ts in place and Taken.ts keeps
      // "other".
      File.WriteAllText(Path.Combine(folder, "Taken.ts"), "other");
      TvServerEvents events = Program.RegisterServices();
      TvEngine.EmailScheduler plugin = new TvEngine.EmailScheduler();
      // The RecordingEnded events below expect the plug-in to be subscribed once this call
      // returns.
      plugin.starterthread();

      // Ended jobs matching recordings 1 and 2 (to the minute), and a job to come.
      WriteJobs(jobs, Job("News", 3, "2026-01-10_21:00"), Job("Taken", 4, "2026-01-10_21:00"), Job("Later", 3, "2099-01-10_21:00"));
      events.Raise(TvServerEventType.RecordingEnded);

      Assert.False(File.Exists(Path.Combine(folder, "rec1.ts")));
      Assert.Equal("rec1", File.ReadAllText(Path.Combine(folder, "News.ts")));
      // The database names the renamed file.
      Assert.Equal("rec1", File.ReadAllText((string)Database.Load().Elements("Recording").First(r => (int)r.Attribute("Id") == 3).Attribute("FileName")));
      // The .xml file beside the recording is renamed too, and its title value becomes the job's
      // name.
      Assert.Equal("News", XElement.Load(Path.Combine(folder, "News.xml")).Element("tag").Element("SimpleTag").Element("value").Value);
      Assert.Equal("other", File.ReadAllText(Path.Combine(folder, "Taken.ts")));
      Assert.True(File.Exists(Path.Combine(folder, "rec2.ts")));
      // Only the job ending in 2099 is left.
      Assert.Equal(new[] { "Later" }, Names(jobs));

      WriteJobs(jobs, Job("Gone", 9, "2026-01-10_21:00"));
      events.Raise(TvServerEventType.RecordingEnded);
      // The channel 9 job matches no recording and is dropped; once no job is left, the file is
      // deleted.
      Assert.False(File.Exists(jobs));

      // After Stop the plug-in no longer hears the server's events.
      plugin.Stop();
      WriteJobs(jobs, Job("Gone", 9, "2026-01-10_21:00"));
      events.Raise(TvServerEventType.RecordingEnded);
      Assert.True(File.Exists(jobs));
    }

    static void AddRecording(string folder, string name, int channel)
    {
      File.WriteAllText(Path.Combine(folder, name + ".ts"), name);
      File.WriteAllText(Path.Combine(folder, name + ".xml"), "<tags><tag><SimpleTag><name>TITLE</name><value>" + name + "</value></SimpleTag></tag></tags>");
      // Start 20:14:37 and end 21:00:12 match the jobs' 20:14 and 21:00 only to the minute.
      Database.Add(new XElement("Recording", new XAttribute("Id", channel), new XAttribute("StartTime", "2026-01-10T20:14:37"), new XAttribute("EndTime", "2026-01-10T21:00:12"),
        new XAttribute("IdChannel", channel), new XAttribute("FileName", Path.Combine(folder, name + ".ts"))));
    }

    static XElement Job(string name, int channel, string end)
    {
      // The start is fixed at 2026-01-10_20:14, in the same format that MailClass writes.
      return new XElement("Job", new XAttribute("ScheduleName", name), new XAttribute("Start", "2026-01-10_20:14"), new XAttribute("End", end), new XAttribute("idChannel", channel));
    }

    static void WriteJobs(string file, params XElement[] jobs)
    {
      new XElement("AllJobs", jobs).Save(file);
    }

    static string[] Names(string file)
    {
      return XElement.Load(file).Elements("Job").Select(j => (string)j.Attribute("ScheduleName")).ToArray();
    }
  }
}
