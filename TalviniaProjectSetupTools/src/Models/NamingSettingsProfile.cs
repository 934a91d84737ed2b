// A saved naming profile holds exactly the members of NamingSettings, so it is that type.
global using NamingSettingsProfile = Talvinia.ProjectSetupTools.Models.NamingSettings;
