using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Globalization;
using System.Resources;

[GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
[DebuggerNonUserCode]
internal sealed class ResourceText
{
    private static ResourceManager _resourceManager;
    private static CultureInfo _culture;

    internal static ResourceManager GetResourceManager()
    {
        if (object.ReferenceEquals(_resourceManager, null))
        {
            _resourceManager = new ResourceManager(StringLookup.cx(-1028518541), typeof(ResourceText).Assembly);
        }
        return _resourceManager;
    }

    internal static CultureInfo GetCulture()
    {
        return _culture;
    }

    internal static void SetCulture(CultureInfo culture)
    {
        _culture = culture;
    }
}
