/*
 * Reads one registry value by its full path as text.
 */
using Microsoft.Win32;

namespace WelviFen
{
    /// <summary>
    /// 注册表读取
    /// </summary>
    public static class SIRegEditor
    {
        /// <summary>
        /// 按完整路径（如 HKEY_LOCAL_MACHINE\...）读取注册表值，不存在时返回默认值
        /// </summary>
        public static string GetRegistryKey(string keyPath, string valueName, string defaultValue)
        {
            object value = Registry.GetValue(keyPath, valueName, defaultValue);
            // GetValue returns null rather than the default when the key itself is missing, so
            // this check covers that case too.
            return value == null ? defaultValue : value.ToString();
        }
    }
}
