/*
 * Positional record pairing a skill's name and description with its content.
 */
namespace TalroTix.Routes.AI
{
    public record AgentSkill(string Name, string Description, string Content);
}
