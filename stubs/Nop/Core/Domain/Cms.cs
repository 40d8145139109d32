// Stand-in of nopCommerce's Nop.Core.Domain.Cms (widget settings) for the PayPlug plugin.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Cms;

public class WidgetSettings : ISettings
{
    public List<string> ActiveWidgetSystemNames { get; set; } = [];
}
