/*
 * Unit tests for the dashboard parts: the digit text box, the needle gauge, the two-light and
 * curve indicators, the update check and image resizing. Pictures are solid-colour bitmaps, so the
 * colour of one painted pixel shows which picture landed there. Painted draws a value onto a black
 * 200 by 200 canvas. Several parts animate on their own timers or threads, so the tests wait with
 * FakeController.WaitFor or Thread.Sleep and depend on those timings. Serve is also used by
 * WindowTests to answer the window's version check.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using _cynoza;
using _lanbeTo;
using Xunit;

namespace _Tests
{
    public class LanbeToTests
    {
        /// <summary>
        /// Every pixel of the result is pColor, so GetPixel anywhere inside a drawn copy tells
        /// which image was drawn there.
        /// </summary>
        private static Bitmap Filled(Color pColor, int pWidth = 20, int pHeight = 20)
        {
            var lBitmap = new Bitmap(pWidth, pHeight);
            using (Graphics g = Graphics.FromImage(lBitmap))
            {
                g.Clear(pColor);
            }
            return lBitmap;
        }

        /// <summary>
        /// Any pixel the value leaves unpainted reads back as black.
        /// </summary>
        private static Bitmap Painted(ModelValue pValue)
        {
            var lBitmap = new Bitmap(200, 200);
            using (Graphics g = Graphics.FromImage(lBitmap))
            {
                g.Clear(Color.Black);
                pValue.Paint(g);
                // what is drawn next is not moved
                Assert.True(g.Transform.IsIdentity);
            }
            return lBitmap;
        }

        private static void Type(SmoothTextBox pTextBox, params Keys[] pKeys)
        {
            foreach (Keys lKey in pKeys)
            {
                // Feeds keys straight to the box's public key handler, one event per key, with no
                // window or focus involved.
                pTextBox.OnKeyDownEvent(new KeyEventArgs(lKey), false);
            }
        }

        [Fact]
        public void SmoothTextBox_TypingAndReturnCommitRoundedValueAndRefuseOutOfRange()
        {
            // Trace of the first commit: D4 and NumPad3 type 43, A is ignored, and Return commits
            // 43 rounded to 45, raising one update.
            var lTextBox = new SmoothTextBox { MaxDigits = 3, RoundBy = 5, MaximumValue = 100 };
            var lUpdates = new List<double>();
            lTextBox.ValueUpdateEvent += (pTextBox, pValue) => lUpdates.Add(pValue);

            Type(lTextBox, Keys.D4, Keys.NumPad3, Keys.A, Keys.Return);
            Assert.Equal(45, lTextBox.Value);
            Assert.Equal(new[] { 45.0 }, lUpdates);

            // Back removes the last digit, Left and Right move the caret
            Type(lTextBox, Keys.Back, Keys.Left, Keys.Right, Keys.D0, Keys.Return);
            // Back leaves 4, Left and Right put the caret back at the end, and 0 makes 40.
            Assert.Equal(40, lTextBox.Value);

            // Two more zeros take the text past 100, so Return shows one message box instead of
            // committing; the value stays 40 and no update is raised.
            List<string> lMessages = Dialogs.AnswerMessageBoxes(pShown => Type(lTextBox, Keys.D0, Keys.D0, Keys.Return));
            Assert.Contains("Value must be between 0 and 100", Assert.Single(lMessages));
            Assert.Equal(40, lTextBox.Value);
            Assert.Equal(2, lUpdates.Count);

            // cleared text commits 0, which the "#" format shows as no text
            Type(lTextBox, Keys.Back, Keys.Back, Keys.Back, Keys.Return);
            Assert.Equal(new[] { 45.0, 40.0, 0.0 }, lUpdates);

            // with Shift pressed once, Right at the end of the text selects nothing, and the box paints
            Dialogs.Click(lTextBox);
            // Shift | ShiftKey is the key event for pressing Shift itself.
            Type(lTextBox, Keys.D7, Keys.Shift | Keys.ShiftKey, Keys.End, Keys.Right);
            using (var lBitmap = new Bitmap(40, 17))
            using (Graphics g = Graphics.FromImage(lBitmap))
            {
                // OnPaint is protected, so it is called through reflection on a 40 by 17 canvas;
                // this part of the test only checks that painting does not throw.
                typeof(Control).GetMethod("OnPaint", BindingFlags.NonPublic | BindingFlags.Instance)
                               .Invoke(lTextBox, new object[] { new PaintEventArgs(g, new Rectangle(0, 0, 40, 17)) });
            }
        }

        private static FloatValue Gauge(Image pFace)
        {
            // As the test's numbers show, inputs 0 to 160 map onto values 0 to 8000, so one input
            // step is worth 50.
            return new FloatValue(1, "RPM", new Point(0, 0), new Size(200, 200), 0, 8000, 0, 160, 0,
                                  pFace, Filled(Color.White, 4, 90), false, null, null);
        }

        [Fact]
        public void FloatValue_AnimatesFirstValueSmoothesLaterOnesAndPaintsPictureOrText()
        {
            FloatValue lGauge = Gauge(Filled(Color.Blue, 100, 100));
            var lUpdates = new List<float>();
            lGauge.ValueUpdateEvent += (pKey, pValue) => { lock (lUpdates) lUpdates.Add(pValue); };

            // "A0" is hex for 160, the top input. The first value is animated toward it, so after
            // 300 ms the input is only part way there.
            lGauge.DataUpdate("A0");
            Thread.Sleep(300);
            Assert.InRange(lGauge.CurrentInputValue, 1, 159);
            FakeController.WaitFor(() => lGauge.CurrentInputValue == 160, 2000);
            Thread.Sleep(100);
            Assert.Equal(8000, lGauge.CurrentValue);
            Assert.True(lUpdates.Count > 2);

            // A later value is smoothed instead of animated. Hex 50 is 80, and one step moves a
            // tenth of the way from 160, so the input is 152 at once and the value is 152 x 50 =
            // 7600.
            lGauge.DataUpdate("50");
            Assert.Equal(152, lGauge.CurrentInputValue);
            Assert.Equal(7600, lGauge.CurrentValue);

            // Pixel (20, 100) lies on the face but away from the needle, so it is blue while
            // pictures are drawn and black once DrawPicture is off.
            Assert.Equal(Color.Blue.ToArgb(), Painted(lGauge).GetPixel(20, 100).ToArgb());
            lGauge.DrawPicture = false;
            Assert.Equal(Color.Black.ToArgb(), Painted(lGauge).GetPixel(20, 100).ToArgb());
        }

        [Fact]
        public void FloatValue_AlternateFaceDigitsAndDots()
        {
            var lDigits = new List<Image>();
            for (int i = 0; i < 10; i++)
            {
                // Digit image i has green 10 x i, so the green value of a pixel tells which digit
                // was drawn there.
                lDigits.Add(Filled(Color.FromArgb(0, 10 * i, 0), 10, 10));
            }
            var lGauge = new FloatValue(1, "RPM", new Point(0, 0), new Size(100, 100), 0, 100, 0, 100, 0,
                                        Filled(Color.Blue, 100, 100), Filled(Color.White, 2, 2), true, lDigits, Filled(Color.Transparent, 10, 10));
            lGauge.InitAlternateBackground(Filled(Color.Red, 100, 100));
            lGauge.ShowAlternateBackground = true;
            lGauge.DrawRPMDots = true;
            lGauge.MaxRPMDot = 8000;
            lGauge.SetInputValue(100);
            lGauge.SetInputValue(100);

            Bitmap lPicture = Painted(lGauge);
            // With the alternate background shown, the red face takes the place of the blue one.
            Assert.Equal(Color.Red.ToArgb(), lPicture.GetPixel(20, 50).ToArgb());
            // 19 x 5 = 095: digits 0, 9 and 5 from the centre right and down
            Assert.Equal(Color.FromArgb(0, 0, 0).ToArgb(), lPicture.GetPixel(65, 70).ToArgb());
            Assert.Equal(Color.FromArgb(0, 90, 0).ToArgb(), lPicture.GetPixel(75, 70).ToArgb());
            Assert.Equal(Color.FromArgb(0, 50, 0).ToArgb(), lPicture.GetPixel(85, 70).ToArgb());

            // below the minimum input the readout shows 000
            lGauge.SetInputValue(-100);
            lGauge.SetInputValue(-100);
            // The value itself goes negative.
            Assert.True(lGauge.CurrentValue < 0);
            Assert.Equal(Color.FromArgb(0, 0, 0).ToArgb(), Painted(lGauge).GetPixel(85, 70).ToArgb());
        }

        [Fact]
        public void LEDValue_CodeSwitchesItsTwoLights()
        {
            Bitmap lOn = Filled(Color.Lime), lOff = Filled(Color.Red);
            // Both lights use the same on and off bitmaps; they sit at (10, 10) and (50, 10), each
            // 20 by 20.
            var lLights = new LEDValue(4, "Lights", new Point(10, 10), new Point(50, 10), new Size(20, 20), 0, lOn, lOff, lOn, lOff);
            int lUpdates = 0;
            lLights.ValueUpdateEvent += (pKey, pValue) => lUpdates++;

            var lExpected = new[] { new[] { Color.Red, Color.Red }, new[] { Color.Red, Color.Lime },
                                    new[] { Color.Lime, Color.Red }, new[] { Color.Lime, Color.Lime } };
            // The expected table shows that code 1 turns on the second light, code 2 the first,
            // and code 3 both. Each of the four updates raises the event once.
            for (int lCode = 0; lCode < 4; lCode++)
            {
                // Codes are sent as two characters, "00" to "03".
                lLights.DataUpdate("0" + lCode);
                Bitmap lPicture = Painted(lLights);
                Assert.Equal(lExpected[lCode][0].ToArgb(), lPicture.GetPixel(15, 15).ToArgb());
                Assert.Equal(lExpected[lCode][1].ToArgb(), lPicture.GetPixel(55, 15).ToArgb());
            }
            Assert.Equal(4, lUpdates);
        }

        [Fact]
        public void CurveShiftIndicatorValue_TakesCurveAndLampAndAnimatesWhileTuning()
        {
            var lFrames = new List<Image>();
            for (int i = 0; i < 7; i++)
            {
                // Frame i is blue 30 x i, so frame 0 is black.
                lFrames.Add(Filled(Color.FromArgb(0, 0, 30 * i)));
            }
            Bitmap lOn = Filled(Color.Lime), lOff = Filled(Color.Red);
            var lIndicator = new CurveShiftIndicatorValue(5, "Curve", new Point(10, 10), new Point(50, 10), new Size(20, 20), 0,
                                                          lOn, lOff, Filled(Color.White), Filled(Color.Yellow), lFrames, lFrames);
            lIndicator.LocationS = new Point(10, 10);
            lIndicator.LocationCurve = new Point(50, 10);
            lIndicator.Resize(new Size(20, 20));
            int lUpdates = 0;
            lIndicator.ValueUpdateEvent += (pKey, pValue) => Interlocked.Increment(ref lUpdates);

            // After "2002" the active curve is 2, the lamp is lime and the curve spot shows the
            // yellow picture. "2003" starts the frame animation, and "1000" stops it and turns the
            // lamp off.
            lIndicator.DataUpdate("2002");
            Assert.Equal(2, lIndicator.ActiveCurve);
            Bitmap lPicture = Painted(lIndicator);
            Assert.Equal(Color.Lime.ToArgb(), lPicture.GetPixel(15, 15).ToArgb());
            Assert.Equal(Color.Yellow.ToArgb(), lPicture.GetPixel(55, 15).ToArgb());

            // 3: lamp on and tuning, the curve image runs through the frames
            lIndicator.DataUpdate("2003");
            // Right after the animation starts, frame 0, which is black, is showing; later frames
            // raise the update event, which the wait counts.
            Assert.Equal(Color.FromArgb(0, 0, 0).ToArgb(), Painted(lIndicator).GetPixel(55, 15).ToArgb());
            FakeController.WaitFor(() => lUpdates > 3);

            lIndicator.DataUpdate("1000");
            // Counts are taken after the stop; no new update within 300 ms shows the animation has
            // ended.
            int lStopped = lUpdates;
            Thread.Sleep(300);
            Assert.Equal(lStopped, lUpdates);
            Assert.Equal(Color.Red.ToArgb(), Painted(lIndicator).GetPixel(15, 15).ToArgb());
            Assert.Equal(Color.White.ToArgb(), Painted(lIndicator).GetPixel(55, 15).ToArgb());
        }

        /// <summary>
        /// Serves the version file of pVersion at the listener's prefixes.
        /// </summary>
        public static void Serve(HttpListener pListener, string pVersion)
        {
            // The listener starts before the thread so GetContext has prefixes to serve. Stopping
            // the listener makes GetContext throw, and the thread then ends quietly.
            pListener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext lContext = pListener.GetContext();
                        // Every request, whatever its path, gets the same XML body with the
                        // version and a fixed download URL.
                        byte[] lBody = Encoding.UTF8.GetBytes("<tune><version>" + pVersion + "</version><url>http://127.0.0.1/new</url></tune>");
                        lContext.Response.OutputStream.Write(lBody, 0, lBody.Length);
                        lContext.Response.Close();
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
        }

        [Fact]
        public void CheckForUpdates_ComparesRemoteVersionOrReportsUnreachable()
        {
            using (var lListener = new HttpListener())
            {
                // Uses a random port from 20000 to 39999; if that port is already in use, Start
                // throws.
                string lUrl = "http://127.0.0.1:" + new Random().Next(20000, 40000) + "/";
                lListener.Prefixes.Add(lUrl);
                Serve(lListener, "1.2.0");
                string lDownload = "";
                bool lTimeout = false;
                // 1.2.0 is newer than 1.1.9, so the call returns true and lDownload gets the
                // served URL; equal versions give false without a timeout.
                Assert.True(CheckForUpdates.NewerAvailable(lUrl, ref lDownload, ref lTimeout, "1.1.9"));
                Assert.Equal("http://127.0.0.1/new", lDownload);
                Assert.False(CheckForUpdates.NewerAvailable(lUrl, ref lDownload, ref lTimeout, "1.2.0"));
                Assert.False(lTimeout);
                lListener.Stop();
                // With the listener stopped the request fails, so the call returns false and sets
                // lTimeout to true.
                Assert.False(CheckForUpdates.NewerAvailable(lUrl, ref lDownload, ref lTimeout, "1.0.0"));
                Assert.True(lTimeout);
            }
        }

        [Fact]
        public void ImageUtil_FitsKeepingAspectRatio()
        {
            float lFactor = 0;
            // Fitting 200 by 100 into 100 by 100: the width is the limit, so the factor is 100 /
            // 200 = 0.5 and the height becomes 100 x 0.5 = 50.
            Image lResized = ImageUtil.ResizeImage(Filled(Color.Blue, 200, 100), new Size(100, 100), ref lFactor);
            Assert.Equal(0.5f, lFactor);
            Assert.Equal(new Size(100, 50), lResized.Size);
        }
    }
}
