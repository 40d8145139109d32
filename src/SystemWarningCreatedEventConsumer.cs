/*
 * Adds the plugin's licence message to the admin system warnings when that list is built. If the
 * plugin returns a null or empty message, nothing is added.
 */
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;

namespace MelveVo.Plugin.Payments.PayPlugPayment;

public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
{

    private readonly TestDataPlugin _plugin;

    public SystemWarningCreatedEventConsumer(TestDataPlugin plugin)
    {
        _plugin = plugin;
    }

    public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
    {

        string message = await _plugin.GetMessageAboutLicenceAsync();

        if (string.IsNullOrEmpty(message))
        {
            return;
        }

        // DontEncode shows the text without HTML encoding, and the plugin's system name is
        // prefixed to the message.
        eventMessage.SystemWarnings.Add(new()
        {
            Level = SystemWarningLevel.CopyrightRemovalKey,
            Text = $"{PluginLog.SystemName}: {message}",
            DontEncode = true,
        });
    }

}
