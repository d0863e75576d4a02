using System;

namespace TorlerelSystem.ComponentModel
{
    /// <summary>
    /// Base of the generated System.ComponentModel.ComponentResourceManager. The generated class
    /// takes the framework's name, so it derives from this one, which keeps the framework's lookup.
    /// </summary>
    public class ComponentResourceManager : System.ComponentModel.ComponentResourceManager
    {
        public ComponentResourceManager() { }

        public ComponentResourceManager(Type t) : base(t) { }
    }
}
