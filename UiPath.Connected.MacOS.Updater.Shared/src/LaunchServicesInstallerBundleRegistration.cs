/*
 * Hides an Installer version folder and removes its nested Installer bundles from the Launch
 * Services database. All unregistration goes through one delegate: the public constructor binds it
 * to the class's RunLsregister method, and the internal constructor accepts any action and logs
 * nothing. Every public method catches and logs each exception instead of throwing, so a failed
 * step never stops the caller.
 */
using System;
using System.IO;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using UiPath.Connected.Updater.Core.Installation;

namespace UiPath.Connected.MacOS.Updater.Shared;

/// <summary>
/// Keeps LaunchServices from registering the nested Installer.app at its old address.
/// </summary>
public sealed partial class LaunchServicesInstallerBundleRegistration : IInstallerBundleRegistration
{
    internal const string Lsregister =
        "/System/Library/Frameworks/CoreServices.framework/Frameworks/LaunchServices.framework/Support/lsregister";

    /// <summary>
    /// Both names are checked for every version folder, in this order; either, both or neither may
    /// be present.
    /// </summary>
    internal static readonly string[] BundleNames =
    [
        "UiPath Installer.app.noindex",
        "UiPath Installer.app",
    ];

    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

    private readonly ILogger _logger;
    private readonly Action<string> _unregister;

    public LaunchServicesInstallerBundleRegistration(ILogger<LaunchServicesInstallerBundleRegistration>? logger = null)
    {
        // The cast gives both sides of ?? the common type ILogger.
        _logger = (ILogger?)logger ?? NullLogger.Instance;
        _unregister = RunLsregister;
    }

    internal LaunchServicesInstallerBundleRegistration(Action<string> unregister)
    {
        _logger = NullLogger.Instance;
        _unregister = unregister;
    }

    /// <summary>Sets the hidden flag on a version folder.</summary>
    public void HideVersionFolder(string versionDir)
    {
        try
        {
            FileAttributes attributes = File.GetAttributes(versionDir);

            // OR-ing in Hidden keeps every attribute the folder already has.
            File.SetAttributes(versionDir, attributes | FileAttributes.Hidden);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not hide the Installer version folder {VersionDir}", versionDir);
        }
    }

    /// <summary>Removes every nested Installer.app under a version folder from Launch Services' database.</summary>
    public void UnregisterVersion(string versionDir)
    {
        foreach (string name in BundleNames)
        {
            // The try sits inside the loop, so a failure on one bundle name still lets the next
            // name be tried.
            try
            {
                string bundlePath = Path.Combine(versionDir, name);

                // A missing path or a symbolic link is skipped, so the unregister action never
                // reaches a link's target.
                if (!Directory.Exists(bundlePath) || new DirectoryInfo(bundlePath).LinkTarget is not null)
                {
                    continue;
                }

                _unregister(bundlePath);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not unregister the Installer bundle under {VersionDir}", versionDir);
            }
        }
    }

    /// <summary>
    /// Removes one nested bundle from Launch Services' database.
    /// </summary>
    public void UnregisterBundle(string bundlePath)
    {
        try
        {
            // Unlike UnregisterVersion, this method checks neither existence nor links; the path
            // is passed on as given.
            _unregister(bundlePath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not unregister the Installer bundle {BundlePath}", bundlePath);
        }
    }
}
