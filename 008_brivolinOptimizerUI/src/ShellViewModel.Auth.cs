using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
namespace brivolin.Optimizer.UI;

public sealed partial class ShellViewModel
{
    [ObservableProperty] private string _email = string.Empty;
    [ObservableProperty] private string _password = string.Empty;
    [ObservableProperty] private string _displayName = string.Empty;
    [ObservableProperty] private string _adminUser = string.Empty;
    [ObservableProperty] private string _adminPassword = string.Empty;
    /// <summary>
    /// Each field generates a public property that raises PropertyChanged on change, which is what
    /// the login view binds to.
    /// </summary>
    [ObservableProperty]
    private bool _adminUnlocked;
    [ObservableProperty] private string _adminStatus = string.Empty;
    [ObservableProperty] private bool _showAdminLogin;
    [ObservableProperty] private bool _adminLoginBusy;
    [ObservableProperty] private bool _showAdminPassword;
    [ObservableProperty] private string _adminLoginButtonLabel = string.Empty;
    [ObservableProperty] private bool _adminRememberSession;
}
