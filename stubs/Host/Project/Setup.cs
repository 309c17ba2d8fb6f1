// Stand-in for the CAD host's API (not the real product): project setup utilities, install paths, string tables and
// the project commands of the project manager.
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.ProcessPower.P3dProjectParts;
using Autodesk.ProcessPower.PlantInstance;

namespace Autodesk.ProcessPower.Common
{
    /// <summary>The install's content folder: env PIDGEN_PLANT_CONTENT, else "PlantContent" beside the host program.</summary>
    public static class RegUtils
    {
        public static string GetLocalMachineVerticalEnvPath() =>
            Environment.GetEnvironmentVariable("PIDGEN_PLANT_CONTENT") is { Length: > 0 } p ? p
            : Path.Combine(AppContext.BaseDirectory, "PlantContent");

        /// <summary>The full path of a file shipped with the install (it may not exist).</summary>
        public static string GetAcadVerticalPath(string fileName) => Path.Combine(GetLocalMachineVerticalEnvPath(), fileName);
    }

    /// <summary>The project's localized display strings, kept in Project.xml.</summary>
    public class AppStringTableReader
    {
        public enum StringTableType { TableStringTable }

        internal sealed record Entry(StringTableType Type, string Table, string Key, string Value);

        private readonly PlantProject _project;
        internal AppStringTableReader(PlantProject project) => _project = project;
        internal List<Entry> Entries { get; } = new();

        public void SetLocalizedString(StringTableType type, string tableName, string key, string value)
        {
            Entries.RemoveAll(e => e.Type == type && e.Table == tableName && e.Key == key);
            Entries.Add(new Entry(type, tableName, key, value));
        }

        /// <summary>Writes the strings with the project file.</summary>
        public void SaveStringTables() => _project.WriteXml();
    }
}

namespace Autodesk.ProcessPower.PnPProjectSetup
{
    public static class Util
    {
        /// <summary>Makes projDir/&lt;folder&gt; and fills it from the template project's folder of that name, else from the install's.</summary>
        public static void CreateIsometricDirectories(string projDir, string templateProjectXml, string acadPath, PipingProject piping, string folder)
        {
            string dest = Path.Combine(projDir, folder);
            Directory.CreateDirectory(dest);
            string fromTemplate = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(templateProjectXml))!, folder);
            string fromInstall = Path.Combine(acadPath, folder);
            if (Directory.Exists(fromTemplate)) CopyTree(fromTemplate, dest);
            else if (Directory.Exists(fromInstall)) CopyTree(fromInstall, dest);
        }

        /// <summary>The stand-in keeps no isometric settings.</summary>
        public static void DefaultIsoSettings() =>
            throw new NotSupportedException("the host stand-in keeps no isometric settings");

        /// <summary>Copies the template project's Orthos folder; false when the template has none.</summary>
        public static bool TryCopyOrthoDirectories(string projDir, string templateFolder, string orthoDir)
        {
            string src = Path.Combine(templateFolder, "Orthos");
            if (!Directory.Exists(src)) return false;
            CopyTree(src, Path.Combine(projDir, "Orthos"));
            Directory.CreateDirectory(orthoDir);
            return true;
        }

        /// <summary>Makes projDir/Orthos/DWGs and copies the install's Orthos folder when there is one.</summary>
        public static void CreateOrthosDirectories(string projDir, string acadPath, PipingProject piping)
        {
            Directory.CreateDirectory(Path.Combine(projDir, "Orthos", "DWGs"));
            string src = Path.Combine(acadPath, "Orthos");
            if (Directory.Exists(src)) CopyTree(src, Path.Combine(projDir, "Orthos"));
        }

        /// <summary>Copies every file under srcDir (specs, catalogs) into destDir.</summary>
        public static void CopySpecAndCatalogFiles(string srcDir, string destDir)
        {
            if (!Directory.Exists(srcDir)) throw new DirectoryNotFoundException("No spec folder " + srcDir + ".");
            CopyTree(srcDir, destDir);
        }

        /// <summary>Stamps the active drawing: a change its next save writes.</summary>
        public static void UpdateTimeStampMdiActiveDocumentDatabase() =>
            (Application.DocumentManager.MdiActiveDocument ?? throw new InvalidOperationException("No drawing is open.")).Database.MarkModified();

        private static void CopyTree(string src, string dest)
        {
            Directory.CreateDirectory(dest);
            foreach (var f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(dest, Path.GetRelativePath(src, f));
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                File.Copy(f, to, true);
            }
        }
    }
}

namespace Autodesk.ProcessPower.ProjectManagerUI
{
    public static class Commands
    {
        /// <summary>Switches the current project to that Project.xml (no dialogs in the stand-in).</summary>
        public static void OpenProjectFileNoPrompt(string projectXmlPath) => PlantApplication.Open(projectXmlPath);
    }

    public static class DocumentServerUtils
    {
        /// <summary>The template file when it exists, else the relative path under the current project's folder (which may not exist).</summary>
        public static string ResolveMiscTemplatePath(string file, string relativePath)
        {
            if (!string.IsNullOrEmpty(file) && File.Exists(file)) return Path.GetFullPath(file);
            string folder = PlantApplication.CurrentProject?.ProjectFolderPath;
            if (!string.IsNullOrEmpty(relativePath) && folder != null) return Path.GetFullPath(Path.Combine(folder, relativePath));
            return file ?? "";
        }
    }
}
