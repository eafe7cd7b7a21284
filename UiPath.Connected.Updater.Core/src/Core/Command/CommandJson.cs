/*
 * Serializes a payload to a UTF-8 JSON string with the data contract serializer, then turns its
 * escaped forward slashes back into plain ones.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace UiPath.Connected.Updater.Core.Command;

internal static class CommandJson
{
    internal static string Serialize<T>(T payload)
    {
        var serializer = new DataContractJsonSerializer(typeof(T));
        using (var ms = new MemoryStream())
        {
            serializer.WriteObject(ms, payload);
            return Encoding.UTF8.GetString(ms.ToArray()).Replace("\\/", "/");
        }
    }
}
