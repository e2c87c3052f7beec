/*
 * Reads and writes objects as XML with XmlSerializer. Reading can start from a file path or an
 * open stream and both go through ReadEntityFromStream, which parses with DTDs ignored and no
 * resolver for external resources. Writing creates the target folder first and then serializes to
 * the file.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Amazon.Workdocs.Drive.Backup.Utils
{
    public static class XmlHelper
    {
        public static T ReadXml<T>(string filePath)
        {
            T entity;

            // A missing file gives default(T), null for reference types, instead of an exception.
            if (!File.Exists(filePath))
                return default(T);

            using (StreamReader reader = new StreamReader(filePath))
            {
                entity = ReadEntityFromStream<T>(reader);
            }

            return entity;
        }

        public static T ReadXml<T>(Stream fileStream)
        {
            // Disposing the reader also closes the caller's stream, so it cannot be used after
            // this call.
            using (StreamReader reader = new StreamReader(fileStream))
            {
                return ReadEntityFromStream<T>(reader);

            }
        }
        public static void WriteToXml<T>(T t, string filePath)
        {
            // The parent folder has to exist before StreamWriter opens the file; StreamWriter
            // replaces any existing file.
            FileUtils.CreateDirectory(filePath);
            using (StreamWriter outputStreamWriter = new StreamWriter(filePath))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(T));
                serializer.Serialize(outputStreamWriter, t);
            }
        }
        private static T ReadEntityFromStream<T>(StreamReader reader)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            // DTD declarations are skipped and, with no resolver, nothing outside the input is
            // fetched while parsing.
            XmlReaderSettings settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore,
                XmlResolver = null
            };
            using (XmlReader xmlReader = XmlReader.Create(reader, settings))
            {
                return (T)serializer.Deserialize(xmlReader);
            }
        }
    }
}
