/*
 * Round-trips the application settings through the current user's registry key: saving and loading
 * every property, repairing unusable stored values on load, and keeping a clone's edits apart from
 * the original. The tests that write the key delete it first, so values from another run cannot
 * leak in. Parallel runs are turned off for the whole assembly because tests share this key, other
 * registry keys and fixed temp file names.
 */
using System;
using System.ComponentModel;
using Microsoft.Win32;
using WELDETEC.Soft32Updater.Shared.ApplicationSettings;
using WELDETEC.Soft32Updater.Shared.Registry.SpecialLocations;
using WELDETEC.Soft32Updater.Shared.Util;
using Xunit;
using Settings = WELDETEC.Soft32Updater.Shared.ApplicationData.ApplicationSettings;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SettingsTests
{
    private static readonly string KeyPath = SpecialLocationsHelper.GetRegistryLocation(RegistryLocations.ApplicationSettings);

    [Fact]
    public void SaveThenLoadGivesBackEveryValue()
    {
        // The false argument makes the delete do nothing when the key does not exist yet.
        Registry.CurrentUser.DeleteSubKeyTree(KeyPath, false);
        // Every property is set, so one that Save or Load drops fails the comparison loop below.
        var saved = new Settings
        {
            InstallLocation = "/opt/updater",
            LoadApplicationAtStartUp = true,
            LaunchDownloadPageWhenUpdatesAreFound = true,
            SelectedLanguage = "English",
            ScanFrequency = Frequency.Weekly,
            NotifyWhenScanStarts = true,
            SelectedUpdateMode = UpdateMode.DownloadUpdatesAutomatically,
            LastCheckedForUpdates = new DateTime(2026, 3, 4, 5, 6, 7),
            LastScan = new DateTime(2026, 5, 6, 7, 8, 9),
            ClientId = "client-1",
            IncludeBetaUpdates = true,
            InstallationType = InstallationType.AutoUpdate,
            InstallationDetails = "details",
            FirstRun = true,
            Lusk = "lusk",
            ClientIdentifierVersion = 3
        };
        Assert.True(Settings.Save(saved));
        // Turning LoadApplicationAtStartUp on also registers the main executable to run at
        // startup, and turning it off below removes it again.
        Assert.True(Utils.IsRegisteredForWindowsStartup(saved.MainExeName));

        var loaded = Settings.Load();
        foreach (var property in typeof(Settings).GetProperties())
        {
            // These two are skipped: the object above had its properties set one by one, while a
            // fresh load must report no change, as checked next.
            if (property.Name != "IsInitializing" && property.Name != "ValueChanged")
                Assert.Equal(property.GetValue(saved), property.GetValue(loaded));
        }
        Assert.False(loaded.ValueChanged);

        loaded.LoadApplicationAtStartUp = false;
        Settings.Save(loaded);
        Assert.False(Utils.IsRegisteredForWindowsStartup(saved.MainExeName));
        Assert.False(Settings.Load().LoadApplicationAtStartUp);
    }

    [Fact]
    public void LoadRepairsWhatItCannotUseAndWritesItBack()
    {
        Registry.CurrentUser.DeleteSubKeyTree(KeyPath, false);
        using (var key = Registry.CurrentUser.CreateSubKey(KeyPath))
        {
            // Three unusable values: a frequency number Load does not accept, text where a number
            // is expected, and an installation type number Load does not accept.
            key.SetValue("PeriodicScanFrequency", "99");
            key.SetValue("UpdateMode", "not a number");
            key.SetValue("InstallationType", "42");
        }
        var loaded = Settings.Load();

        Assert.Equal(Frequency.Daily, loaded.ScanFrequency);
        Assert.Equal(UpdateMode.AutomaticallyDownloadAndInstall, loaded.SelectedUpdateMode);
        Assert.Equal(InstallationType.NotDefined, loaded.InstallationType);
        Assert.False(string.IsNullOrEmpty(loaded.ClientId));
        using (var key = Registry.CurrentUser.OpenSubKey(KeyPath))
        {
            // The fallbacks are written back as numbers, Daily as 0 and
            // AutomaticallyDownloadAndInstall as 1. The generated client identifier is stored
            // under ClientIdentificator, so the next load returns the same one.
            Assert.Equal("0", key.GetValue("PeriodicScanFrequency"));
            Assert.Equal("1", key.GetValue("UpdateMode"));
            Assert.Equal(loaded.ClientId, key.GetValue("ClientIdentificator"));
        }
        Assert.Equal(loaded.ClientId, Settings.Load().ClientId);
    }

    [Fact]
    public void EditsOfACloneStayInTheClone()
    {
        var original = Settings.Load();
        string heard = null;
        original.PropertyChanged += (s, e) => heard = e.PropertyName;
        // The handler is attached before cloning, yet an edit made on the copy must not reach it.
        var copy = (Settings)original.Clone();

        copy.IncludeBetaUpdates = !original.IncludeBetaUpdates;

        Assert.True(copy.ValueChanged);
        Assert.False(original.ValueChanged);
        Assert.NotEqual(original.IncludeBetaUpdates, copy.IncludeBetaUpdates);
        Assert.Null(heard);

        // Editing the original itself still raises PropertyChanged with the property name and
        // marks it changed.
        original.ScanFrequency = Frequency.Monthly;
        Assert.Equal("ScanFrequency", heard);
        Assert.True(original.ValueChanged);
    }
}
