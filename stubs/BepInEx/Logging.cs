// Stand-in for the BepInEx mod loader's log sources: each line goes to the console with its level and source.
using System;

namespace BepInEx.Logging;

public class ManualLogSource(string sourceName)
{
	public string SourceName { get; } = sourceName;

	private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");

	public void LogDebug(object data) => Log("Debug", data);
	public void LogInfo(object data) => Log("Info", data);
	public void LogWarning(object data) => Log("Warning", data);
}

public static class Logger
{
	public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
}
