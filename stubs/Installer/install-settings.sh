#!/usr/bin/env bash
# Stand-in for the service's installer: writes the settings that the service reads from the
# registry, with Mono's own Microsoft.Win32.Registry.SetValue (Mono keeps HKEY_LOCAL_MACHINE as files, under
# MONO_REGISTRY_PATH when that is set). The version check itself stays as it is.
# Usage: install-settings.sh GUID SERVER [DATABASE] [HOME_ORGANIZATION_KEY] [NAME]
set -e
export SETTING_GUID="$1" SETTING_SERVER="$2" SETTING_DATABASE="${3:-Alverel}" SETTING_HOME_ORGANIZATION_KEY="${4:-000000010000000000000001}" SETTING_NAME="${5:-ZendeDor}"
csharp -e '
string vKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Sysavik Technologies\Sysavik System\Installed Services\" + Environment.GetEnvironmentVariable("SETTING_GUID");
Microsoft.Win32.Registry.SetValue(vKey, "HomeOrganizationKey", Environment.GetEnvironmentVariable("SETTING_HOME_ORGANIZATION_KEY"));
Microsoft.Win32.Registry.SetValue(vKey, "Alverel", Environment.GetEnvironmentVariable("SETTING_DATABASE"));
Microsoft.Win32.Registry.SetValue(vKey, "AlverelServer", Environment.GetEnvironmentVariable("SETTING_SERVER"));
Microsoft.Win32.Registry.SetValue(vKey, "Debug", 0, Microsoft.Win32.RegistryValueKind.DWord);
Microsoft.Win32.Registry.SetValue(vKey, "Name", Environment.GetEnvironmentVariable("SETTING_NAME"));
// The release of the .NET Framework that Mono stands in for: 528040 is 4.8, which this build targets.
Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release", 528040, Microsoft.Win32.RegistryValueKind.DWord);
'
