// Stand-in for the game's ConfigNode and GameDatabase: the config text format
// (Name { key = value }, nested nodes, // comments) and the definitions under GameData.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

public class ConfigNode
{
    readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    readonly List<ConfigNode> nodes = new List<ConfigNode>();
    public string name;

    public ConfigNode(string name) { this.name = name; }

    public void AddValue(string key, string value) { values.Add(new KeyValuePair<string, string>(key, value)); }
    public void AddNode(ConfigNode node) { nodes.Add(node); }
    public bool HasValue(string key) { return GetValue(key) != null; }
    /// <summary>The first value under key, or null.</summary>
    public string GetValue(string key)
    {
        foreach (var pair in values) if (pair.Key == key) return pair.Value;
        return null;
    }
    public ConfigNode[] GetNodes(string nodeName)
    {
        var found = new List<ConfigNode>();
        foreach (ConfigNode node in nodes) if (node.name == nodeName) found.Add(node);
        return found.ToArray();
    }
    public ConfigNode[] GetNodes() { return nodes.ToArray(); }

    /// <summary>Parses config text into an unnamed root holding its top-level nodes and values.</summary>
    public static ConfigNode Parse(string text)
    {
        var root = new ConfigNode("root");
        var stack = new Stack<ConfigNode>();
        stack.Push(root);
        string pendingName = null;
        foreach (string rawLine in text.Replace("\r", "").Split('\n'))
        {
            string line = rawLine;
            int comment = line.IndexOf("//", StringComparison.Ordinal);
            if (comment >= 0) line = line.Substring(0, comment);
            var word = new StringBuilder();
            foreach (char c in line + "\n")
            {
                if (c == '{' || c == '}' || c == '\n')
                {
                    string token = word.ToString().Trim();
                    word.Length = 0;
                    int equals = token.IndexOf('=');
                    if (equals > 0) { stack.Peek().AddValue(token.Substring(0, equals).Trim(), token.Substring(equals + 1).Trim()); pendingName = null; }
                    else if (token.Length > 0) pendingName = token;
                    if (c == '{')
                    {
                        var node = new ConfigNode(pendingName ?? "");
                        stack.Peek().AddNode(node);
                        stack.Push(node);
                        pendingName = null;
                    }
                    else if (c == '}' && stack.Count > 1) stack.Pop();
                }
                else word.Append(c);
            }
        }
        return root;
    }

    public static ConfigNode Load(string path) { return Parse(File.ReadAllText(path)); }
}

public class GameDatabase
{
    static readonly GameDatabase instance = new GameDatabase();
    public static GameDatabase Instance { get { return instance; } }

    /// <summary>Every top-level node of that name in the .cfg files under GameData, read as they are now.</summary>
    public ConfigNode[] GetConfigNodes(string typeName)
    {
        var found = new List<ConfigNode>();
        string gameData = Path.Combine(KSPUtil.ApplicationRootPath ?? "", "GameData");
        if (!Directory.Exists(gameData)) return found.ToArray();
        // These files are scanned and parsed again on every call, unlike the game, whose
        // GameDatabase serves the configs it loaded once at start-up.
        var files = Directory.GetFiles(gameData, "*.cfg", SearchOption.AllDirectories);
        Array.Sort(files, StringComparer.Ordinal);
        foreach (string file in files) found.AddRange(ConfigNode.Load(file).GetNodes(typeName));
        return found.ToArray();
    }
}

public static class KSPUtil
{
    /// <summary>The game's root folder; set by the host.</summary>
    public static string ApplicationRootPath { get; set; } = "";
}
