using System.Runtime.Serialization.Json;
using System.Text;

namespace UiPath.Connected.Updater.Shared.Online.DataModels;

/// <summary>
/// Reads a platform definition: a v2 one (<see cref="PlatformDefinitionV2Json"/>) when it says "Format": "v2",
/// otherwise a v1 one (<see cref="PlatformDefinitionJson"/>).
/// </summary>
internal static class PlatformDefinitionFactory
{
    [System.Runtime.Serialization.DataContract]
    private sealed class FormatProbe
    {
        [System.Runtime.Serialization.DataMember]
        public string? Format { get; set; }
    }

    public static object FromJson(string json)
    {
        var format = Read<FormatProbe>(json).Format;
        return format == PlatformDefinitionV2Json.FormatV2 ? Read<PlatformDefinitionV2Json>(json) : Read<PlatformDefinitionJson>(json);
    }

    private static T Read<T>(string json)
    {
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(json));
        return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream)!;
    }
}
