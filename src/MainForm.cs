/*
 * Builds a small fixed-size window that reads a mouse's current DPI and writes a new one to it,
 * with controls drawn in a dark green palette. MainForm holds at most one device handle at a time:
 * Connect opens it, reads the firmware, serial and DPI, and fills in the controls; Apply and the
 * preset buttons write through it; any device failure disposes it and disables the editing
 * controls until Reconnect or Apply opens it again. The slider, the number box and the large
 * readout share one DPI value, kept in step through the _updating flag, and the number box is the
 * value Apply reads. AppTheme supplies every colour and switches to system colours under high
 * contrast, and the GreenTrackBar, GreenCheckBox, DarkButton and DarkNumericUpDown subclasses
 * repaint stock controls in those colours.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DeathAdderDpi
{
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Each entry becomes one preset button, in left-to-right order, with its DPI stored in the
        /// button's Tag. A button is 78 wide plus a 6 margin, so five take 420 of the row's 424
        /// pixels; the row does not wrap, so more entries would run past its edge.
        /// </summary>
        private static readonly int[] Presets = { 400, 800, 1600, 1800, 3200 };

        /// <summary>
        /// The open device, or null while disconnected; every path that drops it calls Dispose
        /// first, and the handlers that write to it check for null.
        /// </summary>
        private RazerDevice _mouse;
        /// <summary>
        /// Set while code pushes a DPI value into the slider or number box, so the ValueChanged
        /// handlers return at once instead of writing back into the control that triggered them.
        /// </summary>
        private bool _updating;

        private readonly Label _heading = new Label();
        private readonly Label _subheading = new Label();
        private readonly Label _bigDpi = new Label();
        private readonly Label _minLabel = new Label();
        private readonly Label _maxLabel = new Label();
        private readonly Label _customLabel = new Label();
        private readonly Label _status = new Label();
        private readonly Label _createdBy = new Label();
        /// <summary>
        /// Declared as the stock control types but created as the themed subclasses below, so the
        /// rest of the form uses only stock properties.
        /// </summary>
        private readonly TrackBar _slider = new GreenTrackBar();
        private readonly NumericUpDown _number = new DarkNumericUpDown();
        private readonly CheckBox _persist = new GreenCheckBox();
        private readonly FlowLayoutPanel _presetRow = new FlowLayoutPanel();
        private readonly Button _apply = new DarkButton();
        private readonly Button _reconnect = new DarkButton();

        public MainForm()
        {
            Font = new Font("Segoe UI", 9f);
            AutoScaleMode = AutoScaleMode.Font;
            // The 7 by 15 dimensions are the design baseline for this font; WinForms scales the
            // fixed Bounds and Locations set in BuildLayout by the ratio of the actual font
            // metrics to these, which keeps the hand-placed layout proportional at other display
            // scalings.
            AutoScaleDimensions = new SizeF(7f, 15f);

            Text = Program.AppTitle;
            TryLoadOwnIcon();

            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            // The layout below is placed by hand inside this 460 by 370 client area; the lowest
            // control ends at 362.
            ClientSize = new Size(460, 370);

            BackColor = AppTheme.Background;
            ForeColor = AppTheme.Text;

            // BuildLayout must run before Connect, because Connect writes into the labels, slider
            // and number box and enables or disables them.
            BuildLayout();
            Connect();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The title bar can only be themed once a native window handle exists, so the call is
            // made here; it runs again if the handle is ever recreated.
            AppTheme.ApplyTitleBar(Handle);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // A green rule under the title bar: the one place the product identity
            // continues past the title bar into the window itself.
            using (SolidBrush accent = new SolidBrush(AppTheme.Accent))
            {
                e.Graphics.FillRectangle(accent, 0, 0, ClientSize.Width, 2);
            }
        }

        private void TryLoadOwnIcon()
        {
            try
            {
                // Takes the icon embedded in the running executable; the catch below leaves the
                // default form icon in place if that fails.
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch
            {
                // Title bar icon is cosmetic; never worth failing startup over.
            }
        }

        private void BuildLayout()
        {
            _heading.Text = "Razer DeathAdder Chroma";
            _heading.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
            _heading.ForeColor = AppTheme.Text;
            _heading.AutoSize = true;
            _heading.Location = new Point(20, 14);

            _subheading.Text = "Looking for the mouse…";
            _subheading.ForeColor = AppTheme.Muted;
            _subheading.AutoSize = true;
            _subheading.Location = new Point(22, 40);

            _bigDpi.Text = "–";
            _bigDpi.Font = new Font("Segoe UI", 30f, FontStyle.Regular);
            _bigDpi.ForeColor = AppTheme.Accent;
            _bigDpi.TextAlign = ContentAlignment.MiddleCenter;
            _bigDpi.Bounds = new Rectangle(20, 64, 420, 56);

            // The slider counts in DPI steps rather than DPI: its position times the device
            // class's DpiStep is the DPI, so 1 to 100 covers 1 to 100 steps.
            _slider.Minimum = 1;
            _slider.Maximum = 100;
            _slider.TickFrequency = 5;
            _slider.LargeChange = 5;
            _slider.SmallChange = 1;
            _slider.Value = _slider.Minimum;
            _slider.Bounds = new Rectangle(16, 124, 428, 45);
            _slider.ValueChanged += OnSliderChanged;
            _slider.AccessibleName = "DPI";

            _minLabel.Text = RazerDevice.MinDpi.ToString(CultureInfo.InvariantCulture);
            _minLabel.ForeColor = AppTheme.Muted;
            _minLabel.AutoSize = true;
            _minLabel.Location = new Point(22, 170);

            _maxLabel.Text = RazerDevice.MaxDpi.ToString(CultureInfo.InvariantCulture);
            _maxLabel.ForeColor = AppTheme.Muted;
            _maxLabel.AutoSize = false;
            _maxLabel.TextAlign = ContentAlignment.MiddleRight;
            _maxLabel.Bounds = new Rectangle(340, 170, 100, 16);

            _presetRow.Bounds = new Rectangle(20, 194, 424, 34);
            _presetRow.FlowDirection = FlowDirection.LeftToRight;
            _presetRow.WrapContents = false;
            _presetRow.Padding = new Padding(0);

            foreach (int dpi in Presets)
            {
                Button button = new DarkButton();
                button.Text = dpi.ToString(CultureInfo.InvariantCulture);
                button.Size = new Size(78, 28);
                button.Margin = new Padding(0, 0, 6, 0);
                button.Tag = dpi;
                AppTheme.StyleButton(button, false);
                button.Click += OnPresetClicked;
                _presetRow.Controls.Add(button);
            }

            _customLabel.Text = "Custom";
            _customLabel.AutoSize = true;
            _customLabel.Location = new Point(22, 242);

            // The number box accepts exactly the device's DPI range, and its arrows move by one
            // DpiStep, so arrow clicks line up with slider positions.
            _number.Minimum = RazerDevice.MinDpi;
            _number.Maximum = RazerDevice.MaxDpi;
            _number.Increment = RazerDevice.DpiStep;
            _number.Value = RazerDevice.MinDpi;
            _number.Bounds = new Rectangle(80, 238, 84, 23);
            _number.TextAlign = HorizontalAlignment.Right;
            _number.BackColor = AppTheme.Surface;
            _number.ForeColor = AppTheme.Text;
            // The visible "Custom" label is separate from the control, so give the
            // control an explicit accessible name for screen readers.
            _number.AccessibleName = "Custom DPI";
            _number.ValueChanged += OnNumberChanged;

            _persist.Text = "Save to the mouse (survives reboot)";
            // Checked by default, so Apply persists the setting unless the box is cleared; its
            // state is passed straight to SetDpi on each write.
            _persist.Checked = true;
            _persist.AutoSize = true;
            _persist.Location = new Point(184, 240);
            _persist.FlatStyle = FlatStyle.Flat;

            _reconnect.Text = "Reconnect";
            _reconnect.Bounds = new Rectangle(250, 278, 92, 30);
            AppTheme.StyleButton(_reconnect, false);
            _reconnect.Click += OnReconnectClicked;

            _apply.Text = "Apply";
            _apply.Bounds = new Rectangle(352, 278, 92, 30);
            AppTheme.StyleButton(_apply, true);
            _apply.Click += OnApplyClicked;
            // AcceptButton makes Enter run OnApplyClicked from anywhere in the form, including
            // right after typing into the number box.
            AcceptButton = _apply;

            _status.Bounds = new Rectangle(20, 318, 424, 20);
            _status.ForeColor = AppTheme.Muted;

            // Pinned to the bottom edge, stretched wide and centered: treated as
            // window credit rather than another control row.
            _createdBy.Text = "Created By Alex";
            _createdBy.Font = new Font("Segoe UI", 8f);
            _createdBy.ForeColor = AppTheme.Muted;
            _createdBy.TextAlign = ContentAlignment.MiddleCenter;
            _createdBy.Bounds = new Rectangle(20, 344, 424, 18);
            _createdBy.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _createdBy.TabStop = false;

            Controls.AddRange(new Control[]
            {
                _heading, _subheading, _bigDpi, _slider, _minLabel, _maxLabel,
                _presetRow, _customLabel, _number, _persist, _reconnect, _apply,
                _status, _createdBy,
            });
        }

        /// <summary>
        /// Replaces any current device handle with a fresh one and refreshes the window from it. On
        /// success the subheading shows the firmware and serial, and the controls show the X
        /// reading and are enabled; on any exception the partly opened device is disposed, the
        /// readout is cleared and the first line of the error goes to the status label. It never
        /// throws, so callers check _mouse afterwards to learn whether it worked.
        /// </summary>
        private void Connect()
        {
            // Disposing the previous handle before opening a new one keeps a single device handle
            // held at a time.
            if (_mouse != null)
            {
                _mouse.Dispose();
                _mouse = null;
            }

            try
            {
                _mouse = RazerDevice.Open();
                string firmware = _mouse.GetFirmwareVersion();
                string serial = _mouse.GetSerialNumber();
                _subheading.Text = "Firmware " + firmware + "   ·   Serial " + serial;
                _subheading.ForeColor = AppTheme.Muted;

                int dpiX, dpiY;
                _mouse.GetDpi(out dpiX, out dpiY);
                // Only X drives the controls; the Y reading is used just for the mismatch message
                // below.
                ShowDpi(dpiX);
                SetControlsEnabled(true);

                // This tool only ever sets X and Y together, but the mouse can be
                // found in an asymmetric state; say so when it is.
                if (dpiX != dpiY)
                {
                    SetStatus("Connected. X and Y currently differ (" + Program.FormatDpi(dpiX, dpiY) + "); applying will set both.", false);
                }
                else
                {
                    SetStatus("Connected.", false);
                }
            }
            catch (Exception ex)
            {
                if (_mouse != null)
                {
                    _mouse.Dispose();
                    _mouse = null;
                }
                _subheading.Text = "Not connected";
                _subheading.ForeColor = AppTheme.Error;
                _bigDpi.Text = "–";
                SetControlsEnabled(false);
                SetStatus(FirstLine(ex.Message), true);
            }
        }

        private void OnReconnectClicked(object sender, EventArgs e)
        {
            SetStatus("Reconnecting…", false);
            Connect();
        }

        /// <summary>
        /// Writes the number box's value, not the slider's, as both X and Y. When disconnected it
        /// tries one reconnect and returns if that fails, which leaves Connect's error in the
        /// status line. After a successful write, ShowDpi brings all three displays back in step
        /// with the value actually written.
        /// </summary>
        private void OnApplyClicked(object sender, EventArgs e)
        {
            if (_mouse == null)
            {
                Connect();
                if (_mouse == null)
                {
                    return;
                }
            }

            int dpi = RazerDevice.Clamp((int)_number.Value);
            try
            {
                // A failure here goes to HandleDeviceFailure, which drops the handle so that the
                // next Apply or Reconnect opens the device again.
                _mouse.SetDpi(dpi, dpi, _persist.Checked);
                ShowDpi(dpi);
                SetStatus(_persist.Checked ? Program.FormatDpi(dpi, dpi) + " applied and saved to the mouse." : Program.FormatDpi(dpi, dpi) + " applied (not saved).", false);
            }
            catch (Exception ex)
            {
                HandleDeviceFailure(ex);
            }
        }

        private void OnPresetClicked(object sender, EventArgs e)
        {
            // ShowDpi must run first, because it puts the preset into the number box, which is the
            // value OnApplyClicked reads and writes. The preset buttons sit inside _presetRow,
            // which is disabled while disconnected.
            Button button = (Button)sender;
            ShowDpi((int)button.Tag);
            OnApplyClicked(sender, e);
        }

        private void HandleDeviceFailure(Exception ex)
        {
            // Unlike the failure path in Connect, this leaves the large readout showing the last
            // value and changes only the status, the subheading and which controls are enabled.
            SetStatus(FirstLine(ex.Message), true);

            // A transfer failing usually means the device was unplugged.
            if (_mouse != null)
            {
                _mouse.Dispose();
                _mouse = null;
            }

            _subheading.Text = "Not connected";
            _subheading.ForeColor = AppTheme.Error;
            SetControlsEnabled(false);
        }

        // Slider and number box mirror each other; the flag stops the two handlers
        // from clobbering each other. Nothing is written until Apply.
        private void OnSliderChanged(object sender, EventArgs e)
        {
            if (_updating)
            {
                return;
            }

            // Slider positions are whole steps, so the DPI produced here is always a multiple of
            // DpiStep.
            int dpi = _slider.Value * RazerDevice.DpiStep;
            _updating = true;
            try
            {
                _number.Value = dpi;
                _bigDpi.Text = Program.FormatDpi(dpi, dpi);
            }
            finally
            {
                _updating = false;
            }
        }

        private void OnNumberChanged(object sender, EventArgs e)
        {
            if (_updating)
            {
                return;
            }

            int dpi = (int)_number.Value;
            _updating = true;
            try
            {
                // With _updating set, the slider's own handler returns at once, so a number box
                // value that falls between steps keeps its exact value while the slider shows the
                // nearest lower step.
                _slider.Value = SliderTickFor(dpi);
                _bigDpi.Text = Program.FormatDpi(dpi, dpi);
            }
            finally
            {
                _updating = false;
            }
        }

        private void ShowDpi(int dpi)
        {
            // The value is clamped first because NumericUpDown.Value throws
            // ArgumentOutOfRangeException for a value outside Minimum to Maximum; setting both
            // controls under the flag stops either handler from running.
            dpi = RazerDevice.Clamp(dpi);
            _updating = true;
            try
            {
                _slider.Value = SliderTickFor(dpi);
                _number.Value = dpi;
                _bigDpi.Text = Program.FormatDpi(dpi, dpi);
            }
            finally
            {
                _updating = false;
            }
        }

        // Maps a DPI value to the slider's 100-step position, clamped to the
        // slider's range.
        private int SliderTickFor(int dpi)
        {
            // Integer division drops any remainder, so a value between two steps maps to the lower
            // one; the clamps keep the result valid for TrackBar.Value, which also throws when out
            // of range. If the step were 100, 1650 would give tick 16, and 50 would give 0, which
            // is then raised to the minimum of 1.
            int tick = dpi / RazerDevice.DpiStep;
            if (tick < _slider.Minimum)
            {
                tick = _slider.Minimum;
            }
            if (tick > _slider.Maximum)
            {
                tick = _slider.Maximum;
            }
            return tick;
        }

        private void SetControlsEnabled(bool enabled)
        {
            // Reconnect is left out here, so it stays usable while disconnected.
            _slider.Enabled = enabled;
            _number.Enabled = enabled;
            _persist.Enabled = enabled;
            // Disabling the panel also disables the preset buttons inside it.
            _presetRow.Enabled = enabled;
            _apply.Enabled = enabled;
            _bigDpi.ForeColor = enabled ? AppTheme.Accent : AppTheme.Muted;
            // StyleButton assigned Apply's colours only once, at layout time, so they are swapped
            // here and restored when it is enabled again; DarkButton draws its own disabled look
            // except under high contrast, where these colours show.
            _apply.BackColor = enabled ? AppTheme.Accent : AppTheme.Surface;
            _apply.ForeColor = enabled ? AppTheme.OnAccent : AppTheme.Muted;
        }

        private void SetStatus(string message, bool isError)
        {
            _status.Text = message;
            _status.ForeColor = isError ? AppTheme.Error : AppTheme.Muted;
        }

        private static string FirstLine(string message)
        {
            // For "No device\r\nTry again" the newline is at index 10, Substring gives "No
            // device\r", and TrimEnd removes the carriage return. A message with no newline,
            // including an empty one, comes back unchanged.
            int index = message.IndexOf('\n');
            return index >= 0 ? message.Substring(0, index).TrimEnd() : message;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Releases the device handle when the window closes, before the base class raises
            // FormClosed.
            if (_mouse != null)
            {
                _mouse.Dispose();
                _mouse = null;
            }
            base.OnFormClosed(e);
        }
    }

    // Green on near-black to echo the Razer product art; system colours take over
    // under high contrast.
    internal static class AppTheme
    {
        /// <summary>
        /// Each property is evaluated on every read, so a switch to high contrast affects colours
        /// read afterwards, but not colours already assigned to controls during layout.
        /// </summary>
        public static Color Background { get { return SystemInformation.HighContrast ? SystemColors.Window : Color.FromArgb(0x0E, 0x0E, 0x0E); } }
        public static Color Surface { get { return SystemInformation.HighContrast ? SystemColors.Control : Color.FromArgb(0x1C, 0x1C, 0x1C); } }
        public static Color Text { get { return SystemInformation.HighContrast ? SystemColors.WindowText : Color.FromArgb(0xEE, 0xEE, 0xEE); } }
        public static Color Muted { get { return SystemInformation.HighContrast ? SystemColors.WindowText : Color.FromArgb(0xA0, 0xA0, 0xA0); } }
        public static Color Border { get { return SystemInformation.HighContrast ? SystemColors.WindowText : Color.FromArgb(0x68, 0x68, 0x68); } }
        public static Color Accent { get { return SystemInformation.HighContrast ? SystemColors.Highlight : Color.FromArgb(0x44, 0xD6, 0x2C); } }
        public static Color OnAccent { get { return SystemInformation.HighContrast ? SystemColors.HighlightText : Color.FromArgb(0x08, 0x14, 0x06); } }
        public static Color Error { get { return SystemInformation.HighContrast ? SystemColors.WindowText : Color.FromArgb(0xFF, 0x84, 0x84); } }

        public static void StyleButton(Button button, bool primary)
        {
            // Flat style with UseVisualStyleBackColor turned off is what lets BackColor and the
            // FlatAppearance colours take effect. Primary buttons get the accent fill with dark
            // text; the others get the surface fill with a grey border. The hover and pressed
            // colours fall back to the system highlight under high contrast.
            button.FlatStyle = FlatStyle.Flat;
            button.UseVisualStyleBackColor = false;
            button.BackColor = primary ? Accent : Surface;
            button.ForeColor = primary ? OnAccent : Text;
            button.FlatAppearance.BorderColor = primary ? Accent : Border;
            button.FlatAppearance.MouseOverBackColor = SystemInformation.HighContrast
                ? SystemColors.Highlight
                : (primary ? Color.FromArgb(0x63, 0xE9, 0x4B) : Color.FromArgb(0x2B, 0x37, 0x28));
            button.FlatAppearance.MouseDownBackColor = SystemInformation.HighContrast
                ? SystemColors.Highlight
                : (primary ? Color.FromArgb(0x36, 0xB3, 0x22) : Color.FromArgb(0x24, 0x46, 0x1D));
        }

        public static void ApplyTitleBar(IntPtr window)
        {
            // Under high contrast the system title bar is left alone. Otherwise three DWM
            // attribute calls pass a flag of 1 and then the Surface and Text colours, and the
            // catches mean a system without dwmapi.dll or without this entry point keeps the
            // default title bar.
            if (SystemInformation.HighContrast)
            {
                return;
            }

            try
            {
                int dark = 1;
                DwmSetWindowAttribute(window, 20, ref dark, sizeof(int));

                // ColorTranslator.ToWin32 packs the colour as a COLORREF with red in the low byte,
                // which is the integer form the caption and text colour calls take.
                int captionColor = ColorTranslator.ToWin32(Surface);
                DwmSetWindowAttribute(window, 35, ref captionColor, sizeof(int));
                int textColor = ColorTranslator.ToWin32(Text);
                DwmSetWindowAttribute(window, 36, ref textColor, sizeof(int));
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
    }

    // Owner-draws the channel, thumb and tick marks in the theme's colours through
    // the reflected custom-draw notification.
    internal sealed class GreenTrackBar : TrackBar
    {
        protected override void WndProc(ref Message m)
        {
            // The trackbar sends its custom-draw notifications to its parent, and WinForms
            // reflects them back to the control with the Reflect offset added, which is why that
            // message is matched here. At the prepaint stage it asks for per-item notifications;
            // at each item prepaint it draws the part itself and tells the control to skip its own
            // drawing. Any other message, and every message under high contrast, goes to the base
            // handler.
            const int Reflect = 0x2000;
            const int CustomDrawNotify = -12;
            const int Prepaint = 1;
            const int ItemPrepaint = 0x10001;
            const int ReflectedNotify = Reflect + 0x4E;

            if (!SystemInformation.HighContrast && m.Msg == ReflectedNotify && m.LParam != IntPtr.Zero)
            {
                // The header is read first because only its Code shows whether LParam points to
                // the larger custom-draw structure.
                NotifyHeader header = (NotifyHeader)Marshal.PtrToStructure(m.LParam, typeof(NotifyHeader));
                if (header.Code == CustomDrawNotify)
                {
                    CustomDraw draw = (CustomDraw)Marshal.PtrToStructure(m.LParam, typeof(CustomDraw));
                    if (draw.Stage == Prepaint)
                    {
                        m.Result = (IntPtr)0x20 /* CDRF_NOTIFYITEMDRAW */;
                        return;
                    }

                    // Each part is drawn by hand as it is about to paint, and the
                    // default drawing of that part is skipped.
                    if (draw.Stage == ItemPrepaint)
                    {
                        using (Graphics graphics = Graphics.FromHdc(draw.Hdc))
                        {
                            DrawPart(graphics, draw);
                        }

                        m.Result = (IntPtr)0x4 /* CDRF_SKIPDEFAULT */;
                        return;
                    }
                }
            }

            base.WndProc(ref m);
        }

        private void DrawPart(Graphics graphics, CustomDraw draw)
        {
            // Asks the native trackbar for the current channel and thumb rectangles each time a
            // part is drawn, so the drawing follows the thumb as it moves. The Item field picks
            // the part; a part number other than the three handled draws nothing, and because the
            // caller still returns skip-default, that part stays blank.
            const int ChannelRect = 1050; // TBM_GETCHANNELRECT
            const int ThumbRect = 1049;   // TBM_GETTHUMBRECT

            NativeRect channel = new NativeRect();
            NativeRect thumb = new NativeRect();
            SendMessage(Handle, ChannelRect, IntPtr.Zero, ref channel);
            SendMessage(Handle, ThumbRect, IntPtr.Zero, ref thumb);

            Rectangle bounds = channel.Bounds;
            Rectangle thumbBounds = thumb.Bounds;
            int centerX = thumbBounds.Left + thumbBounds.Width / 2;
            // The track is a fifth of the font height and at least 3 pixels tall (3 for a 15-pixel
            // font, 4 for a 20-pixel one), centred vertically in the channel.
            int trackHeight = Math.Max(3, Font.Height / 5);
            int trackTop = bounds.Top + (bounds.Height - trackHeight) / 2;
            Color accent = Enabled ? AppTheme.Accent : AppTheme.Border;

            using (SolidBrush accentBrush = new SolidBrush(accent))
            using (SolidBrush borderBrush = new SolidBrush(AppTheme.Border))
            {
                const int ChannelPart = 3;
                const int ThumbPart = 2;
                const int TickMarks = 1;
                switch ((int)draw.Item.ToUInt64())
                {
                    case TickMarks:
                        // Ticks span from half a thumb width in from each end, which is the range
                        // the thumb centre travels. With left 10, right 410 and a range of 1 to
                        // 100, value 51 lands at 10 + 400 × 50 / 99 = 212; the long cast keeps the
                        // product from overflowing int.
                        int left = bounds.Left + thumbBounds.Width / 2;
                        int right = bounds.Right - thumbBounds.Width / 2 - 1;
                        for (int value = Minimum; value <= Maximum; value += TickFrequency)
                        {
                            int x = left + (int)((long)(right - left) * (value - Minimum) / (Maximum - Minimum));
                            // Each tick is a 1 by 2 pixel mark placed 3 pixels below the thumb.
                            graphics.FillRectangle(borderBrush, x, thumbBounds.Bottom + 3, 1, 2);
                        }
                        break;

                    case ThumbPart:
                        graphics.FillRectangle(accentBrush, thumbBounds);
                        // The outline is drawn only while focused; OnGotFocus and OnLostFocus
                        // invalidate so that it appears and disappears promptly.
                        if (Focused)
                        {
                            using (Pen focusPen = new Pen(AppTheme.Text))
                            {
                                graphics.DrawRectangle(focusPen, thumbBounds.Left, thumbBounds.Top, thumbBounds.Width - 1, thumbBounds.Height - 1);
                            }
                        }
                        break;

                    case ChannelPart:
                        graphics.FillRectangle(borderBrush, bounds.Left, trackTop, bounds.Width, trackHeight);
                        // The accent fill runs from the channel's left edge to the thumb centre
                        // and marks the chosen part of the range; Math.Max stops a negative width
                        // when the centre lies left of the channel start.
                        graphics.FillRectangle(accentBrush, bounds.Left, trackTop, Math.Max(0, centerX - bounds.Left), trackHeight);
                        break;
                }
            }
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            Invalidate();
        }

        /// <summary>
        /// Sequential layout mirrors the native structs field by field, so Marshal.PtrToStructure
        /// and SendMessage read and write them at the right offsets; the IntPtr and UIntPtr fields
        /// keep the sizes right in both 32-bit and 64-bit processes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
            public Rectangle Bounds { get { return Rectangle.FromLTRB(Left, Top, Right, Bottom); } }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct CustomDraw
        {
            public NotifyHeader Header;
            public int Stage;
            public IntPtr Hdc;
            public NativeRect Rect;
            public UIntPtr Item;
            public uint State;
            public IntPtr ItemData;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct NotifyHeader
        {
            public IntPtr Window;
            public UIntPtr Id;
            public int Code;
        }

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr parameter, ref NativeRect rect);
    }

    // WinForms' default CheckBox paints the system (blue) check against the panel
    // colour, which doesn't blend with the rest of the window.
    internal sealed class GreenCheckBox : CheckBox
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            // The base control paints first, then its own box is drawn over the standard glyph at
            // the left edge. The box is 13 pixels at 96 DPI and scales with the device: at 144
            // DPI, 13 × 1.5 = 19.5, which Math.Round turns into 20 by rounding halves to even.
            // When disabled, the whole control is cleared and the label is redrawn in the muted
            // colour beside the box, which replaces the system's disabled text.
            base.OnPaint(e);

            if (SystemInformation.HighContrast)
            {
                return;
            }

            int size = Math.Max(13, (int)Math.Round(13f * e.Graphics.DpiX / 96f));
            if (!Enabled)
            {
                e.Graphics.Clear(BackColor);
                TextRenderer.DrawText(e.Graphics, Text, Font,
                    new Rectangle(size + 4, 0, ClientSize.Width - size - 4, ClientSize.Height),
                    AppTheme.Muted, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }

            Rectangle box = new Rectangle(0, (ClientSize.Height - size) / 2, size - 1, size - 1);
            Color accent = Enabled ? AppTheme.Accent : AppTheme.Border;
            using (SolidBrush fill = new SolidBrush(Checked ? accent : AppTheme.Surface))
            using (Pen outline = new Pen(Checked ? accent : AppTheme.Border))
            {
                e.Graphics.FillRectangle(fill, box);
                e.Graphics.DrawRectangle(outline, box);
            }

            if (Checked)
            {
                // The pen is a seventh of the box size but at least 2 wide (2 for 13, about 2.86
                // for 20), and the check points are fractions of the size, so the mark scales with
                // the box.
                using (Pen check = new Pen(AppTheme.OnAccent, Math.Max(2f, size / 7f)))
                {
                    e.Graphics.DrawLines(check, new[]
                    {
                        new PointF(box.Left + size * 0.23f, box.Top + size * 0.5f),
                        new PointF(box.Left + size * 0.43f, box.Top + size * 0.7f),
                        new PointF(box.Left + size * 0.78f, box.Top + size * 0.27f)
                    });
                }
            }
        }
    }

    // A disabled button otherwise paints with Windows' own flat pale gray,
    // which stands apart from the dark theme used everywhere else.
    internal sealed class DarkButton : Button
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            // Enabled buttons and all buttons under high contrast paint normally; only the
            // disabled look is replaced, with a surface fill, a one-pixel border and muted,
            // centred, single-line text.
            if (Enabled || SystemInformation.HighContrast)
            {
                base.OnPaint(e);
                return;
            }

            e.Graphics.Clear(AppTheme.Surface);
            using (Pen border = new Pen(AppTheme.Border))
            {
                e.Graphics.DrawRectangle(border, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
            }

            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, AppTheme.Muted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        }
    }

    // Stock UpDownButtons paint in WinForms' grey system colours instead of the
    // dark theme. This draws the buttons in the rest of the window's palette.
    internal sealed class DarkNumericUpDown : NumericUpDown
    {
        public DarkNumericUpDown()
        {
            // A NumericUpDown's children are its text box and its up-down button strip, so hooking
            // Paint on each child that is not a TextBox reaches the button strip without naming
            // its internal type.
            foreach (Control child in Controls)
            {
                if (!(child is TextBox))
                {
                    child.Paint += PaintButtons;
                }
            }
        }

        private void PaintButtons(object sender, PaintEventArgs e)
        {
            if (SystemInformation.HighContrast)
            {
                return;
            }

            // Repaints the whole button strip: it clears it, draws a left border and a middle
            // divider, then an up and a down triangle centred in each half, coloured by the
            // NumericUpDown's own Enabled rather than the child's. For a 16 by 21 strip, middle is
            // 10, centre 8 and half-width 3; the up arrow has its base at y 6 and its tip at 3,
            // and the down arrow has its base at 14 and its tip at 17.
            Control control = (Control)sender;
            e.Graphics.Clear(AppTheme.Surface);
            using (Pen border = new Pen(AppTheme.Border))
            using (SolidBrush arrow = new SolidBrush(Enabled ? AppTheme.Accent : AppTheme.Muted))
            {
                int width = control.ClientSize.Width;
                int height = control.ClientSize.Height;
                int middle = height / 2;
                e.Graphics.DrawLine(border, 0, 0, 0, height);
                e.Graphics.DrawLine(border, 0, middle, width, middle);

                int center = width / 2;
                int half = Math.Max(2, width / 5);
                int upY = middle / 2;
                int downY = middle + (height - middle) / 2;
                e.Graphics.FillPolygon(arrow, new[]
                {
                    new Point(center - half, upY + 1), new Point(center + half, upY + 1), new Point(center, upY - 2)
                });
                e.Graphics.FillPolygon(arrow, new[]
                {
                    new Point(center - half, downY - 1), new Point(center + half, downY - 1), new Point(center, downY + 2)
                });
            }
        }
    }
}
