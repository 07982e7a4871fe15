using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace TalroTix.Routes.AI
{
    /// <summary>
    /// The skills an agent can load with broker.load_skill: Markdown documents embedded in the
    /// assembly as "TalroTix.Routes.AI.Skills.&lt;name&gt;.md". The first line of each document
    /// (without leading '#') is its description.
    /// </summary>
    public static class AgentSkillRegistry
    {
        private const string ResourcePrefix = "TalroTix.Routes.AI.Skills.";
        private const string ResourceSuffix = ".md";

        private static readonly Lazy<IReadOnlyDictionary<string, AgentSkill>> _skills = new(LoadSkills);

        /// <summary>
        /// The skill list for the system prompt: one line per skill with its name and description.
        /// </summary>
        public static string GetSkillList()
        {
            var sb = new StringBuilder();
            sb.AppendLine("SKILLS (load with broker.load_skill(name)):");
            if (_skills.Value.Count == 0)
                sb.AppendLine("- (no skills available)");
            foreach (var skill in _skills.Value.Values.OrderBy(s => s.Name, StringComparer.Ordinal))
                sb.AppendLine($"- {skill.Name}: {skill.Description}");
            return sb.ToString();
        }

        /// <summary>
        /// The content of the named skill (case-insensitive), or a message naming the known skills.
        /// </summary>
        public static string LoadSkill(string? name)
        {
            if (!string.IsNullOrWhiteSpace(name) && _skills.Value.TryGetValue(name.Trim(), out var skill))
                return skill.Content;
            return $"Unknown skill '{name}'. Available skills: {string.Join(", ", _skills.Value.Keys.OrderBy(k => k, StringComparer.Ordinal))}";
        }

        private static IReadOnlyDictionary<string, AgentSkill> LoadSkills()
        {
            var skills = new Dictionary<string, AgentSkill>(StringComparer.OrdinalIgnoreCase);
            var asm = typeof(AgentSkillRegistry).Assembly;
            foreach (var resource in asm.GetManifestResourceNames())
            {
                if (!resource.StartsWith(ResourcePrefix, StringComparison.Ordinal) ||
                    !resource.EndsWith(ResourceSuffix, StringComparison.OrdinalIgnoreCase))
                    continue;

                using var stream = asm.GetManifestResourceStream(resource);
                if (stream == null) continue;
                using var reader = new StreamReader(stream, Encoding.UTF8);
                var content = reader.ReadToEnd();

                var name = resource[ResourcePrefix.Length..^ResourceSuffix.Length];
                var description = content.Split('\n').Select(l => l.Trim().TrimStart('#').Trim())
                    .FirstOrDefault(l => l.Length > 0) ?? "";
                skills[name] = new AgentSkill(name, description, content);
            }
            return skills;
        }
    }
}
