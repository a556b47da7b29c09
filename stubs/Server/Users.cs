// Stand-in of the biofeedback server (the host program the client connects to), not the real one.
// Keeps users in the data folder: <data>/users/<name>/user.xml (the attributes the client reads
// from the user data packet P, its properties, flags, psych tests and GoNogo results) and
// <data>/users/<name>/sessions/ (the recordings).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace BiofeedbackServerStandIn
{
    public sealed class UserStore
    {
        readonly string root;
        readonly Dictionary<string, XElement> users = new Dictionary<string, XElement>();

        public UserStore(string dataFolder)
        {
            root = Path.Combine(dataFolder, "users");
            Directory.CreateDirectory(root);
            foreach (string dir in Directory.GetDirectories(root))
            {
                string file = Path.Combine(dir, "user.xml");
                if (File.Exists(file))
                {
                    var u = XElement.Load(file);
                    users[u.A("UserName") ?? Path.GetFileName(dir)] = u;
                }
            }
        }

        public IEnumerable<string> Names { get { return users.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase); } }

        public bool IsEmpty { get { return users.Count == 0; } }

        public XElement Find(string name)
        {
            return name != null && users.TryGetValue(name, out var u) ? u : null;
        }

        public XElement Add(string name, XElement template = null)
        {
            var u = template != null ? new XElement(template) : new XElement("User");
            u.Name = "User";
            u.SetAttributeValue("UserName", name);
            users[name] = u;
            Save(u);
            return u;
        }

        public void Remove(string name)
        {
            if (users.Remove(name))
            {
                string dir = Folder(name);
                if (Directory.Exists(dir))
                    Directory.Delete(dir, true);
            }
        }

        public bool Rename(string name, string newName)
        {
            var u = Find(name);
            if (u == null || string.IsNullOrEmpty(newName) || users.ContainsKey(newName))
                return false;
            string from = Folder(name);
            users.Remove(name);
            u.SetAttributeValue("UserName", newName);
            users[newName] = u;
            if (Directory.Exists(from))
                Directory.Move(from, Folder(newName));
            Save(u);
            return true;
        }

        public void Save(XElement u)
        {
            string dir = Folder(u.A("UserName"));
            Directory.CreateDirectory(dir);
            u.Save(Path.Combine(dir, "user.xml"));
        }

        public string Folder(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return Path.Combine(root, name);
        }

        public string SessionsFolder(string name)
        {
            return Path.Combine(Folder(name), "sessions");
        }

        /// <summary>Flags are kept as the client packs them: "name=value|name=value".</summary>
        public static void SetFlag(XElement u, string flag, string value)
        {
            var flags = (u.A("UserFlags") ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(f => f.Split('=')).Where(p => p.Length == 2 && p[0] != flag).Select(p => p[0] + "=" + p[1]).ToList();
            flags.Add(flag + "=" + value);
            u.SetAttributeValue("UserFlags", string.Join("|", flags));
        }

        public static void SetProperty(XElement u, string name, string value)
        {
            var props = u.Element("Properties");
            if (props == null)
                u.Add(props = new XElement("Properties"));
            var x = props.Elements("x").FirstOrDefault(p => p.A("E") == name);
            if (x == null)
                props.Add(x = new XElement("x", new XAttribute("E", name)));
            x.SetAttributeValue("L", value);
        }

        public static XElement Child(XElement u, string name)
        {
            var e = u.Element(name);
            if (e == null)
                u.Add(e = new XElement(name));
            return e;
        }
    }
}
