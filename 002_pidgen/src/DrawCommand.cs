/*
 * Implements the PIDGEN command: it asks for a layout file, loads it, checks that the active
 * drawing is a P&ID drawing of the open project with no P&ID objects yet, and then has Drawer
 * create the layout while the document is locked. Afterwards it queues a zoom to extents and logs
 * the object and error counts; any exception is logged rather than propagated.
 */
using System;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.PlantInstance;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace pidgen
{
    public static class DrawCommand
    {
        /// <summary>
        /// Used when the prompt is answered with Enter or only spaces; resolves to
        /// pidgen/layouts/demo-pid.json under the user's profile folder.
        /// </summary>
        private static readonly string DefaultLayout = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "pidgen", "layouts", "demo-pid.json");

        [CommandMethod("PIDGEN", CommandFlags.Modal)]
        public static void Run()
        {
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            using (var log = new Log("pidgen"))
            {
                try
                {
                    var pso = new PromptStringOptions("\nLayout file <" + DefaultLayout + ">: ") { AllowSpaces = true };
                    PromptResult psr = doc.Editor.GetString(pso);
                    if (psr.Status != PromptStatus.OK) return;
                    // Whitespace and then surrounding quotes are stripped, so a pasted path in
                    // quotes containing spaces opens that path.
                    string file = string.IsNullOrWhiteSpace(psr.StringResult)
                                  ? DefaultLayout : psr.StringResult.Trim().Trim('"');
                    Layout layout = Layout.Load(file);
                    log.Info("Drawing " + (layout.Name ?? Path.GetFileName(file)) + " into " + doc.Name, echo: true);

                    DataLinksManager dlm = PlantApplication.ProjectPart("PnId")?.DataLinksManager;
                    // A drawing id of -1 means the project's data links manager does not know this
                    // drawing.
                    if (dlm == null || dlm.GetDrawingId(db) == -1)
                    {
                        log.Error("The active drawing is not a P&ID drawing of the open project. Run PIDNEWDWG first.");
                        return;
                    }
                    Api.EnsureModelTab(log);

                    var drawer = new Drawer(db, dlm, log);
                    using (doc.LockDocument())
                    {
                        // Counts the P&ID objects already present without erasing them; any at all
                        // stops the command so the layout is never drawn on top of existing
                        // content.
                        int existing = ClearCommand.Erase(db, dryRun: true);
                        if (existing > 0)
                        {
                            log.Error("Drawing already has " + existing + " P&ID objects. " +
                                      "Run PIDCLEAR and save first, or use PIDNEWDWG.");
                            return;
                        }
                        drawer.Create(layout);
                    }
                    // Queued to run after this command returns, so the zoom sees the finished
                    // drawing.
                    doc.SendStringToExecute("_.ZOOM _E ", true, false, false);
                    log.Info("PIDGEN done: " + drawer.Rows.Count + " objects, " + log.Errors +
                             " errors. Details in " + log.FilePath, echo: true);
                }
                catch (System.Exception e) { log.Error("PIDGEN failed", e); }
            }
        }
    }
}
