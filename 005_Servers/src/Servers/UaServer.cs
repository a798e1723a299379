/*
 * Provides an abstract OPC UA server base. The file-path and port Start overloads both end in the
 * configuration overload, which fixes up, validates and checks the instance certificate before
 * starting this object; the port overload first builds a default configuration. During startup,
 * CreateResourceManager registers node state classes found by reflection, and OnServerStarted
 * attaches the impersonation handler, which checks user name, certificate and issued tokens
 * through virtual hooks. ActivateSession, Browse, Read, Write and Publish each run a license check
 * that throws BadLicenseExpired. User certificates go through a lazily built validator whose
 * stores come from the ServerToolkitConfiguration extension.
 */
using System;
using System.IO;
using System.IdentityModel.Selectors;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using Opc.Ua;
using Opc.Ua.Server;
using Opc.Ua.Configuration;

namespace Calrito.Opc.Ua.Server
{
    #region ServerToolkitConfiguration class

    /// <summary>
    /// Extended server configuration section.
    /// </summary>
    [DataContract(Namespace = Namespaces.OpcUaConfig)]
    public class ServerToolkitConfiguration
    {
        #region Constructors

        /// <summary>
        /// The default constructor.
        /// </summary>
        public ServerToolkitConfiguration()
        {
            // These three directory stores for issuer, trusted and rejected user certificates are
            // set only when an object is built by this constructor, such as the fallback created
            // in UaServer.ServerToolkitConfiguration.
            TrustedIssuerUserCertificateStore = new CertificateTrustList { StoreType = CertificateStoreType.Directory, StorePath = @"%CommonApplicationData%\Softing\OpcUaNetStandardToolkit\pki\issuerUser" };
            TrustedUserCertificateStore = new CertificateTrustList { StoreType = CertificateStoreType.Directory, StorePath = @"%CommonApplicationData%\Softing\OpcUaNetStandardToolkit\pki\trustedUser" };
            RejectedUserCertificateStore = new CertificateTrustList { StoreType = CertificateStoreType.Directory, StorePath = @"%CommonApplicationData%\Softing\OpcUaNetStandardToolkit\pki\rejectedUser" };
        }
        #endregion
        #region Public Properties
        /// <summary>
        /// Gets or sets the trusted issuer user certificate store.
        /// </summary>
        /// <value>
        /// The trusted user certificate issuer store.
        /// </value>
        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 1)]
        public CertificateTrustList TrustedIssuerUserCertificateStore { get; set; }

        /// <summary>
        /// Gets or sets the trusted user certificate store.
        /// </summary>
        /// <value>
        /// The trusted user certificate store.
        /// </value>
        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 2)]
        public CertificateTrustList TrustedUserCertificateStore { get; set; }

        /// <summary>
        /// Gets or sets the rejected user certificate store.
        /// </summary>
        /// <value>
        /// The rejected user certificate store.
        /// </value>
        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 3)]
        public CertificateTrustList RejectedUserCertificateStore { get; set; }

        #endregion
    }
    #endregion
    #region UaServer class
    /// <summary>
    /// A general server base to be used to create OPC UA applications.
    /// </summary>
    public abstract class UaServer : StandardServer
    {
        #region Private Members

        /// <summary>
        /// Filled on the first read of the ServerToolkitConfiguration property and never refreshed,
        /// so later changes to the base configuration are not seen through it.
        /// </summary>
        private ServerToolkitConfiguration m_serverToolkitConfiguration;
        /// <summary>
        /// Built on the first user certificate check from the stores in ServerToolkitConfiguration;
        /// those stores are read only that once.
        /// </summary>
        private CertificateValidator m_userCertificateValidator;

        #endregion
        #region Constructors
        /// <summary>
        /// Initializes an instance of the <see cref="UaServer"/> class.
        /// </summary>
        public UaServer() : base()
        {
            // LoadServerProperties reads ManufacturerName each time it runs, so this is the value
            // it reports unless a caller replaces it first.
            ManufacturerName = "Calrito";
        }
        #endregion
        #region Public Properties

        /// <summary>
        /// Republishes the base server's configuration; LoadServerProperties and the
        /// ServerToolkitConfiguration property both read it.
        /// </summary>
        public ApplicationConfiguration Configuration { get { return base.Configuration; } }

        public ServerToolkitConfiguration ServerToolkitConfiguration
        {
            get
            {
                // On first read the toolkit extension is parsed from the base configuration; when
                // there is no configuration or no such extension, a default instance is used.
                // Whatever is found first is cached, so reading this before a configuration exists
                // pins the defaults for the life of the object.
                if (m_serverToolkitConfiguration == null && base.Configuration != null)
                {
                    m_serverToolkitConfiguration = base.Configuration.ParseExtension<ServerToolkitConfiguration>();
                }
                if (m_serverToolkitConfiguration == null)
                {
                    m_serverToolkitConfiguration = new Server.ServerToolkitConfiguration();
                }
                return m_serverToolkitConfiguration;
            }
        }

        public string ManufacturerName { get; set; }

        #endregion
        #region Public Methods

        /// <summary>
        /// Starts the server using the configuration file path.
        /// </summary>
        public async Task Start(string configFilePath)
        {
            if (configFilePath == null)
            {
                throw new ArgumentNullException("configFilePath");
            }

            // Loads the file as a server configuration and hands it to the
            // ApplicationConfiguration overload, which does all validation and the actual start.
            ApplicationConfiguration configuration = await ApplicationConfiguration.Load(new FileInfo(configFilePath), ApplicationType.Server, typeof(ApplicationConfiguration));
            await Start(configuration);
        }

        /// <summary>
        /// Start the server using the supplied application configuration.
        /// </summary>
        public async Task Start(ApplicationConfiguration applicationConfiguration)
        {
            if (applicationConfiguration == null)
            {
                throw new ArgumentNullException("applicationConfiguration");
            }

            // check validity of configuration
            var applicationInstance = new ApplicationInstance();
            // The ApplicationInstance only carries the type and the supplied configuration, so the
            // certificate check and Start below work on that same object.
            applicationInstance.ApplicationType = ApplicationType.Server;
            applicationInstance.ConfigurationType = typeof(ApplicationConfiguration);
            applicationInstance.ApplicationConfiguration = applicationConfiguration;

            // Fixup runs before tracing and validation, so both see the configuration as
            // FixupAppConfig leaves it.
            ApplicationInstance.FixupAppConfig(applicationConfiguration);

            // Trace settings are applied before Validate and the certificate check; without a
            // TraceConfiguration this step is skipped and tracing stays as it was.
            if (applicationConfiguration.TraceConfiguration != null)
            {
                applicationConfiguration.TraceConfiguration.ApplySettings();
            }

            // Validation and the instance certificate check are awaited in this order and both
            // must finish before Start; an exception from either ends this method and the server
            // is never started.
            await applicationConfiguration.Validate(applicationInstance.ApplicationType);
            await applicationInstance.CheckApplicationInstanceCertificate(false, (ushort) 0, (ushort) 12);

            // This object is the server instance started with the configuration prepared above.
            await applicationInstance.Start(this);
        }

        /// <summary>
        /// Starts the server with a default configuration on the specified port.
        /// </summary>
        public async Task Start(uint portNumber, ServerSecurityPolicyCollection securityPolicies = null, UserTokenPolicyCollection userTokenPolicies = null)
        {
            string serverName = this.GetType().Name;
            var serverConfiguration = new ApplicationConfiguration
            {
                ApplicationName = serverName,
                ApplicationType = ApplicationType.Server,
                ApplicationUri = $"urn:localhost:{@"Calrito"}:{@"UANETStandardToolkit"}:{serverName}",
                TransportConfigurations = new TransportConfigurationCollection(),
                TransportQuotas = new TransportQuotas { OperationTimeout = 15000 },
                ServerConfiguration = new ServerConfiguration
                {
                    BaseAddresses = new StringCollection { $"opc.tcp://localhost:{portNumber}/{serverName}" }
                },
                TraceConfiguration = new TraceConfiguration
                {
                    OutputFilePath = String.Format(@"%CommonApplicationData%\Softing\OpcUaNetStandardToolkit\logs\{0}.log", serverName),
                    TraceMasks = 519
                },
                SecurityConfiguration = new SecurityConfiguration()
                {
                    ApplicationCertificate = new CertificateIdentifier()
                    {
                        StoreType = CertificateStoreType.Directory,
                        StorePath = String.Format(@"%CommonApplicationData%\Softing\OpcUaNetStandardToolkit\pki\own", serverName)
                    },
                    TrustedPeerCertificates = new CertificateTrustList { StoreType = CertificateStoreType.Directory, StorePath = String.Format(@"%CommonApplicationData%\Softing\OpcUaNetStandardToolkit\pki\trusted", serverName) },
                    TrustedIssuerCertificates = new CertificateTrustList { StoreType = CertificateStoreType.Directory, StorePath = String.Format(@"%CommonApplicationData%\Softing\OpcUaNetStandardToolkit\pki\issuer", serverName) },
                    RejectedCertificateStore = new CertificateTrustList { StoreType = CertificateStoreType.Directory, StorePath = String.Format(@"%CommonApplicationData%\Softing\OpcUaNetStandardToolkit\pki\rejected", serverName) },
                    AutoAcceptUntrustedCertificates = true
                }
            };

            // A null argument selects three policies: no security, then Sign and SignAndEncrypt
            // with Basic256Sha256; a supplied collection is used as it is, even when empty.
            if (securityPolicies == null)
            {
                serverConfiguration.ServerConfiguration.SecurityPolicies = new ServerSecurityPolicyCollection()
                {
                    new ServerSecurityPolicy()
                    {
                        SecurityMode = MessageSecurityMode.None,
                        SecurityPolicyUri = SecurityPolicies.None
                    },
                    new ServerSecurityPolicy()
                    {
                        SecurityMode = MessageSecurityMode.Sign,
                        SecurityPolicyUri = SecurityPolicies.Basic256Sha256
                    },
                    new ServerSecurityPolicy()
                    {
                        SecurityMode = MessageSecurityMode.SignAndEncrypt,
                        SecurityPolicyUri = SecurityPolicies.Basic256Sha256
                    }
                };
            }
            else
            {
                serverConfiguration.ServerConfiguration.SecurityPolicies = securityPolicies;
            }

            // Likewise null yields anonymous, user name and certificate tokens, the latter two
            // tied to Basic256Sha256; a supplied collection replaces them entirely.
            if (userTokenPolicies == null)
            {
                serverConfiguration.ServerConfiguration.UserTokenPolicies = new UserTokenPolicyCollection()
                {
                    new UserTokenPolicy()
                    {
                        TokenType = UserTokenType.Anonymous,
                        SecurityPolicyUri = SecurityPolicies.None
                    },
                    new UserTokenPolicy()
                    {
                        TokenType = UserTokenType.UserName,
                        SecurityPolicyUri = SecurityPolicies.Basic256Sha256
                    },
                    new UserTokenPolicy()
                    {
                        TokenType = UserTokenType.Certificate,
                        SecurityPolicyUri = SecurityPolicies.Basic256Sha256
                    }
                };
            }
            else
            {
                serverConfiguration.ServerConfiguration.UserTokenPolicies = userTokenPolicies;
            }
            // From here the generated configuration takes the same fixup, validation and
            // certificate path as a loaded one.
            await Start(serverConfiguration);
        }
        #endregion
        #region StandardServer methods
        /// <summary>
        /// Loads the properties that describe the server.
        /// </summary>
        protected override ServerProperties LoadServerProperties()
        {
            // Built fresh on each call from ManufacturerName and the current Configuration, so it
            // throws a NullReferenceException if Configuration is null; version, build number and
            // build date come from assembly metadata through Utils.
            return new ServerProperties
            {
                ManufacturerName = ManufacturerName,
                ProductName = Configuration.ApplicationName,
                ProductUri = Configuration.ProductUri,
                SoftwareVersion = Utils.GetAssemblySoftwareVersion(),
                BuildNumber = Utils.GetAssemblyBuildNumber(),
                BuildDate = Utils.GetAssemblyTimestamp()
            };
        }

        /// <summary>
        /// Creates the resource manager for the server.
        /// </summary>
        protected override ResourceManager CreateResourceManager(IServerInternal server, ApplicationConfiguration configuration)
        {
            // Types are registered under the server lock before the base creates the resource
            // manager, so the node state factory already knows them at that point. With no
            // assembly given, each scan uses the assembly that defines BaseVariableState or
            // BaseObjectState.
            lock (Lock)
            {
                RegisterTypes();
            }
            return base.CreateResourceManager(server, configuration);
        }

        /// <summary>
        /// Called after the server has been started.
        /// </summary>
        protected override void OnServerStarted(IServerInternal server)
        {
            // Attached once the base start logic has run; from then on each identity a client
            // presents goes through SessionManager_ImpersonateUser.
            base.OnServerStarted(server);
            server.SessionManager.ImpersonateUser += new ImpersonateEventHandler(SessionManager_ImpersonateUser);
        }

        /// <summary>
        /// Protected so subclasses can register node state classes from their own assembly;
        /// variable types are registered before object types, and null selects the assemblies of
        /// the base state types.
        /// </summary>
        protected void RegisterTypes(Assembly library = null)
        {
            RegisterKnownVariableTypes(library);
            RegisterKnownObjectTypes(library);
        }

        #region Private Methods

        /// <summary>
        /// Registers the known type definitions.
        /// </summary>
        private void RegisterKnownVariableTypes(Assembly library = null)
        {
            try
            {
                Type baseVariableType = typeof(BaseVariableState);
                if (library == null)
                    library = baseVariableType.GetTypeInfo().Assembly;

                // Abstract and open generic classes cannot be instantiated and are skipped. Every
                // other subclass of BaseVariableState is created with a fresh BaseObjectState as
                // its argument, only to ask for its default type definition id; a null NodeId
                // skips the class, any other id is mapped to it in the node state factory.
                var nodeFactories = library.GetTypes().Where(t => baseVariableType.IsAssignableFrom(t));
                foreach (var nodeFactory in nodeFactories)
                {
                    if (!nodeFactory.GetTypeInfo().IsAbstract && !nodeFactory.GetTypeInfo().ContainsGenericParameters)
                    {
                        // A class without a constructor accepting that single argument makes
                        // CreateInstance throw; the catch below then ends the whole scan, leaving
                        // the remaining classes unregistered.
                        var instance = Activator.CreateInstance(nodeFactory, new BaseObjectState(null)) as BaseVariableState;
                        NodeId nodeId = instance.GetDefaultTypeDefinitionId(ServerInternal.DefaultSystemContext);
                        if (!nodeId.IsNullNodeId)
                        {
                            ServerInternal.DefaultSystemContext.NodeStateFactory.RegisterType(nodeId, nodeFactory);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are traced and not rethrown, so server start continues with whatever was
                // registered before the failure.
                Utils.Trace(Utils.TraceMasks.Error, "UaServer.RegisterKnownVariableTypes", new object[] { String.Format("Unexpected error RegisterKnownVariableTypes : {0}", e.Message) });
            }
        }

        /// <summary>
        /// Registers the known type definitions.
        /// </summary>
        private void RegisterKnownObjectTypes(Assembly library = null)
        {
            try
            {

                Type baseObjectStateType = typeof(BaseObjectState);
                if (library == null)
                    library = baseObjectStateType.GetTypeInfo().Assembly;
                // Same scan as for variables, applied to BaseObjectState subclasses and with the
                // same abort-on-first-exception behaviour.
                var nodeFactories = library.GetTypes().Where(t => baseObjectStateType.IsAssignableFrom(t));
                foreach (var nodeFactory in nodeFactories)
                {
                    // ServerObjectState is never instantiated or registered by this scan.
                    if (nodeFactory != typeof(ServerObjectState))
                    {
                        if (!nodeFactory.GetTypeInfo().IsAbstract && !nodeFactory.GetTypeInfo().ContainsGenericParameters)
                        {
                            var instance = Activator.CreateInstance(nodeFactory, new BaseObjectState(null)) as BaseObjectState;
                            NodeId nodeId = instance.GetDefaultTypeDefinitionId(ServerInternal.DefaultSystemContext);
                            if (!nodeId.IsNullNodeId)
                            {
                                ServerInternal.DefaultSystemContext.NodeStateFactory.RegisterType(nodeId, nodeFactory);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Utils.Trace(Utils.TraceMasks.Error, "UaServer.RegisterKnownObjectTypes", new object[] { String.Format("Unexpected error RegisterKnownObjectTypes : {0}", e.Message) });
            }
        }
        #endregion
        #region Session Handling
        /// <summary>
        /// Activates a session if the license is valid.
        /// </summary>
        public override ResponseHeader ActivateSession(RequestHeader requestHeader, SignatureData clientSignature, SignedSoftwareCertificateCollection clientSoftwareCertificates, StringCollection localeIds, ExtensionObject userIdentityToken, SignatureData userTokenSignature, out byte[] serverNonce, out StatusCodeCollection results, out DiagnosticInfoCollection diagnosticInfos)
        {
            // Every call checks the license afresh; a failed check raises License.DemoModeExpired,
            // traces, and rejects activation with BadLicenseExpired before any base processing.
            if (!Private.License.IsLicensed(Calrito.Opc.Ua.Server.Private.LicenseFeature.Server))
            {
                Utils.Trace(Utils.TraceMasks.Error, "Calrito.Opc.Ua.Server.UaServer : {0}", new object[] { "Service call rejected. Demo Mode expired!" });
                // service rejected if not activated
                throw new ServiceResultException(StatusCodes.BadLicenseExpired);
            }

            return base.ActivateSession(requestHeader: requestHeader, clientSignature: clientSignature, clientSoftwareCertificates: clientSoftwareCertificates, localeIds: localeIds, userIdentityToken: userIdentityToken, userTokenSignature: userTokenSignature, serverNonce: out serverNonce, results: out results, diagnosticInfos: out diagnosticInfos);
        }
        #endregion
        #region View Service
        /// <summary>
        /// Returns the references that satisfy the filter criteria specified by the view.
        /// </summary>
        public override ResponseHeader Browse(RequestHeader requestHeader, ViewDescription view, uint requestedMaxReferencesPerNode, BrowseDescriptionCollection nodesToBrowse, out BrowseResultCollection results, out DiagnosticInfoCollection diagnosticInfos)
        {
            // controls usage of license
            if (!Private.License.IsLicensed(Calrito.Opc.Ua.Server.Private.LicenseFeature.Server))
            {
                // Same gate as ActivateSession: the trace and BadLicenseExpired happen before the
                // base is called, so no node is browsed and no partial result is returned.
                Utils.Trace(Utils.TraceMasks.Error, "Calrito.Opc.Ua.Server.UaServer : {0}", new object[] { "Service call rejected. Demo Mode expired!" });
                // service rejected if not activated
                throw new ServiceResultException(StatusCodes.BadLicenseExpired);
            }


            return base.Browse(requestHeader: requestHeader, view: view, requestedMaxReferencesPerNode: requestedMaxReferencesPerNode, nodesToBrowse: nodesToBrowse, results: out results, diagnosticInfos: out diagnosticInfos);
        }
        #endregion
        #region Attribute Services
        /// <summary>
        /// Reads the values for a set of attributes for a set of nodes.
        /// </summary>
        /// <remarks>
        /// The client may preform a set of reads in a single request by specifying multiple ReadItem objects.
        /// The server shall process the items read in the order that they appear in the read list. There is
        /// no requirement that read items operate on the same node.
        /// </remarks>
        public override ResponseHeader Read(RequestHeader requestHeader, double maxAge, TimestampsToReturn timestampsToReturn, ReadValueIdCollection nodesToRead, out DataValueCollection results, out DiagnosticInfoCollection diagnosticInfos)
        {
            // controls usage of license
            if (!Private.License.IsLicensed(Calrito.Opc.Ua.Server.Private.LicenseFeature.Server))
            {
                // When unlicensed the whole request fails with one exception instead of per-item
                // status codes, and nothing is read.
                Utils.Trace(Utils.TraceMasks.Error, "Calrito.Opc.Ua.Server.UaServer : {0}", new object[] { "Service call rejected. Demo Mode expired!" });
                // service rejected if not activated
                throw new ServiceResultException(StatusCodes.BadLicenseExpired);
            }


            return base.Read(requestHeader: requestHeader, maxAge: maxAge, timestampsToReturn: timestampsToReturn, nodesToRead: nodesToRead, results: out results, diagnosticInfos: out diagnosticInfos);
        }

        /// <summary>
        /// Writes the values for a set of attributes for a set of nodes.
        /// </summary>
        /// <remarks>
        /// The client may preform writes in a single request by specifying multiple WriteItem objects. The
        /// server shall process the items in the order that they appear in the write list. There is no
        /// requirement that write items operate on the same node. The server shall return an individual status
        /// code for each element in the list.
        /// </remarks>
        public override ResponseHeader Write(RequestHeader requestHeader, WriteValueCollection nodesToWrite, out StatusCodeCollection results, out DiagnosticInfoCollection diagnosticInfos)
        {
            // controls usage of license
            if (!Private.License.IsLicensed(Calrito.Opc.Ua.Server.Private.LicenseFeature.Server))
            {
                // The gate precedes base.Write, so an unlicensed server applies none of the writes
                // and returns no per-item results.
                Utils.Trace(Utils.TraceMasks.Error, "Calrito.Opc.Ua.Server.UaServer : {0}", new object[] { "Service call rejected. Demo Mode expired!" });
                // service rejected if not activated
                throw new ServiceResultException(StatusCodes.BadLicenseExpired);
            }


            return base.Write(requestHeader: requestHeader, nodesToWrite: nodesToWrite, results: out results, diagnosticInfos: out diagnosticInfos);
        }
        #endregion
        #region Subscription Service Set
        /// <summary>
        /// Returns a notification message for a subscription.
        /// </summary>
        public override ResponseHeader Publish(RequestHeader requestHeader, SubscriptionAcknowledgementCollection subscriptionAcknowledgments, out uint subscriptionId, out UInt32Collection availableSequenceNumbers, out bool moreNotifications, out NotificationMessage notificationMessage, out StatusCodeCollection results, out DiagnosticInfoCollection diagnosticInfos)
        {
            // ValidateRequest runs outside the try, so if it throws, neither the diagnostics
            // counting nor OnRequestComplete runs for this request.
            OperationContext context = ValidateRequest(requestHeader, RequestType.Publish);

            try
            {
                Utils.Trace("PUBLISH #{0} RECEIVED. TIME={1:hh:mm:ss.fff}", requestHeader.RequestHandle, requestHeader.Timestamp);

                // The notification message and all out values come from the subscription manager
                // before the license is checked.
                notificationMessage = ServerInternal.SubscriptionManager.Publish(context, subscriptionAcknowledgments, null, out subscriptionId, out availableSequenceNumbers, out moreNotifications, out results, out diagnosticInfos);

                // controls usage of license
                if (!Private.License.IsLicensed(Calrito.Opc.Ua.Server.Private.LicenseFeature.Server))
                {
                    // Unlike the other services, this check follows the subscription manager call,
                    // and its exception passes through the catch below like any other
                    // ServiceResultException.
                    Utils.Trace(Utils.TraceMasks.Error, "Calrito.Opc.Ua.Server.UaServer : {0}", new object[] { "Service call rejected. Demo Mode expired!" });
                    // service rejected if not activated
                    throw new ServiceResultException(StatusCodes.BadLicenseExpired);
                }


                // create the response.
                return CreateResponse(requestHeader, context.StringTable);
            }
            catch (ServiceResultException e)
            {
                // The rejected-request counters are shared diagnostics, so they are updated under
                // DiagnosticsWriteLock; security errors also raise the security counter.
                lock (ServerInternal.DiagnosticsWriteLock)
                {
                    ServerInternal.ServerDiagnostics.RejectedRequestsCount++;

                    if (IsSecurityError(e.StatusCode))
                    {
                        ServerInternal.ServerDiagnostics.SecurityRejectedRequestsCount++;
                    }
                }

                // The exception is translated with the request context before it leaves, and the
                // finally block still completes the request.
                throw TranslateException(context, e);
            }
            finally
            {
                // Runs on success and failure alike once ValidateRequest has passed.
                OnRequestComplete(context);
            }
        }
        #endregion
        #endregion
        #region SessionManager Event Handler

        private void SessionManager_ImpersonateUser(Session session, ImpersonateEventArgs args)
        {
            // Checks the new identity against each token type in turn: user name, then X509, then
            // issued. A failed check throws out of the handler; on success args.Identity is
            // replaced by a UserIdentity built from the token. Any other token type, such as
            // anonymous, leaves args untouched.
            UserNameIdentityToken userNameToken = args.NewIdentity as UserNameIdentityToken;
            if (userNameToken != null)
            {
                VerifyUserNameIdentity(userNameToken);
                args.Identity = new UserIdentity(userNameToken);
                Utils.Trace(Utils.TraceMasks.OperationDetail, "UaServer.ImpersonateUser", new object[] { String.Format("UserName Token Accepted: {0}", args.Identity.DisplayName) });
            }
            else
            {
                X509IdentityToken x509Token = args.NewIdentity as X509IdentityToken;
                if (x509Token != null)
                {
                    VerifyCertificateIdentity(x509Token.Certificate);
                    args.Identity = new UserIdentity(x509Token);
                    Utils.Trace(Utils.TraceMasks.OperationDetail, "UaServer.ImpersonateUser", new object[] { String.Format("X509 Token Accepted: {0}", args.Identity.DisplayName) });
                }
                else
                {
                    IssuedIdentityToken issuedToken = args.NewIdentity as IssuedIdentityToken;
                    if (issuedToken != null)
                    {
                        VerifyIssuedIdentity(issuedToken);
                        args.Identity = new UserIdentity(issuedToken);
                        Utils.Trace(Utils.TraceMasks.OperationDetail, "UaServer.ImpersonateUser", new object[] { String.Format("IssuedIdentity Token Accepted: {0}", args.Identity.DisplayName) });
                        return;
                    }
                }
            }
        }
        #endregion
        #region User Validation Methods
        private void VerifyUserNameIdentity(UserNameIdentityToken userNameToken)
        {
            // The order of checks sets the status code: an empty name gives
            // BadIdentityTokenInvalid whatever the password, a user "op" with an empty password
            // gives BadIdentityTokenRejected, and only non-empty pairs reach ValidateUserPassword,
            // where false becomes BadUserAccessDenied.
            if (String.IsNullOrEmpty(userNameToken.UserName))
            {
                throw ServiceResultException.Create(StatusCodes.BadIdentityTokenInvalid, "Security token is not a valid username token. An empty username is not accepted.");
            }

            if (String.IsNullOrEmpty(userNameToken.DecryptedPassword))
            {
                throw ServiceResultException.Create(StatusCodes.BadIdentityTokenRejected, "Security token is not a valid username token. An empty password is not accepted.");
            }

            if (!ValidateUserPassword(userNameToken.UserName, userNameToken.DecryptedPassword))
            {
                throw ServiceResultException.Create(StatusCodes.BadUserAccessDenied, "Invalid username or password.");
            }
        }

        private void VerifyCertificateIdentity(X509Certificate2 userCertificate)
        {
            // The base ValidateUserCertificate either returns true or throws its own exception, so
            // this message is thrown only when an override returns false.
            if (!ValidateUserCertificate(userCertificate))
            {
                throw ServiceResultException.Create(StatusCodes.BadIdentityTokenRejected, "Invalid user certificate.");
            }
        }

        private void VerifyIssuedIdentity(IssuedIdentityToken issuedIdentityToken)
        {
            // The base ValidateIssuedIdentity returns true, so issued tokens pass here unless a
            // subclass overrides it.
            if (!ValidateIssuedIdentity(issuedIdentityToken))
            {
                throw ServiceResultException.Create(StatusCodes.BadIdentityTokenRejected, "Invalid user identity token.");
            }
        }

        /// <summary>
        /// The base implementation returns true for every pair; overrides receive only non-empty
        /// names and passwords, since VerifyUserNameIdentity checks those first.
        /// </summary>
        protected virtual bool ValidateUserPassword(string userName, string password)
        {
            return true;
        }

        /// <summary>
        /// Validates the specified user certificate.
        /// </summary>
        protected virtual bool ValidateUserCertificate(X509Certificate2 userCertificate)
        {
            try
            {
                // The validator is built once from the three user stores of
                // ServerToolkitConfiguration and reused for every later certificate.
                if (m_userCertificateValidator == null)
                {
                    m_userCertificateValidator = new CertificateValidator();
                    m_userCertificateValidator.Update(ServerToolkitConfiguration.TrustedIssuerUserCertificateStore, ServerToolkitConfiguration.TrustedUserCertificateStore, ServerToolkitConfiguration.RejectedUserCertificateStore);
                }
                // Validate throws on a certificate the validator does not accept; that exception
                // is caught below and reported as untrusted.
                m_userCertificateValidator.Validate(userCertificate);
                // check if self signed
                if (Utils.CompareDistinguishedName(userCertificate.Subject, userCertificate.Issuer))
                {
                    // A self-signed certificate, whose subject equals its issuer, that carries an
                    // application URN is rejected even after passing validation; this is the only
                    // path that leads to BadIdentityTokenInvalid below.
                    if (Utils.HasApplicationURN(userCertificate))
                    {
                        // reject self signed certificate with an ApplicationUri
                        throw new ServiceResultException(StatusCodes.BadCertificateUseNotAllowed);
                    }
                }
                // Reached only when every check passes; failures never return false but always
                // throw.
                return true;
            }
            catch (Exception e)
            {
                TranslationInfo info;
                // Every failure is rethrown as a ServiceResultException carrying an en-US
                // localized message with the certificate subject and the product URI from
                // LoadServerProperties. BadCertificateUseNotAllowed, raised above for self-signed
                // certificates with an application URN, becomes BadIdentityTokenInvalid with key
                // InvalidCertificate; anything else becomes BadIdentityTokenRejected with key
                // UntrustedCertificate.
                StatusCode result = StatusCodes.BadIdentityTokenRejected;
                ServiceResultException se = e as ServiceResultException;
                if (se != null && se.StatusCode == StatusCodes.BadCertificateUseNotAllowed)
                {
                    info = new TranslationInfo("InvalidCertificate", "en-US", "'{0}' is an invalid user certificate.", userCertificate.Subject);
                    result = StatusCodes.BadIdentityTokenInvalid;
                }
                else
                {
                    info = new TranslationInfo("UntrustedCertificate", "en-US", "'{0}' is not a trusted user certificate.", userCertificate.Subject);
                }

                throw new ServiceResultException(new ServiceResult(result, info.Key, LoadServerProperties().ProductUri, new LocalizedText(info)));
            }
        }

        /// <summary>
        /// The base implementation accepts every issued token, and it is the only check
        /// VerifyIssuedIdentity applies.
        /// </summary>
        protected virtual bool ValidateIssuedIdentity(IssuedIdentityToken issuedIdentityToken)
        {
            return true;
        }
        #endregion
    }
    #endregion
}
