/*
 * Drives a Mertech display over a serial port at 115200 baud with 8 data bits, through one lazily
 * created instance on the configured COM port. SendQr wraps the UTF-8 payload in a binary frame: a
 * header of 02 F2 02, two length bytes, the payload, then a trailer of 02 F2 03. Clear sends a
 * fixed frame that carries the text "CLS". Both catch and log errors instead of throwing.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.Collections.Generic;

namespace Brarovo.Front.Api.PayKeeperSbp
{
    public class Mertech
    {

        private SerialPort sp;
        private static Mertech _instance;
        private Mertech(String com)
        {
            sp = new SerialPort(com);
            sp.BaudRate = 115200;
            sp.DataBits = 8;
            sp.ReadBufferSize = 4096;
            sp.WriteBufferSize = 4096;
            sp.ReadTimeout = 200;
            sp.Open();
        }

        public static Mertech Instance
        {
            get
            {
                if (_instance == null)
                {
                    // If opening the port throws, _instance stays null, so the next access tries
                    // again.
                    _instance = new Mertech(Settings.Default.qrDisplayCom);
                }
                return _instance;
            }
        }

        private void Send(byte[] command)
        {
            this.sp.Write(command, 0, command.Length);
            // Flushing the base stream after each write pushes the whole frame out before the
            // method returns.
            this.sp.BaseStream.Flush();
        }

        public void SendQr(string qr)
        {
            try
            {
                var bytes = Encoding.UTF8.GetBytes(qr);
                var list = new List<byte>();
                // Shifting the length right by 31 gives 0 for any non-negative length, and the
                // second byte keeps only the low 8 bits. For a 300-byte payload the length bytes
                // are 0x00 and 0x2C, because 300 & 0xFF = 44.
                list.AddRange(new byte[]
                {
                    0x02,
                    0xF2,
                    0x02,
                    (byte) (bytes.Length>>31),
                    (byte) (bytes.Length),
                });
                list.AddRange(bytes);
                list.AddRange(new byte[]
                {
                    0x02,
                    0xF2,
                    0x03,
                });
                Send(list.ToArray());
            }
            catch (Exception er)
            {
                PluginContext.Log.Error(er.ToString());
            }
        }

        public void Clear()
        {
            try
            {
                Send(new byte[]
                {
                    0x02,
                    0xF0,
                    0x03,
                    (byte) 'C',
                    (byte) 'L',
                    (byte) 'S',
                    0x03
                });
            }
            catch (Exception er)
            {
                PluginContext.Log.Error(er.ToString());
            }
        }

    }
}
