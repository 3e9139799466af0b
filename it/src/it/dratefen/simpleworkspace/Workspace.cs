/*
 * Keeps string settings as "entry" elements with a "key" attribute under one root element of an
 * XML file. Configure must come first: it sets the file path and root name that Exists, Read and
 * Store share as static state. Read and Store reload the file on every call, so the file on disk
 * is the only copy of the settings.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace it.dratefen.simpleworkspace
{
    public enum WorkspaceDirectory
    {
        /// <summary>
        /// The member's value is the SpecialFolder value itself, so Configure can cast it straight
        /// back.
        /// </summary>
        ApplicationData = Environment.SpecialFolder.ApplicationData
    }

    /// <summary>
    /// Key/value settings kept in one XML file, in a folder under a special folder. Configure
    /// names the file and makes its folder; Read gives null for a key never stored.
    /// </summary>
    public class Workspace
    {
        private static string file;
        /// <summary>
        /// Used only when Store creates a new file; an existing file keeps its own root.
        /// </summary>
        private static string root = "Workspace";

        public static void Configure(WorkspaceDirectory directory, string subfolder, string name, int size, string filename)
        {
            string folder = Path.Combine(Environment.GetFolderPath((Environment.SpecialFolder)directory), subfolder);
            Directory.CreateDirectory(folder);
            file = Path.Combine(folder, filename);
            root = name;
        }

        public static bool Exists { get { return file != null && File.Exists(file); } }

        public static string Read(string key)
        {
            if (!Exists)
                return null;
            // The first entry whose key matches wins; a missing key attribute reads as null.
            var entry = XDocument.Load(file).Root.Elements("entry").FirstOrDefault(e => (string)e.Attribute("key") == key);
            return entry == null ? null : entry.Value;
        }

        public static void Store(string key, string value)
        {
            var document = Exists ? XDocument.Load(file) : new XDocument(new XElement(root));
            // Updates the first matching entry or appends a new one; null is written as "", and
            // the whole file is saved again on each call.
            var entry = document.Root.Elements("entry").FirstOrDefault(e => (string)e.Attribute("key") == key);
            if (entry == null)
                document.Root.Add(entry = new XElement("entry", new XAttribute("key", key)));
            entry.Value = value ?? "";
            document.Save(file);
        }
    }
}
