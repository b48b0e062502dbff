/*
 * Looks up an input dictionary record by its ID and returns its stored definition text, optionally
 * only when the record changed after a given time. Each call opens and disposes its own DbEntities
 * context, and an empty string means no match.
 */
using System;
using System.Linq;
using ZENSANIA.Services;
using ZENSANIA.Data;
using ZENSANIA.Data.Access;
using ZENSANIA.Data.Linq;
using ZENSANIA.Data.ORM;
using ZENSANIA.Explorer.BLL.Contracts.Services;
using ZENSANIA.Explorer.Entities;

namespace ZENSANIA.Explorer.BLL
{
    /// <summary>
    /// 输入服务
    /// </summary>
    [ServiceObject("输入字典服务")]
    [ServiceBind(typeof(IInputDictService))]
    public class InputDictService : IInputDictService
    {
        public string GetInputMetadata(Guid inputID)
        {
            using (DbEntities db = new DbEntities())
            {
                // The Guid is compared as uppercase hyphenated text, so a match needs InputID
                // stored in that exact form.
                InputDict input = db.InputDicts.FirstOrDefault(s => s.InputID == inputID.ToString().ToUpper());
                if (input != null)
                {
                    return input.Define;
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        public string GetInputMetadata(Guid inputID, DateTime updateTime)
        {
            using (DbEntities db = new DbEntities())
            {
                // LMTime must be strictly later than updateTime, so a record changed exactly at
                // that moment yields empty, just like a missing one.
                InputDict input = db.InputDicts.FirstOrDefault(s => s.InputID == inputID.ToString().ToUpper() && s.LMTime > updateTime);
                if (input != null)
                {
                    return input.Define;
                }
                else
                {
                    return string.Empty;
                }
            }
        }
    }
}
