/*
 * Holds a serializable command catalogue: a list of commands, a map from string keys to assignment
 * groups that reference commands by ID, and a menu list of id, name, visibility and order entries.
 * Menu entries are created on first use, kept unique by id, and sorted by their order value on
 * request.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace vpn_center_api.commands
{
    public class Commands
    {
        public BindingList<Command> Collection { get; set; }
        public Dictionary<string, Assignation> Assignation { get; set; }
        public List<MenuData> Menu { get; set; }
        public string MapTemplate { get; set; }

        /// <summary>
        /// Creates the menu list on first use and adds an entry only when no entry has the same id,
        /// so a repeated id keeps its first name, visibility and order.
        /// </summary>
        public void addMenu(string id, string name, bool visible, int ord)
        {
            if(Menu == null) { Menu = new List<MenuData>();  }
            if(getMenu(id) == null) { Menu.Add(new MenuData() { Id = id, Name = name, Visible = visible, Order = ord }); }
        }

        public void Sort()
        {
            if(Menu == null) { return; }
            Menu.Sort((x, y) => x.Order.CompareTo(y.Order));
        }

        /// <summary>
        /// Linear search on an exact, case-sensitive id match; returns null when the list is absent
        /// or holds no match.
        /// </summary>
        public MenuData getMenu(string id, string name = null)
        {
            if(Menu == null) { return null; }
            foreach(var menu in Menu)
            {
                if (menu.Id == id) { return menu; }
            }
            return null;
        }

        /// <summary>
        /// Wraps the uppercased id in brackets and checks it as a substring of the fixed list, so
        /// "di1" gives true while "DI" gives false because "[DI]" never occurs; a null id throws.
        /// </summary>
        public bool defaultHidden(string id)
        {
            return "[DESCRIPTION],[DI1],[DI2],[DO1],[DO2],[DIDO1],[DIDO2]".Contains($"[{id.ToUpper()}]");
        }

        /// <summary>
        /// Falls back to def when no entry with that id exists.
        /// </summary>
        public bool getMenuVisible(string id, bool def = true)
        {
            MenuData menu = getMenu(id);
            if (menu != null) { return menu.Visible; }
            else { return def; }
        }
    }

    public class Command
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string Exec { get; set; }
        public string Args { get; set; }
        public string Path { get; set; }
    }

    public class Assignation
    {
        public string Name { get; set; }
        public BindingList<AssignationData> Commands { get; set; }
    }

    public class AssignationData
    {
        public string Name { get; set; }
        public string ID { get; set; }
        public bool Autostart { get; set; }
    }

    public class MenuData
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool Visible { get; set; }
        public int Order { get; set; }
    }
}
