/*
 * Defines the metadata entities: metadata items with a status, version and owning login, their
 * version tags, the spaces that hold them, and enumeration objects with their items. MetaID links
 * Metadata, MetaVersionTag, EnumObject and EnumSubItem, and SpaceID links Metadata to MetaSpace,
 * which has a ParentID of its own. None of these types marks a [Key] property.
 */
using System;
using System.Collections.Generic;
using ZENSANIA.Data.ORM;

namespace ZENSANIA.Explorer.Entities
{
    /// <summary>
    /// 元数据
    /// </summary>
    public class Metadata : DataEntity
    {
        public string MetaID { get; set; }
        public string SpaceID { get; set; }
        public string Name { get; set; }
        public string Caption { get; set; }
        public int Status { get; set; }
        public string LoginID { get; set; }
        /// <summary>
        /// An int that matches MetaVersionTag.Version, so a tag can be paired with a metadata
        /// version through MetaID and Version together.
        /// </summary>
        public int Version { get; set; }
        public DateTime FCTime { get; set; }
        public DateTime LMtime { get; set; }
    }

    /// <summary>
    /// 元数据版本标签
    /// </summary>
    public class MetaVersionTag : DataEntity
    {
        public string ID { get; set; }
        public string MetaID { get; set; }
        public int Version { get; set; }
        public string Tag { get; set; }
        public string LoginID { get; set; }
        public DateTime FCTime { get; set; }
        public DateTime LMtime { get; set; }
    }

    /// <summary>
    /// 元数据空间
    /// </summary>
    public class MetaSpace : DataEntity
    {
        public string SpaceID { get; set; }
        public string ParentID { get; set; }
    }

    /// <summary>
    /// 枚举对象
    /// </summary>
    public class EnumObject : DataEntity
    {
        public string MetaID { get; set; }
        public string Name { get; set; }
        public string Caption { get; set; }

        /// <summary>
        /// 枚举项，不是列
        /// </summary>
        public List<EnumSubItem> Items { get; set; }
    }

    /// <summary>
    /// 枚举项
    /// </summary>
    public class EnumSubItem : DataEntity
    {
        public string ID { get; set; }
        public string MetaID { get; set; }
    }
}
