/*
 * Keeps a string-keyed dictionary of values and persists it as AES-encrypted JSON at the local
 * cache path. The constructor loads the file once, each typed getter reads the in-memory copy, and
 * each setter stores its value as a string and rewrites the whole file at once. Objects are stored
 * as nested JSON strings and primitives through ToString.
 */
using System.IO;
using Zalrorix.Launcher.Utilities;
using Newtonsoft.Json;

namespace Zalrorix.Launcher.Components;

public class LocalCache
{
    private Dictionary<string, string> cache;

    public LocalCache()
    {
        // Any failure here (missing file, failed decryption or malformed JSON) falls through to an
        // empty cache that is written straight back, replacing the unreadable file.
        try
        {
            var data = AesEncryption.Decrypt(File.ReadAllBytes(PathUtilities.LocalCachePath));
            cache = JsonConvert.DeserializeObject<Dictionary<string, string>>(data);
        }
        catch
        {
            cache = new Dictionary<string, string>();
            Save();
        }
    }

    public T GetObject<T>(string key, T defaultValue = default) where T : new()
    {
        // A stored value that no longer deserializes as T yields defaultValue instead of throwing.
        try
        {
            if (cache.TryGetValue(key, out var value))
            {
                return JsonConvert.DeserializeObject<T>(value);
            }
        }
        catch (Exception)
        {
        }

        return defaultValue;
    }
    
    public string GetString(string key, string defaultValue = null)
    {
        if (cache.TryGetValue(key, out var value))
        {
            return value;
        }
        return defaultValue;
    }
    
    public float GetFloat(string key, float defaultValue = 0f)
    {
        if (cache.TryGetValue(key, out var value))
        {
            // Unlike GetObject, a malformed stored value throws here; ToString in SetFloat and
            // this Parse both use the current culture, so values round-trip only while that
            // culture is unchanged.
            return float.Parse(value);
        }
        return defaultValue;
    }
    
    public int GetInt(string key, int defaultValue = 0)
    {
        if (cache.TryGetValue(key, out var value))
        {
            return int.Parse(value);
        }
        return defaultValue;
    }
    
    public long GetLong(string key, long defaultValue = 0)
    {
        if (cache.TryGetValue(key, out var value))
        {
            return long.Parse(value);
        }
        return defaultValue;
    }
    
    public bool GetBool(string key, bool defaultValue = false)
    {
        if (cache.TryGetValue(key, out var value))
        {
            return bool.Parse(value);
        }
        return defaultValue;
    }
    
    public void SetString(string key, string value)
    {
        cache[key] = value;
        Save();
    }
    
    public void SetObject<T>(string key,T value) where T : new()
    {
        cache[key] = JsonConvert.SerializeObject(value);
        Save();
    }
    
    public void SetFloat(string key, float value)
    {
        cache[key] = value.ToString();
        Save();
    }
    
    public void SetInt(string key, int value)
    {
        cache[key] = value.ToString();
        Save();
    }
    
    public void SetLong(string key, long value)
    {
        cache[key] = value.ToString();
        Save();
    }
    
    public void SetBool(string key, bool value)
    {
        cache[key] = value.ToString();
        Save();
    }
    
    /// <summary>
    /// Serializes the full dictionary on every call, so each setter costs one complete file write.
    /// </summary>
    public void Save()
    {
        File.WriteAllBytes(PathUtilities.LocalCachePath, AesEncryption.Encrypt(JsonConvert.SerializeObject(cache)));
    }
}
