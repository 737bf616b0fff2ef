/*
 * Saves the agent's runtime state snapshot as indented JSON in agent-state.json, in the data
 * directory the constructor creates. Save overwrites the whole file and Load reads it back.
 */
using System.Text.Json;

namespace BackupAgent;

public class AgentStateStore
{
    private readonly string _stateFile;

    public AgentStateStore()
    {
        var directory = AgentPaths.DataDirectory;
        Directory.CreateDirectory(directory);
        _stateFile = Path.Combine(directory, "agent-state.json");
    }

    public void Save(AgentRuntimeStateSnapshot state)
    {
        var json = JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(_stateFile, json);
    }

    public AgentRuntimeStateSnapshot? Load()
    {
        try
        {
            if (!File.Exists(_stateFile))
            {
                return null;
            }

            return JsonSerializer.Deserialize<AgentRuntimeStateSnapshot>(
                File.ReadAllText(_stateFile),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch
        {
            // Load returns null both when the file is absent and when reading or parsing throws,
            // so callers cannot tell a missing file from a corrupt one.
            return null;
        }
    }
}
