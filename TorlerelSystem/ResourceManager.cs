using System;
using System.Reflection;

namespace TorlerelSystem.Resources
{
    /// <summary>
    /// Base of the generated System.Resources.ResourceManager and MySystem.Resources.ResourceManager.
    /// The generated classes take the framework's name, so they derive from this one, which keeps
    /// the framework's lookup.
    /// </summary>
    public class ResourceManager : System.Resources.ResourceManager
    {
        public ResourceManager(Type resourceSource) : base(resourceSource) { }

        public ResourceManager(string baseName, Assembly assembly) : base(baseName, assembly) { }

        public ResourceManager(string baseName, Assembly assembly, Type usingResourceSet) : base(baseName, assembly, usingResourceSet) { }
    }
}
