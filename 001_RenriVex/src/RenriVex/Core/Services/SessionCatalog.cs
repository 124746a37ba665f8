using RenriVex.Core.Configuration;
using RenriVex.Core.Io;
using RenriVex.Core.Models;
using RenriVex.Core.Models.Persist;
using RenriVex.Core.Serialization;

namespace RenriVex.Core.Services;

/// <summary>
/// One session as the catalog sees it: the id and directory from the metadata file (or the
/// directory named on disk for an orphan), the metadata entry when there is one, and the
/// derived classification.
/// </summary>
public sealed record SessionEntry(
    string SessionId,
    string Path,
    bool DirectoryExists,
    SessionMetadataEntry? Metadata)
{
    /// <summary>GameType from the metadata; null for an orphan.</summary>
    public GameType? GameType => Metadata?.GameType;

    /// <summary>GameSubType from the metadata; null for an orphan.</summary>
    public GameSubType? GameSubType => Metadata?.GameSubType;

    /// <summary>SavedAt from the metadata; null for an orphan.</summary>
    public DateTimeOffset? SavedAtUtc => Metadata?.SavedAtUtc;

    /// <summary>EndedAt from the metadata; null for an orphan and for an open game.</summary>
    public DateTimeOffset? EndedAtUtc => Metadata?.EndedAtUtc;

    /// <summary>True for a session folder that has no metadata entry.</summary>
    public bool IsOrphan => Metadata is null;

    /// <summary>True for the driving range.</summary>
    public bool IsDrivingRange => Metadata?.IsDrivingRange == true;

    /// <summary>True for an open game (a metadata entry without an ended timestamp).</summary>
    public bool IsOpen => Metadata is { EndedAtUnixMs: null };
}

/// <summary>
/// The queries over the session catalog, read only: every session the metadata makes, in its
/// persisted order, with the orphan folders (never in the metadata) after them.
/// </summary>
public sealed class SessionCatalog
{
    /// <summary>The catalog over the application data folder's layout.</summary>
    public SessionCatalog(ZaltaRiaPaths paths)
    {
        Paths = paths;
    }

    /// <summary>The file layout the queries read from.</summary>
    public ZaltaRiaPaths Paths { get; }

    /// <summary>Every session, the metadata first in file order, orphans by folder name.</summary>
    public IReadOnlyList<SessionEntry> List()
    {
        List<SessionMetadataEntry> metadata = [];
        if (File.Exists(Paths.Metadata))
        {
            byte[] bytes = SharedRead.AllBytes(Paths.Metadata);
            if (bytes.Length > 0)
            {
                metadata = MetadataFile.Read(bytes);
            }
        }

        Dictionary<string, SessionMetadataEntry> byId =
            metadata.ToDictionary(e => e.SessionId, StringComparer.Ordinal);
        List<SessionEntry> entries = [];
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (SessionMetadataEntry entry in metadata)
        {
            string path = Paths.Session(entry.SessionId);
            entries.Add(new SessionEntry(entry.SessionId, path, Directory.Exists(path), entry));
            seen.Add(entry.SessionId);
        }

        if (Directory.Exists(Paths.GameSessions))
        {
            foreach (string dir in Directory.EnumerateDirectories(Paths.GameSessions).OrderBy(d => d,
                StringComparer.Ordinal))
            {
                string name = System.IO.Path.GetFileName(dir);
                if (seen.Add(name))
                {
                    entries.Add(new SessionEntry(name, dir, true,
                        byId.GetValueOrDefault(name)));
                }
            }
        }

        return entries;
    }

    /// <summary>The sessions an open game is saved under, newest save first.</summary>
    public IReadOnlyList<SessionEntry> Open()
    {
        return List().Where(s => s.IsOpen && s.DirectoryExists)
            .OrderByDescending(s => s.Metadata!.SavedAtUnixMs).ToList();
    }
}
