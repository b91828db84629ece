namespace brivolin.Optimizer.Application;

/// <summary>Heading texts of one app section, as PageCatalog.Resolve returns them.</summary>
public sealed record PageInfo(string Id, string Title, string Subtitle, string Description, string Lead, IReadOnlyList<string> Items);

/// <summary>One entry of the Help center.</summary>
public sealed record HelpTopic(string Title, string Body);
