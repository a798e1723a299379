/*
 * Gives the admin application's user-facing texts by name, reading every one from the
 * StringResources class at the moment it is asked for. XMLTextToString converts an element name
 * taken from configuration or status data into a display label through a fixed switch. The
 * read-only properties after it each pass one StringResources entry straight through. Nothing is
 * cached and no state is kept, so the members can be called in any order from any caller. Any text
 * that needs values filled in is completed at the call site, because nothing here formats text.
 */
namespace WindowsGatewayAdmin
{
    /// <summary>
    /// Static, with no fields, so there is no instance to create and nothing to initialise before
    /// use. Each member is a thin view onto StringResources. Adding a text means adding a
    /// StringResources entry and a getter here. Referring to a StringResources member that does not
    /// exist fails at compile time, not at run time.
    /// </summary>
    public static class Strings
    {
        /// <summary>
        /// Maps a known element name to its label by exact, case-sensitive string comparison.
        /// "Loglevel" matches but "LogLevel" does not. Unknown names fall through to the empty
        /// string. A null argument matches no case label, so it also returns "" rather than
        /// throwing. Callers can check for an empty result to tell an unmapped name from a mapped
        /// one.
        /// </summary>
        public static string XMLTextToString(string xmlNodeName)
        {
            // Starting from "" means the default branch only has to break, and the method never
            // returns null, even for input it does not recognise.
            string translation = "";
            // The keys are compared as literal strings. Renaming an element or a key on one side
            // without the other gives no compile error; the lookup quietly returns "" instead. The
            // compiler does reject a duplicate case label, so each key can map to only one text.
            switch (xmlNodeName)
            {
                // Most keys read the StringResources member of the same name with "Str" put in
                // front. The exceptions are "DataType", "DestinationDataValues" and
                // "CommunicationActive", noted where they occur.
                case "BACnetIni":
                    {
                        translation = StringResources.StrBACnetIni;
                        break;
                    }
                case "BACnetClientPoll":
                    {
                        translation = StringResources.StrBACnetClientPoll;
                        break;
                    }
                case "BACnetClientPollInterval":
                    {
                        translation = StringResources.StrBACnetClientPollInterval;
                        break;
                    }
                case "BACnetClientDeviceId":
                    {
                        translation = StringResources.StrBACnetClientDeviceId;
                        break;
                    }
                case "ConfigurationPath":
                    {
                        translation = StringResources.StrConfigurationPath;
                        break;
                    }
                // Returns the same resource as the StrLoglevel property further down, so a label
                // built from the element name and one built from the property show the same text.
                case "Loglevel":
                    {
                        translation = StringResources.StrLoglevel;
                        break;
                    }
                case "HTTPPort":
                    {
                        translation = StringResources.StrHTTPPort;
                        break;
                    }
                case "BACnetClientSettings":
                    {
                        translation = StringResources.StrBACnetClientSettings;
                        break;
                    }
                case "ObjectConfigurationPatterns":
                    {
                        translation = StringResources.StrObjectConfigurationPatterns;
                        break;
                    }
                case "DataValueConfigurationPatterns":
                    {
                        translation = StringResources.StrDataValueConfigurationPatterns;
                        break;
                    }
                // "ObjectsCount" and "DataValuesCount" read the same entries as the
                // StrObjectsCount and StrDataValuesCount properties, so both paths stay in step if
                // the resource text changes.
                case "ObjectsCount":
                    {
                        translation = StringResources.StrObjectsCount;
                        break;
                    }
                case "DataValuesCount":
                    {
                        translation = StringResources.StrDataValuesCount;
                        break;
                    }
                case "DisplayName":
                    {
                        translation = StringResources.StrDisplayName;
                        break;
                    }
                case "IsWritableFromDestination":
                    {
                        translation = StringResources.StrIsWritableFromDestination;
                        break;
                    }
                case "WritePriority":
                    {
                        translation = StringResources.StrWritePriority;
                        break;
                    }
                // The key "DataType" resolves to StrOPCDataType, not to a member called
                // StrDataType. Searching the resources by key name alone will not find this
                // mapping.
                case "DataType":
                    {
                        translation = StringResources.StrOPCDataType;
                        break;
                    }
                // "DestinationDataValues" maps to StrOPCDestinationDataValues. "DestDataValues"
                // further down is a separate key with its own resource, so the two labels can
                // differ.
                case "DestinationDataValues":
                    {
                        translation = StringResources.StrOPCDestinationDataValues;
                        break;
                    }
                // "SourceDataValues" and "DestDataValues" each have their own entry. Neither
                // shares text with "DestinationDataValues".
                case "SourceDataValues":
                    {
                        translation = StringResources.StrSourceDataValues;
                        break;
                    }
                case "DestDataValues":
                    {
                        translation = StringResources.StrDestDataValues;
                        break;
                    }
                // This case reads the StrCommunicationActive property of this class rather than
                // StringResources directly. That property returns
                // StringResources.StrCommunicationActive, so the result is the same text either
                // way.
                case "CommunicationActive":
                    {
                        translation = StrCommunicationActive;
                        break;
                    }
                case "IsInitialized":
                    {
                        translation = StringResources.StrIsInitialized;
                        break;
                    }
                case "Endpoint":
                    {
                        translation = StringResources.StrEndpoint;
                        break;
                    }
                case "ConfiguredGatewaySourceProtocol":
                    {
                        translation = StringResources.StrConfiguredGatewaySourceProtocol;
                        break;
                    }
                case "ConfiguredGatewayDestinationProtocol":
                    {
                        translation = StringResources.StrConfiguredGatewayDestinationProtocol;
                        break;
                    }
                case "InitializationProgress":
                    {
                        translation = StringResources.StrInitializationProgress;
                        break;
                    }
                case "ConnectedClients":
                    {
                        translation = StringResources.StrConnectedClients;
                        break;
                    }
                case "MonitoredNodes":
                    {
                        translation = StringResources.StrMonitoredNodes;
                        break;
                    }
                // Any name not listed above, including null, reaches this branch and leaves
                // translation as "".
                default:
                    {
                        break;
                    }
            }
            // The single exit returns either the mapped resource text or the empty default.
            return translation;
        }

        /// <summary>
        /// From here on each static property has only a getter that returns one StringResources
        /// entry. Because these are properties and not fields, the text is fetched again on every
        /// read. Each caller gets whatever StringResources yields at the time of the call, not a
        /// value captured when the type was first used.
        /// </summary>
        public static string AskForDeleteTemplate
        {
            get { return StringResources.AskForDeleteTemplate; }
        }
        /// <summary>
        /// The network-settings, service-connection, settings and standard-properties error texts
        /// come as a set of separate entries. Each is returned unchanged, and any values are filled
        /// in by the caller.
        /// </summary>
        public static string ErrorReadNetworkSettingsTemplate
        {
            get { return StringResources.ErrorReadNetworkSettingsTemplate; }
        }
        public static string ErrorWriteNetworkSettingsTemplate
        {
            get { return StringResources.ErrorWriteNetworkSettingsTemplate; }
        }
        public static string ErrorServiceConnectionTemplate
        {
            get { return StringResources.ErrorServiceConnectionTemplate; }
        }
        public static string ErrorReadSettingsTemplate
        {
            get { return StringResources.ErrorReadSettingsTemplate; }
        }
        public static string ErrorWriteSettingsTemplate
        {
            get { return StringResources.ErrorWriteSettingsTemplate; }
        }
        public static string ErrorReadStandardPropsTemplate
        {
            get { return StringResources.ErrorReadStandardPropsTemplate; }
        }
        public static string DeviceSearchResultsTemplate
        {
            get { return StringResources.DeviceSearchResultsTemplate; }
        }
        /// <summary>
        /// The registration and deregistration texts for COV are two distinct entries, so each
        /// direction can be worded separately.
        /// </summary>
        public static string ErrorRegisterCOVTemplate
        {
            get { return StringResources.ErrorRegisterCOVTemplate; }
        }
        public static string ErrorDeregisterCOVTemplate
        {
            get { return StringResources.ErrorDeregisterCOVTemplate; }
        }
        /// <summary>
        /// The property names here match the StringResources member names exactly, spelling
        /// included, so callers must use this exact spelling.
        /// </summary>
        public static string AddQuestitionTemplate
        {
            get { return StringResources.AddQuestitionTemplate; }
        }
        public static string DeleteQuestitionTemplate
        {
            get { return StringResources.DeleteQuestitionTemplate; }
        }
        /// <summary>
        /// The changed-items text and the new/deleted device, object and data value texts below
        /// form one group. Each is a separate entry returned as is.
        /// </summary>
        public static string ChangedAndUntransferredItemsTemplate
        {
            get { return StringResources.ChangedAndUntransferredItemsTemplate; }
        }
        public static string NewDeviceTemplate
        {
            get { return StringResources.NewDeviceTemplate; }
        }
        public static string DeletedDeviceTemplate
        {
            get { return StringResources.DeletedDeviceTemplate; }
        }
        public static string NewObjectsTemplate
        {
            get { return StringResources.NewObjectsTemplate; }
        }
        public static string DeletedObjectsTemplate
        {
            get { return StringResources.DeletedObjectsTemplate; }
        }
        public static string NewDataValueTemplate
        {
            get { return StringResources.NewDataValueTemplate; }
        }
        public static string DeletedDataValueTemplate
        {
            get { return StringResources.DeletedDataValueTemplate; }
        }
        /// <summary>
        /// ErrorTransferConfigItemTemplate and AskForDeleteElementsTemplate pass through unchanged,
        /// with no formatting applied here.
        /// </summary>
        public static string ErrorTransferConfigItemTemplate
        {
            get { return StringResources.ErrorTransferConfigItemTemplate; }
        }
        public static string AskForDeleteElementsTemplate
        {
            get { return StringResources.AskForDeleteElementsTemplate; }
        }
        /// <summary>
        /// The protocol-settings and device-settings change texts are separate entries, so each can
        /// be worded on its own.
        /// </summary>
        public static string StrChangedProtocolSettingsTemplate
        {
            get { return StringResources.StrChangedProtocolSettingsTemplate; }
        }
        public static string StrChangedDeviceSettingsTemplate
        {
            get { return StringResources.StrChangedDeviceSettingsTemplate; }
        }
        /// <summary>
        /// The process-running, fingerprint and licensing texts that follow are plain
        /// pass-throughs. No file access or licence check happens in this class.
        /// </summary>
        public static string StrProcessAlreadyRunningTemplate
        {
            get { return StringResources.StrProcessAlreadyRunningTemplate; }
        }
        public static string StrFingerprintFileSuccessfullySavedTemplate
        {
            get { return StringResources.StrFingerprintFileSuccessfullySavedTemplate; }
        }
        public static string StrErrorGeneratingFingerprintFileTemplate
        {
            get { return StringResources.StrErrorGeneratingFingerprintFileTemplate; }
        }
        public static string StrLicensingTemplate
        {
            get { return StringResources.StrLicensingTemplate; }
        }
        public static string StrErrorReadingLicenseFileTemplate
        {
            get { return StringResources.StrErrorReadingLicenseFileTemplate; }
        }
        public static string StrErrorReadingLicenseKeyTemplate
        {
            get { return StringResources.StrErrorReadingLicenseKeyTemplate; }
        }
        /// <summary>
        /// Besides its callers elsewhere, this property also serves the "CommunicationActive" case
        /// of XMLTextToString. Changing what it returns changes that label too.
        /// </summary>
        public static string StrCommunicationActive
        {
            get { return StringResources.StrCommunicationActive; }
        }
        /// <summary>
        /// The short texts from StrSetOPCServerType to StrSortByInstNr each return one entry
        /// unchanged.
        /// </summary>
        public static string StrSetOPCServerType
        {
            get { return StringResources.StrSetOPCServerType; }
        }
        public static string StrNewDevice
        {
            get { return StringResources.StrNewDevice; }
        }
        public static string StrDeleteDevice
        {
            get { return StringResources.StrDeleteDevice; }
        }
        public static string StrNewObject
        {
            get { return StringResources.StrNewObject; }
        }
        public static string StrDeleteObject
        {
            get { return StringResources.StrDeleteObject; }
        }
        public static string StrAddToQuickView
        {
            get { return StringResources.StrAddToQuickView; }
        }
        public static string StrNewDataValue
        {
            get { return StringResources.StrNewDataValue; }
        }
        public static string StrDeleteDataValue
        {
            get { return StringResources.StrDeleteDataValue; }
        }
        public static string StrSortByName
        {
            get { return StringResources.StrSortByName; }
        }
        public static string StrSortByInstNr
        {
            get { return StringResources.StrSortByInstNr; }
        }
        /// <summary>
        /// StrAskForOverwriteConfig and StrAskForOverwriteConfigTemplate, further down, read two
        /// different entries. Switching a caller from one to the other changes which text appears.
        /// </summary>
        public static string StrAskForOverwriteConfig
        {
            get { return StringResources.StrAskForOverwriteConfig; }
        }
        public static string StrAskForExtendConfig
        {
            get { return StringResources.StrAskForExtendConfig; }
        }
        /// <summary>
        /// StrSendConfigNotAllowed and StrStartCommunicationNotAllowed are separate entries, one
        /// for each refused action.
        /// </summary>
        public static string StrSendConfigNotAllowed
        {
            get { return StringResources.StrSendConfigNotAllowed; }
        }
        public static string StrStartCommunicationNotAllowed
        {
            get { return StringResources.StrStartCommunicationNotAllowed; }
        }
        /// <summary>
        /// StrReason is a separate entry from the error texts around it. Joining it to an error
        /// text is up to the caller; nothing here combines strings.
        /// </summary>
        public static string StrErrorLoadConfiguration
        {
            get { return StringResources.StrErrorLoadConfiguration; }
        }
        public static string StrReason
        {
            get { return StringResources.StrReason; }
        }
        public static string StrErrorStartCommunication
        {
            get { return StringResources.StrErrorStartCommunication; }
        }
        public static string StrErrorStopCommunication
        {
            get { return StringResources.StrErrorStopCommunication; }
        }
        /// <summary>
        /// The waiting texts from StrStartCommunicationWait to StrDeviceSearchWait each return
        /// their own resource. StrCreateConfigWait, StrLoadConfigWait and StrRegisterCovWait
        /// further down follow the same pattern.
        /// </summary>
        public static string StrStartCommunicationWait
        {
            get { return StringResources.StrStartCommunicationWait; }
        }
        public static string StrSendConfigWait
        {
            get { return StringResources.StrSendConfigWait; }
        }
        public static string StrDeviceSearchWait
        {
            get { return StringResources.StrDeviceSearchWait; }
        }
        /// <summary>
        /// The error and selection texts through StrSaveFileDialogTitle each read one entry with
        /// the same name.
        /// </summary>
        public static string StrErrorDeviceSearch
        {
            get { return StringResources.StrErrorDeviceSearch; }
        }
        public static string StrErrorResetCOVCounter
        {
            get { return StringResources.StrErrorResetCOVCounter; }
        }
        public static string StrSelectServerTypeWindowText
        {
            get { return StringResources.StrSelectServerTypeWindowText; }
        }
        public static string StrSelectProperties
        {
            get { return StringResources.StrSelectProperties; }
        }
        public static string StrServiceConnectionError
        {
            get { return StringResources.StrServiceConnectionError; }
        }
        public static string StrErrorSaveConfig
        {
            get { return StringResources.StrErrorSaveConfig; }
        }
        public static string StrDataLinksHaveSamePort
        {
            get { return StringResources.StrDataLinksHaveSamePort; }
        }
        public static string StrCreateConfigWait
        {
            get { return StringResources.StrCreateConfigWait; }
        }
        public static string StrLoadConfigWait
        {
            get { return StringResources.StrLoadConfigWait; }
        }
        public static string StrSaveFileDialogTitle
        {
            get { return StringResources.StrSaveFileDialogTitle; }
        }
        public static string StrNoDeviceIdSet
        {
            get { return StringResources.StrNoDeviceIdSet; }
        }
        public static string StrCheckAll
        {
            get { return StringResources.StrCheckAll; }
        }
        public static string StrUncheckAll
        {
            get { return StringResources.StrUncheckAll; }
        }
        /// <summary>
        /// This reads the same StringResources entry that XMLTextToString returns for
        /// "DataValuesCount", so both paths give the same text.
        /// </summary>
        public static string StrDataValuesCount
        {
            get { return StringResources.StrDataValuesCount; }
        }
        /// <summary>
        /// StrCovResubscrTime here and StrCovResubscrInterval further down read two distinct
        /// entries, so they can show different wording.
        /// </summary>
        public static string StrCovResubscrTime
        {
            get { return StringResources.StrCovResubscrTime; }
        }
        public static string StrWarningSaveWhenActive
        {
            get { return StringResources.StrWarningSaveWhenActive; }
        }
        public static string StrExportFailed
        {
            get { return StringResources.StrExportFailed; }
        }
        public static string StrCheckAtLeastOneServerType
        {
            get { return StringResources.StrCheckAtLeastOneServerType; }
        }
        public static string StrServiceMustBeInstalledAsAdmin
        {
            get { return StringResources.StrServiceMustBeInstalledAsAdmin; }
        }
        /// <summary>
        /// The property name keeps the exact spelling of the StringResources member it reads.
        /// </summary>
        public static string StrUpdateCOVIntervall
        {
            get { return StringResources.StrUpdateCOVIntervall; }
        }
        /// <summary>
        /// The active-configuration and working-configuration texts from here to
        /// StrTakeOverValuesToActiveConfiguration are separate entries. Each must exist in
        /// StringResources, or the build fails.
        /// </summary>
        public static string StrActiveConfiguration
        {
            get { return StringResources.StrActiveConfiguration; }
        }
        public static string StrWorkingConfiguration
        {
            get { return StringResources.StrWorkingConfiguration; }
        }
        public static string StrActivateConfiguration
        {
            get { return StringResources.StrActivateConfiguration; }
        }
        public static string StrCreateWorkingCopyFromActiveConfiguration
        {
            get { return StringResources.StrCreateWorkingCopyFromActiveConfiguration; }
        }
        public static string StrTakeOverValuesToActiveConfiguration
        {
            get { return StringResources.StrTakeOverValuesToActiveConfiguration; }
        }
        /// <summary>
        /// StrOfflineAvailable, StrOnlineAvailable and StrDeleteFromOffline are independent
        /// entries. None of them is derived from another.
        /// </summary>
        public static string StrOfflineAvailable
        {
            get { return StringResources.StrOfflineAvailable; }
        }
        public static string StrOnlineAvailable
        {
            get { return StringResources.StrOnlineAvailable; }
        }
        public static string StrDeleteFromOffline
        {
            get { return StringResources.StrDeleteFromOffline; }
        }
        public static string StrWarningNotScannedDevice
        {
            get { return StringResources.StrWarningNotScannedDevice; }
        }
        public static string StrAskForSaveBeforeContinue
        {
            get { return StringResources.StrAskForSaveBeforeContinue; }
        }
        public static string StrCloseWorkingConfiguration
        {
            get { return StringResources.StrCloseWorkingConfiguration; }
        }
        /// <summary>
        /// The network-adapter prompts, StrErrorCannotOpenActiveConfiguration and
        /// StrErrDeviceIDOutOfRange each return their resource unchanged. The range itself is not
        /// checked here.
        /// </summary>
        public static string StrSetupNetworkAdapter
        {
            get { return StringResources.StrSetupNetworkAdapter; }
        }
        public static string StrPleaseSelectNetworkAdapter
        {
            get { return StringResources.StrPleaseSelectNetworkAdapter; }
        }
        public static string StrErrorCannotOpenActiveConfiguration
        {
            get { return StringResources.StrErrorCannotOpenActiveConfiguration; }
        }
        public static string StrErrDeviceIDOutOfRange
        {
            get { return StringResources.StrErrDeviceIDOutOfRange; }
        }
        /// <summary>
        /// This reads a different entry from StrAskForOverwriteConfig, as noted above.
        /// </summary>
        public static string StrAskForOverwriteConfigTemplate
        {
            get { return StringResources.StrAskForOverwriteConfigTemplate;  }
        }
        public static string StrInvalidFileNameInput
        {
            get { return StringResources.StrInvalidFileNameInput; }
        }
        /// <summary>
        /// The licence import, entry and registration texts are pass-throughs. No licence state is
        /// read in this class.
        /// </summary>
        public static string StrLicenseSuccessfullyImported
        {
            get { return StringResources.StrLicenseSuccessfullyImported; }
        }
        public static string StrPleaseEnterLicenseKey
        {
            get { return StringResources.StrPleaseEnterLicenseKey; }
        }
        public static string StrLicenseSuccessfullyRegistered
        {
            get { return StringResources.StrLicenseSuccessfullyRegistered; }
        }
        public static string StrNoValidLicenseFound
        {
            get { return StringResources.StrNoValidLicenseFound; }
        }
        /// <summary>
        /// The texts from StrMainWindowTitle to StrCommunicationStatistics each return one entry
        /// with the same name.
        /// </summary>
        public static string StrMainWindowTitle
        {
            get { return StringResources.StrMainWindowTitle; }
        }
        public static string StrGeneral
        {
            get { return StringResources.StrGeneral; }
        }
        public static string StrOPCServer
        {
            get { return StringResources.StrOPCServer; }
        }
        public static string StrNetworkScan
        {
            get { return StringResources.StrNetworkScan; }
        }
        public static string StrLoadConfiguration
        {
            get { return StringResources.StrLoadConfiguration; }
        }
        public static string StrSendConfiguration
        {
            get { return StringResources.StrSendConfiguration; }
        }
        public static string StrStart
        {
            get { return StringResources.StrStart; }
        }
        public static string StrStop
        {
            get { return StringResources.StrStop; }
        }
        public static string StrQuickView
        {
            get { return StringResources.StrQuickView; }
        }
        public static string StrEventview
        {
            get { return StringResources.StrEventview; }
        }
        public static string StrQuickviewSeparated
        {
            get { return StringResources.StrQuickviewSeparated; }
        }
        public static string StrCommunicationStatistics
        {
            get { return StringResources.StrCommunicationStatistics; }
        }
        public static string StrSettings
        {
            get { return StringResources.StrSettings; }
        }
        /// <summary>
        /// StrProperty and StrValue are two separate entries. StrServiceState, StrUpdate and
        /// StrUpdateView follow with one entry each.
        /// </summary>
        public static string StrProperty
        {
            get { return StringResources.StrProperty; }
        }
        public static string StrValue
        {
            get { return StringResources.StrValue; }
        }
        public static string StrServiceState
        {
            get { return StringResources.StrServiceState; }
        }
        public static string StrUpdate
        {
            get { return StringResources.StrUpdate; }
        }
        public static string StrUpdateView
        {
            get { return StringResources.StrUpdateView; }
        }
        public static string StrConfiguration
        {
            get { return StringResources.StrConfiguration; }
        }
        public static string StrGateway
        {
            get { return StringResources.StrGateway; }
        }
        /// <summary>
        /// The device-search texts from StrDeviceSearch to StrTakeValues each read one same-named
        /// entry.
        /// </summary>
        public static string StrDeviceSearch
        {
            get { return StringResources.StrDeviceSearch; }
        }
        public static string StrAllDevices
        {
            get { return StringResources.StrAllDevices; }
        }
        public static string StrFromId
        {
            get { return StringResources.StrFromId; }
        }
        public static string StrToId
        {
            get { return StringResources.StrToId; }
        }
        public static string StrId
        {
            get { return StringResources.StrId; }
        }
        public static string StrName
        {
            get { return StringResources.StrName; }
        }
        public static string StrWaitingTime
        {
            get { return StringResources.StrWaitingTime; }
        }
        public static string StrSearch
        {
            get { return StringResources.StrSearch; }
        }
        public static string StrTakeValues
        {
            get { return StringResources.StrTakeValues; }
        }
        /// <summary>
        /// StrOK and StrCancel come from StringResources like every other text, so they follow the
        /// same resources as the other texts instead of fixed literals.
        /// </summary>
        public static string StrOK
        {
            get { return StringResources.StrOK; }
        }
        public static string StrCancel
        {
            get { return StringResources.StrCancel; }
        }
        public static string StrNoDevicesFound
        {
            get { return StringResources.StrNoDevicesFound; }
        }
        /// <summary>
        /// The network-settings texts from here to StrNetworkNumber come in pairs such as
        /// StrUDPPort and StrUDPPortNoColon. These are separate entries, not one string trimmed at
        /// run time.
        /// </summary>
        public static string StrBACnetNetworkSettings
        {
            get { return StringResources.StrBACnetNetworkSettings; }
        }
        public static string StrNetworkSettings
        {
            get { return StringResources.StrNetworkSettings; }
        }
        public static string StrForeignDevice
        {
            get { return StringResources.StrForeignDevice; }
        }
        public static string StrNetworkAdapter
        {
            get { return StringResources.StrNetworkAdapter; }
        }
        public static string StrUDPPort
        {
            get { return StringResources.StrUDPPort; }
        }
        public static string StrUDPPortNoColon
        {
            get { return StringResources.StrUDPPortNoColon; }
        }
        public static string StrNetworkNumber
        {
            get { return StringResources.StrNetworkNumber; }
        }
        /// <summary>
        /// StrIsWritable and StrWritePriority are their own entries. They are not the ones
        /// XMLTextToString returns for "IsWritableFromDestination" and "WritePriority", which read
        /// StrIsWritableFromDestination and StrWritePriority. StrWritePriority is therefore shared
        /// between this property and that case.
        /// </summary>
        public static string StrIsWritable
        {
            get { return StringResources.StrIsWritable; }
        }
        public static string StrWritePriority
        {
            get { return StringResources.StrWritePriority; }
        }
        public static string StrDeviceSearchActive
        {
            get { return StringResources.StrDeviceSearch; }
        }
        /// <summary>
        /// StrPermanentDeviceSearchActive, StrSearchAll, StrMinutesFor and StrSeconds each read the
        /// StringResources member of the same name.
        /// </summary>
        public static string StrPermanentDeviceSearchActive
        {
            get { return StringResources.StrPermanentDeviceSearchActive; }
        }
        public static string StrSearchAll
        {
            get { return StringResources.StrSearchAll; }
        }
        public static string StrMinutesFor
        {
            get { return StringResources.StrMinutesFor; }
        }
        public static string StrSeconds
        {
            get { return StringResources.StrSeconds; }
        }
        /// <summary>
        /// The HTTP and service-address texts are separate from the "HTTPPort" label used by
        /// XMLTextToString, which reads StrHTTPPort.
        /// </summary>
        public static string StrHTTPSettings
        {
            get { return StringResources.StrHTTPSettings; }
        }
        public static string StrServiceHTTPPort
        {
            get { return StringResources.StrServiceHTTPPort; }
        }
        public static string StrServiceIPAddress
        {
            get { return StringResources.StrServiceIPAddress; }
        }
        /// <summary>
        /// This is the same entry that XMLTextToString returns for "Loglevel".
        /// </summary>
        public static string StrLoglevel
        {
            get { return StringResources.StrLoglevel; }
        }
        public static string StrGatewayService
        {
            get { return StringResources.StrGatewayService; }
        }
        /// <summary>
        /// StrNumberOfCOVs, StrLastCOV and StrState each return one entry with no formatting.
        /// </summary>
        public static string StrNumberOfCOVs
        {
            get { return StringResources.StrNumberOfCOVs; }
        }
        public static string StrLastCOV
        {
            get { return StringResources.StrLastCOV; }
        }
        public static string StrState
        {
            get { return StringResources.StrState; }
        }
        public static string StrClose
        {
            get { return StringResources.StrClose; }
        }
        /// <summary>
        /// The object column texts from StrDeleteObjects to StrInstanceNumber each read one
        /// same-named entry.
        /// </summary>
        public static string StrDeleteObjects
        {
            get { return StringResources.StrDeleteObjects; }
        }
        public static string StrObjectName
        {
            get { return StringResources.StrObjectName; }
        }
        public static string StrDescription
        {
            get { return StringResources.StrDescription; }
        }
        public static string StrObjectType
        {
            get { return StringResources.StrObjectType; }
        }
        public static string StrInstanceNumber
        {
            get { return StringResources.StrInstanceNumber; }
        }
        /// <summary>
        /// The event-list texts through StrPriority are plain pass-throughs. This getter keeps the
        /// exact spelling of its StringResources member.
        /// </summary>
        public static string StrAcknowleged
        {
            get { return StringResources.StrAcknowleged; }
        }
        public static string StrTimestamp
        {
            get { return StringResources.StrTimestamp; }
        }
        public static string StrEventList
        {
            get { return StringResources.StrEventList; }
        }
        public static string StrClearList
        {
            get { return StringResources.StrClearList; }
        }
        public static string StrMessage
        {
            get { return StringResources.StrMessage; }
        }
        public static string StrPriority
        {
            get { return StringResources.StrPriority; }
        }
        /// <summary>
        /// The device-object property labels from StrDeviceObject to StrWindowSize each map one to
        /// one onto StringResources members of the same name.
        /// </summary>
        public static string StrDeviceObject
        {
            get { return StringResources.StrDeviceObject; }
        }
        public static string StrObjectIdentifier
        {
            get { return StringResources.StrObjectIdentifier; }
        }
        public static string StrProfileName
        {
            get { return StringResources.StrProfileName; }
        }
        public static string StrLocation
        {
            get { return StringResources.StrLocation; }
        }
        public static string StrMaxAPDULength
        {
            get { return StringResources.StrMaxAPDULength; }
        }
        public static string StrSegmSupported
        {
            get { return StringResources.StrSegmSupported; }
        }
        public static string StrMaxSegmAccepted
        {
            get { return StringResources.StrMaxSegmAccepted; }
        }
        public static string StrAPDUSegmTimeout
        {
            get { return StringResources.StrAPDUSegmTimeout; }
        }
        public static string StrAPDUTimeout
        {
            get { return StringResources.StrAPDUTimeout; }
        }
        public static string StrNumOfAPDURetries
        {
            get { return StringResources.StrNumOfAPDURetries; }
        }
        public static string StrWindowSize
        {
            get { return StringResources.StrWindowSize; }
        }
        public static string StrCommunicationSettings
        {
            get { return StringResources.StrCommunicationSettings; }
        }
        /// <summary>
        /// This property reads StrBACnetClientPoll, the same entry XMLTextToString returns for
        /// "BACnetClientPoll". It does not read a member called StrClientPoll, so both places show
        /// the same text.
        /// </summary>
        public static string StrClientPoll
        {
            get { return StringResources.StrBACnetClientPoll; }
        }
        /// <summary>
        /// StrPollInterval is a separate entry from the "BACnetClientPollInterval" label, which
        /// reads StrBACnetClientPollInterval.
        /// </summary>
        public static string StrPollInterval
        {
            get { return StringResources.StrPollInterval; }
        }
        public static string StrCovResubscrInterval
        {
            get { return StringResources.StrCovResubscrInterval; }
        }
        /// <summary>
        /// The BBMD and foreign-device texts from StrBBMDAddress to StrFDTimeToLive each return one
        /// entry unchanged.
        /// </summary>
        public static string StrBBMDAddress
        {
            get { return StringResources.StrBBMDAddress; }
        }
        public static string StrFDPort
        {
            get { return StringResources.StrFDPort; }
        }
        public static string StrFDTimeToLive
        {
            get { return StringResources.StrFDTimeToLive; }
        }
        /// <summary>
        /// As with the UDP port texts, the IP address and subnet mask texts have separate entries
        /// with and without a colon.
        /// </summary>
        public static string StrIPAddress
        {
            get { return StringResources.StrIPAddress; }
        }
        public static string StrIPAddressNoColon
        {
            get { return StringResources.StrIPAddressNoColon; }
        }
        public static string StrSubnetMask
        {
            get { return StringResources.StrSubnetMask; }
        }
        public static string StrSubnetMaskNoColon
        {
            get { return StringResources.StrSubnetMaskNoColon; }
        }
        /// <summary>
        /// StrLoadApplication and StrAutostartCommunication are separate entries with no link
        /// between them in this class.
        /// </summary>
        public static string StrLoadApplication
        {
            get { return StringResources.StrLoadApplication; }
        }
        public static string StrAutostartCommunication
        {
            get { return StringResources.StrAutostartCommunication; }
        }
        /// <summary>
        /// StrSearchWithoutDots and StrSearchFor are separate entries from StrSearch above.
        /// </summary>
        public static string StrSearchWithoutDots
        {
            get { return StringResources.StrSearchWithoutDots; }
        }
        public static string StrSearchFor
        {
            get { return StringResources.StrSearchFor; }
        }
        /// <summary>
        /// StrTopTenCov and StrOPCServerWithColon return their own entries. StrOPCServerWithColon
        /// is separate from StrOPCServer.
        /// </summary>
        public static string StrTopTenCov
        {
            get { return StringResources.StrTopTenCov; }
        }
        public static string StrOPCServerWithColon
        {
            get { return StringResources.StrOPCServerWithColon; }
        }
        /// <summary>
        /// This is returned unchanged; the caller supplies whatever counts or dates it needs.
        /// </summary>
        public static string StrNumberOfDeviceErrorsWithStartDateTemplate
        {
            get { return StringResources.StrNumberOfDeviceErrorsWithStartDateTemplate;  }
        }
        /// <summary>
        /// The device, failure, data value, counter and data-link texts each read one
        /// StringResources entry.
        /// </summary>
        public static string StrDevice
        {
            get { return StringResources.StrDevice; }
        }
        public static string StrNumberOfFailures
        {
            get { return StringResources.StrNumberOfFailures; }
        }
        public static string StrDatavalue
        {
            get { return StringResources.StrDatavalue; }
        }
        public static string StrResetCounter
        {
            get { return StringResources.StrResetCounter; }
        }
        public static string StrDataLink
        {
            get { return StringResources.StrDataLink; }
        }
        /// <summary>
        /// StrIPMode, StrCultureSettings, StrLanguage, StrQuit, StrAbout and StrRestartRequired are
        /// plain pass-throughs. Nothing here changes the culture.
        /// </summary>
        public static string StrIPMode
        {
            get { return StringResources.StrIPMode; }
        }
        public static string StrCultureSettings
        {
            get { return StringResources.StrCultureSettings; }
        }
        public static string StrLanguage
        {
            get { return StringResources.StrLanguage; }
        }
        public static string StrQuit
        {
            get { return StringResources.StrQuit; }
        }
        public static string StrAbout
        {
            get { return StringResources.StrAbout; }
        }
        public static string StrRestartRequired
        {
            get { return StringResources.StrRestartRequired; }
        }
        /// <summary>
        /// The expiry date, product code and product key texts are returned without any values
        /// filled in.
        /// </summary>
        public static string StrExpiryDateTemplate
        {
            get { return StringResources.StrExpiryDateTemplate; }
        }
        public static string StrProductCodeTemplate
        {
            get { return StringResources.StrProductCodeTemplate; }
        }
        public static string StrProductKeyTemplate
        {
            get { return StringResources.StrProductKeyTemplate; }
        }
        /// <summary>
        /// The condition texts, from StrCondition through StrInvalid, are each a separate entry. No
        /// comparison logic lives in this class.
        /// </summary>
        public static string StrCondition
        {
            get { return StringResources.StrCondition; }
        }
        public static string StrOperator
        {
            get { return StringResources.StrOperator; }
        }
        public static string StrGreater
        {
            get { return StringResources.StrGreater; }
        }
        public static string StrSmaller
        {
            get { return StringResources.StrSmaller; }
        }
        public static string StrGreaterOrEqual
        {
            get { return StringResources.StrGreaterOrEqual; }
        }
        public static string StrSmallerOrEqual
        {
            get { return StringResources.StrSmallerOrEqual; }
        }
        public static string StrEquals
        {
            get { return StringResources.StrEquals; }
        }
        public static string StrInvalid
        {
            get { return StringResources.StrInvalid; }
        }
        /// <summary>
        /// StrConditions, StrArgument, StrAdd, StrMultiply and StrSet each read the StringResources
        /// member with the same name.
        /// </summary>
        public static string StrConditions
        {
            get { return StringResources.StrConditions; }
        }
        public static string StrArgument
        {
            get { return StringResources.StrArgument; }
        }
        public static string StrAdd
        {
            get { return StringResources.StrAdd; }
        }
        public static string StrMultiply
        {
            get { return StringResources.StrMultiply; }
        }
        public static string StrSet
        {
            get { return StringResources.StrSet; }
        }
        /// <summary>
        /// The edit, open and save texts, together with the configuration error and dialog title
        /// texts down to StrOpenFileDialogTitle, each return one entry.
        /// </summary>
        public static string StrEdit
        {
            get { return StringResources.StrEdit; }
        }
        public static string StrOpen
        {
            get { return StringResources.StrOpen; }
        }
        public static string StrSave
        {
            get { return StringResources.StrSave; }
        }
        public static string StrSaveAs
        {
            get { return StringResources.StrSaveAs; }
        }
        public static string StrErrorCreateConfiguration
        {
            get { return StringResources.StrErrorCreateConfiguration; }
        }
        public static string StrErrorSaveConfiguration
        {
            get { return StringResources.StrErrorSaveConfiguration; }
        }
        public static string StrOpenFileDialogTitle
        {
            get { return StringResources.StrOpenFileDialogTitle; }
        }
        /// <summary>
        /// StrRevertChanges, StrCovView and StrRegisterCovWait pass through unchanged.
        /// </summary>
        public static string StrRevertChanges
        {
            get { return StringResources.StrRevertChanges; }
        }
        public static string StrCovView
        {
            get { return StringResources.StrCovView; }
        }
        public static string StrRegisterCovWait
        {
            get { return StringResources.StrRegisterCovWait; }
        }
        /// <summary>
        /// StrStatusFlags and StrOPCState are separate from the StrTTStatusFlags and StrTTOPCState
        /// entries near the end.
        /// </summary>
        public static string StrStatusFlags
        {
            get { return StringResources.StrStatusFlags; }
        }
        public static string StrOPCState
        {
            get { return StringResources.StrOPCState; }
        }
        /// <summary>
        /// StrDisableBACnetRouting, StrWriteValue and StrNewValue each read their own entry.
        /// </summary>
        public static string StrDisableBACnetRouting
        {
            get { return StringResources.StrDisableBACnetRouting; }
        }
        public static string StrWriteValue
        {
            get { return StringResources.StrWriteValue; }
        }
        public static string StrNewValue
        {
            get { return StringResources.StrNewValue; }
        }
        /// <summary>
        /// StrDeviceSearchAndPrio and StrGlobalWritePrio are independent entries, separate from
        /// StrWritePriority.
        /// </summary>
        public static string StrDeviceSearchAndPrio
        {
            get { return StringResources.StrDeviceSearchAndPrio; }
        }
        public static string StrGlobalWritePrio
        {
            get { return StringResources.StrGlobalWritePrio; }
        }
        /// <summary>
        /// The EDE export and import texts, from StrEdeExport to StrEDEImportFileWrongName, each
        /// read one entry. The property names keep the letter case of their StringResources members
        /// exactly.
        /// </summary>
        public static string StrEdeExport
        {
            get { return StringResources.StrEdeExport; }
        }
        public static string StrEdeImport
        {
            get { return StringResources.StrEdeImport; }
        }
        public static string StrAskOverwriteFiles
        {
            get { return StringResources.StrAskOverwriteFiles; }
        }
        public static string StrDialogTitleEdeExport
        {
            get { return StringResources.StrDialogTitleEdeExport; }
        }
        /// <summary>
        /// No file names are inserted here; the caller completes the text.
        /// </summary>
        public static string StrFilesAreInUseTemplate
        {
            get { return StringResources.StrFilesAreInUseTemplate; }
        }
        public static string StrExportSuccess
        {
            get { return StringResources.StrExportSuccess; }
        }
        public static string StrDialogTitleEdeImport
        {
            get { return StringResources.StrDialogTitleEdeImport; }
        }
        public static string StrEDEImportFileWrongName
        {
            get { return StringResources.StrEDEImportFileWrongName; }
        }
        /// <summary>
        /// StrBacNetGeneral and the two OPC node-naming texts are plain pass-throughs with no logic
        /// attached.
        /// </summary>
        public static string StrBacNetGeneral
        {
            get { return StringResources.StrBacNetGeneral; }
        }
        public static string StrOPCNodeNamesFromObjectNames
        {
            get { return StringResources.StrOPCNodeNamesFromObjectNames; }
        }
        public static string StrOPCNodeIDsNumeric
        {
            get { return StringResources.StrOPCNodeIDsNumeric; }
        }
        /// <summary>
        /// StrNew, StrObjectsCount, StrType and StrDeviceCount each return one entry.
        /// StrObjectsCount is shared with the "ObjectsCount" case of XMLTextToString.
        /// </summary>
        public static string StrNew
        {
            get { return StringResources.StrNew; }
        }
        public static string StrObjectsCount
        {
            get { return StringResources.StrObjectsCount; }
        }
        public static string StrType
        {
            get { return StringResources.StrType; }
        }
        public static string StrDeviceCount
        {
            get { return StringResources.StrDeviceCount; }
        }
        /// <summary>
        /// StrNetworkscanAs, StrGlobalBroadcast and StrLocalBroadcast are three separate entries.
        /// </summary>
        public static string StrNetworkscanAs
        {
            get { return StringResources.StrNetworkscanAs; }
        }
        public static string StrGlobalBroadcast
        {
            get { return StringResources.StrGlobalBroadcast; }
        }
        public static string StrLocalBroadcast
        {
            get { return StringResources.StrLocalBroadcast; }
        }
        /// <summary>
        /// This entry is shared with the "ObjectConfigurationPatterns" case of XMLTextToString, so
        /// the two labels cannot drift apart.
        /// </summary>
        public static string StrObjectConfigurationPatterns
        {
            get { return StringResources.StrObjectConfigurationPatterns; }
        }
        /// <summary>
        /// The delete, object-selection, view and sort texts down to StrScanDevices each return
        /// their own resource.
        /// </summary>
        public static string StrDeleteDevices
        {
            get { return StringResources.StrDeleteDevices; }
        }
        public static string StrDeleteDataValues
        {
            get { return StringResources.StrDeleteDataValues; }
        }
        public static string StrAvailableObjects
        {
            get { return StringResources.StrAvailableObjects; }
        }
        public static string StrSelectedObjects
        {
            get { return StringResources.StrSelectedObjects; }
        }
        public static string StrView
        {
            get { return StringResources.StrView; }
        }
        public static string StrSortOrder
        {
            get { return StringResources.StrSortOrder; }
        }
        public static string StrErrorSortConfiguration
        {
            get { return StringResources.StrErrorSortConfiguration; }
        }
        public static string StrScanDevices
        {
            get { return StringResources.StrScanDevices; }
        }
        /// <summary>
        /// StrContentInfo and StrCloseApplication pass through unchanged.
        /// </summary>
        public static string StrContentInfo
        {
            get { return StringResources.StrContentInfo; }
        }
        public static string StrCloseApplication
        {
            get { return StringResources.StrCloseApplication; }
        }
        /// <summary>
        /// The CSV texts, StrCSVDelimiter, StrComma, StrSemicolon and StrTab, are only labels. The
        /// actual delimiter character is not defined here.
        /// </summary>
        public static string StrCSVDelimiter
        {
            get { return StringResources.StrCSVDelimiter; }
        }
        public static string StrComma
        {
            get { return StringResources.StrComma; }
        }
        public static string StrSemicolon
        {
            get { return StringResources.StrSemicolon; }
        }
        public static string StrTab
        {
            get { return StringResources.StrTab; }
        }
        /// <summary>
        /// StrNameOfNewConfiguration, StrGatewayState, StrLicenseState and StrImport each read one
        /// entry.
        /// </summary>
        public static string StrNameOfNewConfiguration
        {
            get { return StringResources.StrNameOfNewConfiguration; }
        }
        public static string StrGatewayState
        {
            get { return StringResources.StrGatewayState; }
        }
        public static string StrLicenseState
        {
            get { return StringResources.StrLicenseState; }
        }
        public static string StrImport
        {
            get { return StringResources.StrImport; }
        }
        /// <summary>
        /// The StrTT group that runs to the end of the class follows the same pattern: each getter
        /// returns the StringResources member of exactly the same name. A new entry needs both a
        /// resource and a getter here.
        /// </summary>
        public static string StrTTNewConfiguration
        {
            get { return StringResources.StrTTNewConfiguration; }
        }
        public static string StrTTOpenConfiguration
        {
            get { return StringResources.StrTTOpenConfiguration; }
        }
        public static string StrTTSaveConfiguration
        {
            get { return StringResources.StrTTSaveConfiguration; }
        }
        public static string StrTTDiscardChanges
        {
            get { return StringResources.StrTTDiscardChanges; }
        }
        public static string StrTTTextSearch
        {
            get { return StringResources.StrTTTextSearch; }
        }
        public static string StrTTStartCommunication
        {
            get { return StringResources.StrTTStartCommunication; }
        }
        public static string StrTTStopCommunication
        {
            get { return StringResources.StrTTStopCommunication; }
        }
        public static string StrTTCOVView
        {
            get { return StringResources.StrTTCOVView; }
        }
        public static string StrTTStatusFlags
        {
            get { return StringResources.StrTTStatusFlags; }
        }
        public static string StrTTOPCState
        {
            get { return StringResources.StrTTOPCState; }
        }
        public static string StrTTSettings
        {
            get { return StringResources.StrTTSettings; }
        }
        public static string StrTTUpdateDataValue
        {
            get { return StringResources.StrTTUpdateDataValue; }
        }
        public static string StrTTWriteValue
        {
            get { return StringResources.StrTTWriteValue; }
        }
        /// <summary>
        /// StrTTUpdateSystemState is the last pass-through. Like every getter above it, it has no
        /// setter, so none of these texts can be changed through this class.
        /// </summary>
        public static string StrTTUpdateSystemState
        {
            get { return StringResources.StrTTUpdateSystemState; }
        }
    }
}
