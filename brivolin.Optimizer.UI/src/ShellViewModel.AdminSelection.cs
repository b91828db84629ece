/*
 * Keeps selection and confirmation state for the shell view model. Each private field here becomes
 * a public property with change notification through the MVVM toolkit's source generator.
 */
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
    /// The generated property raises change notification only when the new value differs from the
    /// current one.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private AdminSubRow? selectedAdminSub;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool confirmOpen;

    /// <summary>
    /// Nullable, so bindings must handle no user being selected.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private AdminUserRow? selectedAdminUser;

    /// <summary>
    /// Also nullable; views bound to it must tolerate an absent detail.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private AdminUserDetail? adminUserDetail;

    /// <summary>Всего строк после фильтра/сортировки (для подписи пагинации).</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private int adminUserTotal;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private EmailTemplateDto? selectedEmailTemplate;
}
