/*
 * Replaces one privileger's access-list entries of a given type inside a single database
 * transaction. It first deletes the existing rows, either all of them or only those pointing at
 * navigation groups, then inserts one row per requested object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZENSANIA.Services;
using ZENSANIA.Data;
using ZENSANIA.Data.Access;
using ZENSANIA.Data.Linq;
using ZENSANIA.Explorer.Entities;

namespace ZENSANIA.Explorer.BLL
{
    [ServiceBind(typeof(IPermissionService))]
    public class PermissionService : IPermissionService
    {
        public void UpdatePermissions(string privileger, int pType, List<string> objects, bool onlyNavigation)
        {
            // Uppercasing before Distinct folds case variants, so ["ab", "AB"] yields a single
            // "AB" row.
            objects = objects.Select(c => c.ToUpper()).Distinct().ToList();
            using (DbEntities db = new DbEntities())
            using (DbTransaction transaction = db.CreateTransaction())
            {
                if (onlyNavigation)
                {
                    // Rows whose object is not a navigation group ID stay untouched.
                    db.ACLs
                        .Delete(m => m.Privileger == privileger && m.PType == pType && db.NavigateGroups.Select(c => c.ID).Contains(m.PObject))
                        ;
                }
                else
                {
                    db.ACLs
                        .Delete(m => m.Privileger == privileger && m.PType == pType)
                        ;
                }
                foreach (var o in objects)
                {
                    // Every inserted row gets the same fixed value 15.
                    db.ACLs.Insert(new ACL() { Privileger = privileger, PType = pType, PObject = o, PValue = 15 });
                }
                transaction.Commit();
            }
        }
    }
}
