/*
 * Reads a value from the appSettings section of the application's configuration file; a key that
 * is not there gives null.
 */
using System.Configuration;

namespace Common.SysConfig
{
    public class ConfigHelper
    {
        /// <summary>
        /// 获取appSettings的值
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string GetAppSettings(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }
    }
}
