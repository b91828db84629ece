using CommunityToolkit.Mvvm.Input;
using brivolin.Optimizer.Application;

namespace brivolin.Optimizer.UI;

public sealed partial class ShellViewModel
{
    [RelayCommand]
    private async Task SaveOfferAsync()
    {
        if (SelectedOffer.StartAt == default) SelectedOffer.StartAt = DateTimeOffset.UtcNow;
        if (SelectedOffer.PlanId is null)
        {
            // Plans are fetched only when the list is empty, so the fallback below has something
            // to pick from.
            if (AdminPlans.Count == 0) await LoadPaymentsAsync();
            // Fallback order is the "pro-monthly" plan, then the selected public plan, then the
            // first admin plan. It stays null when none exist.
            SelectedOffer.PlanId =
                AdminPlans.FirstOrDefault(p => p.InternalId == "pro-monthly")?.Id
                ?? SelectedPublicPlan?.Id
                ?? AdminPlans.FirstOrDefault()?.Id;
        }
        if (string.IsNullOrWhiteSpace(SelectedOffer.Status)) SelectedOffer.Status = "Active";
        bool isCreate = SelectedOffer.Id == Guid.Empty;
        ApiResult<OfferDto> result = await _billing.SaveOfferAsync(SelectedOffer, isCreate);
        Status = result.Succeeded
            ? "Offer saved. Application surfaces read this offer from the backend."
            : result.Message;
        // Reloads run whether the save succeeded or failed.
        await LoadAdminSectionDataAsync();
        await LoadCurrentOfferAsync();
    }
}
