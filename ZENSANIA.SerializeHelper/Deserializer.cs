using System.Xml.Linq;
using System.Xml.Serialization;
using ZENSANIA.DataTransfer.DTO.Common;

namespace ZENSANIA.SerializeHelper;

public class Deserializer
{
    /// <summary>
    /// Reads the value stored under the element named <paramref name="elementName"/> of an XML
    /// file: the document root when it has that name, else the first element of that name. On
    /// failure the result says why and <paramref name="defaultValue"/> is returned, unless
    /// <paramref name="throwOnError"/> asks for the exception.
    /// </summary>
    public T OpenFromXml<T>(string directoryPath, out OperationResult result, T defaultValue, string fileName, bool throwOnError, string elementName)
    {
        try
        {
            var document = XDocument.Load(Path.Combine(directoryPath, fileName));
            var element = document.Root?.Name.LocalName == elementName
                ? document.Root
                : document.Descendants().FirstOrDefault(e => e.Name.LocalName == elementName)
                  ?? throw new InvalidDataException($"No element '{elementName}' in {fileName}.");

            using var reader = element.CreateReader();
            var value = (T?)new XmlSerializer(typeof(T), new XmlRootAttribute(element.Name.LocalName)).Deserialize(reader);
            result = new Ok();
            return value ?? defaultValue;
        }
        catch (Exception exception) when (!throwOnError)
        {
            result = new Error(exception);
            return defaultValue;
        }
    }
}
