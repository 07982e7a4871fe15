/*
 * Receives one command line as an argument array, together with a base topic and a requesting
 * user, and runs the station operation it names. It answers with a text message through
 * StationRuntime.SendCloudCommandResponse on that base topic. Main first repairs the raw tokens
 * (case aliases, panel aliases, payloads split over several tokens) and puts -bt and -requestUser
 * in front. It then hands everything to a McMaster CommandLineApplication, which creates a
 * CLICommands instance, fills its [Option] properties and Argument0, and calls OnExecuteAsync.
 * OnExecuteAsync tests the options in a fixed order: help, login and listing, then asset commands
 * checked here against MQTTUsers and PermissionRules, then user management, trace points, and
 * finally commands forwarded to LotCommandDispatcher.DispatchAsync. The feedback helpers at the
 * end turn result enums into messages, log some of them and send the reply.
 */
using CalrorelAPI.Content;
using CalrorelAPI.Content.Models;
using TalroTix.Assets;
using TalroTix.Cloud;
using TalroTix.Helpers;
using TalroTix.Rules;
using TalroTix.Station;
using static TalroTix.Station.Instances;
using TalroTix.Users;
using McMaster.Extensions.CommandLineUtils;
using Newtonsoft.Json.Linq;
using Serilog.Events;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace TalroTix.Commands
{
    /// <summary>
    /// Holds the options of a single command line. Each Main call builds a new
    /// CommandLineApplication&lt;CLICommands&gt;, so every run works on its own instance, and the
    /// bound properties are the only state its methods share.
    /// </summary>
    public class CLICommands
    {
        /// <summary>
        /// A bool option with no CommandOptionType is a flag. OnExecuteAsync tests it before every
        /// other option and returns after sending the help text, so a line that also names another
        /// command runs only the help.
        /// </summary>
        [Option("-help|--help", Description = "Displays help information.")]
        public bool isHelp { get; }

        /// <summary>
        /// Tested third in OnExecuteAsync. The list prepared by CloudController.PrepareAssetList is
        /// turned into per-asset usage lines by provideAssetResult.
        /// </summary>
        [Option("-l|--list", Description = "Lists all assets.")]
        public bool isList { get; }

        /// <summary>
        /// Holds the account e-mail, while the password arrives as Argument0. Main rewrites a
        /// leading "-L" to "--login" so that the case-distinct short name still reaches this
        /// option.
        /// </summary>
        [Option("--login", CommandOptionType.SingleValue, Description = "Logs in with specified credentials.")]
        public string? isLogin { get; }

        /// <summary>
        /// Holds the asset name. An optional version in Argument0, such as "2.1.0", is sent to the
        /// cloud as "2_1_0" by Install.
        /// </summary>
        [Option("-I|--install", CommandOptionType.SingleValue, Description = "Installs the specified asset.")]
        public string isInstall { get; }

        /// <summary>
        /// The option value is passed to InstallWithToken as the asset name and Argument0 as the
        /// token. The version is fixed at "1_0_0" for this path.
        /// </summary>
        [Option("-It|--install-with-token", CommandOptionType.SingleValue, Description = "Installs the specified asset with a token.")]
        public string? isInstallWithToken { get; }

        /// <summary>
        /// Uninstalls through CloudController.UninstallAsset after an AssetManagementRemove
        /// permission check on the requesting user.
        /// </summary>
        [Option("-U|--uninstall", CommandOptionType.SingleValue, Description = "Uninstalls the specified asset.")]
        public string? isUninstall { get; }

        /// <summary>
        /// The option value becomes the asset name and Argument0 the token for UninstallWithToken,
        /// which also removes the asset from the cloud account.
        /// </summary>
        [Option("-Ut|--uninstall-with-token", CommandOptionType.SingleValue, Description = "Uninstalls the specified asset using a token.")]
        public string isUninstallWithToken { get; }

        /// <summary>
        /// Names the asset whose stored configuration RunAsset loads and starts it with.
        /// </summary>
        [Option("-R|--run", CommandOptionType.SingleValue, Description = "Runs the specified asset.")]
        public string isStart { get; }

        /// <summary>
        /// Names the asset passed to StationRuntime.Assets.StopAsset after an AssetManagementStop
        /// permission check.
        /// </summary>
        [Option("-S|--stop", CommandOptionType.SingleValue, Description = "Stops the specified asset.")]
        public string isStop { get; }

        /// <summary>
        /// The asset's RunDefaultHelp output is stored as its configuration through
        /// StationRuntime.StoreConfig, so the reply is the same as for a config save.
        /// </summary>
        [Option("-assetDefaultConfig|--asset-default-config", CommandOptionType.SingleValue, Description = "Resets asset configuration to default.")]
        public string isAssetDefaultConfigGather { get; }

        /// <summary>
        /// The text returned by RunCheckConfig for this asset is sent back with an "AssetHelp: "
        /// prefix.
        /// </summary>
        [Option("-assetHelp|--asset-help", CommandOptionType.SingleValue, Description = "Shows help for the specified asset.")]
        public string isAssetFeedback { get; }

        /// <summary>
        /// The text returned by RunGetSchema is sent back with an "AssetSchema: " prefix.
        /// </summary>
        [Option("-assetSchema|--asset-schema", CommandOptionType.SingleValue, Description = "Shows the schema config for the specified asset.")]
        public string isAssetSchema { get; }

        /// <summary>
        /// Names the asset; the JSON to store arrives as Argument0.
        /// </summary>
        [Option("-assetConfigSave|--asset-config-save", CommandOptionType.SingleValue, Description = "Saves the new JSON configuration for the specified asset.")]
        public string isAssetConfigSave { get; }

        /// <summary>
        /// The loaded JSON is returned through an out parameter and shown only when the load
        /// reports ConfigFeedback.Ok.
        /// </summary>
        [Option("-assetConfigLoad|--asset-config-load", CommandOptionType.SingleValue, Description = "Loads the configuration for the specified asset.")]
        public string isAssetConfigLoad { get; }

        /// <summary>
        /// Names the asset; the new policy arrives as Argument0, and the change needs the
        /// AssetManagementPolicySet permission.
        /// </summary>
        [Option("-assetPolicySet|--asset-policy-set", CommandOptionType.SingleValue, Description = "Sets the restart policy for the asset.")]
        public string isAssetPolicy { get; }

        /// <summary>
        /// Names the asset; the new name arrives as Argument0 and is echoed in the reply.
        /// </summary>
        [Option("-assetNameSet|--asset-name-set", CommandOptionType.SingleValue, Description = "Changes the name of the asset.")]
        public string isAssetName { get; }

        /// <summary>
        /// Main always fills this from its basetopic parameter, and every reply sent by this
        /// instance goes to this topic.
        /// </summary>
        [Option("-bt|--base-topic", CommandOptionType.SingleValue, Description = "Sets the MQTT base topic.")]
        public string BaseTopic { get; } = null;

        /// <summary>
        /// Main always fills this from its user parameter. It is matched exactly against
        /// MQTTUser.UserName for permission checks and is passed on as the requester to user
        /// operations and the dispatcher.
        /// </summary>
        [Option("-requestUser|--request-user", CommandOptionType.SingleValue, Description = "Specifies the requesting user.")]
        public string informedRequestUser { get; } = null;

        /// <summary>
        /// Holds the new user name; the password arrives as Argument0 and is passed to
        /// StationRuntime.AddUser as the data argument.
        /// </summary>
        [Option("-addUser|--add-user", CommandOptionType.SingleValue, Description = "Adds a new user.")]
        public string isAddUser { get; }

        /// <summary>
        /// Holds the user name; no data is passed, so ManageUser gets an empty string.
        /// </summary>
        [Option("-removeUser|--remove-user", CommandOptionType.SingleValue, Description = "Removes a user.")]
        public string isRemoveUser { get; }

        /// <summary>
        /// Holds the user name; the new password arrives as Argument0.
        /// </summary>
        [Option("-changeUserPassword|--change-user-password", CommandOptionType.SingleValue, Description = "Changes the password for a user.")]
        public string isChangePassword { get; }

        /// <summary>
        /// Holds the user name; Argument0 is passed as the setting data and echoed in the success
        /// or failure message.
        /// </summary>
        [Option("-changeUserSettings|--change-user-settings", CommandOptionType.SingleValue, Description = "Changes settings for a user.")]
        public string isChangeSettings { get; }

        /// <summary>
        /// Holds the user name; the group name arrives as Argument0.
        /// </summary>
        [Option("-addUserToGroup|--add-user-to-group", CommandOptionType.SingleValue, Description = "Adds a user to a group. Usage: -addUserToGroup <username> <groupname>")]
        public string isAddUserToGroup { get; }

        /// <summary>
        /// Holds the user name; the group name arrives as Argument0.
        /// </summary>
        [Option("-removeUserFromGroup|--remove-user-from-group", CommandOptionType.SingleValue, Description = "Removes a user from a group. Usage: -removeUserFromGroup <username> <groupname>")]
        public string isRemoveUserFromGroup { get; }

        /// <summary>
        /// Holds the user name. StationRuntime.GetUserGroups returns both a result code and the
        /// group list.
        /// </summary>
        [Option("-listUserGroups|--list-user-groups", CommandOptionType.SingleValue, Description = "Lists all groups for a user. Usage: -listUserGroups <username>")]
        public string isListUserGroups { get; }

        /// <summary>
        /// Republishes asset information and the MQTT state, then returns without a text reply.
        /// </summary>
        [Option("-updateData|--update-data", CommandOptionType.NoValue, Description = "Updates data (no parameters needed).")]
        public bool isUpdateData { get; }

        /// <summary>
        /// Parsed by processAddTrace as comma-separated key=value pairs.
        /// </summary>
        [Option("-addTraceLog|--add-trace-log", CommandOptionType.SingleValue, Description = "Adds a trace log point. Format: topic=<Topic>,level=<Level>,lifetime=<Seconds>,messageContains=<Substring>,format=<Format>")]
        public string? AddTraceLog { get; }

        /// <summary>
        /// The text returned by Logger.ListTracePoints is sent as the reply.
        /// </summary>
        [Option("-listTraceLogs|--list-trace-logs", CommandOptionType.NoValue, Description = "Lists all active trace points.")]
        public bool IsListTraces { get; }

        /// <summary>
        /// Holds the trace point's MQTT topic, which is handed to Logger.RemoveTracePoint; that
        /// call's return text becomes the reply.
        /// </summary>
        [Option("-removeTraceLog|--remove-trace-log", CommandOptionType.SingleValue, Description = "Removes a specific trace point by its MQTT topic.")]
        public string RemoveTrace { get; }

        /// <summary>
        /// The text returned by Logger.RemoveAllTracePoints is sent as the reply.
        /// </summary>
        [Option("-removeAllTraceLogs|--remove-all-trace-logs", CommandOptionType.NoValue, Description = "Removes all active trace log points.")]
        public bool IsRemoveAllTraces { get; }

        /// <summary>
        /// OnExecuteAsync only tests this value for being non-empty. The bearer token comes from
        /// Argument0, and every asset currently held by StationRuntime.Assets is uninstalled.
        /// </summary>
        [Option("-uninstallMultiple|--uninstall-multiple", Description = "Uninstalls multiple assets.Usage : -uninstallMultiple all <BearerToken> unninstalls all assets ")]
        public string isUninstallMultiple { get; }

        [Option("-systemRestore|--system-restore", Description = "Restores everything for this edge device. Gets from a JSON the assets, asset configuration, powerups, broker configuration.")]
        public string SystemRestoreJson { get; }

        [Option("-systemBackup|--system-backup", Description = "Provides system backup of all configuration details and stores in a file  ")]
        public string isSystemBackup { get; }

        /// <summary>
        /// A flag: the rule text itself arrives as the positional Argument0, which Main may have
        /// built by joining a split DEFINE line.
        /// </summary>
        [Option("-addRule|--add-rule", Description = "Adds a new permission rule.")]
        public bool isAddRule { get; }

        /// <summary>
        /// The option value and Argument0 are joined with a space before dispatch; with no
        /// Argument0 the result keeps a trailing space, e.g. "r1 ".
        /// </summary>
        [Option("-removeRule|--remove-rule", CommandOptionType.SingleValue, Description = "Removes a  permission rule.")]
        public string isRemoveRule { get; }

        /// <summary>
        /// A flag whose route definition arrives as Argument0 and is forwarded unchanged.
        /// </summary>
        [Option("-addRoute|--add-route", Description = "Adds a new route connection.")]
        public bool isAddRoute { get; }

        /// <summary>
        /// Joined with Argument0 the same way as the remove-rule value.
        /// </summary>
        [Option("-removeRoute|--remove-route", CommandOptionType.SingleValue, Description = "Removes a route connection.")]
        public string isRemoveRoute { get; }

        /// <summary>
        /// A flag whose model definition arrives as Argument0.
        /// </summary>
        [Option("-addModel|--add-model", Description = "Adds a new model structure.")]
        public bool isAddModel { get; }

        /// <summary>
        /// The target name is joined with Argument0 before dispatch.
        /// </summary>
        [Option("-lotDiagnostic|--lot-diagnostic", CommandOptionType.SingleValue, Description = "Runs LOT diagnostic on the specified model/action/route/rule.")]
        public string isLotDiagnostic { get; }

        /// <summary>
        /// Joined with Argument0 before dispatch.
        /// </summary>
        [Option("-removeModel|--remove-model", CommandOptionType.SingleValue, Description = "Removes a model structure.")]
        public string isRemoveModel { get; }

        /// <summary>
        /// A flag whose action definition arrives as Argument0.
        /// </summary>
        [Option("-addAction|--add-action", Description = "Adds a new action event/function.")]
        public bool isAddAction { get; }

        /// <summary>
        /// Joined with Argument0 before dispatch.
        /// </summary>
        [Option("-removeAction|--remove-action", CommandOptionType.SingleValue, Description = "Removes a action event/function.")]
        public string isRemoveAction { get; }

        /// <summary>
        /// For the "remove &lt;actionName&gt;" form, the option takes "remove" and Argument0 takes
        /// the action name. The two are rejoined as "remove myAction" before dispatch.
        /// </summary>
        [Option("-actionTrace|--action-trace", CommandOptionType.SingleValue, Description = "Enable/disable action trace. Usage: <actionName>, all, off, remove <actionName>")]
        public string isActionTrace { get; }

        /// <summary>
        /// The action name is joined with Argument0 before dispatch, so one extra token can travel
        /// with it.
        /// </summary>
        [Option("-runAction|--run-action", CommandOptionType.SingleValue, Description = "Runs a action event/function.")]
        public string isRunAction { get; }

        /// <summary>
        /// A flag; Main concatenates the first two tokens after it, and the result reaches the
        /// dispatcher as Argument0.
        /// </summary>
        [Option("-addPython|--add-python", Description = "Adds or updates a Python script. Usage: -addPython <name> <code>")]
        public bool isAddPython { get; }

        /// <summary>
        /// Only the script name is forwarded; Argument0 is not read for this command.
        /// </summary>
        [Option("-removePython|--remove-python", CommandOptionType.SingleValue, Description = "Removes a Python script by name.")]
        public string isRemovePython { get; }

        /// <summary>
        /// Holds the package name, which is forwarded alone.
        /// </summary>
        [Option("-installPythonPackage|--install-python-package", CommandOptionType.SingleValue, Description = "Installs a Python package using pip.")]
        public string? isInstallPythonPackage { get; }

        /// <summary>
        /// Dispatched with an empty argument string.
        /// </summary>
        [Option("-listPythonPackages|--list-python-packages", CommandOptionType.NoValue, Description = "Lists all installed Python packages.")]
        public bool isListPythonPackages { get; }

        /// <summary>
        /// Dispatched with an empty argument string.
        /// </summary>
        [Option("-removeAllPythonScripts|--remove-all-python-scripts", CommandOptionType.NoValue, Description = "Removes all Python scripts.")]
        public bool isRemoveAllPythonScripts { get; }

        // VoT Themes (THEME)
        [Option("-addTheme|--add-theme", Description = "Adds or updates a THEME definition. Usage: -addTheme <code>")]
        public bool isAddTheme { get; }

        /// <summary>
        /// Holds the theme name, forwarded alone.
        /// </summary>
        [Option("-removeTheme|--remove-theme", CommandOptionType.SingleValue, Description = "Removes a THEME definition by name.")]
        public string? isRemoveTheme { get; }

        /// <summary>
        /// Dispatched with an empty argument string.
        /// </summary>
        [Option("-removeAllThemes|--remove-all-themes", CommandOptionType.NoValue, Description = "Removes all THEME definitions.")]
        public bool isRemoveAllThemes { get; }

        /// <summary>
        /// Dispatched with an empty argument string; the dispatcher publishes the result.
        /// </summary>
        [Option("-listThemes|--list-themes", CommandOptionType.NoValue, Description = "Lists all themes by publishing to $SYS/Calrorel/VoT/Themes/.")]
        public bool isListThemes { get; }

        // VoT Panels (PANEL)
        [Option("-addPanel|--add-panel|-addVisu|--add-visu", Description = "Adds or updates a PANEL/Visu definition. Usage: -addVisu DEFINE PANEL ...")]
        public bool isAddPanel { get; }

        /// <summary>
        /// Main maps "-removePanel" to "-removeVisu", so both spellings bind here.
        /// </summary>
        [Option("-removePanel|--remove-panel|-removeVisu|--remove-visu", CommandOptionType.SingleValue, Description = "Removes a PANEL/Visu definition by name.")]
        public string? isRemovePanel { get; }

        /// <summary>
        /// Main maps "-listPanels" to "-listVisu" before parsing.
        /// </summary>
        [Option("-listPanels|--list-panels|-listVisu|--list-visu", CommandOptionType.NoValue, Description = "Lists all panels by publishing to $SYS/Calrorel/VoT/Panels/.")]
        public bool isListPanels { get; }

        /// <summary>
        /// Main maps "-panelCode" to "-visuCode"; the panel name is forwarded alone.
        /// </summary>
        [Option("-panelCode|--panel-code|-visuCode|--visu-code", CommandOptionType.SingleValue, Description = "Gets the LoTV source code of a deployed panel by name.")]
        public string? isPanelCode { get; }

        /// <summary>
        /// Holds the panel name; the state comes as Argument0 and is appended only when it is
        /// non-empty.
        /// </summary>
        [Option("-updateVisuState|--update-visu-state", CommandOptionType.SingleValue,
                Description = "Change panel lifecycle state. Usage: -updateVisuState <name> <DRAFT|PUBLISHED|ARCHIVED>")]
        public string? isUpdateVisuState { get; }

        /// <summary>
        /// Holds the whole "lot64:" payload. Main rejoins it when the caller delivered it as two
        /// tokens.
        /// </summary>
        [Option("-addVisuFile|--add-visu-file", CommandOptionType.SingleValue,
                Description = "Deploys all DEFINE PANEL blocks from a .lot file. Pass content as lot64:<base64>. Usage: -addVisuFile lot64:<base64>")]
        public string? isAddVisuFile { get; }

        /// <summary>
        /// Dispatched with an empty argument string.
        /// </summary>
        [Option("-refreshVisu|--refresh-visu", CommandOptionType.NoValue,
                Description = "Recompiles all panels and republishes $Visu retained topics and $Visu/Catalog to every connected client.")]
        public bool isRefreshVisu { get; }

        /// <summary>
        /// Tested against null rather than for emptiness, so the empty value Main supplies for a
        /// bare -addProject still reaches the dispatcher.
        /// </summary>
        [Option("-addProject|--add-project", CommandOptionType.SingleValue,
                Description = "Adds a project from git URL, local folder, .zip path, or zip64:<base64>. Optional arg: branch (git), folder name, load, or \"name load\". Usage: -addProject <url|path|zip|zip64:...> [branch|name|load]")]
        public string? isAddProject { get; }

        /// <summary>
        /// Holds the project name, forwarded alone.
        /// </summary>
        [Option("-removeProject|--remove-project", CommandOptionType.SingleValue,
                Description = "Removes a project by name.")]
        public string? isRemoveProject { get; }

        /// <summary>
        /// Holds the project name, forwarded alone.
        /// </summary>
        [Option("-loadProject|--load-project", CommandOptionType.SingleValue,
                Description = "Loads a project by name, replacing current entities.")]
        public string? isLoadProject { get; }

        /// <summary>
        /// Dispatched with an empty argument string.
        /// </summary>
        [Option("-unloadProject|--unload-project", CommandOptionType.NoValue,
                Description = "Unloads the active project.")]
        public bool isUnloadProject { get; }

        /// <summary>
        /// Dispatched with an empty argument string.
        /// </summary>
        [Option("-listProjects|--list-projects", CommandOptionType.NoValue,
                Description = "Lists all available projects.")]
        public bool isListProjects { get; }

        /// <summary>
        /// Holds the project name, forwarded alone.
        /// </summary>
        [Option("-getProject|--get-project", CommandOptionType.SingleValue,
                Description = "Exports a project as a zip (base64) published on $SYS/Calrorel/Projects/<name>/download. Usage: -getProject <project-name>")]
        public string? isGetProject { get; }

        /// <summary>
        /// Holds the source project; the new name arrives as Argument0 and is joined with a space.
        /// </summary>
        [Option("-duplicateProject|--duplicate-project", CommandOptionType.SingleValue,
                Description = "Duplicates a project. Usage: -duplicateProject <source> <newName>")]
        public string? isDuplicateProject { get; }

        /// <summary>
        /// Holds the project name; the ref arrives as Argument0.
        /// </summary>
        [Option("-projectCheckout|--project-checkout", CommandOptionType.SingleValue,
                Description = "Checks out a branch/tag/commit in a project. Usage: -projectCheckout <project> <ref>")]
        public string? isProjectCheckout { get; }

        /// <summary>
        /// Holds the project name, forwarded alone.
        /// </summary>
        [Option("-projectPull|--project-pull", CommandOptionType.SingleValue,
                Description = "Pulls latest changes for a project.")]
        public string? isProjectPull { get; }

        /// <summary>
        /// Holds the project name, forwarded alone.
        /// </summary>
        [Option("-projectStatus|--project-status", CommandOptionType.SingleValue,
                Description = "Shows git status for a project.")]
        public string? isProjectStatus { get; }

        [Option("--project", CommandOptionType.SingleValue, Description = "Startup: load project from git URL or local path.")]
        public string? StartupProject { get; }

        [Option("--branch", CommandOptionType.SingleValue, Description = "Startup: branch/tag to checkout when loading a project.")]
        public string? StartupBranch { get; }

        /// <summary>
        /// Dispatched together with Argument0, which may be null.
        /// </summary>
        [Option("-removeAllModels|--remove-all-models", CommandOptionType.NoValue, Description = "Removes all Models.")]
        public bool isRemoveAllModels { get; }

        /// <summary>
        /// Dispatched together with Argument0, which may be null.
        /// </summary>
        [Option("-removeAllActions|--remove-all-actions", CommandOptionType.NoValue, Description = "Removes all Actions.")]
        public bool isRemoveAllActions { get; }

        /// <summary>
        /// Dispatched together with Argument0, which may be null.
        /// </summary>
        [Option("-removeAllRoutes|--remove-all-routes", CommandOptionType.NoValue, Description = "Removes all Routes.")]
        public bool isRemoveAllRoutes { get; }

        /// <summary>
        /// Dispatched with an empty argument string.
        /// </summary>
        [Option("-getPendingStatus|--get-pending-status", CommandOptionType.NoValue, Description = "Gets the status of all pending models and actions.")]
        public bool isGetPendingStatus { get; }

        /// <summary>
        /// The first token that no option consumes lands here, and it is null when there is none.
        /// Depending on the command it carries a password, version, token, JSON config, new name or
        /// policy, group name, definition text or a second operand. Main places -bt and
        /// -requestUser with their values first, so neither can end up here.
        /// </summary>
        [Argument(0, Description = "The argument zero")]
        public string Argument0 { get; }
        public string[] RemainingArguments { get; }

        /// <summary>
        /// Dispatched with an empty argument string in the second chain of OnExecuteAsync.
        /// </summary>
        [Option("--show-instance-key", Description = "Displays the current ClientInstanceKey.")]
        public bool ShowInstanceKey { get; }

        /// <summary>
        /// Holds a license file path; it is only acted on when non-empty.
        /// </summary>
        [Option("--load-license", Description = "Loads and validates a license file using the current ClientInstanceKey.")]
        public string? LoadLicenseFile { get; set; }

        /// <summary>
        /// Holds the license text itself, forwarded as one argument string.
        /// </summary>
        [Option("--install-license", CommandOptionType.SingleValue, Description = "Installs a license delivered as the encrypted license file content (same text as the .license file). Use this from the HMI: read the license file and pass its content as the argument.")]
        public string? InstallLicenseContent { get; set; }

        /// <summary>
        /// Dispatched with an empty argument string.
        /// </summary>
        [Option("-connectionStatus|--connection-status", CommandOptionType.NoValue,
                Description = "Shows the status of all database connections and their recovery patterns.")]
        public bool IsConnectionStatus { get; }

        /// <summary>
        /// Dispatched with an empty argument string.
        /// </summary>
        [Option("-listRoutes|--list-routes", CommandOptionType.NoValue,
                Description = "Lists all registered routes with their name and type.")]
        public bool IsListRoutes { get; }

        /// <summary>
        /// Dispatched with an empty argument string.
        /// </summary>
        [Option("-checkActionUsage|--check-action-usage", CommandOptionType.NoValue,
                Description = "Reports the action usage of the routes' events.")]
        public bool IsCheckActionUsage { get; }

        /// <summary>
        /// Holds the route type name, forwarded alone.
        /// </summary>
        [Option("-routeCode|--route-code", CommandOptionType.SingleValue,
                Description = "Gets the template code for a specific route type with parameter metadata.")]
        public string? IsRouteCode { get; }

        /// <summary>
        /// Holds the route name, forwarded alone.
        /// </summary>
        [Option("-checkRouteConnection|--check-route-connection", CommandOptionType.SingleValue,
                Description = "Tests the connection to a route by name and returns status in JSON format.")]
        public string? IsCheckRouteConnection { get; }

        /// <summary>
        /// Dispatched with an empty argument string.
        /// </summary>
        [Option("-listTemplates|--list-templates", CommandOptionType.NoValue,
                Description = "Lists all available route templates with metadata in JSON format.")]
        public bool IsListTemplates { get; }

        /// <summary>
        /// Tested against null like the add-project option. Main gives a bare -discoverAIProviders
        /// an empty value, so it runs without JSON overrides.
        /// </summary>
        [Option("-discoverAIProviders|--discover-ai-providers", CommandOptionType.SingleValue,
                Description = "Probes all LLM providers (Ollama, OpenAI, Mistral, Anthropic) for reachability and available models. API keys are read from secrets/env vars (OPENAI_API_KEY, MISTRAL_API_KEY, ANTHROPIC_API_KEY, OLLAMA_HOST). Optional JSON argument overrides: {\"ollamaUrl\":\"...\",\"openaiKey\":\"...\",\"mistralKey\":\"...\",\"anthropicKey\":\"...\"}. Results published to $SYS/Calrorel/AI/Providers (retained).")]
        public string? IsDiscoverAIProviders { get; }

        /// <summary>
        /// "NAME=value" plus Argument0 joined with a space, so a value split once at a space is
        /// rebuilt: value "A=hello" with Argument0 "world" becomes "A=hello world".
        /// </summary>
        [Option("-setEnv|--set-env", CommandOptionType.SingleValue,
                Description = "Sets an environment variable. Format: NAME=value")]
        public string? IsSetEnv { get; }

        /// <summary>
        /// Holds the variable name, forwarded alone.
        /// </summary>
        [Option("-removeEnv|--remove-env", CommandOptionType.SingleValue,
                Description = "Removes an environment variable by name.")]
        public string? IsRemoveEnv { get; }

        /// <summary>
        /// Dispatched with an empty argument string.
        /// </summary>
        [Option("-listEnv|--list-env", CommandOptionType.NoValue,
                Description = "Lists all managed environment variables.")]
        public bool IsListEnv { get; }

        /// <summary>
        /// Joined with Argument0 exactly as the set-env value is.
        /// </summary>
        [Option("-setSecret|--set-secret", CommandOptionType.SingleValue,
                Description = "Sets a secret (encrypted). Format: NAME=value")]
        public string? IsSetSecret { get; }

        /// <summary>
        /// Holds the secret name, forwarded alone.
        /// </summary>
        [Option("-removeSecret|--remove-secret", CommandOptionType.SingleValue,
                Description = "Removes a secret by name.")]
        public string? IsRemoveSecret { get; }

        /// <summary>
        /// Dispatched with an empty argument string.
        /// </summary>
        [Option("-listSecrets|--list-secrets", CommandOptionType.NoValue,
                Description = "Lists all secret names (values are not shown).")]
        public bool IsListSecrets { get; }

        /// <summary>
        /// Dispatched with an empty argument string.
        /// </summary>
        [Option("-auditStatus|--audit-status", CommandOptionType.NoValue,
                Description = "Shows audit configuration and statistics.")]
        public bool IsAuditStatus { get; }

        /// <summary>
        /// Holds the date. When a filter is also given, the two are sent as one string separated by
        /// "|", e.g. "&lt;date&gt;|operationName=UserLogin".
        /// </summary>
        [Option("-auditQuery|--audit-query", CommandOptionType.SingleValue,
                Description = "Query audit records for a date (YYYY-MM-DD). Use with --audit-filter for filtering.")]
        public string? IsAuditQuery { get; }

        /// <summary>
        /// Read only while building the audit query argument, and ignored for every other command.
        /// </summary>
        [Option("-auditFilter|--audit-filter", CommandOptionType.SingleValue,
                Description = "Filter for audit query. Format: field=value (e.g., operationName=UserLogin)")]
        public string? IsAuditFilter { get; }

        /// <summary>
        /// Holds the date. An export path, if given, is appended after a "|".
        /// </summary>
        [Option("-decryptAudit|--decrypt-audit", CommandOptionType.SingleValue,
                Description = "Decrypt audit log for a date (YYYY-MM-DD). Requires CALROREL_AUDIT_KEY env var or audit.key file.")]
        public string? IsDecryptAudit { get; }

        /// <summary>
        /// Read only together with the decrypt-audit option.
        /// </summary>
        [Option("-auditExport|--audit-export", CommandOptionType.SingleValue,
                Description = "Export decrypted audit log to JSON file. Use with --decrypt-audit.")]
        public string? IsAuditExport { get; }

        /// <summary>
        /// Normalizes the tokens, builds the parser and starts ExecuteAsync without awaiting it.
        /// The method therefore returns while the command may still be running, and its results
        /// arrive later as responses on basetopic.
        /// </summary>
        public static void Main(string[] args, string basetopic, string user)
        {
            // Null and empty tokens are dropped first, so args[0] is the command name and the
            // fixed indexes used by the joins below refer to real tokens.
            args = args.Where(arg => !string.IsNullOrEmpty(arg)).ToArray();

            // -L (login) differs from -l (list) only in case, which option names cannot.
            if (args.Length > 0 && args[0] == "-L")
                args[0] = "--login";
            // An option keeps only the last short name of its template, so the -…Panel names are
            // passed on as their -…Visu aliases.
            if (args.Length > 0)
                args[0] = args[0] switch { "-addPanel" => "-addVisu", "-removePanel" => "-removeVisu", "-listPanels" => "-listVisu", "-panelCode" => "-visuCode", _ => args[0] };

            // Rejoin -addVisuFile lot64:<b64...> when split across two args
            if (args.Length >= 3 &&
                args[0].Equals("-addVisuFile", StringComparison.OrdinalIgnoreCase) &&
                args[1].StartsWith("lot64:", StringComparison.OrdinalIgnoreCase))
            {
                // Joins the two payload halves with no separator, e.g.
                // ["-addVisuFile","lot64:abc","def"] becomes value "lot64:abcdef".
                args[1] = args[1] + args[2];
                // The array is cut to two entries, so any token after args[2] is discarded.
                args = new[] { args[0], args[1] };
            }

            // For a zip64 project, args[2] carries the optional load/name argument and, possibly,
            // further options packed into one string; this block splits them apart again.
            if (args.Length >= 3 &&
                args[0].Equals("-addProject", StringComparison.OrdinalIgnoreCase) &&
                args[1].StartsWith("zip64:", StringComparison.OrdinalIgnoreCase))
            {
                string packed = args[2];
                // The marker includes the spaces on both sides, so only a standalone -bt flag
                // matches and not text that merely contains "-bt".
                const string btMarker = " -bt ";
                // Searched case-insensitively; the first occurrence decides where the load
                // argument ends.
                int btIdx = packed.IndexOf(btMarker, StringComparison.OrdinalIgnoreCase);
                string loadArg;
                string trailing;
                if (btIdx >= 0)
                {
                    // Example: packed "load -bt site/a" gives btIdx 4 and loadArg "load".
                    loadArg = packed.Substring(0, btIdx).TrimEnd();
                    // btIdx + 1 skips the leading space of the marker, so trailing becomes "-bt
                    // site/a".
                    trailing = packed.Substring(btIdx + 1).TrimStart();
                }
                else if (packed.TrimStart().StartsWith('-'))
                {
                    // Packed text that begins with an option (e.g. "-bt x", which has no leading
                    // space and so misses the marker) carries no load argument at all.
                    loadArg = "";
                    trailing = packed;
                }
                else
                {
                    // With no option inside, the whole string is the load argument, such as "load"
                    // or "name load".
                    loadArg = packed;
                    trailing = "";
                }
                // The load argument joins the zip64 value with a space, giving one token such as
                // "zip64:... load" that the dispatcher receives intact.
                if (loadArg.Length > 0)
                    args[1] = args[1] + " " + loadArg;
                // With nothing trailing, only the command and its value remain; tokens after
                // args[2] are dropped.
                if (string.IsNullOrEmpty(trailing))
                    args = new[] { args[0], args[1] };
                else
                {
                    // A null separator array makes Split break on any whitespace, and
                    // RemoveEmptyEntries drops runs of spaces.
                    var tail = trailing.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
                    // Room for the command, its value and each trailing token: for "-bt site/a"
                    // the array has four entries.
                    var rebuilt = new string[2 + tail.Length];
                    rebuilt[0] = args[0];
                    rebuilt[1] = args[1];
                    // Trailing tokens start at index 2, giving ["-addProject","zip64:...
                    // load","-bt","site/a"].
                    Array.Copy(tail, 0, rebuilt, 2, tail.Length);
                    args = rebuilt;
                }
            }

            // Join python code spans split across args (things may split on newlines/spaces)
            if (args.Length > 2)
            {
                // Only the first following token is absorbed into args[1]; tokens beyond args[2]
                // stay separate.
                if (args[0].Equals("-addPython", StringComparison.OrdinalIgnoreCase))
                {
                    // Concatenated without a separator, so the caller's split point must be where
                    // no character was lost.
                    args[1] = args[1] + args[2];
                    args[2] = ""; // mark as empty; will be filtered out later
                }

                // A definition may begin with comment lines, as the -routeCode templates do.
                if (args[1].Equals("DEFINE") || args[1].StartsWith("//"))
                {
                    // Example: ["-addModel","DEFINE","MODEL m ..."] becomes "DEFINE MODEL m ...".
                    // The test is case-sensitive on "DEFINE", and for -addPython args[2] is
                    // already empty here, which only adds a trailing space.
                    args[1] = args[1] + " " + args[2];
                    args[2] = ""; // mark as empty; will be filtered out later
                }
            }

            // Filter out empty tokens again after joins
            args = args.Where(arg => !string.IsNullOrEmpty(arg)).ToArray();
            // A bare -addProject gets an empty value, so its usage line is answered; a bare
            // -discoverAIProviders runs without its optional JSON.
            if (args.Length == 1 && (args[0] == "-addProject" || args[0] == "-discoverAIProviders")) args = new[] { args[0], "" };

            // Put "-bt" and basetopic before the existing args, so an option given without its
            // value cannot take "-bt" as its value
            string[] modifiedArgs = new string[args.Length + 4];
            // The original tokens are shifted to start at index 4, leaving the first four slots
            // for the injected options.
            Array.Copy(args, 0, modifiedArgs, 4, args.Length);
            // Example: ["-R"] becomes ["-bt", basetopic, "-requestUser", user, "-R"]; "-R" then
            // lacks a value, which the parser reports instead of taking a later token.
            modifiedArgs[0] = "-bt";
            modifiedArgs[1] = basetopic;
            modifiedArgs[2] = "-requestUser";
            modifiedArgs[3] = user;

            // A command line the parser refuses is answered with the parser's message; other
            // faults of the command execution are logged instead of leaving the task unobserved.
            var app = new CommandLineApplication<CLICommands>();
            // The default conventions bind the [Option] and [Argument] attributes to the
            // properties and find OnExecuteAsync as the method to run after parsing.
            app.Conventions.UseDefaultConventions();
            // The continuation is registered only for faults, so a successful run produces no
            // further work here; a parse error becomes a response on basetopic, and any other
            // fault is logged with the first token as the command.
            app.ExecuteAsync(modifiedArgs).ContinueWith(t =>
            {
                // GetBaseException unwraps the AggregateException that the faulted task carries,
                // so the parser's own exception type can be matched.
                if (t.Exception?.GetBaseException() is CommandParsingException parseError)
                    StationRuntime.SendCloudCommandResponse(parseError.Message, basetopic);
                else if (t.IsFaulted)
                    Serilog.Log.Error(t.Exception?.GetBaseException(), "CLICommands execution failed for command: {Command}", args.FirstOrDefault());
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// The branches are tried in source order. The asset chain does not return after its work,
        /// so the checks below still run and find their options unset, while later groups return at
        /// their first match. The final chain dispatches licensing, route, environment, secret and
        /// audit commands.
        /// </summary>
        private async Task OnExecuteAsync()
        {
            if (isHelp)
            {
                // Sends the fixed help text and ignores every other option on the line.
                provideHelp();
                return;
            }

            if (isLogin != null)
            {
                // Initializes the cloud controller and authenticates with the e-mail and the
                // password in Argument0.
                this.Login();
                return;
            }

            if (isList)
            {
                // Prepares the account's asset list and formats it, or explains why it could not
                // be read.
                provideAssetResult(global::TalroTix.Cloud.CloudController.PrepareAssetList());
                return;
            }

            if (isInstall != null)
            {
                // Install does its own permission check and sends its own reply; no return
                // follows, so the asset else-if chain below is then evaluated as well.
                this.Install();
            }

            if (isInstallWithToken != null)
                InstallWithToken(Argument0, this.isInstallWithToken, "1_0_0");
            else if (isUninstall != null)
            {
                // The requester is looked up by exact user name; an unknown requester counts as
                // having no permission.
                var user = MQTTUsers.Users.FirstOrDefault(u => u.UserName == this.informedRequestUser);
                if (user == null || !PermissionRules.CheckPermission(OperationType.AssetManagementRemove, user))
                {
                    // The denial reply names the operation and asset, and nothing else is done.
                    ProvidePermissionDeniedFeedback("Uninstall Asset", isUninstall);
                    return;
                }
                string feedbackUninstall = "";
                // CloudController.UninstallAsset returns the outcome enum and writes a text detail
                // to its out parameter; both go into the reply.
                global::TalroTix.Station.Instances.UninstallFeedback result =
                global::TalroTix.Cloud.CloudController.UninstallAsset(isUninstall, out feedbackUninstall);
                this.ProvideAssetUninstallationResult(isUninstall, feedbackUninstall, result);
            }
            else if (isUninstallWithToken != null)
                UninstallWithToken(Argument0, this.isUninstallWithToken).Wait();
            else if (isStart != null)
                this.RunAsset();
            else if (isStop != null)
                this.StopAsset();
            else if (isAssetFeedback != null)
                this.provideAssetHelp(StationRuntime.Assets.RunCheckConfig(isAssetFeedback));
            else if (isAssetSchema != null)
                provideAssetSchema(StationRuntime.Assets.RunGetSchema(isAssetSchema));
            else if (isAssetConfigSave != null)
                ProvideAssetConfig(StationRuntime.StoreConfig(isAssetConfigSave, Argument0), isAssetConfigSave);
            else if (isAssetConfigLoad != null)
            {
                string jsonLoaded = "";
                // The JSON is returned through the out parameter and shown only when the result is
                // ConfigFeedback.Ok.
                var resultConfig = StationRuntime.LoadConfig(isAssetConfigLoad, out jsonLoaded);
                // The returned Task is not awaited; the method itself never awaits, so its reply
                // is sent before this call returns.
                ProvideAssetConfigLoad(resultConfig, isAssetConfigLoad, jsonLoaded);
            }
            else if (isAssetDefaultConfigGather != null)
                ProvideAssetConfig(StationRuntime.StoreConfig(
                                        isAssetDefaultConfigGather,
                                        StationRuntime.Assets.RunDefaultHelp(isAssetDefaultConfigGather)),
                                    isAssetDefaultConfigGather);
            else if (isAssetName != null)
            {
                // The feedback enum and both names are turned into the reply by
                // provideAssetNameChangeFeedback.
                var resultChange = StationRuntime.Assets.ChangeAssetName(isAssetName, Argument0);
                provideAssetNameChangeFeedback(resultChange, isAssetName, Argument0);
            }
            else if (isAssetPolicy != null)
            {
                // Same exact-name lookup as for uninstall, here checking AssetManagementPolicySet.
                var user = MQTTUsers.Users.FirstOrDefault(u => u.UserName == this.informedRequestUser);
                if (user == null || !PermissionRules.CheckPermission(OperationType.AssetManagementPolicySet, user))
                {
                    ProvidePermissionDeniedFeedback("Set Asset Policy", isAssetPolicy);
                    return;
                }
                // Argument0 carries the policy text; an unknown policy comes back as
                // AssetPolicyChange.InvalidPolicy.
                var resultChange = StationRuntime.Assets.ChangeAssetPolicy(isAssetPolicy, Argument0);
                provideAssetPolicyChangeFeedback(resultChange, isAssetPolicy);
            }

            // Each user command calls ManageUser once and returns, so at most one user operation
            // runs per line.
            if (isAddUser != null)
            {
                this.ManageUser(UserActionType.AddUser, isAddUser, Argument0, informedRequestUser);
                return;
            }

            if (isRemoveUser != null)
            {
                // Removal needs no data, so an empty string is passed in place of Argument0.
                this.ManageUser(UserActionType.RemoveUser, isRemoveUser, "", informedRequestUser);
                return;
            }

            if (isChangePassword != null)
            { this.ManageUser(UserActionType.ChangePassword, isChangePassword, Argument0, informedRequestUser); return; }

            if (isChangeSettings != null)
            { this.ManageUser(UserActionType.ChangeSettings, isChangeSettings, Argument0, informedRequestUser); return; }

            if (isAddUserToGroup != null)
            { this.ManageUser(UserActionType.AddUserToGroup, isAddUserToGroup, Argument0, informedRequestUser); return; }

            if (isRemoveUserFromGroup != null)
            { this.ManageUser(UserActionType.RemoveUserFromGroup, isRemoveUserFromGroup, Argument0, informedRequestUser); return; }

            // Listing passes no data; ManageUser answers with the groups or a failure message.
            if (isListUserGroups != null)
            { this.ManageUser(UserActionType.ListUserGroups, isListUserGroups, "", informedRequestUser); return; }

            // Republishes asset information and MQTT state; this command sends no text reply.
            if (this.isUpdateData)
            {
                // Asset information is sent before the MQTT state; nothing here depends on a
                // result.
                StationRuntime.SendInfoOfAssets();
                StationRuntime.SendMQTTState();
                return;
            }

            // IsNullOrEmpty here means an empty value never reaches processAddTrace, whose own
            // empty check covers direct calls.
            if (!string.IsNullOrEmpty(AddTraceLog))
            {
                processAddTrace();
                return;
            }

            if (IsListTraces)
            {
                // Logger.ListTracePoints returns the text that is sent as the reply.
                StationRuntime.SendCloudCommandResponse(Logger.ListTracePoints(), BaseTopic);
                return;
            }

            if (!string.IsNullOrEmpty(RemoveTrace))
            {
                // The option value is the MQTT topic identifying the trace point to remove.
                StationRuntime.SendCloudCommandResponse(Logger.RemoveTracePoint(RemoveTrace), BaseTopic);
                return;
            }

            if (IsRemoveAllTraces)
            {
                // Logger.RemoveAllTracePoints returns the confirmation text sent as the reply.
                StationRuntime.SendCloudCommandResponse(Logger.RemoveAllTracePoints(), BaseTopic);
                return;
            }

            if (!string.IsNullOrEmpty(SystemRestoreJson))
            {
                return;
            }
            else if (!string.IsNullOrEmpty(Argument0) && !string.IsNullOrEmpty(isUninstallMultiple))
            {
                // Argument0 is the bearer token used for each asset's cloud removal.
                this.UninstallAll(Argument0);
                return;
            }
            else if (isAddRule)
            {
                // Flag commands pass their definition text (Argument0) alone, with the requesting
                // user and reply topic, to the dispatcher.
                await LotCommandDispatcher.DispatchAsync("-addRule", Argument0, informedRequestUser, BaseTopic);
                return;
            }
            else if (!string.IsNullOrEmpty(isRemoveRule))
            {
                // Named commands send "value Argument0", so one extra operand travels with the
                // name; a null Argument0 leaves a trailing space.
                await LotCommandDispatcher.DispatchAsync("-removeRule", isRemoveRule + " " + Argument0, informedRequestUser, BaseTopic);
                return;
            }
            else if (isRemoveAllModels)
            {
                // Argument0 is forwarded even though the command takes no operand, and it may be
                // null.
                await LotCommandDispatcher.DispatchAsync("-removeAllModels", Argument0, informedRequestUser, BaseTopic);
                return;
            }
            else if (isRemoveAllActions)
            {
                await LotCommandDispatcher.DispatchAsync("-removeAllActions", Argument0, informedRequestUser, BaseTopic);
                return;
            }
            else if (isRemoveAllRoutes)
            {
                await LotCommandDispatcher.DispatchAsync("-removeAllRoutes", Argument0, informedRequestUser, BaseTopic);
                return;
            }
            else if (isAddRoute)
            {
                await LotCommandDispatcher.DispatchAsync("-addRoute", Argument0, informedRequestUser, BaseTopic);
                return;
            }
            else if (!string.IsNullOrEmpty(isRemoveRoute))
            {
                await LotCommandDispatcher.DispatchAsync("-removeRoute", isRemoveRoute + " " + Argument0, informedRequestUser, BaseTopic);
                return;
            }
            else if (!string.IsNullOrEmpty(isRunAction))
            {
                // The action name is followed by one optional operand from Argument0.
                await LotCommandDispatcher.DispatchAsync("-runAction", isRunAction + " " + Argument0, informedRequestUser, BaseTopic);
                return;
            }
            else if (isAddModel)
            {
                await LotCommandDispatcher.DispatchAsync("-addModel", Argument0, informedRequestUser, BaseTopic);
                return;
            }
            else if (!string.IsNullOrEmpty(isLotDiagnostic))
            {
                // The diagnostic target is followed by one optional operand from Argument0.
                await LotCommandDispatcher.DispatchAsync("-lotDiagnostic", isLotDiagnostic + " " + Argument0, informedRequestUser, BaseTopic);
                return;
            }
            else if (!string.IsNullOrEmpty(isRemoveModel))
            {
                await LotCommandDispatcher.DispatchAsync("-removeModel", isRemoveModel + " " + Argument0, informedRequestUser, BaseTopic);
                return;
            }
            else if (isAddAction)
            {
                await LotCommandDispatcher.DispatchAsync("-addAction", Argument0, informedRequestUser, BaseTopic);
                return;
            }
            else if (!string.IsNullOrEmpty(isRemoveAction))
            {
                await LotCommandDispatcher.DispatchAsync("-removeAction", isRemoveAction + " " + Argument0, informedRequestUser, BaseTopic);
                return;
            }
            else if (!string.IsNullOrEmpty(isActionTrace))
            {
                // Rebuilds forms such as "remove myAction", which the parser split into the option
                // value and Argument0.
                await LotCommandDispatcher.DispatchAsync("-actionTrace", isActionTrace + " " + Argument0, informedRequestUser, BaseTopic);
                return;
            }
            else if (isAddPython)
            {
                // Argument0 here already holds the text Main concatenated from the two tokens
                // after -addPython.
                await LotCommandDispatcher.DispatchAsync("-addPython", Argument0, informedRequestUser, BaseTopic);
                return;
            }
            else if (!string.IsNullOrEmpty(isRemovePython))
            {
                // Only the script name is sent; Argument0 is not forwarded for removal.
                await LotCommandDispatcher.DispatchAsync("-removePython", isRemovePython, informedRequestUser, BaseTopic);
                return;
            }
            else if (!string.IsNullOrEmpty(isInstallPythonPackage))
            {
                // Only the package name is sent.
                await LotCommandDispatcher.DispatchAsync("-installPythonPackage", isInstallPythonPackage, informedRequestUser, BaseTopic);
                return;
            }
            else if (isListPythonPackages)
            {
                // Commands without operands are dispatched with an empty string rather than null.
                await LotCommandDispatcher.DispatchAsync("-listPythonPackages", "", informedRequestUser, BaseTopic);
                return;
            }
            else if (isRemoveAllPythonScripts)
            {
                await LotCommandDispatcher.DispatchAsync("-removeAllPythonScripts", "", informedRequestUser, BaseTopic);
                return;
            }
            // VoT Themes
            else if (isAddTheme)
            {
                // Argument0 holds the THEME code.
                await LotCommandDispatcher.DispatchAsync("-addTheme", Argument0, informedRequestUser, BaseTopic);
                return;
            }
            else if (!string.IsNullOrEmpty(isRemoveTheme))
            {
                await LotCommandDispatcher.DispatchAsync("-removeTheme", isRemoveTheme, informedRequestUser, BaseTopic);
                return;
            }
            else if (isRemoveAllThemes)
            {
                await LotCommandDispatcher.DispatchAsync("-removeAllThemes", "", informedRequestUser, BaseTopic);
                return;
            }
            else if (isListThemes)
            {
                await LotCommandDispatcher.DispatchAsync("-listThemes", "", informedRequestUser, BaseTopic);
                return;
            }
            // VoT Panels
            else if (isAddPanel)
            {
                // "-addPanel" is dispatched whether the caller wrote -addPanel or -addVisu, since
                // Main and the option template map both to the same property.
                await LotCommandDispatcher.DispatchAsync("-addPanel", Argument0, informedRequestUser, BaseTopic);
                return;
            }
            else if (!string.IsNullOrEmpty(isRemovePanel))
            {
                await LotCommandDispatcher.DispatchAsync("-removePanel", isRemovePanel, informedRequestUser, BaseTopic);
                return;
            }
            else if (isListPanels)
            {
                await LotCommandDispatcher.DispatchAsync("-listPanels", "", informedRequestUser, BaseTopic);
                return;
            }
            else if (!string.IsNullOrEmpty(isPanelCode))
            {
                // Only the panel name is forwarded.
                await LotCommandDispatcher.DispatchAsync("-panelCode", isPanelCode, informedRequestUser, BaseTopic);
                return;
            }
            else if (!string.IsNullOrEmpty(isUpdateVisuState))
            {
                // Example: value "main" with Argument0 "PUBLISHED" gives "main PUBLISHED"; with no
                // Argument0 only "main" is sent.
                string stateArgs = string.IsNullOrEmpty(Argument0) ? isUpdateVisuState : $"{isUpdateVisuState} {Argument0}";
                await LotCommandDispatcher.DispatchAsync("-updateVisuState", stateArgs, informedRequestUser, BaseTopic);
                return;
            }
            else if (!string.IsNullOrEmpty(isAddVisuFile))
            {
                // The payload was rejoined by Main when split, so the dispatcher receives one
                // "lot64:..." string.
                await LotCommandDispatcher.DispatchAsync("-addVisuFile", isAddVisuFile, informedRequestUser, BaseTopic);
                return;
            }
            else if (isRefreshVisu)
            {
                // Dispatched with an empty argument string.
                await LotCommandDispatcher.DispatchAsync("-refreshVisu", "", informedRequestUser, BaseTopic);
                return;
            }
            else if (isAddProject != null)
            {
                // Tested against null, not empty: a bare -addProject gets value "" and no
                // Argument0, so the dispatcher receives "" and can answer with its usage line.
                string projectArgs = isAddProject + (Argument0 != null ? " " + Argument0 : "");
                await LotCommandDispatcher.DispatchAsync("-addProject", projectArgs, informedRequestUser, BaseTopic);
                return;
            }
            else if (!string.IsNullOrEmpty(isRemoveProject))
            {
                // Only the project name is forwarded.
                await LotCommandDispatcher.DispatchAsync("-removeProject", isRemoveProject, informedRequestUser, BaseTopic);
                return;
            }
            else if (!string.IsNullOrEmpty(isLoadProject))
            {
                await LotCommandDispatcher.DispatchAsync("-loadProject", isLoadProject, informedRequestUser, BaseTopic);
                return;
            }
            else if (isUnloadProject)
            {
                await LotCommandDispatcher.DispatchAsync("-unloadProject", "", informedRequestUser, BaseTopic);
                return;
            }
            else if (isListProjects)
            {
                await LotCommandDispatcher.DispatchAsync("-listProjects", "", informedRequestUser, BaseTopic);
                return;
            }
            else if (!string.IsNullOrEmpty(isGetProject))
            {
                // The project name decides where the dispatcher publishes the exported zip.
                await LotCommandDispatcher.DispatchAsync("-getProject", isGetProject, informedRequestUser, BaseTopic);
                return;
            }
            else if (!string.IsNullOrEmpty(isDuplicateProject))
            {
                // Example: value "base" with Argument0 "copy" gives "base copy".
                string dupArgs = isDuplicateProject + (Argument0 != null ? " " + Argument0 : "");
                await LotCommandDispatcher.DispatchAsync("-duplicateProject", dupArgs, informedRequestUser, BaseTopic);
                return;
            }
            else if (!string.IsNullOrEmpty(isProjectCheckout))
            {
                // Example: value "proj" with Argument0 "v2" gives "proj v2".
                string checkoutArgs = isProjectCheckout + (Argument0 != null ? " " + Argument0 : "");
                await LotCommandDispatcher.DispatchAsync("-projectCheckout", checkoutArgs, informedRequestUser, BaseTopic);
                return;
            }
            else if (!string.IsNullOrEmpty(isProjectPull))
            {
                // Only the project name is forwarded.
                await LotCommandDispatcher.DispatchAsync("-projectPull", isProjectPull, informedRequestUser, BaseTopic);
                return;
            }
            else if (!string.IsNullOrEmpty(isProjectStatus))
            {
                await LotCommandDispatcher.DispatchAsync("-projectStatus", isProjectStatus, informedRequestUser, BaseTopic);
                return;
            }

            // Licensing, routes, environment, secrets and audit commands
            if (ShowInstanceKey)
            {
                // This chain is reached only when no earlier returning branch matched; each branch
                // here falls through to the final return instead of returning itself.
                await LotCommandDispatcher.DispatchAsync("--show-instance-key", "", informedRequestUser, BaseTopic);
            }
            else if (!string.IsNullOrEmpty(LoadLicenseFile))
            {
                // The license file path is forwarded as the whole argument string.
                await LotCommandDispatcher.DispatchAsync("--load-license", LoadLicenseFile, informedRequestUser, BaseTopic);
            }
            else if (!string.IsNullOrEmpty(InstallLicenseContent))
            {
                // The full license text is forwarded unchanged.
                await LotCommandDispatcher.DispatchAsync("--install-license", InstallLicenseContent, informedRequestUser, BaseTopic);
            }
            else if (IsConnectionStatus)
            {
                await LotCommandDispatcher.DispatchAsync("-connectionStatus", "", informedRequestUser, BaseTopic);
            }
            else if (IsListRoutes)
            {
                await LotCommandDispatcher.DispatchAsync("-listRoutes", "", informedRequestUser, BaseTopic);
            }
            else if (IsCheckActionUsage)
            {
                await LotCommandDispatcher.DispatchAsync("-checkActionUsage", "", informedRequestUser, BaseTopic);
            }
            else if (!string.IsNullOrEmpty(IsRouteCode))
            {
                // The route type, such as the one in the help text's example, is forwarded alone.
                await LotCommandDispatcher.DispatchAsync("-routeCode", IsRouteCode, informedRequestUser, BaseTopic);
            }
            else if (!string.IsNullOrEmpty(IsCheckRouteConnection))
            {
                await LotCommandDispatcher.DispatchAsync("-checkRouteConnection", IsCheckRouteConnection, informedRequestUser, BaseTopic);
            }
            else if (IsListTemplates)
            {
                await LotCommandDispatcher.DispatchAsync("-listTemplates", "", informedRequestUser, BaseTopic);
            }
            else if (IsDiscoverAIProviders != null)
            {
                // The branch is only entered for a non-null value, so the fallback to "" does not
                // change what is sent.
                await LotCommandDispatcher.DispatchAsync("-discoverAIProviders", IsDiscoverAIProviders ?? "", informedRequestUser, BaseTopic);
            }
            else if (isGetPendingStatus)
            {
                await LotCommandDispatcher.DispatchAsync("-getPendingStatus", "", informedRequestUser, BaseTopic);
            }
            else if (!string.IsNullOrEmpty(IsSetEnv))
            {
                // Argument0 rejoins a value that the parser split at a space, as shown on the
                // option.
                await LotCommandDispatcher.DispatchAsync("-setEnv", IsSetEnv + (Argument0 != null ? " " + Argument0 : ""), informedRequestUser, BaseTopic);
            }
            else if (!string.IsNullOrEmpty(IsRemoveEnv))
            {
                await LotCommandDispatcher.DispatchAsync("-removeEnv", IsRemoveEnv, informedRequestUser, BaseTopic);
            }
            else if (IsListEnv)
            {
                await LotCommandDispatcher.DispatchAsync("-listEnv", "", informedRequestUser, BaseTopic);
            }
            else if (!string.IsNullOrEmpty(IsSetSecret))
            {
                // Same joining rule as set-env, so "NAME=value with space" survives one split.
                await LotCommandDispatcher.DispatchAsync("-setSecret", IsSetSecret + (Argument0 != null ? " " + Argument0 : ""), informedRequestUser, BaseTopic);
            }
            else if (!string.IsNullOrEmpty(IsRemoveSecret))
            {
                await LotCommandDispatcher.DispatchAsync("-removeSecret", IsRemoveSecret, informedRequestUser, BaseTopic);
            }
            else if (IsListSecrets)
            {
                await LotCommandDispatcher.DispatchAsync("-listSecrets", "", informedRequestUser, BaseTopic);
            }
            else if (IsAuditStatus)
            {
                await LotCommandDispatcher.DispatchAsync("-auditStatus", "", informedRequestUser, BaseTopic);
            }
            else if (!string.IsNullOrEmpty(IsAuditQuery))
            {
                // The filter is attached only when present, giving "<date>" or
                // "<date>|field=value".
                string queryArgs = string.IsNullOrEmpty(IsAuditFilter) ? "" : "|" + IsAuditFilter;
                await LotCommandDispatcher.DispatchAsync("-auditQuery", IsAuditQuery + queryArgs, informedRequestUser, BaseTopic);
            }
            else if (!string.IsNullOrEmpty(IsDecryptAudit))
            {
                // The export path is attached after "|" only when present.
                string decryptArgs = string.IsNullOrEmpty(IsAuditExport) ? "" : "|" + IsAuditExport;
                await LotCommandDispatcher.DispatchAsync("-decryptAudit", IsDecryptAudit + decryptArgs, informedRequestUser, BaseTopic);
            }

            return;
        }

        /// <summary>
        /// Uninstalls every asset currently known to the station, one after another, using the same
        /// token for each cloud removal.
        /// </summary>
        private void UninstallAll(string token)
        {
            List<string> list = new List<string>();

            // The requester is resolved once here for an early denial; UninstallWithToken repeats
            // the check for every asset.
            var user = MQTTUsers.Users.FirstOrDefault(u => u.UserName == this.informedRequestUser);

            // An unknown requester is denied with a single reply for "All assets".
            if (user == null)
            {
                ProvidePermissionDeniedFeedback("Uninstall Asset", "All assets");
                return;
            }

            // A known user without AssetManagementRemove is denied the same way.
            if (!PermissionRules.CheckPermission(OperationType.AssetManagementRemove, user))
            {
                ProvidePermissionDeniedFeedback("Uninstall Asset", "All assets");
                return;
            }

            // The keys are copied first, so the loop below does not enumerate
            // StationRuntime.Assets while assets are being removed from the station.
            foreach (var asset in StationRuntime.Assets)
                list.Add(asset.AssetSingleKey.ToString());

            // Each key is used as the asset name, so each removal produces its own reply.
            foreach (var single in list)
            {
                // Blocks on each removal in turn, so uninstalls never overlap.
                this.UninstallWithToken(token, single).Wait();
            }
        }

        /// <summary>
        /// Runs one user operation through StationRuntime with the requester for its own checks,
        /// logs it and replies. The group cases log and reply themselves and return; the other four
        /// break out to the shared log call and ProvideUserChangeFeedback.
        /// </summary>
        private void ManageUser(UserActionType actionType, string username, string data, string requester)
        {
            // Definitely assigned in every case that reaches the shared tail, since the default
            // case throws.
            MQTTUser.UserChangeFeedback result;
            string description = "";
            global::TalroTix.Station.Logger.Level level;

            switch (actionType)
            {
                case UserActionType.AddUser:
                    // The data argument is the new user's password.
                    result = StationRuntime.AddUser(username, data, requester);
                    description = "Adding user: " + username;
                    // A failed add is logged as Error and a failed remove below as Warning; only
                    // the level differs between them.
                    level = result == MQTTUser.UserChangeFeedback.Ok ? global::TalroTix.Station.Logger.Level.Information : global::TalroTix.Station.Logger.Level.Error;
                    break;

                case UserActionType.RemoveUser:
                    result = StationRuntime.RemoveUser(username, requester);
                    description = "Removing user: " + username;
                    level = result == MQTTUser.UserChangeFeedback.Ok ? global::TalroTix.Station.Logger.Level.Information : global::TalroTix.Station.Logger.Level.Warning;
                    break;

                case UserActionType.ChangePassword:
                    // The data argument is the new password.
                    result = StationRuntime.ChangePassword(username, data, requester);
                    description = "Changing password for user: " + username;
                    // Success for a password change is the distinct PasswordChangeSuccessful
                    // value, not Ok.
                    level = result == MQTTUser.UserChangeFeedback.PasswordChangeSuccessful ? global::TalroTix.Station.Logger.Level.Information : global::TalroTix.Station.Logger.Level.Error;
                    break;

                case UserActionType.ChangeSettings:
                    // The data argument is the setting text that is later echoed in the reply.
                    result = StationRuntime.ChangeSettings(username, data, requester);
                    description = "Changing settings for user: " + username;
                    // Success for settings is SettingsChangeSuccessful, so any other value logs at
                    // Warning.
                    level = result == MQTTUser.UserChangeFeedback.SettingsChangeSuccessful ? global::TalroTix.Station.Logger.Level.Information : global::TalroTix.Station.Logger.Level.Warning;
                    break;

                case UserActionType.AddUserToGroup:
                    // The data argument is the group name.
                    result = StationRuntime.AddUserToGroup(username, data, requester);
                    description = $"Adding user '{username}' to group '{data}'";
                    level = result == MQTTUser.UserChangeFeedback.Ok
                        ? global::TalroTix.Station.Logger.Level.Information
                        : global::TalroTix.Station.Logger.Level.Error;
                    // The log task is discarded with _, so the reply below is sent without waiting
                    // for logging.
                    _ = TalroTix.Station.Logger.LogActionAsync(level,
                        result == MQTTUser.UserChangeFeedback.Ok ? global::TalroTix.Station.Logger.Outcome.Success : global::TalroTix.Station.Logger.Outcome.Fail,
                        actionType.ToString(), description, "Requested by: " + requester);
                    // The failure reply includes the enum name of the result, e.g. "...:
                    // UserNotFound".
                    StationRuntime.SendCloudCommandResponse(result == MQTTUser.UserChangeFeedback.Ok
                        ? $"User '{username}' added to group '{data}' successfully."
                        : $"Failed to add '{username}' to group '{data}': {result}", BaseTopic);
                    // Returns early so the shared logging and ProvideUserChangeFeedback do not run
                    // a second time.
                    return;

                case UserActionType.RemoveUserFromGroup:
                    // The data argument is the group name.
                    result = StationRuntime.RemoveUserFromGroup(username, data, requester);
                    description = $"Removing user '{username}' from group '{data}'";
                    level = result == MQTTUser.UserChangeFeedback.Ok
                        ? global::TalroTix.Station.Logger.Level.Information
                        : global::TalroTix.Station.Logger.Level.Warning;
                    // Logged like the add-to-group case, with Warning instead of Error on failure.
                    _ = TalroTix.Station.Logger.LogActionAsync(level,
                        result == MQTTUser.UserChangeFeedback.Ok ? global::TalroTix.Station.Logger.Outcome.Success : global::TalroTix.Station.Logger.Outcome.Fail,
                        actionType.ToString(), description, "Requested by: " + requester);
                    StationRuntime.SendCloudCommandResponse(result == MQTTUser.UserChangeFeedback.Ok
                        ? $"User '{username}' removed from group '{data}' successfully."
                        : $"Failed to remove '{username}' from group '{data}': {result}", BaseTopic);
                    // Returns early for the same reason as the add-to-group case.
                    return;

                case UserActionType.ListUserGroups:
                    // Gets the result code and the group list together.
                    var (groupListResult, groups) = StationRuntime.GetUserGroups(username, requester);
                    result = groupListResult;
                    description = "Listing groups for user: " + username;
                    level = result == MQTTUser.UserChangeFeedback.Ok
                        ? global::TalroTix.Station.Logger.Level.Information
                        : global::TalroTix.Station.Logger.Level.Warning;
                    _ = TalroTix.Station.Logger.LogActionAsync(level,
                        result == MQTTUser.UserChangeFeedback.Ok ? global::TalroTix.Station.Logger.Outcome.Success : global::TalroTix.Station.Logger.Outcome.Fail,
                        actionType.ToString(), description, "Requested by: " + requester);
                    // A null list is treated as a failure even when the result is Ok.
                    if (result == MQTTUser.UserChangeFeedback.Ok && groups != null)
                    {
                        // Example: ["admins","ops"] gives "admins, ops"; an empty list gives
                        // "(none)".
                        string groupList = groups.Count > 0 ? string.Join(", ", groups) : "(none)";
                        StationRuntime.SendCloudCommandResponse($"Groups for '{username}': {groupList}", BaseTopic);
                    }
                    else
                    {
                        // The failure reply carries the result code's name.
                        StationRuntime.SendCloudCommandResponse($"Failed to list groups for '{username}': {result}", BaseTopic);
                    }
                    return;

                default:
                    // Reached only by a value outside UserActionType's declared members.
                    throw new ArgumentOutOfRangeException(nameof(actionType), actionType, null);
            }

            // Shared tail for add, remove, password and settings; Outcome is Success only when the
            // result equals Ok.
            _ = TalroTix.Station.Logger.LogActionAsync(level,
                result == MQTTUser.UserChangeFeedback.Ok ? global::TalroTix.Station.Logger.Outcome.Success : global::TalroTix.Station.Logger.Outcome.Fail,
                actionType.ToString(),
                description,
                "Requested by: " + requester);

            // Builds the user-facing message from the result code, logs it again through
            // LogCommandResultAsync and sends it.
            ProvideUserChangeFeedback(result, username, data);
        }

        /// <summary>
        /// Initializes the cloud connection before every login attempt, then reports the
        /// authentication result.
        /// </summary>
        private void Login()
        {
            TalroTix.Cloud.CloudController.Init(
                 "https://<FIREBASE_PROJECT_ID>.firebaseio.com/",
                 "<FIREBASE_API_KEY>",
                 "<FIREBASE_PROJECT_ID>.appspot.com");

            // isLogin is the e-mail and Argument0 the password; the result enum decides the
            // message and log level.
            var result = TalroTix.Cloud.CloudController.AuthAtFirebase(isLogin, Argument0, false);
            ProvideLoginResult(result);
        }

        /// <summary>
        /// Downloads and installs an asset with a token, makes its binary executable on Linux,
        /// registers it with the station and replies. Any exception inside ends in the generic
        /// failure reply with an empty id.
        /// </summary>
        private void InstallWithToken(string token, string assetName, string version)
        {
            CalrorelAPI.Content.Asset asset = new CalrorelAPI.Content.Asset();
            // Read before the try, so its value is fixed before the permission check.
            string configLocation = StationRuntime.ConfigAssetLocation;

            try
            {
                // The requester is resolved by exact user name and must hold
                // AssetManagementCreation.
                var user = MQTTUsers.Users.FirstOrDefault(u => u.UserName == this.informedRequestUser);

                if (user == null)
                {
                    // The denial names the value of the plain install option, not the assetName
                    // parameter.
                    ProvidePermissionDeniedFeedback("Install Asset", isInstall);
                    return;
                }

                if (!PermissionRules.CheckPermission(OperationType.AssetManagementCreation, user))
                {
                    ProvidePermissionDeniedFeedback("Install Asset", isInstall);
                    return;
                }

                // Blocks until the download and install complete; the target operating system and
                // station id travel with the request.
                asset.Install(token, assetName,
                                  SystemDetector.GetOperatingSystemAsset(),
                                  configLocation,
                                  StationRuntime.id.ToString()).Wait();

                // A null InstallResult means no result came back, so the failure reply carries an
                // empty id.
                if (asset.InstallResult != null)
                {
                    // The GUID is read before the installed check so that both the success and
                    // failure replies can show it.
                    Guid assetId = asset.AssetData.AssetGuid;

                    if (asset.InstallResult.AssetInstalled)
                    {
                        // The binary path is built from the asset's folder and the binary name
                        // returned by the install.
                        string filePath = Path.Combine(asset.AssetData.FullAssetPath, asset.InstallResult.BinaryName);
                        // The path is sanitized first and then checked, so the path that is
                        // checked is the one used for chmod and registration.
                        filePath = PathSecurityHelpers.SanitizePath(filePath);

                        // Security: Validate path before using in process execution
                        if (!PathSecurityHelpers.IsPathSafe(filePath))
                        {
                            // The log call is not awaited; the failure reply follows at once.
                            global::TalroTix.Station.Logger.LogEventAsync(global::TalroTix.Station.Logger.Level.Error,
                                global::TalroTix.Station.Logger.Outcome.Fail,
                                "InstallAsset",
                                "Security violation: unsafe path detected",
                                "Asset: " + assetName + ", Path: " + filePath);

                            // The asset files stay where the install put them; only the reply and
                            // the log record the failure.
                            provideAssetInstallationResult(asset.AssetData.AssetGuid.ToString(), assetName, version, false);
                            return;
                        }

                        // Check if we are on Linux
                        if (SystemDetector.IsLinux())
                        {
                            // Any error while running chmod is only logged, and the install goes
                            // on to registration.
                            try
                            {
                                // Execute chmod using absolute path - no shell interpretation
                                var process = new System.Diagnostics.Process()
                                {
                                    StartInfo = new System.Diagnostics.ProcessStartInfo
                                    {
                                        FileName = "/bin/chmod",
                                        Arguments = "+x " + PathSecurityHelpers.EscapeShellPath(filePath),
                                        RedirectStandardOutput = true,
                                        RedirectStandardError = true,
                                        UseShellExecute = false,
                                        CreateNoWindow = true
                                    }
                                };

                                // Both output streams are redirected, so they must be read for the
                                // process to finish writing.
                                process.Start();
                                string output = process.StandardOutput.ReadToEnd();
                                // Standard error is kept for the warning log when chmod exits
                                // non-zero.
                                string error = process.StandardError.ReadToEnd();
                                // Waits after both streams are read fully, so the exit code is
                                // final when it is checked.
                                process.WaitForExit();

                                // A non-zero exit is logged as a warning only; the asset is still
                                // registered and reported as installed.
                                if (process.ExitCode != 0)
                                {
                                    global::TalroTix.Station.Logger.LogEventAsync(global::TalroTix.Station.Logger.Level.Warning,
                                        global::TalroTix.Station.Logger.Outcome.Fail,
                                        "InstallAsset",
                                        "chmod failed for " + assetName,
                                        $"Exit code: {process.ExitCode}, Error: {error}");
                                }
                            }
                            catch (Exception chmodEx)
                            {
                                // Exceptions from starting or reading chmod are logged and
                                // swallowed, just like a non-zero exit.
                                global::TalroTix.Station.Logger.LogEventAsync(global::TalroTix.Station.Logger.Level.Error,
                                    global::TalroTix.Station.Logger.Outcome.Fail,
                                    "InstallAsset",
                                    "chmod execution failed",
                                    "Asset: " + assetName + ", Error: " + chmodEx.Message);
                            }
                        }

                        // Both images are copied to arrays and stored as Base64 text alongside the
                        // asset.
                        byte[] blackImageBytes = asset.InstallResult.BlackImage.ToArray();
                        byte[] colorImageBytes = asset.InstallResult.ColorImage.ToArray();

                        string blackImageOnBase64 = Convert.ToBase64String(blackImageBytes);
                        string colorImageOnBase64 = Convert.ToBase64String(colorImageBytes);

                        // Registers the asset with its path, binary name, GUID and both images,
                        // after the files exist on disk.
                        StationRuntime.InstallAsset(assetName, asset.AssetData.FullAssetPath, asset.InstallResult.BinaryName, asset.AssetData.AssetGuid, colorImageOnBase64, blackImageOnBase64);

                        // The reply reports success with the asset GUID and the version passed in.
                        provideAssetInstallationResult(assetId.ToString(), assetName, version, true);
                    }
                    else
                    {
                        // The install ran but reported the asset as not installed; the reply still
                        // carries its GUID.
                        provideAssetInstallationResult(assetId.ToString(), assetName, version, false);
                    }
                }
                else
                {
                    provideAssetInstallationResult("", assetName, version, false);
                }
            }
            catch (Exception)
            {
                // Any exception, including a failed Wait on the install task, ends in the generic
                // failure reply with an empty id.
                provideAssetInstallationResult("", assetName, version, false);
            }
        }

        /// <summary>
        /// Installs an asset through the cloud controller by name and optional version, after a
        /// permission check.
        /// </summary>
        private void Install()
        {
            string version = "1_0_0";
            // Example: Argument0 "2.1.0" becomes "2_1_0"; with no Argument0 the default "1_0_0" is
            // used.
            if (Argument0 != null)
                version = Argument0.Replace(".", "_");

            // Requires a known requester holding AssetManagementCreation.
            var user = MQTTUsers.Users.FirstOrDefault(u => u.UserName == this.informedRequestUser);

            if (user == null)
            {
                ProvidePermissionDeniedFeedback("Install Asset", isInstall);
                return;
            }

            if (!PermissionRules.CheckPermission(OperationType.AssetManagementCreation, user))
            {
                ProvidePermissionDeniedFeedback("Install Asset", isInstall);
                return;
            }

            // The cloud controller returns a string that is the new asset's GUID on success and
            // other text otherwise.
            var result = TalroTix.Cloud.CloudController.InstallAsset(isInstall, version);
            // Turns the version back into dotted form for the reply, so "2_1_0" is shown as
            // "2.1.0".
            version = version.Replace("_", ".");

            // The result counts as success only if it parses as a GUID; in both cases it is echoed
            // in the reply.
            if (Helpers.Helpers.IsGuid(result))
                provideAssetInstallationResult(result, this.isInstall, version, true);
            else
                provideAssetInstallationResult(result, this.isInstall, version, false);
        }

        /// <summary>
        /// Removes an asset from the station and then from the cloud account. It returns false only
        /// when permission is denied; otherwise it returns true whatever the outcome, which goes
        /// into the reply.
        /// </summary>
        private async Task<bool> UninstallWithToken(string token, string assetName)
        {
            string guid = "";
            CalrorelAPI.Content.Asset asset = new CalrorelAPI.Content.Asset();

            // Checked per call, so during UninstallAll every asset repeats the lookup.
            var user = MQTTUsers.Users.FirstOrDefault(u => u.UserName == this.informedRequestUser);

            if (user == null)
            {
                ProvidePermissionDeniedFeedback("Uninstall Asset", "All assets");
                return false;
            }

            if (!PermissionRules.CheckPermission(OperationType.AssetManagementRemove, user))
            {
                ProvidePermissionDeniedFeedback("Uninstall Asset", "All assets");
                return false;
            }


            // The local uninstall runs first and writes the asset GUID that the cloud removal
            // needs.
            var result = StationRuntime.UninstallAsset(assetName, out guid);

            // The cloud removal is tried only when the local uninstall succeeded; any other local
            // result goes straight to the reply.
            if (result == UninstallFeedback.Ok)
            {
                // Removes the asset from the cloud account by GUID, identified by the token and
                // station id.
                var feedbackUnint = asset.Remove(token, guid, StationRuntime.id.ToString());
                // Wait(20000) returns on completion or after 20 seconds; reading Result afterwards
                // blocks until the task has finished.
                feedbackUnint.Wait(20000);
                // A false result changes the outcome to ContactSupport, which means the local
                // removal stands but the cloud step failed.
                if (feedbackUnint.Result)
                    result = UninstallFeedback.Ok;
                else
                    result = UninstallFeedback.ContactSupport;
            }

            // The reply uses the final outcome after the cloud step has been taken into account.
            ProvideAssetUninstallationResult(assetName, guid, result);
            return true;
        }

        /// <summary>
        /// Sends the standard denial message, e.g. "Permission denied: You are not allowed to Stop
        /// Asset 'pump'.", without logging.
        /// </summary>
        private void ProvidePermissionDeniedFeedback(string operation, string asset)
        {
            StationRuntime.SendCloudCommandResponse($"Permission denied: You are not allowed to {operation} '{asset}'.", BaseTopic);
        }

        /// <summary>
        /// Starts an asset with its stored configuration and replies with success or the exception
        /// text.
        /// </summary>
        private void RunAsset()
        {
            // Used as the operation name in the log records below.
            var context = nameof(RunAsset);
            var user = MQTTUsers.Users.FirstOrDefault(u => u.UserName == this.informedRequestUser);

            if (user == null)
            {
                ProvidePermissionDeniedFeedback("Start Asset", isStart);
                return;
            }

            if (!PermissionRules.CheckPermission(OperationType.AssetManagementStart, user))
            {
                ProvidePermissionDeniedFeedback("Start Asset", isStart);
                return;
            }

            // An empty string here means the asset or its stored configuration was not found.
            string jsonContents = StationRuntime.GetConfig(isStart);

            string result = "";

            // An empty configuration stops the start; the reply and a warning log record the asset
            // id.
            if (jsonContents.Equals(""))
            {
                result = "Could not find asset config or asset to run id is wrong!";
                StationRuntime.SendCloudCommandResponse(result, BaseTopic);
                _ = global::TalroTix.Station.Logger.LogActionAsync(global::TalroTix.Station.Logger.Level.Warning, TalroTix.Station.Logger.Outcome.Fail, context, result, "AssetId= {AssetId}", isStart);
                return;
            }

            try
            {
                // Any exception thrown while starting is caught below and becomes part of the
                // reply.
                StationRuntime.Assets.RunAsset(isStart, jsonContents, false);
                result = "Asset was successfully started";
                _ = global::TalroTix.Station.Logger.LogActionAsync(global::TalroTix.Station.Logger.Level.Information, TalroTix.Station.Logger.Outcome.Success, context, result, "Asset was successfully started");
            }
            catch (Exception ex)
            {
                // The exception message is embedded in both the reply and the error log.
                result = "Failed to start the asset. Reason: " + ex.Message;
                _ = global::TalroTix.Station.Logger.LogActionAsync(global::TalroTix.Station.Logger.Level.Error, TalroTix.Station.Logger.Outcome.Fail, context, result, "Failed to start the asset. Reason: {Reason}", ex.Message);
            }
            // Sent for both outcomes once the try block has finished.
            StationRuntime.SendCloudCommandResponse(result, BaseTopic);
        }

        /// <summary>
        /// Stops an asset after an AssetManagementStop check and reports the result or the
        /// exception message.
        /// </summary>
        private void StopAsset()
        {
            var user = MQTTUsers.Users.FirstOrDefault(u => u.UserName == this.informedRequestUser);

            // Both an unknown requester and a missing permission lead to the same denial reply.
            if (user == null || !PermissionRules.CheckPermission(OperationType.AssetManagementStop, user))
            {
                ProvidePermissionDeniedFeedback("Stop Asset", isStop);
                return;
            }

            string result;
            try
            {
                // Any exception from stopping is turned into the reply text below.
                StationRuntime.Assets.StopAsset(isStop);
                result = "Asset was successfully stopped";
            }
            catch (Exception ex)
            {
                result = "Failed to stop the asset. Reason: " + ex.Message;
            }
            StationRuntime.SendCloudCommandResponse(result, BaseTopic);
        }

        /// <summary>
        /// Parses AddTraceLog into a TracePoint and registers it with the Logger. Bad pairs are
        /// reported one by one, and the trace point is still added from the valid ones.
        /// </summary>
        private void processAddTrace()
        {
            // Guards direct calls; from OnExecuteAsync the value is already known to be non-empty.
            if (AddTraceLog == null || string.IsNullOrEmpty(AddTraceLog))
            {
                string message = "AddTrace command is empty or null. The command was not executed due to a lack of input.";
                _ = global::TalroTix.Station.Logger.LogEventAsync(global::TalroTix.Station.Logger.Level.Warning,
                    global::TalroTix.Station.Logger.Outcome.Fail,
                    "ProcessAddTrace",
                    "AddTrace command is empty or null.",
                    "The command was not executed due to a lack of input.");
                // The reply explains that nothing was done.
                StationRuntime.SendCloudCommandResponse(message, BaseTopic);
                return;
            }

            // Any exception during parsing or registration is logged below, and no reply is sent
            // for it.
            try
            {
                // Split the command line into parameters
                string[] splittedArgsString = AddTraceLog.Split(',');

                // Collect conditions
                List<Func<LogContext, bool>> matchConditions = new();
                // With no topic pair, the trace point is registered with an empty topic.
                string logTopic = "";
                // Null means no level filter: the trace point then matches every level and is
                // stored with Information.
                LogEventLevel? logLevel = null;
                // Default lifetime is 1000 seconds from now unless a lifetime pair overrides it.
                DateTime expiryUtc = DateTime.UtcNow.AddSeconds(1000);
                // Used unless a valid format pair is given.
                TracePoint.LogFormat logFormat = TracePoint.LogFormat.CompactJson;

                foreach (var param in splittedArgsString)
                {
                    // Split on every '=', so a value that itself contains '=' yields more than two
                    // parts.
                    var keyValue = param.Split('=');

                    // Example: "messageContains=a=b" gives three parts; it is reported and
                    // skipped, and the remaining pairs still apply.
                    if (keyValue.Length != 2)
                    {
                        _ = global::TalroTix.Station.Logger.LogEventAsync(global::TalroTix.Station.Logger.Level.Warning,
                            global::TalroTix.Station.Logger.Outcome.Fail,
                            "ProcessAddTrace",
                            $"Invalid parameter format: '{param}'",
                            "Each parameter should be in the key=value format.");
                        // Each bad pair gets its own reply, so one command can produce several
                        // messages before the confirmation.
                        StationRuntime.SendCloudCommandResponse($"Invalid parameter format: '{param}'. Each parameter should be in the key=value format.😩", BaseTopic);
                        continue;
                    }

                    // Keys are trimmed and lowercased, so "messageContains" and "MessageContains"
                    // both match the lowercase cases.
                    string key = keyValue[0].Trim().ToLower();
                    // Values are trimmed but keep their case; level and format are parsed
                    // case-insensitively below.
                    string value = keyValue[1].Trim();

                    switch (key)
                    {
                        case "topic":
                            logTopic = value;
                            break;
                        case "level":
                            // An unparseable level is ignored silently and leaves the previous
                            // setting.
                            if (Enum.TryParse<LogEventLevel>(value, true, out var parsedLevel))
                                logLevel = parsedLevel;
                            break;
                        case "lifetime":
                            // Example: "lifetime=60" sets expiry to now plus 60 seconds; a
                            // non-number keeps the earlier value, and a negative number gives an
                            // expiry already past.
                            if (int.TryParse(value, out int lifetimeSeconds))
                                expiryUtc = DateTime.UtcNow.AddSeconds(lifetimeSeconds);
                            break;
                        case "messagecontains":
                            // Each lambda captures its own value, because value is declared inside
                            // the loop; Contains here is case-sensitive.
                            matchConditions.Add(context => context.Message.Contains(value));
                            break;
                        case "format":
                            if (Enum.TryParse<TracePoint.LogFormat>(value, true, out var parsedFormat))
                                logFormat = parsedFormat;
                            break;

                        default:
                            // Any other key becomes a condition on the event's arguments; the key
                            // itself is ignored, so "device=pump1" matches when any argument's
                            // text contains "pump1".
                            matchConditions.Add(context => context.Args.Any(arg => arg.ToString().Contains(value)));
                            break;
                    }
                }

                // Create a new trace point with the specified filtering criteria
                var tracePoint = new TracePoint
                {
                    LogLevel = logLevel ?? LogEventLevel.Information,
                    ExpiryUtc = expiryUtc,
                    MqttTopic = logTopic,
                    Format = logFormat,
                    MatchCondition = (context) =>
                        (!logLevel.HasValue || context.Level == logLevel.Value) &&
                        matchConditions.All(condition => condition(context))
                };

                // The confirmation names the topic, which is empty when no topic pair was given.
                string feedback = "Added Log trace point for " + logTopic + "🔭";

                // The trace point only matches events whose level equals the given level, if any,
                // and that satisfy every collected condition.
                TalroTix.Station.Logger.AddTracePoint(tracePoint);
                StationRuntime.SendCloudCommandResponse(feedback, BaseTopic);
            }
            catch (Exception ex)
            {
                // Parsing exceptions are logged, and the caller gets no reply for them.
                _ = global::TalroTix.Station.Logger.LogEventAsync(global::TalroTix.Station.Logger.Level.Error,
                    global::TalroTix.Station.Logger.Outcome.Fail,
                    "ProcessAddTrace",
                    "An error occurred while processing the AddTrace command.",
                    "Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Turns the policy-change result into a reply; an enum value not listed leaves the message
        /// empty, which is sent as is.
        /// </summary>
        private async void provideAssetPolicyChangeFeedback(AssetPolicyChange feedback, string guid)
        {
            var message = "";
            switch (feedback)
            {
                // The guid parameter holds whatever name or id the caller gave for the asset.
                case AssetPolicyChange.Ok:
                    message = "Policy Reboot changed for asset " + guid + "!";
                    break;

                case AssetPolicyChange.InvalidPolicy:
                    message = "Invalid policy Reboot for asset " + guid + "!";
                    break;

                case AssetPolicyChange.FailedToFindAsset:
                    message = "Failed to find asset " + guid + "!";
                    break;
            }

            StationRuntime.SendCloudCommandResponse(message, BaseTopic);
        }

        /// <summary>
        /// Turns the rename result into a reply; unlisted results send an empty message.
        /// </summary>
        private async void provideAssetNameChangeFeedback(AssetNameChange feedback, string guid, string name)
        {
            var message = "";
            switch (feedback)
            {
                case AssetNameChange.Ok:
                    message = $"Name {name} changed for asset {guid}!";
                    break;

                // The reply quotes the rejected name and the asset identifier.
                case AssetNameChange.InvalidName:
                    message = $"Invalid Name {name} for asset {guid} check if it doesn't exist!";
                    break;

                case AssetNameChange.FailedToFindAsset:
                    message = "Failed to find asset " + guid + "!";
                    break;
            }

            StationRuntime.SendCloudCommandResponse(message, BaseTopic);
        }

        /// <summary>
        /// Maps a user-operation result to a message and a log level, logs it through
        /// LogCommandResultAsync and sends it. Success codes log at Information, rejections at
        /// Warning and failures at Error.
        /// </summary>
        private async void ProvideUserChangeFeedback(MQTTUser.UserChangeFeedback feedback, string user, string setting)
        {
            // Stays at Information, with success true and an empty message, for any result not
            // listed below.
            global::TalroTix.Station.Logger.Level level = global::TalroTix.Station.Logger.Level.Information;
            bool success = true;
            String msg = "";
            switch (feedback)
            {
                case MQTTUser.UserChangeFeedback.Ok:
                case MQTTUser.UserChangeFeedback.OkRemoved:
                case MQTTUser.UserChangeFeedback.PasswordChangeSuccessful:
                case MQTTUser.UserChangeFeedback.SettingsChangeSuccessful:
                    // The inner switch picks the text within one severity group; its fallback
                    // keeps the empty message.
                    msg = feedback switch
                    {
                        MQTTUser.UserChangeFeedback.OkRemoved => "User " + user + " removed successfully!😊",
                        MQTTUser.UserChangeFeedback.Ok => "User " + user + " added successfully!😊",
                        MQTTUser.UserChangeFeedback.PasswordChangeSuccessful => "Password for user " + user + " changed successfully!🥳",
                        MQTTUser.UserChangeFeedback.SettingsChangeSuccessful => $"Setting {setting} for user {user} changed successfully!🎉",
                        _ => msg
                    };
                    level = global::TalroTix.Station.Logger.Level.Information;
                    break;

                case MQTTUser.UserChangeFeedback.UserAlreadyExists:
                case MQTTUser.UserChangeFeedback.UserNotFound:
                case MQTTUser.UserChangeFeedback.PermissionDenied:
                    msg = feedback switch
                    {
                        MQTTUser.UserChangeFeedback.UserAlreadyExists => "User " + user + " already exists!😑",
                        MQTTUser.UserChangeFeedback.UserNotFound => "User " + user + " not found!😶",
                        MQTTUser.UserChangeFeedback.PermissionDenied => "Access denied: Insufficient permissions to modify settings for " + user + ".⛔",
                        _ => msg
                    };
                    // Rejections such as an existing user or missing permission count as failures
                    // at Warning level.
                    level = global::TalroTix.Station.Logger.Level.Warning;
                    success = false;
                    break;

                case MQTTUser.UserChangeFeedback.UserAddFailed:
                case MQTTUser.UserChangeFeedback.UserRemoveFailed:
                case MQTTUser.UserChangeFeedback.PasswordChangeFailed:
                case MQTTUser.UserChangeFeedback.SettingsChangeFailed:
                    msg = feedback switch
                    {
                        MQTTUser.UserChangeFeedback.UserAddFailed => "Failed to add user " + user + " please verify if a password was provided and an username!😱",
                        MQTTUser.UserChangeFeedback.UserRemoveFailed => "Failed to remove user " + user + "!🤔",
                        MQTTUser.UserChangeFeedback.PasswordChangeFailed => "Failed to change password for user " + user + " check if password is not empty!😓",
                        MQTTUser.UserChangeFeedback.SettingsChangeFailed => $"Failed to change setting {setting} for user {user}!🙁",
                        _ => msg
                    };
                    // Failed operations are logged at Error level.
                    level = global::TalroTix.Station.Logger.Level.Error;
                    success = false;
                    break;
            }

            // Not awaited, so the reply below goes out without waiting for the log write.
            LogCommandResultAsync(success, "UserChange", msg, level);

            StationRuntime.SendCloudCommandResponse(msg, BaseTopic);
        }

        /// <summary>
        /// Writes one structured log entry for a command result. Successful results always log at
        /// Information, and failureLevel applies only when successful is false.
        /// </summary>
        public async void LogCommandResultAsync(bool successful, string operationName, string description, global::TalroTix.Station.Logger.Level failureLevel = global::TalroTix.Station.Logger.Level.Error)
        {
            var outcome = successful ? global::TalroTix.Station.Logger.Outcome.Success : global::TalroTix.Station.Logger.Outcome.Fail;
            var level = successful ? global::TalroTix.Station.Logger.Level.Information : failureLevel;

            string template = "Command: {OperationName}, Outcome: {Outcome}, Description: {Description}";
            // The template's three placeholders are filled in order by the operation name, the
            // outcome text and the description.
            await global::TalroTix.Station.Logger.LogActionAsync(level, outcome, operationName, description, template, operationName, outcome.ToString(), description);
        }

        /// <summary>
        /// Maps an uninstall outcome to a reply, logs it through LogCommandResultAsync and sends
        /// it; id and asset are only placed into the message text.
        /// </summary>
        private async void ProvideAssetUninstallationResult(string id, string asset, UninstallFeedback success)
        {
            global::TalroTix.Station.Logger.Level level = global::TalroTix.Station.Logger.Level.Information;
            bool succeess = true;

            string message = "";

            // Ok keeps the Information level and success; every failure group below sets both.
            switch (success)
            {
                case UninstallFeedback.Ok:
                    message = $"Your {asset} was successfully uninstalled. It had the ID: {id}. Your asset has been returned to your account ☺";
                    break;

                case UninstallFeedback.FailedToFindAsset:
                case UninstallFeedback.NoChangesCantContactCloud:
                case UninstallFeedback.FailedToRemoveArtifacts:
                case UninstallFeedback.FailedToRemoveFromList:
                case UninstallFeedback.FailedToGetAuthorization:
                case UninstallFeedback.FailedBecauseItIsRunning:
                    message = success switch
                    {
                        UninstallFeedback.FailedToFindAsset => $"Your {asset} could not be uninstalled. We couldn't find an asset with the ID: {id} 😔",
                        UninstallFeedback.NoChangesCantContactCloud => "Your " + asset + " could not be uninstalled. Either no login done our we're having trouble connecting to the Calrorel Cloud 😣",
                        UninstallFeedback.FailedToRemoveArtifacts => "Your " + asset + " was uninstalled, but we couldn't remove all associated files or data. Please check manually 😓",
                        UninstallFeedback.FailedToRemoveFromList => "Your " + asset + " was uninstalled, but we faced issues updating our internal asset list. Please contact support 🤔",
                        UninstallFeedback.FailedToGetAuthorization => "Your " + asset + " could not be uninstalled due to insufficient permissions or authorization issues 😡",
                        UninstallFeedback.FailedBecauseItIsRunning => "Your " + asset + " could not be uninstalled because it's currently running. Please stop the asset and try again 😤",
                        _ => message
                    };
                    // The listed failures are logged at Warning, while ContactSupport below is
                    // logged at Error.
                    level = global::TalroTix.Station.Logger.Level.Warning;
                    succeess = false;
                    break;

                // ContactSupport is the outcome UninstallWithToken sets when the local removal
                // succeeded but the cloud removal did not.
                case UninstallFeedback.ContactSupport:
                    message = "Your " + asset + " was removed something happen in our cloud system! Please go to the community and support channel!🙇\u200D♂\uFE0F";
                    level = global::TalroTix.Station.Logger.Level.Error;
                    succeess = false;
                    break;
            }

            // Not awaited; the reply is sent right after the log call starts.
            LogCommandResultAsync(succeess, "AssetUninstallation", message, level);
            StationRuntime.SendCloudCommandResponse(message, BaseTopic);
        }

        /// <summary>
        /// Builds the install reply; unlike the other helpers it sends the message without writing
        /// a log entry.
        /// </summary>
        private async void provideAssetInstallationResult(string id, string asset, string version, bool sucess)
        {
            string message = "";

            // The success text shows the version and id as passed in; Install passes the version
            // in dotted form.
            if (sucess)
                message = $"Your {asset} was installed with version {version} with the {id}. Let the magic begin! 🧙\u200D";
            else
                message = $"You weren't able to install {asset} with version {version} .😓 " +
                 $" 500 Unavailable - check your account quantity or contact our support@vendor.example or go to our discord channel";

            StationRuntime.SendCloudCommandResponse(
            message, BaseTopic);
        }

        /// <summary>
        /// Builds the asset-list reply from the cloud permission result; an unlisted result sends
        /// an empty message.
        /// </summary>
        private async void provideAssetResult(CloudController.PermissionFirebaseFeedback result)
        {
            String msg = "";

            switch (result)
            {
                case global::TalroTix.Cloud.CloudController.PermissionFirebaseFeedback.Granted:
                    msg = "List has followed:";
                    // One line is appended per account asset, each starting on a new line after
                    // the "List has followed:" header.
                    foreach (var i in global::TalroTix.Cloud.CloudController.AssetsOfAccount)
                    {
                        // Each entry's object is read as JSON, and its "models.full" node supplies
                        // the counts.
                        JToken objectj = JObject.Parse(i.Object.ToString());
                        int quantity = objectj.SelectToken("models.full").Value<int>("quantity");
                        int used = objectj.SelectToken("models.full").Value<int>("used");
                        // Example: key "Pump" with used 3 and quantity 5 adds "Pump you have 3/5".
                        msg = $"{msg} {Environment.NewLine} {i.Key} you have {used}/{quantity}";
                    }
                    break;
                // The account is connected but not allowed to list its assets.
                case global::TalroTix.Cloud.CloudController.PermissionFirebaseFeedback.NotAllowed:
                    msg = $"You were kicked and not allowed in this region. 🦿 401 Error - you don't have permission to List Assets for this Account, request your admin for this.";
                    break;

                // The cloud session is not active, so the user is told to log in again.
                case global::TalroTix.Cloud.CloudController.PermissionFirebaseFeedback.NotConnected:
                    msg = $"Session ended please Login again. ☹"; break;
            }

            StationRuntime.SendCloudCommandResponse(msg, BaseTopic);
        }

        /// <summary>
        /// Maps the authentication result to a reply and log entry; an unlisted result sends an
        /// empty message logged as a success.
        /// </summary>
        private async void ProvideLoginResult(CloudController.AuthFirebaseFeedback result)
        {
            global::TalroTix.Station.Logger.Level level = global::TalroTix.Station.Logger.Level.Information;
            bool success = true;
            String msg = "";
            switch (result)
            {
                case global::TalroTix.Cloud.CloudController.AuthFirebaseFeedback.NotAValidEmail:
                    // A malformed e-mail is logged at Warning and a wrong password below at Error.
                    msg = "Not a valid e-mail provided . ex: -L myemail@vendor.example myhiddenpassword 😐"; level = global::TalroTix.Station.Logger.Level.Warning;
                    success = false;
                    break;

                case global::TalroTix.Cloud.CloudController.AuthFirebaseFeedback.LoginFailed:
                    msg = "Got feedback your password is not valid! 😭";
                    level = global::TalroTix.Station.Logger.Level.Error;
                    success = false;
                    break;

                // Both successful variants share one message and add the name of the account
                // currently selected.
                case global::TalroTix.Cloud.CloudController.AuthFirebaseFeedback.OkWithReconnect:
                case global::TalroTix.Cloud.CloudController.AuthFirebaseFeedback.Ok:
                    msg = "Login Done! 👍 Current account selected is " + TalroTix.Cloud.CloudController.GetNameOfCurrentLoggedAccount(); break;
            }

            // Logs through the shared helper before sending, as the other user-facing results do.
            LogCommandResultAsync(success, "LoginAttempt", msg, level);
            StationRuntime.SendCloudCommandResponse(msg, BaseTopic);
        }

        /// <summary>
        /// Builds the fixed help text, grouped under headings, and sends it as one reply; its
        /// content does not depend on any option value.
        /// </summary>
        private async void provideHelp()
        {
            var helpMessage = new System.Text.StringBuilder();
            // AppendLine ends each entry with Environment.NewLine, so the reply arrives as one
            // multi-line string.
            helpMessage.AppendLine("Options:");
            helpMessage.AppendLine("-help|--help    Displays help information.");
            helpMessage.AppendLine("-L|--login <username> <password>    Log in with username and password.");
            helpMessage.AppendLine("-I|--install <assetName>    Install the specified asset.");
            helpMessage.AppendLine("-It|--install-with-token <assetName>    Install the specified asset with a token.");
            helpMessage.AppendLine("-U|--uninstall <assetGuid|assetName>    Uninstall the specified asset.");
            helpMessage.AppendLine("-Ut|--uninstall-with-token <assetGuid|assetName>    Uninstall the specified asset using a token.");
            helpMessage.AppendLine("-R|--run <assetGuid|assetName>    Start the specified asset.");
            helpMessage.AppendLine("-S|--stop <assetGuid|assetName>    Stop the specified asset.");
            helpMessage.AppendLine("-assetDefaultConfig|--asset-default-config <assetGuid|assetName>    Reset asset configuration to default.");
            helpMessage.AppendLine("-assetHelp|--asset-help <assetGuid|assetName>    Show help for the specified asset.");
            helpMessage.AppendLine("-assetConfigLoad|--asset-config-load <assetGuid|assetName>    Load the configuration for the specified asset.");
            helpMessage.AppendLine("-assetConfigSave|--asset-config-save <assetGuid|assetName> <json>    Save the new JSON configuration for the specified asset.");
            helpMessage.AppendLine("-assetPolicySet|--asset-policy-set <assetGuid|assetName> <policy>    Set the restart policy for the asset.");
            helpMessage.AppendLine("-assetNameSet|--asset-name-set <assetGuid|assetName> <name>    Change the asset name.");
            helpMessage.AppendLine("-addUser|--add-user <userName> <password>    Adds a new user.");
            helpMessage.AppendLine("-removeUser|--remove-user <userName>    Removes a user.");
            helpMessage.AppendLine("-changeUserPassword|--change-user-password <userName> <newPassword>    Change the password for a user.");
            helpMessage.AppendLine("-changeUserSettings|--change-user-settings <userName> <settingName> <newValue>    Change a specific setting for a user.");
            helpMessage.AppendLine("-addUserToGroup|--add-user-to-group <userName> <groupName>    Adds a user to a named group.");
            helpMessage.AppendLine("-removeUserFromGroup|--remove-user-from-group <userName> <groupName>    Removes a user from a named group.");
            helpMessage.AppendLine("-listUserGroups|--list-user-groups <userName>    Lists all groups the user belongs to.");
            helpMessage.AppendLine("-updateData|--update-data    Updates data (no parameters needed).");
            helpMessage.AppendLine("-addTraceLog|--add-trace-log <topic=<Topic>,level=<Level>,lifetime=<Seconds>,messageContains=<Substring>,format=<Format>>    Adds a trace log point.");
            helpMessage.AppendLine("-listTraceLogs|--list-trace-logs    Lists all active trace points.");
            helpMessage.AppendLine("-removeTraceLog|--remove-trace-log <topic>    Remove a specific trace point by its topic.");
            helpMessage.AppendLine("-removeAllTraceLogs|--remove-all-trace-logs    Removes all active trace log points.");
            helpMessage.AppendLine("-uninstallMultiple|--uninstall-multiple <BearerToken>    Uninstalls multiple assets. Usage: all <BearerToken> uninstalls all assets.");
            helpMessage.AppendLine("-addRule|--add-rule <rule>    Adds a new permission rule.");
            helpMessage.AppendLine("-removeRule|--remove-rule <rule>    Removes a permission rule.");
            helpMessage.AppendLine("-addRoute|--add-route <route>    Adds a new route connection.");
            helpMessage.AppendLine("-removeRoute|--remove-route <route>    Removes a route connection.");
            helpMessage.AppendLine("-addModel|--add-model <model>    Adds a new model structure.");
            helpMessage.AppendLine("-removeModel|--remove-model <model>    Removes a model structure.");
            helpMessage.AppendLine("-addAction|--add-action <action>    Adds a new action event/function.");
            helpMessage.AppendLine("-removeAction|--remove-action <action>    Removes an action event/function.");
            helpMessage.AppendLine("-runAction|--run-action <action>    Runs a specific action.");
            helpMessage.AppendLine("-actionTrace|--action-trace <actionName|all|off|remove actionName>    Enable/disable action tracing for diagnostics.");
            helpMessage.AppendLine("-removeAllModels|--remove-all-models    Removes all Models.");
            helpMessage.AppendLine("-removeAllActions|--remove-all-actions    Removes all Actions.");
            helpMessage.AppendLine("-removeAllRoutes|--remove-all-routes    Removes all Routes.");
            helpMessage.AppendLine("-addPython|--add-python <scriptName> <code>    Adds a Python script.");
            helpMessage.AppendLine("-removePython|--remove-python <scriptName>    Removes a Python script.");
            helpMessage.AppendLine("-installPythonPackage|--install-python-package <packageName>    Installs a Python package.");
            helpMessage.AppendLine("-listPythonPackages|--list-python-packages    Lists all installed Python packages.");
            helpMessage.AppendLine("-removeAllPythonScripts|--remove-all-python-scripts    Removes all Python scripts.");
            helpMessage.AppendLine();
            helpMessage.AppendLine("VoT (Visualization of Things):");
            helpMessage.AppendLine("-addTheme|--add-theme <code>    Adds or updates a THEME definition.");
            helpMessage.AppendLine("-removeTheme|--remove-theme <name>    Removes a THEME definition by name.");
            helpMessage.AppendLine("-removeAllThemes|--remove-all-themes    Removes all THEME definitions.");
            helpMessage.AppendLine("-listThemes|--list-themes    Publishes all themes to $SYS/Calrorel/VoT/Themes/.");
            helpMessage.AppendLine("-addVisu|-addPanel <code>    Adds or updates a panel definition (DEFINE PANEL ...).");
            helpMessage.AppendLine("-removeVisu|-removePanel <name>    Removes a panel by name.");
            helpMessage.AppendLine("-listVisu|-listPanels    Publishes all panels to $SYS/Calrorel/VoT/Panels/.");
            helpMessage.AppendLine("-visuCode|-panelCode <name>    Gets the LoTV source code of a deployed panel by name.");
            helpMessage.AppendLine("-updateVisuState <name> <DRAFT|PUBLISHED|ARCHIVED>    Change panel lifecycle state.");
            helpMessage.AppendLine("-addVisuFile lot64:<b64>    Deploys all DEFINE PANEL blocks from a base64-encoded .lot file.");
            helpMessage.AppendLine("-refreshVisu    Recompiles all panels and republishes $Visu topics and catalog to all clients.");
            helpMessage.AppendLine();
            helpMessage.AppendLine("Project Management:");
            helpMessage.AppendLine("-lotDiagnostic|--lot-diagnostic <model|action|route|rule>    Runs LOT diagnostic on the specified model/action/route/rule.");
            helpMessage.AppendLine("-connectionStatus|--connection-status    Shows the status of all database connections and their recovery patterns.");
            helpMessage.AppendLine("-listRoutes|--list-routes    Lists all registered routes with their name and type.");
            helpMessage.AppendLine("-checkActionUsage|--check-action-usage    Reports the action usage of the routes' events.");
            helpMessage.AppendLine("-routeCode|--route-code <routeType>    Gets the template code for a specific route type with parameter metadata (e.g. -routeCode POSTGRESQL).");
            helpMessage.AppendLine("-checkRouteConnection|--check-route-connection <routeName>    Tests the connection to a route by name and returns status in JSON format.");
            helpMessage.AppendLine("-listTemplates|--list-templates    Lists all available route templates with metadata in JSON format.");
            helpMessage.AppendLine("-discoverAIProviders|--discover-ai-providers [json]    Probes Ollama, OpenAI, Mistral, and Anthropic for available models. Reads OPENAI_API_KEY, MISTRAL_API_KEY, ANTHROPIC_API_KEY, OLLAMA_HOST from secrets/env vars. Results published to $SYS/Calrorel/AI/Providers.");
            helpMessage.AppendLine();
            helpMessage.AppendLine("Environment Variables:");
            helpMessage.AppendLine("-setEnv|--set-env <NAME=value>    Sets an environment variable (persisted to .env file).");
            helpMessage.AppendLine("-removeEnv|--remove-env <NAME>    Removes an environment variable.");
            helpMessage.AppendLine("-listEnv|--list-env    Lists all managed environment variables.");
            helpMessage.AppendLine();
            helpMessage.AppendLine("Secrets:");
            helpMessage.AppendLine("-setSecret|--set-secret <NAME=value>    Sets a secret (encrypted and persisted).");
            helpMessage.AppendLine("-removeSecret|--remove-secret <NAME>    Removes a secret.");
            helpMessage.AppendLine("-listSecrets|--list-secrets    Lists all secret names (values are not shown).");

            // The help text is sent in a single response.
            StationRuntime.SendCloudCommandResponse(helpMessage.ToString(), BaseTopic);
        }

        /// <summary>
        /// Prefixes the schema text so the receiver can tell it apart from other replies.
        /// </summary>
        private async void provideAssetSchema(string feedback)
        {
            StationRuntime.SendCloudCommandResponse("AssetSchema: " + feedback, BaseTopic);
        }

        /// <summary>
        /// Prefixes the check-config text with "AssetHelp: ".
        /// </summary>
        private async void provideAssetHelp(string feedback)
        {
            StationRuntime.SendCloudCommandResponse("AssetHelp: " + feedback, BaseTopic);
        }

        /// <summary>
        /// Formats the result of a config load, showing the JSON only on Ok, then logs and replies.
        /// </summary>
        private async Task ProvideAssetConfigLoad(ConfigFeedback feedback, string guid, string json)
        {
            // Only ConfigFeedback.Ok counts as success; every other value is logged at Warning.
            bool success = feedback == ConfigFeedback.Ok;
            var operation = "AssetConfigLoad";
            string msg;

            switch (feedback)
            {
                case ConfigFeedback.Ok:
                    // The JSON follows the asset identifier on a new line.
                    msg = $"Config for {guid}: {Environment.NewLine} {json}";
                    break;

                case ConfigFeedback.FailedToFindAsset:
                    msg = $"Failed to find asset {guid}!";
                    break;

                // Any other feedback value gets a generic message but is still sent.
                default:
                    msg = "Unknown configuration feedback.";
                    break;
            }

            // Failures pass Warning as the failure level; success is always logged at Information.
            LogCommandResultAsync(success, operation, msg, success ? global::TalroTix.Station.Logger.Level.Information : global::TalroTix.Station.Logger.Level.Warning);
            StationRuntime.SendCloudCommandResponse(msg, BaseTopic);
        }

        /// <summary>
        /// Formats the result of storing a configuration, used by both config save and
        /// default-config reset, then logs and replies.
        /// </summary>
        private async void ProvideAssetConfig(ConfigFeedback feedback, string guid)
        {
            bool success = feedback == ConfigFeedback.Ok;
            var operation = "AssetConfigChange";
            string msg;

            // Any value other than Ok or FailedToFindAsset gets the generic "Unexpected" message.
            msg = feedback switch
            {
                ConfigFeedback.Ok => $"Configuration changed for asset {guid}.",
                ConfigFeedback.FailedToFindAsset => $"Failed to find asset {guid}.",
                _ => "Unexpected configuration feedback received."
            };

            // Logged before the reply is sent, with Warning on failure.
            LogCommandResultAsync(success, operation, msg, success ? global::TalroTix.Station.Logger.Level.Information : global::TalroTix.Station.Logger.Level.Warning);
            StationRuntime.SendCloudCommandResponse(msg, BaseTopic);
        }

        /// <summary>
        /// Selects the branch in ManageUser; each value maps to exactly one StationRuntime user
        /// call.
        /// </summary>
        public enum UserActionType
        {
            AddUser,
            RemoveUser,
            ChangePassword,
            ChangeSettings,
            AddUserToGroup,
            RemoveUserFromGroup,
            ListUserGroups
        }
    }
}
