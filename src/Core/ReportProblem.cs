/*
 * Shows a report dialog built at run time from a XAML string and posts what the user types, as
 * multipart form data, to the /api/report path of the given website. Open captures a PNG of the
 * owner window before the dialog exists, so the picture shows the app rather than the form. Named
 * elements are fetched with Find and status lines are written through Say. A local sent flag, set
 * after a successful post, turns the Send button into Close.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FrameLift.Core
{
    /// <summary>
    /// The in-app "Report a problem" form. The user writes what went wrong, and the app posts it
    /// (with an optional picture of its own window) to the website's /api/report.
    /// </summary>
    public static class ReportProblem
    {
        /// <summary>
        /// The window has no title bar and has a transparent background, so the rounded Frame
        /// border is its whole visible shape and also serves as the drag handle.
        /// </summary>
        private const string DialogXaml = @"
<Window xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
        WindowStyle='None' AllowsTransparency='True' Background='Transparent' ResizeMode='NoResize' ShowInTaskbar='False'
        Width='470' SizeToContent='Height' WindowStartupLocation='CenterOwner' FontFamily='Segoe UI'>
  <Window.Resources>
    <Style TargetType='TextBox'>
      <Setter Property='Background' Value='#22FFFFFF'/><Setter Property='Foreground' Value='#FFFFFF'/><Setter Property='CaretBrush' Value='#FFFFFF'/>
      <Setter Property='BorderBrush' Value='#40FFFFFF'/><Setter Property='BorderThickness' Value='1'/><Setter Property='Padding' Value='8,6'/><Setter Property='FontSize' Value='13'/>
    </Style>
    <Style x:Key='RBtn' TargetType='Button'>
      <Setter Property='Foreground' Value='#FFFFFF'/><Setter Property='FontSize' Value='13'/><Setter Property='FontWeight' Value='SemiBold'/>
      <Setter Property='Cursor' Value='Hand'/><Setter Property='Padding' Value='16,8'/>
      <Setter Property='Template'><Setter.Value>
        <ControlTemplate TargetType='Button'>
          <Border x:Name='B' CornerRadius='10' Background='{TemplateBinding Background}' Padding='{TemplateBinding Padding}'><ContentPresenter HorizontalAlignment='Center'/></Border>
          <ControlTemplate.Triggers>
            <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='B' Property='Opacity' Value='0.85'/></Trigger>
            <Trigger Property='IsEnabled' Value='False'><Setter TargetName='B' Property='Opacity' Value='0.5'/></Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value></Setter>
    </Style>
  </Window.Resources>
  <Border x:Name='Frame' CornerRadius='16' Background='#F2181428' BorderBrush='#55FFFFFF' BorderThickness='1' Padding='20,18' Margin='12'>
    <Border.Effect><DropShadowEffect BlurRadius='26' ShadowDepth='4' Opacity='0.6' Color='#000000'/></Border.Effect>
    <StackPanel>
      <TextBlock x:Name='Title' Text='🐞 Report a problem' FontSize='18' FontWeight='Bold' Foreground='#FFFFFF'/>
      <TextBlock x:Name='Sub' FontSize='12.5' Foreground='#CCFFFFFF' TextWrapping='Wrap' Margin='0,6,0,12'/>
      <TextBlock Text='What went wrong?' FontSize='12.5' Foreground='#E6FFFFFF' Margin='0,0,0,5'/>
      <TextBox x:Name='Message' AcceptsReturn='True' TextWrapping='Wrap' Height='110' VerticalScrollBarVisibility='Auto' MaxLength='1500'/>
      <TextBlock Text='Your Discord name (optional, so Solbenor can reply)' FontSize='12.5' Foreground='#E6FFFFFF' Margin='0,12,0,5'/>
      <TextBox x:Name='Discord' MaxLength='40'/>
      <CheckBox x:Name='Shot' IsChecked='True' Foreground='#E6FFFFFF' FontSize='12.5' Margin='0,12,0,0'/>
      <TextBlock x:Name='Status' FontSize='12.5' TextWrapping='Wrap' Margin='0,12,0,0' Visibility='Collapsed'/>
      <StackPanel Orientation='Horizontal' HorizontalAlignment='Right' Margin='0,16,0,0'>
        <Button x:Name='Cancel' Style='{StaticResource RBtn}' Background='#22FFFFFF' Content='Cancel'/>
        <Button x:Name='Send' Style='{StaticResource RBtn}' Background='#7C5CFF' Margin='8,0,0,0' Content='Send report'/>
      </StackPanel>
    </StackPanel>
  </Border>
</Window>";

        /// <summary>Shows the report dialog over the owner window.</summary>
        public static void Open(Window owner, string appName, string product, string version, string website)
        {
            // Captured first, while the dialog is not yet on screen; a null result means no
            // screenshot can be offered.
            byte[] shot = Capture(owner);

            Window w;
            // If the XAML fails to parse, Open returns quietly and no dialog appears.
            try { w = (Window)XamlReader.Parse(DialogXaml); }
            catch { return; }
            w.Owner = owner;

            Find<TextBlock>(w, "Sub").Text = "Tell Solbenor what happened in " + appName + " and he'll look at it. For a fast reply, you can also open a ticket in the Discord.";
            Find<CheckBox>(w, "Shot").Content = "Include a screenshot of the " + appName + " window";
            /* Without a picture the box is switched off and unticked. */
            Find<CheckBox>(w, "Shot").IsEnabled = shot != null;
            // With no picture, the box is unticked as well as disabled, so the check at send time
            // can never attach one.
            if (shot == null) Find<CheckBox>(w, "Shot").IsChecked = false;

            // Dragging the frame moves the window, which has no title bar. DragMove throws when
            // the left button is not down, and that exception is swallowed.
            Find<Border>(w, "Frame").MouseLeftButtonDown += (s, e) => { try { w.DragMove(); } catch { } };
            Find<Button>(w, "Cancel").Click += (s, e) => w.Close();

            var send = Find<Button>(w, "Send");
            var status = Find<TextBlock>(w, "Status");
            // Captured by the Send handler; once true, the next click closes the window instead of
            // posting again.
            bool sent = false;

            send.Click += async (s, e) =>
            {
                if (sent) { w.Close(); return; }
                string message = Find<TextBox>(w, "Message").Text.Trim();
                // A message under five characters after trimming shows a hint and sends nothing.
                if (message.Length < 5) { Say(status, "Write a few words about what went wrong.", false); return; }
                // Disabled while awaiting, so a second click cannot post twice. It is re-enabled
                // on every path: success, an error reply or an exception.
                send.IsEnabled = false;
                send.Content = "Sending…";
                try
                {
                    // A new client is created for each send. When the 30-second timeout runs out,
                    // an exception is thrown and the catch below handles it.
                    using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
                    using (var form = new MultipartFormDataContent())
                    {
                        form.Add(new StringContent(product), "product");
                        form.Add(new StringContent(version), "version");
                        form.Add(new StringContent(message), "message");
                        form.Add(new StringContent(Find<TextBox>(w, "Discord").Text.Trim()), "discord");
                        // Both conditions are read at send time, so unticking the box just before
                        // sending leaves the picture out.
                        if (shot != null && Find<CheckBox>(w, "Shot").IsChecked == true)
                        {
                            var img = new ByteArrayContent(shot);
                            img.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/png");
                            form.Add(img, "screenshot", "screenshot.png");
                        }
                        var res = await http.PostAsync(new Uri(website.TrimEnd('/') + "/api/report"), form);
                        string body = await res.Content.ReadAsStringAsync();
                        // Pulls the "message" string out of the JSON body with a regular
                        // expression rather than a parser; the group allows escaped characters
                        // inside the string.
                        var m = Regex.Match(body, "\"message\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
                        // Only \" is turned back into a quote; other escape sequences stay as
                        // written. With no match, the group is empty and a fixed text is used
                        // instead.
                        string reply = m.Groups[1].Value.Replace("\\\"", "\"");
                        if (res.IsSuccessStatusCode)
                        {
                            sent = true;
                            Say(status, string.IsNullOrEmpty(reply) ? "Thanks! Solbenor got your report." : reply, true);
                            send.Content = "Close";
                            Find<Button>(w, "Cancel").Visibility = Visibility.Collapsed;
                        }
                        else
                        {
                            // The server's own message is shown when there is one, so an error
                            // reply can tell the user why.
                            Say(status, string.IsNullOrEmpty(reply) ? "That didn't send. Check your internet and try again." : reply, false);
                            send.Content = "Send report";
                        }
                    }
                }
                catch
                {
                    // Network failures, timeouts and malformed URLs all end up here, with a
                    // generic text.
                    Say(status, "That didn't send. Check your internet and try again, or open a ticket in our Discord.", false);
                    send.Content = "Send report";
                }
                send.IsEnabled = true;
            };

            // Puts the caret in the message box; ShowDialog then blocks until the window closes.
            Find<TextBox>(w, "Message").Focus();
            w.ShowDialog();
        }

        /// <summary>
        /// A plain cast of FindName's result to the requested element type.
        /// </summary>
        private static TEl Find<TEl>(Window w, string name) where TEl : class { return (TEl)w.FindName(name); }
        private static void Say(TextBlock t, string text, bool good)
        {
            t.Text = text;
            // Green for success, red for errors or hints.
            t.Foreground = new SolidColorBrush(good ? Color.FromRgb(110, 231, 183) : Color.FromRgb(252, 165, 165));
            t.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Renders the window's content to a PNG on a dark background, scaled by the monitor's
        /// DPI factor but at most 1600 pixels wide. Returns null if that fails, the window is
        /// too small, or the picture is over 3 MB.</summary>
        private static byte[] Capture(Window owner)
        {
            try
            {
                var root = owner.Content as FrameworkElement;
                // A window whose content is not a FrameworkElement, or is narrower than 10 units,
                // gets no picture.
                if (root == null || root.ActualWidth < 10) return null;
                DpiScale dpi = VisualTreeHelper.GetDpi(owner);
                // Caps the width at 1600 pixels. At a DPI scale of 1.5, a 1200-wide root gives
                // min(1.5, 1.333), so 1600 pixels; an 800-wide root keeps 1.5, so 1200 pixels.
                double scale = Math.Min(dpi.DpiScaleX, 1600 / root.ActualWidth);
                int pw = (int)(root.ActualWidth * scale);
                int ph = (int)(root.ActualHeight * scale);
                var dv = new DrawingVisual();
                using (DrawingContext ctx = dv.RenderOpen())
                {
                    ctx.PushTransform(new ScaleTransform(scale, scale));
                    // A solid dark fill goes down first, so transparent parts of the UI come out
                    // dark in the PNG instead of see-through.
                    ctx.DrawRectangle(new SolidColorBrush(Color.FromRgb(16, 12, 26)), null, new Rect(0, 0, root.ActualWidth, root.ActualHeight));
                    // The VisualBrush paints the live root into the same rectangle, on top of the
                    // fill.
                    ctx.DrawRectangle(new VisualBrush(root), null, new Rect(0, 0, root.ActualWidth, root.ActualHeight));
                }
                // 96 DPI is used because pw and ph already include the scale.
                var rtb = new RenderTargetBitmap(pw, ph, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(dv);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(rtb));
                using (var ms = new MemoryStream())
                {
                    encoder.Save(ms);
                    // A PNG over 3 MB is dropped, which disables the screenshot box in Open.
                    return ms.Length <= 3 * 1024 * 1024 ? ms.ToArray() : null;
                }
            }
            catch { return null; }
        }
    }
}
