/*
 * Routes showing and hiding of the payment QR to one of four outputs chosen by
 * Settings.Default.qrDisplayType. The values are 1 for the serial Display, 2 for the HTTP
 * CustomerQr screen, 3 for Mertech and 4 for Qr3. Any other value does nothing. Hide catches
 * failures for each device separately and adds an operator warning. Show has a single catch that
 * only logs.
 */
using Brarovo.Front.Api.PayKeeperSbp.Models;
using System;

namespace Brarovo.Front.Api.PayKeeperSbp
{
    public static class Helper
    {
        /// <summary>
        /// The checks are separate ifs rather than else-ifs, but a single setting value matches at
        /// most one of them.
        /// </summary>
        public static void Hide()
        {
            if (Settings.Default.qrDisplayType == 1)
            {
                try
                {
                    Display.Instance.Clear();
                }
                catch (Exception er)
                {
                    PluginContext.Log.Error(er.ToString());
                    PluginContext.Operations.AddWarningMessage("Telemetron: невозможно подключиться к дисплею", "PayKeeperSbp");
                }
            }
            // No catch is needed here, because CustomerQr.Hide catches and logs its own
            // exceptions.
            if (Settings.Default.qrDisplayType == 2)
                CustomerQr.Hide();

            if (Settings.Default.qrDisplayType == 3)
            {
                try
                {
                    Mertech.Instance.Clear();
                }
                catch (Exception er)
                {
                    PluginContext.Log.Error(er.ToString());
                    PluginContext.Operations.AddWarningMessage("Mertech: невозможно подключиться к дисплею", "PayKeeperSbp");
                }
            }

            if (Settings.Default.qrDisplayType == 4)
            {
                try
                {
                    Qr3.Instance.Clear();
                    // Qr3 is cleared first and then switched off. If Clear throws, Off is skipped.
                    Qr3.Instance.Off();
                }
                catch (Exception er)
                {
                    PluginContext.Log.Error(er.ToString());
                    PluginContext.Operations.AddWarningMessage("R-Call: невозможно подключиться к дисплею", "PayKeeperSbp");
                }
            }
        }

        /// <summary>
        /// Device types 1, 3 and 4 receive the raw QR string and render it themselves. Type 2
        /// renders the code locally into a GIF and sends the image. Failures are logged but show no
        /// operator warning, unlike Hide.
        /// </summary>
        public static void Show(string qr, decimal sum)
        {
            try
            {
                if (Settings.Default.qrDisplayType == 1)
                    Display.Instance.SendQr(qr);
                if (Settings.Default.qrDisplayType == 2)
                {
                    // ECC level Q, no forced UTF-8, default ECI. Version -1 lets QRCoder pick the
                    // smallest version that fits. Every QR object, the image and the stream are
                    // disposed once the bytes are taken.
                    using (var generator = new global::QRCoder.QRCodeGenerator())
                    using (var qrData = generator.CreateQrCode(
                            qr,
                            global::QRCoder.QRCodeGenerator.ECCLevel.Q,
                            false,
                            false,
                            global::QRCoder.QRCodeGenerator.EciMode.Default,
                            -1
                        ))
                    using (var qrCode = new global::QRCoder.QRCode(qrData))
                    using (var img = qrCode.GetGraphic(20))
                    using (var ms = new System.IO.MemoryStream())
                    {
                        // GetGraphic(20) draws each QR module as 20 pixels, so a 33-module code
                        // becomes a 660-pixel-wide image.
                        img.Save(ms, System.Drawing.Imaging.ImageFormat.Gif);
                        var bytes = ms.ToArray();

                        // The caption is the configured qrTextBefore, not the QR payload itself.
                        CustomerQr.Show(Settings.Default.qrTextBefore, sum, bytes);
                    }
                }

                if (Settings.Default.qrDisplayType == 3)
                    Mertech.Instance.SendQr(qr);

                if (Settings.Default.qrDisplayType == 4)
                    Qr3.Instance.SendQr(qr);
            }
            catch (Exception er)
            {
                PluginContext.Log.Error(er.ToString());
            }
        }
    }
}
