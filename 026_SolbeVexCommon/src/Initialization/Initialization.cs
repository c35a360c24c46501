using System;
using System.Reflection;

namespace SolbeVex.Common.Initialization
{
    /// <summary>
    /// Marks a property that must be set before its object is used; see
    /// InitializationCheck.DependenciesSet.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class RequiredPropertyAttribute : Attribute
    {
    }

    public static class InitializationCheck
    {
        /// <summary>
        /// Throws DependencyMissingException for the first property of the target (public or
        /// not, declared or inherited) that carries RequiredProperty and is null.
        /// </summary>
        public static void DependenciesSet(object target)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                foreach (PropertyInfo property in type.GetProperties(flags | BindingFlags.DeclaredOnly))
                {
                    if (property.IsDefined(typeof(RequiredPropertyAttribute), true) && property.GetValue(target, null) == null)
                    {
                        throw new DependencyMissingException(target, property.Name);
                    }
                }
            }
        }
    }

    /// <summary>
    /// A dependency (property) an object needs was not set.
    /// </summary>
    public class DependencyMissingException : Exception
    {
        public DependencyMissingException(object target, string dependencyName)
            : base(string.Format("{0}: required dependency {1} is not set", target == null ? "(null)" : target.GetType().Name, dependencyName))
        {
        }
    }
}
