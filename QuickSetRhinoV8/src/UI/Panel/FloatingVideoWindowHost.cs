/*
 * Hosts a single borderless, always-on-top video window beside a main web view, and keeps the page
 * in that main view told of the window's state. Advertise injects a flag and an event into the
 * main view so the page knows this window is available. Open checks the address, then either
 * reuses the open window or builds a new one through CreateWindow. Each change of state goes back
 * through the post callback as a QUICKSET_VIDEO_STATE message with the url, an open flag and an
 * optional error. _window and _url are set together just before a window is shown and cleared
 * together by its Closed handler.
 */
using System.Text.Json;
using Eto.Drawing;
using Eto.Forms;

namespace QuickSet.UI.Panel;

public sealed class FloatingVideoWindowHost : IDisposable
{
    private readonly WebView _main;
    private readonly Action<string, string> _post;
    private Form? _window;
    private string? _url;

    public FloatingVideoWindowHost(WebView main, Action<string, string> post)
    {
        _main = main;
        _post = post;
    }

    /// <summary>
    /// The anonymous object gives the JSON the keys url, open and error, and error is written as
    /// null when it is not passed.
    /// </summary>
    private void Report(string url, bool open, string? error = null) =>
        _post("QUICKSET_VIDEO_STATE", JsonSerializer.Serialize(new { url, open, error }));

    public void Advertise()
    {
        _main.ExecuteScriptAsync(
            "window.__quicksetEtoVideoWindow=true; window.dispatchEvent(new Event('quickset-video-capability'));"
        );
        // When a window is already open, the page also gets its current url as open, so a page
        // that only now learns of the capability sees the existing window.
        if (_window != null && _url != null)
        {
            Report(_url, true);
        }
    }

    /// <summary>
    /// Does nothing when no window is open; otherwise the form's Closed handler clears the fields
    /// and reports the window closed.
    /// </summary>
    public void Close() => _window?.Close();

    public void Open(string url, string title)
    {
        // Only absolute https addresses on one fixed host, on the default port and with no user
        // info, are accepted. Anything else, including a string that does not parse, is reported
        // as closed with an error, and no window is made.
        if (
            !Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || uri.Host != "player.mux.com"
            || !uri.IsDefaultPort
            || !string.IsNullOrEmpty(uri.UserInfo)
        )
        {
            Report(url, false, "Unsupported video address.");
            return;
        }
        // Only one window exists at a time: a second Open brings the existing one forward and
        // reports the url it already shows, so the new url is dropped.
        if (_window != null)
        {
            _window.BringToFront();
            if (_url != null)
            {
                Report(_url, true);
            }
            return;
        }
        // A blank title falls back to a default and a longer one is cut to 120 characters; e.g. a
        // 200-character title keeps its first 120.
        string videoTitle = string.IsNullOrWhiteSpace(title)
            ? "QuickSet tutorial"
            : title[..Math.Min(title.Length, 120)];
        // If building the window throws, any window already recorded is closed and the page gets a
        // generic error, while the exception message goes only to the log.
        try
        {
            CreateWindow(url, videoTitle);
        }
        catch (Exception exception)
        {
            Close();
            Report(url, false, "Could not open the video window.");
            Logger.Log($"Video window: {exception.Message}");
        }
    }

    /// <summary>
    /// Builds a frameless form whose header, buttons and resize edges are all drawn and handled
    /// here, loads the url in an iframe, records the window in the shared fields and shows it.
    /// </summary>
    private void CreateWindow(string url, string videoTitle)
    {
        var video = new WebView();
        var form = new Form
        {
            Title = "QuickSet video",
            ClientSize = new Size(960, 600),
            MinimumSize = new Size(480, 320),
            WindowStyle = WindowStyle.None,
            Resizable = true,
            Topmost = true,
            BackgroundColor = Color.FromArgb(24, 24, 24),
        };
        var header = new Drawable { Height = 52, BackgroundColor = Color.FromArgb(24, 24, 24) };
        var font = SystemFonts.Default();
        header.Paint += (_, e) =>
        {
            // This layout is shared with the hit test: the blue return button is 142 wide and ends
            // 12 from the right, and the maximize glyph sits 46 left of it. E.g. with a 960-wide
            // header the button spans 806 to 948 and the glyph starts at 760.
            float controlX = header.Width - 154 - 46;
            e.Graphics.DrawText(font, Colors.White, 12, 18, videoTitle);
            e.Graphics.FillRectangle(Color.FromArgb(10, 132, 255), header.Width - 154, 8, 142, 36);
            e.Graphics.DrawText(font, Colors.White, header.Width - 136, 18, "Return to panel");
            using var pen = new Pen(Colors.White, 1.5f);

            // In the normal state, ticks run inward from the corners of a box spanning 10 to 26,
            // drawn as a maximize icon. When maximized, the corners move to 15 and 21 and the
            // ticks run outward, drawn as a restore icon.
            bool restore = form.WindowState == WindowState.Maximized;
            float outer = restore ? 15 : 10;
            float inner = restore ? 21 : 26;
            float size = restore ? -5 : 5;
            e.Graphics.DrawLine(pen, controlX + outer, 8 + outer, controlX + outer + size, 8 + outer);
            e.Graphics.DrawLine(pen, controlX + outer, 8 + outer, controlX + outer, 8 + outer + size);
            e.Graphics.DrawLine(pen, controlX + inner, 8 + outer, controlX + inner - size, 8 + outer);
            e.Graphics.DrawLine(pen, controlX + inner, 8 + outer, controlX + inner, 8 + outer + size);
            e.Graphics.DrawLine(pen, controlX + outer, 8 + inner, controlX + outer + size, 8 + inner);
            e.Graphics.DrawLine(pen, controlX + outer, 8 + inner, controlX + outer, 8 + inner - size);
            e.Graphics.DrawLine(pen, controlX + inner, 8 + inner, controlX + inner - size, 8 + inner);
            e.Graphics.DrawLine(pen, controlX + inner, 8 + inner, controlX + inner, 8 + inner - size);
        };
        // Maps a header point to an action: 2 for the return button, 1 for the 36-wide maximize
        // slot, and 0 for the rest, which is the drag area. Points above y 8 or at y 44 and below
        // are always 0.
        Func<PointF, int> hit = point =>
        {
            float closeX = header.Width - 12 - 142;
            float maximizeX = closeX - 46;
            if (point.Y < 8 || point.Y >= 44)
            {
                return 0;
            }
            if (point.X >= closeX && point.X < header.Width - 12)
            {
                return 2;
            }
            return point.X >= maximizeX && point.X < maximizeX + 36 ? 1 : 0;
        };
        PointF dragStart = default;
        Point location = default;
        bool dragging = false;
        // Holds the action hit at mouse-down, or -1 when no press is in progress.
        int pressed = -1;
        header.MouseDown += (_, e) =>
        {
            if (!e.Buttons.HasFlag(MouseButtons.Primary))
            {
                return;
            }
            pressed = hit(e.Location);
            // Dragging starts only from empty header space and only in the normal state, so a
            // maximized window cannot be dragged.
            dragging = pressed == 0 && form.WindowState == WindowState.Normal;
            // Screen coordinates are stored because the header moves with the form, so offsets in
            // header coordinates would drift during the drag.
            dragStart = header.PointToScreen(e.Location);
            location = form.Location;
            header.CaptureMouse();
            e.Handled = true;
        };
        header.MouseMove += (_, e) =>
        {
            header.Cursor = new Cursor(hit(e.Location) == 0 ? CursorType.Move : CursorType.Pointer);
            if (!dragging)
            {
                return;
            }
            // A move without the primary button held ends the drag here, releasing capture as
            // MouseUp would.
            if (!e.Buttons.HasFlag(MouseButtons.Primary))
            {
                dragging = false;
                pressed = -1;
                header.ReleaseMouseCapture();
                return;
            }
            var current = header.PointToScreen(e.Location);
            form.Location = new Point(
                location.X + (int)(current.X - dragStart.X),
                location.Y + (int)(current.Y - dragStart.Y)
            );
            e.Handled = true;
        };
        header.MouseUp += (_, e) =>
        {
            int action = pressed;
            pressed = -1;
            dragging = false;
            header.ReleaseMouseCapture();
            // An action runs only when the release lands on the same target as the press, so
            // pressing a button and sliding off cancels it.
            if (action != hit(e.Location))
            {
                return;
            }
            if (action == 2)
            {
                // Closing the form runs the Closed handler registered below.
                form.Close();
            }
            else if (action == 1)
            {
                form.WindowState =
                    form.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
                // Repaint so the glyph switches between the maximize and restore icons.
                header.Invalidate();
            }
            e.Handled = true;
        };
        // Button positions depend on header width, so each resize needs a repaint.
        header.SizeChanged += (_, _) => header.Invalidate();

        // Makes an 8-pixel resize strip or corner. dx and dy give the direction for each axis: -1
        // for left or top, 1 for right or bottom, 0 for unaffected. Corners are 28 wide.
        Func<int, int, Drawable> edge = (dx, dy) =>
        {
            var handle = new Drawable
            {
                Size = new Size(dx != 0 && dy != 0 ? 28 : 8, 8),
                BackgroundColor = Color.FromArgb(24, 24, 24),
                Cursor = new Cursor(
                    dx == 0
                        ? CursorType.SizeTop
                        : dy == 0
                          ? CursorType.SizeLeft
                          : dx == dy
                            ? CursorType.SizeTopLeft
                            : CursorType.SizeTopRight
                ),
            };
            int resizeX = dx;
            int resizeY = dy;
            // Side strips span the full height, so they act as corners when pressed within 28
            // pixels of either end; e.g. a press at y 10 on the left strip resizes up and left.
            Func<PointF, int> vertical = point =>
                dy != 0 ? dy
                : point.Y < 28 ? -1
                : point.Y >= handle.Height - 28 ? 1
                : 0;
            bool resizing = false;
            PointF start = default;
            Rectangle bounds = default;
            handle.MouseDown += (_, e) =>
            {
                // Requires exactly the primary button and the normal state, so a maximized window
                // is not resized by hand.
                if (e.Buttons != MouseButtons.Primary || form.WindowState != WindowState.Normal)
                {
                    return;
                }
                resizeX = dx;
                resizeY = vertical(e.Location);
                start = handle.PointToScreen(e.Location);
                bounds = form.Bounds;
                resizing = true;
                handle.CaptureMouse();
            };
            handle.MouseMove += (_, e) =>
            {
                if (!resizing)
                {
                    // While idle, the cursor follows the same rule as vertical, so side strips
                    // show a diagonal cursor near their ends.
                    int candidate = vertical(e.Location);
                    handle.Cursor = new Cursor(
                        dx == 0
                            ? CursorType.SizeTop
                            : candidate == 0
                              ? CursorType.SizeLeft
                              : dx == candidate
                                ? CursorType.SizeTopLeft
                                : CursorType.SizeTopRight
                    );
                    return;
                }
                if (!e.Buttons.HasFlag(MouseButtons.Primary))
                {
                    resizing = false;
                    handle.ReleaseMouseCapture();
                    return;
                }
                var current = handle.PointToScreen(e.Location);
                int dw = (int)(current.X - start.X);
                int dh = (int)(current.Y - start.Y);
                // Growth is the drag distance times the direction, with a floor at the form's
                // minimum of 480 by 320. For a left or top edge the opposite side stays fixed;
                // e.g. dragging the left edge 100 right on a 960-wide window gives width 860
                // placed at Right - 860.
                int width = resizeX == 0 ? bounds.Width : Math.Max(480, bounds.Width + resizeX * dw);
                int height = resizeY == 0 ? bounds.Height : Math.Max(320, bounds.Height + resizeY * dh);
                form.Bounds = new Rectangle(
                    resizeX < 0 ? bounds.Right - width : bounds.X,
                    resizeY < 0 ? bounds.Bottom - height : bounds.Y,
                    width,
                    height
                );
            };
            handle.MouseUp += (_, _) =>
            {
                resizing = false;
                handle.ReleaseMouseCapture();
            };
            return handle;
        };

        // Nested tables place the header and video in the middle, framed by stretching top and
        // bottom strips and by side strips with a corner at each end.
        var headerAndVideo = new TableLayout();
        headerAndVideo.Rows.Add(new TableRow(header));
        headerAndVideo.Rows.Add(new TableRow(video) { ScaleHeight = true });
        var top = new TableLayout();
        top.Rows.Add(new TableRow(edge(-1, -1), new TableCell(edge(0, -1), true), edge(1, -1)));
        var bottom = new TableLayout();
        bottom.Rows.Add(new TableRow(edge(-1, 1), new TableCell(edge(0, 1), true), edge(1, 1)));
        var middle = new TableLayout();
        middle.Rows.Add(new TableRow(edge(-1, 0), new TableCell(headerAndVideo, true), edge(1, 0)) { ScaleHeight = true });
        form.Content = new TableLayout
        {
            Rows = { new TableRow(top), new TableRow(middle) { ScaleHeight = true }, new TableRow(bottom) },
        };
        string html =
            "<!doctype html><html><head><meta name='viewport' content='width=device-width, initial-scale=1'><style>"
            + "html,body{margin:0;width:100%;height:100%;overflow:hidden;background:#000}"
            + "iframe{display:block;width:100%;height:100%;border:0}</style></head><body>"
            + "<iframe title='Video tutorial' src='__VIDEO_URL__' "
            + "allow='autoplay; fullscreen; picture-in-picture' allowfullscreen></iframe>"
            + "</body></html>";
        // The url is HTML-encoded before it replaces the placeholder, so quotes or angle brackets
        // in it cannot end the src attribute.
        video.LoadHtml(html.Replace("__VIDEO_URL__", System.Net.WebUtility.HtmlEncode(url)));
        _window = form;
        _url = url;
        // On close, the fields are cleared, the embedded view is disposed and the page is told the
        // window closed, using the url captured for this window.
        form.Closed += (_, _) =>
        {
            _window = null;
            _url = null;
            video.Dispose();
            Report(url, false);
        };
        form.Show();
        Report(url, true);
    }

    /// <summary>
    /// Disposing closes any open window through the same path as Close.
    /// </summary>
    public void Dispose() => Close();
}
