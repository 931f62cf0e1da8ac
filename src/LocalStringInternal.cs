using System.Collections.Generic;
using UnityEngine;

// The launch window's own strings: each line of the text is a key, then one column a language, tab-separated.
public static class LocalStringInternal
{
    public enum Language
    {
        ENG
    }

    public static Language CurrentLanguage;

    private static Dictionary<string, string> s_Strings = new Dictionary<string, string>();

    public static void Init(TextAsset textAsset)
    {
        s_Strings.Clear();
        foreach (string line in textAsset.text.Split('\n'))
        {
            string[] columns = line.TrimEnd('\r').Split('\t');
            if (columns.Length > 1 + (int)CurrentLanguage)
                s_Strings[columns[0]] = columns[1 + (int)CurrentLanguage];
        }
    }

    public static string GetString(string key)
    {
        string text;
        return s_Strings.TryGetValue(key, out text) ? text : key;
    }
}
