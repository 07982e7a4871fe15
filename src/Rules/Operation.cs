/*
 * Lists the operations that access rules govern, and the allow or deny outcome a rule yields.
 */
using TalroTix.MQTT;
using TalroTix.Projects;
using TalroTix.Routes.Base;
using TalroTix.Users;

namespace TalroTix.Rules;

/// <summary>
/// Values are implicit, so each member's integer follows its position; inserting a member mid-list
/// shifts every later value, while ActionManagementRun was added at the end.
/// </summary>
public enum OperationType
{
    Subscribe,
    SubscribeSys,
    Publish,
    PublishSys,
    UserManagementCreation,
    UserManagementPasswordChange,
    UserManagementUpdate,
    UserManagementRemove,
    UserManagementRead,
    AssetManagementCreation,
    AssetManagementUpdate,
    AssetManagementRemove,
    AssetManagementRead,
    AssetManagementStart,
    AssetManagementStop,
    AssetManagementPolicySet,
    AssetManagementNameSet,
    AssetManagementConfigLoad,
    AssetManagementConfigSave,
    ActionManagementCreation,
    ActionManagementRemove,
    SystemConfiguration,
    LogManagementCreation,
    LogManagementUpdate,
    LogManagementRemove,
    LogManagementRead,
    CommandCall,
    ShellCommand,
    RuleManagementCreation,
    RuleManagementRemove,
    ModelManagementCreation,
    ModelManagementRemove,
    RouteManagementCreation,
    RouteManagementRemove,
    ActionManagementRun
}

/// <summary>
/// ALLOW is listed first, so it is the enum's default value of zero.
/// </summary>
public enum Result
{
    ALLOW,
    DENY
}
