// Stand-in for the TV server's database (TvDatabase on Gentle.Framework): settings, recordings and
// schedules in one XML file named by the environment variable TVDATABASE (default TvDatabase.xml in the
// working folder), read at each call and written at each Persist. Not the real database.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Gentle.Framework
{
  /// <summary>
  /// A row of the database file: an element named after its class, its columns as attributes.
  /// </summary>
  public abstract class Persistent
  {
    static readonly object filelock = new object();
    protected readonly XElement Row;

    protected Persistent(XElement row)
    {
      Row = row;
    }

    /// <summary>
    /// The attribute that tells the rows of a table apart.
    /// </summary>
    protected virtual string Key
    {
      get
      {
        return "Id";
      }
    }

    public static IEnumerable<XElement> Rows(string table)
    {
      return Load().Elements(table);
    }

    static string DatabaseFile
    {
      get
      {
        return Environment.GetEnvironmentVariable("TVDATABASE") ?? "TvDatabase.xml";
      }
    }

    static XElement Load()
    {
      lock (filelock)
      {
        return File.Exists(DatabaseFile) ? XElement.Load(DatabaseFile) : new XElement("TvDatabase");
      }
    }

    /// <summary>
    /// Stores the row in place of the one with the same key; a new row gets the next Id.
    /// </summary>
    public void Persist()
    {
      lock (filelock)
      {
        XElement database = Load();
        if (Row.Attribute(Key) == null)
        {
          Row.SetAttributeValue(Key, database.Elements(Row.Name).Count() + 1);
        }
        XElement stored = database.Elements(Row.Name).FirstOrDefault(e => (string)e.Attribute(Key) == (string)Row.Attribute(Key));
        if (stored != null)
        {
          stored.ReplaceWith(new XElement(Row));
        }
        else
        {
          database.Add(new XElement(Row));
        }
        database.Save(DatabaseFile);
      }
    }
  }
}

namespace TvDatabase
{
  using Gentle.Framework;

  public class TvBusinessLayer
  {
    public Setting GetSetting(string tag)
    {
      return GetSetting(tag, "");
    }

    /// <summary>
    /// The stored setting, or a new one with the default value that is stored at its Persist.
    /// </summary>
    public Setting GetSetting(string tag, string defaultValue)
    {
      XElement row = Persistent.Rows("Setting").FirstOrDefault(e => (string)e.Attribute("Tag") == tag);
      return new Setting(row ?? new XElement("Setting", new XAttribute("Tag", tag), new XAttribute("Value", defaultValue)));
    }
  }

  public class Setting : Persistent
  {
    internal Setting(XElement row) : base(row)
    {
    }

    protected override string Key
    {
      get
      {
        return "Tag";
      }
    }

    public string Value
    {
      get
      {
        return (string)Row.Attribute("Value");
      }
      set
      {
        Row.SetAttributeValue("Value", value);
      }
    }
  }

  /// <summary>
  /// A recording: StartTime and EndTime as in 2026-12-13T20:00:00, IdChannel, FileName of its .ts file.
  /// </summary>
  public class Recording : Persistent
  {
    Recording(XElement row) : base(row)
    {
    }

    public static IList<Recording> ListAll()
    {
      return Rows("Recording").Select(e => new Recording(e)).ToList();
    }

    public DateTime StartTime
    {
      get
      {
        return (DateTime)Row.Attribute("StartTime");
      }
    }

    public DateTime EndTime
    {
      get
      {
        return (DateTime)Row.Attribute("EndTime");
      }
    }

    public int IdChannel
    {
      get
      {
        return (int)Row.Attribute("IdChannel");
      }
    }

    public string FileName
    {
      get
      {
        return (string)Row.Attribute("FileName");
      }
      set
      {
        Row.SetAttributeValue("FileName", value);
      }
    }
  }

  /// <summary>
  /// A recording to be made: channel, programme name, start and end.
  /// </summary>
  public class Schedule : Persistent
  {
    public Schedule(int idChannel, string programName, DateTime startTime, DateTime endTime)
      : base(new XElement("Schedule", new XAttribute("IdChannel", idChannel), new XAttribute("ProgramName", programName),
          new XAttribute("StartTime", startTime), new XAttribute("EndTime", endTime)))
    {
    }
  }
}
