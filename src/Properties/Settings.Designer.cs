//------------------------------------------------------------------------------
// Settings of the plug-in, in the settings-designer form. Defaults ship in app.config
// (Brarovo.Front.Api.PayKeeperSbp.dll.config beside the plug-in); user-scoped, so they can be set at run time.
//------------------------------------------------------------------------------

namespace Brarovo.Front.Api.PayKeeperSbp.Properties
{
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://shop1.server.paykeeper.ru")]
        public string PAYKEEPER_LK_URL
        {
            get
            {
                return ((string)(this["PAYKEEPER_LK_URL"]));
            }
            set
            {
                this["PAYKEEPER_LK_URL"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("admin")]
        public string PAYKEEPER_LK_USER
        {
            get
            {
                return ((string)(this["PAYKEEPER_LK_USER"]));
            }
            set
            {
                this["PAYKEEPER_LK_USER"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string PAYKEEPER_LK_PASS
        {
            get
            {
                return ((string)(this["PAYKEEPER_LK_PASS"]));
            }
            set
            {
                this["PAYKEEPER_LK_PASS"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("sbp_default")]
        public string psType
        {
            get
            {
                return ((string)(this["psType"]));
            }
            set
            {
                this["psType"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1111")]
        public string iikoUserPin
        {
            get
            {
                return ((string)(this["iikoUserPin"]));
            }
            set
            {
                this["iikoUserPin"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" />")]
        public global::System.Collections.Specialized.StringCollection forcedPaymentsTypesIds
        {
            get
            {
                return ((global::System.Collections.Specialized.StringCollection)(this["forcedPaymentsTypesIds"]));
            }
            set
            {
                this["forcedPaymentsTypesIds"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool removePrepays
        {
            get
            {
                return ((bool)(this["removePrepays"]));
            }
            set
            {
                this["removePrepays"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool handleAllOrdersTypes
        {
            get
            {
                return ((bool)(this["handleAllOrdersTypes"]));
            }
            set
            {
                this["handleAllOrdersTypes"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool paidOrder
        {
            get
            {
                return ((bool)(this["paidOrder"]));
            }
            set
            {
                this["paidOrder"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("15")]
        public int requestsTimeOut
        {
            get
            {
                return ((int)(this["requestsTimeOut"]));
            }
            set
            {
                this["requestsTimeOut"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool transferCart
        {
            get
            {
                return ((bool)(this["transferCart"]));
            }
            set
            {
                this["transferCart"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string cartTax
        {
            get
            {
                return ((string)(this["cartTax"]));
            }
            set
            {
                this["cartTax"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string cartItemType
        {
            get
            {
                return ((string)(this["cartItemType"]));
            }
            set
            {
                this["cartItemType"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string cartPaymentType
        {
            get
            {
                return ((string)(this["cartPaymentType"]));
            }
            set
            {
                this["cartPaymentType"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool qrPrintInPrecheck
        {
            get
            {
                return ((bool)(this["qrPrintInPrecheck"]));
            }
            set
            {
                this["qrPrintInPrecheck"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool printOnPrecheque
        {
            get
            {
                return ((bool)(this["printOnPrecheque"]));
            }
            set
            {
                this["printOnPrecheque"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool printOnReceiptPrinter
        {
            get
            {
                return ((bool)(this["printOnReceiptPrinter"]));
            }
            set
            {
                this["printOnReceiptPrinter"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("AfterFooter")]
        public string qrLocation
        {
            get
            {
                return ((string)(this["qrLocation"]));
            }
            set
            {
                this["qrLocation"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("small")]
        public string qrSize
        {
            get
            {
                return ((string)(this["qrSize"]));
            }
            set
            {
                this["qrSize"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("medium")]
        public string qrCorrection
        {
            get
            {
                return ((string)(this["qrCorrection"]));
            }
            set
            {
                this["qrCorrection"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("f1")]
        public string qrSizeBefore
        {
            get
            {
                return ((string)(this["qrSizeBefore"]));
            }
            set
            {
                this["qrSizeBefore"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Оплата по QR-коду СБП")]
        public string qrTextBefore
        {
            get
            {
                return ((string)(this["qrTextBefore"]));
            }
            set
            {
                this["qrTextBefore"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("f0")]
        public string qrSizeAfter
        {
            get
            {
                return ((string)(this["qrSizeAfter"]));
            }
            set
            {
                this["qrSizeAfter"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string qrTextAfter
        {
            get
            {
                return ((string)(this["qrTextAfter"]));
            }
            set
            {
                this["qrTextAfter"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool qrOnCustomerScreen
        {
            get
            {
                return ((bool)(this["qrOnCustomerScreen"]));
            }
            set
            {
                this["qrOnCustomerScreen"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("00:05:00")]
        public global::System.TimeSpan qrTimeout
        {
            get
            {
                return ((global::System.TimeSpan)(this["qrTimeout"]));
            }
            set
            {
                this["qrTimeout"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int qrDisplayType
        {
            get
            {
                return ((int)(this["qrDisplayType"]));
            }
            set
            {
                this["qrDisplayType"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("COM1")]
        public string qrDisplayCom
        {
            get
            {
                return ((string)(this["qrDisplayCom"]));
            }
            set
            {
                this["qrDisplayCom"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://localhost:5000")]
        public string customerQrUrl
        {
            get
            {
                return ((string)(this["customerQrUrl"]));
            }
            set
            {
                this["customerQrUrl"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("qr")]
        public string customerQrType
        {
            get
            {
                return ((string)(this["customerQrType"]));
            }
            set
            {
                this["customerQrType"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool hideAdvertise
        {
            get
            {
                return ((bool)(this["hideAdvertise"]));
            }
            set
            {
                this["hideAdvertise"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool activeTag
        {
            get
            {
                return ((bool)(this["activeTag"]));
            }
            set
            {
                this["activeTag"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string qrcId
        {
            get
            {
                return ((string)(this["qrcId"]));
            }
            set
            {
                this["qrcId"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5")]
        public int activeTagCheckInterval
        {
            get
            {
                return ((int)(this["activeTagCheckInterval"]));
            }
            set
            {
                this["activeTagCheckInterval"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool activeTagShowPaymentResult
        {
            get
            {
                return ((bool)(this["activeTagShowPaymentResult"]));
            }
            set
            {
                this["activeTagShowPaymentResult"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool kassa3in1
        {
            get
            {
                return ((bool)(this["kassa3in1"]));
            }
            set
            {
                this["kassa3in1"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool showPluginButton
        {
            get
            {
                return ((bool)(this["showPluginButton"]));
            }
            set
            {
                this["showPluginButton"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool closeDeliveryOrder
        {
            get
            {
                return ((bool)(this["closeDeliveryOrder"]));
            }
            set
            {
                this["closeDeliveryOrder"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://api-ru.iiko.services")]
        public string transportApiUrl
        {
            get
            {
                return ((string)(this["transportApiUrl"]));
            }
            set
            {
                this["transportApiUrl"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string transportApiKey
        {
            get
            {
                return ((string)(this["transportApiKey"]));
            }
            set
            {
                this["transportApiKey"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("00000000-0000-0000-0000-000000000000")]
        public global::System.Guid transportOrganisationId
        {
            get
            {
                return ((global::System.Guid)(this["transportOrganisationId"]));
            }
            set
            {
                this["transportOrganisationId"] = value;
            }
        }
    }
}
