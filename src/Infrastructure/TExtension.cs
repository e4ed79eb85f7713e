using System.Windows.Markup;

namespace Torsario.Launcher.Infrastructure;

/// <summary>XAML'de çeviri: <c>{i:T 'Türkçe metin'}</c> → <see cref="Loc.T"/>.</summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class TExtension : MarkupExtension
{
    public TExtension() { }
    public TExtension(string key) => Key = key;
    public string Key { get; set; } = "";
    /// <summary>
    /// Resolved once when the XAML loads into a plain string, so the text does not follow a later
    /// language change.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => Loc.T(Key);
}
