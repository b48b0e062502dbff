/*
 * Reads application settings by category and key, from either a new database context or a cached
 * AppSetting collection, and passes every value through one merge step before returning it. Get
 * simply delegates to GetAppSetting, and GetAppSettingList rewrites each loaded entity's Value in
 * place. The merge returns values unchanged except for the StatisticsUrl/StatisticsBaseUrl pair,
 * which is replaced by the loaded license's registration name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ZENSANIA.Data;
using ZENSANIA.Services;
using ZENSANIA.Explorer.Entities;
using ZENSANIA.Explorer.BLL.Contracts;
using ZENSANIA.Security;

namespace ZENSANIA.Explorer.BLL
{
    /// <summary>
    /// 配置服务
    /// </summary>
    [ZENSANIA.Services.ServiceObject("系统配置服务", "")]
    [ZENSANIA.Services.ServiceBind(typeof(IAppSettingService))]
    public class AppSettingService : DataService, IAppSettingService
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityMethod]
        public string Get(string category, string itemKey)
        {
            return this.GetAppSetting(category, itemKey);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityMethod]
        public string GetAppSetting(string category, string itemKey)
        {
            {
                using (var context = new DbEntities())
                {
                    // When no row matches, an empty string is passed to the merge, so callers get
                    // an empty string rather than null unless the merge substitutes a value.
                    var itemValue = (from c in context.AppSettings where c.Category == category && c.Key == itemKey select c).FirstOrDefault();
                    string oldValue;
                    if (itemValue != null)
                        oldValue = itemValue.Value;
                    else
                        oldValue = string.Empty;
                    return MergeAppSetting(category, itemKey, oldValue);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<AppSetting> GetAppSettingList(string category)
        {
            using (var context = new DbEntities())
            {
                var itemValues = (from c in context.AppSettings where c.Category == category select c).ToList();
                foreach (AppSetting appSetting in itemValues)
                {
                    // The merged value is written back into the entity itself, so the returned
                    // list carries any substituted values.
                    this.MergeAppSetting(appSetting);
                }
                return itemValues;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityMethod]
        public string CacheGet(string category, string itemKey)
        {
            // Queries the cached AppSetting collection instead of opening a database context; a
            // missing entry likewise becomes an empty string.
            var itemValue = (from c in ZENSANIA.Data.Caching.Cache.Get<AppSetting>() where c.Category == category && c.Key == itemKey select c).FirstOrDefault();
            string oldValue;
            if (itemValue != null)
                oldValue = itemValue.Value;
            else
                oldValue = string.Empty;
            return MergeAppSetting(category, itemKey, oldValue);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void MergeAppSetting(AppSetting appSetting)
        {
            appSetting.Value = this.MergeAppSetting(appSetting.Category, appSetting.Key, appSetting.Value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string MergeAppSetting(string category, string itemKey, string value)
        {
            // Both category and key must match exactly under ordinal string equality; any other
            // pair returns the stored value as is.
            if (category == "StatisticsUrl" && itemKey == "StatisticsBaseUrl")
            {
                // The stored value is ignored for this pair; the result comes from the license
                // loaded on every call.
                Licensing.LicenseValidator licenseValidator = Licensing.LicenseValidator.LicenseStore.Load();
                return licenseValidator.RegistrationName;
            }

            return value;
        }
    }
}
