/*
 * Checks that settings round-trip through disk: the test points Disk.Home at a new temp folder,
 * loads defaults, changes scalar fields, adds a provider and a rule template, then saves and loads
 * again.
 */
using System.Collections.Generic;
using System.IO;
using RenameStudio;
using Xunit;

[Collection("disk")]
public class SettingsTests
{
    [Fact]
    public void WhatOneRunSavesTheNextRunLoads()
    {
        // A GUID-named folder holds no saved file yet, so Load must return defaults such as Theme
        // 0.
        Disk.Home = Path.Combine(Path.GetTempPath(), "rs-settings-" + System.Guid.NewGuid().ToString("N"));
        Settings first = Settings.Load();
        Assert.Equal(0, first.Theme);
        first.Theme = 2; first.NameLayout = 1; first.Pin = true; first.SoundVolume = 70;
        first.Apis.Add(new Provider { Name = "本机", Url = "http://127.0.0.1:8765/v1", Model = "m" });
        first.Templates["清理"] = new List<Rule> { new Rule { Kind = "clean", Brackets = true } };
        first.Save();
        Settings next = Settings.Load();
        Assert.Equal(2, next.Theme);
        Assert.Equal(1, next.NameLayout);
        Assert.True(next.Pin);
        Assert.Equal(70, next.SoundVolume);
        Assert.Equal("http://127.0.0.1:8765/v1", next.Apis[0].Url);
        Assert.True(next.Templates["清理"][0].Brackets);
    }
}
