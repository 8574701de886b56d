/*
 * Edits the plug-in's settings in the TV database through a two-column table of labelled fields.
 * OnSectionActivated reads each stored setting into its field, splitting the provider string on
 * ';' and falling back to the default when it does not have eight parts. OnSectionDeActivated
 * writes the fields back through Store, putting the provider array back together with ';'. That
 * array is shared by the two methods, so OnSectionDeActivated relies on an earlier
 * OnSectionActivated to have filled it. The next check time is shown but never written back.
 */
using System;
using System.Windows.Forms;

using TvDatabase;

namespace SetupTv.Sections
{
  /// <summary>
  /// The plug-in's section of the setup program: edits the mailbox, the checking interval, the TV user
  /// folder and debug logging, and shows the next check time.
  /// </summary>
  public class EmailSchedulerSetup : SectionSettings
  {
    #region Private fields
    /// <summary>
    /// Eight ';'-separated parts: index 1 is the server, 2 the port, 3 SSL on connect and 4
    /// STARTTLS, as MailClass reads them. The other parts are kept as they are.
    /// </summary>
    const string DefaultProvider = "_Last Setting;;0;False;False;;0;False";
    TextBox server = new TextBox();
    TextBox port = new TextBox();
    CheckBox ssl = new CheckBox();
    CheckBox starttls = new CheckBox();
    TextBox user = new TextBox();
    TextBox password = new TextBox();
    TextBox hours = new TextBox();
    TextBox folder = new TextBox();
    CheckBox debug = new CheckBox();
    TextBox nextdate = new TextBox();
    TableLayoutPanel table = new TableLayoutPanel();
    /// <summary>
    /// Holds the parts from the last load so that OnSectionDeActivated can write back the parts
    /// that have no field. It is null until OnSectionActivated runs.
    /// </summary>
    string[] provider;
    #endregion

    #region Constructor
    /// <summary>
    /// Lays out a label and a field for each setting; each field is named after its label.
    /// </summary>
    public EmailSchedulerSetup()
    {
      password.UseSystemPasswordChar = true;
      nextdate.ReadOnly = true;
      // With two columns, each AddField call fills one row, because it adds a label and then a
      // field.
      table.ColumnCount = 2;
      table.Dock = DockStyle.Fill;
      AddField("POP3 server", server);
      AddField("Port", port);
      AddField("SSL on connect", ssl);
      AddField("STARTTLS", starttls);
      AddField("User name", user);
      AddField("Password", password);
      AddField("Hours between checks", hours);
      AddField("TV user folder", folder);
      AddField("Debug", debug);
      AddField("Next check", nextdate);
      Controls.Add(table);
    }

    private void AddField(string label, Control field)
    {
      // The control's name is its label text, so the port box is named "Port".
      field.Name = label;
      field.Width = 250;
      table.Controls.Add(new Label { Text = label, AutoSize = true });
      table.Controls.Add(field);
    }
    #endregion

    #region SectionSettings
    /// <summary>
    /// Loads the stored settings into the fields.
    /// </summary>
    public override void OnSectionActivated()
    {
      TvBusinessLayer layer = new TvBusinessLayer();
      provider = layer.GetSetting("EmailScheduler_Providers_0", DefaultProvider).Value.Split(';');
      // A stored value with another part count is replaced by the default. For example, an empty
      // value splits into one part. This keeps indexes 1 to 4 valid and the saved string at eight
      // parts.
      if (provider.Length != 8)
      {
        provider = DefaultProvider.Split(';');
      }
      server.Text = provider[1];
      port.Text = provider[2];
      // Convert.ToBoolean accepts only "true" or "false", in any case, and throws on any other
      // text.
      ssl.Checked = Convert.ToBoolean(provider[3]);
      starttls.Checked = Convert.ToBoolean(provider[4]);
      user.Text = layer.GetSetting("EmailScheduler_UserName").Value;
      password.Text = layer.GetSetting("EmailScheduler_Password").Value;
      // Falls back to 1 hour when nothing is stored.
      hours.Text = layer.GetSetting("EmailScheduler_CheckEmail", "1").Value;
      folder.Text = layer.GetSetting("EmailScheduler_TV_USER_FOLDER").Value;
      debug.Checked = Convert.ToBoolean(layer.GetSetting("EmailScheduler_Debug", "false").Value);
      nextdate.Text = layer.GetSetting("EmailScheduler_NextEmailDate").Value;
      base.OnSectionActivated();
    }

    /// <summary>
    /// Stores the fields; the provider's other fields stay as stored.
    /// </summary>
    public override void OnSectionDeActivated()
    {
      provider[1] = server.Text;
      provider[2] = port.Text;
      provider[3] = ssl.Checked.ToString();
      provider[4] = starttls.Checked.ToString();
      // Parts 0 and 5 to 7 are saved as they were loaded.
      Store("EmailScheduler_Providers_0", string.Join(";", provider));
      Store("EmailScheduler_UserName", user.Text);
      Store("EmailScheduler_Password", password.Text);
      Store("EmailScheduler_CheckEmail", hours.Text);
      Store("EmailScheduler_TV_USER_FOLDER", folder.Text);
      // Saved in lower case, the same form as the "false" default used when loading.
      Store("EmailScheduler_Debug", debug.Checked.ToString().ToLower());
      base.OnSectionDeActivated();
    }

    private void Store(string tag, string value)
    {
      // GetSetting returns the stored row or a new one with an empty value. Persist then replaces
      // the row with the same Tag or adds it, so each tag keeps one row.
      Setting setting = new TvBusinessLayer().GetSetting(tag);
      setting.Value = value;
      setting.Persist();
    }
    #endregion
  }
}
