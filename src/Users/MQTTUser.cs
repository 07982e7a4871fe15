/*
 * Holds MQTT user accounts and their group membership. MQTTUser carries credentials, a base-topic
 * prefix, groups and permission flags. MQTTUsers keeps the shared user list, a name-keyed lookup
 * cache and the persistence settings, while UserGroupCommands edits a user's Groups from CLI
 * arguments. The group commands save through MQTTUsers.Save, which writes either the plain JSON
 * file or the station config and then clears the lookup cache. Subscribe checks resolve the user
 * from the list and leave the decision to PermissionRules.CheckPermission.
 */
using TalroTix.Commands;
using static TalroTix.MQTT.Config;
using TalroTix.Rules;
using TalroTix.Station;
using MQTTnet.Protocol;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using static TalroTix.Users.MQTTUser;
using static TalroTix.Users.TopicRule;
using Formatting = System.Xml.Formatting;

namespace TalroTix.Users;

public class MQTTUser
{   
    public enum UserChangeFeedback
    {
        Ok,
        OkRemoved,
        UserAlreadyExists,
        UserNotFound,
        UserAddFailed,
        UserRemoveFailed,
        PasswordChangeSuccessful,
        PasswordChangeFailed,
        SettingsChangeSuccessful,
        SettingsChangeFailed,
        PermissionDenied // Used when user lacks required permissions
    }

    public string UserName { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string AllowedBaseTopic { get; set; } = string.Empty;
    public List<string> Groups { get; set; } = new List<string>();

    public bool AllowedSystemConfiguration { get; set; } = false;
    public bool AllowedAssetManipulation { get; set; } = false;
    public bool AllowedUserManagement { get; set; } = false;
    public bool AllowedLogManagement { get; set; } = false;

    public string GetObfuscatedPassword()
    {
        // A fixed six-asterisk mask is returned whenever any password is set, so the real length
        // is not shown.
        return Password.Length > 0 ? "******" : string.Empty;
    }

    public bool CheckIfTopicAcessible(string topic)
    {
        bool isAccessible = false;

        // An empty or "#" base topic grants every topic.
        if (AllowedBaseTopic.Equals("") ||
            AllowedBaseTopic.Equals("#"))
        {
            isAccessible = true;
        }
        else if (topic.StartsWith(AllowedBaseTopic))
        {
            isAccessible = true;
        }
        else
            isAccessible = false;

        return isAccessible;
    }

    public string IsValidUserSettings()
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();

        #region check username string
        if (string.IsNullOrWhiteSpace(UserName))
            sb.AppendLine("The user name is empty or invalid.");

        #endregion

        #region check password string
        // Both checks run, so a user missing both name and password gets two lines. "OK!" is
        // returned only when neither check fails.
        if (string.IsNullOrWhiteSpace(Password))
            sb.AppendLine("The password is empty or invalid.");

        #endregion

        #region check general feedback
        if (sb.Length > 0)
            return sb.ToString();

        return "OK!";
        #endregion
    }
}

public class Users : List<MQTTUser>
{
    public string IsConfigValidToBeCreated()
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();

        #region check user list
        // An empty list is the only condition checked. Individual users are not validated here.
        if (!this.Any())
            sb.AppendLine("The users are not valid");
        #endregion

        #region check general feedback
        if (sb.Length > 0)
            return sb.ToString();

        return "OK!";
        #endregion
    }
}

public static class UserGroupCommands
{
    public static CommandResult AddUserToGroupCommand(string argument)
    {
        var result = new CommandResult();

        try
        {
            var (username, groupName, parseError) = ParseTwoTokens(argument);
            if (parseError != null) { result.Success = false; result.Message = parseError; return result; }

            // User names are matched ignoring case here, whereas GetUserByUsername and
            // SubscribeTopic compare names exactly.
            var user = MQTTUsers.Users.FirstOrDefault(u => string.Equals(u.UserName, username, StringComparison.OrdinalIgnoreCase));
            if (user == null)
            {
                result.Success = false;
                result.Message = $"User '{username}' not found.";
                return result;
            }

            // Groups can be null after deserialization, so a list is created before it is used.
            user.Groups ??= new List<string>();
            // The duplicate test ignores case, and the file is saved only when a group was
            // actually added. The success message is returned either way, including when the user
            // was already a member.
            if (!user.Groups.Contains(groupName, StringComparer.OrdinalIgnoreCase))
            {
                user.Groups.Add(groupName);
                MQTTUsers.Save(true);
            }

            result.Success = true;
            result.Message = $"User '{username}' added to group '{groupName}'.";
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = $"Failed to add user to group: {ex.Message}";
            result.Errors.Add(ex.Message);
        }
        return result;
    }

    public static CommandResult RemoveUserFromGroupCommand(string argument)
    {
        var result = new CommandResult();

        try
        {
            var (username, groupName, parseError) = ParseTwoTokens(argument);
            if (parseError != null) { result.Success = false; result.Message = parseError; return result; }

            var user = MQTTUsers.Users.FirstOrDefault(u => string.Equals(u.UserName, username, StringComparison.OrdinalIgnoreCase));
            if (user == null)
            {
                result.Success = false;
                result.Message = $"User '{username}' not found.";
                return result;
            }

            if (user.Groups != null)
            {
                // Every entry matching the name in any case is removed. Saving happens whenever
                // Groups exists, even if nothing matched, and success is still reported.
                user.Groups.RemoveAll(g => string.Equals(g, groupName, StringComparison.OrdinalIgnoreCase));
                MQTTUsers.Save(true);
            }

            result.Success = true;
            result.Message = $"User '{username}' removed from group '{groupName}'.";
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = $"Failed to remove user from group: {ex.Message}";
            result.Errors.Add(ex.Message);
        }
        return result;
    }

    public static CommandResult ListUserGroupsCommand(string argument)
    {
        var result = new CommandResult();

        try
        {
            var username = (argument ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(username))
            {
                result.Success = false;
                result.Message = "Usage: -listUserGroups <username>";
                return result;
            }

            var user = MQTTUsers.Users.FirstOrDefault(u => string.Equals(u.UserName, username, StringComparison.OrdinalIgnoreCase));
            if (user == null)
            {
                result.Success = false;
                result.Message = $"User '{username}' not found.";
                return result;
            }

            // The output uses System.Text.Json. User echoes the name as typed, not the stored
            // casing.
            var groups = user.Groups ?? new List<string>();
            var payload = System.Text.Json.JsonSerializer.Serialize(new
            {
                User = username,
                Groups = groups,
                Count = groups.Count
            });

            result.Success = true;
            result.Message = payload;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = $"Failed to list groups: {ex.Message}";
            result.Errors.Add(ex.Message);
        }
        return result;
    }

    /// <summary>Parses "username groupName" from a space-separated argument string.</summary>
    private static (string? username, string? groupName, string? error) ParseTwoTokens(string argument)
    {
        if (string.IsNullOrWhiteSpace(argument))
            return (null, null, "Argument must be: <username> <groupName>");

        // Only the first space separates the tokens, and everything after it becomes the group
        // name. For example, "operator1 Ops Team" gives ("operator1", "Ops Team").
        var parts = argument.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2)
            return (null, null, "Argument must be: <username> <groupName>");

        return (parts[0].Trim(), parts[1].Trim(), null);
    }
}

public class TopicRule
{
    public enum Feedback
    {
        Ok,
        UserNotFound,
        PermissionDenied,
        TopicNotAllowed,
        OperationFailed
    }
}

public static class MQTTUsers
{
    /// <summary>
    /// This list is shared and mutable. Editing it directly, rather than through Save, leaves the
    /// lookup cache stale until InvalidateUserCache runs.
    /// </summary>
    public static List<MQTTUser> Users = new List<MQTTUser>();

    /// <summary>
    /// The default comparer makes this cache case-sensitive, matching the exact comparison in
    /// GetUserByUsername.
    /// </summary>
    private static readonly ConcurrentDictionary<string, MQTTUser> _userCache = new();
    public static string? UsersFilePath { get; set; }
    public static bool IsPlaintextMode { get; set; }

    // JIT-Access: O(1) user lookup with lazy initialization
    public static MQTTUser? GetUserByUsername(string username)
    {
        if (string.IsNullOrEmpty(username)) return null;

        // A name with no user is cached as null too, so a user added later is not found until the
        // cache is cleared. Under concurrent calls, ConcurrentDictionary may run the lookup more
        // than once for the same key.
        return _userCache.GetOrAdd(username, name =>
            Users.FirstOrDefault(u => u.UserName == name));
    }

    // Invalidate cache when user list changes
    public static void InvalidateUserCache()
    {
        _userCache.Clear();
    }

    #region Methods

    /// <summary>
    /// Check if the user is allowed to subscribe on the given topic, using the permission rules.
    /// </summary>
    /// <param name="userName">Name of the user, or null for an anonymous client</param>
    /// <param name="topic">Topic on which the user wants to subscribe</param>
    /// <param name="sysTopic">TRUE if the topic is a system topic</param>
    /// <returns>Feedback.Ok - if the user can subscribe on the given topic, Feedback.PermissionDenied - if it's not authorized</returns>
    public static Feedback SubscribeTopic(string? userName, string topic, bool sysTopic)
    {
        // An anonymous client keeps this empty user, and that user is what the permission check
        // receives.
        MQTTUser mqttUser = new MQTTUser();
        if (userName == null)
        {
            if (MQTTConfig.AnonymousLogin == false)
                return Feedback.PermissionDenied;
        }
        else
            mqttUser = Users.FirstOrDefault(u => u.UserName == userName)!;

        var aceptedTopicFound = false;
        var deniedTopicFound = false;

        // Determine operation type
        OperationType opType = OperationType.Subscribe;
        // System topics are checked as a separate operation type, so rules can treat them
        // differently.
        if (sysTopic)
        {
            opType = OperationType.SubscribeSys;
        }

        // Check permission using the permission system
        if (PermissionRules.CheckPermission(opType, mqttUser, topic))
        {
            aceptedTopicFound = true;
        }
        else
        {
            deniedTopicFound = true;
        }

        // Exactly one of the two flags is set above, so the returned feedback equals the
        // CheckPermission outcome.
        if (deniedTopicFound) return Feedback.PermissionDenied;
        if (aceptedTopicFound) return Feedback.Ok;

        return Feedback.PermissionDenied;
    }    

    public static void Save(bool withBackup)
    {
        // Plaintext mode: write the Users collection directly to the configured file
        if (IsPlaintextMode && !string.IsNullOrEmpty(UsersFilePath))
        {
            try
            {
                // Plaintext mode writes the whole list as indented JSON. A write error is logged,
                // not thrown, and the cache is still cleared afterwards.
                var json = JsonConvert.SerializeObject(Users, Newtonsoft.Json.Formatting.Indented);
                System.IO.File.WriteAllText(UsersFilePath, json);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to save users to plaintext file {Path}", UsersFilePath);
            }
        }
        else
        {
            // The save is otherwise delegated to StationRuntime.CreateOrUpdateConfig, which
            // receives the withBackup flag. The plaintext branch does not use that flag.
            StationRuntime.CreateOrUpdateConfig(MQTTUsers.Users, StationRuntime.ConfigPathUsers, withBackup);
        }

        // Invalidate cache when users are saved (CRUD operations)
        InvalidateUserCache();
    }
    #endregion
}
