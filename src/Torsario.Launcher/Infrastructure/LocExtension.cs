using System;
using System.Windows.Markup;

namespace Torsario.Launcher.Infrastructure;

/// <summary>XAML metinleri için: <c>{inf:Loc 'Türkçe metin'}</c> → <see cref="Loc.T"/>.</summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class LocExtension : MarkupExtension
{
    public LocExtension(string key) { Key = key; }

    public string Key { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider) => Loc.T(Key);
}
