using System;
using System.IO;
using System.Xml.Serialization;

namespace XMLManager
{
    /// <summary>
    /// Reads an XML file (a profile) into its object.
    /// </summary>
    public static class XMLParser
    {
        public static object ParseXML(string FilePath, Type ObjType)
        {
            using (StreamReader reader = new StreamReader(FilePath))
            {
                return new XmlSerializer(ObjType).Deserialize(reader);
            }
        }
    }

    /// <summary>
    /// Writes an object as XML, to a file or to a string.
    /// </summary>
    public static class XMLGenerator
    {
        public static void SaveXML(string FilePath, object Obj, Type ObjType)
        {
            using (StreamWriter writer = new StreamWriter(FilePath, false))
            {
                new XmlSerializer(ObjType).Serialize(writer, Obj);
            }
        }

        public static string CreateXMLString(object Obj, Type ObjType)
        {
            using (StringWriter writer = new StringWriter())
            {
                new XmlSerializer(ObjType).Serialize(writer, Obj);
                return writer.ToString();
            }
        }
    }
}
