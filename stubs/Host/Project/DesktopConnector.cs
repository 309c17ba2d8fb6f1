// Stand-in for the CAD host's API (not the real product): Desktop Connector, the program that syncs cloud folders to
// local drives. Its drives, projects and file states come from a small JSON settings file that a test or a try writes:
// env PIDGEN_DC_SETTINGS, else <LocalApplicationData>/pidgen/desktop-connector.json. Without it no folder is on a drive.
//   { "drives": [ { "name": "Autodesk Docs", "root": "/path/of/the/drive",
//                   "projects": [ { "hub": "Acme", "name": "Plant A", "folder": "/path/of/the/drive/Acme/Plant A",
//                                   "type": "Docs" } ] } ],
//     "files":  [ { "path": "/path/of/a/file.dwg", "localState": "Synced", "lockOwner": "jdoe",
//                   "lockTime": "2026-12-13T10:00:00Z" } ] }
// A file locked by the current user (Environment.UserName) is LockedByMe, by anyone else LockedByOther.
using System.Text.Json;

namespace DesktopConnectorInterop;

public enum LocalState { eUnknown, eCloudOnly, eSynced, eModified, eUploading }

public enum FileLockState { NotLocked, LockedByMe, LockedByOther }

public enum DesktopConnectorProjectType { Unknown, Docs, Team, Fusion }

public class FileLockStatus
{
    public string LockOwner { get; internal set; }
    public DateTime LockTime { get; internal set; }
}

public class DesktopConnectorDrive
{
    private readonly Settings.Drive _drive;
    private DesktopConnectorDrive(Settings.Drive drive) => _drive = drive;

    public string Name => _drive.Name;

    public static bool IsFileInDrives(string path) => GetDriveByLocalPath(path) != null;

    /// <summary>The drive whose root holds the path, or null.</summary>
    public static DesktopConnectorDrive GetDriveByLocalPath(string path)
    {
        var d = Settings.Load().Drives.FirstOrDefault(x => Under(path, x.Root));
        return d == null ? null : new DesktopConnectorDrive(d);
    }

    private Settings.Project ProjectOf(string path) =>
        _drive.Projects.FirstOrDefault(p => Under(path, p.Folder)) ?? throw new InvalidOperationException(path + " is in no project of drive " + Name + ".");

    public string GetHubName(string path) => ProjectOf(path).Hub;
    public string GetProjectName(string path) => ProjectOf(path).Name;
    public DesktopConnectorProjectType ProjectType(string folder) =>
        Enum.TryParse<DesktopConnectorProjectType>(ProjectOf(folder).Type, true, out var t) ? t : DesktopConnectorProjectType.Unknown;

    public LocalState GetLocalState(string path)
    {
        var f = FileOf(path);
        if (f?.LocalState is { Length: > 0 } s) return Enum.TryParse<LocalState>("e" + s.TrimStart('e'), true, out var st) ? st : LocalState.eUnknown;
        return File.Exists(path) ? LocalState.eSynced : LocalState.eCloudOnly;
    }

    public FileLockState GetFileLockState(string path)
    {
        var f = FileOf(path);
        if (string.IsNullOrEmpty(f?.LockOwner)) return FileLockState.NotLocked;
        return string.Equals(f.LockOwner, Environment.UserName, StringComparison.OrdinalIgnoreCase) ? FileLockState.LockedByMe : FileLockState.LockedByOther;
    }

    public FileLockStatus GetFileLockStatus(string path)
    {
        var f = FileOf(path);
        return new FileLockStatus { LockOwner = f?.LockOwner ?? "", LockTime = f?.LockTime ?? default };
    }

    private Settings.FileState FileOf(string path) =>
        Settings.Load().Files.FirstOrDefault(f => !string.IsNullOrEmpty(f.Path) && Same(f.Path, path));

    private static bool Same(string a, string b) =>
        string.Equals(Path.GetFullPath(a).TrimEnd('/', '\\'), Path.GetFullPath(b).TrimEnd('/', '\\'), StringComparison.OrdinalIgnoreCase);

    private static bool Under(string path, string root)
    {
        if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(root)) return false;
        string rel = Path.GetRelativePath(Path.GetFullPath(root), Path.GetFullPath(path));
        return !rel.StartsWith("..") && !Path.IsPathRooted(rel);
    }

    private sealed class Settings
    {
        public List<Drive> Drives { get; set; } = new();
        public List<FileState> Files { get; set; } = new();

        internal static Settings Load()
        {
            string path = Environment.GetEnvironmentVariable("PIDGEN_DC_SETTINGS") is { Length: > 0 } p ? p
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "pidgen", "desktop-connector.json");
            if (!File.Exists(path)) return new Settings();
            var s = JsonSerializer.Deserialize<Settings>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new();
            s.Drives ??= new();
            s.Files ??= new();
            foreach (var d in s.Drives) d.Projects ??= new();
            return s;
        }

        internal sealed class Drive
        {
            public string Name { get; set; }
            public string Root { get; set; }
            public List<Project> Projects { get; set; } = new();
        }

        internal sealed class Project
        {
            public string Hub { get; set; }
            public string Name { get; set; }
            public string Folder { get; set; }
            public string Type { get; set; }
        }

        internal sealed class FileState
        {
            public string Path { get; set; }
            public string LocalState { get; set; }
            public string LockOwner { get; set; }
            public DateTime? LockTime { get; set; }
        }
    }
}
