/*
 * Holds the shell view model's admin panel state as private fields, and the CommunityToolkit
 * source generator turns each one into a public property that raises change notifications when
 * set.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using brivolin.Optimizer.Application;
using brivolin.Optimizer.Core;

namespace brivolin.Optimizer.UI;

public sealed partial class ShellViewModel
{
    [ObservableProperty] private bool adminDrawerOpen;
    [ObservableProperty] private bool commandPaletteOpen;
    [ObservableProperty] private bool adminSettingsDirty;
    [ObservableProperty] private bool adminLeavePrompt;
    /// <summary>
    /// Both selections are nullable, so having nothing selected is represented as null.
    /// </summary>
    [ObservableProperty] private AdminContentDto? selectedAdminContent;
    [ObservableProperty] private AdminCatalogTweak? selectedCatalogTweak;
    [ObservableProperty] private bool adminTourOpen;
    [ObservableProperty] private int adminTourStep;
}
