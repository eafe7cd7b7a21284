/*
 * Data contract naming a package by name and version, plus its compression format, all held as
 * strings.
 */
using System.Runtime.Serialization;

namespace UiPath.Connected.Updater.Shared.Online.DataModels;
[DataContract]
public class Package
{
    [DataMember]
    public string Version
    {
        get;
        set;
    } = string.Empty;

    [DataMember]
    public string Name
    {
        get;
        set;
    } = string.Empty;

    [DataMember]
    public string CompressionFormat { get; set; } = string.Empty;
}
