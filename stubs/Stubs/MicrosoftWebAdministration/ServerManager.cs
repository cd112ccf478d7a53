// Stand-in for Microsoft.Web.Administration (IIS administration, not served on NuGet): ServerManager
// reads and writes an applicationHost.config XML file. Pools, sites, applications and each pool's
// environmentVariables come from the file's system.applicationHost sections; CommitChanges saves it.
// The pool's runtime state and worker processes, which IIS keeps outside the file, are recorded in
// the pool's <add> element: a "state" attribute and <workerProcesses><add processId="" state=""/>.
using System.Xml.Linq;

namespace Microsoft.Web.Administration;

public sealed class ServerManager : IDisposable
{
    private readonly string _applicationHostConfigurationPath;
    private readonly XDocument _document;

    /// <summary>
    /// Uses the file named by APP_POOL_CONFIG when set, else the standard IIS location.
    /// </summary>
    public ServerManager() : this(DefaultApplicationHostConfigurationPath())
    {
    }

    public ServerManager(string applicationHostConfigurationPath)
    {
        _applicationHostConfigurationPath = applicationHostConfigurationPath;
        _document = XDocument.Load(applicationHostConfigurationPath);
    }

    public IEnumerable<ApplicationPool> ApplicationPools
    {
        get
        {
            var section = GetSectionElement("system.applicationHost/applicationPools");
            var defaults = section.Element("applicationPoolDefaults");
            return section.Elements("add").Select(pool => new ApplicationPool(pool, defaults, this)).ToList();
        }
    }

    public IEnumerable<Site> Sites
    {
        get
        {
            var section = GetSectionElement("system.applicationHost/sites");
            return section.Elements("site").Select(site => new Site(site, section)).ToList();
        }
    }

    public Configuration GetApplicationHostConfiguration() => new(this);

    public void CommitChanges() => _document.Save(_applicationHostConfigurationPath);

    public void Dispose()
    {
    }

    /// <summary>
    /// Walks the slash-separated section path from the root element, adding missing levels (they
    /// reach the file only through CommitChanges).
    /// </summary>
    internal XElement GetSectionElement(string sectionPath)
    {
        var element = _document.Root ?? throw new InvalidDataException($"{_applicationHostConfigurationPath} has no root element.");
        foreach (var name in sectionPath.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            var child = element.Element(name);
            if (child == null)
            {
                child = new XElement(name);
                element.Add(child);
            }
            element = child;
        }
        return element;
    }

    private static string DefaultApplicationHostConfigurationPath()
    {
        var configured = Environment.GetEnvironmentVariable("APP_POOL_CONFIG");
        return string.IsNullOrWhiteSpace(configured)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "inetsrv", "config", "applicationHost.config")
            : configured;
    }
}

public sealed class Configuration
{
    private readonly ServerManager _serverManager;

    internal Configuration(ServerManager serverManager)
    {
        _serverManager = serverManager;
    }

    public ConfigurationElement GetSection(string sectionPath) => new(_serverManager.GetSectionElement(sectionPath));
}
