/*
 * Tests PanelConfig's ini file in the application base directory. It covers writing defaults on
 * first run and reading alternate key spellings. It also covers indexed relay and DMX keys,
 * clamping of values, and a save/load round trip. The constructor and Dispose delete the file, so
 * each test starts without one. AssertSame compares every writable property by reflection, along
 * with each of the 8 relay and DMX rules.
 */
using System.Reflection;

namespace SyveVio.Tests;

[Collection("AppFiles")]
public sealed class PanelConfigTests : IDisposable
{
    private static readonly string IniPath = Path.Combine(AppContext.BaseDirectory, "led_panel_config.ini");

    public PanelConfigTests() => File.Delete(IniPath);

    public void Dispose() => File.Delete(IniPath);

    [Fact]
    public void FirstRunWritesDefaultsFileThatReadsBackAsDefaults()
    {
        var config = PanelConfig.LoadOrCreate();

        Assert.True(File.Exists(IniPath));
        var expected = new PanelConfig();
        // Defaults written on first run give rule i function (i + 1) % 8, so rule 7 wraps to 0.
        for (var i = 0; i < 8; i++)
        {
            expected.RelayRules[i].Function = expected.DmxRules[i].Function = (RelayFunction)((i + 1) % 8);
        }
        AssertSame(expected, config);
    }

    [Fact]
    public void LoadReadsSpellingsIndexedKeysAndClampsValues()
    {
        // The lines exercise several reading rules. Keys are read in other spellings. "1,5" uses a
        // comma decimal, and "a=b" splits only at the first '='. Relay3 and Dmx2 refer to rules 2
        // and 1. The second Height line wins. Blank, separator-less, empty-key and '#' lines are
        // skipped, so Width stays at its clamped value.
        File.WriteAllLines(IniPath, new[]
        {
            "elite_port = 15000",
            "SOURCE=serveur",
            "ScreenIndex=2",
            "LastPassingAlternateSeconds=1,5",
            "ServerToken=a=b",
            "Relay3Function=Dernier tour",
            "Relay3Contact=NF",
            "Relay3Duration=0",
            "Dmx2Channel=600",
            "Dmx2Value=-4",
            "Width=100",
            "Height=900",
            "Height=9999",
            "OnTrackPilotCount=1",
            "",
            "no separator",
            "=5",
            "#Width=1000",
        });

        var config = PanelConfig.LoadOrCreate();

        Assert.Equal(15000, config.ElitePort);
        Assert.True(config.IsServerSource);
        Assert.Equal("Server", config.DataSource);
        Assert.Equal(2, config.DisplayScreenIndex);
        // 1,5 seconds is stored as 15 tenths.
        Assert.Equal(15, config.LastPassingAlternateTenths);
        Assert.Equal("a=b", config.ServerToken);
        Assert.Equal(RelayFunction.LastLap, config.RelayRules[2].Function);
        Assert.True(config.RelayRules[2].NormallyClosed);
        // A duration of 0 is raised to 1. The channel is capped at 512, and a value of -4 becomes
        // 0.
        Assert.Equal(1, config.RelayRules[2].DurationSeconds);
        Assert.Equal(512, config.DmxRules[1].Channel);
        Assert.Equal(0, config.DmxRules[1].ActiveValue);
        // Width 100 is raised to 160, and Height 9999 is capped at 2160.
        Assert.Equal(160, config.Width);
        Assert.Equal(2160, config.Height);
        // A pilot count of 1 is raised to 2.
        Assert.Equal(2, config.OnTrackPilotCount);
    }

    [Fact]
    public void SaveRoundTripsEverySetting()
    {
        var config = new PanelConfig();
        // Ints are increased by one and bools flipped. Every other writable property is given a
        // string "v" plus its name.
        foreach (var property in Settable(config))
        {
            var value = property.GetValue(config);
            property.SetValue(config, value switch
            {
                int n => n + 1,
                bool b => !b,
                _ => "v" + property.Name,
            });
        }
        // DataSource is then set to "Server", a value the loading test shows reading back as
        // itself.
        config.DataSource = "Server";
        for (var i = 0; i < 8; i++)
        {
            var relay = config.RelayRules[i];
            (relay.Enabled, relay.Function, relay.DurationSeconds, relay.NormallyClosed) = (i % 2 == 0, (RelayFunction)((i + 3) % 8), i + 5, i % 2 == 1);
            var dmx = config.DmxRules[i];
            (dmx.Enabled, dmx.Function, dmx.DurationSeconds, dmx.Channel, dmx.ActiveValue) = (i % 2 == 1, (RelayFunction)((i + 5) % 8), i + 7, 300 + i, 100 + i);
        }

        config.Save();

        AssertSame(config, PanelConfig.LoadOrCreate());
    }

    private static IEnumerable<PropertyInfo> Settable(object item) =>
        item.GetType().GetProperties().Where(static p => p.CanWrite);

    private static void AssertSame(PanelConfig expected, PanelConfig actual)
    {
        foreach (var property in Settable(expected))
        {
            // The static Equals compares boxed values by value.
            Assert.True(Equals(property.GetValue(expected), property.GetValue(actual)), property.Name);
        }
        for (var i = 0; i < 8; i++)
        {
            foreach (var (left, right) in new (object, object)[] { (expected.RelayRules[i], actual.RelayRules[i]), (expected.DmxRules[i], actual.DmxRules[i]) })
            {
                foreach (var property in Settable(left))
                {
                    // On failure, the message names the rule type, its 1-based index and the
                    // property.
                    Assert.True(Equals(property.GetValue(left), property.GetValue(right)), $"{left.GetType().Name}{i + 1}.{property.Name}");
                }
            }
        }
    }
}
