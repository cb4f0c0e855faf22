/*
 * Holds UI translations in one key-to-text dictionary. The dictionary is filled either from
 * StreamingAssets/language/<name>.txt files in key=value form or from a JSON array of key/value
 * pairs. GetString loads the default language lazily the first time it finds the dictionary empty,
 * and it returns the key itself when no translation exists. Language display names come from a
 * bracketed first line in each file, and GetLanguageNamePairs collects these for every .txt file
 * present.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.IO;

public class LocalizationManager : RoboSim.SingletonObject<LocalizationManager>
{
    /// <summary>
    /// Both loaders clear and refill this same instance, and Dict exposes it directly rather than
    /// as a copy.
    /// </summary>
    private Dictionary<string, string> dict = new Dictionary<string, string>();
    public Dictionary<string, string> Dict
    {
        get
        {
            return dict;
        }
    }
    /// <summary>
    /// This is set by a successful LoadLocalesFile, or on first use by GetDefaultLanguage from the
    /// system language.
    /// </summary>
    private string defaultLanguage;
    
    [Serializable]
    private class LanguageJsonData {
        [Serializable]
        public class KeyValue {
            public string key;
            public string value;
        }
        
        public KeyValue[] data;
    }
    
    public void SetLanguageData(string json)
    {
        LanguageJsonData languageJsonData = JsonUtility.FromJson<LanguageJsonData>(json);
        dict.Clear();
        // The dictionary is cleared first, and when a key repeats, the first value in the array
        // wins.
        foreach (var keyValue in languageJsonData.data)
        {
            if (!dict.ContainsKey(keyValue.key))
            {
                dict[keyValue.key] = keyValue.value;
            }
        }
    }
    
    public class LocalizationManagerException : Exception
    {
        public LocalizationManagerException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// 加载本地语言文件
    /// </summary>
    public void LoadLocalesFile(string language)
    {
        var lines = GetLocalesFileLines(language); //其中language就是指文件名，比如language是"chinese"，那么文件名就是"chinese.txt"
        // A missing file changes nothing, so the current dictionary and defaultLanguage stay as
        // they were.
        if (lines != null)
        {
            defaultLanguage = language;
            dict.Clear();
            foreach (var line in lines)
            {
                if (line.StartsWith("//"))
                {
                    continue;
                }

                if (line.Contains("="))
                {
                    // The line is split at the first '=', so "a=b=c" gives key "a" and value
                    // "b=c". Keys are not trimmed, so "Retry = x" stores the key "Retry ".
                    var index = line.IndexOf("=");
                    string key = line.Substring(0, index);
                    string value = line.Substring(index + 1, line.Length - index - 1);
                    if (!dict.ContainsKey(key))
                    {
                        dict[key] = value;
                    }
                }
            }
        }
    }
    
    //获取本地字段
    public string GetString(string key)
    {
        if (dict.Count == 0) //如果没有加载语言文件，那么就读取默认的系统语言文件
        {
            // If this file is also missing, the dictionary stays empty and every later call tries
            // the load again.
            LoadLocalesFile(GetDefaultLanguage());
        }

        if (dict.Count > 0 && dict.ContainsKey(key))
        {
            // A literal backslash-n written in the file becomes a real line break.
            return dict[key].Replace("\\n", "\n");
        }
        else
        {
            // An untranslated key is shown as is, so keys double as fallback text.
            return key;
        }
    }

    /// <summary>
    /// 获取所有语言名
    /// </summary>
    /// <returns></returns>
    public Dictionary<string, string> GetLanguageNamePairs()
    {
        Dictionary<string, string> localNamePairs = new Dictionary<string, string>();
        // Each .txt file is read in full only to get its first line; files without a bracketed
        // header are left out of the result.
        string localesPath = Application.streamingAssetsPath + "/language";
        if (Directory.Exists(localesPath))
        {
            string[] files = Directory.GetFiles(localesPath);
            foreach (var file in files)
            {
                if (File.Exists(file) && Path.GetExtension(file).ToLower() == ".txt")
                {
                    string localKey = Path.GetFileNameWithoutExtension(file);
                    string localeName = GetLanguageName(localKey);
                    if (localeName != null)
                    {
                        localNamePairs[localKey] = localeName;
                    }
                }
            }
        }

        return localNamePairs;
    }
    //获取语言全称
    public string GetLanguageName(string language)
    {
        string[] lines = GetLocalesFileLines(language);//指文件名，比如language是"chinese"，那么文件名就是"chinese.txt"
        if (lines != null && lines.Length > 0)
        {
            string languageName = lines[0].Trim();
            if (languageName.StartsWith("[") && languageName.EndsWith("]"))
            {
                // For example, "[English]" becomes "English"; every bracket is removed, not only
                // the outer pair.
                return languageName.Replace("[", "").Replace("]", "");
            }
        }

        return null;
    }

    //获取文件
    private string[] GetLocalesFileLines(string language)
    {
        string systemLanguageFile = Application.streamingAssetsPath + "/language" + "/" + language + ".txt"; 
        if (File.Exists(systemLanguageFile))
        {
            return File.ReadAllLines(systemLanguageFile);
        }

        return null;
    }

    //获取默认语言
    public string GetDefaultLanguage()
    {
        if (string.IsNullOrEmpty(defaultLanguage))
        {
            // The simplified, traditional and generic Chinese settings all map to zh-CN, and
            // everything else maps to en-US. The result is cached in defaultLanguage.
            if (Application.systemLanguage == SystemLanguage.ChineseSimplified || Application.systemLanguage == SystemLanguage.ChineseTraditional || Application.systemLanguage == SystemLanguage.Chinese)
            {
                defaultLanguage = "zh-CN";
            }
            else
            {
                defaultLanguage = "en-US";
            }
        }

        return defaultLanguage;
    }
}
