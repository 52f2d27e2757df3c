/*
 * Stores option sections in an XML file and loads them back. Each instance opens the file either
 * for reading or for writing: ReadConfiguration needs the reader, WriteConfiguration needs the
 * writer, and Dispose closes whichever is open. The constructor taking IStandardSettings writes
 * the defaults when the file is missing or empty, then reopens it for reading. A Configuration is
 * a list of named sections, each with a Hashtable of attribute values, and GetOption and SetOption
 * read and change single values in it.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Xml;
using System.IO;

namespace Mobile.Shared
{
    /// <summary>
    /// Supplies the default configuration that is written when no usable settings file exists.
    /// </summary>
    interface IStandardSettings
    {
        Configuration GetStandardSettings();

    }

    class Settings:IDisposable
    {
        private XmlWriter _write;
        private XmlReader _read;

        /// <summary>
        /// If the file is missing, or overwrite is true, a writer replaces the file. Otherwise a
        /// reader is opened on the existing file.
        /// </summary>
        public Settings(string filename, bool overwrite)
        {
            InitalizeSettingsIO(filename, overwrite);
        }

        private void InitalizeSettingsIO(string filename, bool overwrite)
        {
            FileInfo info = new FileInfo(filename);
            if (info.Exists && ! overwrite)
            {
                XmlReaderSettings readSettings = new XmlReaderSettings();
                readSettings.IgnoreWhitespace = true;
                _read = XmlReader.Create(filename, readSettings);
            }
            else
            {
                _write = XmlWriter.Create(filename);
            }
           
        }

        public Settings(string filename, IStandardSettings StandardSettings)
        {
            FileInfo info = new FileInfo(filename);
            // An empty file is treated like a missing one.
            if (!info.Exists || info.Length == 0)
            {
                _write = XmlWriter.Create(filename);
                try
                {
                    // Without defaults an exception is thrown, but the writer is still flushed and
                    // closed first.
                    if (StandardSettings != null) WriteConfiguration(StandardSettings.GetStandardSettings());
                    else throw new Exception("No standard options available.");                        
                }
                finally
                {
                    _write.Flush();
                    _write.Close();
                    _write = null;
                }

            }
            // Reopens the file just written for reading, so this instance ends up holding only a
            // reader.
            this.InitalizeSettingsIO(filename, false);
        }

        /// <summary>
        /// writes the current configuration to xml
        /// </summary>
        /// <param name="conf"></param>
        public void WriteConfiguration(Configuration conf)
        {
            // The layout is an Option element holding an Index element with count="n", followed by
            // one element per section whose attributes are its values.
            _write.WriteStartElement("Option");
            // With no sections, Option is written empty. Reading it back then finds no Index and
            // returns an empty Configuration.
            if (conf.Count > 0)
            {
                _write.WriteStartElement("Index");
                _write.WriteAttributeString("count", conf.Count.ToString());
                _write.WriteEndElement();

                for (int i = 0; i < conf.Count; i++)
                {
                    ConfigurationSet set = conf[i];
                    this.WriteSection(set.SectionName, set.Values);
                }
            }
            _write.WriteEndElement();
        }

        /// <summary>
        /// reads the xml setings from file
        /// </summary>
        public Configuration ReadConfiguration()
        {
            int count;
            Hashtable ht;
            string sectionName;
            Configuration conf = new Configuration();
            // A file with no Index yields an empty Configuration, while a count of 0 yields null.
            if (_read.ReadToFollowing("Index"))
            {
                count = int.Parse(_read.GetAttribute("count"));
                if (count == 0) return null;
                for (int i = 0; i< count;i++)
                {
                    // Each Read moves to the next node, which is expected to be the next section
                    // element. The reader skips whitespace between sections, such as indentation
                    // added by hand; any other node between them still breaks this.
                    _read.Read();
                    sectionName = _read.Name;
                    ht = this.ReadSection(_read.Name);
                    conf.Add(sectionName, ht);
                }                               
            }
            return conf;
        }

        private Hashtable ReadSection(string SectionName)
        {
            Hashtable subClauses = new Hashtable();

            // Copies every attribute of the current element as name to value. MoveToAttribute
            // leaves the reader on an attribute, and the next Read continues after the element.
            for (int i = 0; i <= _read.AttributeCount - 1; i++)
            {
                _read.MoveToAttribute(i);
                subClauses.Add(_read.Name, _read.GetAttribute(i));
            }

            return subClauses;
        }

        private void WriteSection(string SectionName, Hashtable Options)
        {
            // A section whose table is null writes no element.
            if (Options != null)
            {
                _write.WriteStartElement(SectionName);

                foreach (object key in Options.Keys)
                {
                    // Keys and values are written with ToString, so they read back as strings.
                    _write.WriteAttributeString(key.ToString(), Options[key].ToString());
                }

                _write.WriteEndElement();
            }
        }


        #region IDisposable Members

        public void Dispose()
        {
            if (_write != null) { _write.Close(); _write = null; }
            if (_read != null) { _read.Close(); _read = null; }
        }

        #endregion

        /// <summary>
        /// gets a specific value
        /// </summary>
        /// <param name="AConfig">the configuration to search</param>
        /// <param name="ConfigSetName">the name identifying a subset</param>
        /// <param name="AttributeName">the name of the parameter</param>
        /// <param name="StandardValue">if the parameter is not present or the section or the service is not available</param>
        public static string GetOption(Configuration AConfig, string ConfigSetName, string AttributeName, string StandardValue)
        {
            // Returns StandardValue when either the section or the attribute is missing. Section
            // names match ignoring case, while attribute names match as the Hashtable compares
            // them, which is case-sensitive by default.
            string returnVal;

            ConfigurationSet curSet = AConfig[ConfigSetName];
            if (curSet != null)
            {
                if (curSet.Values[AttributeName] != null) returnVal = curSet.Values[AttributeName].ToString();
                else returnVal = StandardValue;
            }
            else returnVal = StandardValue;
            return returnVal;
        }

        public static void SetOption(ref Configuration AConfig, string ConfigSetName, string AttributeName, string Value)
        {
            ConfigurationSet curSet = AConfig[ConfigSetName];
            // A missing section is added with an empty table. Add returns the section by looking
            // it up by name.
            if (curSet == null) curSet = AConfig.Add(ConfigSetName, new Hashtable());
            if (curSet != null) curSet.Values[AttributeName] = Value;
        }
       
    }

    public class ConfigurationSet
    {
        private string _SectionName;
        private Hashtable _Values;

        public ConfigurationSet(string SectionName, Hashtable values)
        {
            this._SectionName = SectionName;
            this._Values = values;
        }

        public string SectionName
        {
            get { return _SectionName; }
            set { _SectionName = value; }
        }
        public Hashtable Values
        {
            get { return _Values; }
            set { _Values = value; }
        }
    }

    /// <summary>
    /// Sections keep insertion order and duplicate names are not rejected. Lookup by name returns
    /// the first match, ignoring case.
    /// </summary>
    public class Configuration:System.Collections.CollectionBase
    {
        public ConfigurationSet this[int index]
        {
            get { return (ConfigurationSet)List[index]; }
        }
        public ConfigurationSet this[string SectionName]
        {
            get { return this.GetByName(SectionName); }
        }


        public ConfigurationSet Add(string SectionName, Hashtable values)
        {
            List.Add(new ConfigurationSet(SectionName, values));
            // If the name already exists, the new section is appended, but the earlier one is
            // returned.
            return this[SectionName];
        }

        private ConfigurationSet GetByName(string name)
        {
            foreach (ConfigurationSet s in List)
            {
                // ToLower uses the current culture.
                if (s.SectionName.ToLower().Equals(name.ToLower())) return s;
            }
            return null;
        }
      
    }

    
}
