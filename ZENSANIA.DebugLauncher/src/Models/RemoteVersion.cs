/*
 * Represents one remote build that can be listed and fetched. It holds a category, build info,
 * name and path, plus identifiers for a GitHub source, which is either a pull-request artifact or
 * a release asset. Contract members go through SetField, which notifies only on a real change.
 * Product, GitHubRepository and GitHubFrontendAssetId carry no DataMember attribute, so
 * data-contract serialization leaves them out.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using ZENSANIA.DataTransfer.DTO.Releaser;

namespace ZENSANIA.DebugLauncher.Models;

[Serializable]
[DataContract]
public class RemoteVersion : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public BuildProduct Product { get; set; }
    public GitHubSettings? GitHubRepository { get; set; }
    public int? GitHubFrontendAssetId { get; set; }

    private BuildCategory _buildCategory;

    [DataMember(Order = 10)]
    public BuildCategory BuildCategory
    {
        get => _buildCategory;
        set => SetField(ref _buildCategory, value);
    }

    private BuildInfo _buildInfo;

    [DataMember(Order = 20)]
    public BuildInfo BuildInfo
    {
        get => _buildInfo;
        set => SetField(ref _buildInfo, value);
    }

    private long? _gitHubArtifactId;

    [DataMember(Order = 25)]
    public long? GitHubArtifactId
    {
        get => _gitHubArtifactId;
        set => SetField(ref _gitHubArtifactId, value);
    }

    private string? _gitHubAssetName;

    [DataMember(Order = 27)]
    public string? GitHubAssetName
    {
        get => _gitHubAssetName;
        set => SetField(ref _gitHubAssetName, value);
    }

    private int? _gitHubReleaseAssetId;

    [DataMember(Order = 28)]
    public int? GitHubReleaseAssetId
    {
        get => _gitHubReleaseAssetId;
        set => SetField(ref _gitHubReleaseAssetId, value);
    }

    private GitHubRemoteSourceType _gitHubSourceType;

    [DataMember(Order = 29)]
    public GitHubRemoteSourceType GitHubSourceType
    {
        get => _gitHubSourceType;
        set
        {
            // The label notification follows only a real change, because SetField returns false
            // when the same source type is assigned again.
            if (SetField(ref _gitHubSourceType, value))
            {
                OnPropertyChanged(nameof(GitHubSourceLabel));
            }
        }
    }

    private string? _generationLog;

    [DataMember(Order = 30)]
    public string? GenerationLog
    {
        get => _generationLog;
        set => SetField(ref _generationLog, value);
    }

    /// <summary>
    /// _name and _path have no initializer, so they stay null until set even though they are
    /// declared non-nullable.
    /// </summary>
    private string _name;

    [DataMember(Order = 40)]
    public string Name
    {
        get => _name;
        set => SetField(ref _name, value);
    }

    private string _path;

    [DataMember(Order = 50)]
    public string Path
    {
        get => _path;
        set => SetField(ref _path, value);
    }

    /// <summary>
    /// Computed and kept out of the contract; any source type other than the two listed yields
    /// null.
    /// </summary>
    [IgnoreDataMember]
    public string? GitHubSourceLabel => GitHubSourceType switch
    {
        GitHubRemoteSourceType.PullRequestArtifact => "GitHub Pull Request",
        GitHubRemoteSourceType.ReleaseAsset => "GitHub Release",
        _ => null
    };

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Uses EqualityComparer&lt;T&gt;.Default, so strings compare by value and classes without an
    /// Equals override compare by reference. CallerMemberName supplies the calling property's name.
    /// </summary>
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
