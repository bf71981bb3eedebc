using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace LORVATOR.Tests
{
    /// <summary>
    /// A small model in the Revit stand-in: two levels with a floor plan each ("Level 1" active), a sheet,
    /// a wall type, on each level a wall with a door hosted on it, three hosted items (A and B share
    /// host Wall 1; C is on Wall 2), an item of an excluded category, a note owned
    /// by plan 1, a link instance, and one warning on Wall 2.
    /// </summary>
    public sealed class RevitModel
    {
        /// <summary>
        /// Public so tests can use the same ids that Build casts to BuiltInCategory for the Hosted
        /// and Excluded categories.
        /// </summary>
        public const long HostedCategoryId = -2000575;
        public const long ExcludedCategoryId = -2003101;

        public Application App { get; private set; }
        public Document Doc { get; private set; }
        public UIDocument UiDoc { get; private set; }
        public Category Walls { get; private set; }
        public Category Doors { get; private set; }
        public Level Level1 { get; private set; }
        public Level Level2 { get; private set; }
        public ViewPlan Plan1 { get; private set; }
        public ViewPlan Plan2 { get; private set; }
        public ViewSheet Sheet { get; private set; }
        public ElementType WallType { get; private set; }

        /// <summary>Comments "exterior", Width 200 mm, on Level 1.</summary>
        public Wall Wall1 { get; private set; }

        /// <summary>Comments "interior", Width 300 mm, on Level 2; has the warning.</summary>
        public Wall Wall2 { get; private set; }

        /// <summary>Mark "D1", pinned, hosted on Wall 1.</summary>
        public Element Door1 { get; private set; }

        /// <summary>Mark "D2", hosted on Wall 2.</summary>
        public Element Door2 { get; private set; }

        public Element HostedA { get; private set; }
        public Element HostedB { get; private set; }
        public Element HostedC { get; private set; }
        public Element Excluded { get; private set; }
        public Element Note { get; private set; }
        public RevitLinkInstance Link { get; private set; }
        public Wall LinkedWall { get; private set; }
        public FailureMessage Warning { get; private set; }

        public static RevitModel Build()
        {
            var m = new RevitModel { App = new Application() };
            Document doc = m.Doc = m.App.NewDocument("Model", "/models/model.rvt");
            m.Walls = doc.AddCategory(BuiltInCategory.OST_Walls, "Walls");
            m.Doors = doc.AddCategory(BuiltInCategory.OST_Doors, "Doors");
            Category hosted = doc.AddCategory((BuiltInCategory)HostedCategoryId, "Hosted");
            Category excluded = doc.AddCategory((BuiltInCategory)ExcludedCategoryId, "Excluded");
            // The only category given CategoryType.Annotation; the other categories use
            // AddCategory's default.
            Category notes = doc.AddCategory((BuiltInCategory)(-2000300), "Notes", CategoryType.Annotation);

            m.Level1 = doc.AddElement(new Level { Name = "Level 1" });
            m.Level2 = doc.AddElement(new Level { Name = "Level 2" });
            // The plan names equal the level names, so Named("Level 1") matches two elements and
            // returns whichever the collector yields first.
            m.Plan1 = doc.AddElement(new ViewPlan { Name = "Level 1", GenLevel = m.Level1 });
            m.Plan2 = doc.AddElement(new ViewPlan { Name = "Level 2", GenLevel = m.Level2 });
            m.Sheet = doc.AddElement(new ViewSheet { Name = "Plans", SheetNumber = "A101" });
            // The type is created before any wall because AddWall reads WallType.Id; Fire Rating
            // lives on the type, not on the wall instances.
            m.WallType = doc.AddElement(new ElementType { Name = "Generic 200", FamilyName = "Basic Wall", Category = m.Walls });
            m.WallType.AddParameter("Fire Rating", StorageType.String, "60");

            m.Wall1 = m.AddWall("Wall 1", m.Level1, "exterior", 200);
            m.Wall2 = m.AddWall("Wall 2", m.Level2, "interior", 300);
            // Hosted elements come after the walls because AddHosted reads the host's Id and
            // LevelId; Door 1, for example, gets Level 1 from Wall 1.
            m.Door1 = m.AddHosted("Door 1", m.Doors, m.Wall1);
            m.Door1.AddParameter("Mark", StorageType.String, "D1");
            m.Door1.Pinned = true;
            m.Door2 = m.AddHosted("Door 2", m.Doors, m.Wall2);
            m.Door2.AddParameter("Mark", StorageType.String, "D2");
            m.HostedA = m.AddHosted("Hosted A", hosted, m.Wall1);
            m.HostedB = m.AddHosted("Hosted B", hosted, m.Wall1);
            m.HostedC = m.AddHosted("Hosted C", hosted, m.Wall2);
            // Sits on Level 1 like Wall 1 but has no host parameter.
            m.Excluded = doc.AddElement(new Element { Name = "Excluded item", Category = excluded, LevelId = m.Level1.Id });
            // Has no level; it belongs to Plan 1 only through OwnerViewId.
            m.Note = doc.AddElement(new Element { Name = "Note", Category = notes, OwnerViewId = m.Plan1.Id });

            // A second document from the same Application, with no path; its wall has no category
            // or level and is reachable only through Link.LinkDocument.
            Document linked = m.App.NewDocument("Linked");
            m.LinkedWall = linked.AddElement(new Wall { Name = "Linked wall" });
            m.Link = doc.AddElement(new RevitLinkInstance { Name = "Link", LinkDocument = linked });
            // The warning names Wall 2's id, which ties the failure to that wall.
            m.Warning = doc.AddWarning("Walls overlap.", m.Wall2.Id);

            // The UIDocument is made last, over the finished document, and registered as the
            // application's active UIDocument.
            m.UiDoc = new UIDocument(doc);
            m.App.ActiveUIDocument = m.UiDoc;
            // Set on the document rather than through UiDoc.ActiveView, so no ViewActivated event
            // is raised while building.
            doc.ActiveView = m.Plan1;
            return m;
        }

        /// <summary>Finds an element of the model by name.</summary>
        public Element Named(string name) => new FilteredElementCollector(Doc).WhereElementIsNotElementType().First(e => e.Name == name);

        private Wall AddWall(string name, Level level, string comments, double width)
        {
            Wall wall = Doc.AddElement(new Wall { Name = name, Category = Walls, LevelId = level.Id, TypeId = WallType.Id });
            wall.AddParameter("Comments", StorageType.String, comments);
            // The width is stored as a Double, such as 200 for Wall 1, and tagged "mm" on the
            // returned parameter.
            wall.AddParameter("Width", StorageType.Double, width).Unit = "mm";
            return wall;
        }

        private Element AddHosted(string name, Category category, Wall host)
        {
            // The hosted element copies its host's level, so Hosted C lands on Level 2 with Wall
            // 2.
            Element element = Doc.AddElement(new Element { Name = name, Category = category, LevelId = host.LevelId });
            // The host is recorded only as the HOST_ID_PARAM parameter holding the wall's id.
            element.AddParameter(BuiltInParameter.HOST_ID_PARAM, "Host", StorageType.ElementId, host.Id, true);
            return element;
        }
    }
}
