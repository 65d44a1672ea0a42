// Stand-in for the host's runtime API (the host is the CAD program that loads the plug-ins; it
// cannot be had here). Plain classes with only the members that the parts call.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>The host creates one per plug-in assembly, calls Initialize on load and Terminate on exit.</summary>
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [Flags]
    public enum CommandFlags
    {
        Modal = 0,
    }

    /// <summary>Marks a static method as a command the host registers under GlobalName.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public string GroupName { get; }
        public string GlobalName { get; }
        public string LocalizedNameId { get; }
        public CommandFlags Flags { get; }

        public CommandMethodAttribute(string globalName) : this(null, globalName, null, CommandFlags.Modal) { }

        public CommandMethodAttribute(string groupName, string globalName, string localizedNameId, CommandFlags flags)
        {
            GroupName = groupName;
            GlobalName = globalName;
            LocalizedNameId = localizedNameId;
            Flags = flags;
        }
    }

    /// <summary>The host registers the command only when the environment variable has this value.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class EnvVarExistsConditionAttribute : Attribute
    {
        public string Name { get; }
        public string Value { get; }

        public EnvVarExistsConditionAttribute(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public bool IsMet => Environment.GetEnvironmentVariable(Name) == Value;
    }

    /// <summary>Type codes of values passed from the host's script language.</summary>
    public enum LispDataType : short
    {
        None = 5000,
        Int16 = 5003,
        Text = 5005,
    }

    /// <summary>The host's registry: the current user's and the machine's hives.</summary>
    public static class Registry
    {
        public static readonly RegistryKey CurrentUser = new RegistryKey(Microsoft.Win32.Registry.CurrentUser);
        public static readonly RegistryKey LocalMachine = new RegistryKey(Microsoft.Win32.Registry.LocalMachine);
    }

    /// <summary>A registry key, read and written through Microsoft.Win32 (kept in files under Mono).</summary>
    public sealed class RegistryKey : IDisposable
    {
        private readonly Microsoft.Win32.RegistryKey key;

        internal RegistryKey(Microsoft.Win32.RegistryKey key)
        {
            this.key = key;
        }

        private static RegistryKey Wrap(Microsoft.Win32.RegistryKey key) => key == null ? null : new RegistryKey(key);

        public RegistryKey OpenSubKey(string name) => Wrap(key.OpenSubKey(name));
        public RegistryKey OpenSubKey(string name, bool writable) => Wrap(key.OpenSubKey(name, writable));
        /// <summary>
        /// Mono keeps key names in lower case: each created key's name as written is kept in a value
        /// of its parent, so that GetSubKeyNames gives it back as the host's registry would.
        /// </summary>
        public RegistryKey CreateSubKey(string name)
        {
            var created = key.CreateSubKey(name);
            var parent = key;
            foreach (string segment in name.Split('\\'))
            {
                parent.SetValue(SpellingPrefix + segment.ToLowerInvariant(), segment);
                parent = parent.OpenSubKey(segment, true);
            }
            return Wrap(created);
        }

        private const string SpellingPrefix = "KeyName ";
        public void DeleteSubKeyTree(string name) => key.DeleteSubKeyTree(name);
        /// <summary>The names as written, in name order as the host's registry lists them (Mono lists them in no set order).</summary>
        public string[] GetSubKeyNames()
        {
            string[] names = Array.ConvertAll(key.GetSubKeyNames(), name => key.GetValue(SpellingPrefix + name.ToLowerInvariant()) as string ?? name);
            Array.Sort(names, StringComparer.OrdinalIgnoreCase);
            return names;
        }
        public object GetValue(string name) => key.GetValue(name);
        public object GetValue(string name, object defaultValue) => key.GetValue(name, defaultValue);

        /// <summary>Values that are not a string, number or byte array (a bool, a uint) are stored as text.</summary>
        public void SetValue(string name, object value)
        {
            if (value is string || value is int || value is long || value is byte[] || value is string[])
                key.SetValue(name, value);
            else
                key.SetValue(name, Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
        }

        public void SetValue(string name, object value, Microsoft.Win32.RegistryValueKind kind) => key.SetValue(name, value, kind);
        public void Dispose() => key.Dispose();
    }

    public class DynamicLinkerEventArgs : EventArgs
    {
        public string FileName { get; }

        public DynamicLinkerEventArgs(string fileName)
        {
            FileName = fileName;
        }
    }

    /// <summary>Loads the host's modules; the host sets the product language.</summary>
    public sealed class DynamicLinker
    {
        public int ProductLcid { get; set; } = 1033;

        public event EventHandler<DynamicLinkerEventArgs> ModuleLoaded;

        /// <summary>Records the module as loaded and tells the listeners.</summary>
        public void LoadModule(string fileName)
        {
            ModuleLoaded?.Invoke(this, new DynamicLinkerEventArgs(fileName));
        }
    }

    public static class SystemObjects
    {
        public static DynamicLinker DynamicLinker { get; } = new DynamicLinker();
    }
}
