/*
 * Hosts a JSON text editor that mirrors a string property named JsonContent on whatever object is
 * the DataContext, found by reflection rather than through a binding. Edits flow into that
 * property through OnJsonEditorTextChanged, and changes on the DataContext flow back through
 * PropertyChanged into UpdateEditorFromDataContext. Two flags record which direction is in
 * progress, so that neither write echoes back through the other path. The PropertyChanged
 * subscription follows DataContext changes and Loaded/Unloaded, with one source tracked at a time.
 * Highlighting comes from an embedded definition with built-in fallbacks, and colors come from
 * theme resources when they are found.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;

namespace ZENSANIA.DebugLauncher.Views.AppSettings;

public partial class AppSettingsJsonEditor : UserControl
{
    /// <summary>
    /// Looked up as a public instance property, and also the only property name, besides an empty
    /// one, that makes PropertyChanged refresh the editor.
    /// </summary>
    private const string JsonContentPropertyName = "JsonContent";
    private const string JsonHighlightingResourceName = "ZENSANIA.DebugLauncher.Resources.JsonDarkMode.xshd";
    /// <summary>
    /// Set while the editor text is being replaced from the DataContext, so OnJsonEditorTextChanged
    /// does not write the same text back.
    /// </summary>
    private bool _isUpdatingEditor;
    /// <summary>
    /// Set while the editor writes into the DataContext, so the PropertyChanged raised by that
    /// write does not reset the editor text and caret.
    /// </summary>
    private bool _isUpdatingViewModel;
    /// <summary>
    /// The single object whose PropertyChanged is currently handled here, or null when there is
    /// none.
    /// </summary>
    private INotifyPropertyChanged? _notifyPropertyChangedDataContext;

    public AppSettingsJsonEditor()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        JsonEditor.TextChanged += OnJsonEditorTextChanged;
        // Theme colors are applied later in OnLoaded, where TryFindResource can also reach
        // resources of the element's ancestors.
        JsonEditor.SyntaxHighlighting = CreateJsonHighlighting();
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Switching the DataContext raises no PropertyChanged, so the editor is refreshed directly
        // after the subscription moves.
        UnsubscribeFromDataContext(e.OldValue as INotifyPropertyChanged);
        SubscribeToDataContext(e.NewValue as INotifyPropertyChanged);
        UpdateEditorFromDataContext();
    }

    private void OnJsonEditorTextChanged(object? sender, EventArgs e)
    {
        if (_isUpdatingEditor)
        {
            return;
        }

        var jsonContentProperty = GetJsonContentProperty();
        // Without a public, writable JsonContent, edits stay only in the editor.
        if (jsonContentProperty is null || !jsonContentProperty.CanWrite)
        {
            return;
        }

        var editorText = JsonEditor.Text;
        // A null property value counts as empty, so an empty editor facing null triggers no write.
        if (string.Equals((jsonContentProperty.GetValue(DataContext) as string) ?? string.Empty, editorText, StringComparison.Ordinal))
        {
            return;
        }

        try
        {
            _isUpdatingViewModel = true;
            jsonContentProperty.SetValue(DataContext, editorText);
        }
        finally
        {
            _isUpdatingViewModel = false;
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        ApplyEditorTheme();
        // Restores the subscription that OnUnloaded removed; if it is already in place for the
        // same object, SubscribeToDataContext does nothing.
        SubscribeToDataContext(DataContext as INotifyPropertyChanged);
        UpdateEditorFromDataContext();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Detaching keeps the DataContext's event from holding a reference to this control while
        // it is out of the tree.
        UnsubscribeFromDataContext(_notifyPropertyChangedDataContext);
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or whitespace name means that any property may have changed, so it refreshes as
        // well; any other name is ignored.
        if (!string.IsNullOrWhiteSpace(e.PropertyName) &&
            !string.Equals(e.PropertyName, JsonContentPropertyName, StringComparison.Ordinal))
        {
            return;
        }

        UpdateEditorFromDataContext();
    }

    private PropertyInfo? GetJsonContentProperty()
        => DataContext?.GetType().GetProperty(JsonContentPropertyName, BindingFlags.Instance | BindingFlags.Public);

    private void ApplyEditorTheme()
    {
        // Each brush comes from the theme key when that resource is a Brush, otherwise from the
        // fixed fallback color.
        JsonEditor.Foreground = TryFindBrush("TextFillColorPrimaryBrush", Colors.WhiteSmoke);
        JsonEditor.Background = TryFindBrush("ControlFillColorSecondaryBrush", Color.FromRgb(40, 44, 52));
        JsonEditor.LineNumbersForeground = TryFindBrush("TextFillColorSecondaryBrush", Color.FromRgb(160, 160, 160));
        JsonEditor.TextArea.Caret.CaretBrush = TryFindBrush("TextFillColorPrimaryBrush", Colors.WhiteSmoke);
        // Fixed selection color with alpha 102 of 255, about 40 percent opaque.
        JsonEditor.TextArea.SelectionBrush = new SolidColorBrush(Color.FromArgb(102, 76, 120, 191));
        JsonEditor.TextArea.SelectionForeground = TryFindBrush("TextFillColorPrimaryBrush", Colors.WhiteSmoke);
    }

    private IHighlightingDefinition? CreateJsonHighlighting()
    {
        try
        {
            // A missing resource, or any exception while loading, falls back to the built-in JSON
            // definition and then JavaScript; the result is null if neither is registered.
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(JsonHighlightingResourceName);

            if (stream is null)
            {
                return HighlightingManager.Instance.GetDefinition("JSON") ?? HighlightingManager.Instance.GetDefinition("JavaScript");
            }

            using var reader = XmlReader.Create(stream);
            return HighlightingLoader.Load(reader, HighlightingManager.Instance);
        }
        catch
        {
            return HighlightingManager.Instance.GetDefinition("JSON") ?? HighlightingManager.Instance.GetDefinition("JavaScript");
        }
    }

    private Brush TryFindBrush(string resourceKey, Color fallbackColor)
        => TryFindResource(resourceKey) is Brush brush
            ? brush
            : new SolidColorBrush(fallbackColor);

    private void SubscribeToDataContext(INotifyPropertyChanged? notifyPropertyChanged)
    {
        // Same object: returning here avoids a second += that would run the handler twice per
        // notification.
        if (ReferenceEquals(_notifyPropertyChangedDataContext, notifyPropertyChanged))
        {
            return;
        }

        UnsubscribeFromDataContext(_notifyPropertyChangedDataContext);
        _notifyPropertyChangedDataContext = notifyPropertyChanged;

        if (_notifyPropertyChangedDataContext is not null)
        {
            _notifyPropertyChangedDataContext.PropertyChanged += OnViewModelPropertyChanged;
        }
    }

    private void UnsubscribeFromDataContext(INotifyPropertyChanged? notifyPropertyChanged)
    {
        if (notifyPropertyChanged is not null)
        {
            notifyPropertyChanged.PropertyChanged -= OnViewModelPropertyChanged;
        }

        // The field is cleared only when the object passed in is the tracked one, so dropping an
        // already replaced DataContext leaves the current subscription intact.
        if (ReferenceEquals(_notifyPropertyChangedDataContext, notifyPropertyChanged))
        {
            _notifyPropertyChangedDataContext = null;
        }
    }

    private void UpdateEditorFromDataContext()
    {
        if (_isUpdatingViewModel)
        {
            return;
        }

        var jsonContentProperty = GetJsonContentProperty();
        var jsonContent = (jsonContentProperty?.GetValue(DataContext) as string) ?? string.Empty;
        // Equal text is left untouched, so the caret does not move.
        if (string.Equals(JsonEditor.Text, jsonContent, StringComparison.Ordinal))
        {
            return;
        }

        var selectionStart = JsonEditor.CaretOffset;

        try
        {
            _isUpdatingEditor = true;
            JsonEditor.Text = jsonContent;
            // The old caret offset is clamped to the new length: caret at 120 with 80 new
            // characters gives 80.
            JsonEditor.CaretOffset = Math.Min(selectionStart, JsonEditor.Text.Length);
        }
        finally
        {
            _isUpdatingEditor = false;
        }
    }
}
