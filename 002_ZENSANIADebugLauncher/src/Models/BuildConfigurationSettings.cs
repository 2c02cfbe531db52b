using System.Runtime.Serialization;
using ZENSANIA.DebugLauncher.Common;
using ZENSANIA.DebugLauncher.Common.Helpers;

namespace ZENSANIA.DebugLauncher.Models;

/// <summary>
/// Has no members, so serialising it writes an empty object.
/// </summary>
[DataContract]
[Serializable]
public class BuildConfigurationSettings
{
    public BuildConfigurationSettings()
    {
    }
}
