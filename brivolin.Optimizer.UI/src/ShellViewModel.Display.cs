/*
 * Exposes the display and GPU view model as a read-only property.
 */
namespace brivolin.Optimizer.UI;

public sealed partial class ShellViewModel
{
    public DisplayGpuViewModel DisplayGpu { get; }
}
