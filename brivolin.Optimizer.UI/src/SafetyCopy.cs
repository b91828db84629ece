namespace brivolin.Optimizer.UI;

/// <summary>Fixed texts and keys shared by the shell.</summary>
public static class SafetyCopy
{
    public const string AdminSectionOverview = "Overview";
}
