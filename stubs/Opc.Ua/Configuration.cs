// Stand-in for the OPC Foundation UA stack (Opc.Ua, Opc.Ua.Configuration): application configuration loaded from its XML file, identities, certificate validation, tracing and utilities.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace Opc.Ua
{
    /// <summary>
    /// The XML configuration is read by element local names into a few sections; validation,
    /// certificate checks, tracing and file handling do less than the stack, as noted at each
    /// member.
    /// </summary>
    public class ApplicationConfiguration
    {
        public string ApplicationName { get; set; }
        public string ApplicationUri { get; set; }
        public string ProductUri { get; set; }
        public ApplicationType ApplicationType { get; set; }
        public SecurityConfiguration SecurityConfiguration { get; set; }
        public TransportConfigurationCollection TransportConfigurations { get; set; }
        public TransportQuotas TransportQuotas { get; set; }
        public ServerConfiguration ServerConfiguration { get; set; }
        public TraceConfiguration TraceConfiguration { get; set; }
        public List<XElement> Extensions { get; set; } = new List<XElement>();

        /// <summary>
        /// Only some elements are read, and trace settings are not applied. The stack's Load
        /// deserializes the whole file with its data-contract serializer, applies the trace
        /// settings and wraps a load failure in a ServiceResultException; here the exception from
        /// XDocument.Load escapes as it is.
        /// </summary>
        public static Task<ApplicationConfiguration> Load(FileInfo file, ApplicationType applicationType, Type systemType)
        {
            XElement root = XDocument.Load(file.FullName).Root;
            ApplicationConfiguration configuration = new ApplicationConfiguration
            {
                ApplicationName = Text(root, "ApplicationName"),
                ApplicationUri = Text(root, "ApplicationUri"),
                ProductUri = Text(root, "ProductUri"),
                TransportConfigurations = new TransportConfigurationCollection(),
                TransportQuotas = new TransportQuotas { OperationTimeout = int.Parse(Text(Child(root, "TransportQuotas"), "OperationTimeout") ?? "15000", CultureInfo.InvariantCulture) }
            };
            XElement security = Child(root, "SecurityConfiguration");
            if (security != null)
            {
                configuration.SecurityConfiguration = new SecurityConfiguration
                {
                    ApplicationCertificate = Store<CertificateIdentifier>(Child(security, "ApplicationCertificate")),
                    TrustedPeerCertificates = Store<CertificateTrustList>(Child(security, "TrustedPeerCertificates")),
                    TrustedIssuerCertificates = Store<CertificateTrustList>(Child(security, "TrustedIssuerCertificates")),
                    RejectedCertificateStore = Store<CertificateTrustList>(Child(security, "RejectedCertificateStore")),
                    AutoAcceptUntrustedCertificates = Text(security, "AutoAcceptUntrustedCertificates") == "true"
                };
            }
            XElement server = Child(root, "ServerConfiguration");
            if (server != null)
            {
                configuration.ServerConfiguration = new ServerConfiguration
                {
                    BaseAddresses = new StringCollection(Children(Child(server, "BaseAddresses")).Select(e => e.Value.Trim())),
                    SecurityPolicies = new ServerSecurityPolicyCollection(),
                    UserTokenPolicies = new UserTokenPolicyCollection()
                };
                foreach (XElement policy in Children(Child(server, "SecurityPolicies")))
                    configuration.ServerConfiguration.SecurityPolicies.Add(new ServerSecurityPolicy { SecurityMode = Enum<MessageSecurityMode>(Text(policy, "SecurityMode")) ?? MessageSecurityMode.None, SecurityPolicyUri = Text(policy, "SecurityPolicyUri") });
                foreach (XElement policy in Children(Child(server, "UserTokenPolicies")))
                    configuration.ServerConfiguration.UserTokenPolicies.Add(new UserTokenPolicy { TokenType = Enum<UserTokenType>(Text(policy, "TokenType")) ?? UserTokenType.Anonymous, SecurityPolicyUri = Text(policy, "SecurityPolicyUri") });
            }
            XElement trace = Child(root, "TraceConfiguration");
            if (trace != null)
                configuration.TraceConfiguration = new TraceConfiguration { OutputFilePath = Text(trace, "OutputFilePath"), TraceMasks = int.Parse(Text(trace, "TraceMasks") ?? "0", CultureInfo.InvariantCulture) };
            configuration.Extensions.AddRange(Children(Child(root, "Extensions")));
            return Task.FromResult(configuration);
        }

        /// <summary>
        /// Only the application name, and a base address for non-client types, are checked, and an
        /// empty ApplicationUri is filled from the host and application name. The stack's Validate
        /// also requires a security configuration and loads the application certificate.
        /// </summary>
        public Task Validate(ApplicationType applicationType)
        {
            if (string.IsNullOrEmpty(ApplicationName))
                throw ServiceResultException.Create(StatusCodes.BadConfigurationError, "ApplicationName must be specified.");
            if (applicationType != ApplicationType.Client && (ServerConfiguration == null || ServerConfiguration.BaseAddresses == null || ServerConfiguration.BaseAddresses.Count == 0))
                throw ServiceResultException.Create(StatusCodes.BadConfigurationError, "A server needs at least one base address.");
            if (string.IsNullOrEmpty(ApplicationUri))
                ApplicationUri = Utils.Format("urn:{0}:{1}", Dns.GetHostName(), ApplicationName);
            return Task.FromResult(0);
        }

        /// <summary>
        /// The extension is matched by the type's CLR name alone, whatever its XML namespace, while
        /// the stack matches the qualified XML name taken from the type's data contract.
        /// </summary>
        public T ParseExtension<T>()
        {
            XElement element = Extensions.FirstOrDefault(e => e.Name.LocalName == typeof(T).Name);
            if (element == null)
                return default(T);
            using (XmlReader reader = element.CreateReader())
                return (T)new DataContractSerializer(typeof(T)).ReadObject(reader);
        }

        private static XElement Child(XElement parent, string name) { return parent?.Elements().FirstOrDefault(e => e.Name.LocalName == name); }
        private static IEnumerable<XElement> Children(XElement parent) { return parent == null ? Enumerable.Empty<XElement>() : parent.Elements(); }
        private static string Text(XElement parent, string name) { return Child(parent, name)?.Value.Trim(); }

        private static T? Enum<T>(string text) where T : struct
        {
            T value;
            return text != null && System.Enum.TryParse(Regex.Replace(text, "_[0-9]+$", ""), out value) ? value : (T?)null;
        }

        private static T Store<T>(XElement element) where T : CertificateStoreIdentifier, new()
        {
            return element == null ? null : new T { StoreType = Text(element, "StoreType"), StorePath = Text(element, "StorePath") };
        }
    }

    public class SecurityConfiguration
    {
        public CertificateIdentifier ApplicationCertificate { get; set; }
        public CertificateTrustList TrustedPeerCertificates { get; set; }
        public CertificateTrustList TrustedIssuerCertificates { get; set; }
        public CertificateTrustList RejectedCertificateStore { get; set; }
        public bool AutoAcceptUntrustedCertificates { get; set; }
    }

    public static class CertificateStoreType { public const string Directory = "Directory"; }

    public class CertificateStoreIdentifier
    {
        public string StoreType { get; set; }
        public string StorePath { get; set; }
    }

    public class CertificateIdentifier : CertificateStoreIdentifier { }
    public class CertificateTrustList : CertificateStoreIdentifier { }

    public class TransportConfiguration { }
    public class TransportConfigurationCollection : List<TransportConfiguration> { }
    public class TransportQuotas { public int OperationTimeout { get; set; } }

    public class ServerConfiguration
    {
        public StringCollection BaseAddresses { get; set; }
        public ServerSecurityPolicyCollection SecurityPolicies { get; set; }
        public UserTokenPolicyCollection UserTokenPolicies { get; set; }
    }

    public class ServerSecurityPolicy
    {
        public MessageSecurityMode SecurityMode { get; set; }
        public string SecurityPolicyUri { get; set; }
    }

    public class ServerSecurityPolicyCollection : List<ServerSecurityPolicy> { }

    public class UserTokenPolicy
    {
        public UserTokenType TokenType { get; set; }
        public string SecurityPolicyUri { get; set; }
    }

    public class UserTokenPolicyCollection : List<UserTokenPolicy> { }

    public class TraceConfiguration
    {
        public string OutputFilePath { get; set; }
        public int TraceMasks { get; set; }
        /// <summary>
        /// Only the mask is applied. The stack's ApplySettings also sends the trace to
        /// OutputFilePath, which is ignored here.
        /// </summary>
        public void ApplySettings() { Utils.SetTraceMask(TraceMasks); }
    }

    public class ApplicationDescription
    {
        public StringCollection DiscoveryUrls { get; set; }
    }

    public class EndpointDescription
    {
        public string EndpointUrl { get; set; }
        public ApplicationDescription Server { get; set; }
        public MessageSecurityMode SecurityMode { get; set; }
        public string SecurityPolicyUri { get; set; }
    }

    public class EndpointDescriptionCollection : List<EndpointDescription> { }

    public abstract class UserIdentityToken { }
    public class AnonymousIdentityToken : UserIdentityToken { }

    public class UserNameIdentityToken : UserIdentityToken
    {
        public string UserName { get; set; }
        public string DecryptedPassword { get; set; }
    }

    public class X509IdentityToken : UserIdentityToken { public X509Certificate2 Certificate { get; set; } }
    public class IssuedIdentityToken : UserIdentityToken { }

    public interface IUserIdentity
    {
        string DisplayName { get; }
    }

    public class UserIdentity : IUserIdentity
    {
        private readonly UserIdentityToken m_token;

        public UserIdentity() { m_token = new AnonymousIdentityToken(); DisplayName = "Anonymous"; }
        public UserIdentity(string username, string password) : this(new UserNameIdentityToken { UserName = username, DecryptedPassword = password }) { }
        public UserIdentity(UserNameIdentityToken token) { m_token = token; DisplayName = token.UserName; }
        public UserIdentity(X509IdentityToken token) { m_token = token; DisplayName = token.Certificate?.Subject; }
        public UserIdentity(IssuedIdentityToken token) { m_token = token; DisplayName = "Issued Token"; }

        public string DisplayName { get; private set; }
        public UserIdentityToken GetIdentityToken() { return m_token; }
    }

    public class CertificateValidator
    {
        private readonly List<X509Certificate2> m_trusted = new List<X509Certificate2>();

        public void Update(CertificateTrustList issuerStore, CertificateTrustList trustedStore, CertificateTrustList rejectedStore)
        {
            lock (m_trusted)
            {
                m_trusted.Clear();
                foreach (CertificateTrustList store in new[] { issuerStore, trustedStore })
                {
                    string path = store == null ? null : Utils.ReplaceSpecialFolderNames(store.StorePath);
                    if (path != null && Directory.Exists(path))
                        m_trusted.AddRange(Directory.GetFiles(path, "*.der", SearchOption.AllDirectories).Select(f => new X509Certificate2(f)));
                }
            }
        }

        /// <summary>
        /// A certificate passes if its thumbprint matches a trusted file, or if a trusted subject
        /// equals its issuer and X509Certificate2.Verify accepts it. There is no
        /// CertificateValidation event for the application to accept an untrusted certificate, as
        /// the stack's validator has.
        /// </summary>
        public void Validate(X509Certificate2 certificate)
        {
            lock (m_trusted)
            {
                if (!m_trusted.Any(c => c.Thumbprint == certificate.Thumbprint || (Utils.CompareDistinguishedName(c.Subject, certificate.Issuer) && certificate.Verify())))
                    throw new ServiceResultException(StatusCodes.BadCertificateUntrusted);
            }
        }
    }

    public static class Utils
    {
        private static int s_traceMask = TraceMasks.Error;

        public static readonly string[] DiscoveryUrls = { "opc.tcp://{0}:4840", "https://{0}:4843", "http://{0}/UADiscovery" };

        public static class TraceMasks
        {
            public const int Error = 0x1;
            public const int Information = 0x2;
            public const int OperationDetail = 0x40;
        }

        public static void SetTraceMask(int mask) { s_traceMask = mask; }

        public static void Trace(string format, params object[] args) { Trace(TraceMasks.Information, format, args); }

        /// <summary>
        /// Output goes only to System.Diagnostics.Trace, never to a trace file as in the stack.
        /// </summary>
        public static void Trace(int traceMask, string format, params object[] args)
        {
            if ((traceMask & s_traceMask) == 0)
                return;
            string message = format;
            try { message = string.Format(CultureInfo.InvariantCulture, format, args); } catch (FormatException) { }
            System.Diagnostics.Trace.WriteLine(message);
        }

        public static string Format(string format, params object[] args) { return string.Format(CultureInfo.InvariantCulture, format, args); }

        /// <summary>
        /// Only %CommonApplicationData% is expanded, while the stack's version also resolves other
        /// special folder names.
        /// </summary>
        public static string ReplaceSpecialFolderNames(string path)
        {
            return path?.Replace("%CommonApplicationData%", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)).Replace('\\', Path.DirectorySeparatorChar);
        }

        public static string GetAssemblySoftwareVersion() { return typeof(Utils).Assembly.GetName().Version.ToString(3); }
        public static string GetAssemblyBuildNumber() { return typeof(Utils).Assembly.GetName().Version.Build.ToString(CultureInfo.InvariantCulture); }
        public static DateTime GetAssemblyTimestamp() { return File.GetLastWriteTimeUtc(typeof(Utils).Assembly.Location); }

        public static TimeZoneDataType GetTimeZoneInfo()
        {
            TimeZoneInfo zone = TimeZoneInfo.Local;
            DateTime now = DateTime.Now;
            return new TimeZoneDataType { Offset = (short)zone.GetUtcOffset(now).TotalMinutes, DaylightSavingInOffset = zone.IsDaylightSavingTime(now) };
        }

        public static bool CompareDistinguishedName(string name1, string name2)
        {
            Func<string, string> normalize = n => string.Join(",", (n ?? "").Split(',').Select(p => p.Trim().ToUpperInvariant()).OrderBy(p => p));
            return normalize(name1) == normalize(name2);
        }

        public static bool HasApplicationURN(X509Certificate2 certificate)
        {
            X509Extension alternateName = certificate.Extensions["2.5.29.17"];
            return alternateName != null && alternateName.Format(false).IndexOf("urn:", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}

namespace Opc.Ua.Configuration
{
    public class ApplicationInstance
    {
        public ApplicationType ApplicationType { get; set; }
        public string ConfigSectionName { get; set; }
        public Type ConfigurationType { get; set; }
        public ApplicationConfiguration ApplicationConfiguration { get; set; }

        public static void FixupAppConfig(ApplicationConfiguration configuration)
        {
            StringCollection addresses = configuration.ServerConfiguration?.BaseAddresses;
            for (int ii = 0; addresses != null && ii < addresses.Count; ii++)
                addresses[ii] = Regex.Replace(addresses[ii], "//localhost([:/])", "//" + Dns.GetHostName() + "$1", RegexOptions.IgnoreCase);
        }

        public async Task<ApplicationConfiguration> LoadApplicationConfiguration(bool silent)
        {
            string file = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), ConfigSectionName + ".Config.xml");
            ApplicationConfiguration = await ApplicationConfiguration.Load(new FileInfo(file), ApplicationType, ConfigurationType);
            return ApplicationConfiguration;
        }

        /// <summary>
        /// Succeeds whenever a configuration is loaded, with no certificate found, created or
        /// checked. The stack's version finds or creates the application instance certificate and
        /// checks its key size.
        /// </summary>
        public Task<bool> CheckApplicationInstanceCertificate(bool silent, ushort minimumKeySize, ushort lifeTimeInMonths)
        {
            if (ApplicationConfiguration == null)
                return Task.FromException<bool>(ServiceResultException.Create(StatusCodes.BadConfigurationError, "The application configuration is not loaded."));
            return Task.FromResult(true);
        }

        public Task Start(Opc.Ua.Server.ServerBase server)
        {
            server.Start(ApplicationConfiguration);
            return Task.FromResult(0);
        }
    }
}
