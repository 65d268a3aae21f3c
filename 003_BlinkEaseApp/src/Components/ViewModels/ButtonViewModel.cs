using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BlinkEase.App.Components.ViewModels;

public enum ButtonVariant
{
    Default,
    Primary,
    Secondary,
    Accent,
    Outlined,
    Danger,
}

/// <summary>
/// What a ButtonView shows and does; changes show at once, since the view binds every member.
/// </summary>
public partial class ButtonViewModel : ObservableObject
{
    [ObservableProperty]
    public partial string ButtonText { get; set; } = "";

    [ObservableProperty]
    public partial string IconName { get; set; } = "";

    [ObservableProperty]
    public partial ButtonVariant Variant { get; set; }

    [ObservableProperty]
    public partial bool Borderless { get; set; }

    [ObservableProperty]
    public partial bool Disabled { get; set; }

    [ObservableProperty]
    public partial ICommand? OnTapped { get; set; }
}
