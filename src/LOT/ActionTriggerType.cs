/*
 * Lists what starts an action: a topic message or startup.
 */
using TalroTix.LOT;

namespace TalroTix.LOT;

public enum ActionTriggerType
{
    OnTopic,
    OnStart
}  
