/*
 * Checks that AppSettings.Load reads back booleans, the device name trimmed and the pets, with
 * Scale and Speed outside their range pulled in, and that settings.json lies in the test's own
 * data folder.
 */
using Tierfamilie.Core.Model;
using Xunit;

namespace Tierfamilie.Tests;

public class AppSettingsTests
{
    [Fact]
    public void SavedSettingsLoadBackWithOutOfRangeValuesPulledIn()
    {
        using var data = new TempData();
        var s = new AppSettings { Scale = 8.0, Speed = 0.1, ChaseMouse = false, DeviceName = " Laptop " };
        s.Cats = [CatProfile.MakeNew([]) with { Name = "Mara" }];

        var loaded = AppSettings.Load();

        // Scale 8.0 is expected back as 6.0 and Speed 0.1 as 0.3, the nearest allowed values.
        Assert.Equal(6.0, loaded.Scale);
        Assert.Equal(0.3, loaded.Speed);
        Assert.False(loaded.ChaseMouse);
        Assert.Equal("Laptop", loaded.DeviceName);
        Assert.Equal("Mara", Assert.Single(loaded.Cats).Name);
        Assert.True(File.Exists(Path.Combine(data.Dir, "settings.json")));
    }
}
