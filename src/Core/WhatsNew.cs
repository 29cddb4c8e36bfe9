using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;

namespace FrameLift.Core
{
    /// <summary>
    /// The "what's new" card, shown once per version after an update, as an overlay inside the
    /// main window. The last-seen version of each product is kept in the current user's registry.
    /// </summary>
    public static class WhatsNew
    {
        private const string RegPath = @"Software\SolbenorTools";

        /// <summary>True if this run shows the card.</summary>
        public static bool ShownThisRun { get; private set; }

        /// <summary>Call from the window constructor after the XAML loads. Reads and records the
        /// seen version right away (so restarting the app cannot show it twice), then if there is
        /// something new to say, shows it a moment after the window has loaded.</summary>
        public static void Attach(Window window, Grid root, string appName, string product, string version, string notes)
        {
            bool testMode = Environment.GetEnvironmentVariable("SOLBENOR_WHATSNEW_TEST") == "1";
            string seen = null;
            try
            {
                // CreateSubKey opens or creates the key. A registry failure is swallowed and
                // leaves seen null, which keeps the card hidden.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegPath))
                {
                    seen = k?.GetValue("Seen_" + product) as string;
                    // The new version is recorded before anything is decided, so even a run that
                    // shows no card marks this version as seen.
                    k?.SetValue("Seen_" + product, version);
                }
            }
            catch { }
            /* First install (no mark yet) and up-to-date runs stay quiet; SOLBENOR_WHATSNEW_TEST=1
               shows the card every time. */
            if (!(testMode || (!string.IsNullOrEmpty(seen) && seen != version))) return;
            // Empty notes show nothing, but the version is already marked as seen.
            if (string.IsNullOrWhiteSpace(notes)) return;

            ShownThisRun = true;
            // The timer starts only once the window has loaded, then waits 1.2 s. The tick stops
            // the timer so the card appears once.
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1.2) };
            timer.Tick += (s, e) => { timer.Stop(); Show(root, appName, version, notes); };
            window.Loaded += (s, e) => timer.Start();
        }

        // The card is parsed from a XAML string and laid over the window's root grid.
        private const string CardXaml = @"
<Border xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
        Width='340' HorizontalAlignment='Right' VerticalAlignment='Bottom' Margin='0,0,22,22' Padding='16,14,16,14'
        CornerRadius='16' Background='#F21A1630' BorderBrush='#55FFFFFF' BorderThickness='1'>
  <Border.Effect><DropShadowEffect BlurRadius='28' ShadowDepth='6' Opacity='0.55' Color='#000000'/></Border.Effect>
  <StackPanel>
    <TextBlock x:Name='Title' FontSize='15' FontWeight='Bold' Foreground='#FFFFFF' TextWrapping='Wrap'/>
    <TextBlock x:Name='Body' FontSize='12.5' Foreground='#D9FFFFFF' TextWrapping='Wrap' Margin='0,8,0,12' LineHeight='19'/>
    <Button x:Name='Ok' HorizontalAlignment='Left' Cursor='Hand' Foreground='#FFFFFF' FontSize='12.5' FontWeight='SemiBold' Content='Got it'>
      <Button.Template>
        <ControlTemplate TargetType='Button'>
          <Border Background='#7C5CFF' CornerRadius='10' Padding='16,7'><ContentPresenter/></Border>
        </ControlTemplate>
      </Button.Template>
    </Button>
  </StackPanel>
</Border>";

        private static void Show(Grid root, string appName, string version, string notes)
        {
            Border card;
            try { card = (Border)XamlReader.Parse(CardXaml); }
            catch { return; } /* never let a first-run nicety trip the app */
            ((TextBlock)card.FindName("Title")).Text = "✨ What's new in " + appName + " " + version;
            ((TextBlock)card.FindName("Body")).Text = notes;
            // Spanning every row and column lets the card's bottom-right alignment use the whole
            // grid. Math.Max keeps the span at least 1 when the grid has no definitions, because a
            // span of 0 is rejected.
            Grid.SetRowSpan(card, Math.Max(1, root.RowDefinitions.Count));
            Grid.SetColumnSpan(card, Math.Max(1, root.ColumnDefinitions.Count));
            // This draws the card above sibling children that have a lower z-index.
            Panel.SetZIndex(card, 1001);
            // The card starts invisible and fades in over 250 ms.
            card.Opacity = 0;
            root.Children.Add(card);
            card.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(250)));

            ((Button)card.FindName("Ok")).Click += (s, e) =>
            {
                var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(180));
                // The card is removed only after the 180 ms fade ends, so it doesn't vanish
                // abruptly.
                fade.Completed += (o, a) => root.Children.Remove(card);
                card.BeginAnimation(UIElement.OpacityProperty, fade);
            };
        }
    }
}
