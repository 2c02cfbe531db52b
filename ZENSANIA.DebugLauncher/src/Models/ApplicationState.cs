/*
 * Holds the launcher's current selections (build configuration, build version timestamp and text,
 * database connection id and web launch mode) as bindable properties. Every setter routes through
 * SetField, so PropertyChanged fires only when a value really changes. The JSON names for
 * System.Text.Json come from the JsonPropertyName attributes, not from the property names.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace ZENSANIA.DebugLauncher.Models;

public class ApplicationState : INotifyPropertyChanged
{
    private BuildConfiguration? _selectedBuildConfiguration;
    [JsonPropertyName("selectedBuildConfigurationId")]
    public BuildConfiguration? SelectedBuildConfiguration
    {
        get => _selectedBuildConfiguration;
        set => SetField(ref _selectedBuildConfiguration, value);
    }

    private DateTime? _selectedBuildVersionCreated;
    [JsonPropertyName("selectedBuildVersionCreated")]
    public DateTime? SelectedBuildVersionCreated
    {
        get => _selectedBuildVersionCreated;
        set => SetField(ref _selectedBuildVersionCreated, value);
    }

    private string? _selectedBuildVersionText;
    [JsonPropertyName("selectedBuildVersionText")]
    public string? SelectedBuildVersionText
    {
        get => _selectedBuildVersionText;
        set => SetField(ref _selectedBuildVersionText, value);
    }


    private Guid? _selectedDatabaseConnectionID;
    [JsonPropertyName("selectedDatabaseConnectionName")]
    public Guid? SelectedDatabaseConnectionID
    {
        get => _selectedDatabaseConnectionID;
        set => SetField(ref _selectedDatabaseConnectionID, value);
    }

    private WebLaunchMode _webLaunchMode;
    [JsonPropertyName("webLaunchMode")]
    public WebLaunchMode WebLaunchMode
    {
        get => _webLaunchMode;
        set => SetField(ref _webLaunchMode, value);
    }

    #region INotifyPropertyChanged
    public event PropertyChangedEventHandler? PropertyChanged;
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    /// <summary>
    /// Returns true only when the stored value changed. The compiler fills propertyName with the
    /// calling property's name, so setters never pass it.
    /// </summary>
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Uses the type's default equality. Assigning an equal value, or null over null, leaves
        // the field alone and raises no event.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
    #endregion
}
