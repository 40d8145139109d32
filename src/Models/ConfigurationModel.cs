/*
 * Holds the settings edited on the payment plugin's admin configuration page, passed between
 * controller and view as a record based on BaseNopModel. Nearly every setting is paired with a
 * boolean _OverrideForStore flag, read together with ActiveStoreScopeConfiguration for multi-store
 * editing. Integer IDs such as TransactModeId pick from matching SelectList properties. The nested
 * models carry per-language text and the list of payment methods shown for selection.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;
using System;
using System.Collections.Generic;

namespace MelveVo.Plugin.Payments.PayPlugPayment.Models
{
    /// <summary>
    /// Represents a configuration model
    /// </summary>
    public record ConfigurationModel : BaseNopModel, ILocalizedModel<ConfigurationModel.ConfigurationLocalizedModel>
    {

        /// <summary>
        /// Add localization support
        /// </summary>        
        public IList<ConfigurationLocalizedModel> Locales { get; set; }
        #region Ctor

        /// <summary>
        /// Starts all three collections empty rather than null, so code that loops over locales,
        /// available methods or selected IDs can run before anything fills them.
        /// </summary>
        public ConfigurationModel()
        {
            Locales = new List<ConfigurationLocalizedModel>();
            AvailableMethods = new List<PayPlugMethodListModel>();
            SelectedMethodIds = new List<string>();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Store scope the page is being edited for; the _OverrideForStore flags below are read
        /// alongside it.
        /// </summary>
        public int ActiveStoreScopeConfiguration { get; set; }
        /// <summary>
        /// Redirection Tip Properties For Mulitlanguage
        /// </summary>
        public class ConfigurationLocalizedModel : ILocalizedLocaleModel
        {
            /// <summary>
            /// One entry per language, so a store with two languages holds two items in Locales.
            /// </summary>
            public int LanguageId { get; set; }

            /// <summary>
            /// Uses the same resource key as the top-level RedirectionTip, which this class holds
            /// per language.
            /// </summary>
            [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPlugPayment.RedirectionTip")]
            public string RedirectionTip { get; set; }

        }

        /// <summary>
        /// General Configuration
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPlugPayment.UseSandbox")]
        public bool UseSandbox { get; set; }

        /// <summary>
        /// Each _OverrideForStore flag belongs to the property just above it and marks that value
        /// as set for the current store scope.
        /// </summary>
        public bool UseSandbox_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPlugPayment.TestApiKey")]
        public string TestApiKey { get; set; }

        public bool TestApiKey_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPlugPayment.LiveApiKey")]
        public string LiveApiKey { get; set; }

        public bool LiveApiKey_OverrideForStore { get; set; }

        /// <summary>
        /// Unlike its neighbours, it has no display-name attribute and no override flag.
        /// </summary>
        public string ApiMode { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPlugPayment.WebhookUrl")]
        public string WebhookUrl { get; set; }
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPlugPayment.TransactMode")]
        public int TransactModeId { get; set; }
        public bool TransactModeId_OverrideForStore { get; set; }

        /// <summary>
        /// Options for TransactModeId; the chosen option's value is stored as the int.
        /// </summary>
        public SelectList TransactModeValues { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPlugPayment.PaymentFlow")]
        public int PaymentFlowId { get; set; }
        public bool PaymentFlowId_OverrideForStore { get; set; }

        public SelectList PaymentFlowValues { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPlugPayment.UseIntegratedPayment")]
        public bool UseIntegratedPayment { get; set; }
        public bool UseIntegratedPayment_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPlugPayment.EnabledMethods")]
        public IList<string> SelectedMethodIds { get; set; }
        public bool EnabledMethods_OverrideForStore { get; set; }

        /// <summary>
        /// All methods offered for selection, each with its own Selected flag.
        /// </summary>
        public IList<PayPlugMethodListModel> AvailableMethods { get; set; }


        /// <summary>
        /// Stored as a whole number of days.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPlugPayment.OneyExpectedDeliveryDays")]
        public int OneyExpectedDeliveryDays { get; set; }
        public bool OneyExpectedDeliveryDays_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPlugPayment.CreateOrderMode")]
        public int CreateOrderModeId { get; set; }

        public bool CreateOrderModeId_OverrideForStore { get; set; }

        public SelectList CreateOrderModeValues { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPlugPayment.SkipPaymentInfo")]
        public bool SkipPaymentInfo { get; set; }

        public bool SkipPaymentInfo_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPlugPayment.Force3ds")]
        public bool Force3ds { get; set; }

        public bool Force3ds_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPlugPayment.AllowSaveCard")]
        public bool AllowSaveCard { get; set; }

        public bool AllowSaveCard_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPlugPayment.Description")]
        public string Description { get; set; }

        public bool Description_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPlugPayment.RedirectionTip")]
        public string RedirectionTip { get; set; }

        public bool RedirectionTip_OverrideForStore { get; set; }

        /// <summary>
        /// Fixed amount; when AdditionalFeePercentage is true, the same number is read as a
        /// percentage instead.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPlugPayment.AdditionalFee")]
        public decimal AdditionalFee { get; set; }

        public bool AdditionalFee_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPlugPayment.AdditionalFeePercentage")]
        public bool AdditionalFeePercentage { get; set; }

        public bool AdditionalFeePercentage_OverrideForStore { get; set; }

        /// <summary>
        /// No override flag goes with it, so it has no per-store toggle on this model.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPlugPayment.showDebugInfo")]
        public bool showDebugInfo { get; set; }

        #region Lincense System

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPlugPayment.StoreUrl")]
        public string? StoreUrl { get; set; }
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPlugPayment.SerialNumber")]
        public string? SerialNumber { get; set; }
        /// <summary>
        /// Licence fields hold state for display; the enum's values are defined elsewhere.
        /// </summary>
        public LicenseStatus LicenseStatus { get; set; }
        /// <summary>
        /// Kept as a string, not a date, so it is shown as given.
        /// </summary>
        public String? TrialPeriodEnd { get; set; }    
        public string? CurrencyWarning { get; set; }
        /// <summary>
        /// One row in the method picker: Id identifies the method, Name and Hint are display text.
        /// </summary>
        public class PayPlugMethodListModel
        {
            public string Id { get; set; }
            public string Name { get; set; }
           
            public string Hint { get; set; }

            /// <summary>
            /// Marks whether this method is ticked in the list shown to the admin.
            /// </summary>
            public bool Selected { get; set; }
        }
        #endregion
        #endregion
    
}
}
