namespace brivolin.Optimizer.Optimization;

/// <summary>
/// Registered with the app's services; no caller uses a member yet.
/// </summary>
public sealed class LocalConfigStore
{
}
