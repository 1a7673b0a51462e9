/*
 * Loads and saves the speak flag and microphone choice as JSON, feeding AppState and
 * Recorder.Chosen.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zalveno;

internal static class VoiceConfig
{
    public static void Load(AppState state)
    {
        try
        {
            if (!File.Exists(Paths.Voice)) return;
            var n = JsonNode.Parse(File.ReadAllText(Paths.Voice));
            // An absent key keeps the current value; a non-boolean value throws, which skips the
            // mic read.
            if (n?["speak"] is { } s) state.VoiceOut = s.GetValue<bool>();
            Recorder.Chosen = Read.Str(n, "mic");
        }
        catch { }
    }

    public static void Save(AppState state)
    {
        try
        {
            // Creates the root folder first; errors never reach the caller.
            Directory.CreateDirectory(Paths.Root);
            Disk.Write(Paths.Voice, new JsonObject { ["speak"] = state.VoiceOut, ["mic"] = Recorder.Chosen }.ToJsonString());
        }
        catch { }
    }
}
