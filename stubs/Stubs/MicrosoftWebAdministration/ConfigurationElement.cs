// Stand-in for Microsoft.Web.Administration (IIS administration, not served on NuGet):
// ConfigurationElement and ConfigurationElementCollection as views over the elements of the
// applicationHost.config XML document; changes reach the file through ServerManager.CommitChanges.
using System.Collections;
using System.Globalization;
using System.Xml.Linq;

namespace Microsoft.Web.Administration;

public class ConfigurationElement
{
    private readonly XElement? _parent;
    private readonly string _tagName;
    private XElement? _element;

    internal ConfigurationElement(XElement element)
    {
        _element = element;
        _tagName = element.Name.LocalName;
    }

    /// <summary>
    /// A view of the child element with this tag, which is added to the parent on the first write.
    /// </summary>
    internal ConfigurationElement(XElement parent, string tagName)
    {
        _parent = parent;
        _tagName = tagName;
        _element = parent.Element(tagName);
    }

    internal XElement? Element => _element;

    internal XElement EnsureElement()
    {
        if (_element == null)
        {
            _element = new XElement(_tagName);
            _parent?.Add(_element);
        }
        return _element;
    }

    public string ElementTagName => _tagName;

    /// <summary>
    /// The attribute's text as written in the file, or the inherited default, or null.
    /// </summary>
    public object? GetAttributeValue(string attributeName) => _element?.Attribute(attributeName)?.Value ?? GetDefaultAttributeValue(attributeName);

    public void SetAttributeValue(string attributeName, object value)
    {
        var text = value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        EnsureElement().SetAttributeValue(attributeName, text);
    }

    /// <summary>
    /// The element's own items, as for a section such as applicationPools.
    /// </summary>
    public ConfigurationElementCollection GetCollection() => new(this, null);

    public ConfigurationElementCollection GetCollection(string collectionName) => new(this, collectionName);

    protected virtual string? GetDefaultAttributeValue(string attributeName) => null;

    internal bool? GetBoolean(string attributeName) => GetAttributeValue(attributeName) is string text ? bool.Parse(text) : null;

    internal TEnum? GetEnum<TEnum>(string attributeName) where TEnum : struct, Enum =>
        GetAttributeValue(attributeName) is string text ? Enum.Parse<TEnum>(text, true) : null;
}

public class ConfigurationElementCollection : IEnumerable<ConfigurationElement>
{
    private readonly ConfigurationElement _owner;
    private readonly string? _collectionName;

    internal ConfigurationElementCollection(ConfigurationElement owner, string? collectionName)
    {
        _owner = owner;
        _collectionName = collectionName;
    }

    private XElement? Container => _collectionName == null ? _owner.Element : _owner.Element?.Element(_collectionName);

    /// <summary>
    /// Creates a detached element; Add puts it into the collection.
    /// </summary>
    public ConfigurationElement CreateElement(string elementTagName) => new(new XElement(elementTagName));

    public ConfigurationElement Add(ConfigurationElement element)
    {
        var container = Container;
        if (container == null)
        {
            container = new XElement(_collectionName!);
            _owner.EnsureElement().Add(container);
        }
        container.Add(element.EnsureElement());
        return element;
    }

    public void Remove(ConfigurationElement element) => element.Element?.Remove();

    public IEnumerator<ConfigurationElement> GetEnumerator() =>
        (Container?.Elements() ?? []).Select(item => new ConfigurationElement(item)).ToList().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
