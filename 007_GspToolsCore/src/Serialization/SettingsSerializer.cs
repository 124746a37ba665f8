using System.Runtime.Serialization.Formatters.Binary;
using GspTools.Core.Models;

namespace GspTools.Core.Serialization;

/// <summary>
/// Reads/writes GSPGame.dat (which contains GameSettings) — a raw
/// BinaryFormatter dump.
/// </summary>
public class SettingsSerializer
{
    // A SerializationBinder restricts which types the formatter may
    // instantiate; a BinaryFormatter without one would otherwise
    // deserialize unrestricted.
    private readonly GsProSerializationBinder _binder = new();

    public GameSettings Load(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        return Load(fs);
    }

    public GameSettings Load(Stream stream)
    {
        var formatter = new BinaryFormatter { Binder = _binder };
        return (GameSettings)formatter.Deserialize(stream);
    }

    public void Save(GameSettings settings, string path)
    {
        string tempPath = path + ".tmp";
        try
        {
            using (var fs = File.Create(tempPath))
            {
                Save(settings, fs);
                fs.Flush(flushToDisk: true);
            }

            File.Move(tempPath, path, overwrite: true);
        }
        catch
        {
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            throw;
        }
    }

    public void Save(GameSettings settings, Stream stream)
    {
        var formatter = new BinaryFormatter { Binder = _binder };
        formatter.Serialize(stream, settings);
    }

    /// <summary>Serializes to an in-memory byte array.</summary>
    public byte[] Serialize(GameSettings settings)
    {
        using var ms = new MemoryStream();
        Save(settings, ms);
        return ms.ToArray();
    }
}
