using CommunityToolkit.Mvvm.ComponentModel;

namespace brivolin.Optimizer.UI;

public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// The toolkit generates a public property from each field below, raising PropertyChanged only
    /// when the new value differs, so assigning an equal value does not refresh bound views.
    /// </summary>
    [ObservableProperty]
    private bool passwordEmpty = true;

    /// <summary>
    /// Kept apart from PasswordEmpty. Both start true, but this class does not keep them in sync.
    /// </summary>
    [ObservableProperty]
    private bool passwordWatermarkVisible = true;

    [ObservableProperty]
    private bool showPassword;

    [ObservableProperty]
    private string confirmPassword = string.Empty;

    /// <summary>
    /// Phase, error kind, verify state and logo mode are plain strings, so a misspelled value still
    /// compiles and is pushed to views.
    /// </summary>
    [ObservableProperty]
    private string sessionPhase = "loggedOut";

    [ObservableProperty]
    private bool googleConfigured;

    [ObservableProperty]
    private string googleStatus = "Google CSV";

    [ObservableProperty]
    private bool discordConfigured;

    [ObservableProperty]
    private string discordStatus = "Discord";

    [ObservableProperty]
    private bool discordCanUse;

    [ObservableProperty]
    private bool discordLinked;

    /// <summary>
    /// Starts false, matching the initial Google and Discord link prompts that ask for a cabinet
    /// password first.
    /// </summary>
    [ObservableProperty]
    private bool passwordSet;

    [ObservableProperty]
    private string googleLinkStatus = "Сначала создайте пароль кабинета.";

    [ObservableProperty]
    private string discordLinkStatus = "Сначала создайте пароль кабинета.";

    [ObservableProperty]
    private string emailVerifyStatus = "Письмо могло прийти в «Спам» или «Промоакции».";

    [ObservableProperty]
    private string passwordStatus = "Пароль задаёт новый пользователь перед первым входом.";

    [ObservableProperty]
    private bool canDisconnectGoogle;

    [ObservableProperty]
    private bool canDisconnectDiscord;

    [ObservableProperty]
    private string resendLabel = "Отправить письмо";

    [ObservableProperty]
    private bool resendEnabled = true;

    [ObservableProperty]
    private string verifyState = "pending";

    [ObservableProperty]
    private string authHeadline = "Добро пожаловать в ReOptimizer";

    [ObservableProperty]
    private string authSubtitle = "Вы уже верифицированы.";

    [ObservableProperty]
    private string changeEmail = "Сменить e-mail…";

    [ObservableProperty]
    private string authErrorTitle = "Ошибка сервера обновлений";

    [ObservableProperty]
    private bool authBusy;

    [ObservableProperty]
    private string logoMode = "Default";

    [ObservableProperty]
    private string authErrorKind = "transport";

    [ObservableProperty]
    private string authRetryLabel = "Повторить проверку";

    [ObservableProperty]
    private bool showAuthRetry = true;

    [ObservableProperty]
    private bool showAuthCancel;

    [ObservableProperty]
    private bool showAuthForgot;

    [ObservableProperty]
    private bool showLoginAgain;

    /// <summary>
    /// Starts empty. Its visibility is a separate flag below, and nothing here ties the two
    /// together.
    /// </summary>
    [ObservableProperty]
    private string technicalDetails = string.Empty;

    [ObservableProperty]
    private bool showTechnicalDetails;

    [ObservableProperty]
    private string passwordToggleLabel = "Скрыть пароль";
}
