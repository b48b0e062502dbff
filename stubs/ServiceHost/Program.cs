// Stand-in for the ZENSANIA application server that loads the Explorer back end: gets one service
// from ServiceContainer, calls one of its methods with JSON arguments and prints the result as JSON.
using System;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using ZENSANIA.Messages;
using ZENSANIA.Services;

namespace ServiceHost
{
    /// <summary>
    /// ServiceHost.exe &lt;service&gt; &lt;method&gt;[(&lt;type&gt;,...)] [&lt;JSON argument&gt;...]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: ServiceHost.exe <service> <method>[(<type>,...)] [<JSON argument>...]");
                return 2;
            }
            try
            {
                MessageExchange.Singleton.Published += (label, message) => Console.WriteLine("{0}: {1}", label, message);
                Type[] services = Assembly.Load("ZENSANIA.Explorer.BLL").GetTypes()
                    .Where(t => t.IsInterface && (t.FullName == args[0] || t.Name == args[0])).ToArray();
                if (services.Length != 1)
                    throw new ArgumentException(services.Length == 0 ? "No service " + args[0] : "Give the full name of " + args[0]);
                string[] name = args[1].TrimEnd(')').Split('(');
                MethodInfo[] methods = services[0].GetMethods().Where(m => m.Name == name[0] && m.GetParameters().Length == args.Length - 2
                    && (name.Length == 1 || string.Equals(string.Join(",", m.GetParameters().Select(p => TypeName(p.ParameterType))), name[1].Replace(" ", string.Empty), StringComparison.OrdinalIgnoreCase))).ToArray();
                if (methods.Length != 1)
                    throw new ArgumentException(methods.Length == 0 ? "No method " + args[1] + " with " + (args.Length - 2) + " arguments" : "Give the parameter types of " + args[1]);
                object[] values = methods[0].GetParameters().Select((p, i) => JsonConvert.DeserializeObject(args[i + 2], p.ParameterType)).ToArray();
                object result = methods[0].Invoke(ServiceContainer.GetService(services[0]), values);
                if (methods[0].ReturnType != typeof(void))
                    Console.WriteLine(JsonConvert.SerializeObject(result, Formatting.Indented));
                return 0;
            }
            catch (Exception e)
            {
                while (e is TargetInvocationException && e.InnerException != null)
                    e = e.InnerException;
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        /// <summary>
        /// A type as a method name gives it: List&lt;String&gt;.
        /// </summary>
        private static string TypeName(Type type)
        {
            if (!type.IsGenericType)
                return type.Name;
            return type.Name.Split('`')[0] + "<" + string.Join(",", type.GetGenericArguments().Select(TypeName)) + ">";
        }
    }
}
