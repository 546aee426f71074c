/*
 * Keeps custom-title rules files and an option in step with the application's settings. On
 * construction it copies the "enable-file-title-hack" setting into the jump-list retriever and
 * subscribes to later settings changes. It then moves any customised rules file from the data
 * directory to the retriever's local rules path, and writes default rules there if no file exists.
 * Dispose ends the subscription and disposes the retriever.
 */
using System;
using System.IO;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.CustomTitle;

[Plugin]
public class CustomTitlePlugin : IDisposable
{
    private readonly CustomTitleRetreiver _customTitleRetreiver;
    private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;
    private readonly IDisposable _subscription;

    // constructor
    public CustomTitlePlugin(GlobalAppSettings appSettings,
        JumpListRecentFileRetriever jumpListRecentFileRetriever, CustomTitleRetreiver customTitleRetreiver)
    {
        // This must be assigned before UpdateOptions runs, because UpdateOptions uses it.
        _jumpListRecentFileRetriever = jumpListRecentFileRetriever;
        IGlobalAppSettingsSnapshot appSettingsSnapshot = appSettings.GetSnapshot();
        UpdateOptions(appSettingsSnapshot);
        _customTitleRetreiver = customTitleRetreiver;
        _subscription = appSettings.SafeSubscribe(UpdateOptions);
        // Migration runs before the defaults are written, so a freshly written default file does
        // not take the place of rules moved from the old location.
        HandleRulesFileUpgrades(Path.Combine(appSettingsSnapshot.DataDir(), "CustomTitleRules.xml"),
            _customTitleRetreiver.GetLocalRulesFilePath());
        HandleRulesFileUpgrades(_customTitleRetreiver.GetLocalRulesFilePath());
    }

    /// <summary>
    /// A missing setting (null) turns the feature off.
    /// </summary>
    private void UpdateOptions(IGlobalAppSettingsSnapshot appSettingsSnapshot)
    {
        bool? enableFileTitleHack = appSettingsSnapshot.Get<bool?>("general", "enable-file-title-hack");
        _jumpListRecentFileRetriever.SetIsEnabled(enableFileTitleHack ?? false);
    }

    private void HandleRulesFileUpgrades(string oldFilePath, string newFilePath)
    {
        try
        {
            if (!File.Exists(oldFilePath)) return;
            // If the old file holds only the defaults it is dropped. Otherwise it replaces a
            // missing or default-only new file. If both files are customised, both are left as
            // they are.
            if (File.ReadAllText(oldFilePath) == Resource.DefaultRules)
            {
                File.Delete(oldFilePath); // just clean house
            }
            else if (!File.Exists(newFilePath))
            {
                EnsureFileDirectoryExists(newFilePath);
                File.Move(oldFilePath, newFilePath);
            }
            else if (File.ReadAllText(newFilePath) == Resource.DefaultRules)
            {
                File.Delete(newFilePath);
                File.Move(oldFilePath, newFilePath);
            }
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
        }
    }

    private void HandleRulesFileUpgrades(string filePath)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                EnsureFileDirectoryExists(filePath);
                File.WriteAllText(filePath, Resource.DefaultRules);
                ApplicationLog.WriteInfo("CustomTitle Rules file is {0}", filePath);
            }
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
        }
    }

    private static void EnsureFileDirectoryExists(string filePath)
    {
        string? dir = Path.GetDirectoryName(filePath);
        // Path.GetDirectoryName returns null for a root path, so no directory is created in that
        // case.
        if ((dir != null) && (Directory.Exists(dir) == false))
            Directory.CreateDirectory(dir);
    }

    // shutdown
    public void Dispose()
    {
        _subscription.Dispose();
        _customTitleRetreiver.Dispose();
    }
}
