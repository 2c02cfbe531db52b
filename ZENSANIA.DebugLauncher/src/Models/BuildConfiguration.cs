/*
 * Models a build entry that can be listed, filtered and serialized by data contract, with change
 * notification for bound views. Stored members carry DataMember orders, while derived flags are
 * kept out of data-contract, JSON and XML serialization. GitHubPullRequestNumber falls back to
 * parsing Name and Path for a "pr-<digits>" segment unless the category marks a release. The
 * setters of the inputs re-raise notifications for the derived properties. Callers fill
 * BuildVersions, and the constructor hooks its CollectionChanged event so the mixed and all-local
 * flags refresh when items come or go.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace ZENSANIA.DebugLauncher.Models;

[Serializable]
[DataContract]
public class BuildConfiguration : INotifyPropertyChanged
{
    private Guid _id = Guid.NewGuid();
    private BuildCategory _buildCategory;
    private int? _gitHubPullRequestNumber;
    private bool _isLocal;
    private string? _name;
    private string? _path;
    private BuildConfigurationSettings _settings = new();

    public BuildConfiguration()
    {
        // Only adding, removing or replacing items triggers these refreshes. Changing IsLocal on
        // an item already in the collection does not.
        BuildVersions.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasMixedVersions));
            OnPropertyChanged(nameof(AllVersionsLocal));
        };
    }
    public event PropertyChangedEventHandler? PropertyChanged;

    [DataMember(Order = 60)]
    public BuildProduct Product { get; set; }
    [IgnoreDataMember]
    [JsonIgnore]
    [XmlIgnore]
    public string ProductLabel => Product == BuildProduct.Web ? "LB Web" : "LB Desktop";
    [DataMember(Order = 61)]
    public string RepositoryOwner { get; set; }
    [DataMember(Order = 62)]
    public string RepositoryName { get; set; }
    [DataMember(Order = 10)]
    public BuildCategory BuildCategory
    {
        get => _buildCategory;
        set
        {
            if (!SetField(ref _buildCategory, value))
            {
                return;
            }

            OnPropertyChanged(nameof(BuildCategoryDisplayName));
        }
    }

    /// <summary>
    /// The field initializer gives each newly constructed instance its own Guid until this setter
    /// overrides it.
    /// </summary>
    [DataMember(Order = 20)]
    public Guid ID
    {
        get => _id;
        set => SetField(ref _id, value);
    }

    [IgnoreDataMember]
    [JsonIgnore]
    [XmlIgnore]
    public bool IsLocal
    {
        get => _isLocal;
        set
        {
            // IsLocal is the first condition of both HasMixedVersions and AllVersionsLocal, so
            // both are re-raised when it changes.
            if (SetField(ref _isLocal, value))
            {
                OnPropertyChanged(nameof(HasMixedVersions));
                OnPropertyChanged(nameof(AllVersionsLocal));
            }
        }
    }

    [DataMember(Order = 30)]
    public string? Name
    {
        get => _name;
        set
        {
            if (!SetField(ref _name, value))
            {
                return;
            }

            // Name feeds the parsed fallback of GitHubPullRequestNumber, so a rename can change
            // the number and the link flag.
            OnPropertyChanged(nameof(HasGitHubPullRequestLink));
            OnPropertyChanged(nameof(GitHubPullRequestNumber));
        }
    }
    [DataMember(Order = 35, EmitDefaultValue = false)]
    public int? GitHubPullRequestNumber
    {
        // An explicitly set value wins, and setting null brings back the fallback. Otherwise, a
        // category whose Name is "Releases" or whose Description is "GitHub Release" (ignoring
        // case) gives null. Failing that, Name is parsed first, then Path. For example, Name
        // "Nightly" and Path "builds/pr-42" give 42.
        get
        {
            if (_gitHubPullRequestNumber.HasValue)
            {
                return _gitHubPullRequestNumber;
            }

            if (string.Equals(BuildCategory?.Name, "Releases", StringComparison.OrdinalIgnoreCase)
                || string.Equals(BuildCategory?.Description, "GitHub Release", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            foreach (string? value in new[] { Name, Path })
            {
                if (TryParseGitHubPullRequestNumber(value, out int pullRequestNumber))
                {
                    return pullRequestNumber;
                }
            }

            return null;
        }
        set
        {
            if (!SetField(ref _gitHubPullRequestNumber, value))
            {
                return;
            }

            OnPropertyChanged(nameof(HasGitHubPullRequestLink));
        }
    }
    [DataMember(Order = 40)]
    public string? Path
    {
        get => _path;
        set
        {
            if (!SetField(ref _path, value))
            {
                return;
            }

            // Path is the second input of the parsed fallback, so it refreshes the same two
            // dependents as Name.
            OnPropertyChanged(nameof(HasGitHubPullRequestLink));
            OnPropertyChanged(nameof(GitHubPullRequestNumber));
        }
    }

    [DataMember(Order = 50)]
    public BuildConfigurationSettings Settings
    {
        get => _settings;
        set => SetField(ref _settings, value);
    }

    [IgnoreDataMember]
    [JsonIgnore]
    [XmlIgnore]
    public bool HasMixedVersions => IsLocal && BuildVersions.Any()
        && BuildVersions.Any(v => v.IsLocal)
        && BuildVersions.Any(v => !v.IsLocal);

    [IgnoreDataMember]
    [JsonIgnore]
    [XmlIgnore]
    public bool AllVersionsLocal => IsLocal && BuildVersions.Any()
        && BuildVersions.All(v => v.IsLocal);

    [IgnoreDataMember]
    [JsonIgnore]
    [XmlIgnore]
    public bool HasGitHubPullRequestLink => GitHubPullRequestNumber.HasValue;

    [IgnoreDataMember]
    [JsonIgnore]
    [XmlIgnore]
    public string? BuildCategoryDisplayName =>
        BuildCategory?.Name == "GitHub" && !string.IsNullOrWhiteSpace(BuildCategory.Description)
            || BuildCategory?.Name == "Releases" && !string.IsNullOrWhiteSpace(BuildCategory.Description)
            ? BuildCategory.Description
            : BuildCategory?.Name;

    [IgnoreDataMember]
    [JsonIgnore]
    [XmlIgnore]
    public ObservableCollection<BuildVersion> BuildVersions { get; } = new();

    /// <summary>
    /// The product filter is checked first. After that, blank search text matches any remaining
    /// entry, while other text must appear, ignoring case, in Name, Path or ProductLabel.
    /// </summary>
    public bool MatchesFilter(string? searchText, BuildProduct? product)
    {
        if (product.HasValue && Product != product.Value)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(searchText))
        {
            return true;
        }

        return Name?.Contains(searchText, StringComparison.InvariantCultureIgnoreCase) == true ||
               Path?.Contains(searchText, StringComparison.InvariantCultureIgnoreCase) == true ||
               ProductLabel.Contains(searchText, StringComparison.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// Splits the value on the platform's directory separators and scans the segments from last to
    /// first. It returns on the first segment whose text after its last "pr-" is all digits, or
    /// digits followed by "-publish". For example, "out/pr-17-publish" gives 17, while "pr-17x" is
    /// skipped. A bare "pr-" or a number too large for int fails int.TryParse and moves the scan to
    /// the previous segment.
    /// </summary>
    internal static bool TryParseGitHubPullRequestNumber(string? value, out int pullRequestNumber)
    {
        pullRequestNumber = 0;

        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        foreach (string segment in value.Split(new[] { System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries)
            .Reverse())
        {
            int markerIndex = segment.LastIndexOf("pr-", StringComparison.OrdinalIgnoreCase);

            if (markerIndex < 0)
            {
                continue;
            }

            string suffix = segment[(markerIndex + 3)..];
            int digitCount = suffix.TakeWhile(char.IsAsciiDigit).Count();

            if (digitCount == suffix.Length && int.TryParse(suffix, out pullRequestNumber))
            {
                return true;
            }

            if (digitCount > 0
                && suffix[digitCount..].Equals("-publish", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(suffix[..digitCount], out pullRequestNumber))
            {
                return true;
            }
        }

        return false;
    }

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Returns false without notifying when the values are equal. The setters use that result to
    /// skip their dependent notifications.
    /// </summary>
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);

        return true;
    }
}
