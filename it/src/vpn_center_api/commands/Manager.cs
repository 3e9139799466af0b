/*
 * Loads, edits, saves and runs a command catalogue stored as JSON in a commands.vboxc file under a
 * given folder. All methods share the one Commands model: Import replaces it from disk and then
 * refreshes bindings, Export writes it back, and the rest add or remove commands and per-key
 * assignment groups that point to commands by their ID. Exec and Autostart launch commands as
 * shell-executed processes in each command's working folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using it.dratefen.utility;

namespace vpn_center_api.commands
{
    public class Manager
    {
        private string filename;
        public Commands Model { get; private set; }
        public string Documents { get; private set; }
        private Random random = new Random();

        public Manager(string path)
        {
            Documents = path;
            filename = System.IO.Path.Combine(path, "commands.vboxc");
            // Import leaves Model untouched when the file is absent or deserializes to null, so the
            // empty model below is only built then.
            Import(filename);
            if (Model == null)
            {
                Model = new Commands() { Collection = new BindingList<Command>(), Assignation = new Dictionary<string, Assignation>() };
            }
        }

        /// <summary>
        /// Picks each of the length characters independently from 36 uppercase letters and digits,
        /// using the shared Random instance.
        /// </summary>
        private string RandomString(int length)
        {
            return new string(Enumerable.Repeat("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", length)
                .Select(s => s[random.Next(s.Length)]).ToArray());
        }

        /// <summary>
        /// A deserialized null falls back to the current Model, so a file holding "null" does not
        /// clear loaded data; the refresh only runs when a model exists.
        /// </summary>
        public void Import(string filename = null)
        {
            if (filename == null) { filename = this.filename; }
            if (File.Exists(filename))
            {
                Model = JsonConvert.DeserializeObject<Commands>(File.ReadAllText(filename)) ?? Model;
                if (Model != null)
                    UpdateCollection();
            }
        }

        public void Export(string filename = null)
        {
            if (filename == null) { filename = this.filename; }
            File.WriteAllText(filename, JsonConvert.SerializeObject(Model));
        }

        /// <summary>
        /// The default name counts from the current size, so with two commands the new one is "New
        /// Command 3"; the working folder starts as the documents folder.
        /// </summary>
        public void Add() => Model.Collection.Add(new Command() { ID = RandomString(10), Name = $"New Command {Model.Collection.Count + 1}", Exec = "", Path = Documents });

        public void Delete(Command command) => Model.Collection.Remove(command);

        private Command getCommand(string id)
        {
            return Model.Collection.FirstOrDefault(item => item.ID == id);
        }

        /// <summary>
        /// Copies each command's current name into every assignment entry whose ID matches, leaves
        /// entries with unknown IDs unchanged, then raises reset notifications so bound views
        /// redraw.
        /// </summary>
        public void UpdateCollection()
        {
            Model.Collection.ResetBindings();
            foreach (var items in Model.Assignation.Values)
            {
                foreach(var item in items.Commands)
                {
                    var cmd = getCommand(item.ID);
                    if (cmd != null) { item.Name = cmd.Name; }
                }
                items.Commands.ResetBindings();
            }
        }

        /// <summary>
        /// Creates an empty group for the key only once; an existing group and its entries are
        /// kept.
        /// </summary>
        public void Assign(string id)
        {
            if(!Model.Assignation.ContainsKey(id)) {
                Model.Assignation.Add(id, new Assignation() { Commands = new BindingList<AssignationData>() });
            }            
        }

        /// <summary>
        /// Adds only when the key already has a group and no entry in it has the same ID, returning
        /// false otherwise, so Assign must run first for a new key.
        /// </summary>
        public bool AssignTo(string id, AssignationData data)
        {
            if(Model.Assignation.ContainsKey(id) && Model.Assignation[id].Commands.Where(item => item.ID == data.ID).Count() == 0)
            {
                Model.Assignation[id].Commands.Add(data);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The dictionary indexer throws for a key with no group.
        /// </summary>
        public void Remove(string id, AssignationData assignation) => Model.Assignation[id].Commands.Remove(assignation);

        public bool Exec(Command command)
        {
            // Shell execute lets Exec name a document as well as a program; Process.Start can
            // return null in that mode, hence the null-conditional dispose. Returns true whenever
            // no exception is thrown.
            var p = new ProcessStartInfo(command.Exec) { WorkingDirectory = command.Path, UseShellExecute = true, Arguments = command.Args };
            Process.Start(p)?.Dispose();
            return true;
        }

        /// <summary>
        /// Resolves the key's assignment entries to commands in assignment order, skipping IDs that
        /// no longer match a command; a key with no group throws.
        /// </summary>
        public List<Command> getDeviceCommands(string id)
        {
            List<Command> commands = new List<Command>();
            foreach(var item in Model.Assignation[id].Commands)
            {
                var c = getCommand(item.ID);
                if (c != null) { commands.Add(c); }
            }
            return commands;
        }

        /// <summary>
        /// Runs every command whose ID matches an autostart entry; each launch has its own try, so
        /// a failing command shows an error dialog and the rest still start.
        /// </summary>
        public void Autostart(string id)
        {
            if (Model.Assignation.ContainsKey(id)) {
                foreach (var assign in Model.Assignation[id].Commands)
                {
                    if (assign.Autostart)
                    {
                        foreach (var command in Model.Collection.Where(item => item.ID == assign.ID))
                        {
                            try
                            {
                                Exec(command);
                            }
                            catch (Exception error)
                            {
                                HelperDialog.ErrorDialog($"Error: {error.Message}", error);
                            }
                        }
                    }
                }
            }
        }
    }
}
