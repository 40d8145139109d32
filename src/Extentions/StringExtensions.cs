using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Infrastructure;
using Nop.Services;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Framework.Models;
using System;

namespace MelveVo.Plugin.Payments.PayPlugPayment.Extentions;

/// <summary>
/// Represents String extensions
/// </summary>
public static class StringExtensions
{
    /// <summary>
    /// Convert base64 or uri-base64 string to html object
    /// </summary>
    public static IHtmlContent ConvertToHtmlString(this string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return new HtmlString(string.Empty);

        //Fix embedded ; in uri-encoded text because it cannot be posted to view.
        text = text.Replace(";", "%3B");

        return new HtmlString(text);
    }

    /// <summary>
    /// Fix base 64 porblem with + to A
    /// </summary>
    public static string FixIllegalJavaScriptChars(this string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return text;

        //Fix + in base64 string because it cannot be posted to view, + become A
        text = text.Replace("+", "A");

        return text;
    }
}
