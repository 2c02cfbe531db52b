/*
 * Holds one local settings profile as a bindable object with a name, file path, type and default
 * flag, plus read-only labels derived from them. Setters go through SetField, which raises
 * PropertyChanged only when the new value differs from the old one. Name and IsDefault also raise
 * a change for DisplayName, because DisplayName is built from them.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace ZENSANIA.DebugLauncher.Models
{
    public class AppSettingsLocalProfile : INotifyPropertyChanged
    {
        /// <summary>
        /// TypeLabel reads from this table. A Type value that has no entry here makes TypeLabel and
        /// DisplayName throw KeyNotFoundException.
        /// </summary>
        public static IReadOnlyDictionary<AppSettingsProfileType, string> TypeLabels { get; } =
            new Dictionary<AppSettingsProfileType, string>
            {
                [AppSettingsProfileType.Desktop] = "LB Desktop",
                [AppSettingsProfileType.WebFrontend] = "LB Web Frontend",
                [AppSettingsProfileType.WebApi] = "LB Web API"
            };

        private bool _isDefault;

        private string _filePath = string.Empty;
        private string _name = string.Empty;

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// For example, Name "Local", Type WebApi and IsDefault true give "Local [LB Web API]
        /// (Default)".
        /// </summary>
        public string DisplayName => Name + " [" + TypeLabel + "]" + (IsDefault ? " (Default)" : string.Empty);
        /// <summary>
        /// This is an auto-property, so assigning it raises no PropertyChanged for itself or for
        /// TypeLabel, ProductLabel or DisplayName, which all depend on it.
        /// </summary>
        public AppSettingsProfileType Type { get; set; }
        public string ProductLabel => Type == AppSettingsProfileType.Desktop ? "LB Desktop" : "LB Web";


        public string TypeLabel => TypeLabels[Type];


        public string FilePath
        {
            get => _filePath;
            set => SetField(ref _filePath, value);
        }
        public bool IsDefault
        {
            get => _isDefault;
            set
            {
                if (!SetField(ref _isDefault, value))
                {
                    return;
                }

                OnPropertyChanged(nameof(DisplayName));
            }
        }
        public string Name
        {
            get => _name;
            set
            {
                if (!SetField(ref _name, value))
                {
                    return;
                }

                OnPropertyChanged(nameof(DisplayName));
            }
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns false and raises nothing when the default comparer finds the values equal. Name
        /// and IsDefault use that result to skip their extra DisplayName notification.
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
}
