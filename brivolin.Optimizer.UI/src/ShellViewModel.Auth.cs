/*
 * Holds the shell view model's admin sign-in state as flags whose toolkit-generated properties
 * raise change notifications whenever their values change.
 */
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
namespace brivolin.Optimizer.UI;

public sealed partial class ShellViewModel
{
    [ObservableProperty]
    private bool _adminUnlocked;
    [ObservableProperty] private bool _showAdminLogin;
    [ObservableProperty] private bool _adminLoginBusy;
    [ObservableProperty] private bool _showAdminPassword;
}
