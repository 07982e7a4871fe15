using System.ComponentModel;
using System.Diagnostics;

namespace TalroTix.Projects;

/// <summary>
/// Outcome of one git run: Success is a zero exit code; Output and Error are what git wrote.
/// </summary>
public class GitResult
{
    public bool Success { get; set; }
    public string Output { get; set; } = "";
    public string Error { get; set; } = "";
}

/// <summary>
/// Runs the git program for the project commands. Arguments are passed one by one, never through a shell.
/// </summary>
public static class GitHelper
{
    public static bool IsGitInstalled()
    {
        return Run(null, "--version").Success;
    }

    /// <summary>
    /// True when the directory itself holds a repository (a .git folder, or the .git file of a worktree).
    /// </summary>
    public static bool IsGitRepository(string directory)
    {
        var gitPath = Path.Combine(directory, ".git");
        return Directory.Exists(gitPath) || File.Exists(gitPath);
    }

    public static GitResult Clone(string url, string targetDirectory, string? branch)
    {
        return string.IsNullOrWhiteSpace(branch)
            ? Run(null, "clone", "--", url, targetDirectory)
            : Run(null, "clone", "--branch", branch.Trim(), "--", url, targetDirectory);
    }

    public static GitResult Init(string directory)
    {
        return Run(directory, "init");
    }

    public static GitResult InitialCommit(string directory)
    {
        var add = Run(directory, "add", "-A");
        if (!add.Success)
            return add;
        return Run(directory, "commit", "--allow-empty", "-m", "Initial commit");
    }

    public static GitResult GetCurrentBranch(string directory)
    {
        return Run(directory, "branch", "--show-current");
    }

    public static GitResult Checkout(string directory, string reference)
    {
        return Run(directory, "checkout", reference);
    }

    public static GitResult Pull(string directory)
    {
        return Run(directory, "pull");
    }

    public static GitResult Status(string directory)
    {
        return Run(directory, "status", "--short");
    }

    public static GitResult Log(string directory, int count)
    {
        return Run(directory, "log", "-n", count.ToString(), "--oneline");
    }

    public static GitResult StageAndCommit(string directory, string message)
    {
        var add = Run(directory, "add", "-A");
        if (!add.Success)
            return add;
        return Run(directory, "commit", "-m", message);
    }

    private static GitResult Run(string? workingDirectory, params string[] arguments)
    {
        var startInfo = new ProcessStartInfo("git")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        if (workingDirectory != null)
            startInfo.WorkingDirectory = workingDirectory;
        foreach (var argument in arguments)
            startInfo.ArgumentList.Add(argument);
        // The broker has no terminal to answer a credential prompt on.
        startInfo.Environment["GIT_TERMINAL_PROMPT"] = "0";

        try
        {
            using var process = Process.Start(startInfo)!;
            // Both streams are read at once so that neither pipe fills up and stalls git.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            return new GitResult { Success = process.ExitCode == 0, Output = output.Result, Error = error };
        }
        catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException || ex is DirectoryNotFoundException)
        {
            return new GitResult { Success = false, Error = ex.Message };
        }
    }
}
