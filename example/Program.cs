/*
 * Parses one argument as a COM number or host:port, connects an EviyosDLL, echoes its command log
 * to the console, and prints the firmware version and MaxFrame. It then runs a small window whose
 * single button opens the FRAMEBIN designer. That button is pressed once automatically when the
 * window first shows, and each design sent through the designer goes to SendBitmap, with the
 * result printed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using FenreNor;

namespace FenreNor.Example
{
    /// <summary>
    /// Connects an EviyosDLL to the board named on the command line (a COM number or ip:port),
    /// prints its command log, firmware version and MaxFrame, then opens the FRAMEBIN designer,
    /// whose Send Design sends the drawing with SendBitmap.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("Usage: Example.exe COM-number | ip:port");
                return;
            }

            using (EviyosDLL board = new EviyosDLL())
            {
                board.CommandLog += (sender, e) => Console.WriteLine(e.DisplayText);

                // A colon selects TCP/IP, so "host:5000" splits into host and 5000. Without a
                // colon the whole argument must parse as the COM number, and int.Parse throws on
                // anything else.
                int colon = args[0].IndexOf(':');
                BoardError result = colon < 0
                    ? board.ComportConnect(int.Parse(args[0]))
                    : board.TCPIPConnect(args[0].Substring(0, colon), int.Parse(args[0].Substring(colon + 1)));
                if (result != BoardError.OK)
                {
                    Console.WriteLine("Connect failed: " + result);
                    return;
                }

                string version = "";
                result = board.ReadFirmwareVersion(ref version);
                Console.WriteLine(result == BoardError.OK
                    ? "Firmware " + version + ", MaxFrame " + board.MaxFrame
                    : "Reading the firmware version failed: " + result);

                Form mainForm = new Form();
                mainForm.Text = "FenreNor example";
                mainForm.ClientSize = new Size(260, 60);
                Button openButton = new Button();
                openButton.Text = "Open FRAMEBIN designer";
                openButton.Dock = DockStyle.Fill;
                openButton.Click += delegate
                {
                    // The delegate's bool is what the designer reports as success or failure, so
                    // only BoardError.OK counts as sent.
                    FramebinConverter.ShowDesignerWithResult(mainForm, bitmap =>
                    {
                        BoardError sent = board.SendBitmap(bitmap);
                        Console.WriteLine("SendBitmap: " + sent);
                        return sent == BoardError.OK;
                    });
                };
                mainForm.Controls.Add(openButton);
                // Clicking on Shown opens the designer, owned by mainForm, as soon as the window
                // is up.
                mainForm.Shown += delegate { openButton.PerformClick(); };
                // Application.Run stays inside the using block, so the board stays connected until
                // the window closes and is disposed only then.
                Application.Run(mainForm);
            }
        }
    }
}
