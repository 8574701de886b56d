/*
 * Round-trips the setup section's settings through the database. Values seeded with
 * Database.NewFolder must appear in the named controls after OnSectionActivated, and edits to
 * those controls must be written back by OnSectionDeActivated. Controls are looked up by Name, so
 * renaming one breaks this test.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace EmailScheduler.Tests
{
  public class SetupTests
  {
    [Fact]
    public void SectionStoresEditedSettings()
    {
      Database.NewFolder("EmailScheduler_Providers_0", "Mine;pop.example.org;110;False;False;x;5;True", "EmailScheduler_UserName", "old",
        "EmailScheduler_NextEmailDate", "2026-12-13_20:00");
      SetupTv.SectionSettings section = new TvEngine.EmailScheduler().Setup;

      section.OnSectionActivated();
      Assert.Equal("pop.example.org", Field(section, "POP3 server").Text);
      Assert.Equal("old", Field(section, "User name").Text);
      Assert.Equal("2026-12-13_20:00", Field(section, "Next check").Text);
      Field(section, "POP3 server").Text = "mail.example.org";
      Field(section, "Port").Text = "995";
      ((CheckBox)Field(section, "SSL on connect")).Checked = true;
      Field(section, "User name").Text = "new";
      Field(section, "Password").Text = "pw";
      Field(section, "Hours between checks").Text = "3";
      Field(section, "TV user folder").Text = "/srv/tv";
      ((CheckBox)Field(section, "Debug")).Checked = true;
      section.OnSectionDeActivated();

      // Only the server, port and SSL-on-connect fields of the semicolon-separated provider entry
      // change, and every other field must survive untouched.
      Assert.Equal("Mine;mail.example.org;995;True;False;x;5;True", Database.Get("EmailScheduler_Providers_0"));
      Assert.Equal(new[] { "new", "pw", "3", "/srv/tv", "true" }, new[] { "EmailScheduler_UserName", "EmailScheduler_Password",
        "EmailScheduler_CheckEmail", "EmailScheduler_TV_USER_FOLDER", "EmailScheduler_Debug" }.Select(Database.Get));
    }

    static Control Field(Control section, string name)
    {
      // Searches nested child controls too; indexing [0] throws when no control has that name.
      return section.Controls.Find(name, true)[0];
    }
  }
}
