using System.Reflection;

[assembly: AssemblyVersion(Itb.Version)]
[assembly: AssemblyFileVersion(Itb.Version)]

// The first GetLogger of the program loads the log4net section of OpusServiceManagement.dll.config.
[assembly: log4net.Config.XmlConfigurator]
