// Stand-in for the host's customization files (the host is the CAD program that loads the
// plug-ins). A file is kept in a plain XML form of this stand-in's own, not in the host's format:
//   <CustomizationSection MenuGroup="ACAD">
//     <RibbonRoot>
//       <RibbonPanelSource ElementID="ID_Draw" UpdateVersion="1" UpdateSource="acad.task">
//         <RibbonRow ElementID="ID_Row1"><RibbonCommandButton ElementID="ID_Line" MenuMacroID="ID_Line"/></RibbonRow>
//       </RibbonPanelSource>
//     </RibbonRoot>
//     <Toolbars><Toolbar ElementID="TB_Draw"/></Toolbars>
//     <Workspaces><Workspace ElementID="WS1" Name="Drafting"><WSRibbonRoot>...</WSRibbonRoot></Workspace></Workspaces>
//   </CustomizationSection>
// Each element is named by its type and carries its values and revision (MajorVersion,
// MinorVersion, UserVersion, UpdateVersion, UpdateSource, UpdateType) as attributes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Autodesk.AutoCAD.Customization
{
    /// <summary>One customization file: its menu group's ribbon and toolbars, and its workspaces.</summary>
    public class CustomizationSection
    {
        private readonly string fileName;
        private readonly SectionRoot sectionRoot;

        public static IHostServices HostServices { get; set; }

        public MenuGroup MenuGroup { get; }
        public WorkspaceCollection Workspaces => sectionRoot.Workspaces;
        public UIDTable UIDTable { get; }

        /// <summary>What could not be read from the file; null when it was read whole.</summary>
        public List<string> CUIParseError { get; private set; }

        /// <summary>Loads the file; a missing file or one that is not XML throws.</summary>
        public CustomizationSection(string fileName)
        {
            this.fileName = fileName;
            sectionRoot = new SectionRoot(this);
            MenuGroup = new MenuGroup(this, sectionRoot.Toolbars);
            UIDTable = new UIDTable(this);

            XElement root = XDocument.Load(fileName, LoadOptions.SetLineInfo).Root;
            MenuGroup.Name = (string)root.Attribute("MenuGroup");
            foreach (XElement child in root.Element("RibbonRoot")?.Elements() ?? Enumerable.Empty<XElement>())
                Load(child, MenuGroup.RibbonRoot);
            foreach (XElement child in new[] { "Toolbars", "Workspaces" }.SelectMany(name => root.Element(name)?.Elements() ?? Enumerable.Empty<XElement>()))
                Load(child, sectionRoot);
        }

        public Workspace getWorkspace(string name) => Workspaces.Cast<Workspace>().FirstOrDefault(x => x.Name == name);

        /// <summary>Writes the file back where it was read from.</summary>
        public bool Save()
        {
            var root = new XElement("CustomizationSection",
                MenuGroup.Name == null ? null : new XAttribute("MenuGroup", MenuGroup.Name),
                new XElement("RibbonRoot", MenuGroup.RibbonRoot.ChildCollections.SelectMany(c => c.Cast<ElementBase>()).Select(CustomizationFile.Write)),
                new XElement("Toolbars", MenuGroup.Toolbars.Cast<ElementBase>().Select(CustomizationFile.Write)),
                new XElement("Workspaces", Workspaces.Cast<ElementBase>().Select(CustomizationFile.Write)));
            new XDocument(root).Save(fileName);
            return true;
        }

        /// <summary>Every element of the ribbon, the toolbars and the workspaces, parents before their children.</summary>
        internal IEnumerable<CustomizationElement> AllElements()
        {
            var stack = new Stack<ElementBase>(new ElementBase[] { sectionRoot, MenuGroup.RibbonRoot });
            while (stack.Count > 0)
            {
                ElementBase element = stack.Pop();
                if (element is CustomizationElement customizationElement)
                    yield return customizationElement;
                foreach (var child in element.ChildCollections.SelectMany(c => c.Cast<ElementBase>()).Reverse())
                    stack.Push(child);
            }
        }

        private void Load(XElement xml, ElementBase parent)
        {
            Type type = typeof(CustomizationSection).Assembly.GetType(typeof(CustomizationSection).Namespace + "." + xml.Name.LocalName);
            CustomizationCollection collection = null;
            CustomizationElement element = null;
            if (type != null && typeof(CustomizationElement).IsAssignableFrom(type) && !type.IsAbstract)
            {
                element = (CustomizationElement)Activator.CreateInstance(type, true);
                collection = parent.CollectionFor(element);
            }
            if (collection == null)
            {
                (CUIParseError = CUIParseError ?? new List<string>()).Add($"Line {((System.Xml.IXmlLineInfo)xml).LineNumber}: {xml.Name.LocalName} cannot be placed in {parent.GetType().Name}.");
                return;
            }
            CustomizationFile.Read(xml, element);
            collection.AddItem(element);
            foreach (XElement child in xml.Elements())
                Load(child, element);
        }

        /// <summary>Holds the toolbars and the workspaces, so that they know their file.</summary>
        private class SectionRoot : ElementBase
        {
            private readonly CustomizationSection section;
            public ToolbarCollection Toolbars { get; }
            public WorkspaceCollection Workspaces { get; }

            public SectionRoot(CustomizationSection section)
            {
                this.section = section;
                Toolbars = new ToolbarCollection(this);
                Workspaces = new WorkspaceCollection(this);
            }

            public override CustomizationSection CustomizationSection => section;
            internal override IEnumerable<CustomizationCollection> ChildCollections => new CustomizationCollection[] { Toolbars, Workspaces };
            internal override CustomizationCollection CollectionFor(ElementBase child) =>
                child is Toolbar ? Toolbars : child is Workspace ? (CustomizationCollection)Workspaces : null;
        }
    }

    /// <summary>Reads and writes one element's values and revision as XML attributes.</summary>
    internal static class CustomizationFile
    {
        private static readonly string[] RevisionNames = { "MajorVersion", "MinorVersion", "UserVersion", "UpdateVersion", "UpdateSource", "UpdateType" };

        /// <summary>The public values of an element that are copied and saved: texts, numbers, flags and choices.</summary>
        internal static IEnumerable<PropertyInfo> ValueProperties(Type type) =>
            type.GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(p => p.CanRead && p.CanWrite && p.GetSetMethod() != null &&
                (p.PropertyType == typeof(string) || p.PropertyType == typeof(int) || p.PropertyType == typeof(bool) || p.PropertyType.IsEnum || p.PropertyType == typeof(XlateString)));

        internal static object CopyValue(object value) =>
            value is XlateString text ? new XlateString { UID = text.UID, Value = text.Value } : value;

        internal static void Read(XElement xml, CustomizationElement element)
        {
            foreach (PropertyInfo property in ValueProperties(element.GetType()))
            {
                string value = (string)xml.Attribute(property.Name);
                if (value != null)
                    property.SetValue(element, Parse(property.PropertyType, value));
            }
            element.SetRevision();
            foreach (string name in RevisionNames)
            {
                string value = (string)xml.Attribute(name);
                if (value != null)
                {
                    PropertyInfo property = typeof(Revision).GetProperty("Serialized" + name);
                    property.SetValue(element.Revision, Parse(property.PropertyType, value));
                }
            }
        }

        internal static XElement Write(ElementBase element)
        {
            var xml = new XElement(element.GetType().Name);
            foreach (PropertyInfo property in ValueProperties(element.GetType()))
            {
                object value = property.GetValue(element);
                if (value is XlateString text)
                    value = text.Value;
                if (value != null)
                    xml.SetAttributeValue(property.Name, Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            if (element is VersionableElement versionable && versionable.Revision != null)
            {
                foreach (string name in RevisionNames)
                {
                    object value = typeof(Revision).GetProperty("Serialized" + name).GetValue(versionable.Revision);
                    if (value != null)
                        xml.SetAttributeValue(name, Convert.ToString(value, CultureInfo.InvariantCulture));
                }
            }
            foreach (var child in element.ChildCollections.SelectMany(c => c.Cast<ElementBase>()))
                xml.Add(Write(child));
            return xml;
        }

        private static object Parse(Type type, string value)
        {
            if (type == typeof(string))
                return value;
            if (type == typeof(XlateString))
                return new XlateString { Value = value };
            if (type.IsEnum)
                return Enum.Parse(type, value);
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
