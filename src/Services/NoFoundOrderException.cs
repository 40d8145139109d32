namespace MelveVo.Plugin.Payments.PayPlugPayment.Services;

/// <summary>
/// Exception fired when order is not found.
/// </summary>
public class NoFoundOrderException : Exception
{
    /// <summary>
    /// constructor
    /// </summary>
    public NoFoundOrderException()
    {
    }

    /// <summary>
    /// constructor
    /// </summary>
    /// <param name="message"></param>
    public NoFoundOrderException(string message) : base(message)
    {
    }

    /// <summary>
    /// constructor
    /// </summary>
    /// <param name="message"></param>
    /// <param name="err"></param>
    public NoFoundOrderException(string message, Exception err) : base(message, err)
    {
    }
}
