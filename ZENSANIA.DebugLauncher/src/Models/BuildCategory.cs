/*
 * A serializable build category with a description, an icon and a name. Each property raises
 * PropertyChanged through SetField only on a real change. The DataMember Order values 10, 20 and
 * 30 fix the data-contract member order as Description, Icon, Name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace ZENSANIA.DebugLauncher.Models;

[DataContract]
[Serializable]
public class BuildCategory : INotifyPropertyChanged
{
    private string _description;
    private string _icon;
    private string _name;

    /// <summary>
    /// Leaves all three backing fields null until they are assigned.
    /// </summary>
    public BuildCategory()
    {
    }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Get or set value
    /// </summary>
    [DataMember(
        Order = 10)]
    public string Description
    {
        get => _description;
        set => SetField(ref _description, value);
    }

    /// <summary>
    /// Get or set value
    /// </summary>
    [DataMember(
        Order = 20)]
    public string Icon
    {
        get => _icon;
        set => SetField(ref _icon, value);
    }

    /// <summary>
    /// Get or set value
    /// </summary>
    [DataMember(
        Order = 30)]
    public string Name
    {
        get => _name;
        set => SetField(ref _name, value);
    }
    /// <summary>
    /// Virtual, so a subclass can react to changes or suppress them. Every setter reaches it
    /// through SetField.
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Private, so derived types cannot use it and must go through the public setters. It stores
    /// the value and notifies only when the default comparer reports a difference.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
