/*
 * Holds two enums: the kinds of value transformation, and the events that can trigger processing.
 */
using System.Text.Json.Serialization;

namespace TalroTix.LOT;

public enum TransformationKind
{
    Filter,
    Trim,          // Trimming textual character
    Replace,       // Replacing pattern 
    SplitCsv
}
/// <summary>
/// Explicit values pin each member's integer, so reordering the list keeps stored numbers valid.
/// </summary>
public enum triggerType
  {
      CYCLIC = 0,
      TOPIC_PUBLISH = 1,
      TOPIC_PUBLISH_CHANGED = 2,
      DATE_TIME = 3,
      CALLED = 4,
      ROUTE_TIME_TRIGGER = 5,
      ROUTE_QUERY_TRIGGER = 6
  }
