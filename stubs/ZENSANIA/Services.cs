// Stand-in for the ZENSANIA service framework, security helpers and component container:
// only the members the Explorer back end and the host stand-in call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using ZENSANIA.Context;

namespace ZENSANIA.Services
{
    /// <summary>
    /// Names a service for the server's catalogue.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ServiceObjectAttribute : Attribute
    {
        public ServiceObjectAttribute(string name, string description = "")
        {
            Name = name;
            Description = description;
        }

        public string Name { get; private set; }

        public string Description { get; private set; }
    }

    /// <summary>
    /// Binds a service class to the interface it serves.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ServiceBindAttribute : Attribute
    {
        public ServiceBindAttribute(Type type)
        {
            Type = type;
        }

        public Type Type { get; private set; }
    }

    /// <summary>
    /// Base class of the data services.
    /// </summary>
    public abstract class DataService
    {
    }

    /// <summary>
    /// Resolves services by their interface.
    /// </summary>
    public static class ServiceContainer
    {
        /// <summary>
        /// The [ServiceBind] class of the interface, else the settings' component that implements it.
        /// </summary>
        public static object GetService(Type type)
        {
            Type bound = type.Assembly.GetTypes().FirstOrDefault(t => t.GetCustomAttributes(typeof(ServiceBindAttribute), false)
                .Cast<ServiceBindAttribute>().Any(a => a.Type == type));
            if (bound != null)
                return Activator.CreateInstance(bound);
            return ((Objects.Container)ContextHelper.GetContext().Container).GetComponentInstance(type);
        }
    }
}

namespace ZENSANIA.Security
{
    /// <summary>
    /// Marks a method whose callers the server checks.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class SecurityMethodAttribute : Attribute
    {
    }

    /// <summary>
    /// Hash functions by digest length.
    /// </summary>
    public static class Hash
    {
        public static byte[] Compute(byte[] data, int length)
        {
            if (length != 32)
                throw new NotSupportedException("hash length " + length);
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                return sha.ComputeHash(data);
        }
    }

    /// <summary>
    /// Byte array helpers.
    /// </summary>
    public static class Bytes
    {
        public static byte[] Merge(byte[] first, byte[] second)
        {
            return first.Concat(second).ToArray();
        }

        public static bool Equals(byte[] first, byte[] second)
        {
            return first.SequenceEqual(second);
        }

        public static byte[] FromHex(string text)
        {
            byte[] data = new byte[text.Length / 2];
            for (int i = 0; i < data.Length; i++)
                data[i] = Convert.ToByte(text.Substring(i * 2, 2), 16);
            return data;
        }
    }
}

namespace ZENSANIA.Security.Cryptography
{
    /// <summary>
    /// RSA with keys as base64 CSP blobs.
    /// </summary>
    public static class RSA
    {
        public static byte[] Decrypt(byte[] cipher, string key)
        {
            using (System.Security.Cryptography.RSACryptoServiceProvider rsa = new System.Security.Cryptography.RSACryptoServiceProvider())
            {
                rsa.ImportCspBlob(Convert.FromBase64String(key));
                return rsa.Decrypt(cipher, false);
            }
        }
    }
}

namespace ZENSANIA.Context
{
    /// <summary>
    /// The server context of a call.
    /// </summary>
    public interface IContext
    {
        Objects.IContainer Container { get; }
    }

    /// <summary>
    /// Gives the current context.
    /// </summary>
    public static class ContextHelper
    {
        private static readonly ServerContext context = new ServerContext();

        public static IContext GetContext()
        {
            return context;
        }

        private class ServerContext : IContext
        {
            private readonly Objects.Container container = new Objects.Container();

            public Objects.IContainer Container
            {
                get { return container; }
            }
        }
    }
}

namespace ZENSANIA.Objects
{
    /// <summary>
    /// The components the settings declare.
    /// </summary>
    public interface IContainer
    {
        bool HasComponent(string id);

        object GetComponentInstance(string id);
    }

    /// <summary>
    /// Builds the components of the settings (type, property values, references), once each.
    /// </summary>
    internal class Container : IContainer
    {
        private readonly Dictionary<string, object> instances = new Dictionary<string, object>();

        private IEnumerable<XElement> Components
        {
            get { return Settings.Root.Elements("component"); }
        }

        public bool HasComponent(string id)
        {
            return Components.Any(c => (string)c.Attribute("id") == id);
        }

        public object GetComponentInstance(string id)
        {
            object instance;
            lock (instances)
            {
                if (instances.TryGetValue(id, out instance))
                    return instance;
            }
            XElement component = Components.FirstOrDefault(c => (string)c.Attribute("id") == id);
            if (component == null)
                throw new KeyNotFoundException("No component " + id);
            Type type = Type.GetType((string)component.Attribute("type"), true);
            instance = Activator.CreateInstance(type, true);
            foreach (XElement property in component.Elements("property"))
            {
                System.Reflection.PropertyInfo info = type.GetProperty((string)property.Attribute("name"));
                object value;
                if (property.Attribute("ref") != null)
                    value = GetComponentInstance((string)property.Attribute("ref"));
                else if (property.Attribute("path") != null)
                    value = Settings.ResolvePath((string)property.Attribute("path"));
                else
                    value = Convert.ChangeType((string)property.Attribute("value"), info.PropertyType);
                info.SetValue(instance, value, null);
            }
            lock (instances)
                instances[id] = instance;
            return instance;
        }

        /// <summary>
        /// The component that implements the given type.
        /// </summary>
        public object GetComponentInstance(Type type)
        {
            XElement component = Components.FirstOrDefault(c => type.IsAssignableFrom(Type.GetType((string)c.Attribute("type"), true)));
            if (component == null)
                throw new KeyNotFoundException("No service for " + type.FullName);
            return GetComponentInstance((string)component.Attribute("id"));
        }
    }
}
