/*
 * Three AST node types each carry one string setting for a trigger: a topic, an interval or a
 * time.
 */
using TalroTix.LOT;

namespace TalroTix.LOT
{
    public class EventTrigger : ASTNode
    {
        public string Topic { get; set; }
    }

    public class CyclicTrigger : ASTNode
    {
        public string Interval { get; set; }
    }

    public class ScheduledTrigger : ASTNode
    {
        public string Time { get; set; }
    }
}
