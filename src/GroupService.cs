/*
 * Manages navigation groups and their links to modules, stored as ModuleGroup rows pairing a
 * GroupID with an ObjectID. AddMember and RemoveMember change single links, while UpdateGroup and
 * DeleteGroup run their work inside a delegate passed to DataAccessor.TransactionExecute,
 * receiving the group and module list back through the parameters array. GetSubGroups reads child
 * groups by parent and can filter them by attribute bits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZENSANIA.Services;
using ZENSANIA.Data;
using ZENSANIA.Data.Access;
using ZENSANIA.Data.ORM;
using ZENSANIA.Explorer.Entities;
using ZENSANIA.Data.Linq;

namespace ZENSANIA.Explorer.BLL
{
    [ServiceBind(typeof(IGroupService))]
    [ServiceObject("分组服务")]
    public class GroupService : DataService, IGroupService
    {
        /// <summary>
        /// Inserts one ModuleGroup row per module id; a repeated id gets its own Insert call.
        /// </summary>
        public void AddMember(NavigateGroup dataEntity, List<string> modules)
        {
            foreach (string moduleID in modules)
            {
                ModuleGroup module = new ModuleGroup();
                module.GroupID = dataEntity.ID;
                module.ObjectID = moduleID;
                module.Insert();
            }
        }

        /// <summary>
        /// Deletes only rows of this group whose ObjectID is in the list.
        /// </summary>
        public void RemoveMember(NavigateGroup dataEntity, List<string> modules)
        {
            DataEntityQuery<ModuleGroup> q = new DataEntityQuery<ModuleGroup>();
            q.Delete(m => m.GroupID == dataEntity.ID && modules.Contains(m.ObjectID));
        }

        /// <summary>
        /// Replaces the group's whole link set: all existing rows for the group are deleted, then
        /// one row per listed id is inserted. The same group object is returned.
        /// </summary>
        public NavigateGroup UpdateGroup(NavigateGroup group, List<string> modules)
        {
            DataAccessor.TransactionExecute(delegate(IDataAccessor c, object[] parameters)
            {
                NavigateGroup dataEntity = (NavigateGroup)parameters[0];
                List<string> mdls = (List<string>)parameters[1];
                // Binds the entities to the accessor c handed to the delegate.
                dataEntity.DataAccessor = c;
                dataEntity.Save();
                //对关联关系进行更新
                DataEntityQuery<ModuleGroup> q = new DataEntityQuery<ModuleGroup>();
                q.Delete(g => g.GroupID == dataEntity.ID);
                foreach (string moduleID in mdls)
                {
                    ModuleGroup module = new ModuleGroup();
                    module.GroupID = dataEntity.ID;
                    module.ObjectID = moduleID;
                    module.DataAccessor = c;
                    module.Insert();
                }
            }, group, modules);
            return group;
        }

        /// <summary>
        /// Removes the group first, then every ModuleGroup row referring to its ID.
        /// </summary>
        public void DeleteGroup(NavigateGroup group)
        {
            DataAccessor.TransactionExecute(delegate(IDataAccessor c, object[] parameters)
            {
                NavigateGroup dataEntity = (NavigateGroup)parameters[0];
                dataEntity.DataAccessor = c;
                dataEntity.Delete();
                DataEntityQuery<ModuleGroup> q = new DataEntityQuery<ModuleGroup>();
                q.Delete(m => m.GroupID == dataEntity.ID);
            }, group);
        }

        public List<NavigateGroup> GetSubGroups(Guid ID)
        {
            return GetSubGroups(ID, 0);    
        }

        public List<NavigateGroup> GetSubGroups(Guid ID, int attributes)
        {
            List<NavigateGroup> groups = null;
            DataEntityQuery<NavigateGroup> q = new DataEntityQuery<NavigateGroup>();
            // ParentID is matched against the upper-case string form of the Guid.
            groups = (from g in q
                        where g.ParentID == ID.ToString().ToUpper()
                        select g).ToList<NavigateGroup>();
            // A group stays only if it has every requested bit: with attributes 3, Attributes 7
            // stays (7 & 3 = 3) and 1 is removed (1 & 3 = 1). Zero or less skips filtering.
            if (attributes > 0)
            {
                int i = 0;
                int c = groups.Count;
                // Walking backwards keeps RemoveAt from shifting entries not yet checked.
                for (i = c - 1; i >= 0; i--)
                {
                    NavigateGroup g = groups[i];
                    if ((g.Attributes & attributes) != attributes)
                    {
                        groups.RemoveAt(i);
                    }
                }
            }
            return groups;
        }
    }
}
