/*
 * Writes an object to an XML file and reads one back with an XmlSerializer for the type parameter
 * T. Both methods rethrow any error as a plain Exception that keeps only the message, so callers
 * see neither the original exception type nor its stack trace.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using BIMTech_Common_CS;

namespace acad_mivovo
{
    public class XmlParser
    {
        public static void SerializeElement<T>(T obj, string file)
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(T));
                // StreamWriter creates the file, or overwrites it if it already exists.
                using (var writer = new StreamWriter(file))
                {
                    serializer.Serialize(writer, obj);
                }
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }

        public static T DeserializeElement<T>(string file)
        {
            try
            {
                // A missing file gets a localized not-found message, which the catch below then
                // rewraps as a plain Exception.
                if (File.Exists(file))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(T));
                    using (var reader = new StreamReader(file))
                        return (T)serializer.Deserialize(reader);
                }
                else
                {
                    throw new FileNotFoundException(String.Format(LocalizationManager.GetString("ErrFileNameNotFound"),
                                                                  file.ToString()));
                }
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }
    }
}
