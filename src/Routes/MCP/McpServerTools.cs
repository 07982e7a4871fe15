/*
 * Exposes broker administration to MCP clients as a static set of tools, most of which forward a
 * dispatcher command key and a single argument string to ExecuteCommandAsync. That helper looks up
 * the command spec in LotCommandDispatcher and resolves the effective user. It checks the required
 * permission against both that user and the server's default user, then invokes the handler by
 * reflection through ExecuteHandlerMethod. It records per-command metrics in the shared
 * ToolMetrics dictionary and publishes them, logs the outcome, and returns a JSON string. Config,
 * ToolMetrics and RouteName are static and set from outside; while ToolMetrics is null no metrics
 * are kept, and a null Config makes "admin" the default user. A few tools (list_action_tools,
 * get_broker_info, get_available_commands) build their JSON locally and skip dispatch,
 * permissions, metrics and logging.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using TalroTix.Station;
using ModelContextProtocol.Server;
using Newtonsoft.Json;

namespace TalroTix.Routes.MCP;

/// <summary>
///     MCP Server Tool definitions for Cylelix.
///     These tools expose broker functionality to AI agents using the Model Context Protocol.
/// </summary>
[McpServerToolType]
public static class McpServerTools
{
    /// <summary>
    ///     Gets or sets the MCP configuration.
    /// </summary>
    internal static McpServerConfig Config { get; set; }

    /// <summary>
    ///     Gets or sets the tool invocation metrics.
    /// </summary>
    internal static ConcurrentDictionary<string, ToolInvocationMetrics> ToolMetrics { get; set; }

    /// <summary>
    ///     Gets or sets the route name for circular brokering detection.
    /// </summary>
    internal static string RouteName { get; set; } = "McpServer";

    #region Route Management Tools

    /// <summary>
    ///     Adds a new route to the broker.
    /// </summary>
    [McpServerTool(Name = "add_route", Title = "Add Route")]
    [Description(
        "Adds a new route connection to the broker. Routes connect the broker to external systems like databases, APIs, OT devices, etc.")]
    public static async Task<string> AddRoute(
        [Description("The route definition in LOT (Language of Things) syntax")]
        string routeDefinition,
        [Description("Optional: Username for permission check (defaults to admin)")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // The LOT text is passed on verbatim as the single argument, with no parsing or trimming
        // here. Validation belongs to the handler the dispatcher maps "-addRoute" to, and its
        // errors come back in the errors field of the JSON reply.
        return await ExecuteCommandAsync("-addRoute", routeDefinition, user);
    }

    /// <summary>
    ///     Removes a route from the broker by name.
    /// </summary>
    [McpServerTool(Name = "remove_route", Title = "Remove Route")]
    [Description("Removes an existing route connection from the broker by name.")]
    public static async Task<string> RemoveRoute(
        [Description("The name of the route to remove")]
        string routeName,
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // The route name is forwarded without a null check. If the handler takes one string
        // parameter, a null name reaches it as an empty string, because ExecuteHandlerMethod
        // substitutes string.Empty for null in that case.
        return await ExecuteCommandAsync("-removeRoute", routeName, user);
    }

    /// <summary>
    ///     Removes all routes from the broker.
    /// </summary>
    [McpServerTool(Name = "remove_all_routes", Title = "Remove All Routes")]
    [Description("Removes all route connections from the broker. Use with caution.")]
    public static async Task<string> RemoveAllRoutes(
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // Commands without input get an empty argument. ExecuteHandlerMethod then calls a
        // parameterless handler with no arguments, or gives a one-string handler an empty string.
        return await ExecuteCommandAsync("-removeAllRoutes", "", user);
    }

    /// <summary>
    ///     Lists all available routes.
    /// </summary>
    [McpServerTool(Name = "list_routes", Title = "List Routes", ReadOnly = true)]
    [Description("Lists all registered routes with their name and type.")]
    public static async Task<string> ListRoutes(
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // ReadOnly only marks the tool for MCP clients. The call still runs through the same
        // permission check, metrics update and log entry as the mutating tools.
        return await ExecuteCommandAsync("-listRoutes", "", user);
    }

    /// <summary>
    ///     Gets the template for a route type.
    /// </summary>
    [McpServerTool(Name = "get_route_template", Title = "Get Route Template", ReadOnly = true)]
    [Description("Gets the template code for a specific route type with parameter metadata.")]
    public static async Task<string> GetRouteTemplate(
        [Description("The route type (e.g., POSTGRESQL, MONGODB, MODBUS_TCP, OPCUA, REST_API)")]
        string routeType,
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // The MCP tool name and the dispatcher key differ, and metrics are filed under the spec's
        // CommandName, so this tool's counters are not found under "get_route_template".
        return await ExecuteCommandAsync("-routeCode", routeType, user);
    }

    /// <summary>
    ///     Lists all available route templates.
    /// </summary>
    [McpServerTool(Name = "list_route_templates", Title = "List Route Templates", ReadOnly = true)]
    [Description("Lists all available route templates with metadata in JSON format.")]
    public static async Task<string> ListRouteTemplates(
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // The handler's return value becomes the message field. A CommandResult is used as is, a
        // bool becomes success, and any other value is turned into text with ToString.
        return await ExecuteCommandAsync("-listTemplates", "", user);
    }

    /// <summary>
    ///     Checks for a connection route by name.
    /// </summary>
    [McpServerTool(Name = "check_route_connection", Title = "Check Route Connection", ReadOnly = true)]
    [Description("Tests the connection to a route by name and returns status.")]
    public static async Task<string> CheckRouteConnection(
        [Description("The name of the route to check")]
        string routeName,
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // The handler is invoked synchronously inside ExecuteCommandAsync, so the time the
        // connection test takes appears in latencyMs and in the averaged latency for this command.
        return await ExecuteCommandAsync("-checkRouteConnection", routeName, user);
    }

    #endregion

    #region Model Management Tools

    /// <summary>
    ///     Adds a new model to the broker.
    /// </summary>
    [McpServerTool(Name = "add_model", Title = "Add Model")]
    [Description(
        "Adds a new data model structure to the broker. Models define data schemas for MQTT topics.")]
    public static async Task<string> AddModel(
        [Description("The model definition in LOT syntax")]
        string modelDefinition,
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // Follows the add_route pattern. The spec for "-addModel" decides which permission is
        // needed, and both the caller and the server default user must hold it.
        return await ExecuteCommandAsync("-addModel", modelDefinition, user);
    }

    /// <summary>
    ///     Removes a model from the broker by name.
    /// </summary>
    [McpServerTool(Name = "remove_model", Title = "Remove Model")]
    [Description("Removes an existing model from the broker by name.")]
    public static async Task<string> RemoveModel(
        [Description("The name of the model to remove")]
        string modelName,
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // Whether a name that does not exist counts as a failure is up to the handler's result,
        // which sets the success field of the reply.
        return await ExecuteCommandAsync("-removeModel", modelName, user);
    }

    /// <summary>
    ///     Removes all models from the broker.
    /// </summary>
    [McpServerTool(Name = "remove_all_models", Title = "Remove All Models")]
    [Description("Removes all models from the broker. Use with caution.")]
    public static async Task<string> RemoveAllModels(
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // The bulk removal has its own dispatcher key, so its required permission comes from its
        // own spec and may differ from the one for single removal.
        return await ExecuteCommandAsync("-removeAllModels", "", user);
    }

    #endregion

    #region Action Management Tools

    /// <summary>
    ///     Adds a new action to the broker.
    /// </summary>
    [McpServerTool(Name = "add_action", Title = "Add Action")]
    [Description(
        "Adds a new action (event/function) to the broker. Actions can be triggered by MQTT messages or scheduled.")]
    public static async Task<string> AddAction(
        [Description("The action definition in LOT syntax")]
        string actionDefinition,
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // The action definition goes through unchanged to "-addAction". Any dependency waiting is
        // handled elsewhere and can be inspected with get_pending_status.
        return await ExecuteCommandAsync("-addAction", actionDefinition, user);
    }

    /// <summary>
    ///     Removes an action from the broker by name.
    /// </summary>
    [McpServerTool(Name = "remove_action", Title = "Remove Action")]
    [Description("Removes an existing action from the broker by name.")]
    public static async Task<string> RemoveAction(
        [Description("The name of the action to remove")]
        string actionName,
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // The action name is forwarded as given to "-removeAction".
        return await ExecuteCommandAsync("-removeAction", actionName, user);
    }

    /// <summary>
    ///     Runs an action by name.
    /// </summary>
    [McpServerTool(Name = "run_action", Title = "Run Action")]
    [Description(
        "Executes/runs a specific action by name with optional payload. Note: Each defined action is also available as its own tool (action_<name>) for direct invocation.")]
    public static async Task<string> RunAction(
        [Description("The name of the action to run, optionally followed by payload")]
        string actionNameAndPayload,
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // Name and payload arrive as one string and are passed on unsplit. Separating them is left
        // to the handler behind "-runAction".
        return await ExecuteCommandAsync("-runAction", actionNameAndPayload, user);
    }

    /// <summary>
    ///     Lists all available action tools.
    /// </summary>
    [McpServerTool(Name = "list_action_tools", Title = "List Action Tools", ReadOnly = true)]
    [Description("Lists all defined actions that are available as individual MCP tools. Each action is exposed as action_<name>.")]
    public static Task<string> ListActionTools(
        CancellationToken cancellationToken = default)
    {
        // Answers locally without ExecuteCommandAsync, so there is no user parameter, no
        // permission check, no metrics entry and no log line. It returns, as indented JSON,
        // whatever DynamicActionToolProvider.GetActionToolsInfo yields.
        return Task.FromResult(JsonConvert.SerializeObject(DynamicActionToolProvider.GetActionToolsInfo(), Formatting.Indented));
    }

    /// <summary>
    ///     Removes all actions from the broker.
    /// </summary>
    [McpServerTool(Name = "remove_all_actions", Title = "Remove All Actions")]
    [Description("Removes all actions from the broker. Use with caution.")]
    public static async Task<string> RemoveAllActions(
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // Bulk action removal with an empty argument. The outcome and latency are counted under
        // the spec's CommandName like every dispatched tool.
        return await ExecuteCommandAsync("-removeAllActions", "", user);
    }

    #endregion

    #region Rule Management Tools

    /// <summary>
    ///     Adds a new rule to the broker.
    /// </summary>
    [McpServerTool(Name = "add_rule", Title = "Add Rule")]
    [Description(
        "Adds a new permission rule to the broker. Rules control access to topics and operations.")]
    public static async Task<string> AddRule(
        [Description("The rule definition in LOT syntax")]
        string ruleDefinition,
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // The rule text is forwarded verbatim. The permission needed to add it is taken from the
        // "-addRule" spec before the handler ever sees the text.
        return await ExecuteCommandAsync("-addRule", ruleDefinition, user);
    }

    /// <summary>
    ///     Removes a rule from the broker by name.
    /// </summary>
    [McpServerTool(Name = "remove_rule", Title = "Remove Rule")]
    [Description("Removes an existing permission rule from the broker by name.")]
    public static async Task<string> RemoveRule(
        [Description("The name of the rule to remove")]
        string ruleName,
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // The rule name is forwarded unchanged to "-removeRule".
        return await ExecuteCommandAsync("-removeRule", ruleName, user);
    }

    #endregion

    #region Python Scripting Tools

    /// <summary>
    ///     Adds a Python script to the broker.
    /// </summary>
    [McpServerTool(Name = "add_python", Title = "Add Python Script")]
    [Description("Adds or updates a Python script in the broker for custom data processing.")]
    public static async Task<string> AddPython(
        [Description("The Python script name followed by the code")]
        string nameAndCode,
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // Script name and code travel together in one string, and nothing here splits them. The
        // handler receives the full text, including line breaks.
        return await ExecuteCommandAsync("-addPython", nameAndCode, user);
    }

    /// <summary>
    ///     Removes a Python script from the broker.
    /// </summary>
    [McpServerTool(Name = "remove_python", Title = "Remove Python Script")]
    [Description("Removes a Python script from the broker by name.")]
    public static async Task<string> RemovePython(
        [Description("The name of the Python script to remove")]
        string scriptName,
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // The script name is passed through as given to "-removePython".
        return await ExecuteCommandAsync("-removePython", scriptName, user);
    }

    /// <summary>
    ///     Installs a Python package.
    /// </summary>
    [McpServerTool(Name = "install_python_package", Title = "Install Python Package")]
    [Description("Installs a Python package using pip for use in Python scripts.")]
    public static async Task<string> InstallPythonPackage(
        [Description("The name of the Python package to install")]
        string packageName,
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // The package name is forwarded as given. Because the handler runs synchronously, the
        // whole install time counts toward latencyMs.
        return await ExecuteCommandAsync("-installPythonPackage", packageName, user);
    }

    /// <summary>
    ///     Lists installed Python packages.
    /// </summary>
    [McpServerTool(Name = "list_python_packages", Title = "List Python Packages", ReadOnly = true)]
    [Description("Lists all installed Python packages.")]
    public static async Task<string> ListPythonPackages(
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // No argument is needed, and the package listing comes back as the handler's message text.
        return await ExecuteCommandAsync("-listPythonPackages", "", user);
    }

    /// <summary>
    ///     Removes all Python scripts from the broker.
    /// </summary>
    [McpServerTool(Name = "remove_all_python_scripts", Title = "Remove All Python Scripts")]
    [Description("Removes all Python scripts from the broker. Use with caution.")]
    public static async Task<string> RemoveAllPythonScripts(
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // Bulk script removal with an empty argument, following the same dispatch and permission
        // path as the other bulk removals.
        return await ExecuteCommandAsync("-removeAllPythonScripts", "", user);
    }

    #endregion

    #region GUI / Visualization Tools

    /// <summary>
    ///     Adds a VoT theme definition.
    /// </summary>
    [McpServerTool(Name = "add_theme", Title = "Add Theme")]
    [Description("Adds or updates a VoT THEME definition (colors, branding). Published to $SYS/Calrorel/VoT/Themes/<name>.")]
    public static async Task<string> AddTheme(
        [Description("The THEME definition code (DEFINE THEME ...)")]
        string themeDefinition,
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // The THEME definition text is forwarded verbatim to "-addTheme". The reply reports only
        // the handler's result.
        return await ExecuteCommandAsync("-addTheme", themeDefinition, user);
    }

    /// <summary>
    ///     Removes a VoT theme definition.
    /// </summary>
    [McpServerTool(Name = "remove_theme", Title = "Remove Theme")]
    [Description("Removes a VoT theme definition by name.")]
    public static async Task<string> RemoveTheme(
        [Description("The name of the theme to remove")]
        string themeName,
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // The theme name is forwarded unchanged to "-removeTheme".
        return await ExecuteCommandAsync("-removeTheme", themeName, user);
    }

    /// <summary>
    ///     Lists all VoT themes.
    /// </summary>
    [McpServerTool(Name = "list_themes", Title = "List Themes")]
    [Description("Publishes all VoT themes to $SYS/Calrorel/VoT/Themes/<name>.")]
    public static async Task<string> ListThemes(
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // Not marked ReadOnly, because per its description it publishes themes to broker topics.
        // The JSON reply carries only the handler's result, not the themes themselves.
        return await ExecuteCommandAsync("-listThemes", "", user);
    }

    /// <summary>
    ///     Lists all VoT panels.
    /// </summary>
    [McpServerTool(Name = "list_panels", Title = "List Panels")]
    [Description("Publishes all VoT panels to $SYS/Calrorel/VoT/Panels/<name>.")]
    public static async Task<string> ListPanels(
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // Like list_themes, the panels go out as broker publications, and this reply holds only
        // the handler's status message.
        return await ExecuteCommandAsync("-listPanels", "", user);
    }

    /// <summary>
    ///     Gets the LoTV source code of a deployed panel by name.
    /// </summary>
    [McpServerTool(Name = "get_panel_code", Title = "Get Panel Code", ReadOnly = true)]
    [Description("Gets the LoTV source code of a deployed panel by name.")]
    public static async Task<string> GetPanelCode(
        [Description("Name of the panel to retrieve")]
        string panelName,
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // The panel name becomes the argument of "-panelCode". The source text, if found, arrives
        // as the handler's message.
        return await ExecuteCommandAsync("-panelCode", panelName, user);
    }

    /// <summary>
    ///     Forces a full re-push of every stored panel (compile + publish all retained
    ///     $Visu topics and refresh the catalog).
    /// </summary>
    [McpServerTool(Name = "refresh_visu", Title = "Refresh Visu Panels")]
    [Description("Recompiles every stored panel from source and republishes all $Visu retained topics and $Visu/Catalog to all connected clients. Use when the Hub connects but cannot see panels.")]
    public static async Task<string> RefreshVisu(
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // Takes no argument. A full recompile of every stored panel runs inside the synchronous
        // handler call, so latencyMs reflects its total cost.
        return await ExecuteCommandAsync("-refreshVisu", "", user);
    }

    #endregion

    #region Project Management Tools

    /// <summary>
    ///     Adds/clones a project from git URL or local path.
    /// </summary>
    [McpServerTool(Name = "add_project", Title = "Add Project")]
    [Description("Adds a project by cloning from a git URL or copying from a local path. The project's .lotnb files contain models, actions, routes, rules, Python scripts, themes, and panels.")]
    public static async Task<string> AddProject(
        [Description("Git URL or local path to the project. Optionally append branch name separated by space.")]
        string source,
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // A branch name, when given, is appended after a space, and the whole string is still one
        // argument. Splitting URL or path from branch is left to the handler.
        return await ExecuteCommandAsync("-addProject", source, user);
    }

    /// <summary>
    ///     Removes a project by name.
    /// </summary>
    [McpServerTool(Name = "remove_project", Title = "Remove Project")]
    [Description("Removes a project by name, deleting its folder from the projects directory.")]
    public static async Task<string> RemoveProject(
        [Description("The name of the project to remove")]
        string projectName,
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // The project name is forwarded unchanged to "-removeProject".
        return await ExecuteCommandAsync("-removeProject", projectName, user);
    }

    /// <summary>
    ///     Loads a project by name — imports all .lotnb files, clears current state.
    /// </summary>
    [McpServerTool(Name = "load_project", Title = "Load Project")]
    [Description("Loads a project by name: parses all .lotnb files and loads entities (models, actions, routes, rules, Python, themes, panels) in order. Replaces current broker state.")]
    public static async Task<string> LoadProject(
        [Description("The name of the project to load")]
        string projectName,
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // The description says loading replaces broker state. The tool itself just forwards the
        // name, and the permission from the "-loadProject" spec guards it.
        return await ExecuteCommandAsync("-loadProject", projectName, user);
    }

    /// <summary>
    ///     Unloads the active project.
    /// </summary>
    [McpServerTool(Name = "unload_project", Title = "Unload Project")]
    [Description("Unloads the active project. Broker returns to standalone mode.")]
    public static async Task<string> UnloadProject(
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // Takes no argument because only one project is active at a time, per the tool
        // description.
        return await ExecuteCommandAsync("-unloadProject", "", user);
    }

    /// <summary>
    ///     Lists all projects.
    /// </summary>
    [McpServerTool(Name = "list_projects", Title = "List Projects")]
    [Description("Lists all available projects with git status info.")]
    public static async Task<string> ListProjectsMcp(
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // The method name carries an Mcp suffix, but the MCP-facing name is "list_projects" from
        // the attribute.
        return await ExecuteCommandAsync("-listProjects", "", user);
    }

    /// <summary>
    ///     Duplicates a project to a new name.
    /// </summary>
    [McpServerTool(Name = "duplicate_project", Title = "Duplicate Project")]
    [Description("Duplicates a project to a new name with a fresh git init.")]
    public static async Task<string> DuplicateProject(
        [Description("Source and new name separated by space: 'source_name new_name'")]
        string sourceAndNewName,
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // Both names travel in one space-separated string, for example "source_name new_name", and
        // are split by the handler, not here.
        return await ExecuteCommandAsync("-duplicateProject", sourceAndNewName, user);
    }

    /// <summary>
    ///     Checks out a branch/tag/commit in a project.
    /// </summary>
    [McpServerTool(Name = "project_checkout", Title = "Project Checkout")]
    [Description("Checks out a branch/tag/commit in a project. Reloads if active.")]
    public static async Task<string> ProjectCheckout(
        [Description("Project name and ref separated by space: 'project_name branch_or_tag'")]
        string projectAndRef,
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // Project and ref share one space-separated string, as with duplicate_project.
        return await ExecuteCommandAsync("-projectCheckout", projectAndRef, user);
    }

    /// <summary>
    ///     Pulls latest changes for a project.
    /// </summary>
    [McpServerTool(Name = "project_pull", Title = "Project Pull")]
    [Description("Pulls latest changes for a project from its remote. Reloads if active.")]
    public static async Task<string> ProjectPull(
        [Description("The name of the project to pull")]
        string projectName,
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // The project name is forwarded to "-projectPull". A reload of an active project happens
        // inside the handler call and adds to latency.
        return await ExecuteCommandAsync("-projectPull", projectName, user);
    }

    /// <summary>
    ///     Gets the git status of a project.
    /// </summary>
    [McpServerTool(Name = "project_status", Title = "Project Status")]
    [Description("Shows git status for a project including branch, dirty files, and recent commits.")]
    public static async Task<string> ProjectStatusMcp(
        [Description("The name of the project")]
        string projectName,
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // The attribute sets the MCP name, so the Mcp suffix on the method has no effect on
        // clients.
        return await ExecuteCommandAsync("-projectStatus", projectName, user);
    }

    #endregion

    #region Environment Variable Tools

    /// <summary>
    ///     Sets an environment variable.
    /// </summary>
    [McpServerTool(Name = "set_env", Title = "Set Environment Variable")]
    [Description("Sets an environment variable that persists across broker restarts.")]
    public static async Task<string> SetEnv(
        [Description("The environment variable in NAME=value format")]
        string nameValue,
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // NAME=value travels as one string and is split by the handler. The log entry written
        // afterwards contains the handler's message, not this argument.
        return await ExecuteCommandAsync("-setEnv", nameValue, user);
    }

    /// <summary>
    ///     Removes an environment variable.
    /// </summary>
    [McpServerTool(Name = "remove_env", Title = "Remove Environment Variable")]
    [Description("Removes an environment variable by name.")]
    public static async Task<string> RemoveEnv(
        [Description("The name of the environment variable to remove")]
        string name,
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // The variable name is forwarded unchanged to "-removeEnv".
        return await ExecuteCommandAsync("-removeEnv", name, user);
    }

    /// <summary>
    ///     Lists all environment variables.
    /// </summary>
    [McpServerTool(Name = "list_env", Title = "List Environment Variables", ReadOnly = true)]
    [Description("Lists all managed environment variables.")]
    public static async Task<string> ListEnv(
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // Takes no argument. Which variables count as managed is decided by the handler.
        return await ExecuteCommandAsync("-listEnv", "", user);
    }

    #endregion

    #region Secret Management Tools

    /// <summary>
    ///     Sets a secret.
    /// </summary>
    [McpServerTool(Name = "set_secret", Title = "Set Secret")]
    [Description("Sets an encrypted secret that persists across broker restarts.")]
    public static async Task<string> SetSecret(
        [Description("The secret in NAME=value format")]
        string nameValue,
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // The value is part of the argument string handed to the handler. Only result.Message is
        // logged and returned, so what appears there depends on what the handler puts in its
        // message.
        return await ExecuteCommandAsync("-setSecret", nameValue, user);
    }

    /// <summary>
    ///     Removes a secret.
    /// </summary>
    [McpServerTool(Name = "remove_secret", Title = "Remove Secret")]
    [Description("Removes a secret by name.")]
    public static async Task<string> RemoveSecret(
        [Description("The name of the secret to remove")]
        string name,
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // The secret name is forwarded unchanged to "-removeSecret".
        return await ExecuteCommandAsync("-removeSecret", name, user);
    }

    /// <summary>
    ///     Lists all secret names.
    /// </summary>
    [McpServerTool(Name = "list_secrets", Title = "List Secrets", ReadOnly = true)]
    [Description("Lists all secret names (values are not shown for security).")]
    public static async Task<string> ListSecrets(
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // Takes no argument. Per the description, only names are returned by the handler.
        return await ExecuteCommandAsync("-listSecrets", "", user);
    }

    #endregion

    #region System Tools

    /// <summary>
    ///     Gets the connection status of all services.
    /// </summary>
    [McpServerTool(Name = "connection_status", Title = "Get Connection Status", ReadOnly = true)]
    [Description("Shows the status of all database connections and their recovery patterns.")]
    public static async Task<string> GetConnectionStatus(
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // Takes no argument, and the status text comes back as the handler's message.
        return await ExecuteCommandAsync("-connectionStatus", "", user);
    }

    /// <summary>
    ///     Gets the pending status of models and actions.
    /// </summary>
    [McpServerTool(Name = "get_pending_status", Title = "Get Pending Status", ReadOnly = true)]
    [Description("Gets the status of all pending models and actions waiting for dependencies.")]
    public static async Task<string> GetPendingStatus(
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // Lists models and actions the handler reports as waiting. No argument is needed.
        return await ExecuteCommandAsync("-getPendingStatus", "", user);
    }

    /// <summary>
    ///     Runs LOT diagnostic on an entity.
    /// </summary>
    [McpServerTool(Name = "lot_diagnostic", Title = "LOT Diagnostic", ReadOnly = true)]
    [Description("Runs LOT diagnostic on a specified model, action, route, or rule definition.")]
    public static async Task<string> LotDiagnostic(
        [Description("The LOT code to diagnose")]
        string lotCode,
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // The LOT code is diagnosed by the handler. Findings arrive in the errors and warnings
        // fields, which are null when empty.
        return await ExecuteCommandAsync("-lotDiagnostic", lotCode, user);
    }

    #endregion

    #region License Tools

    /// <summary>
    ///     Shows the instance key.
    /// </summary>
    [McpServerTool(Name = "show_instance_key", Title = "Show Instance Key", ReadOnly = true)]
    [Description("Displays the current ClientInstanceKey for licensing.")]
    public static async Task<string> ShowInstanceKey(
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // The dispatcher key here starts with a double dash and must match the spec key exactly. A
        // mismatch returns the "Unknown command" JSON before any permission check.
        return await ExecuteCommandAsync("--show-instance-key", "", user);
    }

    /// <summary>
    ///     Loads a license.
    /// </summary>
    [McpServerTool(Name = "load_license", Title = "Load License")]
    [Description("Loads and validates a license file using the current ClientInstanceKey.")]
    public static async Task<string> LoadLicense(
        [Description("Path to the license file")]
        string licensePath,
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // The license path is passed as given, and resolving and reading it is the handler's job.
        // The key again uses the double-dash form.
        return await ExecuteCommandAsync("--load-license", licensePath, user);
    }

    #endregion

    #region Audit Tools

    /// <summary>
    ///     Gets the audit status.
    /// </summary>
    [McpServerTool(Name = "audit_status", Title = "Audit Status", ReadOnly = true)]
    [Description("Shows audit configuration and statistics.")]
    public static async Task<string> AuditStatus(
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // Takes no argument, and returns audit configuration and statistics as the handler's
        // message.
        return await ExecuteCommandAsync("-auditStatus", "", user);
    }

    /// <summary>
    ///     Queries audit logs.
    /// </summary>
    [McpServerTool(Name = "audit_query", Title = "Query Audit Logs", ReadOnly = true)]
    [Description("Query audit records for a specific date.")]
    public static async Task<string> AuditQuery(
        [Description("The date to query in YYYY-MM-DD format")]
        string date,
        [Description("Optional filter in field=value format (e.g., operationName=UserLogin)")]
        string filter = null,
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // The optional filter is joined to the date with a pipe, so the handler still receives one
        // string. For example, filter "operationName=UserLogin" yields
        // "<date>|operationName=UserLogin", while a null or empty filter sends the date alone.
        var argument = string.IsNullOrEmpty(filter) ? date : $"{date}|{filter}";
        return await ExecuteCommandAsync("-auditQuery", argument, user);
    }

    /// <summary>
    ///     Decrypts and exports audit logs.
    /// </summary>
    [McpServerTool(Name = "decrypt_audit", Title = "Decrypt Audit Log")]
    [Description(
        "Decrypt audit log for a specific date. Requires CALROREL_AUDIT_KEY env var or audit.key file.")]
    public static async Task<string> DecryptAudit(
        [Description("The date to decrypt in YYYY-MM-DD format")]
        string date,
        [Description("Optional: Export path for the decrypted JSON file")]
        string exportPath = null,
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        // Same pipe convention as audit_query. An export path gives "<date>|<path>", and no path
        // sends only the date.
        var argument = string.IsNullOrEmpty(exportPath) ? date : $"{date}|{exportPath}";
        return await ExecuteCommandAsync("-decryptAudit", argument, user);
    }

    #endregion

    #region Trace Log Tools

    /// <summary>
    ///     Adds a trace log point.
    /// </summary>
    [McpServerTool(Name = "add_trace_log", Title = "Add Trace Log")]
    [Description(
        "Adds a trace log point for debugging. Format: level=<Level>,expires=<seconds>,messageContains=<substring>")]
    public static async Task<string> AddTraceLog(
        [Description("Trace configuration string")]
        string traceConfig,
        [Description("Optional: Username for permission check")]
        string user = null,
        CancellationToken cancellationToken = default)
    {
        return await Task.FromResult(JsonConvert.SerializeObject(new
            {
                success = false,
                message =
                    "Trace log management is not yet available through MCP. Use MQTT commands directly."
            }
        ));
    }

    #endregion

    #region Informational Tools

    /// <summary>
    ///     Gets broker information.
    /// </summary>
    [McpServerTool(Name = "get_broker_info", Title = "Get Broker Info", ReadOnly = true)]
    [Description("Gets information about the Cylelix including version, status, and capabilities.")]
    public static Task<string> GetBrokerInfo(
        CancellationToken cancellationToken = default)
    {
        // Built locally with no user or permission check. The version falls back to a fixed string
        // when StationRuntime.Version is null, and the tool names come from the hand-written
        // GetToolList array.
        return Task.FromResult(JsonConvert.SerializeObject(
            new
            {
                name = "Calrorel MQTT Broker",
                version = StationRuntime.Version ?? "1.0.0",
                routeName = RouteName,
                tools = GetToolList(),
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            }, Formatting.Indented));
    }

    /// <summary>
    ///     Gets available command list with permissions.
    /// </summary>
    [McpServerTool(Name = "get_available_commands", Title = "Get Available Commands", ReadOnly = true)]
    [Description("Lists all available broker commands that can be executed through this MCP server.")]
    public static Task<string> GetAvailableCommands(
        CancellationToken cancellationToken = default)
    {
        // Projects every dispatcher spec, whether or not a tool method here wraps it. "command" is
        // the raw key such as "-addRoute", permission is the enum name, and handler is
        // "HandlerName.MethodName", the pair ExecuteHandlerMethod resolves.
        var commands = Commands.LotCommandDispatcher.GetCommandSpecs()
            .Select(kvp => new
            {
                command = kvp.Key,
                name = kvp.Value.CommandName,
                permission = kvp.Value.RequiredPermission.ToString(),
                handler = $"{kvp.Value.HandlerName}.{kvp.Value.MethodName}"
            })
            .ToList();

        // count is taken from the materialized list, so it always equals the number of entries
        // serialized below it.
        return Task.FromResult(JsonConvert.SerializeObject(new
            {
                count = commands.Count,
                commands
            }, Formatting.Indented));
    }

    #endregion

    #region Helper Methods

    /// <summary>
    ///     Executes a command using the appropriate handler method.
    /// </summary>
    private static async Task<string> ExecuteCommandAsync(string commandKey, string argument, string user)
    {
        // The stopwatch starts before the spec lookup, so latencyMs covers user lookup, both
        // permission checks and the handler call. The early returns for an unknown command, a
        // missing user or a denial skip metrics and logging entirely.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // Only null triggers the fallback. For example, user null with Config null gives "admin",
        // while an empty string is kept and looked up as an empty user name.
        var effectiveUser = user ?? Config?.DefaultUser ?? "admin";

        // The try also covers the logger call. An exception there, after metrics were already
        // updated, still ends in the catch reply with success false and a second metrics update.
        try
        {
            // Get the command spec
            var commandSpecs = Commands.LotCommandDispatcher.GetCommandSpecs();
            // An unknown key fails here before any user lookup, and the reply carries the raw key
            // in the message.
            if (!commandSpecs.TryGetValue(commandKey, out var spec))
            {
                return JsonConvert.SerializeObject(new
                {
                    success = false,
                    message = $"Unknown command: {commandKey}",
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                });
            }

            // Check permission
            var mqttUser = Users.MQTTUsers.Users.FirstOrDefault(u => u.UserName == effectiveUser);
            // Users are matched by exact UserName equality against Users.MQTTUsers.Users. The
            // first match wins if names repeat.
            if (mqttUser == null)
            {
                return JsonConvert.SerializeObject(new
                {
                    success = false,
                    message = $"User '{effectiveUser}' not found",
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                });
            }

            // A caller may name a narrower user, never one beyond the server's own DEFAULT_USER
            var serverUser = Users.MQTTUsers.Users.FirstOrDefault(u => u.UserName == (Config?.DefaultUser ?? "admin"));
            // Both checks must pass, so a caller can act only within the rights of the server's
            // default user. For example, naming a more privileged user still fails for any command
            // the default user lacks. If no user has the default name, serverUser is null, and the
            // outcome is whatever CheckPermission returns for null.
            if (!Rules.PermissionRules.CheckPermission(spec.RequiredPermission, mqttUser, null, null) ||
                !Rules.PermissionRules.CheckPermission(spec.RequiredPermission, serverUser, null, null))
            {
                // The denial reply adds the required permission name, so the client can see which
                // right is missing.
                return JsonConvert.SerializeObject(new
                {
                    success = false,
                    message =
                        $"Permission denied for user '{effectiveUser}' on command '{spec.CommandName}'",
                    required = spec.RequiredPermission.ToString(),
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                });
            }

            // Execute the command using reflection
            var result =
                ExecuteHandlerMethod(spec.Namespace, spec.HandlerName, spec.MethodName, argument);

            // Stopped before metrics and logging, so those steps are not part of the recorded
            // latency.
            stopwatch.Stop();

            // Track metrics
            UpdateMetrics(spec.CommandName, stopwatch.ElapsedMilliseconds, result.Success, result.Message);

            // Log the execution
            await Logger.LogEventAsync(
                result.Success ? Logger.Level.Information : Logger.Level.Error,
                result.Success ? Logger.Outcome.Success : Logger.Outcome.Fail,
                "McpServerTools",
                spec.CommandName,
                $"Command executed via MCP: {result.Message}"
            );

            // errors and warnings are set to null when empty. With Newtonsoft's default settings
            // they are still written, as null values rather than empty arrays.
            return JsonConvert.SerializeObject(new
                {
                    success = result.Success,
                    message = result.Message,
                    command = spec.CommandName,
                    user = effectiveUser,
                    latencyMs = stopwatch.ElapsedMilliseconds,
                    errors = result.Errors.Any() ? result.Errors : null,
                    warnings = result.Warnings.Any() ? result.Warnings : null,
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                }, Formatting.Indented
            );
        }
        catch (Exception ex)
        {
            // This path files metrics under commandKey, which may differ from the spec.CommandName
            // used on the normal path, so the same command can gather counts under two entries.
            stopwatch.Stop();
            UpdateMetrics(commandKey, stopwatch.ElapsedMilliseconds, false, ex.Message);

            // The catch reply has no user, errors or warnings fields and is not indented, unlike
            // the success reply.
            return JsonConvert.SerializeObject(new
                {
                    success = false,
                    message = ex.Message,
                    command = commandKey,
                    latencyMs = stopwatch.ElapsedMilliseconds,
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                }
            );
        }
    }

    /// <summary>
    ///     Executes a handler method via reflection.
    /// </summary>
    private static Commands.CommandResult ExecuteHandlerMethod(string nameSpace, string handlerName,
        string methodName, string argument)
    {
        // Turns every handler outcome into a CommandResult and never lets an exception escape,
        // since the two catch blocks between them cover all exceptions. ExecuteCommandAsync relies
        // on this to always get a result it can report.
        try
        {
            // Without an assembly name, Type.GetType searches only the calling assembly and the
            // core library, so a handler type defined in another assembly yields "not found".
            var handlerType = Type.GetType($"{nameSpace}.{handlerName}");
            if (handlerType == null)
            {
                return new Commands.CommandResult
                    { Success = false, Message = $"Handler '{handlerName}' not found." };
            }

            // Only public static methods are found. If the name is overloaded, GetMethod throws
            // AmbiguousMatchException, which the general catch turns into an "Error:" result.
            var methodInfo = handlerType.GetMethod(methodName, System.Reflection.BindingFlags.Static |
                                                               System.Reflection.BindingFlags.Public);
            if (methodInfo == null)
            {
                return new Commands.CommandResult
                {
                    Success = false,
                    Message = $"Method '{methodName}' not found in '{handlerName}'."
                };
            }

            // Invoke the method
            var parameters = methodInfo.GetParameters();
            object result;

            // A parameterless handler ignores any argument that was supplied.
            if (parameters.Length == 0)
            {
                result = methodInfo.Invoke(null, null);
            }
            else if (parameters.Length == 1 && parameters[0].ParameterType == typeof(string))
            {
                // null becomes an empty string, so single-string handlers never receive null from
                // here.
                result = methodInfo.Invoke(null, new object[] { argument ?? string.Empty });
            }
            else
            {
                // Any other signature gets either no arguments, when the argument is empty, or a
                // single string. A method taking, for example, (string, int) then fails in
                // reflection with a parameter count mismatch, caught below.
                result = string.IsNullOrEmpty(argument)
                    ? methodInfo.Invoke(null, null)
                    : methodInfo.Invoke(null, new object[] { argument });
            }

            // Handle CommandResult return type
            if (result is Commands.CommandResult commandResult)
            {
                // A CommandResult passes through untouched, including its own Errors and Warnings.
                return commandResult;
            }

            // Handle boolean return type
            if (result is bool boolResult)
            {
                // For bool-returning handlers the message is the original argument text, not a
                // status description.
                return new Commands.CommandResult { Success = boolResult, Message = argument };
            }

            // Handle string or other types
            return new Commands.CommandResult { Success = true, Message = result?.ToString() ?? "Command executed" };
        }
        catch (System.Reflection.TargetInvocationException ex)
        {
            // Reflection wraps the handler's own exception in TargetInvocationException. The inner
            // message is reported when present.
            return new Commands.CommandResult
                { Success = false, Message = $"Error: {ex.InnerException?.Message ?? ex.Message}" };
        }
        catch (Exception ex)
        {
            // Catches reflection failures such as an ambiguous match, a wrong parameter count or
            // an argument type mismatch.
            return new Commands.CommandResult { Success = false, Message = $"Error: {ex.Message}" };
        }
    }

    /// <summary>
    ///     Updates tool invocation metrics.
    /// </summary>
    private static void UpdateMetrics(string toolName, long latencyMs, bool success, string error = "")
    {
        // Until ToolMetrics is assigned from outside, nothing is counted or published.
        if (ToolMetrics == null)
        {
            return;
        }

        // The first call for a name creates an entry with count 1 and its own latency as the
        // average. Later calls update the stored object in place through the update delegate.
        ToolMetrics.AddOrUpdate(toolName,
            new ToolInvocationMetrics
            {
                ToolName = toolName,
                InvocationCount = 1,
                SuccessCount = success ? 1 : 0,
                FailureCount = success ? 0 : 1,
                AverageLatencyMs = latencyMs,
                LastInvoked = DateTime.UtcNow,
                LastError = success ? "" : error
            },
            (key, existing) =>
            {
                existing.InvocationCount++;
                // Running mean from the previous average and the new count. For example, average
                // 10 after 1 call plus a 40 ms call gives count 2 and (10*1+40)/2 = 25.
                existing.AverageLatencyMs = (existing.AverageLatencyMs * (existing.InvocationCount - 1) +
                                             latencyMs) / existing.InvocationCount;
                existing.LastInvoked = DateTime.UtcNow;
                if (success)
                {
                    existing.SuccessCount++;
                }
                else
                {
                    existing.FailureCount++;
                    // LastError changes only on failure, so it keeps the latest failure message
                    // through later successes. A new entry created on success starts with "".
                    existing.LastError = error;
                }
                return existing;
            });

        // Publish metrics to broker system topics
        try
        {
            // Reads the entry back after the update to build the payload. successRate is a
            // percentage, for example 3 successes in 4 calls gives 75.
            var metrics = ToolMetrics[toolName];
            var metricsJson = JsonConvert.SerializeObject(new
            {
                toolName = toolName,
                invocationCount = metrics.InvocationCount,
                successCount = metrics.SuccessCount,
                failureCount = metrics.FailureCount,
                successRate = metrics.InvocationCount > 0 ? metrics.SuccessCount * 100d / metrics.InvocationCount : 0d,
                averageLatencyMs = Math.Round(metrics.AverageLatencyMs, 2),
                lastInvoked = metrics.LastInvoked.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            }, Formatting.Indented);

            // The topic path includes RouteName and the tool name, so changing RouteName moves
            // where metrics appear. Any publish error is swallowed so metrics never change a
            // tool's reply.
            StationRuntime.SendPublishOfTopic(
                $"$SYS/Calrorel/Routes/{RouteName}/Tools/{toolName}/Metrics", 
                metricsJson,
                "McpServerTools",
                0,
                true);
        }
        catch
        {
            // Ignore metric publishing errors
        }
    }

    /// <summary>
    ///     Gets the list of available tool names.
    /// </summary>
    private static string[] GetToolList()
    {
        // A hand-maintained list used only by get_broker_info. A new tool method is reported there
        // only once its MCP name is added here.
        return new[]
        {
            // Route tools
            "add_route", "remove_route", "remove_all_routes", "list_routes",
            "get_route_template", "list_route_templates", "check_route_connection",
            
            // Model tools
            "add_model", "remove_model", "remove_all_models",
            
            // Action tools
            "add_action", "remove_action", "run_action", "remove_all_actions",
            
            // Rule tools
            "add_rule", "remove_rule",
            
            // Python tools
            "add_python", "remove_python", "install_python_package",
            "list_python_packages", "remove_all_python_scripts",

            // GUI / Visualization tools
            "add_theme", "remove_theme", "list_themes", "list_panels", "get_panel_code", "refresh_visu",

            // Project tools
            "add_project", "remove_project", "load_project", "unload_project",
            "list_projects", "duplicate_project", "project_checkout",
            "project_pull", "project_status",

            // Environment variable tools
            "set_env", "remove_env", "list_env",

            // Secret tools
            "set_secret", "remove_secret", "list_secrets",
            
            // System tools
            "connection_status", "get_pending_status", "lot_diagnostic",
            
            // License tools
            "show_instance_key", "load_license",
            
            // Audit tools
            "audit_status", "audit_query", "decrypt_audit",
            
            // Info tools
            "get_broker_info", "get_available_commands"
        };
    }

    #endregion
}
