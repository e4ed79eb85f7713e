using Torsario.Launcher.Mvvm;

namespace Torsario.Launcher.ViewModels;

// One tab in the settings' game patches section: an id, a display name and whether the tab is selected.
public sealed class PatchTab : ObservableObject
{
    private bool _isSelected;

    public PatchTab(long id, string name)
    {
        Id = id;
        Name = name;
    }

    public long Id { get; }
    public string Name { get; }

    public bool IsSelected
    {
        get => _isSelected;
        // Settable from bindings or code; SetProperty raises the change notification that bindings
        // observe.
        set => SetProperty(ref _isSelected, value);
    }
}
