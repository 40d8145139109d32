using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Payments.PayPlugPayment.Services;

/// <summary>
/// Exception carrying a PayPlug API error response, including the parsed
/// <c>details</c> envelope.
/// </summary>
public class PayPlugException : Exception
{
    public PayPlugException(int status, string apiMessage, string errorId, JToken details, string rawBody)
        : base(ComposeMessage(status, apiMessage, details))
    {
        Status = status;
        ApiMessage = apiMessage;
        ErrorId = errorId;
        Details = details;
        RawBody = rawBody;
    }

    public PayPlugException(string message, Exception inner)
        : base(message, inner)
    {
        ApiMessage = message;
    }

    /// <summary>HTTP status returned by PayPlug.</summary>
    public int Status { get; }

    /// <summary>Human-readable <c>message</c> from the PayPlug error body.</summary>
    public string ApiMessage { get; }

    /// <summary>PayPlug error id.</summary>
    public string ErrorId { get; }

    /// <summary>
    /// Parsed <c>details</c> envelope attached to the error.
    /// </summary>
    public JToken Details { get; }

    /// <summary>Raw response body.</summary>
    public string RawBody { get; }

    /// <summary>True when the failure is a validation error (HTTP 400).</summary>
    public bool IsBadRequest => Status == 400;

    /// <summary>True when the failure is an authentication error (HTTP 401).</summary>
    public bool IsUnauthorized => Status == 401;

    /// <summary>True when the failure is an authorization error (HTTP 403).</summary>
    public bool IsForbidden => Status == 403;

    /// <summary>True when the failure is "resource not found" (HTTP 404).</summary>
    public bool IsNotFound => Status == 404;

    /// <summary>
    /// Flattened list of detail keys for diagnostics / log messages, in dotted-path
    /// notation.
    /// </summary>
    public IList<string> GetDetailFields()
    {
        var fields = new List<string>();
        Walk(Details, "", fields);
        return fields;
    }

    /// <summary>
    /// True when any detail key matches the given field path (case-insensitive,
    /// or a key nested below it).
    /// </summary>
    public bool HasDetailFor(string field)
    {
        if (string.IsNullOrWhiteSpace(field))
            return false;
        return GetDetailFields().Any(f =>
            f.Equals(field, StringComparison.OrdinalIgnoreCase) ||
            f.StartsWith(field + ".", StringComparison.OrdinalIgnoreCase));
    }

    private static void Walk(JToken node, string path, List<string> sink)
    {
        if (node == null || node.Type == JTokenType.Null)
            return;

        if (node.Type == JTokenType.Object)
        {
            foreach (var prop in ((JObject)node).Properties())
                Walk(prop.Value, string.IsNullOrEmpty(path) ? prop.Name : path + "." + prop.Name, sink);
            return;
        }

        if (node.Type == JTokenType.Array)
        {
            // Recurse into object elements with the current path unchanged; an array
            // without object elements records the path itself.
            var emittedFromObject = false;
            foreach (var item in (JArray)node)
            {
                if (item.Type == JTokenType.Object)
                {
                    emittedFromObject = true;
                    Walk(item, path, sink);
                }
            }
            if (!emittedFromObject && !string.IsNullOrEmpty(path))
                sink.Add(path);
            return;
        }

        // Scalar — record the path so callers can match on the leaf field name.
        if (!string.IsNullOrEmpty(path))
            sink.Add(path);
    }

    /// <summary>
    /// Pulls a message out of a PayPlug detail node: a string is returned as is,
    /// an object is rendered as <c>name=value</c> pairs.
    /// </summary>
    private static string ExtractMessage(JToken node)
    {
        if (node == null || node.Type == JTokenType.Null)
            return null;

        try
        {
            if (node.Type == JTokenType.String)
                return node.Value<string>();

            var collected = new List<string>();
            if (node.Type == JTokenType.Object)
            {
                foreach (var prop in ((JObject)node).Properties())
                {
                    var val = prop.Value.Type == JTokenType.String
                        ? prop.Value.Value<string>()
                        : prop.Value.ToString(Newtonsoft.Json.Formatting.None);
                    collected.Add(prop.Name + "=" + val);
                }
                return string.Join(", ", collected);
            }

            return node.ToString(Newtonsoft.Json.Formatting.None);
        }
        catch
        {
            return null;
        }
    }

    private static string ComposeMessage(int status, string apiMessage, JToken details)
    {
        var headline = !string.IsNullOrWhiteSpace(apiMessage)
            ? apiMessage.Trim()
            : "PayPlug API error " + status + ")";

        var detailMessage = ExtractMessage(details);
        if (!string.IsNullOrWhiteSpace(detailMessage))
            headline = headline + " (" + detailMessage + ")";

        return headline;
    }
}
