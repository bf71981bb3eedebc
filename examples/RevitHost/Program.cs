using System;
using System.Linq;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using LORVATOR;
using LORVATOR.Availability;
using LORVATOR.Commands;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;
using WpfApplication = System.Windows.Application;

namespace RevitHost
{
    /// <summary>
    /// Does Revit's part and no more: builds a small model in the Revit stand-in, starts the add-in, runs its
    /// command as Revit would, keeps a WPF dispatcher running while the window is open (raising Idling on a
    /// timer), then shuts the add-in down. Needs Windows, since WPF runs nowhere else.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// WPF windows and the dispatcher need a single-threaded apartment on the main thread.
        /// </summary>
        [STAThread]
        public static int Main()
        {
            var application = new RevitApplication();
            Document doc = application.NewDocument("Sample model", @"C:\Models\Sample model.rvt");
            Category walls = doc.AddCategory(BuiltInCategory.OST_Walls, "Walls");
            Category doors = doc.AddCategory(BuiltInCategory.OST_Doors, "Doors");
            Category levels = doc.AddCategory(BuiltInCategory.OST_Levels, "Levels", CategoryType.Annotation);

            ViewPlan firstPlan = null;
            // Two levels, each with one floor plan, two walls and two doors hosted by those walls.
            // That gives 2 levels, 2 plans, 4 walls and 4 doors, plus the one sheet below. Door
            // marks run D11, D12, D21, D22.
            for (int i = 1; i <= 2; i++)
            {
                Level level = doc.AddElement(new Level { Name = "Level " + i, Category = levels });
                ViewPlan plan = doc.AddElement(new ViewPlan { Name = "Level " + i, GenLevel = level, ViewType = ViewType.FloorPlan });
                // Keeps Level 1's plan, which becomes the active view.
                firstPlan ??= plan;
                for (int w = 1; w <= 2; w++)
                {
                    Wall wall = doc.AddElement(new Wall { Name = $"Wall {i}.{w}", Category = walls, LevelId = level.Id });
                    wall.AddParameter("Comments", StorageType.String, string.Empty);
                    wall.AddParameter("Unconnected Height", StorageType.Double, 3000.0).Unit = "mm";
                    Element door = doc.AddElement(new Element { Name = $"Door {i}.{w}", Category = doors, LevelId = level.Id });
                    door.AddParameter(BuiltInParameter.HOST_ID_PARAM, "Host", StorageType.ElementId, wall.Id);
                    door.AddParameter("Mark", StorageType.String, $"D{i}{w}");
                }
            }
            doc.AddElement(new ViewSheet { Name = "Plans", SheetNumber = "A101" });
            // The warning fails the first two walls the collector returns.
            Element[] firstWalls = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Walls).Take(2).ToArray();
            doc.AddWarning("Highlighted walls overlap.", firstWalls.Select(w => w.Id).ToArray());

            var uiDocument = new UIDocument(doc);
            application.ActiveUIDocument = uiDocument;
            doc.ActiveView = firstPlan;
            var uiApplication = new UIApplication(application);
            var controlledApplication = new UIControlledApplication(application);

            var addIn = new ModelExplorerApplication();
            addIn.OnStartup(controlledApplication);
            // Availability is checked once, with an empty category set, before the command runs.
            Console.WriteLine("Command available: " + new ModelAvailability().IsCommandAvailable(uiApplication, new CategorySet()));

            // Created before the command runs, so windows it opens on this thread are listed in
            // wpf.Windows. With explicit shutdown, closing a window never ends Run; the timer
            // below does.
            var wpf = new WpfApplication { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
            string message = string.Empty;
            Result result = new ModelExplorerCommand().Execute(new ExternalCommandData(uiApplication), ref message, new ElementSet());
            Console.WriteLine("Command result: " + result + (string.IsNullOrEmpty(message) ? string.Empty : " - " + message));
            // Only a succeeded command gets a dispatcher loop. Otherwise the add-in is shut down
            // at once.
            if (result == Result.Succeeded)
            {
                // Every 250 ms (four times a second) Idling is raised, and Run ends once no window
                // is visible.
                var idling = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
                idling.Tick += (s, e) =>
                {
                    application.RaiseIdling();
                    if (!wpf.Windows.Cast<System.Windows.Window>().Any(w => w.IsVisible))
                    {
                        wpf.Shutdown();
                    }
                };
                idling.Start();
                wpf.Run();
            }

            addIn.OnShutdown(controlledApplication);
            // Cancelled counts as success: only Failed gives exit code 1.
            return result == Result.Failed ? 1 : 0;
        }
    }
}
