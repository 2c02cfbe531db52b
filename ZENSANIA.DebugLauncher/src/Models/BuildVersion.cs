/*
 * Describes one version of a build, either locally available or remote, with change notification
 * for bindings. Only BuildInfo and RemotePath carry DataMember orders. The local flag, local path
 * and GitHub identifiers are kept out of data-contract, JSON and XML serialization.
 * GitHubSourceLabel depends on both IsLocal and GitHubSourceType, so the source-type setter and
 * SetField re-raise it when either one changes. GitHubArtifactVersion is a separate plain record
 * of a pull-request artifact whose SourceType is fixed.
 */
using ZENSANIA.DataTransfer.DTO.Releaser;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace ZENSANIA.DebugLauncher.Models
{
    [Serializable]
    public class BuildVersion : INotifyPropertyChanged
    {
        public BuildVersion()
        {

        }

        /// <summary>
        /// Unlike the field-backed properties below, these auto-properties raise no PropertyChanged
        /// when assigned.
        /// </summary>
        [JsonIgnore]
        [IgnoreDataMember]
        [XmlIgnore]
        public GitHubSettings? GitHubRepository { get; set; }
        [JsonIgnore]
        [IgnoreDataMember]
        [XmlIgnore]
        public int? GitHubFrontendAssetId { get; set; }

        private BuildInfo? _buildInfo;
        private long? _gitHubArtifactId;
        private string? _gitHubAssetName;
        private int? _gitHubReleaseAssetId;
        private GitHubRemoteSourceType _gitHubSourceType;

        private bool _isLocal;
        private string? _localPath;
        private string? _remotePath;

        public event PropertyChangedEventHandler? PropertyChanged;

        [DataMember(Order = 10)]
        public BuildInfo BuildInfo
        {
            get => _buildInfo;
            set => SetField(ref _buildInfo, value);
        }
        [IgnoreDataMember]
        [JsonIgnore]
        [XmlIgnore]
        public bool IsLocal
        {
            get => _isLocal;
            set => SetField(ref _isLocal, value);
        }
        [IgnoreDataMember]
        [JsonIgnore]
        [XmlIgnore]
        public string? LocalPath
        {
            get => _localPath;
            set => SetField(ref _localPath, value);
        }

        [IgnoreDataMember]
        [JsonIgnore]
        [XmlIgnore]
        public long? GitHubArtifactId
        {
            get => _gitHubArtifactId;
            set => SetField(ref _gitHubArtifactId, value);
        }

        [IgnoreDataMember]
        [JsonIgnore]
        [XmlIgnore]
        public string? GitHubAssetName
        {
            get => _gitHubAssetName;
            set => SetField(ref _gitHubAssetName, value);
        }

        [IgnoreDataMember]
        [JsonIgnore]
        [XmlIgnore]
        public int? GitHubReleaseAssetId
        {
            get => _gitHubReleaseAssetId;
            set => SetField(ref _gitHubReleaseAssetId, value);
        }

        [IgnoreDataMember]
        [JsonIgnore]
        [XmlIgnore]
        public GitHubRemoteSourceType GitHubSourceType
        {
            get => _gitHubSourceType;
            set
            {
                // A change of source type alters the label, so GitHubSourceLabel is raised after
                // the property's own notification.
                if (!SetField(ref _gitHubSourceType, value))
                {
                    return;
                }

                OnPropertyChanged(nameof(GitHubSourceLabel));
            }
        }

        [DataMember(Order = 20)]
        public string? RemotePath
        {
            get => _remotePath;
            set => SetField(ref _remotePath, value);
        }
        [IgnoreDataMember]
        [JsonIgnore]
        [XmlIgnore]
        public string? GitHubSourceLabel => IsLocal
            ? null
            : GitHubSourceType switch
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
        /// Besides the equality check and notification, a change to IsLocal also raises
        /// GitHubSourceLabel here, because the IsLocal setter only calls SetField.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            OnPropertyChanged(propertyName);

            if (propertyName == nameof(IsLocal))
            {
                OnPropertyChanged(nameof(GitHubSourceLabel));
            }

            return true;
        }
    }

    public class GitHubArtifactVersion
    {
        public long ArtifactId { get; set; }

        public string ArtifactName { get; set; } = string.Empty;

        /// <summary>
        /// This is computed and has no setter, so every instance reports PullRequestArtifact.
        /// </summary>
        public GitHubRemoteSourceType SourceType => GitHubRemoteSourceType.PullRequestArtifact;

        public DateTime CreatedAt { get; set; }

        public string? HeadBranch { get; set; }

        public string? HeadSha { get; set; }

        public int SizeInBytes { get; set; }
    }
}
