namespace TalroTix.LOT;

/// <summary>
/// A topic an action or model depends on; IsTrigger tells whether a message on it starts the
/// entity.
/// </summary>
public record DependentTopic(string Topic, bool IsTrigger);
