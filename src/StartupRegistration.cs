using Windows.ApplicationModel;

namespace SessionsPro.App;

/// <summary>"Start at sign-in", through the startup task that AppxManifest.xml declares.</summary>
static class StartupRegistration
{
    /// <summary>The StartupTask's TaskId in AppxManifest.xml.</summary>
    const string TaskId = "SessionsProStartup";

    /// <summary>Null where the state can't be read, as outside a package.</summary>
    public static async Task<bool?> IsEnabledAsync()
    {
        try
        {
            return IsOn((await StartupTask.GetAsync(TaskId)).State);
        }
        catch (Exception ex)
        {
            Log.Write("start at sign-in: " + ex.Message);
            return null;
        }
    }

    /// <summary>Whether it is on afterwards: false where Windows or the user refuses; null where it can't be set.</summary>
    public static async Task<bool?> SetEnabledAsync(bool enabled)
    {
        try
        {
            var task = await StartupTask.GetAsync(TaskId);
            if (!enabled)
            {
                task.Disable();
                return IsOn(task.State);
            }
            var state = await task.RequestEnableAsync();
            Log.Write("start at sign-in: " + state);
            return IsOn(state);
        }
        catch (Exception ex)
        {
            Log.Write("start at sign-in: " + ex.Message);
            return null;
        }
    }

    static bool IsOn(StartupTaskState state) => state is StartupTaskState.Enabled or StartupTaskState.EnabledByPolicy;
}
