/*
 * Controls a board through the inherited BoardLibrary command channel. Each setting is sent by
 * SendEviyosCommand as the text "@name{payload}", and each reading is an "@name" query parsed by
 * the base class's typed read helpers. Setters check their ranges first and return OUT_OF_RANGE
 * without sending anything. Some readings are translated before they are returned: the operation
 * mode can take two queries, and raw current codes become selectors 0–3. ReadMaxFrame, which
 * ReadParameter calls, stores the frame count that SetCurrentFrame uses as its bound. Images and
 * raw bytes go out between an opening "@…{" write and a closing "}".
 */
using System.Text;
using System.Threading;
using System.Drawing.Imaging;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace FenreNor
{
    public class EviyosDLL : BoardLibrary
    {
        private const string DllVersion = "1.0.0.1";
        private const string PreviewFirmwareVersion = "0.0.0.0";
        private const int PreviewMaxFrame = 10;
        private const int BitmapWidth = 320;
        private const int BitmapHeight = 80;

        /// <summary>
        /// Frame count from the last successful ReadMaxFrame. It stays 0 until one succeeds, and
        /// while it is 0 SetCurrentFrame rejects every index.
        /// </summary>
        private int _maxFrame = 0;

        public EviyosDLL()
        {
            // Sets the inherited flag in the constructor, so it is in place before any command
            // goes out.
            NeedNewLine = true;
        }

        public override BoardError ReadDLLVersion(ref string version)
        {
            version = DllVersion;
            return BoardError.OK;
        }

        /// <summary>
        /// The 57600 default only applies to calls made through an EviyosDLL reference. C# takes
        /// default arguments from the static type, so a call made through a BoardLibrary reference
        /// uses the base class's default.
        /// </summary>
        public override BoardError ComportConnect(int portNum, int baudRate = 57600)
        {
            return base.ComportConnect(portNum, baudRate);
        }

        public override BoardError ReadFirmwareVersion(ref string version)
        {
            BoardError result = ReadStringCommand("@firmware", "@firmware{}", PreviewFirmwareVersion, ref version);
            if (result != BoardError.OK)
            {
                return result;
            }
            // A reply of "ERR", in any letter case, is reported as a read failure and is not
            // returned as a version.
            if (string.Equals(version, "ERR", StringComparison.OrdinalIgnoreCase))
            {
                return BoardError.FAILED_TO_READ;
            }
            return BoardError.OK;
        }

        /// <summary>
        /// Reads the operation mode and retries once after 100 ms if it fails, then reads the max
        /// frame count. The result is OK whenever the max-frame read succeeds; otherwise it is the
        /// outcome of the mode read. The mode value itself is not kept.
        /// </summary>
        public override BoardError ReadParameter()
        {
            OperationMode mode = OperationMode.INVALID;
            BoardError result = ReadOperationMode(ref mode);
            if (result != BoardError.OK)
            {
                Thread.Sleep(100);
                result = ReadOperationMode(ref mode);
            }

            int maxFrame = 0;
            if (ReadMaxFrame(ref maxFrame) == BoardError.OK)
            {
                return BoardError.OK;
            }
            return result;
        }

        public BoardError ReadRemarks(ref ushort value)
        {
            return ReadHexCommand("@notebook", "@notebook{}", 0, ref value);
        }

        public BoardError SetRemarks(ushort value, bool verify = false)
        {
            // The value goes out as four uppercase hex digits, so 255 becomes "@notebook{00FF}".
            return SendEviyosCommand("notebook", value.ToString("X4"), verify);
        }

        public BoardError ReadTemperature(int index, ref int value)
        {
            // Only sensors 1 and 2 are accepted; index 1 builds the query "@temp1".
            if (index < 1 || index > 2)
            {
                return BoardError.OUT_OF_RANGE;
            }
            string command = "@temp" + index;
            return ReadIntCommand(command, command + "{}", 25, ref value);
        }

        public BoardError ReadVoltage(int index, ref ushort value)
        {
            // Accepts indices 1 through PreviewMaxFrame (10) and builds "@volt1" to "@volt10".
            if (index < 1 || index > PreviewMaxFrame)
            {
                return BoardError.OUT_OF_RANGE;
            }
            string command = "@volt" + index;
            return ReadHexCommand(command, command + "{}", 0, ref value);
        }

        public BoardError ReadAutoState(ref int value)
        {
            return ReadIntCommand("@autostate", "@autostate{}", 0, ref value);
        }

        public BoardError ReadCurrent(ref int value)
        {
            BoardError result = ReadIntCommand("@current", "@current{}", 0, ref value);
            if (result != BoardError.OK)
            {
                return result;
            }
            // Maps the raw codes 2, 130, 258 and 386, which are 128 apart, to selectors 0–3. For
            // example, 258 = 2 + 2·128 gives 2. Any other number is returned unchanged with OK.
            if (value == 2)
            {
                value = 0;
            }
            else if (value == 130)
            {
                value = 1;
            }
            else if (value == 258)
            {
                value = 2;
            }
            else if (value == 386)
            {
                value = 3;
            }
            return BoardError.OK;
        }

        public BoardError ReadInput(ref int value)
        {
            return ReadIntCommand("@input", "@input{}", 0, ref value);
        }

        public BoardError ReadOperationMode(ref OperationMode mode)
        {
            int readResult = 0;
            BoardError result = ReadIntCommand("@opmode", "@opmode{}", 3, ref readResult);
            if (result != BoardError.OK)
            {
                return result;
            }

            // A raw 2 means power off and 7 means testing. A raw 3 takes a second "@mode" query,
            // where 0 means constant and any other value means strobe. Any other value up to 20,
            // negatives included, gives INVALID with OK; values above 20 count as a failed read.
            switch (readResult)
            {
                case 2:
                    mode = OperationMode.POWER_OFF;
                    return BoardError.OK;
                case 3:
                    int observedMode = 0;
                    result = ReadIntCommand("@mode", "@mode{}", 0, ref observedMode);
                    if (result != BoardError.OK)
                    {
                        return result;
                    }
                    mode = observedMode == 0 ? OperationMode.CONSTANT : OperationMode.STROBE;
                    return BoardError.OK;
                case 7:
                    mode = OperationMode.TESTING;
                    return BoardError.OK;
                default:
                    if (readResult <= 20)
                    {
                        mode = OperationMode.INVALID;
                        return BoardError.OK;
                    }
                    return BoardError.FAILED_TO_READ;
            }
        }

        public BoardError SetOperationMode(OperationMode mode, bool verify = false)
        {
            BoardError ret;
            // Each case sends its commands without their own verification, and stops at the first
            // failed send. Constant and strobe both send "normalmode" and differ only in the
            // "mode" payload, 0 or 1. Testing sends "testmode" and then mode 0. INVALID sends
            // nothing.
            switch (mode)
            {
                case OperationMode.POWER_OFF:
                    ret = SendEviyosCommand("poweroff", "", false);
                    break;
                case OperationMode.CONSTANT:
                    ret = SendEviyosCommand("normalmode", "", false);
                    if (ret != BoardError.OK)
                    {
                        return ret;
                    }
                    ret = SendEviyosCommand("mode", "0", false);
                    break;
                case OperationMode.STROBE:
                    ret = SendEviyosCommand("normalmode", "", false);
                    if (ret != BoardError.OK)
                    {
                        return ret;
                    }
                    ret = SendEviyosCommand("mode", "1", false);
                    break;
                case OperationMode.TESTING:
                    ret = SendEviyosCommand("testmode", "", false);
                    if (ret != BoardError.OK)
                    {
                        return ret;
                    }
                    ret = SendEviyosCommand("mode", "0", false);
                    break;
                default:
                    return BoardError.OUT_OF_RANGE;
            }
            // When verify is set, the mode is checked by reading it back through
            // ReadOperationMode. A mismatch, such as STROBE requested but CONSTANT read, is
            // reported as FAILED_TO_WRITE.
            if ((ret != BoardError.OK) || !verify)
            {
                return ret;
            }

            OperationMode readValue = OperationMode.INVALID;
            ret = ReadOperationMode(ref readValue);
            if (ret != BoardError.OK)
            {
                return ret;
            }
            return (readValue == mode) ? BoardError.OK : BoardError.FAILED_TO_WRITE;
        }

        public static bool TryConvertCurrentToPercentage(int selector, out int percentage)
        {
            percentage = 0;
            if (selector < 0 || selector > 3)
            {
                return false;
            }
            // Selectors 0–3 map to 25, 50, 75 and 100 percent. For example, selector 2 gives (2 +
            // 1) · 25 = 75.
            percentage = (selector + 1) * 25;
            return true;
        }

        public BoardError SetCurrent(int value, bool verify = false)
        {
            // Uses the same 0–3 selector range that ReadCurrent returns and
            // TryConvertCurrentToPercentage accepts.
            if (value < 0 || value > 3)
            {
                return BoardError.OUT_OF_RANGE;
            }

            return SendEviyosCommand("switchcurrent", value.ToString(), verify);
        }

        public BoardError ReadStartupCurrent(ref int value)
        {
            return ReadIntCommand("@startupcurrent", "@startupcurrent{}", 0, ref value);
        }

        public BoardError SetStartupCurrent(int value, bool verify = false)
        {
            if (value < 0 || value > 3)
            {
                return BoardError.OUT_OF_RANGE;
            }
            return SendEviyosCommand("startupcurrent", value.ToString(), verify);
        }

        public BoardError ReadNormalDuration(ref int value)
        {
            return ReadIntCommand("@normalduration", "@normalduration{}", 100, ref value);
        }

        public BoardError SetNormalDuration(int value, bool verify = false)
        {
            // Duration, width and delay setters share the 0–9999 limit, which is four decimal
            // digits in the payload.
            if (value < 0 || value > 9999)
            {
                return BoardError.OUT_OF_RANGE;
            }
            return SendEviyosCommand("normalduration", value.ToString(), verify);
        }

        public BoardError ClearScreen(bool verify = false)
        {
            return SendEviyosCommand("clrscreen", "", verify);
        }

        public BoardError NextFrame(bool verify = false)
        {
            return SendEviyosCommand("nextframe", "", verify);
        }

        public BoardError PreviousFrame(bool verify = false)
        {
            return SendEviyosCommand("previousframe", "", verify);
        }

        public BoardError ReadTestImage(ref int value)
        {
            return ReadIntCommand("@testimage", "@testimage{}", 0, ref value);
        }

        public BoardError SetTestImage(int value, bool verify = false)
        {
            if (value < 0 || value > 13)
            {
                return BoardError.OUT_OF_RANGE;
            }
            return SendEviyosCommand("testimage", value.ToString(), verify);
        }

        public BoardError ReadCurrentFrame(ref int value)
        {
            return ReadIntCommand("@sendframe", "@sendframe{}", 0, ref value);
        }

        public BoardError ReadMaxFrame(ref int value)
        {
            BoardError result = ReadIntCommand("@maxframe", "@maxframe{}", PreviewMaxFrame, ref value);
            // _maxFrame is only updated on success, so a failed read keeps the previous count.
            if (result == BoardError.OK)
            {
                _maxFrame = value;
            }
            return result;
        }

        public int MaxFrame
        {
            get
            {
                return _maxFrame;
            }
        }

        public BoardError SetCurrentFrame(int value, bool verify = false)
        {
            // The upper bound is exclusive. With a max frame count of 10, indices 0–9 are sent and
            // 10 is rejected.
            if (value < 0 || value >= _maxFrame)
            {
                return BoardError.OUT_OF_RANGE;
            }
            return SendEviyosCommand("sendframe", value.ToString(), verify);
        }

        public BoardError SendBitmap(Bitmap bitmap)
        {
            // Larger bitmaps are accepted, and only their top-left 320×80 region is sent.
            if (bitmap == null || bitmap.Width < BitmapWidth || bitmap.Height < BitmapHeight)
            {
                return BoardError.OUT_OF_RANGE;
            }
            if (!Write("@sfb{", false))
            {
                return BoardError.FAILED_TO_WRITE;
            }
            PixelFormat format = bitmap.PixelFormat;
            // Sends one grayscale byte per pixel, row by row and left to right, which makes 25,600
            // bytes after "@sfb{".
            for (int i = 0; i < BitmapHeight; i++)
            {
                for (int j = 0; j < BitmapWidth; j++)
                {
                    Color pixel = bitmap.GetPixel(j, i);
                    byte value;
                    // The 24 and 32 bpp RGB formats use weighted luma, so pure red (255,0,0) gives
                    // (byte)54.2 = 54. Every other format uses the plain average, which gives
                    // 255/3 = 85 for the same pixel.
                    if (format == PixelFormat.Format24bppRgb)
                    {
                        value = (byte)(0.2126 * pixel.R + 0.7152 * pixel.G + 0.0722 * pixel.B);
                    }
                    else if (format == PixelFormat.Format32bppRgb)
                    {
                        value = (byte)(0.2126 * pixel.R + 0.7152 * pixel.G + 0.0722 * pixel.B);
                    }
                    else
                    {
                        value = (byte)((pixel.R + pixel.G + pixel.B) / 3);
                    }
                    if (!Write(value))
                    {
                        return BoardError.FAILED_TO_WRITE;
                    }
                }
            }
            // The closing "}" is the only write made with true as its second argument, the same
            // pattern as the other framed sends.
            if (!Write("}", true))
            {
                return BoardError.FAILED_TO_WRITE;
            }
            return BoardError.OK;
        }

        public BoardError SendBitmapFast(Bitmap bitmap)
        {
            // Unlike SendBitmap, any positive size is accepted, and the whole bitmap is sent.
            if (bitmap == null || bitmap.Width <= 0 || bitmap.Height <= 0)
            {
                return BoardError.OUT_OF_RANGE;
            }

            // The StringBuilder capacity is an int holding one character per pixel. The product is
            // checked as a long so that width * height cannot overflow below.
            if ((long)bitmap.Width * bitmap.Height > 2147483640L)
            {
                return BoardError.OUT_OF_RANGE;
            }

            int width = bitmap.Width;
            int height = bitmap.Height;
            StringBuilder sb = new StringBuilder(width * height);

            // The reads at idx+1 and idx+2 assume at least 3 bytes per pixel in B,G,R order, which
            // holds for the 24 and 32 bpp formats, so smaller and indexed formats are read as 24 bpp.
            PixelFormat lockFormat = Image.GetPixelFormatSize(bitmap.PixelFormat) < 24 ? PixelFormat.Format24bppRgb : bitmap.PixelFormat;
            BitmapData bitmapData = bitmap.LockBits(
                new Rectangle(0, 0, width, height),
                ImageLockMode.ReadOnly,
                lockFormat);
            // 3 bytes per pixel for 24 bpp and 4 for 32 bpp. In the 4-byte case the byte at idx+3
            // is never read.
            int bytesPerPixel = Image.GetPixelFormatSize(lockFormat) / 8;
            // Stride can be larger than width * bytesPerPixel because rows may be padded, so
            // offsets below are computed from stride and not from the width.
            int byteCount = bitmapData.Stride * bitmap.Height;
            byte[] pixels = new byte[byteCount];
            // Copy the pixel data out of the bitmap.
            System.Runtime.InteropServices.Marshal.Copy(bitmapData.Scan0, pixels, 0, byteCount);

            if (!Write("@sfbf{", false))
            {
                bitmap.UnlockBits(bitmapData);
                return BoardError.FAILED_TO_WRITE;
            }

            Console.WriteLine(DateTime.Now.ToString());

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // The stride skips any padding at the end of each row, so a pixel's offset is
                    // y · Stride + x · bytesPerPixel.
                    int idx = y * bitmapData.Stride + x * bytesPerPixel;
                    byte blue = pixels[idx];
                    byte green = pixels[idx + 1];
                    byte red = pixels[idx + 2];
                    // Thresholds the channel average at 128. For example, (100, 100, 100) becomes
                    // '0' and (200, 150, 130) becomes '1'.
                    char value = ((red + green + blue) / 3 < 128) ? '0' : '1';
                    sb.Append(value);
                    // Every eighth bit is packed as one byte, with the first pixel in the high
                    // bit. For example, "10110000" is sent as 176. A 320×80 image yields 3,200
                    // bytes.
                    if (sb.Length % 8 == 0)
                    {
                        byte packedValue = Convert.ToByte(sb.ToString(sb.Length - 8, 8), 2);
                        if (!Write(packedValue))
                        {
                            bitmap.UnlockBits(bitmapData);
                            return BoardError.FAILED_TO_WRITE;
                        }
                    }
                }
            }

            // Leftover bits are padded with zeros on the right. For example, five remaining bits
            // "11100" become "11100000", which is sent as 224.
            if (sb.Length % 8 != 0)
            {
                byte lastValue = Convert.ToByte(sb.ToString(sb.Length - sb.Length % 8, sb.Length % 8).PadRight(8, '0'), 2);
                if (!Write(lastValue))
                {
                    bitmap.UnlockBits(bitmapData);
                    return BoardError.FAILED_TO_WRITE;
                }
            }

            // On success the bitmap is unlocked before the closing "}" is written. Each earlier
            // failure path unlocks it before returning.
            bitmap.UnlockBits(bitmapData);

            if (!Write("}", true))
            {
                return BoardError.FAILED_TO_WRITE;
            }
            return BoardError.OK;
        }

        public BoardError SendData(List<byte> data)
        {
            return SendData(data.ToArray());
        }

        public BoardError SendData(byte[] data)
        {
            // A null array sends nothing. An empty array still sends "@dat{" followed by "}".
            if (data == null)
            {
                return BoardError.OUT_OF_RANGE;
            }

            if (!Write("@dat{", false))
            {
                return BoardError.FAILED_TO_WRITE;
            }
            // The payload is written raw between "@dat{" and "}". OK means every part was written.
            if (!Write(data) || !Write("}", true))
            {
                return BoardError.FAILED_TO_WRITE;
            }
            return BoardError.OK;
        }

        public BoardError SetOutput(bool value, bool verify = false)
        {
            return SendEviyosCommand("output", value ? "1" : "0", verify);
        }

        public BoardError Pause(bool verify = false)
        {
            return SendEviyosCommand("pause", "", verify);
        }

        public BoardError Resume(bool verify = false)
        {
            return SendEviyosCommand("resume", "", verify);
        }

        public BoardError StrobeLighting(bool verify = false)
        {
            return SendEviyosCommand("strobe", "", verify);
        }

        public BoardError ReadStrobeWidth(ref int value)
        {
            return ReadIntCommand("@strobewidth", "@strobewidth{}", PreviewMaxFrame, ref value);
        }

        public BoardError SetStrobeWidth(int value, bool verify = false)
        {
            if (value < 0 || value > 9999)
            {
                return BoardError.OUT_OF_RANGE;
            }

            return SendEviyosCommand("strobewidth", value.ToString(), verify);
        }

        public BoardError ReadStrobeDelay(ref int value)
        {
            return ReadIntCommand("@strobedelay", "@strobedelay{}", 10, ref value);
        }

        public BoardError SetStrobeDelay(int value, bool verify = false)
        {
            if (value < 0 || value > 9999)
            {
                return BoardError.OUT_OF_RANGE;
            }

            return SendEviyosCommand("strobedelay", value.ToString(), verify);
        }

        public BoardError ReadOutputWidth(ref int value)
        {
            return ReadIntCommand("@outputwidth", "@outputwidth{}", 100, ref value);
        }

        public BoardError SetOutputWidth(int value, bool verify = false)
        {
            if (value < 0 || value > 9999)
            {
                return BoardError.OUT_OF_RANGE;
            }

            return SendEviyosCommand("outputwidth", value.ToString(), verify);
        }

        public BoardError ReadOutputDelay(ref int value)
        {
            return ReadIntCommand("@outputdelay", "@outputdelay{}", 100, ref value);
        }

        public BoardError SetOutputDelay(int value, bool verify = false)
        {
            if (value < 0 || value > 9999)
            {
                return BoardError.OUT_OF_RANGE;
            }

            return SendEviyosCommand("outputdelay", value.ToString(), verify);
        }

        public BoardError SaveEEPROM(bool verify = false)
        {
            return SendEviyosCommand("saveeeprom", "", verify);
        }

        public BoardError ReadEEPROM(bool verify = false)
        {
            return SendEviyosCommand("readeeprom", "", verify);
        }

        public BoardError SetSDEnabled(bool value, bool verify = false)
        {
            return SendEviyosCommand("sdtoggle", value ? "1" : "0", verify);
        }

        public BoardError ReadSDStatus(ref bool enable)
        {
            int readResult = 0;
            BoardError result = ReadIntCommand("@sdstatus", "@sdstatus{}", 0, ref readResult);
            if (result != BoardError.OK)
            {
                return result;
            }
            // Only a raw 1 counts as enabled; any other number gives false.
            enable = (readResult == 1);
            return BoardError.OK;
        }

        public BoardError SetDrawingEnabled(bool value, bool verify = false)
        {
            return SendEviyosCommand("drawingenable", value ? "1" : "0", verify);
        }

        public BoardError SetLensCurrent(int value, bool verify = false)
        {
            if (value < 0 || value > 1023)
            {
                return BoardError.OUT_OF_RANGE;
            }

            return SendEviyosCommand("setlens", value.ToString(), verify);
        }

        public BoardError ReadLensCurrent(ref int value)
        {
            return ReadIntCommand("@readlens", "@readlens{}", 100, ref value);
        }

        public BoardError ConnectLens(ref bool connected)
        {
            int readResult = 0;
            BoardError result = ReadIntCommand("@connectlens", "@connectlens{}", 1, ref readResult);
            if (result != BoardError.OK)
            {
                return result;
            }
            // As with ReadSDStatus, only a raw 1 means connected.
            connected = (readResult == 1);
            return BoardError.OK;
        }

        /// <summary>
        /// Without verify, the command is just sent. With verify, the reply must be exactly "OK"
        /// after trimming; any other value, "ERR" among them, becomes FAILED_TO_WRITE, and a reply
        /// that is missing or not for this command stays a transport error.
        /// </summary>
        private BoardError SendEviyosCommand(string command, string payload, bool verify = false)
        {
            // For example, SetCurrent(2) sends "@switchcurrent{2}", and with verify its reply is
            // looked up under the "@switchcurrent" key.
            string query = "@" + command;
            string senddata = query + "{" + payload + "}";
            if (!verify)
            {
                return SendCommand(senddata);
            }

            // The reply is taken as it came, since ReadStringCommand turns an "ERR" value into a
            // read failure.
            string data;
            BoardError ret = Exchange(senddata, query + "{OK}", out data);
            if (ret != BoardError.OK)
            {
                return ret;
            }
            string result;
            if (!TryGetResponseValue(data, query, out result))
            {
                // A reply that came back but holds no value for this query is reported as a read
                // failure, not a write failure.
                return BoardError.FAILED_TO_READ;
            }
            if (!string.Equals(result, "OK", StringComparison.Ordinal))
            {
                return BoardError.FAILED_TO_WRITE;
            }
            return BoardError.OK;
        }
    }
}
