/*
 * Drives a serial QR display at 2400 baud through one lazily created instance on the configured
 * COM port. Commands are text lines: "qr=" plus the payload shows a code, and "img=" clears the
 * screen. The constructor opens the port and starts an endless background loop that logs every
 * line the device sends back.
 */
using System;
using System.Threading.Tasks;
using System.IO.Ports;
using System.Threading;

namespace Brarovo.Front.Api.PayKeeperSbp
{
    public class Display
    {

        private SerialPort sp;
        private static Display _instance;
        private Display(String com)
        {
            sp = new SerialPort(com);
            sp.BaudRate = 2400;
            sp.Open();
            Task.Run(async () =>
            {
                while (true)
                    PluginContext.Log.Info("Com read: " + sp.ReadLine());
            });
        }

        public static Display Instance
        {
            get
            {
                // If opening the port throws, _instance stays null, so the next access tries to
                // open it again.
                if (_instance == null)
                {
                    _instance = new Display(Settings.Default.qrDisplayCom);
                }
                return _instance;
            }
        }

        /// <summary>
        /// Before writing, this polls every 100 ms until no unread input is pending, with no time
        /// limit, so a command is not sent over device output that has not been read yet.
        /// </summary>
        private void Send(string command)
        {
            while (this.sp.BytesToRead > 0)
                Thread.Sleep(100);
            PluginContext.Log.Info("Com write: " + command);
            this.sp.Write(command + "\n");
        }

        public void SendQr(string qr)
        {
            this.Send("qr=" + qr);
        }

        public void Clear()
        {
            // Send appends its own newline, so this command ends with two line breaks.
            this.Send("img=\n");
        }
    }
}
