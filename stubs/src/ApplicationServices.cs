// Stand-in for the host's application services (the host is the CAD program that loads the
// plug-ins): system variables, documents and idle time. Only the members that the parts call,
// and the calls by which the host (or whoever plays its part) drives them.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class Document
    {
        public string Name { get; }
        public Editor Editor { get; } = new Editor();

        internal Document(string name)
        {
            Name = name;
        }
    }

    public class DocumentCollectionEventArgs : EventArgs
    {
        public Document Document { get; }

        public DocumentCollectionEventArgs(Document document)
        {
            Document = document;
        }
    }

    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    public class DocumentCollection
    {
        private readonly List<Document> documents = new List<Document>();

        public int Count => documents.Count;
        public Document MdiActiveDocument { get; private set; }

        public event DocumentCollectionEventHandler DocumentCreated;

        /// <summary>Opens a new document, makes it the active one and tells the listeners.</summary>
        public Document Add(string name)
        {
            var document = new Document(name);
            documents.Add(document);
            MdiActiveDocument = document;
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(document));
            return document;
        }
    }

    /// <summary>Bindings of the host's UI to its data.</summary>
    public class UIBindings
    {
        public SystemVariableBindings SystemVariables { get; } = new SystemVariableBindings();
    }

    public class SystemVariableBindings
    {
        private readonly Dictionary<string, Autodesk.AutoCAD.Windows.Data.SystemVariable> bindings =
            new Dictionary<string, Autodesk.AutoCAD.Windows.Data.SystemVariable>(StringComparer.OrdinalIgnoreCase);

        public Autodesk.AutoCAD.Windows.Data.SystemVariable this[string name]
        {
            get
            {
                if (!bindings.TryGetValue(name, out var binding))
                {
                    binding = new Autodesk.AutoCAD.Windows.Data.SystemVariable(name);
                    bindings.Add(name, binding);
                }
                return binding;
            }
        }

        internal void Changed(string name)
        {
            if (bindings.TryGetValue(name, out var binding))
                binding.OnChanged();
        }
    }

    public static class Application
    {
        public static UIBindings UIBindings { get; } = new UIBindings();
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        private static readonly Dictionary<string, object> systemVariables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        /// <summary>True while the host has no command running.</summary>
        public static bool IsQuiescent { get; set; } = true;

        public static event EventHandler Idle;

        /// <summary>The host calls this when it has nothing to do.</summary>
        public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);

        /// <summary>A leading '*' names the variable the same way; an unset variable is null.</summary>
        public static object GetSystemVariable(string name)
        {
            systemVariables.TryGetValue(name.TrimStart('*'), out object value);
            return value;
        }

        /// <summary>A changed value is announced through the variable's UI binding.</summary>
        public static void SetSystemVariable(string name, object value)
        {
            name = name.TrimStart('*');
            bool changed = !systemVariables.TryGetValue(name, out object old) || !Equals(old, value);
            systemVariables[name] = value;
            if (changed)
                ApplicationServices.Application.UIBindings.SystemVariables.Changed(name);
        }
    }
}

namespace Autodesk.AutoCAD.Windows.Data
{
    /// <summary>A system variable as the host's UI binds it; PropertyChanged fires when its value changes.</summary>
    public class SystemVariable : System.ComponentModel.INotifyPropertyChanged
    {
        public string Name { get; }
        public object Value => ApplicationServices.Core.Application.GetSystemVariable(Name);

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        internal SystemVariable(string name)
        {
            Name = name;
        }

        internal void OnChanged() => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Value)));
    }
}
