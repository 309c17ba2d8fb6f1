using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.ProcessPower.PnIDObjects;
using PnP = PnP3dObjectsMgd.ProjectObject.ProjectParts;
using MgdPath = PnP3dObjectsMgd.ProjectObject.Base.MgdPath;
using ACE = PnP3dObjectsMgd.ProjectObject.Equipment.AbstractEquipment;
using APE = PnP3dObjectsMgd.ProjectObject.Equipment.AbstractProcessingEquipment;
using AVI = PnP3dObjectsMgd.ProjectObject.Equipment.AbstractValveInstrument;
using LN = PnP3dObjectsMgd.ProjectObject.Line.Line;

namespace pidgen
{
    public static partial class ClearCommand
    {
        public static void Run()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            using (var log = new Log("pidclear"))
            {
                var opts = new PromptKeywordOptions("\nErase all P&ID objects in " + doc.Name + "? [Yes/No] <No>: ", "Yes No") { AllowNone = true };
                var r = doc.Editor.GetKeywords(opts);
                // Anything other than an explicit Yes cancels, including Enter, which takes the
                // default No, and Escape.
                if (r.Status != PromptStatus.OK || r.StringResult != "Yes") { log.Info("PIDCLEAR cancelled.", true); return; }
                try
                {
                    // The document is locked because the command changes the database. Errors are
                    // logged rather than rethrown, so a failed erase does not surface to AutoCAD
                    // as an unhandled exception.
                    using (doc.LockDocument())
                        log.Info($"PIDCLEAR erased {Erase(doc.Database, false)} P&ID objects.", true);
                }
                catch (System.Exception ex) { log.Error("PIDCLEAR failed", ex); }
            }
        }

        /// <summary>
        /// The number of P&amp;ID objects in model space (assets, line segments, P&amp;ID annotations), the
        /// same test zoom_extents uses; unless <paramref name="dryRun"/>, they are erased too. The caller
        /// holds the document lock.
        /// </summary>
        internal static int Erase(Database db, bool dryRun)
        {
            var found = new List<ObjectId>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in space)
                {
                    var obj = tr.GetObject(id, OpenMode.ForRead);
                    if (obj is Asset || obj is LineSegment || PnIDAnnotationUtils.IsPnIDAnnotation(id)) found.Add(id);
                }
                // Counted first and erased after: erasing a line also takes its labels and inline
                // items, which are then already gone when their turn comes.
                if (!dryRun)
                    foreach (var id in found.Where(id => !id.IsErased))
                        tr.GetObject(id, OpenMode.ForWrite).Erase();
                tr.Commit();
            }
            return found.Count;
        }
    }
}
