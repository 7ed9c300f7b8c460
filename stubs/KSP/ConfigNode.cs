// Stand-in for KSP's API: ConfigNode reads KSP's cfg text: `key = value` lines, `NAME { ... }`
// nodes (the brace on the name's line or the next one) and `//` comments.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

public class ConfigNode
{
    public string name;

    private readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    private readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode(string name = "") { this.name = name; }

    // The file's values and nodes sit at the top level of the node returned; null when the file
    // is missing or its text cannot be parsed.
    public static ConfigNode Load(string fileFullName)
    {
        if (!File.Exists(fileFullName)) return null;
        var stack = new Stack<ConfigNode>();
        stack.Push(new ConfigNode("root"));
        string pendingName = null;
        foreach (string raw in File.ReadAllLines(fileFullName))
        {
            int comment = raw.IndexOf("//");
            string line = (comment >= 0 ? raw.Substring(0, comment) : raw).Trim();
            if (line.Length == 0) continue;
            if (pendingName != null && line != "{") return null;
            int eq = line.IndexOf('=');
            if (line == "}")
            {
                if (stack.Count == 1) return null;
                stack.Pop();
            }
            else if (line.EndsWith("{"))
            {
                string nodeName = line == "{" ? pendingName : line.Substring(0, line.Length - 1).Trim();
                if (string.IsNullOrEmpty(nodeName) || nodeName.Contains("=")) return null;
                var node = new ConfigNode(nodeName);
                stack.Peek().nodes.Add(node);
                stack.Push(node);
                pendingName = null;
            }
            else if (eq > 0)
            {
                stack.Peek().values.Add(new KeyValuePair<string, string>(
                    line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim()));
            }
            else if (eq < 0 && !line.Contains(" ") && !line.Contains("}"))
            {
                pendingName = line;
            }
            else
            {
                return null;
            }
        }
        return stack.Count == 1 && pendingName == null ? stack.Peek() : null;
    }

    public string GetValue(string name) =>
        values.Where(v => v.Key == name).Select(v => v.Value).FirstOrDefault();

    public ConfigNode[] GetNodes(string name) => nodes.Where(n => n.name == name).ToArray();

    public bool TryGetValue(string name, ref bool value)
    {
        bool parsed;
        if (!bool.TryParse(GetValue(name), out parsed)) return false;
        value = parsed;
        return true;
    }

    public bool TryGetValue(string name, ref int value)
    {
        int parsed;
        if (!int.TryParse(GetValue(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)) return false;
        value = parsed;
        return true;
    }

    public bool TryGetValue(string name, ref float value)
    {
        float parsed;
        if (!float.TryParse(GetValue(name), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)) return false;
        value = parsed;
        return true;
    }
}
