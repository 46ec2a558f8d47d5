/*
 * Groups static utilities for the app: two-stage email validation, reading the tail of the app
 * log, shrinking images to fit a 400-pixel box and encoding them as JPEG, and per-email coaching
 * counters kept in one settings string. The image path runs from ResizeImageForProfile through
 * ResizeImage to ImageToBytes. The counters are stored as "email|started|completed" entries joined
 * by ';'. Each public counter method parses the whole string into a dictionary, changes one entry,
 * writes the whole string back and saves settings, so every call reads and rewrites all entries.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Mail;
using System.Text.RegularExpressions;

namespace QuaveRia.Wpf.Helpers
{
    public static class BasicHelper
    {
        /// <summary>
        /// Returns true only when the address passes the whitespace check, the regex and
        /// MailAddress parsing. A FormatException from MailAddress is turned into false rather than
        /// thrown.
        /// </summary>
        public static bool IsEmailValid(string email)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(email) || email.Trim().Contains(" "))
                    return false;

                if (!Regex.IsMatch(email,
                "[a-z0-9._%+-]+@[a-z0-9.-]+\\.[a-z]{2,4}$", RegexOptions.IgnoreCase))
                    return false;

                // Building a MailAddress applies that class's own parsing; any form it rejects
                // throws FormatException, which lands in the catch below.
                email = new MailAddress(email).Address; // to ensure that it doesn't satisfy any rule checked inside MailAddress class
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// Looks for the log under the roaming ApplicationData folder. If the file is absent, it
        /// returns a message string instead of throwing, so callers always get text back.
        /// </summary>
        public static string GetLogLastLines()
        {
            var appFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var logFilePath = Path.Combine(appFolder, @"QuaveRia\Logs\QuaveRia.log");
            if (!File.Exists(logFilePath))
                return string.Format("Log file not found ({0})", logFilePath);
            // FileShare.ReadWrite lets the open succeed while the logger still holds the file open
            // for writing.
            using (FileStream fs = new FileStream(logFilePath,
                                     FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) //-> Readwrite since the file is opened by log4net
            using (StreamReader sr = new StreamReader(fs))
            {
                string text = sr.ReadToEnd();
                // The cut counts characters, not lines: a 25000-character log comes back from
                // character 5000 to the end.
                if (text.Length > 20000)
                    text = text.Substring(text.Length - 20000);
                return text;
            }
        }

        /// <summary>
        /// Returns null for a null image. An image already within 400x400 is encoded at its own
        /// size. Otherwise the longer side becomes 400 and the other side is scaled by the same
        /// factor, with the int cast dropping the fraction.
        /// </summary>
        public static byte[] ResizeImageForProfile(Image image)
        {
            if (image == null)
                return null;

            if (image.Width <= 400 && image.Height <= 400)
                return ImageToBytes(image);

            // Landscape and square images take this branch: 1200x800 gives 800*(400/1200)=266.67,
            // truncated to 266, so the result is 400x266, and 800x800 gives 400x400.
            if (image.Width >= image.Height)
            {
                var height = (int) (image.Height*(400.0/image.Width));
                return ImageToBytes(ResizeImage(image, 400, height));
            }

            // Portrait case: 600x900 gives 600*(400/900)=266.67, so the result is 266x400.
            int width = (int) (image.Width * (400.0 / image.Height));
            return ImageToBytes(ResizeImage(image, width, 400));
        }

        /// <summary>
        /// Draws the whole source image, stretched, into a new Bitmap of the requested size and
        /// returns that new bitmap; the source image is only read.
        /// </summary>
        public static System.Drawing.Bitmap ResizeImage(Image image, int width, int height)
        {
            var destRect = new Rectangle(0, 0, width, height);
            var destImage = new Bitmap(width, height);

            // Copying the DPI keeps the new bitmap's resolution metadata the same as the source's.
            destImage.SetResolution(image.HorizontalResolution, image.VerticalResolution);

            using (var graphics = Graphics.FromImage(destImage))
            {
                // Filling with white first means transparent source pixels end up on a white
                // background, which matters because the bytes are later saved as JPEG, which has
                // no alpha channel.
                graphics.Clear(System.Drawing.Color.White);
                graphics.CompositingQuality = CompositingQuality.HighQuality;
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = SmoothingMode.HighQuality;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;

                using (var wrapMode = new ImageAttributes())
                {
                    // Mirrored wrapping makes bicubic sampling at the borders read reflected
                    // pixels rather than empty space outside the image, which keeps the edge
                    // pixels from fading.
                    wrapMode.SetWrapMode(WrapMode.TileFlipXY);
                    graphics.DrawImage(image, destRect, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, wrapMode);
                }
            }

            return destImage;
        }
        /// <summary>
        /// Encodes any image as JPEG at quality 50, so a PNG that ResizeImageForProfile passes
        /// through unresized still comes back as lossy JPEG bytes. Returns null when no encoder
        /// reports the "image/jpeg" MIME type.
        /// </summary>
        public static byte[] ImageToBytes(Image img)
        {
            using (var stream = new MemoryStream())
            {
                var param = new EncoderParameters();
                param.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 50L);//50. seems to be a good spot
                var info = ImageCodecInfo.GetImageEncoders();
                ImageCodecInfo jpegInfo = null;
                foreach (var ii in info)
                {
                    if (ii.MimeType == "image/jpeg")
                        jpegInfo = ii;
                }
                if (jpegInfo == null) return null;

                img.Save(stream, jpegInfo, param);
                // MemoryStream.ToArray still returns the buffer after Close, so closing the stream
                // first does not lose the bytes.
                stream.Close();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Used to know which users have at least started and completed a coaching session. This allows us to know if they are done with onboarding, even if they
        /// canceled the notification.
        /// </summary>
        /// <param name="email"></param>
        public static void IncrementCoachingSessionStarted(string email)
        {
            var initialText = Properties.Settings.Default.CoachingSessionStartedAndCompletedByUsernames;
            var list = GetListCoachingSessionCompletedAndEndedFromText(initialText);

            if (list.ContainsKey(email))
                list[email] = new Tuple<int, int>(list[email].Item1 + 1, list[email].Item2);
            else
                list.Add(email, new Tuple<int, int>(1, 0));

            // Saving right away keeps the count across restarts.
            Properties.Settings.Default.CoachingSessionStartedAndCompletedByUsernames =
                GetStringFromListCoachingSessionCompletedAndEnded(list);
            Properties.Settings.Default.Save();
        }

        public static void IncrementCoachingSessionCompleted(string email)
        {
            var initialText = Properties.Settings.Default.CoachingSessionStartedAndCompletedByUsernames;
            var list = GetListCoachingSessionCompletedAndEndedFromText(initialText);

            // Same pattern as the started counter, but it raises Item2; a new email starts at (0,
            // 1).
            if (list.ContainsKey(email))
                list[email] = new Tuple<int, int>(list[email].Item1, list[email].Item2 + 1);
            else
                list.Add(email, new Tuple<int, int>(0, 1));

            Properties.Settings.Default.CoachingSessionStartedAndCompletedByUsernames =
                GetStringFromListCoachingSessionCompletedAndEnded(list);
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Returns (started, completed) for the email, or a fresh (0, 0) when the email has no
        /// entry, so callers never get null.
        /// </summary>
        public static Tuple<int, int> GetCoachingSessionStartedAndCompleted(string email)
        {
            var initialText = Properties.Settings.Default.CoachingSessionStartedAndCompletedByUsernames;
            var list = GetListCoachingSessionCompletedAndEndedFromText(initialText);

            if (!list.ContainsKey(email))
                return new Tuple<int, int>(0, 0);

            return list[email];
        }

        private static Dictionary<string, Tuple<int, int>> GetListCoachingSessionCompletedAndEndedFromText(
        string textValue)
        {
            var result = new Dictionary<string, Tuple<int, int>>();
            if (string.IsNullOrWhiteSpace(textValue))
                return result;

            foreach (var part in textValue.Split(';'))
            {
                var itemParts = part.Split('|');
                int sessionStarted;
                int sessionEnded;
                if (itemParts.Length == 3 && Int32.TryParse(itemParts[1], out sessionStarted) &&
                    Int32.TryParse(itemParts[2], out sessionEnded))
                    result.Add(itemParts[0], new Tuple<int, int>(sessionStarted, sessionEnded));
            }

            return result;
        }

        /// <summary>
        /// Inverse of the parser. For example, {a mapped to (2,1), b mapped to (0,1)} becomes
        /// "a|2|1;b|0|1", with entries in dictionary order. A null or empty dictionary gives an
        /// empty string, which the parser reads back as no entries.
        /// </summary>
        private static string GetStringFromListCoachingSessionCompletedAndEnded(Dictionary<string, Tuple<int, int>> list)
        {
            var result = string.Empty;
            if (list == null || list.Count == 0)
                return result;

            foreach (var keyValuePair in list)
            {
                result += string.Format("{0}|{1}|{2};", keyValuePair.Key, keyValuePair.Value.Item1,
                    keyValuePair.Value.Item2);
            }
            // Each entry was written with a trailing ';', so only the last separator is removed
            // here.
            result = result.TrimEnd(';');

            return result;
        }
    }
}
