/*
 * Loads and saves a DataPanelsSetting through BinaryFormatter, giving every formatter the shared
 * binder so loads are limited to the binder's types and saves write those types under its chosen
 * names. The path and byte-array members are thin wrappers over the stream overloads.
 */
using System.Runtime.Serialization.Formatters.Binary;
using GspTools.Core.Models;

namespace GspTools.Core.Serialization;

/// <summary>
/// Reads/writes a GSPro DataPanels.dat — a raw BinaryFormatter dump of a
/// DataPanelsSetting.
/// </summary>
public class DataPanelsSerializer
{
    // See SettingsSerializer._binder for why a SerializationBinder is
    // needed.
    private readonly GsProSerializationBinder _binder = new();

    public DataPanelsSetting Load(string path)
    {
        // The wide sharing flags let the file open even while another process holds it for writing
        // or deletion.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        return Load(fs);
    }

    public DataPanelsSetting Load(Stream stream)
    {
        var formatter = new BinaryFormatter { Binder = _binder };
        // The cast throws InvalidCastException if the root object is some other allowed type.
        return (DataPanelsSetting)formatter.Deserialize(stream);
    }

    public void Save(DataPanelsSetting panels, string path)
    {
        // The target is replaced only after the temp copy is fully written and flushed. On
        // failure, the temp file is removed, the exception is rethrown, and the original stays
        // untouched.
        string tempPath = path + ".tmp";
        try
        {
            using (var fs = File.Create(tempPath))
            {
                Save(panels, fs);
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

    public void Save(DataPanelsSetting panels, Stream stream)
    {
        var formatter = new BinaryFormatter { Binder = _binder };
        formatter.Serialize(stream, panels);
    }

    public byte[] Serialize(DataPanelsSetting panels)
    {
        using var ms = new MemoryStream();
        Save(panels, ms);
        return ms.ToArray();
    }
}
