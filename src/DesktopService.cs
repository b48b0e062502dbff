/*
 * Keeps per-login desktop entries in the DbEntities store. GetDesktopItems returns a login's
 * stored items, seeding them once from the module table when none exist, and
 * UpdateDesktopItemCounter raises one item's Counter, which changes the order of later reads. Each
 * method opens and disposes its own context, so calls share no state.
 */
namespace ZENSANIA.Explorer.BLL
{
    using ZENSANIA.Data;
    using ZENSANIA.Data.Access;
    using ZENSANIA.Data.Linq;
    using ZENSANIA.Explorer.BLL.Contracts;
    using ZENSANIA.Explorer.Entities;
    using ZENSANIA.Services;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    [ServiceObject("桌面服务", ""), ServiceBind(typeof(IDesktopService))]
    public class DesktopService : IDesktopService
    {
        public List<DesktopItem> GetDesktopItems(string loginID)
        {
            List<DesktopItem> items;
            DbEntities entities = new DbEntities();
            try
            {
                List<Module> modules;
                // Sorted ascending by Counter, so counters 5, 0, 2 come back as 0, 2, 5; this list
                // is also the result when seeding below.
                items = Enumerable.ToList<DesktopItem>(Queryable.OrderBy<DesktopItem, int>(Queryable.Where<DesktopItem>(entities.DesktopItems, value => value.LoginID == loginID), value => value.Counter));
                // Seeding runs only when the login has no rows; if there are no modules or none is
                // Used, the empty list is returned and nothing is written.
                if (items.Count == 0)
                {
                    modules = Enumerable.ToList<Module>(Queryable.Select<Module, Module>(entities.Modules, value => new Module { Guid = value.Guid, Name = value.Name, Attributes = value.Attributes, SortCode = value.SortCode }));
                    if (modules.Count > 0)
                    {
                        // Sorting happens in memory after the projection, so seeded items are
                        // inserted and returned in SortCode order, all with Counter 0.
                        modules = Enumerable.ToList<Module>(Enumerable.OrderBy<Module, int>(modules, value => value.SortCode));
                        DbTransaction transaction = entities.CreateTransaction();
                        try
                        {
                            foreach (Module module in modules)
                            {
                                if (module.Used)
                                {
                                    // PObject holds the module Guid upper-cased, and
                                    // UpdateDesktopItemCounter matches it by equality.
                                    DesktopItem item = new DesktopItem {
                                        PObject = module.Guid.ToUpper(),
                                        LoginID = loginID,
                                        Counter = 0
                                    };
                                    items.Add(item);
                                    LinqExtensions.Insert<DesktopItem>(entities.DesktopItems, item);
                                }
                            }
                            // Commit comes after all inserts; if one throws, the transaction is
                            // disposed without Commit.
                            transaction.Commit();
                        }
                        finally
                        {
                            if (transaction != null)
                            {
                                transaction.Dispose();
                            }
                        }
                    }
                }
            }
            finally
            {
                if (entities != null)
                {
                    entities.Dispose();
                }
            }
            return items;
        }

        public void UpdateDesktopItemCounter(string loginID, string module)
        {
            DbEntities entities = new DbEntities();
            try
            {
                DesktopItem item = Queryable.FirstOrDefault<DesktopItem>(Queryable.Where<DesktopItem>(entities.DesktopItems, value => (value.LoginID == loginID) && (value.PObject == module)));
                // The new value comes from the counter read above, so 3 becomes 4, and it is
                // written to every row with the same login and module.
                LinqExtensions.Update<DesktopItem>(entities.DesktopItems, value => (value.LoginID == loginID) && (value.PObject == module), value => new DesktopItem { Counter = item.Counter + 1 });
            }
            finally
            {
                if (entities != null)
                {
                    entities.Dispose();
                }
            }
        }
    }
}
