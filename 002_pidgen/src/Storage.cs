using System.IO;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.ProjectManager;

namespace pidgen;

/// <summary>
/// Where the project lives (a local folder, a Plant 3D collaboration project, or an Autodesk Docs
/// folder synced by Desktop Connector), and the Docs lock state of a file on a Desktop Connector drive.
/// </summary>
internal static class Storage
{
    /// <summary>Where the project lives, as far as anything machine-readable can say.</summary>
    public sealed class Info
    {
        /// <summary>local, plantCloud or desktopConnector.</summary>
        public string Kind { get; set; }
        public string Hub { get; set; }
        /// <summary>ACC project name (when the drawing's project is a Docs project).</summary>
        public string AccProject { get; set; }
        /// <summary>Desktop Connector project type.</summary>
        public string ProjectType { get; set; }
        public string Drive { get; set; }
        /// <summary>Present only when there is something worth saying.</summary>
        public string Note { get; set; }

        public bool IsDesktopConnector => Kind == "desktopConnector";
    }

    /// <summary>The lock and sync state of one file on a Desktop Connector drive.</summary>
    public sealed class FileState
    {
        public string LocalState { get; set; }
        public string Lock { get; set; }
        public string LockOwner { get; set; }
        public System.DateTime? LockTime { get; set; }
    }

    public static Info Describe(string projectFolder)
    {
        Info info = new() { Kind = "local" };
        // No folder gives the default "local" without querying Plant 3D or Desktop Connector.
        if (string.IsNullOrEmpty(projectFolder)) return info;

        try
        {
            PlantProject project = PlantApplication.CurrentProject;
            // The collaboration-project check is about the current project, not projectFolder, and
            // wins over the Desktop Connector check.
            if (project != null && project.IsCloudProject())
            {
                info.Kind = "plantCloud";
                info.Note = "Plant 3D collaboration project: drawings are checked out and in through Plant 3D's Project Manager. "
                          + "pidgen edits the checked-out local copy only.";
                return info;
            }
        }
        catch { }

        try
        {
            // A project counts as Desktop Connector only when its Project.xml lies on a Desktop
            // Connector drive.
            string rootFile = Path.Combine(projectFolder, "Project.xml");
            if (!DesktopConnectorInterop.DesktopConnectorDrive.IsFileInDrives(rootFile)) return info;

            info.Kind = "desktopConnector";
            DesktopConnectorInterop.DesktopConnectorDrive drive =
                DesktopConnectorInterop.DesktopConnectorDrive.GetDriveByLocalPath(rootFile);
            if (drive != null)
            {
                // Each detail is read on its own so one failing call leaves the others filled.
                try { info.Drive = drive.Name; } catch { }
                try { info.Hub = drive.GetHubName(rootFile); } catch { }
                try { info.AccProject = drive.GetProjectName(rootFile); } catch { }
                try { info.ProjectType = drive.ProjectType(projectFolder).ToString(); } catch { }
            }
            info.Note = "Autodesk Docs folder synced by Desktop Connector. Saving uploads a new version "
                      + "automatically; the Docs file lock of the open drawing is the writer lock (no "
                      + "pidgen.writer.lock file is written here).";
        }
        catch (System.Exception e)
        {
            // Kind stays at whatever it had reached, so a failure after the drive test still
            // reports desktopConnector, with this note.
            info.Note = "Desktop Connector could not be queried: " + e.Message;
        }
        return info;
    }

    /// <summary>
    /// A drawing on a Desktop Connector drive, with its Docs lock state. Null when the drive isn't
    /// one Desktop Connector manages, or the question can't be put.
    /// </summary>
    public static FileState DescribeFile(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        try
        {
            if (!DesktopConnectorInterop.DesktopConnectorDrive.IsFileInDrives(path)) return null;
            DesktopConnectorInterop.DesktopConnectorDrive drive =
                DesktopConnectorInterop.DesktopConnectorDrive.GetDriveByLocalPath(path);
            if (drive == null) return null;

            FileState state = new();
            // The state name has a leading 'e' removed.
            try { state.LocalState = drive.GetLocalState(path).ToString().TrimStart('e'); } catch { }
            try { state.Lock = drive.GetFileLockState(path).ToString(); } catch { }
            try
            {
                DesktopConnectorInterop.FileLockStatus status = drive.GetFileLockStatus(path);
                if (status != null)
                {
                    state.LockOwner = string.IsNullOrWhiteSpace(status.LockOwner) ? null : status.LockOwner;
                    // An unset lock time is reported as null, not as the default date.
                    state.LockTime = status.LockTime == default ? null : status.LockTime;
                }
            }
            catch { }
            return state;
        }
        catch { return null; }
    }

    /// <summary>Refuses, in plain words, when the file is locked in ACC by someone else.</summary>
    public static FileState EnsureWritable(string path)
    {
        FileState state = DescribeFile(path);
        // Any other lock state, or a null state off a Desktop Connector drive, lets the write go
        // ahead.
        if (state?.Lock == "LockedByOther")
            throw new ApiException(
                $"{Path.GetFileName(path)} is locked in Autodesk Docs by {state.LockOwner ?? "another user"}" +
                (state.LockTime is System.DateTime t ? $" since {t.ToLocalTime():HH:mm}" : "") + ". " +
                "One writer at a time: ask them to close the drawing, then try again.");
        return state;
    }
}
