/*
 * Maps content type strings to category names for a station. Each category carries a name and a
 * list of type strings, and lookups return the first category with a matching type, falling back
 * to a default name. IsValid checks the whole tree from the top: the default name, then each
 * category, then each type string. Each class also defines value equality, and each level's Equals
 * calls == on the level below it. The result is an order-insensitive comparison that
 * ServerConfigManager uses when it compares whole station configs.
 */
namespace SolbeVex.MediaProxy.Config.Provisioning
{
    using System;
    using System.CodeDom.Compiler;
    using System.Xml.Serialization;

    [Serializable()]
    public class AndoXmlCategorizerConfig
    {
        private bool isValid;

        /// <summary>
        /// Both defaults are set here, so a config with no Category elements and no
        /// defaultCategoryName attribute is still valid and maps every type to "unknown".
        /// </summary>
        public AndoXmlCategorizerConfig()
        {
            this.Categories = new CategoryConfigCollection();
            DefaultCategoryName = "unknown";
        }

        [XmlAttribute("defaultCategoryName")]
        public string DefaultCategoryName { get; set; }

        [XmlElement("Category")]
        public CategoryConfigCollection Categories { get; set; }

        /// <summary>
        /// Categories is dereferenced here, so this getter throws if it was set to null after
        /// construction.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return !string.IsNullOrEmpty(this.DefaultCategoryName) && this.Categories.IsValid;
            }
        }

        /// <summary>
        /// Categories are scanned in list order and each type inside a category in order, so the
        /// first hit wins. Matching ignores case under the current culture: with a category "music"
        /// holding "Song", the type "SONG" returns "music". When nothing matches, including when
        /// Categories is empty, the default name comes back.
        /// </summary>
        public string GetNameByType(string type)
        {
            foreach (CategoryConfig category in this.Categories)
            {
                foreach (string categoryType in category.CategoryType)
                {
                    if (string.Equals(categoryType, type, StringComparison.CurrentCultureIgnoreCase))
                    {
                        return category.Name;
                    }
                }
            }

            return this.DefaultCategoryName;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            var rhs = obj as AndoXmlCategorizerConfig;

            if (rhs == null)
            {
                return false;
            }

            // Categories is compared with the collection's == operator, which runs
            // CategoryConfigCollection.Equals and does not compare references.
            return this.DefaultCategoryName == rhs.DefaultCategoryName &&
                this.Categories == rhs.Categories;
        }

        public static bool operator ==(AndoXmlCategorizerConfig x, AndoXmlCategorizerConfig y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }
            if (((object)x == null) || ((object)y == null))
            {
                return false;
            }

            return x.Equals(y);
        }

        public static bool operator !=(AndoXmlCategorizerConfig x, AndoXmlCategorizerConfig y)
        {
            return !(x == y);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    [Serializable()]
    public class CategoryConfig
    {
        public CategoryConfig()
        {
            this.CategoryType = new CategoryTypeConfigCollection();
        }

        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlElement("Type")]
        public CategoryTypeConfigCollection CategoryType { get; set; }

        /// <summary>
        /// A category needs a non-empty name and a non-null type list whose entries are all
        /// non-empty. An empty type list passes, but that category then never matches in
        /// GetNameByType.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return !string.IsNullOrEmpty(this.Name) && this.CategoryType.IsValid;
            }
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            var rhs = obj as CategoryConfig;

            if (rhs == null)
            {
                return false;
            }

            // CategoryType is compared with ==, which runs CategoryTypeConfigCollection.Equals and
            // compares the strings case-sensitively. GetNameByType, by contrast, ignores case.
            return this.Name == rhs.Name &&
                this.CategoryType == rhs.CategoryType;
        }

        public static bool operator ==(CategoryConfig x, CategoryConfig y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }
            if (((object)x == null) || ((object)y == null))
            {
                return false;
            }

            return x.Equals(y);
        }

        public static bool operator !=(CategoryConfig x, CategoryConfig y)
        {
            return !(x == y);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    /// <summary>
    /// A typed wrapper over CollectionBase whose items are CategoryConfig. The XmlSerializer fills
    /// it from repeated Category elements through Add.
    /// </summary>
    public class CategoryConfigCollection : System.Collections.CollectionBase
    {
        public CategoryConfig this[int index]
        {
            get
            {
                // The cast throws InvalidCastException if some other object type was placed in the
                // underlying list.
                return ((CategoryConfig)(this.List[index]));
            }
            set
            {
                this.List[index] = value;
            }
        }

        /// <summary>
        /// This is true for an empty collection. It is false as soon as any category fails its own
        /// IsValid check, and a null item throws here.
        /// </summary>
        public bool IsValid
        {
            get
            {
                foreach (CategoryConfig category in this)
                {
                    if (!category.IsValid)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public int Add(CategoryConfig value)
        {
            return this.List.Add(value);
        }

        public int IndexOf(CategoryConfig value)
        {
            return this.List.IndexOf(value);
        }

        public void Insert(int index, CategoryConfig value)
        {
            this.List.Insert(index, value);
        }

        public void Remove(CategoryConfig value)
        {
            this.List.Remove(value);
        }

        public bool Contains(CategoryConfig value)
        {
            // List.Contains compares with CategoryConfig.Equals, so it matches by name and type
            // list, not by reference.
            return this.List.Contains(value);
        }

        /// <summary>
        /// Equality here means the counts match and every item of this collection is found in rhs
        /// through Contains. Order is ignored, and the lookup runs in one direction only.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            var rhs = obj as CategoryConfigCollection;

            if (rhs == null)
            {
                return false;
            }

            if (this.Count != rhs.Count)
            {
                return false;
            }

            foreach (CategoryConfig item in this)
            {
                if (!rhs.Contains(item))
                {
                    return false;
                }
            }

            return true;
        }

        public static bool operator ==(CategoryConfigCollection x, CategoryConfigCollection y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }
            if (((object)x == null) || ((object)y == null))
            {
                return false;
            }

            return x.Equals(y);
        }

        public static bool operator !=(CategoryConfigCollection x, CategoryConfigCollection y)
        {
            return !(x == y);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    /// <summary>
    /// Holds the type strings of one category, filled from repeated Type elements.
    /// </summary>
    public class CategoryTypeConfigCollection : System.Collections.CollectionBase
    {
        public string this[int index]
        {
            get
            {
                return ((string)(this.List[index]));
            }
            set
            {
                this.List[index] = value;
            }
        }

        /// <summary>
        /// Any null or empty type string makes the list invalid; an empty list is valid.
        /// </summary>
        public bool IsValid
        {
            get
            {
                foreach (string type in this)
                {
                    if (string.IsNullOrEmpty(type))
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public int Add(string value)
        {
            return this.List.Add(value);
        }

        public int IndexOf(string value)
        {
            return this.List.IndexOf(value);
        }

        public void Insert(int index, string value)
        {
            this.List.Insert(index, value);
        }

        public void Remove(string value)
        {
            this.List.Remove(value);
        }

        public bool Contains(string value)
        {
            // String matching here is case-sensitive, unlike the case-insensitive lookup in
            // GetNameByType.
            return this.List.Contains(value);
        }

        /// <summary>
        /// Uses the same rule as CategoryConfigCollection.Equals: equal counts, then each string of
        /// this list looked up in rhs, in any order.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            var rhs = obj as CategoryTypeConfigCollection;

            if (rhs == null)
            {
                return false;
            }

            if (this.Count != rhs.Count)
            {
                return false;
            }

            foreach (string item in this)
            {
                if (!rhs.Contains(item))
                {
                    return false;
                }
            }

            return true;
        }

        public static bool operator ==(CategoryTypeConfigCollection x, CategoryTypeConfigCollection y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }
            if (((object)x == null) || ((object)y == null))
            {
                return false;
            }

            return x.Equals(y);
        }

        public static bool operator !=(CategoryTypeConfigCollection x, CategoryTypeConfigCollection y)
        {
            return !(x == y);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
