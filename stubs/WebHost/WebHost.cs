// Stand-in for IIS with WCF's webHttp binding (Mono's WCF cannot serve these services). It takes a
// site folder (web.config, one .svc per service, bin/) and a base URL, http or https, and serves
// /<Name>.svc/<endpoint address>/<UriTemplate> with the service class's [WebInvoke] method, in an
// AppDomain whose configuration is the site's web.config, as IIS runs the site.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace WebHost
{
    public static class Program
    {
        /// <summary>WebHost.exe &lt;site folder&gt; &lt;base URL&gt;, e.g. ServerFiles http://127.0.0.1:8080/</summary>
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: WebHost.exe <site folder> <base URL>");
                return 1;
            }
            Site site = Site.Start(args[0], args[1]);
            Register(new Uri(args[1].Replace("*", "0.0.0.0").Replace("+", "0.0.0.0")));
            Console.WriteLine("Serving " + Path.GetFullPath(args[0]) + " on " + args[1]);
            Thread.Sleep(Timeout.Infinite);
            GC.KeepAlive(site);
            return 0;
        }

        /// <summary>
        /// Registers this host's binding (as IIS lists it: https/*:8443:) where the appcmd
        /// stand-in finds it: ~/.config/webhost/&lt;process id&gt;.
        /// </summary>
        private static void Register(Uri url)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "webhost");
            Directory.CreateDirectory(folder);
            string host = url.Host == "0.0.0.0" ? "*" : url.Host;
            File.WriteAllText(Path.Combine(folder, System.Diagnostics.Process.GetCurrentProcess().Id.ToString()), url.Scheme + "/" + host + ":" + url.Port + ":");
        }
    }

    /// <summary>One site, running in its own AppDomain with the site's web.config.</summary>
    public class Site : MarshalByRefObject
    {
        private HttpListener listener;
        private readonly List<Service> services = new List<Service>();

        public static Site Start(string siteFolder, string baseUrl)
        {
            string site = Path.GetFullPath(siteFolder);
            AppDomainSetup setup = new AppDomainSetup
            {
                ApplicationBase = site,
                PrivateBinPath = "bin",
                ConfigurationFile = Path.Combine(site, "web.config")
            };
            AppDomain domain = AppDomain.CreateDomain("Site", null, setup);
            Site hosted = (Site)domain.CreateInstanceFromAndUnwrap(typeof(Site).Assembly.Location, typeof(Site).FullName);
            hosted.Run(site, baseUrl);
            return hosted;
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        public void Run(string site, string baseUrl)
        {
            XmlDocument config = new XmlDocument();
            config.Load(Path.Combine(site, "web.config"));
            foreach (string svc in Directory.GetFiles(site, "*.svc"))
            {
                string typeName = Regex.Match(File.ReadAllText(svc), "Service=\"([^\"]+)\"").Groups[1].Value;
                services.Add(new Service(Path.GetFileName(svc), FindType(site, typeName), config));
            }
            listener = new HttpListener();
            listener.Prefixes.Add(baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/");
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        private static Type FindType(string site, string typeName)
        {
            foreach (string dll in Directory.GetFiles(Path.Combine(site, "bin"), "*.dll"))
            {
                Type type = Assembly.LoadFrom(dll).GetType(typeName);
                if (type != null)
                    return type;
            }
            throw new TypeLoadException(typeName + " is not in the site's bin folder.");
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            try
            {
                string path = context.Request.Url.AbsolutePath;
                Service service = services.FirstOrDefault(s => path.StartsWith("/" + s.SvcName + "/", StringComparison.OrdinalIgnoreCase));
                if (service == null)
                    Reply(context.Response, 404, "text/plain", Encoding.UTF8.GetBytes("No service at " + path));
                else
                    service.Answer(context, path.Substring(service.SvcName.Length + 2));
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                try { Reply(context.Response, 500, "text/plain", Encoding.UTF8.GetBytes(ex.Message)); } catch (Exception) { }
            }
        }

        internal static void Reply(HttpListenerResponse response, int status, string contentType, byte[] body)
        {
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }
    }

    /// <summary>One .svc: its service class, endpoint address, operations and error handlers.</summary>
    internal class Service
    {
        public readonly string SvcName;
        private readonly Type type;
        private readonly string address;
        private readonly Type[] knownTypes;
        private readonly List<IErrorHandler> errorHandlers = new List<IErrorHandler>();
        private readonly Type webFault;
        private readonly ConstructorInfo webContext;

        public Service(string svcName, Type type, XmlDocument config)
        {
            SvcName = svcName;
            this.type = type;
            // Only [ServiceKnownType] on the service's interfaces is read. WCF also honours it on
            // the contract's operation methods.
            knownTypes = type.GetInterfaces().SelectMany(i => i.GetCustomAttributes(typeof(ServiceKnownTypeAttribute), true))
                .Select(a => ((ServiceKnownTypeAttribute)a).Type).Where(t => t != null).ToArray();
            webFault = type.Assembly.GetType("System.ServiceModel.Web.WebFaultException`1");
            webContext = type.Assembly.GetType("System.ServiceModel.Web.WebOperationContext").GetConstructor(new[] { typeof(WebHeaderCollection) });

            XmlElement service = (XmlElement)config.SelectSingleNode("//system.serviceModel/services/service[@name='" + type.FullName + "']");
            if (service == null)
                throw new InvalidOperationException("web.config has no service " + type.FullName);
            // Only the service's first endpoint is served, whereas WCF opens every configured
            // endpoint.
            address = ((XmlElement)service.SelectSingleNode("endpoint")).GetAttribute("address").Trim('/');
            ApplyBehaviors(config, service.GetAttribute("behaviorConfiguration"));
        }

        /// <summary>
        /// Creates the service behaviours that web.config registers as behaviour extensions, and
        /// lets them add their error handlers to the host's channel dispatcher, as WCF does.
        /// </summary>
        private void ApplyBehaviors(XmlDocument config, string behaviorName)
        {
            XmlNode behavior = config.SelectSingleNode("//system.serviceModel/behaviors/serviceBehaviors/behavior[@name='" + behaviorName + "']");
            if (behavior == null)
                return;
            ServiceHost host = new UnconfiguredHost(type);
            IChannelListener channelListener = new WebHttpBinding().BuildChannelListener<IReplyChannel>(new Uri("http://localhost/" + SvcName));
            ChannelDispatcher dispatcher = new ChannelDispatcher(channelListener);
            host.ChannelDispatchers.Add(dispatcher);
            foreach (XmlElement element in behavior.ChildNodes.OfType<XmlElement>())
            {
                XmlElement extension = (XmlElement)config.SelectSingleNode("//system.serviceModel/extensions/behaviorExtensions/add[@name='" + element.Name + "']");
                if (extension == null)
                    continue;
                object extensionElement = Activator.CreateInstance(Type.GetType(extension.GetAttribute("type"), true));
                MethodInfo create = extensionElement.GetType().GetMethod("CreateBehavior", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                IServiceBehavior serviceBehavior = create.Invoke(extensionElement, null) as IServiceBehavior;
                if (serviceBehavior != null)
                    serviceBehavior.ApplyDispatchBehavior(host.Description, host);
            }
            // Only the error handlers are taken from the dispatcher. Anything else the behaviours
            // change on it, such as endpoint dispatchers or message inspectors, has no effect
            // here, unlike under WCF.
            errorHandlers.AddRange(dispatcher.ErrorHandlers);
        }

        public void Answer(HttpListenerContext context, string rest)
        {
            if (!rest.StartsWith(address + "/", StringComparison.OrdinalIgnoreCase) && address.Length > 0)
            {
                Site.Reply(context.Response, 404, "text/plain", Encoding.UTF8.GetBytes("No endpoint at " + rest));
                return;
            }
            string operation = address.Length > 0 ? rest.Substring(address.Length + 1) : rest;
            foreach (MethodInfo method in type.GetMethods())
            {
                WebInvokeAttribute invoke = (WebInvokeAttribute)method.GetCustomAttributes(typeof(WebInvokeAttribute), true).FirstOrDefault();
                // Only [WebInvoke] methods of the service class are matched, and the path must
                // equal the template text exactly. WCF also serves [WebGet] and fills {variables}
                // in the path.
                if (invoke == null || !string.Equals(invoke.Method ?? "POST", context.Request.HttpMethod, StringComparison.OrdinalIgnoreCase))
                    continue;
                string[] template = invoke.UriTemplate.Split('?');
                if (!string.Equals(template[0], operation, StringComparison.OrdinalIgnoreCase))
                    continue;
                Invoke(context, method, invoke, template.Length > 1 ? template[1] : null);
                return;
            }
            Site.Reply(context.Response, 404, "text/plain", Encoding.UTF8.GetBytes("No operation " + operation));
        }

        private void Invoke(HttpListenerContext context, MethodInfo method, WebInvokeAttribute invoke, string queryTemplate)
        {
            bool json = invoke.ResponseFormat == WebMessageFormat.Json;
            byte[] body;
            using (MemoryStream buffer = new MemoryStream())
            {
                context.Request.InputStream.CopyTo(buffer);
                body = buffer.ToArray();
            }
            object result;
            try
            {
                object[] arguments = Bind(method, invoke, queryTemplate, context.Request.QueryString, body);
                // The service reads the request's headers through WebOperationContext.Current.
                object current = webContext.Invoke(new object[] { context.Request.Headers });
                webContext.DeclaringType.GetProperty("Current").SetValue(null, current, null);
                result = method.Invoke(Activator.CreateInstance(type), arguments);
            }
            catch (Exception ex)
            {
                Exception error = ex is TargetInvocationException ? ex.InnerException : ex;
                Fault(context.Response, error, json);
                return;
            }

            if (result is Stream)
            {
                using (MemoryStream buffer = new MemoryStream())
                {
                    ((Stream)result).CopyTo(buffer);
                    Site.Reply(context.Response, 200, "application/octet-stream", buffer.ToArray());
                }
            }
            else if (method.ReturnType == typeof(void))
                Site.Reply(context.Response, 200, "application/json", new byte[0]);
            else
                Reply(context.Response, 200, method.ReturnType, result, json);
        }

        /// <summary>
        /// Query template values by name; a wrapped JSON body's members by parameter name; a bare
        /// Stream parameter gets the raw body.
        /// </summary>
        private object[] Bind(MethodInfo method, WebInvokeAttribute invoke, string queryTemplate, NameValueCollection query, byte[] body)
        {
            ParameterInfo[] parameters = method.GetParameters();
            object[] arguments = new object[parameters.Length];
            Dictionary<string, string> members = null;
            bool wrapped = invoke.BodyStyle == WebMessageBodyStyle.Wrapped || invoke.BodyStyle == WebMessageBodyStyle.WrappedRequest;
            for (int i = 0; i < parameters.Length; i++)
            {
                ParameterInfo parameter = parameters[i];
                Match fromQuery = queryTemplate == null ? Match.Empty : Regex.Match(queryTemplate, @"(\w+)=\{" + parameter.Name + @"\}", RegexOptions.IgnoreCase);
                if (fromQuery.Success)
                    arguments[i] = query[fromQuery.Groups[1].Value];
                else if (parameter.ParameterType == typeof(Stream))
                    arguments[i] = new MemoryStream(body);
                else if (!wrapped)
                    arguments[i] = FromJson(parameter.ParameterType, body);
                else
                {
                    if (members == null)
                        members = JsonMembers(Encoding.UTF8.GetString(body));
                    string member;
                    if (members.TryGetValue(parameter.Name, out member))
                        arguments[i] = FromJson(parameter.ParameterType, Encoding.UTF8.GetBytes(member));
                    else if (parameter.ParameterType.IsValueType)
                        arguments[i] = Activator.CreateInstance(parameter.ParameterType);
                }
            }
            return arguments;
        }

        /// <summary>The top-level members of a JSON object, each as its own JSON text.</summary>
        internal static Dictionary<string, string> JsonMembers(string text)
        {
            Dictionary<string, string> members = new Dictionary<string, string>();
            int i = text.IndexOf('{') + 1;
            if (i == 0)
                return members;
            while (i < text.Length)
            {
                int nameStart = text.IndexOf('"', i);
                if (nameStart < 0)
                    break;
                int nameEnd = EndOfString(text, nameStart);
                string name = text.Substring(nameStart + 1, nameEnd - nameStart - 1);
                int valueStart = text.IndexOf(':', nameEnd) + 1;
                int depth = 0, j = valueStart;
                for (; j < text.Length; j++)
                {
                    char c = text[j];
                    if (c == '"')
                        j = EndOfString(text, j);
                    else if (c == '{' || c == '[')
                        depth++;
                    else if ((c == '}' || c == ']') && depth-- == 0)
                        break;
                    else if (c == ',' && depth == 0)
                        break;
                }
                members[name] = text.Substring(valueStart, j - valueStart).Trim();
                i = j + 1;
            }
            return members;
        }

        private static int EndOfString(string text, int quote)
        {
            int i = quote + 1;
            while (i < text.Length && text[i] != '"')
                i += text[i] == '\\' ? 2 : 1;
            return i;
        }

        private object FromJson(Type type, byte[] json)
        {
            if (json.Length == 0 || Encoding.UTF8.GetString(json).Trim() == "null")
                return null;
            return new DataContractJsonSerializer(type, knownTypes).ReadObject(new MemoryStream(json));
        }

        /// <summary>The value as JSON where the operation answers JSON, as WCF's default XML otherwise.</summary>
        private void Reply(HttpListenerResponse response, int status, Type type, object value, bool json)
        {
            MemoryStream buffer = new MemoryStream();
            if (json)
                new DataContractJsonSerializer(type, knownTypes).WriteObject(buffer, value);
            else
                new DataContractSerializer(type, knownTypes).WriteObject(buffer, value);
            Site.Reply(response, status, json ? "application/json; charset=utf-8" : "application/xml; charset=utf-8", buffer.ToArray());
        }

        /// <summary>
        /// A WebFaultException is answered with its status code and detail; any other exception
        /// goes to the error handlers and is answered 500.
        /// </summary>
        private void Fault(HttpListenerResponse response, Exception error, bool json)
        {
            Type errorType = error.GetType();
            if (errorType.IsGenericType && errorType.GetGenericTypeDefinition() == webFault)
            {
                int status = (int)errorType.GetProperty("StatusCode").GetValue(error, null);
                object detail = errorType.GetProperty("Detail").GetValue(error, null);
                Type detailType = errorType.GetGenericArguments()[0];
                Reply(response, status, detailType, detail, json);
                return;
            }
            // The fault message the handlers build is not sent. The reply is always 500 with the
            // exception message as plain text, where WCF would send the handlers' fault.
            Message fault = null;
            foreach (IErrorHandler handler in errorHandlers)
            {
                // HandleError runs synchronously before the reply is written, whereas WCF calls it
                // after the reply is sent.
                handler.ProvideFault(error, MessageVersion.None, ref fault);
                handler.HandleError(error);
            }
            Site.Reply(response, 500, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(error.Message));
        }
    }

    /// <summary>A service host that leaves web.config to this stand-in, which reads it above.</summary>
    internal class UnconfiguredHost : ServiceHost
    {
        public UnconfiguredHost(Type type) : base(type) { }

        /// <summary>
        /// ServiceHost would read the service's section from the configuration file. Here that
        /// reading is skipped, and only the behaviours that ApplyBehaviors finds in web.config are
        /// applied.
        /// </summary>
        protected override void ApplyConfiguration() { }
    }
}
