/*
 * Keeps LiteAppSettings as JSON in the per-user folder that the main program's stores use. A
 * missing or unreadable file loads as the defaults.
 */
using System;
using System.IO;
using System.Text.Json;

namespace bralevex_overlay_lite;

public static class LiteSettingsStore
{
	internal static string FilePath => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "bralevex", "overlay_lite.json");

	public static LiteAppSettings Load()
	{
		try
		{
			return JsonSerializer.Deserialize<LiteAppSettings>(File.ReadAllText(FilePath)) ?? new LiteAppSettings();
		}
		catch
		{
			return new LiteAppSettings();
		}
	}

	public static void Save(LiteAppSettings settings)
	{
		var path = FilePath;
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		File.WriteAllText(path, JsonSerializer.Serialize(settings));
	}
}
