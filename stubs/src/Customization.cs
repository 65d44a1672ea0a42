// Stand-in for the host's customization library (the host is the CAD program that loads the
// plug-ins). It holds the element tree that the parts walk: the ribbon root with its panel, tab
// and tab-selector sources and their items, the toolbars, and the workspaces with their tab and
// panel references.
// Files are read and written in a plain XML form of this stand-in's own (CustomizationFile.cs),
// not in the host's file format. Only the members that the parts call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Autodesk.AutoCAD.Customization
{
    public enum ObjectType
    {
        None,
    }

    /// <summary>What the host offers the customization library when it loads files.</summary>
    public interface IHostServices
    {
        void DisplayMessage(string message, string title);
        CustomizationSection EnterpriseCUIFile();
        string FindFile(string fileName);
        void GeneratePropertyCollection(ObjectType ot);
        Bitmap GetCachedImage(string imageId, bool return_null);
        string GetDieselEvalString(string dieselExpression);
        ArrayList GetLoadedMenuGroupNames();
        void InsertMenuOnMenuBar(string menuGroupName, string alias);
        bool IsOEM();
        int QueryMode();
        string RegistryProductRootKey();
        void WriteMessage(string message);
    }

    public enum UpdateType
    {
        UpdateType_None,
        Added,
        Modified,
    }

    /// <summary>
    /// The version data of an element: its release (major, minor), the update that delivered or
    /// changed it with that update's source, and UserVersion above zero once the user edited it.
    /// </summary>
    public class Revision
    {
        public int SerializedMajorVersion { get; set; }
        public int SerializedMinorVersion { get; set; }
        public int SerializedUserVersion { get; set; }
        public int SerializedUpdateVersion { get; set; }
        public string SerializedUpdateSource { get; set; }
        public UpdateType SerializedUpdateType { get; set; }

        public int MajorVersion => SerializedMajorVersion;
        public int MinorVersion => SerializedMinorVersion;
        public int UserVersion => SerializedUserVersion;
        public int UpdateVersion => SerializedUpdateVersion;
        public string UpdateSource => SerializedUpdateSource;
        public UpdateType UpdateType => SerializedUpdateType;

        internal Revision Clone() => (Revision)MemberwiseClone();

        /// <summary>Orders by release, then update; false where either side is missing.</summary>
        public static bool operator <(Revision a, Revision b)
        {
            if (a is null || b is null)
                return false;
            return ((IComparable)Tuple.Create(a.MajorVersion, a.MinorVersion, a.UpdateVersion)).CompareTo(Tuple.Create(b.MajorVersion, b.MinorVersion, b.UpdateVersion)) < 0;
        }

        public static bool operator >(Revision a, Revision b) => b < a;
    }

    /// <summary>A text that the host translates, found by its UID.</summary>
    public class XlateString
    {
        public string UID { get; set; }
        public string Value { get; set; }
    }

    public abstract class ElementBase
    {
        public ElementBase Parent { get; internal set; }

        /// <summary>The file the element belongs to, found through its parents.</summary>
        public virtual CustomizationSection CustomizationSection => Parent?.CustomizationSection;

        /// <summary>The collections that hold this element's children, for loading, copying and saving.</summary>
        internal virtual IEnumerable<CustomizationCollection> ChildCollections => Enumerable.Empty<CustomizationCollection>();

        /// <summary>The collection a child of this type is loaded into; null where it has no place.</summary>
        internal virtual CustomizationCollection CollectionFor(ElementBase child) => ChildCollections.FirstOrDefault();
    }

    public abstract class VersionableElement : ElementBase
    {
        public Revision Revision { get; internal set; }

        /// <summary>Gives the element a revision where it has none.</summary>
        public void SetRevision()
        {
            if (Revision == null)
                Revision = new Revision();
        }
    }

    public abstract class CustomizationElement : VersionableElement
    {
        public string ElementID { get; set; }

        protected CustomizationElement()
        {
            ElementID = UIDTable.NewID();
        }

        /// <summary>Takes over the other element's values, revision and (copied) children.</summary>
        public virtual void CopyFrom(CustomizationElement other)
        {
            foreach (var property in CustomizationFile.ValueProperties(GetType()))
                property.SetValue(this, CustomizationFile.CopyValue(property.GetValue(other)));
            Revision = other.Revision?.Clone();
            var mine = ChildCollections.ToList();
            var theirs = other.ChildCollections.ToList();
            for (int i = 0; i < mine.Count && i < theirs.Count; i++)
            {
                mine[i].ClearItems();
                foreach (CustomizationElement child in theirs[i])
                    mine[i].AddItem(child.CloneElement());
            }
        }

        internal CustomizationElement CloneElement()
        {
            var clone = (CustomizationElement)Activator.CreateInstance(GetType(), true);
            clone.CopyFrom(this);
            return clone;
        }
    }

    /// <summary>
    /// A list of elements owned by an element (or by nobody, as a scratch list). Adding to an
    /// owned list makes the owner the element's parent.
    /// </summary>
    public abstract class CustomizationCollection : CollectionBase
    {
        internal ElementBase Owner { get; }

        protected CustomizationCollection(ElementBase owner)
        {
            Owner = owner;
        }

        public ElementBase this[int index] => (ElementBase)InnerList[index];

        /// <summary>The position of the element with this ID, or -1.</summary>
        public int IndexOf(string elementId)
        {
            for (int i = 0; i < Count; i++)
            {
                if (InnerList[i] is CustomizationElement element && element.ElementID == elementId)
                    return i;
            }
            return -1;
        }

        internal void AddItem(ElementBase element) => InsertItem(Count, element);

        internal void InsertItem(int index, ElementBase element)
        {
            InnerList.Insert(index, element);
            if (Owner != null)
                element.Parent = Owner;
        }

        internal void ClearItems() => InnerList.Clear();


    }

    public abstract class RibbonItemsCollectionBase<T> : CustomizationCollection, IEnumerable<T> where T : RibbonItem
    {
        protected RibbonItemsCollectionBase(ElementBase owner) : base(owner) { }

        public new T this[int index] => (T)InnerList[index];

        /// <summary>The element with this ID, or null.</summary>
        public T this[string elementId]
        {
            get
            {
                int index = IndexOf(elementId);
                return index < 0 ? null : this[index];
            }
        }

        public void Add(T item) => AddItem(item);
        public void Insert(int index, T item) => InsertItem(index, item);
        public void Remove(T item) => InnerList.Remove(item);
        public int IndexOf(T item) => InnerList.IndexOf(item);

        IEnumerator<T> IEnumerable<T>.GetEnumerator() => InnerList.Cast<T>().GetEnumerator();
    }

    public class RibbonItemCollection : RibbonItemsCollectionBase<RibbonItem>
    {
        public RibbonItemCollection() : base(null) { }
        internal RibbonItemCollection(ElementBase owner) : base(owner) { }
    }

    public class RibbonPanelSourceCollection : RibbonItemsCollectionBase<RibbonPanelSource>
    {
        internal RibbonPanelSourceCollection(ElementBase owner) : base(owner) { }
    }

    public class RibbonTabSourceCollection : RibbonItemsCollectionBase<RibbonTabSource>
    {
        internal RibbonTabSourceCollection(ElementBase owner) : base(owner) { }
    }

    public class RibbonTabSelectorCollection : RibbonItemsCollectionBase<RibbonTabSelector>
    {
        internal RibbonTabSelectorCollection(ElementBase owner) : base(owner) { }
    }

    public abstract class RibbonItem : CustomizationElement
    {
        public RibbonItem Clone() => (RibbonItem)CloneElement();
    }

    public enum RibbonButtonStyle
    {
        SmallWithText,
        SmallWithoutText,
        LargeWithText,
        LargeWithHorizontalText,
    }

    public class RibbonPanelSource : RibbonItem
    {
        public RibbonItemCollection Items { get; }

        public RibbonPanelSource()
        {
            Items = new RibbonItemCollection(this);
        }

        internal override IEnumerable<CustomizationCollection> ChildCollections => new[] { Items };
    }

    public class RibbonTabSource : RibbonItem
    {
        public RibbonItemCollection Items { get; }

        public RibbonTabSource()
        {
            Items = new RibbonItemCollection(this);
        }

        internal override IEnumerable<CustomizationCollection> ChildCollections => new[] { Items };
    }

    public class RibbonTabSelector : RibbonItem
    {
    }

    public class RibbonPanelSourceReference : RibbonItem
    {
        public string PanelId { get; set; }
    }

    public class RibbonRow : RibbonItem
    {
        public RibbonItemCollection Items { get; }

        internal RibbonRow()
        {
            Items = new RibbonItemCollection(this);
        }

        public RibbonRow(ElementBase parent) : this()
        {
            Parent = parent;
        }

        internal override IEnumerable<CustomizationCollection> ChildCollections => new[] { Items };
    }

    public abstract class AbstractRibbonSubPanel : RibbonItem
    {
        public RibbonItemCollection Items { get; }

        protected AbstractRibbonSubPanel()
        {
            Items = new RibbonItemCollection(this);
        }

        internal override IEnumerable<CustomizationCollection> ChildCollections => new[] { Items };
    }

    public class RibbonRowPanel : AbstractRibbonSubPanel
    {
        internal RibbonRowPanel() { }

        public RibbonRowPanel(ElementBase parent)
        {
            Parent = parent;
        }
    }

    public class RibbonFoldPanel : AbstractRibbonSubPanel
    {
    }

    public class RibbonSplitButton : RibbonItem
    {
        public RibbonItemCollection Items { get; }

        public RibbonSplitButton()
        {
            Items = new RibbonItemCollection(this);
        }

        internal override IEnumerable<CustomizationCollection> ChildCollections => new[] { Items };
    }

    public class RibbonCommandButton : RibbonItem
    {
        public string MenuMacroID { get; set; }
        public RibbonButtonStyle ButtonStyle { get; set; }
    }

    public class RibbonDialogBoxLauncher : RibbonItem
    {
        public string MenuMacroID { get; set; }
    }

    public class RibbonSeparator : RibbonItem
    {
    }

    public class RibbonPanelBreak : RibbonItem
    {
    }

    public class RibbonRoot : ElementBase
    {
        private readonly CustomizationSection section;

        public RibbonPanelSourceCollection RibbonPanelSources { get; }
        public RibbonTabSourceCollection RibbonTabSources { get; }
        public RibbonTabSelectorCollection RibbonTabSelectors { get; }

        internal RibbonRoot(CustomizationSection section)
        {
            this.section = section;
            RibbonPanelSources = new RibbonPanelSourceCollection(this);
            RibbonTabSources = new RibbonTabSourceCollection(this);
            RibbonTabSelectors = new RibbonTabSelectorCollection(this);
        }

        public override CustomizationSection CustomizationSection => section;

        internal override IEnumerable<CustomizationCollection> ChildCollections => new CustomizationCollection[] { RibbonPanelSources, RibbonTabSources, RibbonTabSelectors };

        internal override CustomizationCollection CollectionFor(ElementBase child) =>
            child is RibbonPanelSource ? RibbonPanelSources :
            child is RibbonTabSource ? (CustomizationCollection)RibbonTabSources :
            child is RibbonTabSelector ? RibbonTabSelectors : null;
    }

    public class MenuGroup
    {
        public string Name { get; set; }
        public RibbonRoot RibbonRoot { get; }
        public ToolbarCollection Toolbars { get; }

        internal MenuGroup(CustomizationSection section, ToolbarCollection toolbars)
        {
            RibbonRoot = new RibbonRoot(section);
            Toolbars = toolbars;
        }
    }

    public class Toolbar : CustomizationElement
    {
    }

    public class ToolbarCollection : CustomizationCollection
    {
        internal ToolbarCollection(ElementBase owner) : base(owner) { }
    }

    public class WorkspaceCollection : CustomizationCollection
    {
        internal WorkspaceCollection(ElementBase owner) : base(owner) { }

        public void Remove(Workspace workspace) => InnerList.Remove(workspace);
    }

    public class WorkspaceRibbonTabCollection : CustomizationCollection
    {
        public WorkspaceRibbonTabCollection() : base(null) { }
        internal WorkspaceRibbonTabCollection(ElementBase owner) : base(owner) { }

        public void Add(WSRibbonTabSourceReference tab) => AddItem(tab);
        public void Remove(WSRibbonTabSourceReference tab) => InnerList.Remove(tab);
    }

    public class WorkspaceRibbonPanelCollection : CustomizationCollection
    {
        public WorkspaceRibbonPanelCollection() : base(null) { }
        internal WorkspaceRibbonPanelCollection(ElementBase owner) : base(owner) { }

        public void Add(WSRibbonPanelSourceReference panel) => AddItem(panel);
        public void Remove(WSRibbonPanelSourceReference panel) => InnerList.Remove(panel);
    }

    public class Workspace : CustomizationElement
    {
        public string Name { get; set; }
        public WSRibbonRoot WorkspaceRibbonRoot { get; private set; }
        private readonly WorkspaceRibbonRootHolder holder;

        public Workspace()
        {
            holder = new WorkspaceRibbonRootHolder(this);
            WorkspaceRibbonRoot = new WSRibbonRoot();
            holder.AddItem(WorkspaceRibbonRoot);
        }

        /// <summary>The workspace's one ribbon root, kept in a list of one for loading and copying.</summary>
        private class WorkspaceRibbonRootHolder : CustomizationCollection
        {
            public WorkspaceRibbonRootHolder(ElementBase owner) : base(owner) { }
        }

        internal override IEnumerable<CustomizationCollection> ChildCollections => new[] { holder };

        /// <summary>A loaded or copied ribbon root replaces the one the workspace started with.</summary>
        internal override CustomizationCollection CollectionFor(ElementBase child)
        {
            holder.ClearItems();
            WorkspaceRibbonRoot = (WSRibbonRoot)child;
            return holder;
        }

        public override void CopyFrom(CustomizationElement other)
        {
            base.CopyFrom(other);
            WorkspaceRibbonRoot = (WSRibbonRoot)holder[0];
        }
    }

    public class WSRibbonRoot : CustomizationElement
    {
        public WorkspaceRibbonTabCollection WorkspaceTabs { get; }

        public WSRibbonRoot()
        {
            WorkspaceTabs = new WorkspaceRibbonTabCollection(this);
            SetRevision();
        }

        internal override IEnumerable<CustomizationCollection> ChildCollections => new[] { WorkspaceTabs };
    }

    public class WSRibbonTabSourceReference : CustomizationElement
    {
        public string TabId { get; set; }
        public bool Show { get; set; } = true;
        public WorkspaceRibbonPanelCollection Panels { get; }

        internal WSRibbonTabSourceReference()
        {
            Panels = new WorkspaceRibbonPanelCollection(this);
        }

        public WSRibbonTabSourceReference(WSRibbonRoot parent) : this()
        {
            Parent = parent;
        }

        /// <summary>The referenced tab in the same file, or null.</summary>
        public RibbonTabSource TabSource => CustomizationSection?.MenuGroup.RibbonRoot.RibbonTabSources[TabId];

        internal override IEnumerable<CustomizationCollection> ChildCollections => new[] { Panels };
    }

    public class WSRibbonPanelSourceReference : CustomizationElement
    {
        public string PanelId { get; set; }
        public bool Show { get; set; } = true;

        public WSRibbonPanelSourceReference Clone() => (WSRibbonPanelSourceReference)CloneElement();
    }

    /// <summary>The element IDs in use in one file; new elements get fresh IDs.</summary>
    public class UIDTable
    {
        private static int nextId;
        private readonly CustomizationSection section;

        /// <summary>Counted IDs instead of random ones, so that automated tests see the same IDs.</summary>
        public static bool GenerateNonRandomIDs { get; set; }

        internal UIDTable(CustomizationSection section)
        {
            this.section = section;
        }

        internal static string NewID() => GenerateNonRandomIDs ? "ID_" + (++nextId) : "ID_" + Guid.NewGuid().ToString("N");

        public bool Contains(string elementId) => elementId != null && section.AllElements().Any(x => x.ElementID == elementId);
    }
}
