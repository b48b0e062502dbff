// Stand-in for the ZENSANIA platform (environment, exceptions, settings, logging, messages,
// serialization, report metadata): only the members the Explorer back end calls.
using System;
using System.IO;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace ZENSANIA
{
    /// <summary>
    /// The environment the server runs in.
    /// </summary>
    public static class Environment
    {
        public static DateTime NowTime
        {
            get { return DateTime.Now; }
        }

        public static string BaseDirectory
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }
    }

    /// <summary>
    /// A licence that is missing, malformed or not valid here.
    /// </summary>
    public class LicenseException : Exception
    {
        public LicenseException(string message) : base(message) { }
    }

    /// <summary>
    /// A business rule that refuses a request; its message is shown to the user.
    /// </summary>
    public class BusinessTipException : Exception
    {
        public BusinessTipException(string message) : base(message) { }
    }

    /// <summary>
    /// The settings file (Explorer.config in the base directory).
    /// </summary>
    internal static class Settings
    {
        private static XElement root;

        public static XElement Root
        {
            get
            {
                if (root == null)
                    root = XElement.Load(Path.Combine(Environment.BaseDirectory, "Explorer.config"));
                return root;
            }
        }

        /// <summary>
        /// Resolves a path of the settings against the base directory.
        /// </summary>
        public static string ResolvePath(string path)
        {
            return Path.GetFullPath(Path.Combine(Environment.BaseDirectory, path));
        }
    }
}

namespace ZENSANIA.Configure
{
    /// <summary>
    /// The configured sections.
    /// </summary>
    public static class Configures
    {
        public static SystemSection System
        {
            get { return new SystemSection(); }
        }
    }

    /// <summary>
    /// The system section: which component renders reports.
    /// </summary>
    public class SystemSection
    {
        public string ReportComponent
        {
            get { return (string)Settings.Root.Attribute("reportComponent"); }
        }
    }
}

namespace ZENSANIA.Loggers
{
    /// <summary>
    /// Writes the server's log.
    /// </summary>
    public static class Logger
    {
        public static void Error(string message)
        {
            System.Diagnostics.Trace.TraceError(message);
        }
    }
}

namespace ZENSANIA.Messages
{
    /// <summary>
    /// Publishes messages under a label to whoever listens.
    /// </summary>
    public class MessageExchange
    {
        public static readonly MessageExchange Singleton = new MessageExchange();

        /// <summary>
        /// Raised for every published message (label, message).
        /// </summary>
        public event Action<string, object> Published;

        public void Publish(string label, object message)
        {
            Action<string, object> handler = Published;
            if (handler != null)
                handler(label, message);
        }
    }
}

namespace ZENSANIA.Serialization
{
    /// <summary>
    /// XML (de)serialization helpers.
    /// </summary>
    public static class SerializeHelper
    {
        public static T DeserializeXml<T>(string xml)
        {
            using (StringReader reader = new StringReader(xml))
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }
    }
}

namespace ZENSANIA.Metadatas
{
    /// <summary>
    /// The metadata of a report: its RDL definition.
    /// </summary>
    public class ReportMetadata
    {
        public string Define { get; set; }
    }
}
