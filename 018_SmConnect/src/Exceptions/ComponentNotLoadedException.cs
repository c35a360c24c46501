/*
 * Exception for a component that is not loaded. It carries the Component value and a message built
 * from that component's display name.
 */
namespace SmConnect.Exceptions
{
    using System;

    public class ComponentNotLoadedException : Exception
    {
        public ComponentNotLoadedException(Component component) : base(GetMessage(component))
        {
            Component = component; 
        }

        private static string GetMessage(Component component)
        {
            return string.Format("Component {0} is not loaded", GetComponentName(component));
        }

        /// <summary>
        /// A value outside the three listed cases gets a null name, which string.Format renders as
        /// empty text.
        /// </summary>
        private static string GetComponentName(Component component)
        {
            switch (component)
            {
                case Exceptions.Component.Sm: return "Station Manager";
                case Exceptions.Component.Mp: return "Media Proxy";
                case Exceptions.Component.Me: return "Media Encoder";
                default: return null;
            }
        }

        public Component Component { get; private set; }
    }
}
