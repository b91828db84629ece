using System.Security.Cryptography;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using brivolin.Optimizer.Application;
using brivolin.Optimizer.Core;
using brivolin.Optimizer.Hardware;
using brivolin.Optimizer.Network;

namespace brivolin.Optimizer.UI;

public sealed partial class ShellViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>
    /// The filter is compared as text and starts at "all", so the full subscription list is shown
    /// at first.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string adminSubFilter = "all";

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private IReadOnlyList<AdminPaymentRow> adminPayments = [];

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private AdminSubRow? selectedAdminSub;

    /// <summary>
    /// The drawer mode is a plain string and starts at "None", so the side panel starts closed; the
    /// values it is compared against must match exactly.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string adminDrawerMode = "None";

    /// <summary>
    /// Opening the confirmation dialog is bound to this flag; its title, body and button text must
    /// be set first.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool confirmOpen;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string confirmTitle = string.Empty;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string confirmBody = string.Empty;

    /// <summary>
    /// The primary button text defaults to a delete label, so a dialog that does not set it shows a
    /// destructive action.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string confirmPrimary = "Удалить";

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string mailHost = string.Empty;

    /// <summary>
    /// Starts at zero until settings are loaded, which is not a usable port.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private int mailPort;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string mailFrom = string.Empty;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool mailSsl;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string mailProvider = "smtp";

    /// <summary>
    /// Starts as "smtp", the same value as MailProvider, so the provider and phase agree before any
    /// mail settings are loaded.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string mailPhase = "smtp";

    /// <summary>
    /// Starts as an empty list, never null, so bindings and queries can enumerate it before the
    /// first load.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private IReadOnlyList<AdminUserRow> adminUsers = [];

    /// <summary>
    /// Holds the rows actually shown after search, filter, sort and paging, while AdminUsers keeps
    /// the full unfiltered list; change notification fires only when a new list is assigned.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private IReadOnlyList<AdminUserRow> adminUserView = [];

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private AdminUserRow? selectedAdminUser;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private AdminUserDetail? adminUserDetail;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string adminUserQuery = string.Empty;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string adminUserFilter = string.Empty;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string adminUserSort = string.Empty;

    /// <summary>Текущая страница списка пользователей.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private int adminUserPage;

    /// <summary>Всего строк после фильтра/сортировки (для подписи пагинации).</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private int adminUserTotal;

    /// <summary>Текст пагинации «стр. {n} из {max}».</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string adminUserPageLabel = "стр. 0 из 0";

    /// <summary>Срок granted-подписки в днях.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private int adminGrantDays;

    /// <summary>Причина granted-подписки в открытом диалоге.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string adminGrantReason = string.Empty;

    /// <summary>Роль в открытом диалоге правки.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string adminRoleInput = "admin";

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private IReadOnlyList<AdminSubRow> adminSubs = [];

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private IReadOnlyList<OfferDto> adminOffers = [];

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private OfferDto selectedOffer;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private OfferDto currentOffer;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private IReadOnlyList<EmailTemplateDto> emailTemplates = [];

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private EmailTemplateDto? selectedEmailTemplate;

    /// <summary>Заголовок открытого диалога.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string adminDrawerTitle = string.Empty;
}
