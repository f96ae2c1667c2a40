/*
 * Keeps settings in an XML document whose root holds one element per group, and each group one
 * element per value name, with the value as its text, or for string lists as child item elements.
 * Load must run before any accessor, since every getter and setter goes through DocumentElement,
 * which stays null until Load supplies a root. Getters return the caller's default when the group,
 * the value or its conversion is missing or fails. Setters store nothing for a value equal to its
 * default and drop a group once it is empty. Changes stay in memory until Save writes them to the
 * file.
 */
using System.IO;
using System.Xml;
using System.Collections.Specialized;

namespace pelrerex.chat.core.config {
  public class ConfigFile {
    /// <summary>
    /// Creates the directory at once so Save can write there; full_filename therefore needs a
    /// directory part.
    /// </summary>
    public ConfigFile( string full_filename ) {
      Directory.CreateDirectory( Path.GetDirectoryName( full_filename ) );
      m_full_filename = full_filename;
    }

    public ConfigFile( string path, string filename ) {
      Directory.CreateDirectory( path );
      // Adds .cfg only when the name has no extension: "user" becomes "user.cfg", while "user.xml"
      // is kept as given.
      if( Path.GetExtension( filename ).Length == 0 ) filename = Path.ChangeExtension( filename, "cfg" );
      m_full_filename = Path.Combine( path, filename );
    }

    public virtual void Save() {
      m_xml.Save( m_full_filename );
    }

    /// <summary>
    /// The root's children are the groups, so this counts groups.
    /// </summary>
    public int GroupCount { get { return m_xml.DocumentElement.ChildNodes.Count; } }
    public void RemoveGroup( string group_name ) {
      // The XmlNode indexer returns the first child element with that name, or null, which makes a
      // missing group a no-op.
      XmlNode group = m_xml.DocumentElement[group_name];
      if( group == null ) return;
      m_xml.DocumentElement.RemoveChild( group );
    }

    /// <summary>
    /// Returns 0 for a missing group; otherwise it counts every child node, including non-element
    /// nodes such as comments.
    /// </summary>
    public int GetValueCount( string group_name ) {
      XmlNode group = m_xml.DocumentElement[group_name];
      if( group == null ) return 0;
      return group.ChildNodes.Count;
    }

    public void RemoveValue( string group_name, string value_name ) {
      XmlNode group = m_xml.DocumentElement[group_name];
      if( group == null ) return;
      XmlNode value = group[value_name];
      if( value == null ) return;
      group.RemoveChild( value );
    }

    public string GetValue( string group_name, string value_name, string default_value ) {
      XmlNode group = m_xml.DocumentElement[group_name];
      if( group == null ) return default_value;
      XmlNode value = group[value_name];
      if( value == null ) return default_value;
      // InnerText joins all text below the value element; the catch keeps any failure from
      // reaching the caller.
      try {
        return value.InnerText;
      } catch {
        return default_value;
      }
    }

    public int GetValue( string group_name, string value_name, int default_value ) {
      XmlNode group = m_xml.DocumentElement[group_name];
      if( group == null ) return default_value;
      XmlNode value = group[value_name];
      if( value == null ) return default_value;
      try {
        // Uses the current culture; text such as "abc" or "99999999999" throws, so the default is
        // returned.
        return System.Convert.ToInt32( value.InnerText );
      } catch {
        return default_value;
      }
    }

    public float GetValue( string group_name, string value_name, float default_value ) {
      XmlNode group = m_xml.DocumentElement[group_name];
      if( group == null ) return default_value;
      XmlNode value = group[value_name];
      if( value == null ) return default_value;
      try {
        // Parsed with the current culture, the same culture the float SetValue uses when writing.
        return System.Convert.ToSingle( value.InnerText );
      } catch {
        return default_value;
      }
    }

    public double GetValue( string group_name, string value_name, double default_value ) {
      XmlNode group = m_xml.DocumentElement[group_name];
      if( group == null ) return default_value;
      XmlNode value = group[value_name];
      if( value == null ) return default_value;
      try {
        return System.Convert.ToDouble( value.InnerText );
      } catch {
        return default_value;
      }
    }

    public bool GetValue( string group_name, string value_name, bool default_value ) {
      XmlNode group = m_xml.DocumentElement[group_name];
      if( group == null ) return default_value;
      XmlNode value = group[value_name];
      if( value == null ) return default_value;
      try {
        // Convert.ToBoolean accepts "True" or "False" in any case, which is what the bool SetValue
        // writes; text such as "1" throws, so the default is returned.
        return System.Convert.ToBoolean( value.InnerText );
      } catch {
        return default_value;
      }
    }

    /// <summary>
    /// Builds a new collection from the text of each child of the value element, in document order;
    /// a value element with no children gives an empty collection, not the default.
    /// </summary>
    public StringCollection GetValue( string group_name, string value_name, StringCollection default_value ) {
      XmlNode group = m_xml.DocumentElement[group_name];
      if( group == null ) return default_value;
      XmlNode value = group[value_name];
      if( value == null ) return default_value;
      try {
        StringCollection c = new StringCollection();
        foreach( XmlNode item in value.ChildNodes ) {
          c.Add( item.InnerText );
        }
        return c;
      }
      catch {
        return default_value;
      }
    }

    /// <summary>
    /// Writes new_value only when it differs from default_value, so the file holds just the
    /// settings that differ from their defaults: ("ui","theme","light","dark") stores
    /// &lt;ui&gt;&lt;theme&gt;dark&lt;/theme&gt;&lt;/ui&gt;, and a later
    /// ("ui","theme","light","light") removes theme and then ui.
    /// </summary>
    public void SetValue( string group_name, string value_name, string default_value, string new_value ) {
      XmlNode group = m_xml.DocumentElement[group_name];
      if( group == null ) {
        // The group is created before the default check, and removed again below when it is left
        // empty.
        group = m_xml.CreateElement( group_name );
        m_xml.DocumentElement.AppendChild( group );
      }
      XmlNode value = group[value_name];
      if( default_value == new_value ) {  // Not save to file if value==default_value
        if( value != null ) {
          group.RemoveChild( value );
        }
        // A group is removed once it holds no value, so no empty group is left behind.
        if( group.ChildNodes.Count == 0 ) m_xml.DocumentElement.RemoveChild( group );
        return;
      }
      if( value == null ) {
        value = m_xml.CreateElement( value_name );
        group.AppendChild( value );
      }
      // Setting InnerText replaces whatever the element held before, including item children from
      // a list value.
      value.InnerText = new_value;
    }

    public void SetValue( string group_name, string value_name, int default_value, int new_value ) {
      XmlNode group = m_xml.DocumentElement[group_name];
      if( group == null ) {
        group = m_xml.CreateElement( group_name );
        m_xml.DocumentElement.AppendChild( group );
      }
      XmlNode value = group[value_name];
      // An int equal to its default is removed rather than written.
      if( default_value == new_value ) {  // Not save to file if value==default_value
        if( value != null ) {
          group.RemoveChild( value );
        }
        if( group.ChildNodes.Count == 0 ) m_xml.DocumentElement.RemoveChild( group );
        return;
      }
      if( value == null ) {
        value = m_xml.CreateElement( value_name );
        group.AppendChild( value );
      }
      value.InnerText = System.Convert.ToString( new_value );
    }

    public void SetValue( string group_name, string value_name, float default_value, float new_value ) {
      XmlNode group = m_xml.DocumentElement[group_name];
      if( group == null ) {
        group = m_xml.CreateElement( group_name );
        m_xml.DocumentElement.AppendChild( group );
      }
      XmlNode value = group[value_name];
      // Exact comparison, so a float that differs from the default even in its last bit is
      // written.
      if( default_value == new_value ) { // Not save to file if value==default_value
        if( value != null ) {
          group.RemoveChild( value );
        }
        if( group.ChildNodes.Count == 0 ) m_xml.DocumentElement.RemoveChild( group );
        return;
      }
      if( value == null ) {
        value = m_xml.CreateElement( value_name );
        group.AppendChild( value );
      }
      value.InnerText = System.Convert.ToString( new_value );
    }

    public void SetValue( string group_name, string value_name, double default_value, double new_value ) {
      XmlNode group = m_xml.DocumentElement[group_name];
      if( group == null ) {
        group = m_xml.CreateElement( group_name );
        m_xml.DocumentElement.AppendChild( group );
      }
      XmlNode value = group[value_name];
      if( default_value == new_value ) { // Not save to file if value==default_value
        if( value != null ) {
          group.RemoveChild( value );
        }
        if( group.ChildNodes.Count == 0 ) m_xml.DocumentElement.RemoveChild( group );
        return;
      }
      if( value == null ) {
        value = m_xml.CreateElement( value_name );
        group.AppendChild( value );
      }
      value.InnerText = System.Convert.ToString( new_value );
    }

    public void SetValue( string group_name, string value_name, bool default_value, bool new_value ) {
      XmlNode group = m_xml.DocumentElement[group_name];
      if( group == null ) {
        group = m_xml.CreateElement( group_name );
        m_xml.DocumentElement.AppendChild( group );
      }
      XmlNode value = group[value_name];
      if( default_value == new_value ) { // Not save to file if value==default_value
        if( value != null ) {
          group.RemoveChild( value );
        }
        if( group.ChildNodes.Count == 0 ) m_xml.DocumentElement.RemoveChild( group );
        return;
      }
      if( value == null ) {
        value = m_xml.CreateElement( value_name );
        group.AppendChild( value );
      }
      value.InnerText = System.Convert.ToString( new_value );
    }

    /// <summary>
    /// No default is passed: an empty collection takes the place of the default and removes the
    /// value.
    /// </summary>
    public void SetValue( string group_name, string value_name, StringCollection new_value ) {
      XmlNode group = m_xml.DocumentElement[group_name];
      if( group == null ) {
        group = m_xml.CreateElement( group_name );
        m_xml.DocumentElement.AppendChild( group );
      }
      XmlNode value = group[value_name];
      // new_value must not be null, since its Count is read.
      if( new_value.Count == 0 ) {
        if( value != null ) {
          group.RemoveChild( value );
        }
        if( group.ChildNodes.Count == 0 ) m_xml.DocumentElement.RemoveChild( group );
        return;
      }
      if( value == null ) {
        value = m_xml.CreateElement( value_name );
        group.AppendChild( value );
      }
      // Clears the old items so the list is rewritten rather than appended to; each string then
      // becomes one item element, in collection order.
      value.RemoveAll();

      foreach( string s in new_value ) {
        XmlNode item = m_xml.CreateElement( "item" );
        value.AppendChild( item );
        item.InnerText = s;
      }
    }

    public virtual void Load() {
      try {
        m_xml.Load( m_full_filename );
      } catch( System.Exception ) {
        // Ignore file not found and everything
      } finally {
        // Runs whether or not loading succeeded, so the accessors always find a root; a loaded
        // file keeps its own root name.
        if( m_xml.DocumentElement == null ) m_xml.AppendChild( m_xml.CreateElement( "config" ) );
      }
    }

    /// <summary>
    /// Hidden so a file name is always supplied.
    /// </summary>
    private ConfigFile() {}

    private string m_full_filename = string.Empty;
    /// <summary>
    /// A null XmlResolver keeps Load from resolving external resources such as a DTD.
    /// </summary>
    private XmlDocument m_xml = new XmlDocument { XmlResolver = null };
  }
}
