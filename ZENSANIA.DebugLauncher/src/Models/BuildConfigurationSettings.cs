/*
 * An empty data-contract type with a public parameterless constructor and no members.
 */
using System.Runtime.Serialization;

namespace ZENSANIA.DebugLauncher.Models;

[DataContract]
[Serializable]
public class BuildConfigurationSettings
{
    public BuildConfigurationSettings()
    {
    }
}
