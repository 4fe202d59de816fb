/*
 * Reads string values from a named key/value section of the application configuration through
 * ConfigurationManager. Instance members use the section name set by the constructor or
 * SetSectionName, while static members take the name on each call; both re-read the section on
 * every lookup. Failures become empty results rather than exceptions. The readonly fields hold the
 * key names for serial port settings and data stream names.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;

namespace MileVia.MultiPortDevice
{
    /// <summary>
    /// Class to wrap a section of the config file which has key/value pairs.
    /// </summary>
    public class ConfigSection
    {
        private string m_section = "";

        /// <summary>
        /// Key names expected in a port section, for use with the indexer or GetValue.
        /// </summary>
        public readonly String PORTNAME = "COMPort";
        public readonly String BAUDRATE = "BaudRate";
        public readonly String PARITY = "Parity";
        public readonly String DATABITS = "DataBits";
        public readonly String STOPBITS = "StopBits";
        public readonly String HANDSHAKE = "Handshake";
        public readonly String DATASTREAM = "DataStreamNames";

        public ConfigSection()
        {
            m_section = "";
        }

        public ConfigSection(string section)
        {
            SetSectionName(section);
        }

        public void SetSectionName(string section)
        {
            m_section = section;
        }

        /// <summary>
        /// The section must load as a NameValueCollection; a missing section (GetSection returns
        /// null) or one of another type throws inside the try and yields "". A key that is absent
        /// from an existing section comes back as null from the NameValueCollection indexer, not
        /// "".
        /// </summary>
        public string GetValue(string key)
        {
            //Use the GetSection method to get the section that you want to read.

            try
            {
                NameValueCollection section = (NameValueCollection)ConfigurationManager.GetSection(m_section);
                return section[key];
            }
            catch
            {
                return "";
            }
        }

        public string this[string key]
        {
            get
            {
                return GetValue(key);
            }
        }

        /// <summary>
        /// Uses the same fallback: an empty array when the section cannot be read as a
        /// NameValueCollection.
        /// </summary>
        public string[] AllKeys
        {
            get
            {
                try
                {
                    NameValueCollection section = (NameValueCollection)ConfigurationManager.GetSection(m_section);
                    return section.AllKeys;
                }
                catch
                {
                    return new string[0];
                }
            }
        }

        /// <summary>
        /// Static form of GetValue for a section named on each call, with the same "" on failure
        /// and null for an absent key.
        /// </summary>
        public static string GetValue(string section, string key)
        {
            //Use the GetSection method to get the section that you want to read.

            try
            {
                NameValueCollection sect = (NameValueCollection)ConfigurationManager.GetSection(section);
                return sect[key];
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Static form of AllKeys, returning an empty array on failure.
        /// </summary>
        public static string[] GetAllKeys(string section)
        {
            try
            {
                NameValueCollection sect = (NameValueCollection)ConfigurationManager.GetSection(section);
                return sect.AllKeys;
            }
            catch
            {
                return new string[0];
            }
        }

    }
}
