/*
 * Lists the kinds of entities a project can contain.
 */
namespace TalroTix.Projects;

public enum LotEntityType
{
    Model,
    Action,
    Route,
    Rule,
    Python,
    Theme,
    Panel
}
