using Avalonia.Controls;

namespace QuateVel.App.Modules;

/// <summary>
/// Strongly-typed view of an event_type row for bindings in a ComboBox.
/// </summary>
public sealed record EventTypePickerItem(string Value, string Label, string FavoriteGlyph);
