/*
 * Adds TryGetValue to LitJson's JsonData: the member and true when the key exists, otherwise null
 * and false.
 */
using LitJson;

internal static class JsonExt
{
    public static bool TryGetValue(this JsonData target, string key, out object value)
    {
        if (target.ContainsKey(key))
        {
            value = target[key];
            return true;
        }
        else
        {
            value = null;
            return false;
        }
    }
}
