/*
 * Drives a QR display on a serial port: the single instance opens the port named in settings at
 * 9600 baud, and each command goes out as a bracketed tag, with the QR text where needed, ending
 * in CRLF. Each public command logs and swallows its own send errors.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Threading.Tasks;
using Brarovo.Front.Api.PayKeeperSbp.Properties;

namespace Brarovo.Front.Api.PayKeeperSbp
{
    public class Qr3
    {
        SerialPort sp;
        private Qr3(string com)
        {
            sp = new SerialPort(com);
            sp.BaudRate = 9600;
            sp.DataBits = 8;
            sp.ReadBufferSize = 4096;
            sp.WriteBufferSize = 4096;
            // Opening here means a missing or busy port throws out of the first Instance access,
            // leaving _instance null, so the next access tries again.
            sp.Open();

            // A background task logs every line the device sends. It blocks in ReadLine and runs
            // for the life of the process, or until a read fails, which it logs.
            Task.Run(() =>
            {
                try { while (true) PluginContext.Log.Info("Com read: " + sp.ReadLine()); }
                catch (Exception e) { PluginContext.Log.Error("Com read stopped: " + e); }
            });
        }

        static Qr3 _instance;

        public static Qr3 Instance => _instance ?? (_instance = new Qr3(Settings.Default.qrDisplayCom));

        /// <summary>
        /// Logs the command as text, writes all of its bytes and flushes so the device receives it
        /// at once.
        /// </summary>
        private void Send(byte[] command)
        {
            PluginContext.Log.Info(Encoding.UTF8.GetString(command));
            sp.Write(command, 0, command.Length);
            sp.BaseStream.Flush();
        }

        // отображает qr
        public void SendQr(string qr)
        {
            try
            {
                // The payload follows the [QR] tag directly in the same line.
                Send(Encoding.UTF8.GetBytes("[QR]" + qr + "\r\n"));
            }
            catch (System.Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        // выводит версию
        public void Version()
        {
            try
            {
                Send(Encoding.UTF8.GetBytes("[V]\r\n"));
            }
            catch (System.Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }
        // очищает qr
        public void Clear()
        {
            try
            {
                Send(Encoding.UTF8.GetBytes("[CQ]\r\n"));
            }
            catch (System.Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        // отправляет устройство в сон
        public void Off()
        {
            try
            {
                Send(Encoding.UTF8.GetBytes("[OFF]\r\n"));
            }
            catch (System.Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }
    }
}
