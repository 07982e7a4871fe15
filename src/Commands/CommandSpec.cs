using System;
using TalroTix.Rules;

namespace TalroTix.Commands
{
    /// <summary>
    /// A dispatcher command: the permission it needs, the handler method called by reflection
    /// (Namespace.HandlerName.MethodName) and how its result becomes feedback.
    /// </summary>
    public class CommandSpec
    {
        public string CommandName { get; set; }
        public OperationType RequiredPermission { get; set; }
        public string Namespace { get; set; }
        public string HandlerName { get; set; }
        public string MethodName { get; set; }
        public Func<CommandResult, string> GenerateFeedback { get; set; }
    }
}
