using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using brivolin.Optimizer.Application;
using Microsoft.Win32;
using brivolin.Optimizer.Core;
using brivolin.Optimizer.Hardware;
using brivolin.Optimizer.Network;
using brivolin.Optimizer.Optimization;
using brivolin.Optimizer.Windows;

namespace brivolin.Optimizer.UI;

public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// The toolkit's source generator turns each private field below into a public property, such
    /// as AdminTooltips, that raises PropertyChanged. Assign the property rather than the field, or
    /// bound views are not notified.
    /// </summary>
    [ObservableProperty] private bool adminTooltips;
    [ObservableProperty] private bool showOfferBadge;
    [ObservableProperty] private bool showFortniteSection;
    [ObservableProperty] private bool showDisplaySection;
    /// <summary>
    /// String fields without an initializer start as null until they are first set.
    /// </summary>
    [ObservableProperty] private string adminUsersText;
    [ObservableProperty] private string adminAuditText;
    [ObservableProperty] private string currentAdminPassword;
    [ObservableProperty] private string newAdminPassword;
    [ObservableProperty] private string confirmAdminPassword;
    [ObservableProperty] private string adminPasswordChangeStatus;
    [ObservableProperty] private UpdateInfo update;
    [ObservableProperty] private string detailText;
    [ObservableProperty] private FortniteInstall fortnite;
    [ObservableProperty] private PayPalAdminSettings payPal;
    [ObservableProperty] private string payPalSecretInput;
    [ObservableProperty] private string payPalStatus;
    [ObservableProperty] private string mailUsername;
    [ObservableProperty] private string mailPasswordInput;
    [ObservableProperty] private string mailStatus;
    [ObservableProperty] private bool confirmLiveSwitch;
    /// <summary>
    /// Plan lists start as null until assigned, so bindings see no items before then.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<BillingPlanDto> adminPlans;
    [ObservableProperty] private BillingPlanDto selectedAdminPlan;
    [ObservableProperty] private IReadOnlyList<BillingPlanDto> publicPlans;
    [ObservableProperty] private BillingPlanDto selectedPublicPlan;
    [ObservableProperty] private bool autoRenewCheckout;
    [ObservableProperty] private UserSubscriptionDto mySubscription;
    [ObservableProperty] private string optimizerCategory;
    /// <summary>
    /// Starts as an empty string rather than null, so the query has a value before the user types
    /// anything.
    /// </summary>
    [ObservableProperty] private string tweakQuery = string.Empty;
    /// <summary>
    /// The filter starts as "all" and the sort as "safety".
    /// </summary>
    [ObservableProperty] private string tweakFilter = "all";
    [ObservableProperty] private string tweakSort = "safety";
    [ObservableProperty] private string viewMode;
    [ObservableProperty] private IReadOnlyList<OptimizerRow> displayedOptimizers;
    [ObservableProperty] private IReadOnlyList<OptimizerRow> optimizerPageCards;
    [ObservableProperty] private IReadOnlyList<OptimizerRow> fortnitePageCards;

}
