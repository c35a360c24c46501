// Stand-in for Unity.Configuration (Microsoft.Practices.Unity.Configuration), which NuGet doesn't
// serve here. LoadConfiguration() reads the <unity> section of the configuration file shipped with
// the assembly that calls it (<assembly>.dll.config beside it): client add-ins run in the host's
// AppDomain here, whose own configuration file is the host's. Only the plainest form of the section
// is understood: <assembly name>, <namespace name>, <alias alias type> and one <container> of
// <register type [mapTo] [name]> elements, each with an optional <lifetime type="singleton" />,
// <property name [value | dependencyType]> and <method name> with <param name dependencyType>.
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Unity;
using Unity.Injection;
using Unity.Lifetime;

namespace Microsoft.Practices.Unity.Configuration
{
    public static class UnityContainerExtensions
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IUnityContainer LoadConfiguration(this IUnityContainer container)
        {
            var file = Assembly.GetCallingAssembly().Location + ".config";
            var unity = XDocument.Load(file).Root.Elements().FirstOrDefault(e => e.Name.LocalName == "unity");
            if (unity == null)
            {
                throw new InvalidOperationException("No unity section in " + file);
            }

            var section = new Section(unity);
            foreach (var register in section.Children(section.Children(unity, "container").First(), "register"))
            {
                var from = section.ResolveType((string)register.Attribute("type"));
                var mapTo = register.Attribute("mapTo") == null ? from : section.ResolveType((string)register.Attribute("mapTo"));
                var lifetime = section.Children(register, "lifetime").Any(l => (string)l.Attribute("type") == "singleton")
                    ? new ContainerControlledLifetimeManager()
                    : null;
                var members = section.Children(register, "property")
                    .Select(p => (InjectionMember)section.Property(p, mapTo))
                    .Concat(section.Children(register, "method").Select(m => (InjectionMember)new InjectionMethod((string)m.Attribute("name"),
                        section.Children(m, "param").Select(p => (object)new ResolvedParameter(section.ResolveType((string)p.Attribute("dependencyType")))).ToArray())))
                    .ToArray();
                container.RegisterType(from, mapTo, (string)register.Attribute("name"), lifetime, members);
            }

            return container;
        }

        private class Section
        {
            private readonly XElement unity;

            public Section(XElement unity)
            {
                this.unity = unity;
            }

            public XElement[] Children(XElement parent, string name)
            {
                return parent.Elements().Where(e => e.Name.LocalName == name).ToArray();
            }

            /// <summary>
            /// A property set to its value (converted to its type), or to the container's
            /// resolution of its dependencyType, else of its own type.
            /// </summary>
            public InjectionProperty Property(XElement property, Type type)
            {
                var name = (string)property.Attribute("name");
                if (property.Attribute("value") != null)
                {
                    return new InjectionProperty(name, TypeDescriptor.GetConverter(type.GetProperty(name).PropertyType)
                        .ConvertFromInvariantString((string)property.Attribute("value")));
                }

                var dependencyType = (string)property.Attribute("dependencyType");
                return dependencyType == null
                    ? new InjectionProperty(name, ResolutionOption.Required)
                    : new InjectionProperty(name, new ResolvedParameter(ResolveType(dependencyType)));
            }

            /// <summary>
            /// An alias, an assembly-qualified name, or a name found in one of the namespaces and
            /// assemblies the section lists. Assemblies already loaded are looked in first: the
            /// add-in's own is loaded from its folder, outside the AppDomain's probing path.
            /// </summary>
            public Type ResolveType(string name)
            {
                var alias = Children(unity, "alias").FirstOrDefault(a => (string)a.Attribute("alias") == name);
                if (alias != null)
                {
                    name = (string)alias.Attribute("type");
                }

                var comma = name.IndexOf(',');
                var type = comma > 0
                    ? FindType(name.Substring(0, comma).Trim(), name.Substring(comma + 1).Trim())
                    : (from ns in Children(unity, "namespace")
                       from assembly in Children(unity, "assembly")
                       select FindType((string)ns.Attribute("name") + "." + name, (string)assembly.Attribute("name")))
                        .FirstOrDefault(t => t != null);
                if (type == null)
                {
                    throw new TypeLoadException("Unity configuration: cannot find type " + name);
                }

                return type;
            }

            private static Type FindType(string typeName, string assemblyName)
            {
                var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == assemblyName)
                    ?? Assembly.Load(assemblyName);
                return assembly.GetType(typeName);
            }
        }
    }
}
