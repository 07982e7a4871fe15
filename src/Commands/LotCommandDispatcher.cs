/*
 * Turns a command token and its argument string into a call on a static handler method that is
 * found by reflection, then replies with HTML feedback. GetCommandSpecs builds the table of specs:
 * a permission, where the handler lives, and a feedback formatter. Initialize stores that table in
 * the shared static field, and DispatchAsync needs this to have happened first. DispatchAsync
 * looks up the spec, finds the requesting user in MQTTUsers and checks the permission. It then
 * wraps the handler call in an audit begin/end pair, auto-commits entity changes into the active
 * project, and formats and sends the feedback to baseTopic. The Format helpers build inline-styled
 * HTML and HtmlEncode the message and error text they insert, and HtmlFeedbackToPlain flattens
 * that HTML to one line for logs.
 */
using TalroTix.Actions;
using TalroTix.Models;
using TalroTix.Routes;
using TalroTix.Routes.AI;
using TalroTix.Rules;
using TalroTix.Station;
using TalroTix.Projects;
using TalroTix.Users;
using TalroTix.Python;
using TalroTix.Visus;
using TalroTix.VoT;
using TalroTix.Helpers;
using TalroTix.Licensing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Threading.Tasks;
using Serilog;

namespace TalroTix.Commands
{
    /// <summary>
    /// Has no instance state; its only mutable field is _commandSpecs, which Initialize sets and
    /// DispatchAsync reads.
    /// </summary>
    public static class LotCommandDispatcher
    {
        /// <summary>
        /// The spec table that DispatchAsync reads. It stays null until Initialize runs, so a
        /// dispatch before that throws a NullReferenceException at the TryGetValue call, and the
        /// exception leaves DispatchAsync without any reply being sent.
        /// </summary>
        private static Dictionary<string, CommandSpec> _commandSpecs;

        /// <summary>
        /// Builds a new dictionary on every call, keyed by the exact token the caller sends,
        /// leading dash or dashes included. The default string comparer makes lookups
        /// case-sensitive, so '-addroute' counts as unknown. Each spec pairs a permission with the
        /// namespace, class and public static method that ExecuteHandlerMethod resolves by name,
        /// plus a lambda that turns the CommandResult into HTML. CommandName is only a label for
        /// audit records and action logs and need not match MethodName; for example, -addPanel
        /// calls AddVisu.
        /// </summary>
        public static Dictionary<string, CommandSpec> GetCommandSpecs()
        {
            var commandSpecs = new Dictionary<string, CommandSpec>();

            // Each command picks its own failure formatter. Most creation commands use
            // FormatErrorFeedback, which can show parser errors, a source line and suggestions
            // carried in the result. Removals use the one-line FormatSimpleErrorFeedback, which
            // shows only Message.
            commandSpecs["-removeRoute"] = new CommandSpec
            {
                CommandName = "RemoveRoute",
                RequiredPermission = OperationType.RouteManagementRemove,
                Namespace = "TalroTix.Routes",
                HandlerName = "RouteHandler",
                MethodName = "RemoveRoute",
                GenerateFeedback = (result) => result.Success
                    ? FormatSuccessFeedback($"Route '{result.Message}' removed successfully!")
                    : FormatSimpleErrorFeedback($"Failed to remove route. {result.Message}")
            };

            // The success text quotes result.Message as the route name. When a handler returns a
            // plain bool instead of a CommandResult, ExecuteHandlerMethod copies the argument into
            // Message, so the text then shows the raw argument; for example, true for argument
            // 'line1' reads Route 'line1' added successfully!
            commandSpecs["-addRoute"] = new CommandSpec
            {
                CommandName = "AddRoute",
                RequiredPermission = OperationType.RouteManagementCreation,
                Namespace = "TalroTix.Routes",
                HandlerName = "RouteHandler",
                MethodName = "AddRoute",
                GenerateFeedback = (result) => result.Success
                    ? FormatSuccessFeedback($"Route '{result.Message}' added successfully!")
                    : FormatErrorFeedback("Failed to add Route", result)
            };

            // This requires RouteManagementRemove, the same permission as removing a single route.
            commandSpecs["-removeAllRoutes"] = new CommandSpec
            {
                CommandName = "RemoveAllRoutes",
                RequiredPermission = OperationType.RouteManagementRemove,
                Namespace = "TalroTix.Routes",
                HandlerName = "RouteHandler",
                MethodName = "RemoveAllRoutes",
                GenerateFeedback = (result) => result.Success
                    ? FormatSuccessFeedback($"All routes removed successfully!")
                    : FormatSimpleErrorFeedback($"Failed to remove all routes. {result.Message}")
            };

            // Model creation is also the permission that -loadFolder checks further down, so any
            // user who may add a model may also load a folder.
            commandSpecs["-addModel"] = new CommandSpec
            {
                CommandName = "AddModel",
                RequiredPermission = OperationType.ModelManagementCreation,
                Namespace = "TalroTix.Models",
                HandlerName = "ModelHandler",
                MethodName = "AddModel",
                GenerateFeedback = (result) => result.Success
                    ? FormatSuccessFeedback($"Model '{result.Message}' added successfully!")
                    : FormatErrorFeedback("Failed to add Model", result)
            };

            // Unlike -removeRoute, the success text takes the model name from EntityName rather
            // than Message, so it depends on the handler filling EntityName. A non-empty
            // EntityName is also the name TryAutoCommit commits under.
            commandSpecs["-removeModel"] = new CommandSpec
            {
                CommandName = "RemoveModel",
                RequiredPermission = OperationType.ModelManagementRemove,
                Namespace = "TalroTix.Models",
                HandlerName = "ModelHandler",
                MethodName = "RemoveModel",
                GenerateFeedback = (result) => result.Success
                    ? FormatSuccessFeedback($"Model '{result.EntityName}' removed successfully!")
                    : FormatSimpleErrorFeedback($"Failed to remove model. {result.Message}")
            };

            // Each remove-all command reuses a single-item remove permission. No remove-all token
            // appears in the TryAutoCommit switch, so no auto-commit follows a bulk removal.
            commandSpecs["-removeAllModels"] = new CommandSpec
            {
                CommandName = "RemoveAllModels",
                RequiredPermission = OperationType.ModelManagementRemove,
                Namespace = "TalroTix.Models",
                HandlerName = "ModelHandler",
                MethodName = "RemoveAllModels",
                GenerateFeedback = (result) => result.Success
                    ? FormatSuccessFeedback($"All models removed successfully!")
                    : FormatSimpleErrorFeedback($"Failed to remove all models. {result.Message}")
            };

            // Rule commands are served by the PermissionRules class, the same class DispatchAsync
            // calls for its permission check before any handler runs.
            commandSpecs["-addRule"] = new CommandSpec
            {
                CommandName = "AddRule",
                RequiredPermission = OperationType.RuleManagementCreation,
                Namespace = "TalroTix.Rules",
                HandlerName = "PermissionRules",
                MethodName = "AddRule",
                GenerateFeedback = (result) => result.Success
                    ? FormatSuccessFeedback($"Rule '{result.Message}' added successfully!")
                    : FormatErrorFeedback("Failed to add Rule", result)
            };

            commandSpecs["-removeRule"] = new CommandSpec
            {
                CommandName = "RemoveRule",
                RequiredPermission = OperationType.RuleManagementRemove,
                Namespace = "TalroTix.Rules",
                HandlerName = "PermissionRules",
                MethodName = "RemoveRule",
                GenerateFeedback = (result) => result.Success
                    ? FormatSuccessFeedback($"Rule '{result.Message}' removed successfully!")
                    : FormatSimpleErrorFeedback($"Failed to remove rule. {result.Message}")
            };

            // The success texts for creating, removing and running an action all take the name
            // from EntityName, not from Message.
            commandSpecs["-addAction"] = new CommandSpec
            {
                CommandName = "AddAction",
                RequiredPermission = OperationType.ActionManagementCreation,
                Namespace = "TalroTix.Actions",
                HandlerName = "ActionHandler",
                MethodName = "AddAction",
                GenerateFeedback = (result) => result.Success
                    ? FormatSuccessFeedback($"Action '{result.EntityName}' added successfully!")
                    : FormatErrorFeedback("Failed to add Action", result)
            };

            commandSpecs["-removeAction"] = new CommandSpec
            {
                CommandName = "RemoveAction",
                RequiredPermission = OperationType.ActionManagementRemove,
                Namespace = "TalroTix.Actions",
                HandlerName = "ActionHandler",
                MethodName = "RemoveAction",
                GenerateFeedback = (result) => result.Success
                    ? FormatSuccessFeedback($"Action '{result.EntityName}' removed successfully!")
                    : FormatSimpleErrorFeedback($"Failed to remove action. {result.Message}")
            };

            // On failure, the rich formatter is used only when Errors has entries. With an empty
            // list the reply is the single line 'Failed to run Action.' followed by Message.
            commandSpecs["-runAction"] = new CommandSpec
            {
                CommandName = "RunAction",
                RequiredPermission = OperationType.ActionManagementRun,
                Namespace = "TalroTix.Actions",
                HandlerName = "ActionHandler",
                MethodName = "RunAction",
                GenerateFeedback = (result) => result.Success
                    ? FormatSuccessFeedback($"Action '{result.EntityName}' run successfully!")
                    : (result.Errors.Any()
                        ? FormatErrorFeedback("Failed to run Action", result)
                        : FormatSimpleErrorFeedback($"Failed to run Action. {result.Message}"))
            };

            // The diagnostic and trace switches need only the general CommandCall permission. The
            // trace success text is the handler's Message alone, so the handler's wording is the
            // whole confirmation.
            commandSpecs["-lotDiagnostic"] = new CommandSpec
            {
                CommandName = "LotDiagnostic",
                RequiredPermission = OperationType.CommandCall,
                Namespace = "TalroTix.Helpers",
                HandlerName = "Diagnostic",
                MethodName = "ChangeDiagnostic",
                GenerateFeedback = (result) => result.Success
                    ? FormatSuccessFeedback($"LOT Diagnostic changed successfully!")
                    : FormatSimpleErrorFeedback($"Failed to change LOT Diagnostic. {result.Message}")
            };

            commandSpecs["-actionTrace"] = new CommandSpec
            {
                CommandName = "ActionTrace",
                RequiredPermission = OperationType.CommandCall,
                Namespace = "TalroTix.Helpers",
                HandlerName = "ActionTracer",
                MethodName = "ChangeTrace",
                GenerateFeedback = (result) => result.Success
                    ? FormatSuccessFeedback($"{result.Message}")
                    : FormatSimpleErrorFeedback($"Failed to change Action Trace. {result.Message}")
            };

            commandSpecs["-removeAllActions"] = new CommandSpec
            {
                CommandName = "RemoveAllActions",
                RequiredPermission = OperationType.ActionManagementRemove,
                Namespace = "TalroTix.Actions",
                HandlerName = "ActionHandler",
                MethodName = "RemoveAllActions",
                GenerateFeedback = (result) => result.Success
                    ? FormatSuccessFeedback($"All actions removed successfully!")
                    : FormatSimpleErrorFeedback($"Failed to remove all actions. {result.Message}")
            };

            // Python, theme and panel commands that create, change or remove reuse the
            // ActionManagementCreation and ActionManagementRemove permissions. This table defines
            // no separate permission for them.
            commandSpecs["-addPython"] = new CommandSpec
            {
                CommandName = "AddPython",
                RequiredPermission = OperationType.ActionManagementCreation,
                Namespace = "TalroTix.Python",
                HandlerName = "PythonExecutor",
                MethodName = "AddPython",
                GenerateFeedback = (result) => result.Success
                    ? FormatSuccessFeedback($"Python script '{result.Message}' added successfully!")
                    : FormatErrorFeedback("Failed to add Python script", result)
            };

            // CommandName here differs from both the token and MethodName. Only MethodName has to
            // match a real method; the token is the lookup key and CommandName is the label used
            // in audit and log entries.
            commandSpecs["-removePython"] = new CommandSpec
            {
                CommandName = "RemovePythonCode",
                RequiredPermission = OperationType.ActionManagementRemove,
                Namespace = "TalroTix.Python",
                HandlerName = "PythonExecutor",
                MethodName = "RemovePython",
                GenerateFeedback = (result) => result.Success
                    ? FormatSuccessFeedback($"Python script '{result.Message}' removed successfully!")
                    : FormatSimpleErrorFeedback($"Failed to remove Python script. {result.Message}")
            };

            // Installing a package and listing installed packages below both check
            // ActionManagementCreation.
            commandSpecs["-installPythonPackage"] = new CommandSpec
            {
                CommandName = "InstallPythonPackage",
                RequiredPermission = OperationType.ActionManagementCreation,
                Namespace = "TalroTix.Python",
                HandlerName = "PythonExecutor",
                MethodName = "InstallPythonPackageCommand",
                GenerateFeedback = (result) => result.Success
                    ? FormatSuccessFeedback($"Python package '{result.Message}' installed successfully!")
                    : FormatSimpleErrorFeedback($"Failed to install Python package. {result.Message}")
            };

            // Specs that return result.Message directly send the handler's text as the feedback
            // with no wrapper div and no HtmlEncode, so any markup or line breaks the handler
            // produced reach the client unchanged. The list, status and code commands further down
            // follow the same pattern.
            commandSpecs["-listPythonPackages"] = new CommandSpec
            {
                CommandName = "GetInstalledPythonPackages",
                RequiredPermission = OperationType.ActionManagementCreation,
                Namespace = "TalroTix.Python",
                HandlerName = "PythonExecutor",
                MethodName = "GetInstalledPythonPackages",
                GenerateFeedback = (result) => result.Success
                    ? result.Message
                    : FormatSimpleErrorFeedback($"Failed to list Python packages. {result.Message}")
            };

            commandSpecs["-removeAllPythonScripts"] = new CommandSpec
            {
                CommandName = "RemoveAllPythonScripts",
                RequiredPermission = OperationType.ActionManagementRemove,
                Namespace = "TalroTix.Python",
                HandlerName = "PythonExecutor",
                MethodName = "RemoveAllPythonScripts",
                GenerateFeedback = (result) => result.Success
                    ? FormatSuccessFeedback($"All Python scripts removed successfully!")
                    : FormatSimpleErrorFeedback($"Failed to remove all Python scripts. {result.Message}")
            };

            // Theme commands go to ThemeHandler in the VoT namespace. For added themes,
            // TryAutoCommit later reads the compiled source from ThemeHandler.CompiledThemes.
            commandSpecs["-addTheme"] = new CommandSpec
            {
                CommandName = "AddTheme",
                RequiredPermission = OperationType.ActionManagementCreation,
                Namespace = "TalroTix.VoT",
                HandlerName = "ThemeHandler",
                MethodName = "AddTheme",
                GenerateFeedback = (result) => result.Success
                    ? FormatSuccessFeedback($"Theme '{result.Message}' added successfully!")
                    : FormatErrorFeedback("Failed to add Theme", result)
            };

            commandSpecs["-removeTheme"] = new CommandSpec
            {
                CommandName = "RemoveTheme",
                RequiredPermission = OperationType.ActionManagementRemove,
                Namespace = "TalroTix.VoT",
                HandlerName = "ThemeHandler",
                MethodName = "RemoveTheme",
                GenerateFeedback = (result) => result.Success
                    ? FormatSuccessFeedback($"Theme '{result.Message}' removed successfully!")
                    : FormatSimpleErrorFeedback($"Failed to remove theme. {result.Message}")
            };

            commandSpecs["-removeAllThemes"] = new CommandSpec
            {
                CommandName = "RemoveAllThemes",
                RequiredPermission = OperationType.ActionManagementRemove,
                Namespace = "TalroTix.VoT",
                HandlerName = "ThemeHandler",
                MethodName = "RemoveAllThemes",
                GenerateFeedback = (result) => result.Success
                    ? FormatSuccessFeedback($"All themes removed successfully!")
                    : FormatSimpleErrorFeedback($"Failed to remove all themes. {result.Message}")
            };

            commandSpecs["-listThemes"] = new CommandSpec
            {
                CommandName = "ListThemes",
                RequiredPermission = OperationType.CommandCall,
                Namespace = "TalroTix.VoT",
                HandlerName = "ThemeHandler",
                MethodName = "ListThemes",
                GenerateFeedback = (result) => result.Success
                    ? FormatSuccessFeedback($"{result.Message}")
                    : FormatSimpleErrorFeedback($"Failed to list themes. {result.Message}")
            };

            // The key, not CommandName or MethodName, is what the TryAutoCommit switch matches.
            // Renaming a panel, theme or entity token here therefore also means updating that
            // switch, or commits stop silently.
            commandSpecs["-addPanel"] = new CommandSpec
            {
                CommandName = "AddPanel",
                RequiredPermission = OperationType.ActionManagementCreation,
                Namespace = "TalroTix.Visus",
                HandlerName = "VisusHandler",
                MethodName = "AddVisu",
                GenerateFeedback = (result) => result.Success
                    ? FormatSuccessFeedback($"Panel '{result.Message}' added successfully!")
                    : FormatErrorFeedback("Failed to add Panel", result)
            };

            commandSpecs["-removePanel"] = new CommandSpec
            {
                CommandName = "RemovePanel",
                RequiredPermission = OperationType.ActionManagementRemove,
                Namespace = "TalroTix.Visus",
                HandlerName = "VisusHandler",
                MethodName = "RemoveVisu",
                GenerateFeedback = (result) => result.Success
                    ? FormatSuccessFeedback($"Panel '{result.Message}' removed successfully!")
                    : FormatSimpleErrorFeedback($"Failed to remove panel. {result.Message}")
            };

            commandSpecs["-listPanels"] = new CommandSpec
            {
                CommandName = "ListPanels",
                RequiredPermission = OperationType.CommandCall,
                Namespace = "TalroTix.Visus",
                HandlerName = "VisusHandler",
                MethodName = "ListPanels",
                GenerateFeedback = (result) => result.Success ? FormatSuccessFeedback($"{result.Message}") : FormatSimpleErrorFeedback($"Failed to list panels. {result.Message}")
            };
            // On success the panel source is returned raw as Message. TryAutoCommit calls this
            // same GetVisuCode method directly to get the source it writes back for panel changes.
            commandSpecs["-panelCode"] = new CommandSpec
            {
                CommandName = "GetPanelCode",
                RequiredPermission = OperationType.CommandCall,
                Namespace = "TalroTix.Visus",
                HandlerName = "VisusHandler",
                MethodName = "GetVisuCode",
                GenerateFeedback = (result) => result.Success
                    ? result.Message
                    : FormatErrorFeedback("Failed to get panel code", result)
            };

            // TryAutoCommit maps state updates, file deployment and refresh all to a panel change.
            // After success each of them commits the current panel code even though no panel was
            // added or removed.
            commandSpecs["-updateVisuState"] = new CommandSpec
            {
                CommandName = "UpdateVisuState",
                RequiredPermission = OperationType.ActionManagementCreation,
                Namespace = "TalroTix.Visus",
                HandlerName = "VisusHandler",
                MethodName = "UpdateVisuStateCommand",
                GenerateFeedback = (result) => result.Success
                    ? FormatSuccessFeedback($"{result.Message}")
                    : FormatSimpleErrorFeedback($"Failed to update panel state. {result.Message}")
            };

            commandSpecs["-addVisuFile"] = new CommandSpec
            {
                CommandName = "AddVisuFile",
                RequiredPermission = OperationType.ActionManagementCreation,
                Namespace = "TalroTix.Visus",
                HandlerName = "VisusHandler",
                MethodName = "AddVisuFile",
                GenerateFeedback = (result) => result.Success
                    ? FormatSuccessFeedback($"{result.Message}")
                    : FormatErrorFeedback("Failed to deploy visu file", result)
            };

            // Refresh needs only CommandCall, yet it still triggers the panel auto-commit
            // described above when a project is active.
            commandSpecs["-refreshVisu"] = new CommandSpec
            {
                CommandName = "RefreshVisu",
                RequiredPermission = OperationType.CommandCall,
                Namespace = "TalroTix.Visus",
                HandlerName = "VisusHandler",
                MethodName = "RefreshVisu",
                GenerateFeedback = (result) => result.Success ? FormatSuccessFeedback($"{result.Message}") : FormatSimpleErrorFeedback($"Failed to refresh panels. {result.Message}")
            };

            // All three group-membership commands need UserManagementUpdate, including the
            // read-only listing. The handler writes the message and the feedback only wraps or
            // echoes it.
            commandSpecs["-addUserToGroup"] = new CommandSpec
            {
                CommandName = "AddUserToGroup",
                RequiredPermission = OperationType.UserManagementUpdate,
                Namespace = "TalroTix.Users",
                HandlerName = "UserGroupCommands",
                MethodName = "AddUserToGroupCommand",
                GenerateFeedback = (result) => result.Success
                    ? FormatSuccessFeedback($"{result.Message}")
                    : FormatSimpleErrorFeedback($"Failed to add user to group. {result.Message}")
            };
            commandSpecs["-removeUserFromGroup"] = new CommandSpec
            {
                CommandName = "RemoveUserFromGroup",
                RequiredPermission = OperationType.UserManagementUpdate,
                Namespace = "TalroTix.Users",
                HandlerName = "UserGroupCommands",
                MethodName = "RemoveUserFromGroupCommand",
                GenerateFeedback = (result) => result.Success
                    ? FormatSuccessFeedback($"{result.Message}")
                    : FormatSimpleErrorFeedback($"Failed to remove user from group. {result.Message}")
            };

            commandSpecs["-listUserGroups"] = new CommandSpec
            {
                CommandName = "ListUserGroups",
                RequiredPermission = OperationType.UserManagementUpdate,
                Namespace = "TalroTix.Users",
                HandlerName = "UserGroupCommands",
                MethodName = "ListUserGroupsCommand",
                GenerateFeedback = (result) => result.Success
                    ? result.Message
                    : FormatSimpleErrorFeedback($"Failed to list user groups. {result.Message}")
            };
            // The feedback tells a plain add apart from an add that also loaded the project. The
            // handler signals the second case with a warning that starts with [addWithLoad].
            commandSpecs["-addProject"] = new CommandSpec
            {
                CommandName = "AddProject",
                RequiredPermission = OperationType.SystemConfiguration,
                Namespace = "TalroTix.Projects",
                HandlerName = "ProjectManager",
                MethodName = "AddProject",
                GenerateFeedback = (result) => {
                    // A failed add returns here, before Warnings is examined, so the warnings of a
                    // failed add never reach the client.
                    if (!result.Success)
                        return FormatSimpleErrorFeedback($"Failed to add project. {result.Message}");

                    // Check if project was loaded via addWithLoad
                    var loadWarning = result.Warnings?.FirstOrDefault(w => w != null && w.StartsWith("[addWithLoad]", StringComparison.Ordinal));
                    // The prefix match is ordinal and case-sensitive, and FirstOrDefault takes the
                    // first matching warning. Null entries are skipped by the w != null test. A
                    // null Warnings list yields null through the ?. operator, which leads to the
                    // plain success text.
                    if (loadWarning != null)
                    {
                        // Extract the load result from the warning prefix
                        var loadMsg = loadWarning.Substring("[addWithLoad]".Length);
                        // The details are every warning after the first entry, joined by single
                        // spaces and led by one space. For example, Warnings ['[addWithLoad]3
                        // models loaded', 'a', 'b'] with Message 'Plant' gives: Project 'Plant'
                        // added and loaded. 3 models loaded a b
                        var details = result.Warnings.Count > 1 ? " " + string.Join(" ", result.Warnings.Skip(1)) : "";
                        return FormatSuccessFeedback($"Project '{result.Message}' added and loaded. {loadMsg}{details}");
                    }
                    return FormatSuccessFeedback($"Project '{result.Message}' added successfully!");
                }
            };
            commandSpecs["-removeProject"] = new CommandSpec
            {
                CommandName = "RemoveProject",
                RequiredPermission = OperationType.SystemConfiguration,
                Namespace = "TalroTix.Projects",
                HandlerName = "ProjectManager",
                MethodName = "RemoveProject",
                GenerateFeedback = (result) => result.Success
                    ? FormatSuccessFeedback($"Project '{result.Message}' removed successfully!")
                    : FormatSimpleErrorFeedback($"Failed to remove project. {result.Message}")
            };
            // Load, unload, duplicate, checkout and pull all require SystemConfiguration. Load is
            // the only one whose failure goes through FormatErrorFeedback, so its parse errors can
            // show line and suggestion details.
            commandSpecs["-loadProject"] = new CommandSpec
            {
                CommandName = "LoadProject",
                RequiredPermission = OperationType.SystemConfiguration,
                Namespace = "TalroTix.Projects",
                HandlerName = "ProjectManager",
                MethodName = "LoadProject",
                GenerateFeedback = (result) => result.Success
                    ? FormatSuccessFeedback($"{result.Message}")
                    : FormatErrorFeedback("Failed to load project", result)
            };

            commandSpecs["-unloadProject"] = new CommandSpec
            {
                CommandName = "UnloadProject",
                RequiredPermission = OperationType.SystemConfiguration,
                Namespace = "TalroTix.Projects",
                HandlerName = "ProjectManager",
                MethodName = "UnloadProject",
                GenerateFeedback = (result) => result.Success
                    ? FormatSuccessFeedback($"{result.Message}")
                    : FormatSimpleErrorFeedback($"Failed to unload project. {result.Message}")
            };

            commandSpecs["-listProjects"] = new CommandSpec
            {
                CommandName = "ListProjects",
                RequiredPermission = OperationType.CommandCall,
                Namespace = "TalroTix.Projects",
                HandlerName = "ProjectManager",
                MethodName = "ListProjects",
                GenerateFeedback = (result) => result.Success
                    ? result.Message
                    : FormatSimpleErrorFeedback($"Failed to list projects. {result.Message}")
            };

            // Folder loading needs ModelManagementCreation rather than SystemConfiguration. Both
            // success and failure go to FormatFolderLoadFeedback, which sorts the Warnings entries
            // by their ⚠ and ✓ prefixes.
            commandSpecs["-loadFolder"] = new CommandSpec
            {
                CommandName = "LoadFolder",
                RequiredPermission = OperationType.ModelManagementCreation,
                Namespace = "TalroTix.Projects",
                HandlerName = "FolderLoader",
                MethodName = "LoadFolder",
                GenerateFeedback = (result) =>
                    FormatFolderLoadFeedback(result)
            };

            commandSpecs["-duplicateProject"] = new CommandSpec
            {
                CommandName = "DuplicateProject",
                RequiredPermission = OperationType.SystemConfiguration,
                Namespace = "TalroTix.Projects",
                HandlerName = "ProjectManager",
                MethodName = "DuplicateProject",
                GenerateFeedback = (result) => result.Success
                    ? FormatSuccessFeedback(result.Message)
                    : FormatSimpleErrorFeedback($"Failed to duplicate project. {result.Message}")
            };

            commandSpecs["-projectCheckout"] = new CommandSpec
            {
                CommandName = "ProjectCheckout",
                RequiredPermission = OperationType.SystemConfiguration,
                Namespace = "TalroTix.Projects",
                HandlerName = "ProjectManager",
                MethodName = "ProjectCheckout",
                GenerateFeedback = (result) => result.Success
                    ? FormatSuccessFeedback(result.Message)
                    : FormatSimpleErrorFeedback($"Failed to checkout. {result.Message}")
            };

            commandSpecs["-projectPull"] = new CommandSpec
            {
                CommandName = "ProjectPull",
                RequiredPermission = OperationType.SystemConfiguration,
                Namespace = "TalroTix.Projects",
                HandlerName = "ProjectManager",
                MethodName = "ProjectPull",
                GenerateFeedback = (result) => result.Success
                    ? FormatSuccessFeedback(result.Message)
                    : FormatSimpleErrorFeedback($"Failed to pull. {result.Message}")
            };

            commandSpecs["-projectStatus"] = new CommandSpec
            {
                CommandName = "ProjectStatus",
                RequiredPermission = OperationType.CommandCall,
                Namespace = "TalroTix.Projects",
                HandlerName = "ProjectManager",
                MethodName = "ProjectStatus",
                GenerateFeedback = (result) => result.Success
                    ? result.Message
                    : FormatSimpleErrorFeedback($"Failed to get project status. {result.Message}")
            };

            commandSpecs["-getProject"] = new CommandSpec
            {
                CommandName = "GetProject",
                RequiredPermission = OperationType.CommandCall,
                Namespace = "TalroTix.Projects",
                HandlerName = "ProjectManager",
                MethodName = "GetProject",
                GenerateFeedback = (result) => result.Success
                    ? FormatSuccessFeedback(result.Message)
                    : FormatSimpleErrorFeedback($"Failed to export project. {result.Message}")
            };

            // Needs SystemConfiguration, whereas the route listing and status queries further down
            // need only CommandCall.
            commandSpecs["-checkActionUsage"] = new CommandSpec
            {
                CommandName = "CheckActionUsage",
                RequiredPermission = OperationType.SystemConfiguration,
                Namespace = "TalroTix.Routes",
                HandlerName = "RouteEventController",
                MethodName = "GetActionUsageReport",
                GenerateFeedback = (result) => result.Success
                    ? result.Message
                    : FormatSimpleErrorFeedback($"Failed to get action usage report. {result.Message}")
            };

            // The license tokens use two leading dashes, so the caller must send
            // '--show-instance-key' exactly. All three license commands need only CommandCall.
            commandSpecs["--show-instance-key"] = new CommandSpec
            {
                CommandName = "ShowInstanceKey",
                RequiredPermission = OperationType.CommandCall,
                Namespace = "TalroTix.Licensing",
                HandlerName = "LicenseManager",
                MethodName = "GetInstanceKey",
                GenerateFeedback = (result) => result.Success
                    ? FormatSuccessFeedback($"ClientInstanceKey: {result.Message}")
                    : FormatSimpleErrorFeedback($"Failed to get instance key. {result.Message}")
            };

            commandSpecs["--load-license"] = new CommandSpec
            {
                CommandName = "LoadLicense",
                RequiredPermission = OperationType.CommandCall,
                Namespace = "TalroTix.Licensing",
                HandlerName = "LicenseManager",
                MethodName = "LoadAndValidateLicense",
                GenerateFeedback = (result) => result.Success
                    ? FormatSuccessFeedback($"License loaded and validated successfully! {result.Message}")
                    : FormatSimpleErrorFeedback($"Failed to load license. {result.Message}")
            };

            commandSpecs["--install-license"] = new CommandSpec
            {
                CommandName = "InstallLicense",
                RequiredPermission = OperationType.CommandCall,
                Namespace = "TalroTix.Licensing",
                HandlerName = "LicenseManager",
                MethodName = "InstallLicenseFromBase64",
                GenerateFeedback = (result) => result.Success
                    ? FormatSuccessFeedback($"License installed successfully! {result.Message}")
                    : FormatSimpleErrorFeedback($"Failed to install license. {result.Message}")
            };

            // The connection status, route listing, route code and template listing commands all
            // go to RouteHandler with CommandCall. Of these, only -routeCode sends its failure
            // through FormatErrorFeedback.
            commandSpecs["-connectionStatus"] = new CommandSpec
            {
                CommandName = "ConnectionStatus",
                RequiredPermission = OperationType.CommandCall,
                Namespace = "TalroTix.Routes",
                HandlerName = "RouteHandler",
                MethodName = "GetConnectionStatus",
                GenerateFeedback = (result) => result.Success
                    ? result.Message
                    : FormatSimpleErrorFeedback($"Failed to get connection status. {result.Message}")
            };

            commandSpecs["-listRoutes"] = new CommandSpec
            {
                CommandName = "ListRoutes",
                RequiredPermission = OperationType.CommandCall,
                Namespace = "TalroTix.Routes",
                HandlerName = "RouteHandler",
                MethodName = "ListRoutes",
                GenerateFeedback = (result) => result.Success
                    ? result.Message
                    : FormatSimpleErrorFeedback($"Failed to list routes. {result.Message}")
            };

            commandSpecs["-routeCode"] = new CommandSpec
            {
                CommandName = "GetRouteTemplate",
                RequiredPermission = OperationType.CommandCall,
                Namespace = "TalroTix.Routes",
                HandlerName = "RouteHandler",
                MethodName = "GetRouteTemplate",
                GenerateFeedback = (result) => result.Success
                    ? result.Message
                    : FormatErrorFeedback("Failed to get route template", result)
            };

            // The feedback is result.Message for both success and failure, with no wrapper, so the
            // handler's text alone has to tell the client which case happened.
            commandSpecs["-checkRouteConnection"] = new CommandSpec
            {
                CommandName = "CheckRouteConnection",
                RequiredPermission = OperationType.CommandCall,
                Namespace = "TalroTix.Routes",
                HandlerName = "RouteHandler",
                MethodName = "CheckRouteConnection",
                GenerateFeedback = (result) => result.Message
            };

            commandSpecs["-listTemplates"] = new CommandSpec
            {
                CommandName = "ListTemplates",
                RequiredPermission = OperationType.CommandCall,
                Namespace = "TalroTix.Routes",
                HandlerName = "RouteHandler",
                MethodName = "GetAllRouteTemplatesJson",
                GenerateFeedback = (result) => result.Success
                    ? result.Message
                    : FormatSimpleErrorFeedback($"Failed to list templates. {result.Message}")
            };

            // ExecuteHandlerMethod joins Namespace and HandlerName with a dot, so this resolves
            // the type TalroTix.Routes.AI.LlmProviderDiscovery.
            commandSpecs["-discoverAIProviders"] = new CommandSpec
            {
                CommandName = "DiscoverAIProviders",
                RequiredPermission = OperationType.CommandCall,
                Namespace = "TalroTix.Routes.AI",
                HandlerName = "LlmProviderDiscovery",
                MethodName = "DiscoverProviders",
                GenerateFeedback = (result) => result.Success
                    ? result.Message
                    : FormatSimpleErrorFeedback($"Failed to discover AI providers. {result.Message}")
            };

            commandSpecs["-getPendingStatus"] = new CommandSpec
            {
                CommandName = "GetPendingStatus",
                RequiredPermission = OperationType.CommandCall,
                Namespace = "TalroTix.Models",
                HandlerName = "DependencyManager",
                MethodName = "GetPendingStatusCommand",
                GenerateFeedback = (result) => result.Success
                    ? result.Message
                    : FormatSimpleErrorFeedback($"Failed to get pending status. {result.Message}")
            };

            // Changing environment variables or secrets needs SystemConfiguration, while listing
            // them needs only CommandCall.
            commandSpecs["-setEnv"] = new CommandSpec
            {
                CommandName = "SetEnv",
                RequiredPermission = OperationType.SystemConfiguration,
                Namespace = "TalroTix.Station",
                HandlerName = "EnvManager",
                MethodName = "SetEnvCommand",
                GenerateFeedback = (result) => result.Success
                    ? FormatSuccessFeedback($"{result.Message}")
                    : FormatSimpleErrorFeedback($"Failed to set environment variable. {result.Message}")
            };
            commandSpecs["-removeEnv"] = new CommandSpec
            {
                CommandName = "RemoveEnv",
                RequiredPermission = OperationType.SystemConfiguration,
                Namespace = "TalroTix.Station",
                HandlerName = "EnvManager",
                MethodName = "RemoveEnvCommand",
                GenerateFeedback = (result) => result.Success
                    ? FormatSuccessFeedback($"{result.Message}")
                    : FormatSimpleErrorFeedback($"Failed to remove environment variable. {result.Message}")
            };
            commandSpecs["-listEnv"] = new CommandSpec
            {
                CommandName = "ListEnv",
                RequiredPermission = OperationType.CommandCall,
                Namespace = "TalroTix.Station",
                HandlerName = "EnvManager",
                MethodName = "ListEnvCommand",
                GenerateFeedback = (result) => result.Success
                    ? result.Message
                    : FormatSimpleErrorFeedback($"Failed to list environment variables. {result.Message}")
            };
            // -setSecret is the token whose argument DispatchAsync and ExecuteHandlerMethod
            // replace with [redacted] in their log lines and in the audit details. The handler
            // still receives the real argument.
            commandSpecs["-setSecret"] = new CommandSpec
            {
                CommandName = "SetSecret",
                RequiredPermission = OperationType.SystemConfiguration,
                Namespace = "TalroTix.Station",
                HandlerName = "EnvManager",
                MethodName = "SetSecretCommand",
                GenerateFeedback = (result) => result.Success
                    ? FormatSuccessFeedback($"{result.Message}")
                    : FormatSimpleErrorFeedback($"Failed to set secret. {result.Message}")
            };
            commandSpecs["-removeSecret"] = new CommandSpec
            {
                CommandName = "RemoveSecret",
                RequiredPermission = OperationType.SystemConfiguration,
                Namespace = "TalroTix.Station",
                HandlerName = "EnvManager",
                MethodName = "RemoveSecretCommand",
                GenerateFeedback = (result) => result.Success
                    ? FormatSuccessFeedback($"{result.Message}")
                    : FormatSimpleErrorFeedback($"Failed to remove secret. {result.Message}")
            };
            commandSpecs["-listSecrets"] = new CommandSpec
            {
                CommandName = "ListSecrets",
                RequiredPermission = OperationType.CommandCall,
                Namespace = "TalroTix.Station",
                HandlerName = "EnvManager",
                MethodName = "ListSecretsCommand",
                GenerateFeedback = (result) => result.Success
                    ? result.Message
                    : FormatSimpleErrorFeedback($"Failed to list secrets. {result.Message}")
            };
            // The audit status needs only CommandCall, while querying and decrypting audit records
            // both need SystemConfiguration.
            commandSpecs["-auditStatus"] = new CommandSpec
            {
                CommandName = "AuditStatus",
                RequiredPermission = OperationType.CommandCall,
                Namespace = "TalroTix.Station",
                HandlerName = "AuditCommands",
                MethodName = "AuditStatusCommand",
                GenerateFeedback = (result) => result.Success ? result.Message : FormatSimpleErrorFeedback($"Failed to get audit status. {result.Message}")
            };
            commandSpecs["-auditQuery"] = new CommandSpec
            {
                CommandName = "AuditQuery",
                RequiredPermission = OperationType.SystemConfiguration,
                Namespace = "TalroTix.Station",
                HandlerName = "AuditCommands",
                MethodName = "AuditQueryCommand",
                GenerateFeedback = (result) => result.Success ? result.Message : FormatSimpleErrorFeedback($"Failed to query audit records. {result.Message}")
            };
            commandSpecs["-decryptAudit"] = new CommandSpec
            {
                CommandName = "DecryptAudit",
                RequiredPermission = OperationType.SystemConfiguration,
                Namespace = "TalroTix.Station",
                HandlerName = "AuditCommands",
                MethodName = "DecryptAuditCommand",
                GenerateFeedback = (result) => result.Success ? result.Message : FormatSimpleErrorFeedback($"Failed to decrypt audit log. {result.Message}")
            };

            // The caller gets its own dictionary; the only stored copy is the one Initialize
            // assigns to _commandSpecs.
            return commandSpecs;
        }

        /// <summary>
        /// Each call rebuilds every spec and swaps the field reference. A dispatch that has already
        /// fetched its spec keeps using that spec object.
        /// </summary>
        public static void Initialize()
        {
            _commandSpecs = GetCommandSpecs();
        }

        /// <summary>
        /// Handles one command from start to finish. commandName must be a key from
        /// GetCommandSpecs, argument goes to the handler unparsed, requestingUser is matched
        /// against MQTTUsers, and baseTopic receives the reply. Each of the four return paths
        /// (unknown command, unknown user, denied permission, executed command) sends exactly one
        /// response through StationRuntime.SendCloudCommandResponse.
        /// </summary>
        public static async Task DispatchAsync(string commandName, string argument, string requestingUser, string baseTopic)
        {
            // Only -setSecret is masked. The masked copy is used for this log line and for the
            // audit details, never for the handler call.
            var loggedArgument = commandName == "-setSecret" ? "[redacted]" : argument;
            Log.Information("DispatchAsync: {CommandName} with argument: {Argument}", commandName, loggedArgument);

            // The token is checked before the user, so an unknown command is rejected even for an
            // unknown user. Neither of these two rejections writes an audit record.
            if (!_commandSpecs.TryGetValue(commandName, out var commandSpec))
            {
                Log.Warning("Unknown command: {CommandName}", commandName);
                await ProvideFeedbackAsync(FormatSimpleErrorFeedback($"Unknown command: {commandName}"), baseTopic);
                return;
            }

            // The match is an exact, case-sensitive comparison of UserName. If several users share
            // a name, the first one in the list is used.
            var user = MQTTUsers.Users.FirstOrDefault(u => u.UserName == requestingUser);
            if (user == null)
            {
                Log.Warning("User not found: {RequestingUser}", requestingUser);
                await ProvideFeedbackAsync(FormatSimpleErrorFeedback($"User not found."), baseTopic);
                return;
            }

            if (!PermissionRules.CheckPermission(commandSpec.RequiredPermission, user, null, null))
            {
                Log.Warning("Permission denied for user {User} on command {CommandName}", requestingUser, commandName);
                // A denial is written as one finished audit record with success false in the
                // Authorization category, apart from the Begin/End pair that allowed commands get.
                // Both audit paths record the loopback literal as the IP address and CLI as the
                // source.
                AuditLogger.LogOperation(
                    operationName: commandSpec.CommandName,
                    operationCategory: "Authorization",
                    sourceType: "CLI",
                    operatorName: requestingUser,
                    ipAddress: "127.0.0.1",
                    success: false,
                    details: $"Permission denied for command: {commandName}");
                await ProvideFeedbackAsync(FormatSimpleErrorFeedback($"Permission denied: You are not allowed to execute {commandName}."), baseTopic);
                return;
            }

            // BeginOperation returns the id that EndOperation needs. The pair wraps only the
            // handler call, so the audit entry is closed before auto-commit and feedback
            // formatting run.
            var auditGuid = AuditLogger.BeginOperation(
                operationName: commandSpec.CommandName,
                operationCategory: "Commands",
                sourceType: "CLI",
                operatorName: requestingUser,
                ipAddress: "127.0.0.1",
                details: $"Args: {loggedArgument}");

            Log.Information("Executing command: {CommandName} for user: {User}", commandName, requestingUser);
            // ExecuteHandlerMethod catches its own exceptions and reports them as a CommandResult
            // with Success false, so control reaches EndOperation below even when the handler
            // throws.
            var result = ExecuteHandlerMethod(commandSpec.Namespace, commandSpec.HandlerName, commandSpec.MethodName, argument);

            AuditLogger.EndOperation(auditGuid, result.Success, result.Message);

            // Only successful commands are committed, and only while a project is loaded.
            // TryAutoCommit catches its own exceptions, so a failed commit changes neither the
            // result nor the reply.
            if (result.Success && ProjectManager.ActiveProject != null)
            {
                TryAutoCommit(commandName, result, argument);
            }

            // The feedback is built only from the handler result, after the commit attempt, so it
            // never says whether the commit worked.
            var feedback = commandSpec.GenerateFeedback(result);
            // The HTML is flattened to one line for the Serilog entry and the action log; the
            // client still receives the HTML version.
            var plainText = HtmlFeedbackToPlain(feedback);
            Log.Information("Generated feedback: {Feedback}", plainText);
            await LogActionAsync(commandSpec.CommandName, result, plainText);

            StationRuntime.SendCloudCommandResponse(feedback, baseTopic);
        }

        /// <summary>
        /// Finds and calls a public static method by name, then turns whatever it returns into a
        /// CommandResult. Any exception, from type lookup through invocation, is caught and
        /// returned as a failed result whose Message is 'Error: ' followed by the exception
        /// message.
        /// </summary>
        private static CommandResult ExecuteHandlerMethod(string nameSpace, string handlerName, string methodName, string argument)
        {
            try
            {
                // The check is against the method name rather than the token, so it masks the same
                // command that DispatchAsync masks.
                var loggedArgument = methodName == "SetSecretCommand" ? "[redacted]" : argument;
                Log.Information("ExecuteHandlerMethod: {Namespace}.{HandlerName}.{MethodName} with argument: {Argument}", nameSpace, handlerName, methodName, loggedArgument);

                // Resolve the handler type dynamically
                var handlerType = Type.GetType($"{nameSpace}.{handlerName}");
                // Type.GetType with a namespace-qualified name and no assembly name searches only
                // the calling assembly and the core library. Handler classes must therefore be in
                // the same assembly as this dispatcher, and a nested class is not found by a
                // dotted name.
                if (handlerType == null)
                {
                    Log.Error("Handler type not found: {Namespace}.{HandlerName}", nameSpace, handlerName);
                    return new CommandResult { Success = false, Message = $"Handler '{handlerName}' not found." };
                }

                // Get the method from the handler
                var method = handlerType.GetMethod(methodName, BindingFlags.Public | BindingFlags.Static);
                // Only public static methods are considered. If the handler declares several
                // public static overloads with this name, GetMethod throws
                // AmbiguousMatchException, and the catch turns that into a failed result.
                if (method == null)
                {
                    Log.Error("Method not found: {MethodName} in {HandlerName}", methodName, handlerName);
                    return new CommandResult { Success = false, Message = $"Method '{methodName}' not found in '{handlerName}'." };
                }

                Log.Information("Invoking method: {MethodName}", methodName);

                // Use the full argument as-is when the method only accepts a single string parameter.
                // This preserves spaces in entity names and values.
                var methodParams = method.GetParameters();
                // Three signature shapes are handled. With no parameters the argument is ignored.
                // With one string parameter the handler always gets a non-null string. Any other
                // shape gets the raw argument, or nothing when it is empty; Invoke then throws
                // TargetParameterCountException on a count mismatch, or ArgumentException when the
                // single parameter is not a string, and both end in the catch.
                object result;
                if (methodParams.Length == 0)
                {
                    result = method.Invoke(null, null);
                }
                else if (methodParams.Length == 1 && methodParams[0].ParameterType == typeof(string))
                {
                    // A null argument becomes the empty string, so single-string handlers never
                    // receive null.
                    result = method.Invoke(null, new object[] { argument ?? string.Empty });
                }
                else
                {
                    // Fallback for other signatures: pass the argument when present
                    result = string.IsNullOrEmpty(argument)
                        ? method.Invoke(null, null)
                        : method.Invoke(null, new object[] { argument });
                }

                // If the method returns a CommandResult, use it directly
                if (result is CommandResult commandResult)
                {
                    Log.Information("Method returned CommandResult: Success={Success}, Message={Message}", commandResult.Success, commandResult.Message);
                    // A CommandResult is passed back as the handler built it, so its Errors,
                    // Warnings, EntityName and line details reach the feedback formatters and
                    // TryAutoCommit.
                    return commandResult;
                }

                // Otherwise, wrap the result in a CommandResult
                Log.Information("Method returned non-CommandResult: {Result}", result);
                // Any other return value is cast to bool; a bool becomes Success and the argument
                // becomes Message. A null return (from a void method) or a value of another type,
                // such as a Task, makes the cast throw, and the catch reports that as a failure.
                return new CommandResult
                {
                    Success = (bool)result,
                    Message = argument // Use the argument as the message for simple results
                };
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Exception in ExecuteHandlerMethod: {Namespace}.{HandlerName}.{MethodName}", nameSpace, handlerName, methodName);
                // Exceptions thrown inside the handler arrive wrapped in
                // TargetInvocationException, so the reported message is the wrapper's own text
                // rather than the handler's.
                return new CommandResult
                {
                    Success = false,
                    Message = $"Error: {ex.Message}"
                };
            }
        }


        /// <summary>
        /// Sends a rejection before any handler has run. The body awaits nothing, so it completes
        /// synchronously and the caller's await returns at once.
        /// </summary>
        private static async Task ProvideFeedbackAsync(string message, string baseTopic)
        {
            StationRuntime.SendCloudCommandResponse(message, baseTopic);
        }


        /// <summary>
        /// Success maps to Information and Success, failure to Error and Fail. The doubled braces
        /// put a literal {Result} placeholder into the template, for example 'AddRoute Result:
        /// {Result}', and the plain-text feedback is passed after it.
        /// </summary>
        private static async Task LogActionAsync(string commandName, CommandResult result, string text)
        {
            var level = result.Success ? Logger.Level.Information : Logger.Level.Error;
            var outcome = result.Success ? Logger.Outcome.Success : Logger.Outcome.Fail;
            await Logger.LogActionAsync(level, outcome, commandName, result.Message,
                $"{commandName} Result: {{Result}}", text);
        }

        /// <summary>
        /// Writes the affected model/action/route/rule/python/panel/theme back to the
        /// active project and commits it after a successful create or remove command.
        /// Failures are logged as warnings.
        /// </summary>
        private static void TryAutoCommit(string commandName, CommandResult result, string argument)
        {
            try
            {
                // Map command to (entityType, isRemove)
                var mapping = commandName switch
                {
                    "-addModel"     => ("model", false),
                    "-removeModel"  => ("model", true),
                    "-addAction"    => ("action", false),
                    "-removeAction" => ("action", true),
                    "-addRoute"     => ("route", false),
                    "-removeRoute"  => ("route", true),
                    "-addRule"      => ("rule", false),
                    "-removeRule"   => ("rule", true),
                    "-addPython"    => ("python", false),
                    "-removePython" => ("python", true),
                    "-addPanel"     => ("panel", false),
                    "-removePanel"  => ("panel", true),
                    "-updateVisuState" => ("panel", false),  // Visu state change triggers commit
                    "-addVisuFile"     => ("panel", false),
                    "-refreshVisu"     => ("panel", false),
                    "-addTheme"     => ("theme", false),
                    "-removeTheme"  => ("theme", true),
                    _               => (null, false)
                };

                // Tokens missing from the switch, including every list, remove-all, project,
                // environment and secret command, map to a null entity type and commit nothing.
                var (entityType, isRemove) = mapping;
                // RemoveEmptyEntries drops blank lines, so an EntityName of 'a\n\nb' still gives
                // two commits. With no EntityName the single commit is named by Message, or by
                // 'unknown' when Message is null too. A theme missing from CompiledThemes falls
                // back to the argument as its source, and all other types use the argument or the
                // empty string.
                if (entityType == null) return;

                // Panel and theme handlers give the names they changed in EntityName, one a line,
                // and each is committed with its current source; other handlers name it in Message.
                foreach (var entityName in result.EntityName?.Split('\n', StringSplitOptions.RemoveEmptyEntries) ?? [result.Message ?? "unknown"])
                    Projects.ProjectManager.WriteBackAndCommit(entityType, entityName,
                        entityType == "panel" ? VisusHandler.GetVisuCode(entityName).Message
                        : entityType == "theme" && ThemeHandler.CompiledThemes.TryGetValue(entityName, out var themeSource) ? themeSource
                        : argument ?? "", isRemove);
            }
            catch (Exception ex)
            {
                // A failure ends the loop, so any remaining names in EntityName are not committed.
                // The failure is only logged as a warning, and the command's result and reply stay
                // as they were.
                Log.Warning(ex, "Auto-commit failed for command {CommandName}", commandName);
            }
        }

        /// <summary>
        /// Formats the folder-load summary: a header with the target path,
        /// followed by the result message, any errors (in red), a list of
        /// warning entries (starting with "⚠") and a list of loaded entries
        /// (starting with "✓") taken from Warnings.
        /// </summary>
        private static string FormatFolderLoadFeedback(CommandResult result)
        {
            // A failed load skips the report and returns the one-line error, with a default text
            // when Message is null.
            if (!result.Success)
                return FormatSimpleErrorFeedback(result.Message ?? "Folder load failed.");

            var sb = new StringBuilder();
            sb.Append("<div style=\"font-family: 'Segoe UI', -apple-system, sans-serif; padding: 8px 0;\">");

            sb.Append("<div style=\"color: #569cd6; font-weight: bold; font-size: 1.1em; margin-bottom: 6px;\">&#x1F4C2; Folder Load Report</div>");

            // The path line is left out when EntityName is null or empty, while the report heading
            // above it is always written.
            if (!string.IsNullOrEmpty(result.EntityName))
            {
                sb.Append($"<div style=\"color: #858585; font-size: 0.85em; margin-bottom: 8px; word-break: break-all;\">{HtmlEncode(result.EntityName)}</div>");
            }

            // The summary colour depends only on Errors. Any entry switches it to the colour also
            // used for the Warnings heading, even though Success is true at this point.
            var statusColor = (result.Errors != null && result.Errors.Count > 0) ? "#ce9178" : "#4ec9b0";
            sb.Append($"<div style=\"color: {statusColor}; margin-bottom: 12px; font-weight: bold;\">{HtmlEncode(result.Message)}</div>");

            // Errors section
            var errors = result.Errors ?? new List<string>();
            // Each error gets its own bordered block, and white-space: pre-wrap keeps any line
            // breaks inside the error text.
            if (errors.Count > 0)
            {
                sb.Append($"<div style=\"color: #f44747; font-weight: bold; margin-bottom: 6px;\">&#x26A0; Errors ({errors.Count})</div>");
                foreach (var err in errors)
                {
                    sb.Append("<div style=\"background: #1e1e1e; border-left: 3px solid #f44747; padding: 6px 10px; margin-bottom: 5px; border-radius: 2px; font-size: 0.9em;\">");
                    sb.Append($"<div style=\"color: #e0e0e0; white-space: pre-wrap;\">{HtmlEncode(err)}</div>");
                    sb.Append("</div>");
                }
            }

            // Warning entries start with "⚠ ", loaded entries with "✓ "
            var allWarnings = result.Warnings ?? new List<string>();
            // Entries are matched by symbol plus one space; a warning with neither prefix lands in
            // neither list and is not shown. Substring(2) then removes the symbol and the space,
            // since each symbol is a single UTF-16 char, so '✓ pump.yaml' is listed as
            // 'pump.yaml'.
            var warningEntries = allWarnings.Where(w => w.StartsWith("⚠ ")).ToList();
            var okEntries = allWarnings.Where(w => w.StartsWith("✓ ")).ToList();

            if (warningEntries.Count > 0)
            {
                sb.Append($"<div style=\"color: #ce9178; font-weight: bold; margin-top: 10px; margin-bottom: 4px;\">Warnings ({warningEntries.Count})</div>");
                sb.Append("<ul style=\"margin: 0; padding-left: 18px; color: #ce9178; font-size: 0.9em;\">");
                foreach (var warn in warningEntries)
                {
                    sb.Append($"<li style=\"margin-bottom: 2px;\">{HtmlEncode(warn.Substring(2).Trim())}</li>");
                }
                sb.Append("</ul>");
            }

            if (okEntries.Count > 0)
            {
                sb.Append($"<div style=\"color: #4ec9b0; font-weight: bold; margin-top: 10px; margin-bottom: 4px;\">&#x2714; Loaded ({okEntries.Count})</div>");
                sb.Append("<ul style=\"margin: 0; padding-left: 18px; color: #4ec9b0; font-size: 0.9em;\">");
                foreach (var entry in okEntries)
                {
                    sb.Append($"<li style=\"margin-bottom: 2px;\">{HtmlEncode(entry.Substring(2).Trim())}</li>");
                }
                sb.Append("</ul>");
            }

            sb.Append("</div>");
            return sb.ToString();
        }

        /// <summary>
        /// Renders a heading that names the operation, then one section per entry in Errors: the
        /// error text, an optional source snippet with a caret, and an optional suggestions list
        /// parsed from the error string. Errors must not be null; with an empty list only the
        /// heading and Message are written.
        /// </summary>
        internal static string FormatErrorFeedback(string operation, CommandResult result)
        {
            var sb = new StringBuilder();
            sb.Append("<div style=\"font-family: 'Segoe UI', -apple-system, sans-serif; padding: 8px 0;\">");

            sb.Append($"<div style=\"color: #f44747; font-weight: bold; font-size: 1.1em; margin-bottom: 8px;\">&#x26A0; {HtmlEncode(operation)}</div>");

            if (!result.Errors.Any())
            {
                if (!string.IsNullOrEmpty(result.Message))
                {
                    sb.Append($"<div style=\"color: #ccc;\">{HtmlEncode(result.Message)}</div>");
                }
                sb.Append("</div>");
                return sb.ToString();
            }

            foreach (var error in result.Errors)
            {
                // The marker '\n\nSuggestions:\n' separates an error's text from its suggestions.
                // A split limit of 2 means any later copy of the marker stays inside the
                // suggestions part.
                var parts = error.Split(new[] { "\n\nSuggestions:\n" }, 2, StringSplitOptions.None);
                var errorBody = parts[0];

                if (errorBody.StartsWith("Parsing error: "))
                    errorBody = errorBody.Substring("Parsing error: ".Length);

                var plainErrorMsg = errorBody;
                // Text from the first '\n\nLine ' onward is dropped, but only when something comes
                // before it (index greater than 0). For example, 'Unexpected token\n\nLine 4: x'
                // is shown as 'Unexpected token'.
                var lineIndex = errorBody.IndexOf("\n\nLine ");
                if (lineIndex > 0)
                    plainErrorMsg = errorBody.Substring(0, lineIndex);

                sb.Append($"<div style=\"color: #e0e0e0; margin-bottom: 6px;\">{HtmlEncode(plainErrorMsg)}</div>");

                // The snippet uses the ErrorLine and SourceLines of the whole result, not anything
                // parsed from this error, so with several errors the same line is shown under each
                // one. It is skipped when SourceLines has no entry for that line number.
                if (result.ErrorLine.HasValue && result.SourceLines != null)
                {
                    if (result.SourceLines.TryGetValue(result.ErrorLine.Value, out var srcLine))
                    {
                        sb.Append("<div style=\"background: #1e1e1e; border-left: 3px solid #f44747; padding: 6px 10px; margin: 8px 0; font-family: 'Cascadia Code', 'Fira Code', Consolas, monospace; font-size: 0.9em;\">");
                        sb.Append($"<div style=\"color: #858585; font-size: 0.85em; margin-bottom: 2px;\">Line {result.ErrorLine.Value}</div>");
                        sb.Append($"<div style=\"color: #d4d4d4; white-space: pre;\">{HtmlEncode(srcLine)}</div>");
                        if (result.ErrorColumn.HasValue && result.ErrorColumn.Value > 0)
                        {
                            // Columns count from 1: column 1 gives no leading spaces and column 5
                            // gives four. white-space: pre keeps the spaces so the caret sits
                            // under the monospaced source line. A column of 0 or less prints no
                            // caret.
                            var spaces = new string(' ', Math.Max(0, result.ErrorColumn.Value - 1));
                            sb.Append($"<div style=\"color: #f44747; white-space: pre; font-weight: bold;\">{spaces}^</div>");
                        }
                        sb.Append("</div>");
                    }
                }

                if (parts.Length > 1)
                {
                    var suggestionsRaw = parts[1];
                    // Suggestion lines are trimmed and blank ones dropped before the prefix checks
                    // run.
                    var suggestions = suggestionsRaw.Split('\n')
                        .Select(s => s.Trim())
                        .Where(s => !string.IsNullOrEmpty(s))
                        .ToList();
                    if (suggestions.Any())
                    {
                        sb.Append("<div style=\"margin-top: 8px;\">");
                        sb.Append("<div style=\"color: #569cd6; font-weight: bold; margin-bottom: 4px;\">Suggestions</div>");
                        sb.Append("<ul style=\"margin: 0; padding-left: 18px; color: #d4d4d4;\">");
                        foreach (var suggestion in suggestions)
                        {
                            // The checks run in order, so a line that starts with 'Docs: ' or
                            // 'See: ' becomes a plain link even if it also contains ' | Docs: '.
                            // The offsets 6, 5 and 9 are the lengths of 'Docs: ', 'See: ' and
                            // 'Example: '.
                            if (suggestion.StartsWith("Docs: "))
                            {
                                var url = suggestion.Substring(6).Trim();
                                sb.Append($"<li style=\"margin-bottom: 3px;\"><a href=\"{HtmlEncode(url)}\" style=\"color: #4fc1ff; text-decoration: underline;\">{HtmlEncode(url)}</a></li>");
                            }
                            else if (suggestion.StartsWith("See: "))
                            {
                                var url = suggestion.Substring(5).Trim();
                                sb.Append($"<li style=\"margin-bottom: 3px;\"><a href=\"{HtmlEncode(url)}\" style=\"color: #4fc1ff; text-decoration: underline;\">{HtmlEncode(url)}</a></li>");
                            }
                            else if (suggestion.StartsWith("Example: "))
                            {
                                var code = suggestion.Substring(9).Trim();
                                sb.Append($"<li style=\"margin-bottom: 3px;\"><code style=\"background: #2d2d2d; padding: 1px 5px; border-radius: 3px; color: #ce9178;\">{HtmlEncode(code)}</code></li>");
                            }
                            else if (suggestion.Contains(" | Docs: "))
                            {
                                // A mixed line shows its text first, then a dash and a link
                                // labelled docs that points to the trimmed part after the
                                // separator. If the separator is the last thing on the line, the
                                // link still appears with an empty target.
                                var sugParts = suggestion.Split(new[] { " | Docs: " }, 2, StringSplitOptions.None);
                                sb.Append($"<li style=\"margin-bottom: 3px;\">{HtmlEncode(sugParts[0])}");
                                if (sugParts.Length > 1)
                                    sb.Append($" &mdash; <a href=\"{HtmlEncode(sugParts[1].Trim())}\" style=\"color: #4fc1ff; text-decoration: underline;\">docs</a>");
                                sb.Append("</li>");
                            }
                            else
                            {
                                sb.Append($"<li style=\"margin-bottom: 3px;\">{HtmlEncode(suggestion)}</li>");
                            }
                        }
                        sb.Append("</ul></div>");
                    }
                }
            }

            sb.Append("</div>");
            return sb.ToString();
        }

        /// <summary>
        /// Wraps the HTML-encoded message in the success style. The &amp;#x2714; entity is the
        /// check mark that HtmlFeedbackToPlain later decodes.
        /// </summary>
        internal static string FormatSuccessFeedback(string message)
        {
            return $"<div style=\"font-family: 'Segoe UI', -apple-system, sans-serif; padding: 8px 0;\"><div style=\"color: #4ec9b0; font-weight: bold;\">&#x2714; {HtmlEncode(message)}</div></div>";
        }

        /// <summary>
        /// Same wrapper with the warning-sign entity and the error colour. Every early rejection in
        /// DispatchAsync uses it, as do most of the failure lambdas.
        /// </summary>
        internal static string FormatSimpleErrorFeedback(string message)
        {
            return $"<div style=\"font-family: 'Segoe UI', -apple-system, sans-serif; padding: 8px 0;\"><div style=\"color: #f44747; font-weight: bold;\">&#x26A0; {HtmlEncode(message)}</div></div>";
        }

        private static string HtmlFeedbackToPlain(string html)
        {
            // Returning early on null or empty input avoids the ArgumentNullException that
            // Regex.Replace throws on null, so a lambda returning a null Message still gets
            // logged.
            if (string.IsNullOrEmpty(html))
                return "";

            // Each tag becomes a space before decoding, so adjacent blocks do not run together.
            // The whitespace is then collapsed. For example, "<div>&#x2714; Ok</div>" becomes "✔
            // Ok".
            var plainText = System.Text.RegularExpressions.Regex.Replace(html, "<[^>]+>", " ");
            var decoded = System.Net.WebUtility.HtmlDecode(plainText);
            // Collapsing all whitespace also joins multi-line handler output, such as a list, into
            // one line in the logs.
            return System.Text.RegularExpressions.Regex.Replace(decoded, @"\s+", " ").Trim();
        }

        /// <summary>
        /// Null or empty input gives an empty string. &amp; is replaced first so that the entities
        /// added by the later replacements are not escaped again: 'a&lt;b' becomes 'a&amp;lt;b',
        /// not 'a&amp;amp;lt;b'.
        /// </summary>
        private static string HtmlEncode(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            return text
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;");
        }
    }
}
