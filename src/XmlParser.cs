/*
 * Writes an object to an XML file and reads one back using XmlSerializer for the generic type.
 * Writing creates or overwrites the file. Reading first checks that the file exists and raises a
 * localized FileNotFoundException otherwise. Both methods catch any failure and throw a plain
 * Exception carrying only the original message, so callers see neither the original exception type
 * nor its stack.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using SolveRia_Common_CS;

namespace acad_bimtools
{
    public class XmlParser
    {
        public static void SerializeElement<T>(T obj, string file)
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(T));
                // StreamWriter creates the file or overwrites an existing one.
                using (StreamWriter writer = new StreamWriter(file))
                {
                    serializer.Serialize(writer, obj);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        public static T DeserializeElement<T>(string file)
        {
            try
            {
                if (File.Exists(file))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(T));
                    using (StreamReader reader = new StreamReader(file))
                    using (XmlReader xmlReader = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
                    {
                        return (T)serializer.Deserialize(xmlReader);
                    }
                }
                else
                    throw new FileNotFoundException(string.Format(LocalizationManager.GetString("ErrFileNameNotFound", '\n'), file.ToString()));
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
    }
}
