namespace pidgen;

using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.ProjectManagerUI;

/// <summary>PIDNEWDWG: create a new P&amp;ID drawing from the project's drawing template and register it in the project.</summary>
public static class NewDrawingCommand
{
    // AcSaveAsType value of the AutoCAD 2018 DWG format in the AutoCAD COM API. The interop assembly is not referenced, so the value is used directly.
    private const int AcSaveAs2018Dwg = 64;

    public static void Run()
    {
        // The command works on the drawing that is active when it starts; the new drawing becomes
        // active only later in Create.
        Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
        using var log = new Log("pidnewdwg");

        try
        {
            PromptStringOptions nameOptions = new("\nNew P&ID drawing name <" + DefaultName + ">: ")
            {
                AllowSpaces = false
            };
            // AllowSpaces is false, so a space ends the input like Enter and the name can never
            // contain one.
            PromptResult nameResult = ed.GetString(nameOptions);
            if (nameResult.Status != PromptStatus.OK)
                return; // Cancelled
            // Empty input and input of only whitespace both fall back to DefaultName.
            string name = string.IsNullOrWhiteSpace(nameResult.StringResult) ? DefaultName : nameResult.StringResult.Trim();

            string path = Create(name, log);
            log.Info("Created " + path + ". Run PIDGEN in it.", true);
        }
        catch (Exception ex) { log.Error("PIDNEWDWG failed", ex); }
    }

    private const string DefaultName = "AI-DEMO-001";

    /// <summary>Fail with a clear message if the drawing folder can't be written, by creating the folder if needed and writing and deleting a probe file in it.</summary>
    internal static void EnsureWritableFolder(string folder)
    {
        try
        {
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);
            // A random name keeps the probe from clashing with an existing file or with a second
            // probe written at the same time.
            string probe = Path.Combine(folder, ".pidgen-" + Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllText(probe, "");
            File.Delete(probe);
        }
        catch (Exception ex)
        {
            // Any failure, whether creating the folder, writing or deleting, is reported as one
            // message naming the folder.
            throw new ApiException("The project's drawing folder " + folder + " is not writable (" + ex.Message + "). Pick a project in a normal folder, or fix the folder's permissions.");
        }
    }

    /// <summary>Create a new drawing with the project's drawing template in the project part's drawing folder, save it, register it in the project and return its path.</summary>
    internal static string Create(string name, Log log, string partName = "PnId")
    {
        var project = PlantApplication.ProjectPart(partName) ?? throw new ApiException("No Plant 3D project is open"
            + (partName == "PnId" ? "." : ", or it has no " + partName + " part."));

        // "A.dwg" and "A" name the same drawing, so the extension is stripped before the checks
        // and added back below.
        if (name.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase))
            name = name[..^4];
        if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new ApiException("'" + name + "' is not a valid file name.");

        string folder = project.ProjectDwgDirectory;
        if (string.IsNullOrWhiteSpace(folder))
            throw new ApiException("The project's " + partName + " part has no drawing folder set up. Create the drawing in Plant 3D's Project Manager once, or use a project that has one.");

        string path = Path.Combine(folder, name + ".dwg");
        // A project may list a drawing whose file is not on disk, so both the disk and the
        // project's list are checked, ignoring case.
        if (File.Exists(path) || project.GetPnPDrawingFiles().Any(d => string.Equals(d.AbsoluteFileName, path, StringComparison.OrdinalIgnoreCase)))
            throw new ApiException(name + ".dwg already exists in the project. Pick another name.");

        log.Info("part: " + partName + ", folder: " + folder);
        EnsureWritableFolder(folder);
        // The template reference is resolved against the project's setup folders.
        string template = DocumentServerUtils.ResolveMiscTemplatePath(project.DwtTemplateFile, project.DwtTemplateRelativePath);
        log.Info("template: " + template);
        if (string.IsNullOrWhiteSpace(template) || !File.Exists(template))
        {
            log.Note("The project's drawing template is missing (" + template + "); AutoCAD's default template was used, so the sheet border and title block may be absent. Fix it under Project Setup > " + (partName == "PnId" ? "P&ID" : "Plant 3D") + " DWG Settings.");
            // A null template makes the COM call below use the argument-free Documents.Add.
            template = null;
        }

        // Open the new document through the COM API, from the template when there is one, else from AutoCAD's default.
        object acad = Application.AcadApplication;
        dynamic docs = template != null
            ? ((dynamic)acad).Documents.Add(template)
            : ((dynamic)acad).Documents.Add();
        dynamic doc = docs;

        try
        {
            // SaveAs gives the new document its final path, which must exist before the drawing
            // can be registered in the project.
            doc.SaveAs(path, AcSaveAs2018Dwg);
        }
        catch (Exception ex)
        {
            throw new ApiException("Plant 3D could not save the new drawing to " + path + " (" + ex.Message + "). Check that the folder exists and is writable; the blank DrawingN.dwg it opened can be closed without saving.");
        }

        // Register the saved drawing in the project.
        var doc3d = Application.DocumentManager.MdiActiveDocument;
        bool inserted = false, dbChanged = false;
        // An empty guid means the drawing was not registered; the properties below need the guid.
        string guid = project.AddPnPDrawingFile(path, "", "", false, ref inserted, ref dbChanged);
        if (string.IsNullOrEmpty(guid))
            throw new ApiException("Plant 3D refused to add " + path + " to the project.");

        // Stamp the drawing's database under a document lock.
        using (doc3d.LockDocument())
            Autodesk.ProcessPower.PnPProjectSetup.Util.UpdateTimeStampMdiActiveDocumentDatabase();

        // Record the Windows user name as the drawing's author in the project.
        project.SetDrawingProperties(guid, "General", new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>
        {
            new("Author", Environment.UserName),
        });
        // Properties set with SetDrawingProperties are committed only by this call.
        project.AcceptDrawingProperties(guid);
        project.SetWriteTimeToCurrentUtc();

        // Switch the new drawing to model space.
        Application.SetSystemVariable("TILEMODE", 1);

        // Save the active drawing with its project properties.
        ((dynamic)doc3d.GetAcadDocument()).Save();

        return path;
    }
}
