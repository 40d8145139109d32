// Stand-in of nopCommerce's Nop.Services.Messages (notifications shown on the next page) for the PayPlug plugin.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Newtonsoft.Json;

namespace Nop.Services.Messages;

public enum NotifyType
{
    Success,
    Error,
    Warning
}

public class NotifyData
{
    public NotifyType Type { get; set; }
    public string Message { get; set; }
    public bool Encode { get; set; }
}

public interface INotificationService
{
    void SuccessNotification(string message, bool encode = true);

    void WarningNotification(string message, bool encode = true);

    void ErrorNotification(string message, bool encode = true);

    /// <summary>The notifications waiting to be shown; they are removed.</summary>
    IList<NotifyData> TakeNotifications();
}

/// <summary>Notifications kept in the session (so they survive a redirect), or for the current scope when there is no session.</summary>
public class NotificationService(IHttpContextAccessor httpContextAccessor) : INotificationService
{
    /// <summary>
    /// nopCommerce's NotificationService keeps notifications in TempData and has no
    /// TakeNotifications; this stub uses this session key, or the instance list when no session
    /// exists.
    /// </summary>
    private const string SessionKey = "Nop.Notifications";

    private readonly List<NotifyData> _scopeNotifications = [];

    private ISession Session => httpContextAccessor.HttpContext?.Features.Get<ISessionFeature>()?.Session;

    private List<NotifyData> Load()
    {
        if (Session == null)
            return _scopeNotifications;
        var json = Session.GetString(SessionKey);
        return json == null ? [] : JsonConvert.DeserializeObject<List<NotifyData>>(json);
    }

    private void Save(List<NotifyData> notifications) => Session?.SetString(SessionKey, JsonConvert.SerializeObject(notifications));

    private void Add(NotifyType type, string message, bool encode)
    {
        var notifications = Load();
        notifications.Add(new NotifyData { Type = type, Message = message, Encode = encode });
        Save(notifications);
    }

    public void SuccessNotification(string message, bool encode = true) => Add(NotifyType.Success, message, encode);

    public void WarningNotification(string message, bool encode = true) => Add(NotifyType.Warning, message, encode);

    public void ErrorNotification(string message, bool encode = true) => Add(NotifyType.Error, message, encode);

    public IList<NotifyData> TakeNotifications()
    {
        var notifications = Load().ToList();
        _scopeNotifications.Clear();
        Session?.Remove(SessionKey);
        return notifications;
    }
}
