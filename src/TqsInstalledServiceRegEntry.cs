/*
 * Loads one installed service's settings from the registry subkey named by its GUID, under
 * HKEY_LOCAL_MACHINE, and writes back only its update status. Read must be called before the
 * properties carry values. The home organization key is stored as 24 hex characters and is split
 * into an object key.
 */
using Microsoft.Win32;

using System.Globalization;
using System.ServiceProcess;

namespace DocumentGeneration
{
    class TqsInstalledServiceRegEntry
    {
        private const string __SysavikServices_RegistryKey_SystemRoot = @"HKEY_LOCAL_MACHINE";
        private const string __SysavikServices_RegistryKey_Root = @"HKEY_LOCAL_MACHINE\SOFTWARE\Sysavik Technologies\Sysavik System\";
        private const string __SysavikServices_RegistryKey_InstalledServices = __SysavikServices_RegistryKey_Root + @"Installed Services\";
        private const string __SysavikServices_RegistryKey_ServiceRepository = __SysavikServices_RegistryKey_Root + @"Service Repository\";
        private const string __SysavikServices_RegistryKey_ServiceController = __SysavikServices_RegistryKey_Root + @"Service Controller\";

        private const string __SysavikService_RegistryKey_AlverelServer = "AlverelServer";
        private const string __SysavikService_RegistryKey_Alverel = "Alverel";
        private const string __SysavikService_RegistryKey_Debug = "Debug";
        private const string __SysavikService_RegistryKey_HomeOrganizationKey = "HomeOrganizationKey";
        private const string __SysavikService_RegistryKey_Name = "Name";
        private const string __SysavikService_RegistryKey_DisplayName = "DisplayName";
        private const string __SysavikService_RegistryKey_UpdateStatus = "UpdateStatus";

        private string FGUID;
        private string FServiceName;
        private LanvovoObjectKey FHomeOrganizationKey;
        private string FAlverel;
        private string FAlverelServer;
        private int FDebug;
        private TqsServiceUpdateStatus FUpdateStatus;

        public TqsInstalledServiceRegEntry(string AGUID)
        {
            FGUID = AGUID;
        }

        public string ServiceName
        {
            get { return FServiceName; }
        }

        public LanvovoObjectKey HomeOrganizationKey 
        {
            get { return FHomeOrganizationKey; }
        }

        public string Alverel
        {
            get { return FAlverel; }
        }

        public string AlverelServer 
        {
            get { return FAlverelServer; }
        }

        public int Debug
        {
            get { return FDebug; }
        }

        /// <summary>
        /// The application name is fixed text, not read from the registry, and it goes into every
        /// connection string.
        /// </summary>
        public string ApplicationName
        {
            get { return "Sysavik® Document Generation Service"; }
        }

        public TqsServiceUpdateStatus UpdateStatus 
        {
            get { return FUpdateStatus; }
            set { FUpdateStatus = value; }
        }

        /// <summary>
        /// The first 8 hex characters give the birthbase and the next 16 give the identifier:
        /// "0000000A00000000000000FF" gives (10, 255). A value shorter than 24 characters throws,
        /// and any characters past 24 are ignored.
        /// </summary>
        private LanvovoObjectKey AlverelOKeyToOKey(string AAlverelObjectKey)
        {
            return new LanvovoObjectKey(int.Parse(AAlverelObjectKey.Substring(0, 8), NumberStyles.HexNumber),
                                    long.Parse(AAlverelObjectKey.Substring(8, 16), NumberStyles.HexNumber));
        }

        public void Read()
        {
            // GetValue returns null for a missing value, and a null key string fails when it is
            // parsed.
            string vHomeOrganizationKey = (string)Registry.GetValue(__SysavikServices_RegistryKey_InstalledServices + FGUID, __SysavikService_RegistryKey_HomeOrganizationKey, null);
            FHomeOrganizationKey = AlverelOKeyToOKey(vHomeOrganizationKey);
            FAlverel = (string)Registry.GetValue(__SysavikServices_RegistryKey_InstalledServices + FGUID, __SysavikService_RegistryKey_Alverel, null);
            FAlverelServer = (string)Registry.GetValue(__SysavikServices_RegistryKey_InstalledServices + FGUID, __SysavikService_RegistryKey_AlverelServer, null);
            // Debug must exist as a DWORD, because a null or non-integer value cannot be unboxed
            // to int.
            FDebug = (int)Registry.GetValue(__SysavikServices_RegistryKey_InstalledServices + FGUID, __SysavikService_RegistryKey_Debug, null);
            FServiceName = (string)Registry.GetValue(__SysavikServices_RegistryKey_InstalledServices + FGUID, __SysavikService_RegistryKey_Name, null);
        }

        /// <summary>
        /// Stores only UpdateStatus, as a DWORD. Read never loads it back, so a new entry holds the
        /// enum's default until it is set.
        /// </summary>
        public void Write()
        {
            Registry.SetValue(__SysavikServices_RegistryKey_InstalledServices + FGUID, __SysavikService_RegistryKey_UpdateStatus, FUpdateStatus, RegistryValueKind.DWord);
        }
    }
}
