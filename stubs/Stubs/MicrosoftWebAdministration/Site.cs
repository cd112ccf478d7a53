// Stand-in for Microsoft.Web.Administration (IIS administration, not served on NuGet): a site is a
// <site> element of system.applicationHost/sites, with its <application> elements and
// <bindings><binding protocol="" bindingInformation="address:port:host"/>.
using System.Net;
using System.Xml.Linq;

namespace Microsoft.Web.Administration;

public class Site
{
    private readonly XElement _element;
    private readonly XElement _sitesSection;

    internal Site(XElement element, XElement sitesSection)
    {
        _element = element;
        _sitesSection = sitesSection;
    }

    public IEnumerable<Application> Applications => _element.Elements("application").Select(app => new Application(app, this)).ToList();

    public IEnumerable<Binding> Bindings => (_element.Element("bindings")?.Elements("binding") ?? []).Select(binding => new Binding(binding)).ToList();

    /// <summary>
    /// The pool for applications that name none: the site's applicationDefaults, then the sites
    /// section's, then IIS's own default pool.
    /// </summary>
    internal string DefaultApplicationPoolName =>
        (string?)_element.Element("applicationDefaults")?.Attribute("applicationPool")
        ?? (string?)_sitesSection.Element("applicationDefaults")?.Attribute("applicationPool")
        ?? "DefaultAppPool";
}

public class Application
{
    private readonly XElement _element;
    private readonly Site _site;

    internal Application(XElement element, Site site)
    {
        _element = element;
        _site = site;
    }

    public string ApplicationPoolName => (string?)_element.Attribute("applicationPool") ?? _site.DefaultApplicationPoolName;
}

public class Binding
{
    internal Binding(XElement element)
    {
        Protocol = (string?)element.Attribute("protocol") ?? string.Empty;
        var information = (string?)element.Attribute("bindingInformation") ?? string.Empty;

        // "address:port:host"; an IPv6 address is written in brackets, so the last two colons split
        // the parts. Non-HTTP bindings such as "808:*" have no endpoint.
        var hostSeparator = information.LastIndexOf(':');
        var portSeparator = hostSeparator > 0 ? information.LastIndexOf(':', hostSeparator - 1) : -1;
        if (portSeparator < 0)
        {
            return;
        }

        Host = information[(hostSeparator + 1)..];
        var address = information[..portSeparator].Trim('[', ']');
        if (int.TryParse(information[(portSeparator + 1)..hostSeparator], out var port) &&
            (address is "*" or "" || IPAddress.TryParse(address, out _)))
        {
            EndPoint = new IPEndPoint(address is "*" or "" ? IPAddress.Any : IPAddress.Parse(address), port);
        }
    }

    public string Protocol { get; }

    public string? Host { get; }

    public IPEndPoint? EndPoint { get; }
}
