// Stand-in for KSP's ConfigNode (Assembly-CSharp): the game's cfg text format and node API; not the real game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

public class ConfigNode
{
    public class Value
    {
        public string name, value;
        public Value(string name, string value) { this.name = name; this.value = value; }
    }

    public string name;
    public List<Value> values = new List<Value>();
    public List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode() : this("") { }
    public ConfigNode(string name) { this.name = name ?? ""; }

    public bool HasData => values.Count > 0 || nodes.Count > 0;

    public string GetValue(string name) => values.FirstOrDefault(v => v.name == name)?.value;
    public string[] GetValues(string name) => values.Where(v => v.name == name).Select(v => v.value).ToArray();
    public bool HasValue(string name) => values.Any(v => v.name == name);
    public void AddValue(string name, object value) => values.Add(new Value(name, value?.ToString() ?? ""));
    public bool SetValue(string name, string value, bool createIfNotFound = false)
    {
        var v = values.FirstOrDefault(x => x.name == name);
        if (v != null) v.value = value ?? "";
        else if (createIfNotFound) AddValue(name, value);
        return v != null || createIfNotFound;
    }
    public bool SetValue(string name, int value, bool createIfNotFound = false) => SetValue(name, value.ToString(), createIfNotFound);
    public void RemoveValue(string name) { int i = values.FindIndex(v => v.name == name); if (i >= 0) values.RemoveAt(i); }
    public void RemoveValues(string name) => values.RemoveAll(v => v.name == name);

    public ConfigNode GetNode(string name) => nodes.FirstOrDefault(n => n.name == name);
    public ConfigNode[] GetNodes(string name) => nodes.Where(n => n.name == name).ToArray();
    public bool HasNode(string name) => nodes.Any(n => n.name == name);
    public ConfigNode AddNode(string name) => AddNode(new ConfigNode(name));
    public ConfigNode AddNode(ConfigNode node) { nodes.Add(node); return node; }
    public void RemoveNode(ConfigNode node) => nodes.Remove(node);
    public void RemoveNodes(string name) => nodes.RemoveAll(n => n.name == name);

    public void CopyTo(ConfigNode node)
    {
        foreach (var v in values) node.values.Add(new Value(v.name, v.value));
        foreach (var n in nodes) { var c = new ConfigNode(n.name); n.CopyTo(c); node.nodes.Add(c); }
    }

    public override string ToString() { var b = new StringBuilder(); Write(b, ""); return b.ToString(); }
    void Write(StringBuilder b, string indent)
    {
        b.Append(indent).Append(name).Append('\n').Append(indent).Append("{\n");
        foreach (var v in values) b.Append(indent).Append('\t').Append(v.name).Append(" = ").Append(v.value).Append('\n');
        foreach (var n in nodes) n.Write(b, indent + "\t");
        b.Append(indent).Append("}\n");
    }

    public static ConfigNode Load(string fileFullName) => File.Exists(fileFullName) ? Parse(File.ReadAllText(fileFullName)) : null;

    public static ConfigNode Parse(string text)
    {
        var stack = new Stack<ConfigNode>(); stack.Push(new ConfigNode("root"));
        string pending = null;
        foreach (var raw in text.Split('\n'))
        {
            int c = raw.IndexOf("//", StringComparison.Ordinal);
            string line = c < 0 ? raw : raw.Substring(0, c);
            while (true)
            {
                int i = line.IndexOfAny(new[] { '{', '}' });
                string seg = (i < 0 ? line : line.Substring(0, i)).Trim();
                if (seg.Length > 0)
                {
                    int eq = seg.IndexOf('=');
                    if (eq < 0) pending = seg;
                    else { stack.Peek().values.Add(new Value(seg.Substring(0, eq).Trim(), seg.Substring(eq + 1).Trim())); pending = null; }
                }
                if (i < 0) break;
                if (line[i] == '{') stack.Push(stack.Peek().AddNode(pending ?? ""));
                else if (stack.Count > 1) stack.Pop();
                else return null;
                pending = null;
                line = line.Substring(i + 1);
            }
        }
        return stack.Count == 1 ? stack.Pop() : null;
    }
}
