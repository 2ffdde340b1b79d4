using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace WinSnapper.Helpers;

/// <summary>
/// Keeps the presets by Name in one JSON file under the user's application data folder.
/// </summary>
public static class SettingsHelper
{
    internal static string Folder { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WinSnapper");

    private static string PresetsFile => Path.Combine(Folder, "presets.json");

    /// <summary>
    /// A name with no stored preset gets a new one whose values are the starting values of
    /// MainWindow's sliders.
    /// </summary>
    public static Preset GetPreset(string name)
    {
        return LoadPresets().Find(x => x.Name == name) ?? new Preset { Name = name, ImageOpacity = 1 };
    }

    /// <summary>
    /// Replaces the stored preset of the same name.
    /// </summary>
    public static void SavePreset(Preset preset)
    {
        var presets = LoadPresets();
        presets.RemoveAll(x => x.Name == preset.Name);
        presets.Add(preset);

        Directory.CreateDirectory(Folder);
        File.WriteAllText(PresetsFile, JsonConvert.SerializeObject(presets, Formatting.Indented));
    }

    private static List<Preset> LoadPresets()
    {
        if (!File.Exists(PresetsFile))
            return new List<Preset>();

        return JsonConvert.DeserializeObject<List<Preset>>(File.ReadAllText(PresetsFile));
    }
}
