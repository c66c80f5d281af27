using System;
using System.IO;
using BepInEx.Configuration;
using Xunit;

// The plugin's hooks are static, so it is loaded once for the whole run and the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class PluginTest
{
    protected static readonly StringWriter Log = new StringWriter();
    protected static readonly string ConfigPath = Path.Combine(Path.GetTempPath(), "HexTweaksTests-" + Guid.NewGuid().ToString("N"));

    static PluginTest()
    {
        Console.SetOut(Log);
        Host.LoadPlugin(ConfigPath);
        // Log Materials is on while the icons load, so their PNGs are written, then off again.
        Setting<bool>("Hex Colors", "Log Materials").Value = true;
        Host.LoadContent();
        Setting<bool>("Hex Colors", "Log Materials").Value = false;
    }

    protected PluginTest()
    {
        Host.Clear();
    }

    protected static ConfigEntry<T> Setting<T>(string section, string key)
    {
        return Host.Plugin.Config.Bind(section, key, default(T), "");
    }

    // Runs the action with a setting changed, then sets it back.
    protected static void With<T>(string section, string key, T value, Action action)
    {
        ConfigEntry<T> entry = Setting<T>(section, key);
        T old = entry.Value;
        entry.Value = value;
        try
        {
            action();
        }
        finally
        {
            entry.Value = old;
        }
    }

    protected static string Text(string token)
    {
        return Host.Language.GetLocalizedStringByToken(token);
    }
}
