/*
 * Holds one named configuration setting with a changeable value, an optional note and a
 * persistence flag, and renders it as XML attribute text.
 */
using System;

namespace DorsaNia.mServer.Api
{
  [Serializable()]
  public class ConfigParam
  {
    private string _name;
    private string _val;
    private string _note;
    private bool _persistent;

    public string Name { get { return _name; } }
    public string Note { get { return _note; } }
    public string Val
    {
      set { _val = value; }
      get { return _val; }
    }
    public bool Persistent { get { return _persistent; } }

    public ConfigParam(string name, string val, string note, string persist)
    {
      _name = name;
      _val = val;
      _note = note;

      _persistent = false;
      // Any text that bool.Parse rejects, such as "yes", leaves the flag false.
      if (persist.Length > 0)
      {
        try { _persistent = bool.Parse(persist); }
        catch { }
      }

    }

    public override string ToString()
    {
      string s;
      object[] obj = new object[] {
        SrvUtil.GetValidXmlText(Name),
        SrvUtil.GetValidXmlText(Val),
        SrvUtil.GetValidXmlText(Note),
        "true"
      };

      // The note and persistent attributes are written only when present, so an empty note with
      // persistence gives name='a' value='b' persistent='true'.
      if (Note.Length == 0 && !Persistent)
        s = "name='{0}' value='{1}'";
      else if (!Persistent)
        s = "name='{0}' value='{1}' note='{2}'";
      else if (Note.Length == 0)
        s = "name='{0}' value='{1}' persistent='{3}'";
      else
        s = "name='{0}' value='{1}' note='{2}' persistent='{3}'";

      return string.Format(s, obj);
    }
  }
}
