/*
 * Thin wrappers around XmlSerializer that turn objects into XML bytes, strings or files and back
 * again. Each call builds a new serializer for T. The byte and string variants go through
 * in-memory streams, and the file variants open the named file.
 */
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace Gold_Manager
{
    public static class XmlHealper
    {
        public static T Deserealize<T>(byte[] XmlBytes)
        {
            var mySerializer = new XmlSerializer(typeof(T));
            // The bytes are decoded as UTF-8 before parsing, whatever encoding the XML declaration
            // names.
            StringReader stringReader = new StringReader(Encoding.UTF8.GetString(XmlBytes));
            T res = (T)mySerializer.Deserialize(stringReader);
            stringReader.Close();
            return res;
        }

        public static T Deserealize<T>(string fileName)
        {
            var mySerializer = new XmlSerializer(typeof(T));
            // FileMode.Open throws if the file does not exist. The using block closes the file
            // even when deserialization throws.
            using (Stream stream = new FileStream(fileName, FileMode.Open))
            {
                return (T)mySerializer.Deserialize(stream);
            }
        }
        
        public static string SerealizeToString<T>(T obj)
        {
            var mySerializer = new XmlSerializer(typeof(T));
            MemoryStream ms = new MemoryStream();
            mySerializer.Serialize(ms, obj);
            // MemoryStream.ToArray still works after Close, so the data can be read back here.
            ms.Close();
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        public static byte[] Serealize<T>(T obj)
        {
            var mySerializer = new XmlSerializer(typeof(T));
            MemoryStream ms = new MemoryStream();
            mySerializer.Serialize(ms, obj);
            ms.Close();
            return ms.ToArray();
        }

        public static void Serealize<T>(T obj, string fileName)
        {
            var mySerializer = new XmlSerializer(typeof(T));
            // StreamWriter replaces an existing file and writes UTF-8.
            TextWriter tw = new StreamWriter(fileName);
            mySerializer.Serialize(tw, obj);
            tw.Close();
        }
    }
}
